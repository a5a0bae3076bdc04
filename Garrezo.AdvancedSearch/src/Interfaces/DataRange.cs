namespace Garrezo.AdvancedSearch.Interfaces
{
    /// <summary>
    /// Range of data that changed, handed in by the host with OnDataChanged. RangeType says which of the
    /// other members hold the range: the whole channel, one cycle, one log time, or a time span.
    /// </summary>
    public class DataRange
    {
        public long ChannelId { get; set; }

        public DataRangeType RangeType { get; set; }

        public long CycleId { get; set; }

        public long LogTime { get; set; }

        public long StartTime { get; set; }

        public long EndTime { get; set; }
    }
}
