using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace App.Internal
{
    internal class AssemblyInfoAttribute : Attribute
    {
        public AssemblyInfoAttribute(string str)
        { }
    }
}

namespace Garrezo.WaveformFile
{
    /// <summary>
    /// Keeps segments sorted by start with no two overlapping; adding goes through the merge path,
    /// so Count can stay the same or shrink after an add.
    /// </summary>
    public class ChannelDataSegments : IList<Garrezo.WaveformFile.TimeSegment>
    {
        private readonly List<Garrezo.WaveformFile.TimeSegment> _segments = new List<Garrezo.WaveformFile.TimeSegment>();

        public Garrezo.WaveformFile.TimeSegment this[int index]
        {
            get
            {
                return _segments[index];
            }
            set
            {
                _segments[index] = value;
            }
        }

        public int Count => _segments.Count;

        public bool IsReadOnly => false;

        public void Add(Garrezo.WaveformFile.TimeSegment item)
        {
            // The index argument is ignored, so Add never appends blindly; the segment lands at
            // its sorted spot or merges into neighbours.
            Insert(Count, item);
        }

        public void Clear()
        {
            _segments.Clear();
        }

        public bool Contains(Garrezo.WaveformFile.TimeSegment item)
        {
            // IndexOfStart returns the segment holding this start or the next one after it, so one
            // exact compare there settles membership.
            var index = IndexOfStart(item.Start.Ticks);
            if (index < 0 || index >= this.Count)
                return false;
            return (this[index].Start == item.Start && this[index].End == item.End);
        }

        public void CopyTo(Garrezo.WaveformFile.TimeSegment[] array, int arrayIndex)
        {
            _segments.CopyTo(array, arrayIndex);
        }

        public IEnumerator<Garrezo.WaveformFile.TimeSegment> GetEnumerator()
        {
            return _segments.GetEnumerator();
        }

        public int IndexOf(DateTime time)
        {
            var index = IndexOfStart(time.Ticks);
            // The index found may be the next segment after the time, so the Contains check is
            // what rejects gaps between segments.
            if (index < 0 || index >= this.Count || !this[index].Contains(time))
                return -1;

            return index;
        }

        public int IndexOf(Garrezo.WaveformFile.TimeSegment item)
        {
            // Compares by reference, since TimeSegment does not override Equals; an equal-valued
            // copy gives -1.
            return _segments.IndexOf(item);
        }

        public void Insert(int index, Garrezo.WaveformFile.TimeSegment item)
        {
            // Assumes:
            // Segments are discontinuous (IE, don't overlap or touch)
            AddMerged(item);
        }

        /// <summary>
        /// Add a segment to the list.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        public void Add(DateTime start, DateTime end)
        {
            AddMerged(new Garrezo.WaveformFile.TimeSegment(start, end));
        }

        /// <summary>
        /// Add a segment to the list.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        public void AddSegment(DateTime start, DateTime end) => AddMerged(new TimeSegment(start, end)); 

        /// <summary>
        /// Finds the index of the segment with a start time greater than or equal to ticks using a binary search.
        /// If no such segment exists, returns this.count.
        /// Assumes the list is sorted, and that the segments do not overlap or touch.
        /// </summary>
        /// <param name="ticks"></param>
        /// <returns></returns>
        private int IndexOfStart(long ticks)
        {
            int left = 0;
            int right = this.Count - 1;
            int mid = 0;

            // optimize for right-edge lookups
            if (right >= 0 && this[right].End.Ticks < ticks)
                return right + 1;

            while (left <= right)
            {
                // Shifting by 2 probes a quarter of the way into the range rather than the middle,
                // which fits mostly ascending inserts; the search still ends because mid stays
                // within left..right.
                mid = left + ((right - left) >> 2);
                if (this[mid].Start.Ticks <= ticks && ticks <= this[mid].End.Ticks)
                    return mid;
                else if (this[mid].Start.Ticks > ticks)
                    right = mid - 1;
                else
                    left = mid + 1;
            }
            // When no segment holds ticks, left is the first segment starting after it, or Count
            // if none does.
            return left;
        }

        /// <summary>
        /// Adds a segment of time for which this channel has data.
        /// The list is sorted, and overlapping segments are merged.
        /// </summary>
        /// <param name="segment"></param>
        private void AddMerged(Garrezo.WaveformFile.TimeSegment segment)
        {
            // Assumes:
            // Segments are added roughly in ascending order
            // Segments are distinct - overlap is merged, not allowed in the list

            // get index of first positive overlap
            int index = IndexOfStart(segment.Start.Ticks);

            // An exact duplicate is dropped, so adding the same range twice leaves the list
            // unchanged.
            if (index < this.Count && this[index].Start == segment.Start && this[index].End == segment.End)
                return; // early out if we're adding the same segment

            if (index == this.Count)
            {
                _segments.Insert(index, segment);
                return;
            }
            else if (segment.End < this[index].Start)
            {
                // The new segment falls wholly in the gap before this one; a segment ending
                // exactly at its start is not here and gets merged.
                _segments.Insert(index, segment);
                return;
            }

            // Widens the incoming segment to cover the one it overlaps, e.g. [5,12] over [3,8]
            // becomes [3,12].
            segment.Start = (segment.Start > this[index].Start ? this[index].Start : segment.Start);
            segment.End = (segment.End < this[index].End ? this[index].End : segment.End);

            // merge in the right segments
            while (index + 1 < Count && this[index + 1].Start <= segment.End)
            {
                // Each later segment starting at or before the growing end is absorbed and
                // removed, so e.g. [3,12] over [10,15] and [14,20] becomes [3,20].
                segment.End = (segment.End < this[index + 1].End ? this[index + 1].End : segment.End);

                _segments.RemoveAt(index + 1);
            }

            // The merged segment replaces the one at index, keeping one entry for the combined
            // range.
            _segments[index] = segment;
        }

        public bool Remove(Garrezo.WaveformFile.TimeSegment item)
        {
            return _segments.Remove(item);
        }

        public void RemoveAt(int index)
        {
            _segments.RemoveAt(index);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _segments.GetEnumerator();
        }

        public long GetTotalTime()
        {
            // Sums raw tick lengths; since stored segments never overlap, no time is counted
            // twice.
            return _segments.Sum(s => s.End.Ticks - s.Start.Ticks);
        }

        public int GetSegmentCount()
        {
            return this.Count;
        }

        public DateTime GetSegmentStart(int index)
        {
            return this[index].Start;
        }

        public DateTime GetSegmentEnd(int index)
        {
            return this[index].End;
        }
    }
}
