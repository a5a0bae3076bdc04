/*
 * Describes one match result as a log time, a start-to-end time span, a mode and a type; every
 * value is fixed at construction except Type, which callers may change later.
 */
namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    public class MatchResultSegment
    {
        public long LogTime { get; private set; }
        public long StartTime { get; private set; }
        public long EndTime { get; private set; }
        public MatchResultMode Mode { get; private set; }
        public MatchResultType Type { get; set; }

        
        public MatchResultSegment(long logTime, long startTime, long endTime, MatchResultMode mode, MatchResultType type)
        {
            LogTime = logTime;
            StartTime = startTime;
            EndTime = endTime;
            Mode = mode;
            Type = type;
        }
    }
}
