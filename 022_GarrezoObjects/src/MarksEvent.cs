using System;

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
}
