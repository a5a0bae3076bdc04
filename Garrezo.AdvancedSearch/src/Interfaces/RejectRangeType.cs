namespace Garrezo.AdvancedSearch.Interfaces
{
    /// <summary>
    /// Rule used when selecting the time range of results to reject
    /// </summary>
    public enum RejectRangeType
    {
        /// <summary>
        /// Passed with the start and end times when rejecting results.
        /// </summary>
        Single = 0,
        Multi = 1
    }
}
