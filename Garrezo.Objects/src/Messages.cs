namespace Garrezo.Objects
{
    /// <summary>
    /// Texts of the results export: sheet names, column headers and progress messages.
    /// </summary>
    internal static class Messages
    {
        internal static string EventLog_FileNameSuffix => ".log";
        internal static string ExportProgress_ExperimentLog => "Exporting experiment log";
        internal static string ExportProgress_Signals => "Exporting signals";
        internal static string MarksExporter_AllSubjectsSheetName => "[All Subjects]";
        internal static string MarksExporter_BinnedEventIdHeader => "Binned Event Id";
        internal static string MarksExporter_BinnedEventIdHeaderPrefix => "Binned Event Id: ";
        internal static string MarksExporter_BinningFieldName => "Bin";
        internal static string MarksExporter_Channel => "Channel";
        internal static string MarksExporter_Comment => "Comment";
        internal static string MarksExporter_EventId => "Event Id";
        internal static string MarksExporter_EventTime => "Event Time";
        internal static string MarksExporter_ExperimentLogColumn => "Entry";
        internal static string MarksExporter_ExperimentLogTimeStampColumn => "Time Stamp";
        internal static string MarksExporter_ExportMarkedEvents => "Marked Events";
        internal static string MarksExporter_LogSheetName => "Experiment Log";
        internal static string MarksExporter_MarkLabel => "Mark Label";
        internal static string MarksExporter_MarkLabel_DefaultColumn => "Event";
        internal static string MarksExporter_MarkLabel_DepGroupingColumn => "Group";
        internal static string MarksExporter_RelativeTimeInMinutes => "Relative Time (min)";
        internal static string MarksExporter_SignalName => "Signal";
        internal static string MarksExporter_SignalTime => "Signal Time";
        internal static string MarksExporter_SignalValue => "Value";
        internal static string MarksExporter_Signals => "Signals";
        internal static string MarksExporter_SubjectName => "Subject";
    }
}
