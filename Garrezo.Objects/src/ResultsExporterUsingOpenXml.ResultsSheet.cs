/*
 * Streams worksheet rows to an XmlWriter that writes SpreadsheetML. The main method writes a
 * results sheet. It starts with three header rows, with merged ranges for subject and channel
 * names collected into a shared MergeCells object. It then merges per-subject ReductionData
 * streams into rows keyed by shared time windows. Other methods write a marks sheet, which also
 * fills _runs; a sheet copied from a SQLite query; and a synthetic stress sheet. WriteMergeCells
 * can only emit the merged ranges after WriteResultsSheet has appended them.
 */
using System;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using Garrezo.WaveformFile;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.Xml;
using DocumentFormat.OpenXml.Spreadsheet;
using SQLiteExtensions = Garrezo.Objects.SQLiteExtensions;

namespace Garrezo.Objects
{
    public partial class ResultsExporterUsingOpenXml : IDisposable
    {
        private void WriteResultsSheet(XmlWriter writer, IEnumerable<Subject> subjects, MergeCells mergeCells,
            IEnumerable<IEnumerable<ReductionData>> subjectResults, IEnumerable<int> intervalCounts, CancellationToken ct,
            bool includeArtifactColumn, IProgress<ExportStatus> p, string fileName)
        {
            // Data columns begin at the seventh column, leaving six columns for the row captions
            // written in the third header row; the loop writes startCol - 1 blank cells to fill
            // them.
            int startCol = 7;
            writer.WriteStartElement(OpenXmlExtensions.XLSX_PREFIX, OpenXmlExtensions.XLSX_ROW, OpenXmlExtensions.XLSX_NS);
            for (int i = 0; i < startCol - 1; i++)
                OpenXmlExtensions.WriteTextCell(writer, string.Empty);

            var subjectList = subjects.ToList();
            foreach (Subject subject in subjectList)
            {
                // Each subject's name spans one cell per channel parameter label. With startCol 7
                // and three labels, the merge covers columns 7 through 9 of row 1, and the next
                // subject starts at column 10.
                var labelCount = SubjectChannelParameterLabelCount(subject);
                // Subjects with no labels get no merge and no cells, so they add no columns.
                if (labelCount > 0)
                    mergeCells.Append(new MergeCell() { Reference = $@"{IntToAa(startCol)}{1}:{IntToAa(startCol + labelCount - 1)}{1}" });
                startCol += labelCount;
                for (var i = 0; i < labelCount; i++)
                    OpenXmlExtensions.WriteTextCell(writer, subject.Name, 5);
            }

            writer.WriteEndElement();

            writer.WriteStartElement(OpenXmlExtensions.XLSX_PREFIX, OpenXmlExtensions.XLSX_ROW, OpenXmlExtensions.XLSX_NS);
            // Row 2 repeats the column walk of row 1 at channel level, so each channel's range
            // falls inside its subject's range as long as both walks see the same labels in the
            // same order.
            var startColChannel = 7;
            for (int i = 0; i < startColChannel - 1; i++)
                OpenXmlExtensions.WriteTextCell(writer, string.Empty);

            foreach (Subject subject in subjectList)
                foreach (var channel in subject.Channels)
                {
                    var labels = ChannelParameterLabels(channel).ToList();
                    var labelCount = labels.Count;
                    if (labelCount > 0)
                    {
                        mergeCells.AppendChild(new MergeCell()
                            { Reference = $@"{IntToAa(startColChannel)}{2}:{IntToAa(startColChannel + labels.Count - 1)}{2}" });
                    }

                    for (var i = 0; i < labelCount; i++)
                        OpenXmlExtensions.WriteTextCell(writer, channel.Label, 5);
                    startColChannel += labelCount;
                }

            writer.WriteEndElement();

            writer.WriteStartElement(OpenXmlExtensions.XLSX_PREFIX, OpenXmlExtensions.XLSX_ROW, OpenXmlExtensions.XLSX_NS);
            OpenXmlExtensions.WriteTextCell(writer, "Event or group", 5);
            OpenXmlExtensions.WriteTextCell(writer, "Channel or index", 5);
            OpenXmlExtensions.WriteTextCell(writer, "Subject", 5);
            OpenXmlExtensions.WriteTextCell(writer, "Data source", 5);
            OpenXmlExtensions.WriteTextCell(writer, "Units", 5);
            OpenXmlExtensions.WriteTextCell(writer, "Parameter name", 5);
            int startColParameter = 7;
            // Maps each label to its absolute column number. WriteReductionRow presumably uses
            // this map to place values under the matching parameter header. Add throws if two
            // channels yield an equal label.
            var labelToColMap = new Dictionary<ChannelParameterLabel, int>();
            foreach (Subject subject in subjectList)
                foreach (var channel in subject.Channels)
                {
                    foreach (ChannelParameterLabel channelParameterLabel in ChannelParameterLabels(channel))
                    {
                        OpenXmlExtensions.WriteTextCell(writer, GetParameterName(channelParameterLabel), 5);
                        labelToColMap.Add(channelParameterLabel, startColParameter);
                        startColParameter++;
                    }
                }

            writer.WriteEndElement();

            // Each reader is paired with a one-element bool array acting as a mutable done flag.
            // The array is needed because the tuple's items cannot be reassigned.
            var readers = new List<System.Tuple<IEnumerator<ReductionData>, bool[]>>();
            var results = new List<ReductionData>();

            foreach (var subjectResult in subjectResults)
            {
                var reader = subjectResult.GetEnumerator();

                // Primes each enumerator so Current holds its first record; the return value is
                // ignored and the null checks below handle a missing Current.
                reader.MoveNext();

                readers.Add(
                    System.Tuple.Create(
                        item1: reader,
                        item2: new bool[] { false }
                    ));
            }

            // Sums the interval counts into a long and uses the total as the denominator of the
            // progress percentage.
            var maxRecords = intervalCounts.Aggregate(0L, (previousValue, currentCount) => previousValue + currentCount);

            long resultsWritten = 0;
            long exportBatches = 0;

            try
            {
                // Each pass builds one output row. It picks a time window, then pulls from every
                // reader all leading records that share that window. The loop ends when a pass
                // collects nothing.
                do
                {
                    results.Clear();

                    var nextStartDate = DateTime.MaxValue;
                    var nextEndDate = DateTime.MaxValue;

                    // Replaces the candidate window with a reader's window whenever that reader's
                    // start or end time is earlier than the candidate's.
                    foreach (var iter in readers)
                    {
                        if (!iter.Item2[0])
                        {
                            var r = iter.Item1.Current;

                            if (r != null)
                            {
                                if (r.StartTime < nextStartDate || r.EndTime < nextEndDate)
                                {
                                    nextStartDate = r.StartTime;
                                    nextEndDate = r.EndTime;
                                }
                            }
                        }
                    }

                    foreach (var iter in readers)
                    {
                        // Consumes records from one reader while they match the chosen window,
                        // stopping at a change of interval or statistic id. A row therefore holds
                        // at most one run of records per reader.
                        while (true)
                        {
                            if (iter.Item2[0]) break;

                            var r = iter.Item1.Current;

                            if (r == null) break;

                            if (r.StartTime != nextStartDate) break;
                            if (r.EndTime != nextEndDate) break;

                            var tempIntervalId = r.ReductionIntervalID;
                            var tempStatId = r.StatisticID;

                            results.Add(r);

                            // When the enumerator runs out, the done flag makes later passes skip
                            // this reader entirely.
                            if (!iter.Item1.MoveNext())
                            {
                                iter.Item2[0] = true;
                                break;
                            }

                            r = iter.Item1.Current;

                            // Counts finished intervals rather than records, so progress advances
                            // only when a reader moves to a new interval.
                            if (r.ReductionIntervalID != tempIntervalId)
                            {
                                resultsWritten++;
                            }

                            if (r.ReductionIntervalID != tempIntervalId) break;
                            if (r.StatisticID != tempStatId) break;
                        }
                    }

                    // Cancellation returns without writing the collected batch; the finally block
                    // still disposes every enumerator.
                    if (ct.IsCancellationRequested) return;

                    if (results.Count > 0)
                    {
                        WriteReductionRow(writer, results, labelToColMap, includeArtifactColumn);
                        exportBatches++;
                    }

                    // Also true while resultsWritten is 0, and it stays true on every pass until
                    // the first interval finishes. For example, 250 of 1000 intervals written
                    // reports 25%.
                    if (resultsWritten % 100 == 0)
                    {
                        var percentDone = (int)(resultsWritten / (double)maxRecords * 100);

                        ReportScaledProgress(p, $@"{fileName} Batch {exportBatches}, {percentDone}% complete...", percentDone, null, null);
                    }
                } while (results.Count > 0);
            }
            finally
            {
                foreach (var reader in readers.Select(i => i.Item1))
                    reader.Dispose();
            }
        }

