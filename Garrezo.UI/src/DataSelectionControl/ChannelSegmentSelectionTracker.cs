using System;
using System.Collections.Generic;
using System.Linq;
using Garrezo.Objects;

namespace Garrezo.UI.DataSelectionControl
{
    /// <summary>
    /// A class to track which segments are selected per channel.
    /// </summary>
    class ChannelSegmentSelectionTracker
    {
        #region Private Fields

        /// <summary>
        /// The keys are the ChannelIDs of selected channels and the values are all of the lists of selected segments for that channel.
        /// </summary>
        private Dictionary<long, List<ChannelSegment>> _selectedSegmentsPerChannel = new Dictionary<long, List<ChannelSegment>>(10);

        /// <summary>
        /// used to maintain a list of all the currently selected channels (even if they have no segments currently selected on them).  This is useful for selecting all segments and knowing which ones to apply to.
        /// </summary>
        private List<long> _currentSelectedChannelIDs = new List<long>(10);

        #endregion

        #region Properties
        /// <summary>
        /// After ClearAll these hold MaxValue and MinValue, so with nothing selected
        /// GetSelectedMinMax returns Min later than Max.
        /// </summary>
        private DateTime RealMin { get; set; }

        private DateTime RealMax { get; set; }

        #endregion

        #region Private methods

        /// <summary>
        /// clears everything fresh to start a new
        /// </summary>
        /// <param name="isjustSegmentTimes">an optional paramter that is used if the caller is trying to update whole orginal structures with a difference times</param>
        private void ClearAll(bool isjustSegmentTimes )
        {
            // These sentinels let the first added segment set both bounds.
            RealMin = DateTime.MaxValue;
            RealMax = DateTime.MinValue;
            TotalSize = 0;
            _selectedSegmentsPerChannel.Clear();
            // the markAllFromFile does have all the channelids already ... so that shouldnt be cleared
            if (isjustSegmentTimes == false)
            {
                _currentSelectedChannelIDs.Clear();
            }
        }


        /// <summary>
        /// Called when a new segment is selected.  Adds it to the proper data structures.
        /// </summary>
        /// <param name="channelSegment"></param>
        /// <param name="ensureUnique">Adds the segment IFF it does not exist already in the selected segment list</param>
        private void SelectSegment(ChannelSegment channelSegment, bool ensureUnique = false)
        {
            if (_currentSelectedChannelIDs != null && !_currentSelectedChannelIDs.Contains(channelSegment.ChannelId))
            {
                //This list is used to know even if they didn't select any segments, that a channel was selected.  It is used when
                //selecting all segments, it doesn't need to maintain deltas, whereas SelectSegmentsOnChannel DOES.
                _currentSelectedChannelIDs.Add(channelSegment.ChannelId);
            }


            List<ChannelSegment> selectedSegments;
            if (!_selectedSegmentsPerChannel.TryGetValue(channelSegment.ChannelId, out selectedSegments))
            {
                selectedSegments = new List<ChannelSegment>(10);
                _selectedSegmentsPerChannel.Add(channelSegment.ChannelId, selectedSegments);
            }

            // Uniqueness uses List.Contains, which means ChannelSegment equality. Without
            // ensureUnique a duplicate is stored and its size counted again.
            if (ensureUnique && selectedSegments.Contains(channelSegment))
            {
                return;
            }

            selectedSegments.Add(channelSegment);
            // TotalSize is a running sum. Every removal must go through
            // DecrementValuesOnSegmentRemoval or the sum drifts.
            TotalSize += SegmentDataProvider.CalculateDataSize(channelSegment.Start, channelSegment.End, channelSegment.InterSampleSpan);
            OffsetMinMaxIfNeeded(channelSegment, false);
        }
        private void DecrementValuesOnSegmentRemoval(ChannelSegment channelSegment)
        {
            TotalSize -= SegmentDataProvider.CalculateDataSize(channelSegment.Start, channelSegment.End, channelSegment.InterSampleSpan);
            OffsetMinMaxIfNeeded(channelSegment, true);
        }

        /// <summary>
        /// Offsets the min and max if a newly added channel is should be included
        /// </summary>
        /// <param name="channelSegment"></param>
        private void OffsetMinMaxIfNeeded(ChannelSegment channelSegment, bool wasRemoved )
        {
            //Check whether you removed the things at boundaries
            if (((channelSegment.Start <= RealMin || channelSegment.End >= RealMax) && wasRemoved))
            {
                // if this isn't a segment that should be in a new range, just recompute
                RecomputeMinMax();
                // Only a removed segment reaching either bound triggers a rescan. Removing an
                // interior segment leaves the range unchanged.
                return;
            }

            // On add the range only widens. Adding 09:00–10:00 to a range of 09:30–11:00 gives
            // 09:00–11:00.
            if (channelSegment.Start < RealMin)
            {
                RealMin = channelSegment.Start;
            }

            if (channelSegment.End > RealMax)
            {
                RealMax = channelSegment.End;
            }
        }

