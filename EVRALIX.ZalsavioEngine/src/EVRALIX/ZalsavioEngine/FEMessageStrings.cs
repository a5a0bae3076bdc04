namespace EVRALIX.ZalsavioEngine
{
    /// <summary>
    /// Texts of the packet buffer's settings log.
    /// </summary>
    internal static class FEMessageStrings
    {
        internal const string PigPipelineDataPipelineDelayEntryMsg = "Data pipeline delay: {0} seconds.";
    }
}
