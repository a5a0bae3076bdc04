/*
 * Writes spreadsheet rows as raw XML for subject data: a plain table of subject name, species and
 * gender, and, for the raw data sheet, three header rows followed by averaged data rows. The three
 * header rows are subject names, channel labels and parameter column titles. The header pass
 * records merged ranges in the caller's MergeCells object, which AddMergedCellElement later writes
 * out, so those ranges exist only after AddRawDataSubjectRow has run. The third header row also
 * builds a map from each parameter label to its column, and every data row is placed through that
 * map. The data rows interleave several averaged data streams by time, one row per matching time
 * interval.
 */
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;

namespace Garrezo.Objects
{
    public partial class ResultsExporterUsingOpenXml : IDisposable
    {
        /// <summary>
        /// Adds the header row and one row per subject holding its name, species and gender.
        /// </summary>
        /// <param name="writer">XML Writer</param>
        /// <param name="exportedSubjects">The subjects to write out.</param>
        private void AddSubjectInfoRows(XmlWriter writer, IEnumerable<Subject> exportedSubjects)
        {
            // Header row; these literal strings are written into the cells exactly as given.
            writer.WriteStartElement(OpenXmlExtensions.XLSX_PREFIX, OpenXmlExtensions.XLSX_ROW, OpenXmlExtensions.XLSX_NS);
            OpenXmlExtensions.WriteTextCell(writer, "SUBJECT_NAME_HEADER");
            OpenXmlExtensions.WriteTextCell(writer, "SUBJECT_SPECIES_HEADER");
            OpenXmlExtensions.WriteTextCell(writer, "SUBJECT_GENDER_HEADER");
            writer.WriteEndElement();

            foreach (var subject in exportedSubjects)
            {
                writer.WriteStartElement(OpenXmlExtensions.XLSX_PREFIX, OpenXmlExtensions.XLSX_ROW, OpenXmlExtensions.XLSX_NS);
                OpenXmlExtensions.WriteTextCell(writer, subject.Name);
                OpenXmlExtensions.WriteTextCell(writer, subject.Species);
                // A null gender writes the placeholder text; otherwise the enum member name is
                // written.
                OpenXmlExtensions.WriteTextCell(writer,
                    subject.Gender.HasValue ? Enum.GetName(typeof(Gender), subject.Gender.Value) : "SUBJECT_GENDER_UNKNOWN");
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Adds the header rows of the raw data sheet containing the Subject ID's, followed by the averaged data rows.
        /// </summary>
        /// <param name="writer">XML Writer</param>
        /// <param name="exportedSubjects">The subjects to write out.</param>
        /// <param name="mergeCells">Collects the merged header cells.</param>
        /// <param name="averagedDataSets">The averaged data to write out.</param>
        /// <param name="dataRowCounts">The number of data rows of each data set.</param>
        /// <param name="cancellationToken">Cancels the export.</param>
        /// <param name="exportArrhythmias">Whether arrhythmia values are exported.</param>
        /// <param name="progress">Receives the export progress.</param>
        /// <param name="fileName">The name of the exported file.</param>
        /// <returns>Nothing.</returns>
        private void AddRawDataSubjectRow(
            XmlWriter writer,
            List<Subject> exportedSubjects,
            MergeCells mergeCells,
            IEnumerable<IEnumerable<Garrezo.Objects.AverageData>> averagedDataSets,
            IEnumerable<int> dataRowCounts,
            CancellationToken cancellationToken,
            bool exportArrhythmias,
            IProgress<ExportStatus> progress,
            string fileName)
        {
            // Row 1 holds the subject names, each spread across and merged over that subject's
            // columns.
            writer.WriteStartElement(OpenXmlExtensions.XLSX_PREFIX, OpenXmlExtensions.XLSX_ROW, OpenXmlExtensions.XLSX_NS);

            //output all the blanks for the static stuff
            for (int i = 0; i < 6; i++)
            {
                OpenXmlExtensions.WriteTextCell(writer, String.Empty);
            }

            // Six blank cells fill columns 1 to 6, so the first subject column is 7.
            int colOffset = 7;

            foreach (var subject in exportedSubjects)
            {

                int channelCount = SubjectChannelParameterLabelCount(subject);

                // For example, a subject with 3 parameter labels gets channelCount 4, a merge over
                // columns 7 to 10 of row 1, and colOffset advanced to 11. A subject with no labels
                // gets no merge and no cells.
                if (channelCount > 0)
                {
                    //one more column for the subject id
                    channelCount++;

                    // Merge the cells to center the subject id numbers
                    var mergeCell = new MergeCell
                    {
                        Reference = (String.Concat
                        (IntToAa(colOffset), "1:", IntToAa(colOffset + channelCount - 1), "1"))
                    };
                    mergeCells.AppendChild(mergeCell);
                }

                colOffset += channelCount;

                for (int i = 0; i < channelCount; i++)
                {
                    // The name is repeated in every cell of the range, not only the first.
                    OpenXmlExtensions.WriteTextCell(writer, subject.Name, 5u);
                }


            }

            writer.WriteEndElement();//row


            // Row 2 holds the channel labels under each subject, merged per channel over that
            // channel's parameter columns.
            writer.WriteStartElement(OpenXmlExtensions.XLSX_PREFIX, OpenXmlExtensions.XLSX_ROW, OpenXmlExtensions.XLSX_NS);

            for (int i = 0; i < 6; i++)
            {
                OpenXmlExtensions.WriteTextCell(writer, string.Empty);
            }

            colOffset = 7;
            foreach (var subject in exportedSubjects)
            {
                // A blank cell keeps this row aligned with the extra subject ID column counted in
                // row 1.
                if (SubjectChannelParameterLabelCount(subject) > 0)
                {
                    OpenXmlExtensions.WriteTextCell(writer, String.Empty);
                    colOffset++;
                }

                foreach (SubjectChannel subjChl in subject.Channels)
                {
                    // Materialized once so the count and the loop use the same label sequence.
                    var labelList = ChannelParameterLabels(subjChl).ToList();

                    int count = labelList.Count;
                    if (count > 0)
                    {
                        // Merge the cells to center the channel id numbers
                        var mergeCell = new MergeCell
                        {
                            Reference =
                                (String.Concat
                                    (IntToAa(colOffset), "2:", IntToAa(colOffset + labelList.Count - 1), "2"))
                        };
                        mergeCells.AppendChild(mergeCell);
                    }

                    for (int j = 0; j < count; j++)
                    {
                        OpenXmlExtensions.WriteTextCell(writer, subjChl.Label, 5u);
                    }

                    colOffset += count;
                }

            }

            writer.WriteEndElement();

            // Row 3 holds the column titles, and its column positions are what the data rows are
            // matched against.
            writer.WriteStartElement(OpenXmlExtensions.XLSX_PREFIX, OpenXmlExtensions.XLSX_ROW, OpenXmlExtensions.XLSX_NS);


            // Tracks the 1-based column of each parameter header, starting after the six static
            // columns.
            int paramDataColumn = 7;


            // Add the static headers
            OpenXmlExtensions.WriteTextCell(writer, ColumnLabel.Live_rec.ToString(), 5u);
            OpenXmlExtensions.WriteTextCell(writer, ColumnLabel.ID.ToString(), 5u);

            OpenXmlExtensions.WriteTextCell(writer, ColumnLabel.Signal.ToString(), 5u);



            OpenXmlExtensions.WriteTextCell(writer, ColumnLabel.StartTime.ToString(), 5u);
            OpenXmlExtensions.WriteTextCell(writer, ColumnLabel.EndTime.ToString(), 5u);

            OpenXmlExtensions.WriteTextCell(writer, ColumnLabel.Timestamp.ToString(), 5u);




            // Filled below with every label's column; Dictionary.Add throws if the same label
            // object appears twice.
            Dictionary<ChannelParameterLabel, int> parameterIDLookup = new Dictionary<ChannelParameterLabel, int>();


            foreach (var subject in exportedSubjects)
            {
                if (SubjectChannelParameterLabelCount(subject) > 0)
                {
                    OpenXmlExtensions.WriteTextCell(writer, ColumnLabel.SubjectID.ToString(), 5u);
                    paramDataColumn++;
                }

                foreach (SubjectChannel subjChl in subject.Channels)
                {
                    foreach (var label in ChannelParameterLabels(subjChl))
                    {
                        //create unit extension
                        string toOut =
                            string.IsNullOrEmpty(label.ParameterUnit)
                            ? GetParameterName(label)
                            : string.Format("{0}_[{1}]", GetParameterName(label), label.ParameterUnit);

                        OpenXmlExtensions.WriteTextCell(writer, toOut, 5u);
                        parameterIDLookup.Add(label, paramDataColumn);
                        paramDataColumn++;
                    }
                }

            }

            writer.WriteEndElement();

            int lineCount = 0;

            // Each source stream is paired with a one-element bool array that acts as a mutable
            // "finished" flag, because Tuple items cannot be reassigned.
            var innerDataList = new List<AverageData>();
            var outputList = new List<System.Tuple<IEnumerator<AverageData>, bool[]>>();
            foreach (var x in averagedDataSets)
            {
                IEnumerator<AverageData> enumerator = x.GetEnumerator();
                // Each enumerator is advanced once here so that Current holds its first item
                // before the merge loop reads it.
                enumerator.MoveNext();
                outputList.Add(System.Tuple.Create(enumerator, new bool[1]));
            }


            // Negative row counts are ignored, and the sum is only used for the progress
            // percentage.
            var numDataRows = dataRowCounts.Aggregate(0L, (e, it) => it > 0 ? e + it : e);
            long dataRowsProcessed = 0;

            try
            {
                // Each pass picks a start/end time from the unfinished streams and then drains
                // every stream's items with that exact pair into innerDataList. The pass stops
                // when no stream has a matching item left.
                while (true)
                {
                    innerDataList.Clear();

                    var minTime = DateTime.MaxValue;
                    var minTimeEnd = DateTime.MaxValue;

                    foreach (var av in outputList)
                    {
                        if (av.Item2[0]) continue;

                        var c = av.Item1.Current;
                        if (c == null) continue;

                        // A candidate replaces the current pick if either its start or its end
                        // time is earlier.
                        if (c.StartTime < minTime || c.EndTime < minTimeEnd)
                        {
                            minTime = c.StartTime;
                            minTimeEnd = c.EndTime;

                        }
                    }

                    foreach (var av in outputList)
                    {
                        // Consumes consecutive items from one stream while they match the chosen
                        // times. It stops when the stream ends (flag set), the item is null or
                        // differs in time, or the AveragedIntervalID changes.
                        while (true)
                        {
                            if (av.Item2[0]) break;

                            var en = av.Item1;
                            var current = en.Current;
                            if (current == null) break;
                            if (minTime != current.StartTime || minTimeEnd != current.EndTime) break;

                            var knownGoodAveragedId = current.AveragedIntervalID;



                            innerDataList.Add(current);

                            if (en.MoveNext() == false) { av.Item2[0] = true; break; }

                            current = en.Current;
                            if (current == null) break;

                            var newAveragedId = current.AveragedIntervalID;

                            //we are going to end up getting into infinite loop here with backwards data
                            if (newAveragedId != knownGoodAveragedId && knownGoodAveragedId != long.MinValue)
                                break;


                        }
                    }

                    // Returning here still runs the finally block, so the enumerators are
                    // disposed.
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    if (innerDataList.Count > 0)
                    {
                        WriteAverageDataRow(writer, innerDataList, parameterIDLookup, exportArrhythmias);
                        dataRowsProcessed++;
                    }

                    // Progress fires whenever the written-row count is a multiple of 100. For
                    // example, 200 rows of 1000 gives 20 percent.
                    if (dataRowsProcessed % 100L == 0L)
                    {
                        var percentage = numDataRows > 0 ? (int)(((double)dataRowsProcessed / numDataRows) * 100.0d) : 0;
                        ReportScaledProgress(progress, string.Format(Resources.AVERAGE_FILE_COUNT_EXPORTED, fileName, dataRowsProcessed, percentage), percentage, null, null);
                    }

                    // An empty pass means no stream had a matching item, which ends the export of
                    // data rows.
                    lineCount = innerDataList.Count;
                    if (lineCount == 0) break;

                }
            }
            finally
            {
                // Disposes every source enumerator on normal exit, cancellation or exception.
                foreach (var enumerator in outputList.Select(o => o.Item1))
                {
                    enumerator.Dispose();
                }
            }
        }


        private void AddMergedCellElement(XmlWriter writer, MergeCells mergeCells)
        {
            // Writes the merge ranges gathered by AddRawDataSubjectRow.
            OpenXmlExtensions.WriteElement(writer, mergeCells);
        }


    }
}
