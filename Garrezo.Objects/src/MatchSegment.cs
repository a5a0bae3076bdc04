/*
 * Holds three long time values (a log time plus a start and an end time), fixed at construction
 * because the setters are private.
 */
namespace Garrezo.Objects
{
    public class MatchSegment
    {
        public MatchSegment(long logTime, long startTime, long endTime)
        {
            LogTime = logTime;
            StartTime = startTime;
            EndTime = endTime;
        }

        public long LogTime { get; private set; }
        public long StartTime { get; private set; }
        public long EndTime { get; private set; }
    }
}
