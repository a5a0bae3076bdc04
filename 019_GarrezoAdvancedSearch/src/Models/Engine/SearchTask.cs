using System;
using System.Collections.Generic;
using System.Linq;
using Garrezo.AdvancedSearch.Interfaces;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Models.DataAccess;
using Garrezo.AdvancedSearch.Models.DomainModel;
using Garrezo.Logger;

namespace Garrezo.AdvancedSearch.Models.Engine
{
    /// <summary>
    /// Runs one saved search on the thread that calls RunSearch. It first waits until every base
    /// search in _baseSearchesDict is Completed and, for template searches, until parameter
    /// calculations have finished. It then walks cycles or log lines and writes accepted matches to
    /// _resultsRepository. RequestStop may be called from another thread; it sets _stop and wakes
    /// the wait.
    /// </summary>
    public class SearchTask : ISearchTask
    {
        private readonly object _lock = new object();

        private readonly Models.DomainModel.Search _search;
        private readonly IGarrezoReview _garrezoReview;
        private readonly ISearchResultsRepository _resultsRepository;
        private readonly IDictionary<Guid, Models.DomainModel.Search> _baseSearchesDict;
        private readonly IDictionary<Guid, ISearchResultsRepository> _baseSearchResultsRepositoriesDict;

        private bool _stop;
        private readonly Action<long, Guid> _action;

        private readonly IDictionary<int, IDictionary<int, SearchInput>> _searchInputs;

        private readonly bool _hasRealTimeClause;

        private const int MaxResultsToRetreive = 1000;
        private readonly long _primaryChanId;
        private readonly long _primaryChanSubjectId;
        private readonly SearchType _searchType;
        private readonly int _primChanAlgoId;

        public Guid SearchId => _search.Id;
        public double Progress { get; set; }

        public event EventHandler TaskCompleted;

        /// <summary>
        /// Throws when no subject id is found for the primary channel. Search inputs, the real-time
        /// flag and the search type are fixed here and not read again.
        /// </summary>
        public SearchTask(Models.DomainModel.Search search, IReviewConfig reviewConfig, IGarrezoReview garrezoReview, ISearchResultsRepository resultsRepository, IDictionary<Guid, Models.DomainModel.Search> baseSearchesDict, IDictionary<Guid, ISearchResultsRepository> baseSearchResultsRepositoriesDict, Action<long, Guid> action)
        {
            _search = search;
            _garrezoReview = garrezoReview;
            _resultsRepository = resultsRepository;
            _baseSearchesDict = baseSearchesDict;
            _baseSearchResultsRepositoriesDict = baseSearchResultsRepositoriesDict;
            _action = action;

            _searchInputs = SearchHelper.GetSearchInputs(_search, reviewConfig);

            _hasRealTimeClause = _search.SearchDefinition.HasRealTimeClause();

            _primaryChanId = _search.PrimaryChannel.Id;
            _primChanAlgoId = _search.PrimaryChannel.AlgorithmId;
            _searchType = _search.GetSearchType();

            if (!reviewConfig.GetChannelsSubjectId(_primaryChanId, out _primaryChanSubjectId))
            {
                throw new Exception("Channel's group Id not found.");
            }
        }

        /// <summary>
        /// Monitor.Pulse must be called while holding _lock, hence the lock around it.
        /// </summary>
        private void Pulse()
        {
            lock (_lock)
            {
                System.Threading.Monitor.Pulse(_lock);
            }
        }
        private void OnBaseSearchStatusChanged(object sender, EventArgs eventArgs)
        {
            Pulse();
        }

