/*
 * Holds a time span from StartTime to EndTime tied to a subject channel id, with all three values
 * set by the constructor.
 */
using System;

namespace Garrezo.Objects
{
    public class MarksBdm
    {
        public MarksBdm(long channelId, DateTime start, DateTime end)
        {
            SubjectChannelId = channelId;
            StartTime = start;
            EndTime = end;
        }
        public long SubjectChannelId { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }
}
