using System.Collections.Generic;

namespace ParserSegmentConverter
{
    /// <summary>
    /// One data parser segment of a channel: start and end in nanoseconds from the review's time
    /// zero (90,000,000,000 is time zero + 90 s).
    /// </summary>
    public class ManagedParserSegment
    {
        public ManagedParserSegment(long start, long end)
        {
            Start = start;
            End = end;
        }

        public long Start { get; private set; }
        public long End { get; private set; }
    }

    /// <summary>
    /// The parser segments of each subject channel, as the host's data parser hands them over
    /// (the native parser's segment times are read by the host and set here per channel).
    /// </summary>
    public static class ParserSegmentInterop
    {
        private static readonly Dictionary<long, List<ManagedParserSegment>> _segmentsByChannel =
            new Dictionary<long, List<ManagedParserSegment>>();
        private static readonly object _lock = new object();

        /// <summary>
        /// Replaces the channel's segments; null or an empty list removes them.
        /// </summary>
        public static void SetSegmentsForChannel(long subjectChannelId, List<ManagedParserSegment> segments)
        {
            lock (_lock)
            {
                if (segments == null || segments.Count == 0)
                    _segmentsByChannel.Remove(subjectChannelId);
                else
                    _segmentsByChannel[subjectChannelId] = new List<ManagedParserSegment>(segments);
            }
        }

        public static void ClearSegments()
        {
            lock (_lock)
                _segmentsByChannel.Clear();
        }

        /// <summary>
        /// A copy of the channel's segments, or null when the channel has none.
        /// </summary>
        public static List<ManagedParserSegment> GetSegmentsForChannel(long subjectChannelId)
        {
            lock (_lock)
            {
                List<ManagedParserSegment> segments;
                return _segmentsByChannel.TryGetValue(subjectChannelId, out segments)
                    ? new List<ManagedParserSegment>(segments)
                    : null;
            }
        }

        public static bool ChannelHasParserSegments(long subjectChannelId)
        {
            lock (_lock)
                return _segmentsByChannel.ContainsKey(subjectChannelId);
        }
    }
}
