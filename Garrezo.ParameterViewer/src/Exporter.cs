/*
 * Writes the selected subjects' data to CSV files in the experiment file's directory. Export
 * writes one file per subject for each category: parameters (windowed or event-aligned), events
 * and notes. It then lists the created files in a message box. ExportPivot instead writes one
 * combined long-format file, with a row per subject, parameter and sample. Windowed exports take
 * their time range from the graph's visible X axis, while aligned exports build an
 * EventAlignmentInfo from the experiment and ask each parameter for its aligned segments. A single
 * exportTime per run gives every file of that run the same timestamp suffix.
 */
using Garrezo.ParameterViewer.ViewModels;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace Garrezo.ParameterViewer
{
    internal class Exporter
    {
        /// <summary>
        /// Built from the current culture on the first FormatDateTime call and reused for every
        /// later call in the process.
        /// </summary>
        private static string _dateTimeFormatString;
        /// <summary>
        /// Built on the first FormatTimeSpan call and reused afterwards, like the date-time format
        /// string.
        /// </summary>
        private static string _timeSpanFormatString;

        /// <summary>
        /// Both branches write a single combined file. The aligned branch ignores the graph's
        /// visible range and takes its window from the experiment's event settings.
        /// </summary>
        public static void ExportPivot(ExperimentViewModel experiment, bool pivotTableFormat = true)
        {
            var exportTime = DateTime.Now;

            if (experiment.AlignToEvent)
            {
                ExportAlignedPivotTableFormat(experiment, exportTime);
                return;
            }

            // XMin and XMax are OxyPlot axis doubles, and DateTimeAxis.ToDateTime turns them back
            // into DateTime values, so the range visible on the graph becomes the export window.
            var tMin = OxyPlot.Axes.DateTimeAxis.ToDateTime(experiment.MyGraphControlViewModel.XMin);
            var tMax = OxyPlot.Axes.DateTimeAxis.ToDateTime(experiment.MyGraphControlViewModel.XMax);

            ExportPivotTableFormat(experiment, tMin, tMax, exportTime);
        }
        /// <summary>
        /// The selection is checked here first, so the category methods return null on selection
        /// only when Subjects itself is null. In aligned mode only parameter files are written, and
        /// events and notes are not exported.
        /// </summary>
        public static void Export(ExperimentViewModel experiment)
        {
            var selectedSubjects = experiment.Subjects?.Where(s => s.IsSelected);
            if (selectedSubjects == null || !selectedSubjects.Any())
            {
                MessageBox.Show("No subjects selected for export.", "Garrezo Parameter Viewer", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            var exportTime = DateTime.Now;
            List<string> exportedFiles;
            if (experiment.AlignToEvent)
            {
                exportedFiles = ExportAlignedParameters(experiment, exportTime);

                // Null means a consistency check failed and its error box was already shown, so
                // the summary is skipped. Files finished for earlier subjects stay on disk.
                if (exportedFiles == null)
                    return;
            }
            else
            {
                var tMin = OxyPlot.Axes.DateTimeAxis.ToDateTime(experiment.MyGraphControlViewModel.XMin);
                var tMax = OxyPlot.Axes.DateTimeAxis.ToDateTime(experiment.MyGraphControlViewModel.XMax);

                exportedFiles = ExportParameters(experiment, tMin, tMax, exportTime);

                if (exportedFiles == null)
                    return;

                // Events and notes use the same window as the parameters, and their files are
                // appended to the summary after the parameter files.
                var exportedEventFiles = ExportEvents(experiment, tMin, tMax, exportTime);
                if (exportedEventFiles != null)
                    exportedFiles.AddRange(exportedEventFiles);

                var exportedNoteFiles = ExportNotes(experiment, tMin, tMax, exportTime);
                if (exportedNoteFiles != null)
                    exportedFiles.AddRange(exportedNoteFiles);
            }

            // The list is empty when no selected subject had a matching parameter, event or note
            // in range; no message is shown in that case.
            if (!exportedFiles.Any())
                return;

            var summaryText = "Export complete.\n\nFiles created:\n\n";
            foreach (var s in exportedFiles)
            {
                summaryText += s + "\n";
            }
            MessageBox.Show(summaryText, "Garrezo Parameter Viewer", MessageBoxButton.OK);
        }

        /// <summary>
        /// Writes one wide CSV per subject: a "Date and Time" column, then one column per selected
        /// parameter. Rows are matched by index, and every parameter must have the first
        /// parameter's sample count and the same Time.End at each index. If not, an error box is
        /// shown and the method returns null.
        /// </summary>
        public static List<string> ExportParameters(ExperimentViewModel experiment, DateTime tMin, DateTime tMax, DateTime exportTime)
        {
            var selectedSubjects = experiment.Subjects?.Where(s => s.IsSelected);
            if (selectedSubjects == null)
                return null;

            var exportedFiles = new List<string>();
            foreach (var subject in selectedSubjects)
            {
                var fileName = CreateFileName(experiment.FileName, subject.Name, "Parameters", exportTime);
                var sw = new System.IO.StreamWriter(fileName);

                var parameters = new List<ParameterViewModel>();
                // Columns follow the order of experiment.AllParameters, not the subject's own
                // list. A subject holding two parameters with the same TypeInfo gets two columns.
                foreach (var ptiFilter in experiment.AllParameters)
                {
                    if (ptiFilter.IsSelected)
                    {
                        foreach (var p in subject.Parameters)
                        {
                            if (p != null && p.TypeInfo.Equals(ptiFilter))
                                parameters.Add(p);
                        }
                    }
                }

                if (parameters.Any())
                {
                    var nParams = parameters.Count;
                    // The first matched parameter is the reference: its sample count and end times
                    // decide which rows are written.
                    var nSamples = parameters[0].Values.Count;
                    var line = "\"Date and Time\"";
                    for (var i = 0; i < nParams; ++i)
                    {
                        line += string.Format(",\"{0}\"", parameters[i].LongName);
                        if (parameters[i].Values.Count != nSamples)
                        {
                            MessageBox.Show("ERROR: inconsistent number of rows", "Garrezo Parameter Viewer", MessageBoxButton.OK, MessageBoxImage.Hand);
                            return null;
                        }
                    }
                    sw.WriteLine(line);
                    // Samples are treated as ascending in time: rows before tMin are skipped and
                    // the loop stops at the first row after tMax. With end times at 1, 2 and 3
                    // minutes and a window of 2 to 2 minutes, index 0 is skipped, index 1 is
                    // written and index 2 ends the loop.
                    for (var s = 0; s < nSamples; ++s)
                    {
                        var referenceTime = parameters[0].Values[s].Time.End;
                        if (referenceTime < tMin)
                            continue;
                        if (referenceTime > tMax)
                            break;
                        line = string.Format("\"{0}\"", FormatDateTime(referenceTime));
                        for (var i = 0; i < nParams; ++i)
                        {
                            if (referenceTime != parameters[i].Values[s].Time.End)
                            {
                                MessageBox.Show("ERROR: inconsistent parameter time values", "Garrezo Parameter Viewer", MessageBoxButton.OK, MessageBoxImage.Hand);
                                return null;
                            }
                            var fVal = parameters[i].Values[s].Value;
                            // NaN becomes an empty field. Other values are quoted, so a culture
                            // whose decimal separator is a comma does not split the field.
                            if (float.IsNaN(fVal))
                                line += ", ";
                            else
                                line += string.Format(",\"{0}\"", fVal);
                        }
                        sw.WriteLine(line);
                    }
                    sw.Close();
                    exportedFiles.Add(fileName);
                }
            }
            return exportedFiles;
        }

        /// <summary>
        /// Same wide layout as ExportParameters, but rows are grouped by aligned segment. Each
        /// parameter's segments come from AlignedParameterSegments with one shared
        /// EventAlignmentInfo. Every parameter must have the first parameter's segment count,
        /// per-segment sample counts and sample offsets, or the method shows an error and returns
        /// null.
        /// </summary>
        public static List<string> ExportAlignedParameters(ExperimentViewModel experiment, DateTime exportTime)
        {
            var selectedSubjects = experiment.Subjects?.Where(s => s.IsSelected);
            if (selectedSubjects == null)
                return null;

            // Copies the event type and the before and after times from the experiment, so every
            // parameter of every subject is cut with the same settings.
            var alignmentInfo = new EventAlignmentInfo();
            alignmentInfo.SelectedEventType = experiment.SelectedEventType;
            alignmentInfo.TimeBeforeEvent = experiment.TimeBeforeEvent;
            alignmentInfo.TimeAfterEvent = experiment.TimeAfterEvent;

            var exportedFiles = new List<string>();
            foreach (var subject in selectedSubjects)
            {
                var fileName = CreateFileName(experiment.FileName, subject.Name, "Parameters", exportTime);
                var sw = new System.IO.StreamWriter(fileName);

                var parameters = new List<ParameterViewModel>();
                var alignedSegments = new List<AlignedParameterSegment[]>();
                foreach (var ptiFilter in experiment.AllParameters)
                {
                    if (ptiFilter.IsSelected)
                    {
                        foreach (var p in subject.Parameters)
                        {
                            if (p != null && p.TypeInfo.Equals(ptiFilter))
                            {
                                parameters.Add(p);

                                // Materialised to an array so the segments can be counted and
                                // indexed by position when rows are built.
                                var segmentsForParameter = p.AlignedParameterSegments(subject.Events, alignmentInfo).ToArray();
                                alignedSegments.Add(segmentsForParameter);
                            }
                        }
                    }
                }

                if (parameters.Any())
                {
                    var nParameters = parameters.Count;
                    var firstSegments = alignedSegments[0];
                    if (firstSegments == null)
                    {
                        MessageBox.Show("ERROR: no aligned segments", "Garrezo Parameter Viewer", MessageBoxButton.OK, MessageBoxImage.Hand);
                        return null;
                    }
                    var nSegments = firstSegments.Length;
                    // Per-segment sample counts of the first parameter. For example, two events
                    // with 5 and 3 samples give [5, 3], which produces 8 data rows.
                    var nSamples = alignedSegments[0].Select(seg => seg.Values.Count).ToList();
                    var line = "\"Date and Time\",\"Time from Event\"";
                    for (var i = 0; i < nParameters; ++i)
                    {
                        line += string.Format(",\"{0}\"", parameters[i].LongName);
                        if (alignedSegments[i].Length != nSegments)
                        {
                            MessageBox.Show("ERROR: inconsistent number of aligned segments", "Garrezo Parameter Viewer", MessageBoxButton.OK, MessageBoxImage.Hand);
                            return null;
                        }
                        // iSeg advances in step with this parameter's segments. The length check
                        // above keeps it within nSamples.
                        var iSeg = 0;
                        foreach (var seg in alignedSegments[i])
                        {
                            if (nSamples[iSeg++] != seg.Values.Count)
                            {
                                MessageBox.Show("ERROR: inconsistent number of aligned segment samples", "Garrezo Parameter Viewer", MessageBoxButton.OK, MessageBoxImage.Hand);
                                return null;
                            }
                        }
                    }
                    sw.WriteLine(line);
                    for (var s = 0; s < nSegments; ++s)
                    {
                        for (var t = 0; t < nSamples[s]; ++t)
                        {
                            // The absolute time is the segment's ReferenceTime plus the sample
                            // Offset, and "Time from Event" is the offset alone. A reference of
                            // 10:00:00 with an offset of -30 s gives 09:59:30 and "-00:00:30.000".
                            var referenceTime = alignedSegments[0][s].ReferenceTime;
                            var timeFromEvent = alignedSegments[0][s].Values[t].Offset;
                            var time = referenceTime + timeFromEvent;
                            line = string.Format("\"{0}\",\"{1}\"", FormatDateTime(time), FormatTimeSpan(timeFromEvent));
                            for (var i = 0; i < nParameters; ++i)
                            {
                                // Only offsets are compared across parameters; the reference time
                                // always comes from the first parameter's segment.
                                if (timeFromEvent != alignedSegments[i][s].Values[t].Offset)
                                {
                                    MessageBox.Show("ERROR: inconsistent parameter time values", "Garrezo Parameter Viewer", MessageBoxButton.OK, MessageBoxImage.Hand);
                                    return null;
                                }
                                var fVal = alignedSegments[i][s].Values[t].Value;
                                if (float.IsNaN(fVal))
                                    line += ",";
                                else
                                    line += string.Format(",\"{0}\"", fVal);
                            }

                            sw.WriteLine(line);
                        }
                    }
                    sw.Close();
                    exportedFiles.Add(fileName);
                }
            }
            return exportedFiles;
        }

        /// <summary>
        /// Writes one file per subject with at least one event. Events are treated as time-ordered:
        /// the loop stops at the first event after tMax. If no event falls inside the window, the
        /// file is deleted, so only files containing rows are returned.
        /// </summary>
        public static List<string> ExportEvents(ExperimentViewModel experiment, DateTime tMin, DateTime tMax, DateTime exportTime)
        {
            var selectedSubjects = experiment.Subjects?.Where(s => s.IsSelected);
            if (selectedSubjects == null)
                return null;

            var exportedFiles = new List<string>();
            foreach (var subject in selectedSubjects)
            {
                if (subject.Events.Count == 0)
                    continue;

                var fileName = CreateFileName(experiment.FileName, subject.Name, "Events", exportTime);
                var sw = new System.IO.StreamWriter(fileName);

                var line = "\"Time\",\"Event Character\",\"Description\"";
                sw.WriteLine(line);
                var sampleCount = 0;
                foreach (var event_ in subject.Events)
                {
                    if (event_.EventTime < tMin)
                        continue;
                    if (event_.EventTime > tMax)
                        break;

                    // Embedded quotes in the event name are doubled, following CSV quoting. A null
                    // name prints as an empty field because string.Format renders null as empty.
                    line = string.Format("\"{0}\",\"{1}\",\"{2}\"", FormatDateTime(event_.EventTime), event_.EventLetter, event_.EventName?.Replace("\"", "\"\""));
                    sw.WriteLine(line);
                    sampleCount++;
                }
                sw.Close();

                if (sampleCount == 0)
                    System.IO.File.Delete(fileName);
                else
                    exportedFiles.Add(fileName);
            }
            return exportedFiles;
        }

        /// <summary>
        /// Follows the same steps as ExportEvents: notes are treated as time-ordered, quotes in the
        /// text and user name are doubled, and a file with no note in the window is deleted.
        /// </summary>
        public static List<string> ExportNotes(ExperimentViewModel experiment, DateTime tMin, DateTime tMax, DateTime exportTime)
        {
            var selectedSubjects = experiment.Subjects?.Where(s => s.IsSelected);
            if (selectedSubjects == null)
                return null;

            var exportedFiles = new List<string>();
            foreach (var subject in selectedSubjects)
            {
                var notes = subject.Notes;
                if (notes.Count == 0)
                    continue;

                var fileName = CreateFileName(experiment.FileName, subject.Name, "Notes", exportTime);
                var sw = new System.IO.StreamWriter(fileName);

                var line = "\"Time\",\"Text\",\"User\"";
                sw.WriteLine(line);
                var sampleCount = 0;
                foreach (var note in notes)
                {
                    if (note.NoteTime < tMin)
                        continue;
                    if (note.NoteTime > tMax)
                        break;

                    line = string.Format("\"{0}\",\"{1}\",\"{2}\"", FormatDateTime(note.NoteTime), note.NoteText?.Replace("\"", "\"\""), note.UserName?.Replace("\"", "\"\""));
                    sw.WriteLine(line);
                    sampleCount++;
                }
                sw.Close();

                if (sampleCount == 0)
                    System.IO.File.Delete(fileName);
                else
                    exportedFiles.Add(fileName);
            }
            return exportedFiles;
        }

        /// <summary>
        /// The name is built as
        /// &lt;directory&gt;\&lt;experiment&gt;_&lt;subject&gt;_&lt;category&gt;_&lt;yyyyMMdd_HHmmss&gt;.csv.
        /// The shared exportTime gives all of one run's files the same suffix. The subject name is
        /// inserted as it is, and a backslash is used as the path separator.
        /// </summary>
        private static string CreateFileName(string experimentPath, string subjectName, string category, DateTime exportTime)
        {
            var experimentFileName = System.IO.Path.GetFileNameWithoutExtension(experimentPath);
            var experimentDir = System.IO.Path.GetDirectoryName(experimentPath);
            return $@"{experimentDir}\{experimentFileName}_{subjectName}_{category}_{exportTime.ToString("yyyyMMdd_HHmmss")}.csv";
        }

        /// <summary>
        /// Name for the combined pivot file, which has no subject or category part.
        /// </summary>
        private static string CreateFileName(string experimentPath, DateTime exportTime)
        {
            var experimentFileName = System.IO.Path.GetFileNameWithoutExtension(experimentPath);
            var experimentDir = System.IO.Path.GetDirectoryName(experimentPath);
            return $@"{experimentDir}\{experimentFileName}_{exportTime.ToString("yyyyMMdd_HHmmss")}.csv";
        }

        /// <summary>
        /// Writes long-format rows for each subject, parameter and sample whose end time lies
        /// within the window. Both bounds use continue, so the sample order does not matter, and
        /// parameters need not share timestamps or sample counts. Nothing is checked for
        /// consistency here.
        /// </summary>
        public static void ExportPivotTableFormat(ExperimentViewModel experiment, DateTime tMin, DateTime tMax, DateTime exportTime)
        {
            var selectedSubjects = experiment.Subjects?.Where(s => s.IsSelected);
            if (selectedSubjects == null || !selectedSubjects.Any())
            {
                MessageBox.Show("No subjects selected for export.", "Garrezo Parameter Viewer", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            var fileName = CreateFileName(experiment.FileName, exportTime);
            var sw = new System.IO.StreamWriter(fileName);

            sw.WriteLine("\"Subject\",\"Parameter Name\",\"Date and Time\",\"Parameter Value\"");

            foreach (var subject in selectedSubjects)
            {
                foreach (var ptiFilter in experiment.AllParameters)
                {
                    if (ptiFilter.IsSelected)
                    {
                        foreach (var p in subject.Parameters)
                        {
                            if (p != null && p.TypeInfo.Equals(ptiFilter))
                            {
                                foreach (var b in p.Values)
                                {
                                    if (b.Time.End < tMin)
                                        continue;
                                    if (b.Time.End > tMax)
                                        continue;

                                    // F4 uses the current culture with four decimals, so 3.14159
                                    // is written as 3.1416.
                                    sw.WriteLine(string.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\"", subject.Name, p.LongName, FormatDateTime(b.Time.End), b.Value.ToString("F4")));
                                }
                            }
                        }
                    }
                }
            }

            sw.Close();
            MessageBox.Show(string.Format("Export complete.\n\nData exported to {0}", fileName), "Garrezo Parameter Viewer", MessageBoxButton.OK);
        }


        /// <summary>
        /// Writes one row per aligned sample with seven columns: the event's reference time, the
        /// absolute time, the offset as formatted text, the offset in seconds and the value. Null
        /// segments are skipped, and parameters are not cross-checked, so segment and sample counts
        /// may differ between them.
        /// </summary>
        public static void ExportAlignedPivotTableFormat(ExperimentViewModel experiment, DateTime exportTime)
        {
            var selectedSubjects = experiment.Subjects?.Where(s => s.IsSelected);
            if (selectedSubjects == null || !selectedSubjects.Any())
            {
                MessageBox.Show("No subjects selected for export.", "Garrezo Parameter Viewer", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            var alignmentInfo = new EventAlignmentInfo();
            alignmentInfo.SelectedEventType = experiment.SelectedEventType;
            alignmentInfo.TimeBeforeEvent = experiment.TimeBeforeEvent;
            alignmentInfo.TimeAfterEvent = experiment.TimeAfterEvent;

            var fileName = CreateFileName(experiment.FileName, exportTime);
            var sw = new System.IO.StreamWriter(fileName);

            sw.WriteLine("\"Subject\",\"Parameter Name\",\"Event Date and Time\",\"Date and Time\",\"Time from Event\",\"Seconds from Event\",\"Parameter Value\"");
            foreach (var subject in selectedSubjects)
            {
                foreach (var ptiFilter in experiment.AllParameters)
                {
                    if (ptiFilter.IsSelected)
                    {
                        foreach (var p in subject.Parameters)
                        {
                            if (p != null && p.TypeInfo.Equals(ptiFilter))
                            {
                                foreach (var s in p.AlignedParameterSegments(subject.Events, alignmentInfo))
                                {
                                    if (s != null)
                                    {
                                        foreach (var b in s.Values)
                                        {
                                            // The offset is rebuilt from its milliseconds for the
                                            // absolute time and the formatted column. The "Seconds
                                            // from Event" column uses the original Offset's
                                            // TotalSeconds.
                                            var timeFromEvent = TimeSpan.FromMilliseconds(b.Offset.TotalMilliseconds);
                                            var time = s.ReferenceTime + timeFromEvent;
                                            sw.WriteLine(string.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\",\"{5}\",\"{6}\"",
                                                subject.Name,
                                                p.LongName,
                                                FormatDateTime(s.ReferenceTime),
                                                FormatDateTime(time),
                                                FormatTimeSpan(timeFromEvent),
                                                b.Offset.TotalSeconds,
                                                b.Value.ToString("F4")));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            sw.Close();
            MessageBox.Show(string.Format("Export complete.\n\nData exported to {0}", fileName), "Garrezo Parameter Viewer", MessageBoxButton.OK);
        }

        /// <summary>
        /// Dates are written year first with milliseconds, using the culture's separators. With
        /// ":", "/" and "." the format is yyyy/MM/dd HH:mm:ss.fff, which sorts as text in time
        /// order.
        /// </summary>
        private static string FormatDateTime(DateTime time)
        {
            if (_dateTimeFormatString == null)
            {
                var ts = CultureInfo.CurrentCulture.DateTimeFormat.TimeSeparator; // culture-appropriate time separator (e.g. ":")
                var ds = CultureInfo.CurrentCulture.DateTimeFormat.DateSeparator; // culture-appropriate date separator (e.g. "/")
                var ns = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator; // culture-appropriate number decimal separator (e.g. ".")
                _dateTimeFormatString = $"yyyy{ds}MM{ds}dd HH{ts}mm{ts}ss{ns}fff";
            }

            // Because the format string is cached, a culture change after the first call does not
            // change the separators.
            return time.ToString(_dateTimeFormatString);
        }

        private static string FormatTimeSpan(TimeSpan span)
        {
            if (_timeSpanFormatString == null)
            {
                var ts = CultureInfo.CurrentCulture.DateTimeFormat.TimeSeparator; // culture-appropriate time separator (e.g. ":")
                var ns = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator; // culture-appropriate number decimal separator (e.g. ".")
                // TimeSpan custom formats throw a FormatException on unescaped separator
                // characters, so each separator is wrapped in single quotes as a literal.
                _timeSpanFormatString = $@"hh'{ts}'mm'{ts}'ss'{ns}'fff";
            }

            // TimeSpan custom formats print the magnitude without a sign, so "-" is prepended. A
            // span of -90 s with ":" and "." gives "-00:01:30.000".
            if (span.Ticks < 0)
                return "-" + span.ToString(_timeSpanFormatString);

            return span.ToString(_timeSpanFormatString);
        }
    }

    /// <summary>
    /// Holds selected subject names and parameter types. The constructor makes both lists empty
    /// rather than null.
    /// </summary>
    public class GraphSelections
    {
        public List<string> Subjects;
        public List<ParameterTypeInfo> ParameterTypes;

        public GraphSelections()
        {
            Subjects = new List<string>();
            ParameterTypes = new List<ParameterTypeInfo>();
        }
    }
}
