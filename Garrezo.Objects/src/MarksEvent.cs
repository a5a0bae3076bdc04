using System;
using System.Collections.Generic;

namespace Garrezo.Objects
{
    /// <summary>
    /// An event mark placed on a subject at a point in time.
    /// </summary>
    public class MarksEvent
    {
        public MarksEvent(long subjectid, int index, string name, DateTime time)
        {
            SubjectId = subjectid;
            Index = index;
            Name = name;
            Time = time;
        }

        public long SubjectId { get; set; }
        public int Index { get; set; }
        public string Name { get; set; }
        public DateTime Time { get; set; }

        /// <summary>
        /// Row id of the event in its subject's marks database.
        /// </summary>
        public ulong EventId { get; set; }
        public string SubjectName { get; set; }
        /// <summary>
        /// Events are placed on a subject, not on a channel, and carry no comment, fields or
        /// grouping here; the export reads these and finds them empty.
        /// </summary>
        public string ChannelName { get; set; }
        public string EventComment { get; set; }
        public Dictionary<MarksEventField, object> EventFieldValues { get; } = new Dictionary<MarksEventField, object>();
        public bool IsGrouped { get; set; }
        public double RelativeTimeInMinutes { get; set; }

        /// <summary>
        /// Maps Index to a letter: 0 gives 'a' and 2 gives 'c'. A negative index gives 'x'. Large
        /// indexes run past 'z' into other characters.
        /// </summary>
        public char Character
        {
            get
            {
                if (Index < 0)
                {
                    return 'x';
                }
                return (char)('a' + Index);
            }
        }
    }

    /// <summary>
    /// A named field of an event, with the fields it depends on.
    /// </summary>
    public class MarksEventField
    {
        public string Name { get; set; }
        public List<MarksEventField> IndependentVariables { get; } = new List<MarksEventField>();
    }
}