        /// <summary>
        /// Builds the per-run state. It collects the overall log-line and cycle offset ranges
        /// across all inputs and the cycle count of every input channel. It also loads the first
        /// page (up to 1000) of accepted log times for each base search used by search or series
        /// clauses, and sets every series entry's covered-cycle marker to -1.
        /// </summary>
        private void SetupSearchState(SearchState searchState)
        {
            searchState.MinLogLineRangeOffset = GetSearchInputWithMinLogLineRangeOffset();
            searchState.MaxLogLineRangeOffset = GetSearchInputWithMaxLogLineRangeOffset();

            // Clamp full range to 0
            if (searchState.MinLogLineRangeOffset > 0) searchState.MinLogLineRangeOffset = 0;
            if (searchState.MaxLogLineRangeOffset < 0) searchState.MaxLogLineRangeOffset = 0;

            searchState.NumLogLines = _garrezoReview.GetAvgResultsCount(_primaryChanSubjectId);

            SearchInput minCycleOffsetSearchInput = GetSearchInputWithMinCycleRangeOffset(out var minCycleRangeOffset);
            SearchInput maxCycleOffsetSearchInput = GetSearchInputWithMaxCycleRangeOffset(out var maxCycleRangeOffset);

            searchState.SearchInputWithMinCycleRangeOffset = minCycleOffsetSearchInput;
            searchState.SearchInputWithMaxCycleRangeOffset = maxCycleOffsetSearchInput;
            searchState.MinCycleRangeOffset = minCycleRangeOffset;
            searchState.MaxCycleRangeOffset = maxCycleRangeOffset;

            // Clamp full range to 0
            if (searchState.MinCycleRangeOffset > 0) searchState.MinCycleRangeOffset = 0;
            if (searchState.MaxCycleRangeOffset < 0) searchState.MaxCycleRangeOffset = 0;

            searchState.ChanCyclesCountDict = new Dictionary<long, long>();
            foreach (var kvp in _searchInputs)
            {
                foreach (KeyValuePair<int, SearchInput> entry in kvp.Value)
                {
                    long channelId = entry.Value.ChannelId;
                    long cyclesCount = _garrezoReview.GetCyclesCount(channelId);
                    searchState.ChanCyclesCountDict[channelId] = cyclesCount;
                }
            }

            searchState.SearchTypeBaseSearchDefRetreivedResultsCountDict = new Dictionary<Guid, long>();
            searchState.SearchTypeBaseSearchDefResultsLogTimesDict = new Dictionary<Guid, IList<long>>();
            // This requires _searchInputs to hold an entry for the primary channel's algorithm
            // with index 0; base-search clauses are read only from that entry. Every base search
            // named there must also be in _baseSearchResultsRepositoriesDict.
            foreach (KeyValuePair<Guid, IDictionary<int, bool>> kvp in _searchInputs[_primChanAlgoId][0].SearchDataDict)
            {
                long count = _baseSearchResultsRepositoriesDict[kvp.Key].AcceptedResultsCount;
                // Fewer than 1000 accepted results are all loaded and the retrieved count equals
                // the accepted count. Otherwise exactly 1000 are loaded, and the window is paged
                // forward in ProcessCycle.
                if (count < 1000L)
                {
                    searchState.SearchTypeBaseSearchDefResultsLogTimesDict[kvp.Key] = _baseSearchResultsRepositoriesDict[kvp.Key].GetMatchLogTimes(0, (int)count, MatchResultType.Accepted);

                    searchState.SearchTypeBaseSearchDefRetreivedResultsCountDict[kvp.Key] = count;
                    continue;
                }

                searchState.SearchTypeBaseSearchDefResultsLogTimesDict[kvp.Key] = _baseSearchResultsRepositoriesDict[kvp.Key].GetMatchLogTimes(0, MaxResultsToRetreive, MatchResultType.Accepted);

                searchState.SearchTypeBaseSearchDefRetreivedResultsCountDict[kvp.Key] = 1000L;
            }

            searchState.SeriesRepCountDict = new Dictionary<Guid, IDictionary<int, IDictionary<EOperator, IDictionary<int, long>>>>();
            searchState.SeriesTypeBaseSearchDefRetreivedResultsCountDict = new Dictionary<Guid, long>();
            searchState.SeriesTypeBaseSearchDefResultsLogTimesDict = new Dictionary<Guid, IList<long>>();
            foreach (Guid guid in _searchInputs[_primChanAlgoId][0].SeriesDataDict.Keys)
            {
                searchState.SeriesRepCountDict[guid] = new Dictionary<int, IDictionary<EOperator, IDictionary<int, long>>>();
                long count2 = _baseSearchResultsRepositoriesDict[guid].AcceptedResultsCount;
                if (count2 < 1000L)
                {
                    searchState.SeriesTypeBaseSearchDefResultsLogTimesDict[guid] = _baseSearchResultsRepositoriesDict[guid].GetMatchLogTimes(0, (int)count2, MatchResultType.Accepted);

                    searchState.SeriesTypeBaseSearchDefRetreivedResultsCountDict[guid] = count2;
                }
                else
                {
                    searchState.SeriesTypeBaseSearchDefResultsLogTimesDict[guid] = _baseSearchResultsRepositoriesDict[guid].GetMatchLogTimes(0, MaxResultsToRetreive, MatchResultType.Accepted);
                    searchState.SeriesTypeBaseSearchDefRetreivedResultsCountDict[guid] = 1000L;
                }

                foreach (int num in _searchInputs[_primChanAlgoId][0].SeriesDataDict[guid].Keys)
                {
                    searchState.SeriesRepCountDict[guid][num] = new Dictionary<EOperator, IDictionary<int, long>>();
                    foreach (EOperator eoperator in _searchInputs[_primChanAlgoId][0].SeriesDataDict[guid][num].Keys)
                    {
                        searchState.SeriesRepCountDict[guid][num][eoperator] = new Dictionary<int, long>();
                        foreach (int key in _searchInputs[_primChanAlgoId][0].SeriesDataDict[guid][num][eoperator].Keys)
                        {
                            // -1 means no cycle is covered yet, so the first cycle (0) always
                            // starts a run count.
                            searchState.SeriesRepCountDict[guid][num][eoperator][key] = -1L;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false only when beat data for a needed cycle could not be read, and every caller
        /// then sleeps 1 ms and retries the same cycle. Every other outcome returns true so the
        /// caller moves on: a match was stored, the conditions failed, or the cycle was skipped
        /// because its offset window runs off the recording or crosses an analysis segment.
        /// </summary>
        private bool ProcessCycle(long cycle, SearchState searchState)
        {
            var cycleNumbersDict = new Dictionary<long, long>();

            foreach (var kvp in _searchInputs)
            {
                foreach (KeyValuePair<int, SearchInput> dict in kvp.Value)
                {
                    long channelId = dict.Value.ChannelId;
                    // Each input channel is looked at on the cycle that matches the primary cycle.
                    // A negative matching cycle means the channel has no counterpart, so the cycle
                    // is skipped rather than retried.
                    long matchingCycle = ((channelId == _search.PrimaryChannel.Id) ? cycle : _garrezoReview.GetMatchingCycle(_primaryChanId, cycle, channelId));
                    cycleNumbersDict[channelId] = matchingCycle;
                    // cycleNumbersDict is filled before this check, but nothing after the return
                    // reads it, so an early exit leaves no partial state behind.
                    if (matchingCycle < 0L) return true;

                    foreach (KeyValuePair<int, float[]> kvp2 in dict.Value.BeatDataDict)
                    {
                        // Every relative offset an input needs (beat, search and template data)
                        // must land inside [0, cycle count) on that channel. For example, with 500
                        // cycles and offset -3, primary cycles 0 to 2 are skipped.
                        if (matchingCycle + (long)kvp2.Key < 0L || matchingCycle + (long)kvp2.Key >= searchState.ChanCyclesCountDict[channelId]) return true;
                    }

                    foreach (KeyValuePair<Guid, IDictionary<int, bool>> kvp3 in dict.Value.SearchDataDict)
                    {
                        foreach (KeyValuePair<int, bool> keyValuePair in kvp3.Value)
                        {
                            if (matchingCycle + (long)keyValuePair.Key < 0L || matchingCycle + (long)keyValuePair.Key >= searchState.ChanCyclesCountDict[channelId]) return true;
                        }
                    }

                    foreach (KeyValuePair<Guid, IDictionary<int, bool>> kvp4 in dict.Value.TemplateDataDict)
                    {
                        foreach (KeyValuePair<int, bool> entry in kvp4.Value)
                        {
                            if (matchingCycle + entry.Key < 0L || matchingCycle + entry.Key >= searchState.ChanCyclesCountDict[channelId]) return true;
                        }
                    }
                }
            }
            // The match window starts at the start time of the cycle at the smallest offset.
            // MinCycleRangeOffset is clamped to at most 0, so the window never starts after the
            // cycle itself.
            _garrezoReview.GetCycleTimes(searchState.SearchInputWithMinCycleRangeOffset.ChannelId, cycleNumbersDict[searchState.SearchInputWithMinCycleRangeOffset.ChannelId] + (long)searchState.MinCycleRangeOffset.Value, out long logTime, out long startTime, out long endTime);

            long minCycleLogTime = logTime;
            long matchStartTime = startTime;
            long matchLogTime = -1L;

            // The log mark time is only needed when neither end of the window sits on the primary
            // cycle at offset 0. This saves one call in the common single-channel case.
            if (_primaryChanId == searchState.SearchInputWithMinCycleRangeOffset.ChannelId && searchState.MinCycleRangeOffset.Value == 0) matchLogTime = logTime;
            // The second lookup is skipped when the min and max ends are the same cycle on the
            // same channel. In that case logTime and endTime from the first call already
            // describe the end of the window.
            if (searchState.SearchInputWithMaxCycleRangeOffset.ChannelId != searchState.SearchInputWithMinCycleRangeOffset.ChannelId || searchState.MinCycleRangeOffset.Value != searchState.MaxCycleRangeOffset.Value) _garrezoReview.GetCycleTimes(searchState.SearchInputWithMaxCycleRangeOffset.ChannelId, cycleNumbersDict[searchState.SearchInputWithMaxCycleRangeOffset.ChannelId] + (long)searchState.MaxCycleRangeOffset.Value, out logTime, out startTime, out endTime);

            // maxCycleLogTime is the log time of the cycle at the largest offset. That time, not
            // its end, is what is checked against the segment below.
            long maxCycleLogTime = logTime;
            long maxCycleEndTime = endTime;
            if (matchLogTime == -1L)
            {
                matchLogTime = ((_primaryChanId == searchState.SearchInputWithMaxCycleRangeOffset.ChannelId && searchState.MaxCycleRangeOffset.Value == 0) ? logTime : _garrezoReview.GetLogMarkTimeFromCycle(_primaryChanId, cycle));
            }

            // The segment is chosen by the match's log time, and the log times of the window's
            // first and last cycles must fit inside it. Matches spanning two analysis segments are never recorded.
            _garrezoReview.GetAnalysisSegmentThatHasTime(_primaryChanId, matchLogTime, out SegmentTime analysisSegmentThatHasTime);
            if (minCycleLogTime < analysisSegmentThatHasTime.StartTime || maxCycleLogTime > analysisSegmentThatHasTime.EndTime)
            {
                return true;
            }

            long maxCycleUpdated = -1L;
            foreach (var kvp in _searchInputs)
            {
                foreach (KeyValuePair<int, SearchInput> dict2 in kvp.Value)
                {
                    long channelId2 = dict2.Value.ChannelId;
                    long cycle2 = cycleNumbersDict[channelId2];
                    foreach (KeyValuePair<int, float[]> keyValuePair2 in dict2.Value.BeatDataDict)
                    {
                        if (!_garrezoReview.GetBeatData(channelId2, cycle2 + (long)keyValuePair2.Key, keyValuePair2.Value))
                        {
                            return false;
                        }
                    }

                    IList<Guid> list = dict2.Value.SearchDataDict.Keys.ToList<Guid>();
                    foreach (Guid key in list)
                    {
                        IList<int> list2 = dict2.Value.SearchDataDict[key].Keys.ToList<int>();
                        foreach (int key2 in list2)
                        {
                            // Base-search results are compared by log mark time. The mark time is
                            // always taken on the primary channel at cycle + key2, whatever
                            // channel this input belongs to.
                            long num5 = _garrezoReview.GetLogMarkTimeFromCycle(_primaryChanId, cycle + (long)key2);
                            int retreivedCount = (int)searchState.SearchTypeBaseSearchDefRetreivedResultsCountDict[key];
                            long acceptedResultsCount = _baseSearchResultsRepositoriesDict[key].AcceptedResultsCount;
                            // Accepted log times of a base search are held in a window of at most
                            // 1000 entries, which is paged forward while the time looked for lies
                            // past its last entry. Each new page starts 10 entries before the
                            // retrieved count. For example, with 1000 retrieved and 2500 accepted,
                            // the next page reads from index 990 for 1000 entries and sets the
                            // count to 1990. With 1500 accepted it reads 510 entries from index
                            // 990 and sets the count to 1500. This relies on cycles being visited
                            // in increasing time order.
                            while ((long)retreivedCount < acceptedResultsCount && num5 > searchState.SearchTypeBaseSearchDefResultsLogTimesDict[key][searchState.SearchTypeBaseSearchDefResultsLogTimesDict[key].Count - 1])
                            {
                                if (acceptedResultsCount < (long)(retreivedCount - 10 + 1000))
                                {
                                    searchState.SearchTypeBaseSearchDefResultsLogTimesDict[key] = _baseSearchResultsRepositoriesDict[key].GetMatchLogTimes(retreivedCount - 10, (int)acceptedResultsCount - retreivedCount + 10, MatchResultType.Accepted);

                                    searchState.SearchTypeBaseSearchDefRetreivedResultsCountDict[key] = acceptedResultsCount;
                                }
                                else
                                {
                                    searchState.SearchTypeBaseSearchDefResultsLogTimesDict[key] = _baseSearchResultsRepositoriesDict[key].GetMatchLogTimes(retreivedCount - 10, 1000, MatchResultType.Accepted);
                                    searchState.SearchTypeBaseSearchDefRetreivedResultsCountDict[key] = retreivedCount - 10 + 1000;
                                }

                                retreivedCount = (int)searchState.SearchTypeBaseSearchDefRetreivedResultsCountDict[key];
                                // The accepted count is read again because a base search may still
                                // be adding results, so the loop ends when the window has caught
                                // up with whatever has been accepted so far.
                                acceptedResultsCount = _baseSearchResultsRepositoriesDict[key].AcceptedResultsCount;
                            }

                            // A hit needs an exact log time, found by a linear scan of the current
                            // window (up to about 1000 entries per check).
                            dict2.Value.SearchDataDict[key][key2] = searchState.SearchTypeBaseSearchDefResultsLogTimesDict[key].Contains(num5);
                        }
                    }

                    IList<Guid> seriesList = dict2.Value.SeriesDataDict.Keys.ToList<Guid>();
                    foreach (Guid key2 in seriesList)
                    {
                        IList<int> list3 = dict2.Value.SeriesDataDict[key2].Keys.ToList<int>();
                        foreach (int key3 in list3)
                        {
                            IList<EOperator> list4 = dict2.Value.SeriesDataDict[key2][key3].Keys.ToList<EOperator>();
                            foreach (EOperator key4 in list4)
                            {
                                IList<int> list5 = dict2.Value.SeriesDataDict[key2][key3][key4].Keys.ToList<int>();
                                foreach (int key5 in list5)
                                {
                                    // num11 counts how many consecutive repetitions of the base
                                    // search start at this cycle, stepping key3 cycles at a time.
                                    // It stays 0 when this cycle was already covered by an earlier
                                    // run.
                                    int num11 = 0;

                                    long num12 = cycle + (long)key3 * (long)num11;

                                    _garrezoReview.GetAnalysisSegmentThatHasTime(_primaryChanId, _garrezoReview.GetLogMarkTimeFromCycle(_primaryChanId, cycle), out SegmentTime num13);

                                    // SeriesRepCountDict holds the last cycle already covered by a
                                    // run for this series entry, -1 before any. A cycle inside an
                                    // earlier run gets a count of 0, so one run is counted only
                                    // once, at its first cycle.
                                    if (num12 > searchState.SeriesRepCountDict[key2][key3][key4][key5])
                                    {
                                        // The run stops at the end of the channel's cycles, at the
                                        // end of the analysis segment holding the current cycle,
                                        // or at the first step whose log mark time is not an
                                        // accepted base-search result.
                                        while (num12 < searchState.ChanCyclesCountDict[channelId2])
                                        {
                                            long logMarkTimeFromCycle = _garrezoReview.GetLogMarkTimeFromCycle(_primaryChanId, num12);
                                            if (logMarkTimeFromCycle > num13.EndTime)
                                            {
                                                break;
                                            }

                                            int actRetreivedCount = (int)searchState.SeriesTypeBaseSearchDefRetreivedResultsCountDict[key2];
                                            long acceptedResultsCount2 = _baseSearchResultsRepositoriesDict[key2].AcceptedResultsCount;
                                            // This uses the same paging as the search-data window
                                            // above: 10 entries overlap, at most 1000 are held. It
                                            // pages forward until the window reaches the step's
                                            // log time or holds every accepted result.
                                            while ((long)actRetreivedCount < acceptedResultsCount2 && logMarkTimeFromCycle > searchState.SeriesTypeBaseSearchDefResultsLogTimesDict[key2][searchState.SeriesTypeBaseSearchDefResultsLogTimesDict[key2].Count - 1])
                                            {
                                                if (acceptedResultsCount2 < (long)(actRetreivedCount - 10 + 1000))
                                                {
                                                    searchState.SeriesTypeBaseSearchDefResultsLogTimesDict[key2] = _baseSearchResultsRepositoriesDict[key2].GetMatchLogTimes(actRetreivedCount - 10, (int)acceptedResultsCount2 - actRetreivedCount + 10, MatchResultType.Accepted);

                                                    searchState.SeriesTypeBaseSearchDefRetreivedResultsCountDict[key2] = acceptedResultsCount2;
                                                }
                                                else
                                                {
                                                    searchState.SeriesTypeBaseSearchDefResultsLogTimesDict[key2] = _baseSearchResultsRepositoriesDict[key2].GetMatchLogTimes(actRetreivedCount - 10, 1000, MatchResultType.Accepted);
                                                    searchState.SeriesTypeBaseSearchDefRetreivedResultsCountDict[key2] = actRetreivedCount - 10 + 1000;
                                                }

                                                actRetreivedCount = (int)searchState.SeriesTypeBaseSearchDefRetreivedResultsCountDict[key2];
                                                acceptedResultsCount2 = _baseSearchResultsRepositoriesDict[key2].AcceptedResultsCount;
                                            }

                                            bool contained = searchState.SeriesTypeBaseSearchDefResultsLogTimesDict[key2].Contains(logMarkTimeFromCycle);

                                            // maxCycleUpdated records the furthest cycle a series
                                            // run reached, across all series entries. It is used
                                            // later to stretch the match end over the run.
                                            if (num12 - 1L > maxCycleUpdated)
                                            {
                                                maxCycleUpdated = num12 - 1L;
                                            }

                                            if (!contained)
                                            {
                                                break;
                                            }

                                            num11++;
                                            num12 = cycle + (long)key3 * (long)num11;
                                            searchState.SeriesRepCountDict[key2][key3][key4][key5] = num12 - 1L;
                                        }
                                    }

                                    dict2.Value.SeriesDataDict[key2][key3][key4][key5] = num11;
                                }
                            }
                        }
                    }

                    IList<Guid> list6 = dict2.Value.TemplateDataDict.Keys.ToList<Guid>();
                    foreach (Guid key6 in list6)
                    {
                        IList<int> list7 = dict2.Value.TemplateDataDict[key6].Keys.ToList<int>();
                        foreach (int key7 in list7)
                        {
                            // The cycle number is narrowed to int here, so cycle numbers must fit
                            // in an int for the tag lookup.
                            dict2.Value.TemplateDataDict[key6][key7] = _garrezoReview.IsCycleTagged(channelId2, (int)cycle2 + key7, key6);
                        }
                    }
                }
            }

            // The real-time clause is checked as seconds since midnight, e.g. 13:05:07.250 gives
            // 13*3600 + 5*60 + 7 + 0.25 = 47107.25.
            float? realTime = null;
            if (_hasRealTimeClause)
            {
                var realTime1 = _garrezoReview.GetRealTimeFromElapsedTime(matchLogTime);

                realTime =  realTime1.Hour * 60 * 60 + realTime1.Minute * 60 + realTime1.Second + realTime1.Millisecond / 1000.0f;
            }

            if (SearchHelper.CheckIfSearchConditionIsSatisfied(_search, _searchInputs, realTime, out IList<float> resultDataValues))
            {
                long maxCycleUpdatedVal = maxCycleUpdated;
                long? num15 = (searchState.MaxCycleRangeOffset != null) ? new long?(cycle + (long)searchState.MaxCycleRangeOffset.GetValueOrDefault()) : null;
                // When a series run reaches past the normal window end (cycle +
                // MaxCycleRangeOffset), the match end moves to the end of the last run
                // cycle. It never shrinks. Only the second GetCycleTimes call's outputs are used.
                if (maxCycleUpdatedVal > num15.GetValueOrDefault() && num15 != null)
                {
                    _garrezoReview.GetCycleTimes(_primaryChanId, cycle, out logTime, out startTime, out endTime);
                    _garrezoReview.GetCycleTimes(_primaryChanId, maxCycleUpdated, out logTime, out startTime, out endTime);
                    if (endTime > maxCycleEndTime)
                    {
                        maxCycleEndTime = endTime;
                    }
                }

                // The stored match is kept inside the analysis segment on both ends.
                if (matchStartTime < analysisSegmentThatHasTime.StartTime)
                {
                    matchStartTime = analysisSegmentThatHasTime.StartTime;
                }

                if (maxCycleEndTime > analysisSegmentThatHasTime.EndTime)
                {
                    maxCycleEndTime = analysisSegmentThatHasTime.EndTime;
                }

                // The segment is built from the log time, the start of the first cycle and the
                // end of the last cycle. It is stored as a System-mode accepted result.
                MatchResult result = new MatchResult(new MatchResultSegment(matchLogTime, matchStartTime, maxCycleEndTime, MatchResultMode.System, MatchResultType.Accepted), resultDataValues);
                _resultsRepository.InsertResult(result);
            }

            return true;
        }

        /// <summary>
        /// Same return rule as ProcessCycle: false only when average or standard-deviation data
        /// could not be read, so the caller sleeps and retries. Otherwise true, whether the line
        /// matched or was skipped. For searches that are not log-based, one log line fans out to
        /// every primary-channel cycle it covers.
        /// </summary>
        private bool ProcessLogLine(long logLine, SearchState searchState)
        {
            foreach (var kvp in _searchInputs)
            {
                foreach (KeyValuePair<int, SearchInput> dict in kvp.Value)
                {
                    foreach (KeyValuePair<int, float[]> keyValuePair in dict.Value.AvgDataDict)
                    {
                        // Every average or standard-deviation offset must land inside [0,
                        // NumLogLines), or the whole line is skipped.
                        if ((long)keyValuePair.Key + logLine < 0L)
                        {
                            return true;
                        }

                        if ((long)keyValuePair.Key + logLine >= (long)searchState.NumLogLines)
                        {
                            return true;
                        }
                    }

                    foreach (KeyValuePair<int, float[]> keyValuePair2 in dict.Value.StdDevDataDict)
                    {
                        if ((long)keyValuePair2.Key + logLine < 0L)
                        {
                            return true;
                        }

                        if ((long)keyValuePair2.Key + logLine >= (long)searchState.NumLogLines)
                        {
                            return true;
                        }
                    }
                }
            }

            // MinLogLineRangeOffset is null only when there are no search inputs at all, and this
            // treats that as an error rather than a skip.
            if (searchState.MinLogLineRangeOffset == null)
            {
                throw new Exception("MinLogLineRangeOffset is null");
            }

            _garrezoReview.GetLogLineTimes(_primaryChanSubjectId, logLine + (long)searchState.MinLogLineRangeOffset.Value, out var num, out var beginTime, out var endTime);
            long startTime = beginTime;

            // The second lookup happens only when the min and max offsets differ. Otherwise
            // endTime from the first lookup already ends the window.
            if (searchState.MaxLogLineRangeOffset.GetValueOrDefault() != searchState.MinLogLineRangeOffset.GetValueOrDefault() || searchState.MaxLogLineRangeOffset == null != (searchState.MinLogLineRangeOffset == null))
            {
                if (searchState.MaxLogLineRangeOffset == null)
                {
                    throw new Exception("MaxLogLineRangeOffset is null");
                }

                _garrezoReview.GetLogLineTimes(_primaryChanSubjectId, logLine + (long)searchState.MaxLogLineRangeOffset.Value, out num, out beginTime, out endTime);
            }

            long num3 = endTime;

            // A window whose two ends fall in different analysis segments is skipped without a
            // match.
            if (!_garrezoReview.AreBothTimesInSameSegment(_primaryChanId, startTime, num3))
            {
                return true;
            }

            foreach (var kvp in _searchInputs)
            {
                foreach (KeyValuePair<int, SearchInput> dict2 in kvp.Value)
                {
                    long channelId = dict2.Value.ChannelId;
                    foreach (KeyValuePair<int, float[]> keyValuePair2 in dict2.Value.AvgDataDict)
                    {
                        if (!_garrezoReview.GetAvgData(channelId, logLine + (long)keyValuePair2.Key, keyValuePair2.Value))
                        {
                            return false;
                        }
                    }

                    foreach (KeyValuePair<int, float[]> keyValuePair3 in dict2.Value.StdDevDataDict)
                    {
                        if (!_garrezoReview.GetStdDevData(channelId, logLine + (long)keyValuePair3.Key, keyValuePair3.Value))
                        {
                            return false;
                        }
                    }
                }
            }

            // For searches that are not log-based, the line only selects cycles. The cycles from
            // the one after the line's end time (less 1) back to the one before its third time
            // value are each run through ProcessCycle, which stores its own matches. The log-line
            // condition check below is not reached.
            if (_searchType != SearchType.LogBased)
            {
                searchState.MatchStartTime = startTime;
                searchState.MatchEndTime = num3;

                _garrezoReview.GetLogLineTimes(_primaryChanSubjectId, logLine, out var beginTime2, out var endTime2, out var begingEndTime22);
                bool nextCycle = _garrezoReview.GetNextCycle(_primaryChanId, endTime2 - 1L, out var minCycle);
                bool previousCycle = _garrezoReview.GetPreviousCycle(_primaryChanId, begingEndTime22, out var maxCycle);

                // Without a cycle on both sides, the line holds no cycles and is skipped.
                if (!nextCycle || !previousCycle)
                {
                    return true;
                }

                long num16 = minCycle;
                while (num16 <= maxCycle)
                {
                    // A stop returns true so the outer loop reaches its own stop check on the next
                    // pass instead of retrying.
                    if (_stop)
                    {
                        break;
                    }

                    if (!ProcessCycle(num16, searchState))
                    {
                        System.Threading.Thread.Sleep(1);
                        continue;
                    }

                    num16 += 1L;
                }

                return true;
            }

            // With a non-zero max offset, num was overwritten by the max-line lookup, so it is
            // read again for the line itself. The match is stamped with this line's own time.
            if (searchState.MaxLogLineRangeOffset != 0)
            {
                _garrezoReview.GetLogLineTimes(_primaryChanSubjectId, logLine, out num, out beginTime, out endTime);
            }

            long realElapsedTimeInKeyChransTimeBase = num;

            float? realTime2 = null;
            if (_hasRealTimeClause)
            {
                DateTime realTime1 = _garrezoReview.GetRealTimeFromElapsedTime(realElapsedTimeInKeyChransTimeBase);
                realTime2 = realTime1.Hour * 60 * 60 + realTime1.Minute * 60 + realTime1.Second + realTime1.Millisecond / 1000.0f;
            }
            if (SearchHelper.CheckIfSearchConditionIsSatisfied(_search, _searchInputs, realTime2, out IList<float> resultDataValues))
            {
                // Log-based matches are stored as (line time, window start, window end).
                MatchResult result2 = new MatchResult(new MatchResultSegment(realElapsedTimeInKeyChransTimeBase, startTime, num3, MatchResultMode.System, MatchResultType.Accepted), resultDataValues);
                _resultsRepository.InsertResult(result2);
            }

            return true;
        }
        /// <summary>
        /// Re-runs the search over full or partial ranges. Each range is cleared of stored results
        /// before it is searched again, so re-runs do not leave duplicates. A full range deletes
        /// every system result and walks all primary cycles.
        /// </summary>
        private void ProcessCycleBasedSearch(SearchState searchState)
        {
            long cyclesCount = searchState.ChanCyclesCountDict[_primaryChanId];
            if (_search.SearchRange.IsFullRange)
            {
                long cycleNum = 0L;
                _resultsRepository.DeleteAllSystemResults();
                while (cycleNum < cyclesCount)
                {
                    if (_stop)
                    {
                        return;
                    }

                    // The cycle number is not advanced on failure, so an unreadable cycle is
                    // retried every 1 ms until it reads or the task is stopped.
                    if (!ProcessCycle(cycleNum, searchState))
                    {
                        System.Threading.Thread.Sleep(1);
                        continue;
                    }

                    cycleNum += 1L;
                }

                return;
            }

            // A negative cycle id, or one with no matching primary cycle, is ignored.
            foreach (var kvp in _search.SearchRange.ChannelCycleIds)
            {
                foreach (long num4 in kvp.Value)
                {
                    long num3 = num4;
                    if (num3 >= 0L)
                    {
                        if (kvp.Key != _primaryChanId)
                        {
                            num3 = _garrezoReview.GetMatchingCycle(kvp.Key, num3, _primaryChanId);
                        }

                        if (num3 >= 0L)
                        {
                            if (searchState.MinCycleRangeOffset == null)
                            {
                                throw new Exception("MinCycleRangeOffset is null");
                            }

                            // Each selected cycle is widened by 2 cycles on each side plus the
                            // search's own offsets, then clamped to [0, cyclesCount-1]. For
                            // example, cycle 10 with offsets -3 and +1 gives cycles 5 to 13.
                            long num5 = num3 - 2L + (long)searchState.MinCycleRangeOffset.Value;
                            if (num5 < 0L)
                            {
                                num5 = 0L;
                            }

                            if (searchState.MaxCycleRangeOffset == null)
                            {
                                throw new Exception("MaxCycleRangeOffset is null");
                            }

                            long num6 = num3 + 2L + (long)searchState.MaxCycleRangeOffset.Value;
                            if (num6 >= cyclesCount)
                            {
                                num6 = cyclesCount - 1L;
                            }

                            long num7 = num5;
                            _garrezoReview.GetCycleTimes(_primaryChanId, num5, out var num8, out var _, out var _);
                            long start = num8;
                            _garrezoReview.GetCycleTimes(_primaryChanId, num6, out num8, out var _, out var _);
                            long end = num8;
                            // Results are deleted from the first cycle's start time to the last
                            // cycle's start time before reprocessing.
                            _resultsRepository.DeleteResultsInRange(start, end);
                            while (num7 <= num6)
                            {
                                if (_stop)
                                {
                                    return;
                                }

                                if (!ProcessCycle(num7, searchState))
                                {
                                    System.Threading.Thread.Sleep(1);
                                    continue;
                                }

                                num7 += 1L;
                            }
                        }
                    }
                }
            }

            foreach (var kvp2 in _search.SearchRange.ChanelLogTimesDict)
            {
                foreach (long num8 in kvp2.Value)
                {
                    // Log times are first turned into a cycle on their own channel, then mapped to
                    // the primary channel.
                    long num9 = _garrezoReview.GetCycleFromLogMarkTime(kvp2.Key, num8);
                    if (num9 >= 0L)
                    {
                        if (kvp2.Key != _primaryChanId)
                        {
                            num9 = _garrezoReview.GetMatchingCycle(kvp2.Key, num9, _primaryChanId);
                        }

                        if (num9 >= 0L)
                        {
                            if (searchState.MinCycleRangeOffset == null)
                            {
                                throw new Exception("MinCycleRangeOffset is null");
                            }

                            long num10 = num9 - 2L + (long)searchState.MinCycleRangeOffset.Value;
                            if (num10 < 0L)
                            {
                                num10 = 0L;
                            }

                            if (searchState.MaxCycleRangeOffset == null)
                            {
                                throw new Exception("MaxCycleRangeOffset is null");
                            }

                            long num11 = num9 + 2L + (long)searchState.MaxCycleRangeOffset.Value;
                            if (num11 >= cyclesCount)
                            {
                                num11 = cyclesCount - 1L;
                            }

                            long num12 = num10;
                            _garrezoReview.GetCycleTimes(_primaryChanId, num10, out var startTime, out var _, out var _);
                            long start2 = startTime;
                            _garrezoReview.GetCycleTimes(_primaryChanId, num11, out startTime, out var _, out var _);
                            long end2 = startTime;
                            _resultsRepository.DeleteResultsInRange(start2, end2);
                            while (num12 <= num11)
                            {
                                if (_stop)
                                {
                                    return;
                                }

                                if (!ProcessCycle(num12, searchState))
                                {
                                    System.Threading.Thread.Sleep(1);
                                    continue;
                                }

                                num12 += 1L;
                            }
                        }
                    }
                }
            }

            foreach (var kvp3 in _search.SearchRange.ChannelTimeRangesDict)
            {
                foreach (SegmentTime segmentTime in kvp3.Value)
                {
                    // Each end of the time range is snapped to a cycle. The start prefers the
                    // cycle before it and the end prefers the cycle after it, each falling back to
                    // the other side, so the range covers every cycle that touches it.
                    bool previousCycle = _garrezoReview.GetPreviousCycle(kvp3.Key, segmentTime.StartTime, out var minCycle);
                    if (!previousCycle)
                    {
                        previousCycle = _garrezoReview.GetNextCycle(kvp3.Key, segmentTime.StartTime, out minCycle);
                    }

                    bool nextCycle = _garrezoReview.GetNextCycle(kvp3.Key, segmentTime.EndTime, out var maxCycle);
                    if (!nextCycle)
                    {
                        nextCycle = _garrezoReview.GetPreviousCycle(kvp3.Key, segmentTime.EndTime, out maxCycle);
                    }

                    // With no cycle on either side, the range holds nothing to search, so only its
                    // old results are cleared.
                    if (!previousCycle && !nextCycle)
                    {
                        _resultsRepository.DeleteResultsInRange(segmentTime.StartTime, segmentTime.EndTime);
                    }
                    else
                    {
                        // When only one side found a cycle, both ends use it.
                        if (previousCycle && !nextCycle)
                        {
                            maxCycle = minCycle;
                        }
                        else if (nextCycle && !previousCycle)
                        {
                            minCycle = maxCycle;
                        }

                        if (kvp3.Key != _primaryChanId)
                        {
                            minCycle = _garrezoReview.GetMatchingCycle(kvp3.Key, minCycle, _primaryChanId);
                            maxCycle = _garrezoReview.GetMatchingCycle(kvp3.Key, maxCycle, _primaryChanId);
                        }

                        minCycle -= 2L;
                        if (searchState.MinCycleRangeOffset == null)
                        {
                            throw new Exception("MinCycleRangeOffset is null");
                        }

                        minCycle += (long)searchState.MinCycleRangeOffset.Value;
                        if (minCycle < 0L)
                        {
                            minCycle = 0L;
                        }

                        maxCycle += 2L;
                        if (searchState.MaxCycleRangeOffset == null)
                        {
                            throw new Exception("MaxCycleRangeOffset is null");
                        }

                        maxCycle += (long)searchState.MaxCycleRangeOffset.Value;
                        if (maxCycle >= cyclesCount)
                        {
                            maxCycle = cyclesCount - 1L;
                        }

                        long num16 = minCycle;
                        long num21;
                        _garrezoReview.GetCycleTimes(_primaryChanId, minCycle, out var num17, out var _, out var _);
                        long num18 = num17;
                        // The deletion range covers both the cycles' span and the requested time
                        // range, whichever is wider.
                        if (segmentTime.StartTime < num18)
                        {
                            num18 = segmentTime.StartTime;
                        }

                        _garrezoReview.GetCycleTimes(_primaryChanId, maxCycle, out num17, out num21, out var _);
                        long end3 = num17;
                        if (segmentTime.EndTime > end3)
                        {
                            end3 = segmentTime.EndTime;
                        }

                        _resultsRepository.DeleteResultsInRange(num18, end3);
                        while (num16 <= maxCycle)
                        {
                            if (_stop)
                            {
                                return;
                            }

                            if (!ProcessCycle(num16, searchState))
                            {
                                System.Threading.Thread.Sleep(1);
                                continue;
                            }

                            num16 += 1L;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Log-line counterpart of ProcessCycleBasedSearch. Each selected cycle, log time or time
        /// range becomes a span of log lines. The span is widened by the log-line offsets, by the
        /// log lines around the cycle offsets and by 2 lines each side, then clamped to [0,
        /// NumLogLines-1].
        /// </summary>
        private void ProcessLogLineBasedSearch(SearchState searchState)
        {
            long num = searchState.NumLogLines;
            long num2 = searchState.ChanCyclesCountDict[_primaryChanId];
            if (_search.SearchRange.IsFullRange)
            {
                long i = 0L;
                _resultsRepository.DeleteAllSystemResults();
                while (i < num)
                {
                    if (_stop)
                    {
                        return;
                    }

                    if (!ProcessLogLine(i, searchState))
                    {
                        System.Threading.Thread.Sleep(1);
                        continue;
                    }

                    i += 1L;
                }

                return;
            }

            foreach (var kvp in _search.SearchRange.ChannelCycleIds)
            {
                foreach (long num3 in kvp.Value)
                {
                    long num4 = num3;
                    if (num4 >= 0L)
                    {
                        if (kvp.Key != _primaryChanId)
                        {
                            num4 = _garrezoReview.GetMatchingCycle(kvp.Key, num4, _primaryChanId);
                        }

                        if (num4 >= 0L)
                        {
                            long logMarkTimeFromCycle = _garrezoReview.GetLogMarkTimeFromCycle(_primaryChanId, num4);
                            long minLogLine;
                            if (!_garrezoReview.GetPreviousLogLine(_primaryChanSubjectId, logMarkTimeFromCycle, out minLogLine))
                            {
                                minLogLine = 0L;
                            }

                            if (searchState.MinLogLineRangeOffset.HasValue)
                            {
                                minLogLine += (long)((long)searchState.MinLogLineRangeOffset.Value);
                            }

                            if (minLogLine < 0L)
                            {
                                minLogLine = 0L;
                            }

                            ///minlines
                            if (minLogLine != 0L)
                            {
                                if (searchState.MinCycleRangeOffset.HasValue)
                                {
                                    long minCycle = num4 + (long)((long)searchState.MinCycleRangeOffset.Value);
                                    if (minCycle < 0L)
                                    {
                                        minCycle = 0L;
                                    }

                                    if (minCycle < num4)
                                    {
                                        logMarkTimeFromCycle = _garrezoReview.GetLogMarkTimeFromCycle(_primaryChanId, minCycle);

                                        if (!_garrezoReview.GetPreviousLogLine(_primaryChanSubjectId, logMarkTimeFromCycle, out long prevLogLine))
                                        {
                                            prevLogLine = 0L;
                                        }

                                        if (prevLogLine < minLogLine)
                                        {
                                            minLogLine = prevLogLine;
                                        }
                                    }
                                }
                            }

                            ///maxlines
                            if (!_garrezoReview.GetNextLogLine(_primaryChanSubjectId, logMarkTimeFromCycle, out var maxLogLine))
                            {
                                maxLogLine = num - 1L;
                            }

                            if (searchState.MaxLogLineRangeOffset.HasValue)
                            {
                                maxLogLine += (long)((long)searchState.MaxLogLineRangeOffset.Value);
                            }

                            if (maxLogLine >= num)
                            {
                                maxLogLine = num - 1L;
                            }

                            // Likewise, the later of the line-offset end and the line after the
                            // max-offset cycle is kept, unless the span already reaches the last
                            // line.
                            if (maxLogLine != num - 1L)
                            {
                                if (searchState.MaxCycleRangeOffset.HasValue)
                                {
                                    long nextCycle = num4 + (long)((long)searchState.MaxCycleRangeOffset.Value);
                                    long cyclesCount = searchState.ChanCyclesCountDict[_primaryChanId];
                                    if (nextCycle >= cyclesCount)
                                    {
                                        nextCycle = cyclesCount - 1L;
                                    }

                                    if (nextCycle > num4)
                                    {
                                        logMarkTimeFromCycle = _garrezoReview.GetLogMarkTimeFromCycle(_primaryChanId, nextCycle);

                                        if (!_garrezoReview.GetNextLogLine(_primaryChanSubjectId, logMarkTimeFromCycle, out var nextLogLine))
                                        {
                                            // If no line follows the offset cycle, the span runs
                                            // to NumLogLines, and the clamp after the +2 brings it
                                            // back to the last line.
                                            nextLogLine = num;
                                        }

                                        if (nextLogLine > maxLogLine)
                                        {
                                            maxLogLine = nextLogLine;
                                        }
                                    }
                                }
                            }

                            // The 2-line margin is added after the offsets so lines that see the
                            // selection through their own offsets are re-evaluated too.
                            minLogLine -= 2L;
                            if (minLogLine < 0L)
                            {
                                minLogLine = 0L;
                            }

                            maxLogLine += 2L;
                            if (maxLogLine >= num)
                            {
                                maxLogLine = num - 1L;
                            }
                            long num9 = minLogLine;

                            _garrezoReview.GetLogLineTimes(_primaryChanSubjectId, minLogLine, out var _, out var start, out var _);
                            long start2 = start;
                            _garrezoReview.GetLogLineTimes(_primaryChanSubjectId, maxLogLine, out var num5, out var _, out var num6);
                            long num10 = num6;
                            _resultsRepository.DeleteResultsInRange(start2, num10);
                            while (num9 <= maxLogLine)
                            {
                                if (_stop)
                                {
                                    return;
                                }

                                if (!ProcessLogLine(num9, searchState))
                                {
                                    System.Threading.Thread.Sleep(1);
                                    continue;
                                }

                                num9 += 1L;
                            }
                        }
                    }
                }
            }

            foreach (var kvp2 in _search.SearchRange.ChanelLogTimesDict)
            {
                foreach (long logTime in kvp2.Value)
                {
                    long num11 = _garrezoReview.GetCycleFromLogMarkTime(kvp2.Key, logTime);
                    if (num11 >= 0L)
                    {
                        if (kvp2.Key != _primaryChanId)
                        {
                            num11 = _garrezoReview.GetMatchingCycle(kvp2.Key, num11, _primaryChanId);
                        }

                        if (num11 >= 0L)
                        {
                            long logMarkTimeFromCycle2 = _garrezoReview.GetLogMarkTimeFromCycle(_primaryChanId, num11);
                            long minLogLine2;
                            if (!_garrezoReview.GetPreviousLogLine(_primaryChanSubjectId, logMarkTimeFromCycle2, out minLogLine2))
                            {
                                minLogLine2 = 0L;
                            }

                            if (searchState.MinLogLineRangeOffset.HasValue)
                            {
                                minLogLine2 += (long)((long)searchState.MinLogLineRangeOffset.Value);
                            }

                            if (minLogLine2 < 0L)
                            {
                                minLogLine2 = 0L;
                            }

                            ///minlines
                            if (minLogLine2 != 0L)
                            {
                                if (searchState.MinCycleRangeOffset.HasValue)
                                {
                                    long minCycle = num11 + (long)((long)searchState.MinCycleRangeOffset.Value);
                                    if (minCycle < 0L)
                                    {
                                        minCycle = 0L;
                                    }

                                    if (minCycle < num11)
                                    {
                                        logMarkTimeFromCycle2 = _garrezoReview.GetLogMarkTimeFromCycle(_primaryChanId, minCycle);

                                        if (!_garrezoReview.GetPreviousLogLine(_primaryChanSubjectId, logMarkTimeFromCycle2, out long prevLogLine))
                                        {
                                            prevLogLine = 0L;
                                        }

                                        if (prevLogLine < minLogLine2)
                                        {
                                            minLogLine2 = prevLogLine;
                                        }
                                    }
                                }
                            }

                            ///maxlines
                            if (!_garrezoReview.GetNextLogLine(_primaryChanSubjectId, logMarkTimeFromCycle2, out long maxLogLine2))
                            {
                                maxLogLine2 = num - 1L;
                            }

                            if (searchState.MaxLogLineRangeOffset.HasValue)
                            {
                                maxLogLine2 += (long)((long)searchState.MaxLogLineRangeOffset.Value);
                            }

                            if (maxLogLine2 >= num)
                            {
                                maxLogLine2 = num - 1L;
                            }

                            if (maxLogLine2 != num - 1L)
                            {
                                if (searchState.MaxCycleRangeOffset.HasValue)
                                {
                                    long nextCycle = num11 + (long)((long)searchState.MaxCycleRangeOffset.Value);
                                    long cyclesCount = searchState.ChanCyclesCountDict[_primaryChanId];
                                    if (nextCycle >= cyclesCount)
                                    {
                                        nextCycle = cyclesCount - 1L;
                                    }

                                    if (nextCycle > num11)
                                    {
                                        logMarkTimeFromCycle2 = _garrezoReview.GetLogMarkTimeFromCycle(_primaryChanId, nextCycle);

                                        if (!_garrezoReview.GetNextLogLine(_primaryChanSubjectId, logMarkTimeFromCycle2, out long nextLogLine))
                                        {
                                            nextLogLine = num;
                                        }

                                        if (nextLogLine > maxLogLine2)
                                        {
                                            maxLogLine2 = nextLogLine;
                                        }
                                    }
                                }
                            }

                            minLogLine2 -= 2L;
                            if (minLogLine2 < 0L)
                            {
                                minLogLine2 = 0L;
                            }

                            maxLogLine2 += 2L;
                            if (maxLogLine2 >= num)
                            {
                                maxLogLine2 = num - 1L;
                            }
                            long lineNumber = minLogLine2;

                            // The deletion range for log times is taken from the lines' time
                            // values before the walk starts.
                            _garrezoReview.GetLogLineTimes(_primaryChanSubjectId, minLogLine2, out long start3, out var endTime3, out long lineStart);
                            long start4 = endTime3;

                            _garrezoReview.GetLogLineTimes(_primaryChanSubjectId, maxLogLine2, out start3, out endTime3, out long lineEnd);
                            long end4 = lineEnd;

                            _resultsRepository.DeleteResultsInRange(start4, end4);
                            while (lineNumber <= maxLogLine2)
                            {
                                if (_stop)
                                {
                                    return;
                                }

                                if (!ProcessLogLine(lineNumber, searchState))
                                {
                                    System.Threading.Thread.Sleep(1);
                                    continue;
                                }

                                lineNumber += 1L;
                            }
                        }
                    }
                }
            }

            foreach (var kvp4 in _search.SearchRange.ChannelTimeRangesDict)
            {
                foreach (SegmentTime segmentTime in kvp4.Value)
                {
                    long minLogLine3;
                    if (!_garrezoReview.GetPreviousLogLine(_primaryChanSubjectId, segmentTime.StartTime, out minLogLine3))
                    {
                        minLogLine3 = 0L;
                    }

                    if (searchState.MinLogLineRangeOffset.HasValue)
                    {
                        minLogLine3 += (long)((long)searchState.MinLogLineRangeOffset.Value);
                    }

                    if (minLogLine3 < 0L)
                    {
                        minLogLine3 = 0L;
                    }

                    ///minlines
                    if (minLogLine3 != 0L)
                    {
                        bool hasPreviousCycle = _garrezoReview.GetPreviousCycle(kvp4.Key, segmentTime.StartTime, out var previousCycle);
                        if (!hasPreviousCycle)
                        {
                            hasPreviousCycle = _garrezoReview.GetNextCycle(kvp4.Key, segmentTime.StartTime, out previousCycle);
                        }

                        if (hasPreviousCycle)
                        {
                            if (kvp4.Key != _primaryChanId)
                            {
                                previousCycle = _garrezoReview.GetMatchingCycle(kvp4.Key, previousCycle, _primaryChanId);
                            }

                            long num9 = previousCycle;
                            if (searchState.MinCycleRangeOffset.HasValue)
                            {
                                num9 += (long)((long)searchState.MinCycleRangeOffset.Value);
                            }

                            if (num9 < 0L)
                            {
                                num9 = 0L;
                            }

                            long logMarkTimeFromCycle3 = _garrezoReview.GetLogMarkTimeFromCycle(_primaryChanId, num9);

                            if (!_garrezoReview.GetPreviousLogLine(_primaryChanSubjectId, logMarkTimeFromCycle3, out long prevLogLine))
                            {
                                prevLogLine = 0L;
                            }

                            if (prevLogLine < minLogLine3)
                            {
                                minLogLine3 = prevLogLine;
                            }
                        }

                    }

                    ///maxlines
                    if (!_garrezoReview.GetNextLogLine(_primaryChanSubjectId, segmentTime.EndTime, out var maxLogLine3))
                    {
                        maxLogLine3 = num - 1L;
                    }

                    if (searchState.MaxLogLineRangeOffset.HasValue)
                    {
                        maxLogLine3 += (long)((long)searchState.MaxLogLineRangeOffset.Value);
                    }

                    if (maxLogLine3 >= num)
                    {
                        maxLogLine3 = num - 1L;
                    }

                    if (maxLogLine3 != num - 1L)
                    {
                        long minCycle;
                        bool hasNextCycle = _garrezoReview.GetNextCycle(kvp4.Key, segmentTime.EndTime, out minCycle);
                        if (!hasNextCycle)
                        {
                            hasNextCycle = _garrezoReview.GetPreviousCycle(kvp4.Key, segmentTime.EndTime, out minCycle);
                        }

                        if (hasNextCycle)
                        {
                            if (kvp4.Key != _primaryChanId)
                            {
                                minCycle = _garrezoReview.GetMatchingCycle(kvp4.Key, minCycle, _primaryChanId);
                            }

                            long num18 = minCycle;
                            if (searchState.MaxCycleRangeOffset.HasValue)
                            {
                                num18 += (long)((long)searchState.MaxCycleRangeOffset.Value);
                            }

                            long cyclesCount = searchState.ChanCyclesCountDict[_primaryChanId];
                            if (num18 >= cyclesCount)
                            {
                                num18 = cyclesCount - 1L;
                            }

                            long logMarkTimeFromCycle4 = _garrezoReview.GetLogMarkTimeFromCycle(_primaryChanId, num18);

                            if (!_garrezoReview.GetNextLogLine(_primaryChanSubjectId, logMarkTimeFromCycle4, out var num14))
                            {
                                num14 = num;
                            }

                            if (num14 > maxLogLine3)
                            {
                                maxLogLine3 = num14;
                            }

                        }

                    }

                    // The margin and clamp mirror the cycle and log-time branches above.
                    minLogLine3 -= 2L;
                    if (minLogLine3 < 0L)
                    {
                        minLogLine3 = 0L;
                    }

                    maxLogLine3 += 2L;
                    if (maxLogLine3 >= num)
                    {
                        maxLogLine3 = num - 1L;
                    }
                    long num22 = minLogLine3;

                    _garrezoReview.GetLogLineTimes(_primaryChanSubjectId, minLogLine3, out var num15, out var num16, out var _);
                    long start5 = num16;

                    _garrezoReview.GetLogLineTimes(_primaryChanSubjectId, maxLogLine3, out num15, out num16, out var num17);
                    long num23 = num17;

                    _resultsRepository.DeleteResultsInRange(start5, num23);
                    while (num22 <= maxLogLine3)
                    {
                        if (_stop)
                        {
                            return;
                        }

                        if (!ProcessLogLine(num22, searchState))
                        {
                            System.Threading.Thread.Sleep(1);
                            continue;
                        }

                        num22 += 1L;
                    }
                }
            }
        }
        /// <summary>
        /// The setup must run before either walk. It fills the cycle counts, the offset ranges and
        /// the first page of each base search's accepted log times, which the per-cycle and
        /// per-line code reads without checks.
        /// </summary>
        private void ProcessSearch()
        {
            var searchState = new SearchState();
            SetupSearchState(searchState);
            if (_searchType == SearchType.CycleBased)
            {
                ProcessCycleBasedSearch(searchState);
                return;
            }

            ProcessLogLineBasedSearch(searchState);
        }

        /// <summary>
        /// Returns the input whose MinCycleRangeOffset is smallest, with that offset. With no
        /// inputs it returns null and a null offset. Ties keep the first input found.
        /// </summary>
        private SearchInput GetSearchInputWithMinCycleRangeOffset(out int? minCycleRangeOffset)
        {
            var num = int.MaxValue;
            var searchInput = null as SearchInput;

            foreach (var kvp in _searchInputs)
            {
                foreach (KeyValuePair<int, SearchInput> keyValuePair in kvp.Value)
                {
                    if (keyValuePair.Value.MinCycleRangeOffset < num)
                    {
                        num = keyValuePair.Value.MinCycleRangeOffset;
                        searchInput = keyValuePair.Value;
                    }
                }
            }

            // int.MaxValue doubles as the "nothing found" marker, so an input whose offset really
            // is int.MaxValue also reads as null.
            if (num == int.MaxValue)
            {
                minCycleRangeOffset = null;
            }
            else
            {
                minCycleRangeOffset = new int?(num);
            }

            return searchInput;
        }

        private SearchInput GetSearchInputWithMaxCycleRangeOffset(out int? maxCycleRangeOffset)
        {
            var num = int.MinValue;
            SearchInput searchInput = null;
            foreach (var kvp in _searchInputs)
            {
                foreach (KeyValuePair<int, SearchInput> keyValuePair in kvp.Value)
                {
                    if (keyValuePair.Value.MaxCycleRangeOffset > num)
                    {
                        num = keyValuePair.Value.MaxCycleRangeOffset;
                        searchInput = keyValuePair.Value;
                    }
                }
            }

            if (num == int.MinValue)
            {
                maxCycleRangeOffset = null;
            }
            else
            {
                maxCycleRangeOffset = new int?(num);
            }

            return searchInput;
        }

        /// <summary>
        /// Smallest log-line offset over all inputs, or null when there are none.
        /// </summary>
        private int? GetSearchInputWithMinLogLineRangeOffset()
        {
            var num = int.MaxValue;
            foreach (var kvp in _searchInputs)
            {
                foreach (KeyValuePair<int, SearchInput> keyValuePair in kvp.Value)
                {
                    if (keyValuePair.Value.MinLogLineRangeOffset < num)
                    {
                        num = keyValuePair.Value.MinLogLineRangeOffset;
                    }
                }
            }

            if (num == int.MaxValue)
            {
                return null;
            }

            return new int?(num);
        }

        private int? GetSearchInputWithMaxLogLineRangeOffset()
        {
            var num = int.MinValue;
            foreach (var kvp in _searchInputs)
            {
                foreach (KeyValuePair<int, SearchInput> keyValuePair in kvp.Value)
                {
                    if (keyValuePair.Value.MaxLogLineRangeOffset > num)
                    {
                        num = keyValuePair.Value.MaxLogLineRangeOffset;
                    }
                }
            }

            if (num == int.MinValue)
            {
                return null;
            }

            return new int?(num);
        }

        /// <summary>
        /// Runs the whole task on the caller's thread and raises TaskCompleted at the end.
        /// Exceptions are logged as fatal and rethrown, and TaskCompleted is not raised in that
        /// case.
        /// </summary>
        public void RunSearch()
        {
            try
            {
                GarrezoLogger.InfoFormat("Search execution started for search - Id: {0}, Name: {1}", _search.Id, _search.SearchDefinition.Name);
                
                if (_baseSearchesDict != null)
                {
                    foreach (var kvp in _baseSearchesDict)
                    {
                        // The status handlers pulse _lock, so a base search finishing wakes the
                        // wait loop below. They are detached again before TaskCompleted.
                        kvp.Value.SearchStatusChanged += OnBaseSearchStatusChanged;
                    }
                }

                // This must run on the thread that does the data reads, before any of them.
                _garrezoReview.TlsSetThreadIndexValue();
                if (_search.Status != SearchStatus.Waiting)
                {
                    _search.Status = SearchStatus.Waiting;
                    if (_action != null)
                    {
                        _action(_search.PrimaryChannel.Id, _search.SearchDefinition.Id);
                    }
                }
                
                lock (_lock)
                {
                    // Base statuses are read while _lock is held. Pulse also takes _lock, so a
                    // status change between the check and Monitor.Wait cannot be lost: Wait
                    // releases the lock and is woken by the next Pulse, from a base search or from
                    // RequestStop.
                    while (!_stop && _baseSearchesDict != null)
                    {
                        bool flag = true;
                        foreach (KeyValuePair<Guid, Models.DomainModel.Search> keyValuePair in _baseSearchesDict)
                        {
                            GarrezoLogger.InfoFormat("Base search status - Id: {0}, Name: {1}, Status: {2}", keyValuePair.Value.Id, keyValuePair.Value.SearchDefinition.Name, keyValuePair.Value.Status);
                            if (keyValuePair.Value.Status != SearchStatus.Completed)
                            {
                                flag = false;
                                break;
                            }
                        }

                        if (flag)
                        {
                            break;
                        }

                        System.Threading.Monitor.Wait(_lock);
                    }
                }

                // Template searches poll every 1000 ms until parameter calculations stop. The
                // constant MaxResultsToRetreive is reused as the sleep time.
                while (!_stop && _search.SearchDefinition.GetTemplateAgoIndexes().Count > 0)
                {
                    bool flag3 = true;
                    GarrezoLogger.Info("Template search - wait for Param calculations");
                    if (_garrezoReview.AreParameterCalculationsInProgress())
                    {
                        flag3 = false;
                    }

                    if (flag3)
                    {
                        break;
                    }

                    System.Threading.Thread.Sleep(MaxResultsToRetreive);
                }

                if (!_stop)
                {
                    _search.Status = SearchStatus.InProgress;
                    if (_action != null)
                    {
                        _action(_search.PrimaryChannel.Id, _search.SearchDefinition.Id);
                    }
                    _resultsRepository.OnSearchStart();

                    ProcessSearch();

                    // OnSearchEnd is not called when ProcessSearch throws.
                    _resultsRepository.OnSearchEnd();
                }

                // A stop during processing still ends as Stopped. Results stored up to that point
                // stay in the repository.
                if (_stop)
                {
                    _search.Status = SearchStatus.Stopped;
                }
                else
                {
                    _search.Status = SearchStatus.Completed;
                    // After a completed run the range is emptied and set to not full. A later run
                    // with nothing added processes no cycles or lines.
                    _search.SearchRange.IsFullRange = false;
                    _search.SearchRange.ChannelCycleIds.Clear();
                    _search.SearchRange.ChanelLogTimesDict.Clear();
                    _search.SearchRange.ChannelTimeRangesDict.Clear();
                }

                if (_action != null)
                {
                    _action(_search.PrimaryChannel.Id, _search.SearchDefinition.Id);
                }

                if (_baseSearchesDict != null)
                {
                    foreach (var kvp in _baseSearchesDict)
                    {
                        kvp.Value.SearchStatusChanged -= OnBaseSearchStatusChanged;
                    }
                }

                if (TaskCompleted != null)
                {
                    GarrezoLogger.InfoFormat("Triggering search execution completed event for search - Id: {0}, Name: {1}", _search.Id, _search.SearchDefinition.Name);
                    TaskCompleted(this, new EventArgs());
                }

                GarrezoLogger.InfoFormat("Search execution ended for search - Id: {0}, Name: {1}", _search.Id, _search.SearchDefinition.Name);
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// This can be called from any thread. Loops check _stop between cycles or lines, so the
        /// task ends after the current item. Pulse wakes the base-search wait at once, while the
        /// parameter-calculation wait notices the stop within 1 s.
        /// </summary>
        public void RequestStop()
        {
            try
            {
                _stop = true;
                Pulse();
                GarrezoLogger.InfoFormat("Stop was requested for search - Id: {0}, Name: {1}", _search.Id, _search.SearchDefinition.Name);
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }
    }
}
