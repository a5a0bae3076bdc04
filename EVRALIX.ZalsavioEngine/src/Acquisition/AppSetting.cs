namespace Acquisition
{
    /// <summary>
    /// Fixed settings of the drop-out report.
    /// </summary>
    internal static class AppSetting
    {
        /// <summary>Folder (relative to the working folder) that holds the drop-out reports.</summary>
        internal const string REPORT_ROOT_FOLDER = "DropOutReports";
    }
}
