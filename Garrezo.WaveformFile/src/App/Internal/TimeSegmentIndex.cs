/*
 * Indexes time segments and block entries by channel id. AddSegment puts each segment into two
 * sorted lists for its channel, one keyed by start time and one by end time, so the earliest start
 * and latest end are read from the ends of those lists. ExtendSegmentStart and ExtendSegmentEnd
 * change a segment's start or end and rekey it in the matching list only. Block entries live in a
 * separate per-channel list in insertion order, which GetBlockAddress searches linearly to map a
 * time to an address.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Internal
{
    internal class TimeSegmentIndex
    {
        /// <summary>
        /// Per channel, segments sorted by Start, so GetEarliestStart reads the key at index 0.
        /// </summary>
        private Dictionary<long, SortedList<DateTime, ChannelTimeSegment>> _earlyTimeSegments;
        /// <summary>
        /// The same segments per channel sorted by End, so the last key is the channel's latest
        /// end.
        /// </summary>
        private Dictionary<long, SortedList<DateTime, ChannelTimeSegment>> _latestTimeSegments;
        /// <summary>
        /// Block entries per channel, unsorted and kept in the order AddBlockEntry received them.
        /// </summary>
        private Dictionary<long, List<SuperEntry>> _blockListEntries;

        public TimeSegmentIndex()
        {
            _earlyTimeSegments = new Dictionary<long, SortedList<DateTime, ChannelTimeSegment>>(16);
            _latestTimeSegments = new Dictionary<long, SortedList<DateTime, ChannelTimeSegment>>(16);
            _blockListEntries = new Dictionary<long, List<SuperEntry>>();
        }

        private Dictionary<long, SortedList<DateTime, ChannelTimeSegment>> EarlyTimeSegments
        {
            get { return _earlyTimeSegments; }
            set { _earlyTimeSegments = value; }
        }

        private Dictionary<long, SortedList<DateTime, ChannelTimeSegment>> LatestTimeSegments
        {
            get { return _latestTimeSegments; }
            set { _latestTimeSegments = value; }
        }

        private Dictionary<long, List<SuperEntry>> BlockListEntries
        {
            get { return _blockListEntries; }
            set { _blockListEntries = value; }
        }

        public DateTime GetEarliestStart(long channelId)
        {
            SortedList<DateTime, ChannelTimeSegment> sortedList;
            if (_earlyTimeSegments.TryGetValue(channelId, out sortedList))
            {
                return sortedList.Keys[0];
            }
            // An unknown channel reports MaxValue, so a test for an earlier start fails for it.
            return DateTime.MaxValue;
        }

        public DateTime GetLatestEnd(long channelId)
        {
            SortedList<DateTime, ChannelTimeSegment> sortedList;
            if (_latestTimeSegments.TryGetValue(channelId, out sortedList))
            {
                return sortedList.Keys[sortedList.Count - 1];
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Tests only the channel's overall span from earliest start up to but excluding latest
        /// end, not gaps between segments; with segments 10:00–11:00 and 12:00–13:00 this returns
        /// true for 11:30. An unknown channel gives false, since a MaxValue start exceeds every
        /// date but MaxValue and a MinValue end is at most that one.
        /// </summary>
        public bool HasSegmentAt(long channelId, DateTime date)
        {
            if (GetEarliestStart(channelId) > date)
            {
                return false;
            }
            if (GetLatestEnd(channelId) <= date)
            {
                return false;
            }
            return true;
        }

        public long GetLatestTicksPerSample(long channelId)
        {
            SortedList<DateTime, ChannelTimeSegment> sortedList;
            if (_latestTimeSegments.TryGetValue(channelId, out sortedList))
            {
                // The last value is the segment with the latest end time on the channel; -1 marks an
                // unknown channel.
                return sortedList.Values[sortedList.Count - 1].TicksPerSample;
            }
            return -1;
        }

        public long GetBlockAddress(long channelId, DateTime date)
        {
            List<SuperEntry> blockListEntries;
            if (_blockListEntries.TryGetValue(channelId, out blockListEntries))
            {
                foreach (SuperEntry item in blockListEntries)
                {
                    // Half-open range, so a date equal to End matches the next entry instead; the
                    // first match in insertion order wins, and no match or an unknown channel
                    // returns -1.
                    if (item.Start <= date && item.End > date)
                    {
                        return item.Address;
                    }
                }
            }
            return -1L;
        }

        /// <summary>
        /// Both lists use the segment's times as keys, so SortedList.Add throws ArgumentException
        /// when another segment on the same channel has the same start, or the same end.
        /// </summary>
        internal void AddSegment(ChannelTimeSegment segment)
        {
            SortedList<DateTime, ChannelTimeSegment> sortedList;
            if (!EarlyTimeSegments.TryGetValue(segment.ChannelId, out sortedList))
            {
                sortedList = new SortedList<DateTime, ChannelTimeSegment>();
                EarlyTimeSegments.Add(segment.ChannelId, sortedList);
            }
            sortedList.Add(segment.Start, segment);

            if (!LatestTimeSegments.TryGetValue(segment.ChannelId, out sortedList))
            {
                sortedList = new SortedList<DateTime, ChannelTimeSegment>();
                LatestTimeSegments.Add(segment.ChannelId, sortedList);
            }
            sortedList.Add(segment.End, segment);
        }

        internal bool ExtendSegmentEnd(long channelId, DateTime oldEndTime, DateTime newEndTime)
        {
            SortedList<DateTime, ChannelTimeSegment> sortedList;
            if (LatestTimeSegments.TryGetValue(channelId, out sortedList))
            {
                ChannelTimeSegment value;
                // The segment is found only by its exact old end time. Add throws
                // ArgumentException if another segment already ends at newEndTime. The
                // start-sorted list is not touched because Start does not change.
                if (sortedList.TryGetValue(oldEndTime, out value))
                {
                    value.End = newEndTime;
                    sortedList.Remove(oldEndTime);
                    sortedList.Add(newEndTime, value);
                    return true;
                }
            }
            return false;
        }

        internal bool ExtendSegmentStart(long channelId, DateTime oldStartTime, DateTime newStartTime)
        {
            SortedList<DateTime, ChannelTimeSegment> sortedList;
            if (EarlyTimeSegments.TryGetValue(channelId, out sortedList))
            {
                ChannelTimeSegment value;
                // Mirrors ExtendSegmentEnd: exact old start required, only the start-sorted list
                // is rekeyed, and a newStartTime already used by another segment makes Add throw.
                if (sortedList.TryGetValue(oldStartTime, out value))
                {
                    value.Start = newStartTime;
                    sortedList.Remove(oldStartTime);
                    sortedList.Add(newStartTime, value);
                    return true;
                }
            }
            return false;
        }

        internal IEnumerable<ChannelTimeSegment> EnumerateLatestSegments(long channelId)
        {
            SortedList<DateTime, ChannelTimeSegment> sortedList;
            if (!LatestTimeSegments.TryGetValue(channelId, out sortedList))
            {
                yield break;
            }
            // Copying the values first lets a caller run ExtendSegmentEnd while iterating, which
            // would throw InvalidOperationException on the live SortedList. Items come in
            // ascending end order.
            foreach (ChannelTimeSegment item in new List<ChannelTimeSegment>(sortedList.Values))
            {
                yield return item;
            }
        }

        internal IEnumerable<ChannelTimeSegment> GetAllLatestSegments()
        {
            // Lazy and not copied: segments are in end order within a channel, but channels come
            // in dictionary order, and changing the index while enumerating throws.
            return LatestTimeSegments.Values.SelectMany(
                (SortedList<DateTime, ChannelTimeSegment> slist) => slist.Values);
        }

        internal IEnumerable<SuperEntry> GetAllBlockEntries()
        {
            return BlockListEntries.Values.SelectMany(
                (List<SuperEntry> list) => list);
        }

        internal void AddBlockEntry(SuperEntry blockListEntry)
        {
            List<SuperEntry> list;
            if (!BlockListEntries.TryGetValue(blockListEntry.ChannelId, out list))
            {
                list = new List<SuperEntry>(10);
                BlockListEntries.Add(blockListEntry.ChannelId, list);
            }
            // No sort or duplicate check is made, and GetBlockAddress depends on this insertion
            // order.
            list.Add(blockListEntry);
        }
    }
}
