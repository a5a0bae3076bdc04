using System;
using System.Collections.Generic;
using System.Linq;
using Garrezo.AdvancedSearch.Interfaces;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Models.Engine;

namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    /// <summary>
    /// A single run of a SearchDefinition on a subject, holding the linked channels by algo id and
    /// index, the ranges to search, and a status that raises an event when it changes.
    /// </summary>
    public class Search
    {
        private SearchStatus _status;

        public event EventHandler SearchStatusChanged;
        #region Members

        public Guid Id { get; private set; }
        public SearchDefinition SearchDefinition { get; private set; }
        public Channel PrimaryChannel { get; private set; }

        public Subject Subject { get; private set; }

        public SearchStatus Status
        {
            get
            {
                return _status;
            }
            set
            {
                // The event fires only when the value actually changes, so setting the same status
                // again raises nothing.
                if (_status == value) return;
                _status = value;
                if (SearchStatusChanged != null)
                    SearchStatusChanged(this, new EventArgs());
            }
        }

        /// <summary>
        /// This dictionary holds channels corresponding to each algo index and algoId of the search
        /// algoId
        ///  algoIndex
        ///   channel
        /// </summary>
        private readonly IDictionary<int, IDictionary<long, Channel>> _algoChannelDict = new Dictionary<int, IDictionary<long, Channel>>();

        /// <summary>
        /// This dictionary holds channels corresponding to each algo index and algoId of the search
        /// algoId
        ///  algoIndex
        ///   channel
        /// </summary>
        public IDictionary<int, IDictionary<long, Channel>> AlgoChannelDict
        {
            get { return _algoChannelDict; }
        }

        /// <summary>
        /// This holds the data/segment ranges for the search
        /// </summary>
        public SearchRange SearchRange { get; private set; }

        #endregion  

        #region Constructor

        public Search(SearchDefinition searchDefinition, Channel primaryChannel, Subject subject, IEnumerable<Channel> channels)
        {
            // Each run gets a new Id, so two runs of the same definition never share one.
            Id = Guid.NewGuid();

            SearchDefinition = searchDefinition;
            PrimaryChannel = primaryChannel;
            Subject = subject;
            // _status starts at its default value, so whether this raises the event depends on
            // Idle being that default; no handler is attached yet in either case.
            Status = SearchStatus.Idle;

            // Initialize algo-channel dict
            foreach (var channel in channels)
                AddAssociatedChannel(channel);

            // Initialy the search range is Entire recording by default
            SearchRange = new SearchRange
            {
                IsFullRange = true,
                ChannelCycleIds = new Dictionary<long, IList<long>>(),
                ChanelLogTimesDict = new Dictionary<long, IList<long>>(),
                ChannelTimeRangesDict = new Dictionary<long, IList<SegmentTime>>()
            };
        }

        #endregion

        #region Methods
        /// <summary>
        /// This function adds the given channel with its algorithm id as the first level key.
        /// The next free algo index behaves as the second level key
        /// </summary>
        /// <param name="channel"></param>
        public void AddAssociatedChannel(Channel channel)
        {
            // The algo index is the first unused index from the current count of channels under
            // that algo id, so the first channel for an algo is index 0.
            if (!_algoChannelDict.ContainsKey(channel.AlgorithmId))
                _algoChannelDict[channel.AlgorithmId] = new Dictionary<long, Channel>();

            var channelDictForSelectedAlgo = _algoChannelDict[channel.AlgorithmId];
            // Once a channel has been removed, Count can equal a key still in use, so the index
            // moves past keys already taken.
            long algoIndex = channelDictForSelectedAlgo.Count;
            while (channelDictForSelectedAlgo.ContainsKey(algoIndex))
                algoIndex++;
            channelDictForSelectedAlgo[algoIndex] = channel;
        }

        /// <summary>
        /// This function removes the channel corresponding to the given algorithm id and algo index
        /// </summary>
        /// <param name="algorithmId"></param>
        /// <param name="algoIndex"></param>
        public void RemoveAssociatedChannel(int algorithmId, int algoIndex)
        {
            // Does nothing for an unknown algo id or index, and the indexes that remain are not
            // renumbered.
            if (!_algoChannelDict.ContainsKey(algorithmId)) return;

            var channelDictForSelectedAlgo = _algoChannelDict[algorithmId];

            if (channelDictForSelectedAlgo.ContainsKey(algoIndex))
                channelDictForSelectedAlgo.Remove(algoIndex);
        }

        /// <summary>
        /// Throws when no clause uses cycle functions, previous-row ranges or log-line ranges.
        /// </summary>
        public SearchType GetSearchType()
        {
            var containsCycle = false;
            var containsLog = false;

            // Belongs to cycle for sure
            foreach (var searchClause in SearchDefinition.SearchClauses)
            {
                // Search, Series and Template work on cycles whatever their inputs are.
                if (searchClause.ClauseLhs.Function == EFunction.ESearch
                                                || searchClause.ClauseLhs.Function == EFunction.ESeries
                                                || searchClause.ClauseLhs.Function == EFunction.ETemplate)
                    containsCycle = true;

                if (searchClause.ClauseLhs.Input1 != null)
                {
                    // Previous row belongs to cycle
                    if (searchClause.ClauseLhs.Input1.Range == ERange.ECycle)
                        containsCycle = true;
                    // Belongs to log
                    if (searchClause.ClauseLhs.Input1.Range == ERange.ELogLineAvg
                                            || searchClause.ClauseLhs.Input1.Range == ERange.ELogLineSd)
                        containsLog = true;
                }

                if (searchClause.ClauseLhs.Input2 != null)
                {
                    // Previous row belongs to cycle
                    if (searchClause.ClauseLhs.Input2.Range == ERange.ECycle)
                        containsCycle = true;
                    // Belongs to log
                    if (searchClause.ClauseLhs.Input2.Range == ERange.ELogLineAvg
                                            || searchClause.ClauseLhs.Input2.Range == ERange.ELogLineSd)
                        containsLog = true;
                }
            }

            if (containsLog && containsCycle) return SearchType.CycleAndLogBased;
            if (containsCycle) return SearchType.CycleBased;
            if (containsLog) return SearchType.LogBased;

            // For example, a definition whose only clauses are Real Time ends up here.
            throw new Exception("Search should be atleast of either cycle or log type");
        }

        /// <summary>
        /// This function adds the specified segment/data ranges to the corresponding list based on the channelid.
        /// This lists hold the data ranges on which selective search could be executed
        /// </summary>
        /// <param name="dataRange"></param>
        public void AddDataRange(DataRange dataRange)
        {
            // No need to add specific ranges if it is a valid full range
            if (SearchRange.IsFullRange) return;

            switch (dataRange.RangeType)
            {
                case DataRangeType.EntireRange:

                    // EntireRange drops every selective range collected so far and goes back to a
                    // full search.
                    SearchRange.ChannelCycleIds.Clear();
                    SearchRange.ChanelLogTimesDict.Clear();
                    SearchRange.ChannelTimeRangesDict.Clear();

                    SearchRange.IsFullRange = true;

                    break;

                case DataRangeType.CycleBased:

                    SearchRange.IsFullRange = false;

                    IList<long> cycleIdList;
                    if (!SearchRange.ChannelCycleIds.TryGetValue(dataRange.ChannelId, out cycleIdList))
                        SearchRange.ChannelCycleIds[dataRange.ChannelId] = cycleIdList = new List<long>();

                    // Add to dictionary if not already exists
                    if (!cycleIdList.Contains(dataRange.CycleId))
                        SearchRange.ChannelCycleIds[dataRange.ChannelId].Add(dataRange.CycleId);

                    break;

                case DataRangeType.LogTimeBased:

                    SearchRange.IsFullRange = false;

                    IList<long> logTimeList;
                    if (!SearchRange.ChanelLogTimesDict.TryGetValue(dataRange.ChannelId, out logTimeList))
                        SearchRange.ChanelLogTimesDict[dataRange.ChannelId] = logTimeList = new List<long>();

                    // Add to dictionary if not already exists
                    if (!logTimeList.Contains(dataRange.LogTime))
                        SearchRange.ChanelLogTimesDict[dataRange.ChannelId].Add(dataRange.LogTime);

                    break;
               
                case DataRangeType.TimeRangeBased:

                    SearchRange.IsFullRange = false;

                    IList<SegmentTime> segments;

                    if (!SearchRange.ChannelTimeRangesDict.TryGetValue(dataRange.ChannelId, out segments))
                        SearchRange.ChannelTimeRangesDict[dataRange.ChannelId] = segments = new List<SegmentTime>();

                    // Add only if segment does not already exist
                    if (!segments.ToList().Exists(x => x.StartTime == dataRange.StartTime && x.EndTime == dataRange.EndTime))
                        segments.Add(new SegmentTime(dataRange.StartTime, dataRange.EndTime));

                    break;
            }
        }

        /// <summary>
        /// This function returns all the channel ids associated with all the algo instances of this search
        /// </summary>
        /// <returns></returns>
        public IList<long> GetAllAssociatedChannels()
        {
            var allChannels = new List<long>();
            foreach (var channelDictForSelectedAlgo in _algoChannelDict)
            {
                foreach (var info in channelDictForSelectedAlgo.Value)
                {
                    if (!allChannels.Contains(info.Value.Id))
                        allChannels.Add(info.Value.Id);
                }
            }

            return allChannels;
        }

        /// <summary>
        /// This function fetches all the associated channels after refreshing the acq algorithms
        /// </summary>
        public void UpdateAssociatedChannels(ISearchConfig searchConfig)
        {
            // Rebuilds everything, so indexes restart at 0 in the order the helper returns and
            // earlier removals are lost.
            var channels = SearchHelper.GetAssociatedChannels(PrimaryChannel, Subject, SearchDefinition, searchConfig);

            // Cleared only after the new channel list has been fetched, so the dictionary is left
            // unchanged if fetching throws.
            _algoChannelDict.Clear();
            foreach (var channel in channels)
                AddAssociatedChannel(channel);
        }
        #endregion
    }
}
