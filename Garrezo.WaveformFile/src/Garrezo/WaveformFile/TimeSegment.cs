using System;
using System.Collections.Generic;
using System.Linq;

namespace Garrezo.WaveformFile
{
    /// <summary>
    /// A time segment contains a start and an end time.
    /// </summary>
    public class TimeSegment
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public TimeSegment()
        { }

        /// <summary>
        /// Construct a time segment with the given start and end times.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        public TimeSegment(DateTime start, DateTime end)
        {
            Start = start;
            End = end;
        }

        /// <summary>
        /// Returns true if the time provided is between the start and end time, inclusive.
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public bool Contains(DateTime time)
        {
            // Both ends are inclusive, so a segment touching another at one instant shares that
            // instant with it.
            return Start <= time && End >= time;
        }

        /// <summary>
        /// Sorts the provided segments in ascending order by start time, then joins segments if the one ones end time equals another's start time.
        /// </summary>
        /// <param name="segments"></param>
        /// <returns></returns>
        public static List<TimeSegment> SortAndJoinSegments(IEnumerable<TimeSegment> segments)
        {
            var returnList = new List<TimeSegment>();
            // Sorted by start only; overlapping segments are not merged, just ones whose end
            // equals the next start exactly.
            foreach (var c in segments.OrderBy(c => c.Start))
            {
                // Mutates the End of the caller's segment object in place, so the input instances
                // change.
                if (returnList.Count > 0 && returnList.Last().End == c.Start)
                    returnList.Last().End = c.End;
                else
                    returnList.Add(c);
            }
            return returnList;
        }
    }
}
