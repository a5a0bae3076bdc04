namespace Garrezo.AdvancedSearch.Interfaces
{
    /// <summary>
    /// Describes how a changed data range is specified
    /// </summary>
    public enum DataRangeType
    {
        /// <summary>
        /// The whole data range changed, so no bounds apply.
        /// </summary>
        EntireRange = 0,
        CycleBased = 1,
        /// <summary>
        /// The range is given as log times rather than cycles.
        /// </summary>
        LogTimeBased = 2,
        TimeRangeBased = 3
    }
}
