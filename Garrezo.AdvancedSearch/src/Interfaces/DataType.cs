namespace Garrezo.AdvancedSearch.Interfaces
{
    /// <summary>
    /// Kind of data that is changing (beat, avg, or both)
    /// </summary>
    public enum DataType
    {
        /// <summary>
        /// The values match the DataType parameter in the data-changing notifications.
        /// </summary>
        BeatData = 0,
        AvgData = 1,
        Both = 2
    }
}