        /// <summary>
        /// Writes the merge ranges appended by WriteResultsSheet, so it must run after that method.
        /// SpreadsheetML places mergeCells after sheetData.
        /// </summary>
        private void WriteMergeCells(XmlWriter writer, MergeCells mergeCells)
        {
            OpenXmlExtensions.WriteElement(writer, mergeCells);
        }

        /// <summary>
        /// Builds a temporary label from the record's parameter and subject-channel ids and relies
        /// on ChannelParameterLabel equality to compare it.
        /// </summary>
        private static bool MatchesLabel(ChannelParameterLabel label, ReductionData data) =>
            label.Equals(new ChannelParameterLabel { ParameterId = data.ParameterID, SubjectChannelId = data.SubjectChannelID });

        private static bool MatchesSubject(Subject subject, ReductionData data) => subject.SubjectId == data.SubjectID;

        /// <summary>
        /// Fills MaxExcelRows rows of 16384 cells, Excel's column limit, with distinct sequential
        /// numbers. It traces progress and an estimate of the remaining time.
        /// </summary>
        private static void WriteTestRows(XmlWriter writer)
        {
            var progress = 0;
            var sw = Stopwatch.StartNew();

            for (var row = 0; row < MaxExcelRows; row++) // column = letter, row = number
            {
                var percentComplete = (int)(100.0 * row / MaxExcelRows);

                // Traces only when the whole percentage changes. Progress starts at 0, so the
                // division below never sees a zero percentage.
                if (percentComplete != progress)
                {
                    progress = percentComplete;
                    // Scales elapsed time by the remaining fraction. For example, at 25% after 10
                    // seconds the estimate is 10 × (100/25 − 1) = 30 seconds.
                    var timeRemaining = sw.Elapsed.TotalSeconds * (100.0 / percentComplete - 1.0);
                    Trace.WriteLine($@" {percentComplete}, {row}/{MaxExcelRows}, est {timeRemaining} seconds remaining");
                }

                writer.WriteStartElement(
                    OpenXmlExtensions.XLSX_PREFIX,
                    OpenXmlExtensions.XLSX_ROW,
                    OpenXmlExtensions.XLSX_NS);

                for (var col = 0; col < 16384; col++)
                {
                    // Value row × 16384 + col numbers cells left to right, top to bottom, so the
                    // value in row 1 column 0 is 16384.
                    OpenXmlExtensions.WriteNumberCell(writer, row * 16384 + col, null);
                }

                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// This writes one row per mark event across the given subjects. It also fills
        /// _runs as a side effect, so the events are read only once.
        /// </summary>
        private void WriteMarksSheet(XmlWriter writer, MarksDatabase marksDatabase, Subject[] subjects)
        {
            writer.WriteStartElement(OpenXmlExtensions.XLSX_PREFIX, OpenXmlExtensions.XLSX_ROW, OpenXmlExtensions.XLSX_NS);
            OpenXmlExtensions.WriteTextCell(writer, "Observation time Spike2 (60 Hz)");
            OpenXmlExtensions.WriteTextCell(writer, "Observation time UTC");
            OpenXmlExtensions.WriteTextCell(writer, "Observation time (EST)");
            OpenXmlExtensions.WriteTextCell(writer, "Experiment Time");
            OpenXmlExtensions.WriteTextCell(writer, "Event or Group");
            OpenXmlExtensions.WriteTextCell(writer, "Channel or Index");
            OpenXmlExtensions.WriteTextCell(writer, "Cell or Variable");
            OpenXmlExtensions.WriteTextCell(writer, "Data");
            writer.WriteEndElement();

            // Numbers events consecutively across all subjects, starting at 1; it does not restart
            // for each subject.
            var index = 1;
            foreach (Subject subject in subjects)
            {
                foreach (MarksEvent marksEvent in marksDatabase.ReadEvents(subject.SubjectId, DateTime.MinValue, DateTime.MaxValue))
                {
                    // A subject gets an _runs entry only when it has at least one event.
                    if (!_runs.ContainsKey(subject.SubjectId))
                        _runs.Add(subject.SubjectId, new List<MarksEvent>());

                    _runs[subject.SubjectId].Add(marksEvent);

                    // Event times are treated as UTC and converted to the configured zone when an
                    // id is set; otherwise they are written as stored.
                    var localTime = _timeZoneId != ""
                        ? TimeZoneInfo.ConvertTimeFromUtc(marksEvent.Time, TimeZoneInfo.FindSystemTimeZoneById(_timeZoneId))
                        : marksEvent.Time;
                    // Elapsed experiment time is measured from _timeZero after normalising the
                    // event time to UTC.
                    var elapsed = marksEvent.Time.ToUniversalTime().Subtract(_timeZero);

                    writer.WriteStartElement(OpenXmlExtensions.XLSX_PREFIX, OpenXmlExtensions.XLSX_ROW, OpenXmlExtensions.XLSX_NS);
                    // The same local time goes into two cells with style indices 7 and 8, so the
                    // two columns can show it in different formats.
                    OpenXmlExtensions.WriteDateTimeCell(writer, localTime, 7);
                    OpenXmlExtensions.WriteDateTimeCell(writer, localTime, 8);
                    // The third column receives the time zone id itself rather than a converted
                    // time.
                    OpenXmlExtensions.WriteTextCell(writer, _timeZoneId);
                    OpenXmlExtensions.WriteTextCell(writer, CreateTimeCellValue(elapsed));
                    OpenXmlExtensions.WriteTextCell(writer, marksEvent.Character.ToString());
                    OpenXmlExtensions.WriteTextCell(writer, subject.Name);
                    OpenXmlExtensions.WriteTextCell(writer, index.ToString(CultureInfo.InvariantCulture));
                    OpenXmlExtensions.WriteTextCell(writer, marksEvent.Name);
                    writer.WriteEndElement();
                    index++;
                }
            }
        }

        private void WriteDatabaseRows(XmlWriter writer, string databasePath)
        {
            writer.WriteStartElement(OpenXmlExtensions.XLSX_PREFIX, OpenXmlExtensions.XLSX_ROW, OpenXmlExtensions.XLSX_NS);
            OpenXmlExtensions.WriteTextCell(writer, "Observation time Spike2 (60 Hz)");
            OpenXmlExtensions.WriteTextCell(writer, "Observation time UTC");
            OpenXmlExtensions.WriteTextCell(writer, "Experiment time");
            OpenXmlExtensions.WriteTextCell(writer, "Reading time in Excel");
            OpenXmlExtensions.WriteTextCell(writer, "Condition");
            OpenXmlExtensions.WriteTextCell(writer, "Data");
            OpenXmlExtensions.WriteTextCell(writer, "Notes");
            OpenXmlExtensions.WriteTextCell(writer, "Artifact");
            writer.WriteEndElement();

            using (var cn = new SQLiteConnection(SQLiteExtensions.GetConnectionString(databasePath)))
            using (var cm = cn.CreateCommand())
            {
                cn.Open();

                cm.CommandText = SQL;

                // Rows come from the SQL field. Column 0 holds UTC ticks, columns 1 to 4 are read
                // as strings, and columns 5 and 6 may be of any type.
                var reader = cm.ExecuteReader();
                while (reader.Read())
                {
                    writer.WriteStartElement(OpenXmlExtensions.XLSX_PREFIX, OpenXmlExtensions.XLSX_ROW, OpenXmlExtensions.XLSX_NS);
                    // Ticks are tagged as UTC so that ConvertTimeFromUtc accepts them before
                    // moving them into _timeZoneInfo.
                    var dt = new DateTime(reader.GetInt64(0), DateTimeKind.Utc);
                    dt = TimeZoneInfo.ConvertTimeFromUtc(dt, _timeZoneInfo);
                    OpenXmlExtensions.WriteDateTimeCell(writer, dt, 7);
                    OpenXmlExtensions.WriteDateTimeCell(writer, dt, 8);
                    OpenXmlExtensions.WriteTextCell(writer, reader.GetString(1));
                    OpenXmlExtensions.WriteTextCell(writer, reader.GetString(2));
                    OpenXmlExtensions.WriteTextCell(writer, reader.GetString(3));
                    OpenXmlExtensions.WriteTextCell(writer, reader.GetString(4));
                    // GetValue with ToString writes numbers or other types from the last two
                    // columns as text.
                    OpenXmlExtensions.WriteTextCell(writer, reader.GetValue(5).ToString());
                    OpenXmlExtensions.WriteTextCell(writer, reader.GetValue(6).ToString());
                    writer.WriteEndElement();
                }

                // The reader is closed before the using blocks dispose the command and connection.
                reader.Close();
            }
        }
    }
}
