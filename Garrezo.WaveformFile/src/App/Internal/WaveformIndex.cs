/*
 * Builds a time index of waveform blocks as they are added. Each block either extends an existing
 * segment in the SuperEntry index or starts a new one, and it also widens that channel's bounds in
 * channelBounds. EarliestTime and LatestTime track the overall span of all added blocks. Reset
 * flushes the collected per-channel bounds into SuperEntry and starts a fresh dictionary, so later
 * blocks do not widen bounds gathered before a Reset.
 */
using System;
using System.Collections.Generic;
using Garrezo.WaveformFile;



namespace App.Internal
{
    class WaveformIndex : TimeSegmentIndex
    {
        #region private fields

        Dictionary<long, SuperEntry> channelBounds = new Dictionary<long, SuperEntry>();
        TimeSegmentIndex superEntry;
        readonly ChannelDefinitions _channelDefinitions;
        DateTime _EarliestTime, _LatestTime;
        #endregion //fields


        #region constructors

        public WaveformIndex(ChannelDefinitions def)
        {
            _channelDefinitions = def;
            SuperEntry = new TimeSegmentIndex();
            // Starting LatestTime at MinValue and EarliestTime at MaxValue lets the first added
            // block set both.
            LatestTime = DateTime.MinValue;
            EarliestTime = DateTime.MaxValue;
        }

        #endregion //constructors

        #region public members

        public DateTime EarliestTime
        {
            get { return _EarliestTime; }
            set { _EarliestTime = value; }
        }

        public DateTime LatestTime
        {
            get { return _LatestTime; }
            set { _LatestTime = value; }
        }

        public TimeSegmentIndex SuperEntry
        {
            get { return superEntry; }
            set { superEntry = value; }
        }

        public void AddBlockEntry(BlockEntryInfo be)
        {
          decodeAndAddBlockInfoForSuperEntry(be);
          decodeAndAddBlockInfoForChannelBounds(be);
            if (be.BufferStartTime < EarliestTime)
                EarliestTime = be.BufferStartTime;
            if (be.BufferEndTime > LatestTime)
                LatestTime = be.BufferEndTime;
        }

        public void Reset()
        {
            // SuperEntry can be replaced through its public setter, so null is possible here; the
            // dictionary is renewed either way, which discards the bounds when it is null.
            if (superEntry != null)
                foreach (SuperEntry entry in channelBounds.Values)
                    superEntry.AddBlockEntry(entry);

            channelBounds = new Dictionary<long, SuperEntry>();

        }

        #endregion

        void decodeAndAddBlockInfoForSuperEntry(BlockEntryInfo be)
        {
            // fill in superblock if required
            if (!superEntry.ExtendSegmentEnd(be.ChannelId, be.BufferStartTime, be.BufferEndTime))
            {
                var channelDef = _channelDefinitions.GetChannelDef(be.ChannelId);
                // Without a channel definition there is no sample spacing, so the block adds no
                // segment; otherwise it tries the other end of an existing segment before creating
                // a new one.
                if (channelDef != null && !superEntry.ExtendSegmentStart(be.ChannelId, be.BufferEndTime, be.BufferStartTime))
                    superEntry.AddSegment(
                    new ChannelTimeSegment
                    {
                        ChannelId = be.ChannelId,
                        TicksPerSample = channelDef.InterSampleSpan.Ticks,
                        Start = be.BufferStartTime,
                        End = be.BufferEndTime
                    });
            }

        }

        void decodeAndAddBlockInfoForChannelBounds(BlockEntryInfo be)
        {
            // update new or existing block for the channel
            if (!channelBounds.ContainsKey(be.ChannelId))
                channelBounds[be.ChannelId] = new SuperEntry
                {
                    ChannelId = be.ChannelId,
                    Address = be.BlockListLocation,
                    Start = DateTime.MaxValue,
                    End = DateTime.MinValue
                };

            // Start and End begin at the extremes, so these comparisons adopt the first block's
            // times.
            if (channelBounds[be.ChannelId].Start > be.BufferStartTime)
                channelBounds[be.ChannelId].Start = be.BufferStartTime;

            if (channelBounds[be.ChannelId].End < be.BufferEndTime)
                channelBounds[be.ChannelId].End = be.BufferEndTime;
        }
    }
}