        /// <summary>
        /// Recomputes the min and max by going through all the selected segments again.  Typically not as performant as just checking the currently add segment
        /// so only use when a segment is removed that could change the min/max range.
        /// </summary>
        private void RecomputeMinMax()
        {
            RealMin = DateTime.MaxValue;
            RealMax = DateTime.MinValue;
            foreach (var segment in _selectedSegmentsPerChannel.SelectMany(o => o.Value))
            {
                RealMin = segment.Start < RealMin ? segment.Start : RealMin;
                RealMax = segment.End > RealMax ? segment.End : RealMax;
            }
        }
        #endregion

        #region Public method

        /// <summary>
        /// Replaces all of the currently selected segments with the given channelSegments enumerable.
        /// </summary>
        public void ReplaceAll(IEnumerable<ChannelSegment> channelSegments)
        {
            // Full reset, including the list of selected channels.
            ClearAll(false);
            foreach (var channelSegment in channelSegments)
            {
                SelectSegment(channelSegment);
            }
        }
        public void ReplaceSegmentTimes(IEnumerable<ChannelSegment> channelSegments )
        {
            // The channel list is kept, so channels stay selected even when none of the new
            // segments is on them. Size and bounds are rebuilt from the new segments only.
            ClearAll(true);
            foreach (var channelSegment in channelSegments)
            {
                SelectSegment(channelSegment);
            }
        }

        /// <summary>
        /// Does the selected segments structures contain any selected segments for this given channelID.
        /// </summary>
        /// <param name="channelID"></param>
        /// <returns></returns>
        public bool DoesChannelHaveSelectedSegments(long channelID)
        {
            List<ChannelSegment> segments;
            // A channel with no entry, or an empty list, counts as having no selection.
            return _selectedSegmentsPerChannel.TryGetValue(channelID, out segments) ? segments.Count > 0 : false;
        }

        /// <summary>
        /// The calculated total size of all of the currently selected segments.
        /// </summary>
        public Int64 TotalSize { get; private set; }

        #endregion

        #region Internal methods
        /// <summary>
        /// Aggregates all of the lists of selected segments and returns all of the selected segments as a single list.
        /// </summary>
        /// <returns></returns>
        internal List<ChannelSegment> AggregateSelectedSegments()
        {
            return _selectedSegmentsPerChannel.SelectMany(o => o.Value).ToList();
        }

        /// <summary>
        /// Returns the minimum start of the selected segments as Item1 and the maximum end of the selected segments as Item2.
        /// </summary>
        /// <returns></returns>
        internal Tuple<DateTime, DateTime> GetSelectedMinMax()
        {
            return Tuple.Create(RealMin, RealMax);
        }

        /// <summary>
        /// returns if there are any segments currently selected
        /// </summary>
        /// <returns></returns>
        internal bool AreAnySegmentsSelected()
        {
            // Entries are created only when a segment is added and are removed along with their
            // channel, so any key means at least one segment.
            return _selectedSegmentsPerChannel.Keys.Any();
        }

        /// <summary>
        /// Returns true if any of the the segments currently selected on any channel have been classified as being conatined in a parser segment.
        /// </summary>
        /// <returns></returns>
        internal bool DoAnySelectedChannelsHaveParserSegments()
        {
            // Checks every selected channel, including channels with no segments selected.
            return _currentSelectedChannelIDs.Any(channel => ParserSegmentConverter.ParserSegmentInterop.ChannelHasParserSegments(channel));
        }

        /// <summary>
        /// Takes a list of all segments that should be selected and inserts them into the structures.  This is assuming the structures are empty
        /// since this is only intended to work when a DataSelectionControlDefinition is applied and the visual tree is loaded with totally new ChannelSegments.
        /// </summary>
        /// <param name="segments"></param>
        internal void SelectAllSegments(IEnumerable<ChannelSegment> segments)
        {
            // Adds on top of whatever is already tracked, with no duplicate check.
            foreach (var segment in segments)
            {
                SelectSegment(segment);
            }
        }

        /// <summary>
        /// Removes any values associated with the given channelID, and removes any channel ID.
        /// </summary>
        /// <param name="channelID"></param>
        internal void DeselectAllSegments(long channelID)
        {
            if (_currentSelectedChannelIDs != null && _currentSelectedChannelIDs.Contains(channelID))
            {
                _currentSelectedChannelIDs.Remove(channelID);
            }

            List<ChannelSegment> selectedChannelSegments;
            if (_selectedSegmentsPerChannel.TryGetValue(channelID, out selectedChannelSegments))
            {
                _selectedSegmentsPerChannel.Remove(channelID);//remove the id
                foreach (var selectedChannelSegment in selectedChannelSegments)
                {//remove for each segment in the requested selection for deletion from the tracker's vies
                    DecrementValuesOnSegmentRemoval(selectedChannelSegment);
                }
                selectedChannelSegments.Clear();//clear channelid's data
            }
        }

        /// <summary>
        /// returns list of channels selected
        /// </summary>
        /// <returns></returns>
        internal IEnumerable<long> GetCurrentlySelectedChannelIDs()
        {
            // Returns the live list rather than a copy. Callers see later changes, and changing
            // the selection while enumerating throws.
            return _currentSelectedChannelIDs;
        }

        internal IEnumerable<long> GetSelectedSegmentChannelIDs()
        {
            // Live key view, with the same enumeration rule as above.
            return _selectedSegmentsPerChannel.Keys;
        }
        #endregion

    }
}
