using System.Runtime.InteropServices;

namespace Garrezo.AdvancedSearch.Interfaces
{
    /// <summary>
    /// Start and end elapsed times (ns) of one data or analysis segment of a channel. Passed to and from the host
    /// (IGarrezoReview, IChannelSegments), so it is a plain sequential struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SegmentTime
    {
        /// <summary>
        /// Returned by IChannelSegments.GetSegmentAt on error.
        /// </summary>
        public static readonly SegmentTime Invalid = new SegmentTime(-1, -1);

        public long StartTime;

        public long EndTime;

        public SegmentTime(long startTime, long endTime)
        {
            StartTime = startTime;
            EndTime = endTime;
        }
    }
}
