/*
 * Runs one search over a review's recorded data on the calling thread and stores each match in a
 * results repository. RunSearch first blocks until every base search reports Completed, woken
 * through the _lock monitor by their status events or by RequestStop, and for template searches
 * until parameter calculations finish; it then builds a SearchState and hands it to a cycle scan
 * or a log-line scan. A scan either clears all system results and walks every item, or deletes and
 * reprocesses padded windows around the selected cycles, log times and time ranges. Each item goes
 * through ProcessCycle or ProcessLogLine, which fill the shared SearchInput buffers from the
 * review and the base-search results and ask SearchHelper whether the condition holds. A false
 * return means data was not yet available, so the caller sleeps 1 ms and retries the same item,
 * while the _stop flag set by RequestStop is checked between items and in the waiting loops.
 */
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
    /// One instance serves one search run. The buffers in _searchInputs are filled in place for
    /// each cycle or log line, so a single instance must not run two scans at once.
    /// </summary>
    public class SearchTask : ISearchTask
    {
        /// <summary>
        /// Monitor object for the base-search wait. RunSearch waits on it and Pulse signals it.
        /// Monitor.Pulse may only be called while holding this same object, which is why Pulse
        /// takes the lock first.
        /// </summary>
        private readonly object _lock = new object();

        private readonly Models.DomainModel.Search _search;
        private readonly IGarrezoReview _garrezoReview;
        private readonly ISearchResultsRepository _resultsRepository;
        /// <summary>
        /// Base searches that must all reach Completed before this search starts. It may be null,
        /// in which case RunSearch neither subscribes to status events nor waits.
        /// </summary>
        private readonly IDictionary<Guid, Models.DomainModel.Search> _baseSearchesDict;
        /// <summary>
        /// Result repositories keyed by base-search Id. SetupSearchState and ProcessCycle index it
        /// with every Guid found in the primary input's SearchDataDict and SeriesDataDict, so each
        /// such Guid needs an entry or the lookup throws KeyNotFoundException.
        /// </summary>
        private readonly IDictionary<Guid, ISearchResultsRepository> _baseSearchResultsRepositoriesDict;

        /// <summary>
        /// Set once by RequestStop and never cleared. The scan loops read it before each item and
        /// the wait loops read it before each wait, so a stop takes effect only between items,
        /// never in the middle of a ProcessCycle call.
        /// </summary>
        private bool _stop;
        /// <summary>
        /// Optional status callback, invoked with the primary channel Id and the search definition
        /// Id after each status change made by RunSearch.
        /// </summary>
        private readonly Action<long, Guid> _action;

        /// <summary>
        /// Per-input buffers built once in the constructor and reused for every cycle and log line.
        /// SetupSearchState reads the entry at outer key _primChanAlgoId and inner key 0 for
        /// base-search and series data, so that entry must exist.
        /// </summary>
        private readonly IDictionary<int, IDictionary<int, SearchInput>> _searchInputs;

        /// <summary>
        /// Evaluated once. When it is false, realTime stays null and no elapsed-to-real time
        /// conversion is made per item.
        /// </summary>
        private readonly bool _hasRealTimeClause;

        /// <summary>
        /// Page size for the cached windows of base-search log times: at most this many times are
        /// held per base search at once. RunSearch also uses it as the 1000 ms poll interval while
        /// waiting for parameter calculations.
        /// </summary>
        private const int MaxResultsToRetreive = 1000;
        /// <summary>
        /// Cycles on the primary channel drive the scan. Inputs on other channels are mapped to it
        /// through GetMatchingCycle, and segment checks are made against it.
        /// </summary>
        private readonly long _primaryChanId;
        /// <summary>
        /// Log lines are addressed by this subject Id rather than by channel Id. The constructor
        /// fills it from the review config and throws when no subject is known for the primary
        /// channel.
        /// </summary>
        private readonly long _primaryChanSubjectId;
        /// <summary>
        /// Decides the scan in ProcessSearch: CycleBased gets a cycle scan. Every other type gets a
        /// log-line scan, and ProcessLogLine only evaluates the condition itself for LogBased.
        /// </summary>
        private readonly SearchType _searchType;
        private readonly int _primChanAlgoId;

        public Guid SearchId => _search.Id;
        public double Progress { get; set; }

        /// <summary>
        /// Raised at the end of RunSearch after both a completed and a stopped run. It is not
        /// raised when RunSearch exits through an exception.
        /// </summary>
        public event EventHandler TaskCompleted;

        /// <summary>
        /// Everything derived here is fixed for the task's lifetime: input buffers, the real-time
        /// flag, the primary channel ids and the search type. A primary channel with no subject Id
        /// makes construction throw, so no task object exists for it.
        /// </summary>
        public SearchTask(Models.DomainModel.Search search, IReviewConfig reviewConfig, IGarrezoReview garrezoReview, ISearchResultsRepository resultsRepository, IDictionary<Guid, Models.DomainModel.Search> baseSearchesDict, IDictionary<Guid, ISearchResultsRepository> baseSearchResultsRepositoriesDict, Action<long, Guid> action)
        {
            _search = search;
            _garrezoReview = garrezoReview;
            _resultsRepository = resultsRepository;
            _baseSearchesDict = baseSearchesDict;
            _baseSearchResultsRepositoriesDict = baseSearchResultsRepositoriesDict;
            _action = action;

            // These SearchInput objects are the shared buffers. ProcessCycle and ProcessLogLine
            // overwrite their dictionaries' values, and
            // SearchHelper.CheckIfSearchConditionIsSatisfied reads them back from the same
            // objects.
            _searchInputs = SearchHelper.GetSearchInputs(_search, reviewConfig);

            _hasRealTimeClause = _search.SearchDefinition.HasRealTimeClause();

            _primaryChanId = _search.PrimaryChannel.Id;
            _primChanAlgoId = _search.PrimaryChannel.AlgorithmId;
            _searchType = _search.GetSearchType();

            // The out argument writes the readonly field directly, which C# allows only inside a
            // constructor. The check must therefore stay here.
            if (!reviewConfig.GetChannelsSubjectId(_primaryChanId, out _primaryChanSubjectId))
            {
                throw new Exception("Channel's group Id not found.");
            }
        }

        /// <summary>
        /// Wakes a thread blocked in Monitor.Wait(_lock) in RunSearch. Taking the lock first is
        /// required, because Monitor.Pulse throws SynchronizationLockException when the caller does
        /// not own the monitor.
        /// </summary>
        private void Pulse()
        {
            lock (_lock)
            {
                System.Threading.Monitor.Pulse(_lock);
            }
        }
        /// <summary>
        /// Attached to every base search's SearchStatusChanged during RunSearch. It only wakes the
        /// waiter, and the waiter re-reads all statuses itself.
        /// </summary>
        private void OnBaseSearchStatusChanged(object sender, EventArgs eventArgs)
        {
            Pulse();
        }

        /// <summary>
        /// Builds the per-run state that ProcessCycle and ProcessLogLine depend on: window offsets,
        /// log-line and cycle counts, and the first window of base-search log times. It also resets
        /// every series run marker to -1. It must run before any scan, and ProcessSearch creates a
        /// fresh state each time.
        /// </summary>
        private void SetupSearchState(SearchState searchState)
        {
            // Each value is the extreme over all inputs, or null when there are no inputs, since
            // the helpers then still hold their int.MaxValue or int.MinValue start.
            searchState.MinLogLineRangeOffset = GetSearchInputWithMinLogLineRangeOffset();
            searchState.MaxLogLineRangeOffset = GetSearchInputWithMaxLogLineRangeOffset();

            // Clamp full range to 0
            if (searchState.MinLogLineRangeOffset > 0) searchState.MinLogLineRangeOffset = 0;
            // The clamps make the window always include the current line. For input offsets
            // -3..-1, the min stays -3 and the max becomes 0. A null offset is left null, because
            // a comparison with null is false.
            if (searchState.MaxLogLineRangeOffset < 0) searchState.MaxLogLineRangeOffset = 0;

            // The review's average-results count for the primary subject is used as the number of
            // log lines: the full log-line scan covers 0..NumLogLines-1, and ProcessLogLine
            // bounds-checks against it.
            searchState.NumLogLines = _garrezoReview.GetAvgResultsCount(_primaryChanSubjectId);

            // The chosen inputs matter for their ChannelId: ProcessCycle reads the window's first
            // and last cycle times on those channels. When offsets tie, the first input met wins,
            // because the comparisons are strict.
            SearchInput minCycleOffsetSearchInput = GetSearchInputWithMinCycleRangeOffset(out var minCycleRangeOffset);
            SearchInput maxCycleOffsetSearchInput = GetSearchInputWithMaxCycleRangeOffset(out var maxCycleRangeOffset);

            searchState.SearchInputWithMinCycleRangeOffset = minCycleOffsetSearchInput;
            searchState.SearchInputWithMaxCycleRangeOffset = maxCycleOffsetSearchInput;
            searchState.MinCycleRangeOffset = minCycleRangeOffset;
            searchState.MaxCycleRangeOffset = maxCycleRangeOffset;

            // Clamp full range to 0
            if (searchState.MinCycleRangeOffset > 0) searchState.MinCycleRangeOffset = 0;
            // After clamping, the stored inputs still name the channels whose offsets were
            // extreme, while the offset paired with them may now be 0. For example, if every
            // MaxCycleRangeOffset is -2, the max end becomes offset 0 on the channel of the first
            // input that had -2.
            if (searchState.MaxCycleRangeOffset < 0) searchState.MaxCycleRangeOffset = 0;

            // Cycle counts per channel, used by ProcessCycle to reject offsets past the end. Later
            // inputs on the same channel overwrite the entry with the same count.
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

            // Seeds each base search's window with its first accepted log times, at most
            // MaxResultsToRetreive of them. For example, 250 accepted gives indices 0..249 and a
            // count of 250, while 5000 accepted gives 0..999 and a count of 1000. ProcessCycle
            // pages forward from here.
            searchState.SearchTypeBaseSearchDefRetreivedResultsCountDict = new Dictionary<Guid, long>();
            searchState.SearchTypeBaseSearchDefResultsLogTimesDict = new Dictionary<Guid, IList<long>>();
            foreach (KeyValuePair<Guid, IDictionary<int, bool>> kvp in _searchInputs[_primChanAlgoId][0].SearchDataDict)
            {
                long count = _baseSearchResultsRepositoriesDict[kvp.Key].AcceptedResultsCount;
                // A count of exactly 1000 takes the lower branch, which fetches the same 1000
                // entries. Both branches leave the retrieved count equal to the number of times
                // fetched.
                if (count < MaxResultsToRetreive)
                {
                    searchState.SearchTypeBaseSearchDefResultsLogTimesDict[kvp.Key] = _baseSearchResultsRepositoriesDict[kvp.Key].GetMatchLogTimes(0, (int)count, MatchResultType.Accepted);

                    searchState.SearchTypeBaseSearchDefRetreivedResultsCountDict[kvp.Key] = count;
                    continue;
                }

                searchState.SearchTypeBaseSearchDefResultsLogTimesDict[kvp.Key] = _baseSearchResultsRepositoriesDict[kvp.Key].GetMatchLogTimes(0, MaxResultsToRetreive, MatchResultType.Accepted);

                searchState.SearchTypeBaseSearchDefRetreivedResultsCountDict[kvp.Key] = MaxResultsToRetreive;
            }

            // SeriesRepCountDict holds, per series, interval, operator and clause value, the
            // highest cycle already covered by a successful run. It starts at -1 so that cycle 0
            // passes the stepCycle > marker test in ProcessCycle.
            searchState.SeriesRepCountDict = new Dictionary<Guid, IDictionary<int, IDictionary<EOperator, IDictionary<int, long>>>>();
            searchState.SeriesTypeBaseSearchDefRetreivedResultsCountDict = new Dictionary<Guid, long>();
            searchState.SeriesTypeBaseSearchDefResultsLogTimesDict = new Dictionary<Guid, IList<long>>();
            foreach (Guid guid in _searchInputs[_primChanAlgoId][0].SeriesDataDict.Keys)
            {
                searchState.SeriesRepCountDict[guid] = new Dictionary<int, IDictionary<EOperator, IDictionary<int, long>>>();
                long count = _baseSearchResultsRepositoriesDict[guid].AcceptedResultsCount;
                if (count < MaxResultsToRetreive)
                {
                    searchState.SeriesTypeBaseSearchDefResultsLogTimesDict[guid] = _baseSearchResultsRepositoriesDict[guid].GetMatchLogTimes(0, (int)count, MatchResultType.Accepted);

                    searchState.SeriesTypeBaseSearchDefRetreivedResultsCountDict[guid] = count;
                }
                else
                {
                    searchState.SeriesTypeBaseSearchDefResultsLogTimesDict[guid] = _baseSearchResultsRepositoriesDict[guid].GetMatchLogTimes(0, MaxResultsToRetreive, MatchResultType.Accepted);
                    searchState.SeriesTypeBaseSearchDefRetreivedResultsCountDict[guid] = MaxResultsToRetreive;
                }

                foreach (int cycleInterval in _searchInputs[_primChanAlgoId][0].SeriesDataDict[guid].Keys)
                {
                    searchState.SeriesRepCountDict[guid][cycleInterval] = new Dictionary<EOperator, IDictionary<int, long>>();
                    foreach (EOperator eoperator in _searchInputs[_primChanAlgoId][0].SeriesDataDict[guid][cycleInterval].Keys)
                    {
                        searchState.SeriesRepCountDict[guid][cycleInterval][eoperator] = new Dictionary<int, long>();
                        foreach (int clauseValue in _searchInputs[_primChanAlgoId][0].SeriesDataDict[guid][cycleInterval][eoperator].Keys)
                        {
                            // -1 means no run has covered any cycle yet. The marker only grows
                            // while a scan moves forward within this SearchState.
                            searchState.SeriesRepCountDict[guid][cycleInterval][eoperator][clauseValue] = -1L;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Evaluates one primary-channel cycle and inserts a result when the condition holds. It
        /// returns true when the cycle is finished, whether it matched or was skipped because some
        /// offset falls outside the data, a channel has no matching cycle, or the window crosses an
        /// analysis segment. It returns false only when beat data could not be read; callers then
        /// sleep and call again with the same cycle.
        /// </summary>
        private bool ProcessCycle(long cycle, SearchState searchState)
        {
            // Maps each input's channel to its cycle matching the primary cycle. Both the
            // window-time lookups and the data reads below index it by channel.
            var cycleNumbersDict = new Dictionary<long, long>();

            foreach (var kvp in _searchInputs)
            {
                foreach (KeyValuePair<int, SearchInput> inputEntry in kvp.Value)
                {
                    long channelId = inputEntry.Value.ChannelId;
                    // The primary channel uses the cycle as is. Other channels go through
                    // GetMatchingCycle, and a negative result means no counterpart, so the whole
                    // cycle is skipped.
                    long matchingCycle = ((channelId == _search.PrimaryChannel.Id) ? cycle : _garrezoReview.GetMatchingCycle(_primaryChanId, cycle, channelId));
                    cycleNumbersDict[channelId] = matchingCycle;
                    if (matchingCycle < 0L) return true;

                    foreach (KeyValuePair<int, float[]> beatEntry in inputEntry.Value.BeatDataDict)
                    {
                        // Every beat offset must land inside that channel's cycles. With 100
                        // cycles, matched cycle 99 and offset +1 give 100 >= 100, so the cycle is
                        // skipped. Matched cycle 2 with offset -3 gives -1 < 0, also skipped. The
                        // search-data and template loops below apply the same test.
                        if (matchingCycle + (long)beatEntry.Key < 0L || matchingCycle + (long)beatEntry.Key >= searchState.ChanCyclesCountDict[channelId]) return true;
                    }

                    foreach (KeyValuePair<Guid, IDictionary<int, bool>> searchEntry in inputEntry.Value.SearchDataDict)
                    {
                        foreach (KeyValuePair<int, bool> offsetEntry in searchEntry.Value)
                        {
                            if (matchingCycle + (long)offsetEntry.Key < 0L || matchingCycle + (long)offsetEntry.Key >= searchState.ChanCyclesCountDict[channelId]) return true;
                        }
                    }

                    foreach (KeyValuePair<Guid, IDictionary<int, bool>> templateEntry in inputEntry.Value.TemplateDataDict)
                    {
                        foreach (KeyValuePair<int, bool> offsetEntry in templateEntry.Value)
                        {
                            if (matchingCycle + offsetEntry.Key < 0L || matchingCycle + offsetEntry.Key >= searchState.ChanCyclesCountDict[channelId]) return true;
                        }
                    }
                }
            }
            // The window's first cycle is the matched cycle on the min input's channel plus
            // MinCycleRangeOffset. Primary cycle 50 with min offset -2 reads cycle 48 there. The
            // .Value read assumes at least one input exists; with none the offset is null and this
            // throws.
            _garrezoReview.GetCycleTimes(searchState.SearchInputWithMinCycleRangeOffset.ChannelId, cycleNumbersDict[searchState.SearchInputWithMinCycleRangeOffset.ChannelId] + (long)searchState.MinCycleRangeOffset.Value, out long logTime, out long startTime, out long endTime);

            long minCycleLogTime = logTime;
            long matchStartTime = startTime;
            // -1 marks the match log time as not yet known. The next two checks reuse an already
            // fetched log time when the window's min or max end is the primary cycle itself.
            long matchLogTime = -1L;

            // When the min end is the primary channel at offset 0, the first lookup already
            // returned the primary cycle's log time, so no extra call is needed.
            if (_primaryChanId == searchState.SearchInputWithMinCycleRangeOffset.ChannelId && searchState.MinCycleRangeOffset.Value == 0) matchLogTime = logTime;
            // The second lookup is skipped when the min and max ends are the same cycle on the
            // same channel. In that case logTime and endTime from the first call already
            // describe the end of the window.
            if (searchState.SearchInputWithMaxCycleRangeOffset.ChannelId != searchState.SearchInputWithMinCycleRangeOffset.ChannelId || searchState.MinCycleRangeOffset.Value != searchState.MaxCycleRangeOffset.Value) _garrezoReview.GetCycleTimes(searchState.SearchInputWithMaxCycleRangeOffset.ChannelId, cycleNumbersDict[searchState.SearchInputWithMaxCycleRangeOffset.ChannelId] + (long)searchState.MaxCycleRangeOffset.Value, out logTime, out startTime, out endTime);

            // maxCycleLogTime is the log time of the cycle at the largest offset. That time, not
            // its end, is what is checked against the segment below.
            long maxCycleLogTime = logTime;
            long maxCycleEndTime = endTime;
            // Only the max end can still supply the time without a call. Otherwise
            // GetLogMarkTimeFromCycle is asked for the primary cycle's mark time.
            if (matchLogTime == -1L)
            {
                matchLogTime = ((_primaryChanId == searchState.SearchInputWithMaxCycleRangeOffset.ChannelId && searchState.MaxCycleRangeOffset.Value == 0) ? logTime : _garrezoReview.GetLogMarkTimeFromCycle(_primaryChanId, cycle));
            }

            // The segment is chosen by the match's log time, and the log times of the window's
            // first and last cycles must fit inside it. Matches spanning two analysis segments are never recorded.
            _garrezoReview.GetAnalysisSegmentThatHasTime(_primaryChanId, matchLogTime, out SegmentTime analysisSegmentThatHasTime);
            // The check uses log times, not start or end times. A segment spanning times
            // 1000..5000 rejects a window whose first cycle is logged at 990, even if the primary
            // cycle sits well inside the segment.
            if (minCycleLogTime < analysisSegmentThatHasTime.StartTime || maxCycleLogTime > analysisSegmentThatHasTime.EndTime)
            {
                return true;
            }

            // The largest stepCycle - 1 reached by any series run in this cycle, or -1 when none
            // ran. It decides below whether the match end is pushed past the normal window.
            long maxCycleUpdated = -1L;
            foreach (var kvp in _searchInputs)
            {
                foreach (KeyValuePair<int, SearchInput> inputEntry in kvp.Value)
                {
                    long channelId = inputEntry.Value.ChannelId;
                    long channelCycle = cycleNumbersDict[channelId];
                    foreach (KeyValuePair<int, float[]> beatEntry in inputEntry.Value.BeatDataDict)
                    {
                        // GetBeatData fills the float[] held in BeatDataDict in place. On failure
                        // the whole cycle is abandoned, and the retry refills every buffer from
                        // the start.
                        if (!_garrezoReview.GetBeatData(channelId, channelCycle + (long)beatEntry.Key, beatEntry.Value))
                        {
                            return false;
                        }
                    }

                    // Copying the keys lets the loop write values back into the same dictionary
                    // without enumerating it at the same time.
                    IList<Guid> searchIds = inputEntry.Value.SearchDataDict.Keys.ToList<Guid>();
                    foreach (Guid searchId in searchIds)
                    {
                        IList<int> offsets = inputEntry.Value.SearchDataDict[searchId].Keys.ToList<int>();
                        foreach (int offset in offsets)
                        {
                            // Base-search results are compared by log mark time. The mark time is
                            // always taken on the primary channel at cycle + offset, whatever
                            // channel this input belongs to.
                            long logMarkTime = _garrezoReview.GetLogMarkTimeFromCycle(_primaryChanId, cycle + (long)offset);
                            // Local copy of how far into the base search's accepted results the
                            // window reaches, and the repository's current accepted total.
                            int retreivedCount = (int)searchState.SearchTypeBaseSearchDefRetreivedResultsCountDict[searchId];
                            long acceptedResultsCount = _baseSearchResultsRepositoriesDict[searchId].AcceptedResultsCount;
                            // Pages forward while results remain and the mark time lies past the
                            // window's last time. Each page restarts 10 entries back. For example,
                            // with 1000 retrieved and 1500 accepted, 1500 < 1990, so it fetches
                            // 510 times from index 990 and sets the count to 1500. With 3000
                            // accepted it fetches 1000 from 990 and sets 1990. The window only
                            // moves forward, so lookups rely on mark times arriving in
                            // non-decreasing order.
                            while ((long)retreivedCount < acceptedResultsCount && logMarkTime > searchState.SearchTypeBaseSearchDefResultsLogTimesDict[searchId][searchState.SearchTypeBaseSearchDefResultsLogTimesDict[searchId].Count - 1])
                            {
                                if (acceptedResultsCount < (long)(retreivedCount - 10 + MaxResultsToRetreive))
                                {
                                    searchState.SearchTypeBaseSearchDefResultsLogTimesDict[searchId] = _baseSearchResultsRepositoriesDict[searchId].GetMatchLogTimes(retreivedCount - 10, (int)acceptedResultsCount - retreivedCount + 10, MatchResultType.Accepted);

                                    searchState.SearchTypeBaseSearchDefRetreivedResultsCountDict[searchId] = acceptedResultsCount;
                                }
                                else
                                {
                                    searchState.SearchTypeBaseSearchDefResultsLogTimesDict[searchId] = _baseSearchResultsRepositoriesDict[searchId].GetMatchLogTimes(retreivedCount - 10, MaxResultsToRetreive, MatchResultType.Accepted);
                                    searchState.SearchTypeBaseSearchDefRetreivedResultsCountDict[searchId] = retreivedCount - 10 + MaxResultsToRetreive;
                                }

                                retreivedCount = (int)searchState.SearchTypeBaseSearchDefRetreivedResultsCountDict[searchId];
                                acceptedResultsCount = _baseSearchResultsRepositoriesDict[searchId].AcceptedResultsCount;
                            }

                            // Membership is an exact match of log mark times within the cached
                            // window. The stored bool is what the condition check reads for this
                            // base search and offset.
                            inputEntry.Value.SearchDataDict[searchId][offset] = searchState.SearchTypeBaseSearchDefResultsLogTimesDict[searchId].Contains(logMarkTime);
                        }
                    }

                    // Series data counts how many times a base search matched in a row, at a fixed
                    // cycle spacing, starting at this cycle. The count is stored per interval,
                    // operator and clause value.
                    IList<Guid> seriesIds = inputEntry.Value.SeriesDataDict.Keys.ToList<Guid>();
                    foreach (Guid seriesId in seriesIds)
                    {
                        IList<int> cycleIntervals = inputEntry.Value.SeriesDataDict[seriesId].Keys.ToList<int>();
                        foreach (int cycleInterval in cycleIntervals)
                        {
                            IList<EOperator> operators = inputEntry.Value.SeriesDataDict[seriesId][cycleInterval].Keys.ToList<EOperator>();
                            foreach (EOperator seriesOperator in operators)
                            {
                                IList<int> clauseValues = inputEntry.Value.SeriesDataDict[seriesId][cycleInterval][seriesOperator].Keys.ToList<int>();
                                foreach (int clauseValue in clauseValues)
                                {
                                    // repCount counts how many consecutive repetitions of the base
                                    // search start at this cycle, stepping cycleInterval cycles at a time.
                                    // It stays 0 when this cycle was already covered by an earlier
                                    // run.
                                    int repCount = 0;

                                    // With repCount 0 this is the cycle itself. It is recomputed
                                    // after each successful step.
                                    long stepCycle = cycle + (long)cycleInterval * (long)repCount;

                                    // The run may not leave the analysis segment that holds this
                                    // cycle's mark time. The loop stops once a step's mark time
                                    // passes the segment's end.
                                    _garrezoReview.GetAnalysisSegmentThatHasTime(_primaryChanId, _garrezoReview.GetLogMarkTimeFromCycle(_primaryChanId, cycle), out SegmentTime cycleSegment);

                                    // A cycle inside an earlier run gets repCount 0. Take interval
                                    // 2 with matches at 10, 12 and 14 and a miss at 16: the marker
                                    // goes 11, 13, 15 and repCount is 3. Cycles 11 to 15 are then
                                    // not above 15 and stay 0, and cycle 16 starts a new run,
                                    // which misses at once and also gives 0.
                                    if (stepCycle > searchState.SeriesRepCountDict[seriesId][cycleInterval][seriesOperator][clauseValue])
                                    {
                                        // The run is bounded by this input's channel cycle count,
                                        // although stepCycle counts primary-channel cycles.
                                        while (stepCycle < searchState.ChanCyclesCountDict[channelId])
                                        {
                                            long logMarkTimeFromCycle = _garrezoReview.GetLogMarkTimeFromCycle(_primaryChanId, stepCycle);
                                            // A step past the starting cycle's segment ends the
                                            // run without counting that step.
                                            if (logMarkTimeFromCycle > cycleSegment.EndTime)
                                            {
                                                break;
                                            }

                                            int actRetreivedCount = (int)searchState.SeriesTypeBaseSearchDefRetreivedResultsCountDict[seriesId];
                                            long acceptedResultsCount = _baseSearchResultsRepositoriesDict[seriesId].AcceptedResultsCount;
                                            // This uses the same paging as the search-data window
                                            // above: 10 entries overlap, at most 1000 are held. It
                                            // pages forward until the window reaches the step's
                                            // log time or holds every accepted result.
                                            while ((long)actRetreivedCount < acceptedResultsCount && logMarkTimeFromCycle > searchState.SeriesTypeBaseSearchDefResultsLogTimesDict[seriesId][searchState.SeriesTypeBaseSearchDefResultsLogTimesDict[seriesId].Count - 1])
                                            {
                                                if (acceptedResultsCount < (long)(actRetreivedCount - 10 + MaxResultsToRetreive))
                                                {
                                                    searchState.SeriesTypeBaseSearchDefResultsLogTimesDict[seriesId] = _baseSearchResultsRepositoriesDict[seriesId].GetMatchLogTimes(actRetreivedCount - 10, (int)acceptedResultsCount - actRetreivedCount + 10, MatchResultType.Accepted);

                                                    searchState.SeriesTypeBaseSearchDefRetreivedResultsCountDict[seriesId] = acceptedResultsCount;
                                                }
                                                else
                                                {
                                                    searchState.SeriesTypeBaseSearchDefResultsLogTimesDict[seriesId] = _baseSearchResultsRepositoriesDict[seriesId].GetMatchLogTimes(actRetreivedCount - 10, MaxResultsToRetreive, MatchResultType.Accepted);
                                                    searchState.SeriesTypeBaseSearchDefRetreivedResultsCountDict[seriesId] = actRetreivedCount - 10 + MaxResultsToRetreive;
                                                }

                                                actRetreivedCount = (int)searchState.SeriesTypeBaseSearchDefRetreivedResultsCountDict[seriesId];
                                                acceptedResultsCount = _baseSearchResultsRepositoriesDict[seriesId].AcceptedResultsCount;
                                            }

                                            // The step counts only if its exact mark time is one
                                            // of the base search's accepted log times in the
                                            // current window.
                                            bool contained = searchState.SeriesTypeBaseSearchDefResultsLogTimesDict[seriesId].Contains(logMarkTimeFromCycle);

                                            // This is updated before the containment test, so a
                                            // failing step also counts. A miss at cycle 16 raises
                                            // maxCycleUpdated to 15 even though the run marker
                                            // stays lower if 16 was the first step.
                                            if (stepCycle - 1L > maxCycleUpdated)
                                            {
                                                maxCycleUpdated = stepCycle - 1L;
                                            }

                                            // The first miss ends the run, and repCount keeps the
                                            // number of consecutive hits.
                                            if (!contained)
                                            {
                                                break;
                                            }

                                            repCount++;
                                            stepCycle = cycle + (long)cycleInterval * (long)repCount;
                                            // The marker is set to the cycle just before the next
                                            // step, so later cycles up to it skip the run.
                                            searchState.SeriesRepCountDict[seriesId][cycleInterval][seriesOperator][clauseValue] = stepCycle - 1L;
                                        }
                                    }

                                    // The count written here is what the condition check compares
                                    // against the clause value with the operator.
                                    inputEntry.Value.SeriesDataDict[seriesId][cycleInterval][seriesOperator][clauseValue] = repCount;
                                }
                            }
                        }
                    }

                    IList<Guid> templateIds = inputEntry.Value.TemplateDataDict.Keys.ToList<Guid>();
                    foreach (Guid templateId in templateIds)
                    {
                        IList<int> offsets = inputEntry.Value.TemplateDataDict[templateId].Keys.ToList<int>();
                        foreach (int offset in offsets)
                        {
                            // IsCycleTagged decides whether the channel's cycle at this offset
                            // carries the template's tag. The result overwrites the bool for that
                            // template and offset.
                            inputEntry.Value.TemplateDataDict[templateId][offset] = _garrezoReview.IsCycleTagged(channelId, (int)channelCycle + offset, templateId);
                        }
                    }
                }
            }

            // The real time is only needed when the search has a real-time clause. It is expressed
            // as seconds since midnight of the match's log time.
            float? realTime = null;
            if (_hasRealTimeClause)
            {
                var realDateTime = _garrezoReview.GetRealTimeFromElapsedTime(matchLogTime);

                // For a real time of 13:05:10.250 this gives 13*3600 + 5*60 + 10 + 0.25 =
                // 47110.25.
                realTime =  realDateTime.Hour * 60 * 60 + realDateTime.Minute * 60 + realDateTime.Second + realDateTime.Millisecond / 1000.0f;
            }

            // The condition is evaluated against all buffers filled above, and the values it
            // reports are stored with the result.
            if (SearchHelper.CheckIfSearchConditionIsSatisfied(_search, _searchInputs, realTime, out IList<float> resultDataValues))
            {
                // This is null only when there were no inputs. The extension test below then takes
                // no action.
                long? windowEndCycle = (searchState.MaxCycleRangeOffset != null) ? new long?(cycle + (long)searchState.MaxCycleRangeOffset.GetValueOrDefault()) : null;
                // When a series run reaches past the normal window end (cycle +
                // MaxCycleRangeOffset), the match end moves to the end of the last run
                // cycle. It never shrinks. Only the second GetCycleTimes call's outputs are used.
                if (maxCycleUpdated > windowEndCycle.GetValueOrDefault() && windowEndCycle != null)
                {
                    _garrezoReview.GetCycleTimes(_primaryChanId, cycle, out logTime, out startTime, out endTime);
                    _garrezoReview.GetCycleTimes(_primaryChanId, maxCycleUpdated, out logTime, out startTime, out endTime);
                    if (endTime > maxCycleEndTime)
                    {
                        maxCycleEndTime = endTime;
                    }
                }

                // The match start and end are clamped to the analysis segment. Because the
                // window's log times were checked against it, only the cycles' outer start and end
                // times can reach past its edges.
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
                // The results repository receives one accepted System-mode result per matching
                // cycle. Deleting older results in the range is left to the scan methods before
                // they call this.
                _resultsRepository.InsertResult(result);
            }

            // The cycle is finished whether or not a result was inserted.
            return true;
        }

        /// <summary>
        /// Evaluates one log line of the primary subject and follows the same true or false
        /// contract as ProcessCycle. Only for LogBased searches does it check the condition and
        /// insert a result itself; other types pass the line's cycles to ProcessCycle.
        /// </summary>
        private bool ProcessLogLine(long logLine, SearchState searchState)
        {
            foreach (var kvp in _searchInputs)
            {
                foreach (KeyValuePair<int, SearchInput> inputEntry in kvp.Value)
                {
                    foreach (KeyValuePair<int, float[]> avgEntry in inputEntry.Value.AvgDataDict)
                    {
                        if ((long)avgEntry.Key + logLine < 0L)
                        {
                            return true;
                        }

                        if ((long)avgEntry.Key + logLine >= (long)searchState.NumLogLines)
                        {
                            return true;
                        }
                    }

                    foreach (KeyValuePair<int, float[]> stdDevEntry in inputEntry.Value.StdDevDataDict)
                    {
                        if ((long)stdDevEntry.Key + logLine < 0L)
                        {
                            return true;
                        }

                        if ((long)stdDevEntry.Key + logLine >= (long)searchState.NumLogLines)
                        {
                            return true;
                        }
                    }
                }
            }

            // The offset is null only when there are no inputs, and the window cannot be placed
            // without it.
            if (searchState.MinLogLineRangeOffset == null)
            {
                throw new Exception("MinLogLineRangeOffset is null");
            }

            // The window starts at the begin time of the line at the min offset. That begin time
            // is saved as startTime before the next call can overwrite beginTime.
            _garrezoReview.GetLogLineTimes(_primaryChanSubjectId, logLine + (long)searchState.MinLogLineRangeOffset.Value, out var logTime, out var beginTime, out var endTime);
            long startTime = beginTime;

            // The second lookup is made only when the min and max offsets differ. Otherwise
            // endTime from the first call already closes the window.
            if (searchState.MaxLogLineRangeOffset.GetValueOrDefault() != searchState.MinLogLineRangeOffset.GetValueOrDefault() || searchState.MaxLogLineRangeOffset == null != (searchState.MinLogLineRangeOffset == null))
            {
                if (searchState.MaxLogLineRangeOffset == null)
                {
                    throw new Exception("MaxLogLineRangeOffset is null");
                }

                _garrezoReview.GetLogLineTimes(_primaryChanSubjectId, logLine + (long)searchState.MaxLogLineRangeOffset.Value, out logTime, out beginTime, out endTime);
            }

            long windowEndTime = endTime;

            // A window that crosses an analysis segment boundary on the primary channel is skipped
            // as finished, not retried.
            if (!_garrezoReview.AreBothTimesInSameSegment(_primaryChanId, startTime, windowEndTime))
            {
                return true;
            }

            foreach (var kvp in _searchInputs)
            {
                foreach (KeyValuePair<int, SearchInput> inputEntry in kvp.Value)
                {
                    long channelId = inputEntry.Value.ChannelId;
                    foreach (KeyValuePair<int, float[]> avgEntry in inputEntry.Value.AvgDataDict)
                    {
                        // Each array in AvgDataDict and StdDevDataDict is filled in place. A
                        // failed read makes the caller sleep and reprocess the whole line.
                        if (!_garrezoReview.GetAvgData(channelId, logLine + (long)avgEntry.Key, avgEntry.Value))
                        {
                            return false;
                        }
                    }

                    foreach (KeyValuePair<int, float[]> stdDevEntry in inputEntry.Value.StdDevDataDict)
                    {
                        if (!_garrezoReview.GetStdDevData(channelId, logLine + (long)stdDevEntry.Key, stdDevEntry.Value))
                        {
                            return false;
                        }
                    }
                }
            }

            // For searches that are not log-based, the line only selects cycles. The cycles from
            // the one after the line's start time (less 1) to the one before its end time
            // are each run through ProcessCycle, which stores its own matches. The log-line
            // condition check below is not reached.
            if (_searchType != SearchType.LogBased)
            {
                // The line window is recorded in the shared state before the cycle loop runs.
                searchState.MatchStartTime = startTime;
                searchState.MatchEndTime = windowEndTime;

                _garrezoReview.GetLogLineTimes(_primaryChanSubjectId, logLine, out var _, out var lineStartTime, out var lineEndTime);
                // Subtracting 1 from the start time lets a cycle that lies exactly at the line's
                // start time be found as the next cycle.
                bool nextCycle = _garrezoReview.GetNextCycle(_primaryChanId, lineStartTime - 1L, out var minCycle);
                bool previousCycle = _garrezoReview.GetPreviousCycle(_primaryChanId, lineEndTime, out var maxCycle);

                // If either end has no cycle, the line is finished with no cycle processed.
                if (!nextCycle || !previousCycle)
                {
                    return true;
                }

                long cycleNum = minCycle;
                // The loop uses the same retry rule as the scan methods: ProcessCycle returning
                // false sleeps 1 ms and repeats the same cycle, and only a stop ends the loop
                // early.
                while (cycleNum <= maxCycle)
                {
                    if (_stop)
                    {
                        break;
                    }

                    if (!ProcessCycle(cycleNum, searchState))
                    {
                        System.Threading.Thread.Sleep(1);
                        continue;
                    }

                    cycleNum += 1L;
                }

                return true;
            }

            // With a non-zero max offset, logTime was overwritten by the max-line lookup, so it is
            // read again for the line itself. The match is stamped with this line's own time.
            if (searchState.MaxLogLineRangeOffset != 0)
            {
                _garrezoReview.GetLogLineTimes(_primaryChanSubjectId, logLine, out logTime, out beginTime, out endTime);
            }

            // This single time stamps the result and feeds the real-time clause.
            long realElapsedTimeInKeyChransTimeBase = logTime;

            float? realTime = null;
            if (_hasRealTimeClause)
            {
                DateTime realDateTime = _garrezoReview.GetRealTimeFromElapsedTime(realElapsedTimeInKeyChransTimeBase);
                realTime = realDateTime.Hour * 60 * 60 + realDateTime.Minute * 60 + realDateTime.Second + realDateTime.Millisecond / 1000.0f;
            }
            // The condition uses the average and standard-deviation buffers just filled. The
            // resulting window runs from the first line's begin time to the last line's end time.
            if (SearchHelper.CheckIfSearchConditionIsSatisfied(_search, _searchInputs, realTime, out IList<float> resultDataValues))
            {
                MatchResult result = new MatchResult(new MatchResultSegment(realElapsedTimeInKeyChransTimeBase, startTime, windowEndTime, MatchResultMode.System, MatchResultType.Accepted), resultDataValues);
                _resultsRepository.InsertResult(result);
            }

            return true;
        }
        /// <summary>
        /// Processes a cycle-based search over the primary channel. Either every cycle is processed
        /// after all system results are deleted, or each selected cycle, log time and time range
        /// becomes a primary-cycle window. Each window is padded by 2 cycles and the cycle offsets,
        /// its old results are deleted, and it is reprocessed. Selected windows may overlap and are
        /// then processed more than once.
        /// </summary>
        private void ProcessCycleBasedSearch(SearchState searchState)
        {
            // A KeyNotFoundException here means no input uses the primary channel, since the
            // counts are only gathered for input channels.
            long cyclesCount = searchState.ChanCyclesCountDict[_primaryChanId];
            if (_search.SearchRange.IsFullRange)
            {
                long cycleNum = 0L;
                // Deletion comes before the scan, so a stop midway leaves results only for the
                // cycles processed so far.
                _resultsRepository.DeleteAllSystemResults();
                while (cycleNum < cyclesCount)
                {
                    if (_stop)
                    {
                        return;
                    }

                    // A false return leaves cycleNum unchanged, so the same cycle is retried every
                    // 1 ms until its data can be read or a stop is requested.
                    if (!ProcessCycle(cycleNum, searchState))
                    {
                        System.Threading.Thread.Sleep(1);
                        continue;
                    }

                    cycleNum += 1L;
                }

                return;
            }

            // The three selection kinds are handled one after another, each deleting and
            // reprocessing its own windows.
            foreach (var channelCycleIds in _search.SearchRange.ChannelCycleIds)
            {
                foreach (long selectedCycle in channelCycleIds.Value)
                {
                    long primaryCycle = selectedCycle;
                    // Negative selected cycles, and cycles with no counterpart on the primary
                    // channel, are skipped.
                    if (primaryCycle >= 0L)
                    {
                        if (channelCycleIds.Key != _primaryChanId)
                        {
                            primaryCycle = _garrezoReview.GetMatchingCycle(channelCycleIds.Key, primaryCycle, _primaryChanId);
                        }

                        if (primaryCycle >= 0L)
                        {
                            if (searchState.MinCycleRangeOffset == null)
                            {
                                throw new Exception("MinCycleRangeOffset is null");
                            }

                            // The window is padded by 2 cycles beyond the offsets and clamped to
                            // the cycles that exist. Primary 40 with offsets -3 and +1 gives
                            // 35..43. Primary 1 gives -4, which is clamped to 0.
                            long firstCycle = primaryCycle - 2L + (long)searchState.MinCycleRangeOffset.Value;
                            if (firstCycle < 0L)
                            {
                                firstCycle = 0L;
                            }

                            if (searchState.MaxCycleRangeOffset == null)
                            {
                                throw new Exception("MaxCycleRangeOffset is null");
                            }

                            long lastCycle = primaryCycle + 2L + (long)searchState.MaxCycleRangeOffset.Value;
                            if (lastCycle >= cyclesCount)
                            {
                                lastCycle = cyclesCount - 1L;
                            }

                            long cycleNum = firstCycle;
                            // Only the first output, the log time, is kept from each call. The
                            // discarded outputs are the start and end times.
                            _garrezoReview.GetCycleTimes(_primaryChanId, firstCycle, out var start, out var _, out var _);
                            _garrezoReview.GetCycleTimes(_primaryChanId, lastCycle, out var end, out var _, out var _);
                            // Results are deleted from the first cycle's log time to the last
                            // cycle's log time before reprocessing.
                            _resultsRepository.DeleteResultsInRange(start, end);
                            while (cycleNum <= lastCycle)
                            {
                                if (_stop)
                                {
                                    return;
                                }

                                if (!ProcessCycle(cycleNum, searchState))
                                {
                                    System.Threading.Thread.Sleep(1);
                                    continue;
                                }

                                cycleNum += 1L;
                            }
                        }
                    }
                }
            }

            // Each log time is first turned into a cycle on its own channel, then handled like a
            // selected cycle.
            foreach (var channelLogTimes in _search.SearchRange.ChanelLogTimesDict)
            {
                foreach (long logTime in channelLogTimes.Value)
                {
                    // A negative result means the log time matches no cycle on that channel, and
                    // the entry is skipped.
                    long primaryCycle = _garrezoReview.GetCycleFromLogMarkTime(channelLogTimes.Key, logTime);
                    if (primaryCycle >= 0L)
                    {
                        if (channelLogTimes.Key != _primaryChanId)
                        {
                            primaryCycle = _garrezoReview.GetMatchingCycle(channelLogTimes.Key, primaryCycle, _primaryChanId);
                        }

                        if (primaryCycle >= 0L)
                        {
                            if (searchState.MinCycleRangeOffset == null)
                            {
                                throw new Exception("MinCycleRangeOffset is null");
                            }

                            long firstCycle = primaryCycle - 2L + (long)searchState.MinCycleRangeOffset.Value;
                            if (firstCycle < 0L)
                            {
                                firstCycle = 0L;
                            }

                            if (searchState.MaxCycleRangeOffset == null)
                            {
                                throw new Exception("MaxCycleRangeOffset is null");
                            }

                            long lastCycle = primaryCycle + 2L + (long)searchState.MaxCycleRangeOffset.Value;
                            if (lastCycle >= cyclesCount)
                            {
                                lastCycle = cyclesCount - 1L;
                            }

                            long cycleNum = firstCycle;
                            _garrezoReview.GetCycleTimes(_primaryChanId, firstCycle, out var start, out var _, out var _);
                            _garrezoReview.GetCycleTimes(_primaryChanId, lastCycle, out var end, out var _, out var _);
                            _resultsRepository.DeleteResultsInRange(start, end);
                            while (cycleNum <= lastCycle)
                            {
                                if (_stop)
                                {
                                    return;
                                }

                                if (!ProcessCycle(cycleNum, searchState))
                                {
                                    System.Threading.Thread.Sleep(1);
                                    continue;
                                }

                                cycleNum += 1L;
                            }
                        }
                    }
                }
            }

            // Each time range is widened to whole cycles. The lower end uses the cycle before the
            // range start, or failing that the one after it, and the upper end uses the cycle
            // after the range end, or failing that the one before it.
            foreach (var channelTimeRanges in _search.SearchRange.ChannelTimeRangesDict)
            {
                foreach (SegmentTime segmentTime in channelTimeRanges.Value)
                {
                    bool previousCycle = _garrezoReview.GetPreviousCycle(channelTimeRanges.Key, segmentTime.StartTime, out var minCycle);
                    if (!previousCycle)
                    {
                        previousCycle = _garrezoReview.GetNextCycle(channelTimeRanges.Key, segmentTime.StartTime, out minCycle);
                    }

                    bool nextCycle = _garrezoReview.GetNextCycle(channelTimeRanges.Key, segmentTime.EndTime, out var maxCycle);
                    if (!nextCycle)
                    {
                        nextCycle = _garrezoReview.GetPreviousCycle(channelTimeRanges.Key, segmentTime.EndTime, out maxCycle);
                    }

                    // A range with no cycle at either end only has its results deleted, and
                    // nothing is reprocessed.
                    if (!previousCycle && !nextCycle)
                    {
                        _resultsRepository.DeleteResultsInRange(segmentTime.StartTime, segmentTime.EndTime);
                    }
                    else
                    {
                        // When only one end found a cycle, both ends use it, so the window shrinks
                        // to that cycle plus padding.
                        if (previousCycle && !nextCycle)
                        {
                            maxCycle = minCycle;
                        }
                        else if (nextCycle && !previousCycle)
                        {
                            minCycle = maxCycle;
                        }

                        // Both ends are mapped to the primary channel. The mapped values are not
                        // checked for a negative result before the padding and the clamp to 0.
                        if (channelTimeRanges.Key != _primaryChanId)
                        {
                            minCycle = _garrezoReview.GetMatchingCycle(channelTimeRanges.Key, minCycle, _primaryChanId);
                            maxCycle = _garrezoReview.GetMatchingCycle(channelTimeRanges.Key, maxCycle, _primaryChanId);
                        }

                        // The padding matches the single-cycle selections: 2 cycles plus the
                        // offsets, clamped to 0..cyclesCount-1.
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

                        long cycleNum = minCycle;
                        _garrezoReview.GetCycleTimes(_primaryChanId, minCycle, out var start, out var _, out var _);
                        // The deletion range covers whichever is wider, the range the user
                        // selected or the processed cycles' log times. A range 1000..2000 with
                        // cycle log times 1100 and 1900 therefore deletes 1000..2000.
                        if (segmentTime.StartTime < start)
                        {
                            start = segmentTime.StartTime;
                        }

                        _garrezoReview.GetCycleTimes(_primaryChanId, maxCycle, out var end, out var _, out var _);
                        if (segmentTime.EndTime > end)
                        {
                            end = segmentTime.EndTime;
                        }

                        _resultsRepository.DeleteResultsInRange(start, end);
                        while (cycleNum <= maxCycle)
                        {
                            if (_stop)
                            {
                                return;
                            }

                            if (!ProcessCycle(cycleNum, searchState))
                            {
                                System.Threading.Thread.Sleep(1);
                                continue;
                            }

                            cycleNum += 1L;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Processes a log-line scan on the primary subject. The full range deletes all system
        /// results and walks every line. Each selected cycle, log time or time range becomes a
        /// window of lines taken from the surrounding log lines, widened by the log-line offsets
        /// and by the cycle offsets, padded by 2 lines, deleted and reprocessed.
        /// </summary>
        private void ProcessLogLineBasedSearch(SearchState searchState)
        {
            // Both counts come from SetupSearchState. A KeyNotFoundException on the cycle count
            // means no input uses the primary channel.
            long numLogLines = searchState.NumLogLines;
            long primaryCyclesCount = searchState.ChanCyclesCountDict[_primaryChanId];
            // The full range follows the cycle scan's order: delete everything first, then retry
            // each line until ProcessLogLine returns true.
            if (_search.SearchRange.IsFullRange)
            {
                long i = 0L;
                _resultsRepository.DeleteAllSystemResults();
                while (i < numLogLines)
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

            foreach (var channelCycleIds in _search.SearchRange.ChannelCycleIds)
            {
                foreach (long selectedCycle in channelCycleIds.Value)
                {
                    long primaryCycle = selectedCycle;
                    if (primaryCycle >= 0L)
                    {
                        if (channelCycleIds.Key != _primaryChanId)
                        {
                            primaryCycle = _garrezoReview.GetMatchingCycle(channelCycleIds.Key, primaryCycle, _primaryChanId);
                        }

                        if (primaryCycle >= 0L)
                        {
                            long logMarkTimeFromCycle = _garrezoReview.GetLogMarkTimeFromCycle(_primaryChanId, primaryCycle);
                            long minLogLine;
                            if (!_garrezoReview.GetPreviousLogLine(_primaryChanSubjectId, logMarkTimeFromCycle, out minLogLine))
                            {
                                minLogLine = 0L;
                            }

                            // The min log-line offset is at most 0 after clamping, so adding it
                            // can only move the lower end earlier.
                            if (searchState.MinLogLineRangeOffset.HasValue)
                            {
                                minLogLine += searchState.MinLogLineRangeOffset.Value;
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
                                    long minCycle = primaryCycle + searchState.MinCycleRangeOffset.Value;
                                    if (minCycle < 0L)
                                    {
                                        minCycle = 0L;
                                    }

                                    if (minCycle < primaryCycle)
                                    {
                                        // logMarkTimeFromCycle is reassigned here, so whenever
                                        // this branch runs, the max-line lookup below starts from
                                        // cycle minCycle's mark time instead of primaryCycle's.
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
                                // With no line after the mark time, the upper end is the last
                                // line. The offset addition and clamp below keep it within range.
                                maxLogLine = numLogLines - 1L;
                            }

                            if (searchState.MaxLogLineRangeOffset.HasValue)
                            {
                                maxLogLine += searchState.MaxLogLineRangeOffset.Value;
                            }

                            if (maxLogLine >= numLogLines)
                            {
                                maxLogLine = numLogLines - 1L;
                            }

                            // A positive cycle offset can push the upper end later in the same
                            // way. If no line follows that cycle's mark time, numLogLines is used,
                            // and the clamp after padding brings it back to the last line.
                            if (maxLogLine != numLogLines - 1L)
                            {
                                if (searchState.MaxCycleRangeOffset.HasValue)
                                {
                                    long nextCycle = primaryCycle + searchState.MaxCycleRangeOffset.Value;
                                    long cyclesCount = searchState.ChanCyclesCountDict[_primaryChanId];
                                    if (nextCycle >= cyclesCount)
                                    {
                                        nextCycle = cyclesCount - 1L;
                                    }

                                    if (nextCycle > primaryCycle)
                                    {
                                        logMarkTimeFromCycle = _garrezoReview.GetLogMarkTimeFromCycle(_primaryChanId, nextCycle);

                                        if (!_garrezoReview.GetNextLogLine(_primaryChanSubjectId, logMarkTimeFromCycle, out var nextLogLine))
                                        {
                                            nextLogLine = numLogLines;
                                        }

                                        if (nextLogLine > maxLogLine)
                                        {
                                            maxLogLine = nextLogLine;
                                        }
                                    }
                                }
                            }

                            minLogLine -= 2L;
                            if (minLogLine < 0L)
                            {
                                minLogLine = 0L;
                            }

                            maxLogLine += 2L;
                            if (maxLogLine >= numLogLines)
                            {
                                maxLogLine = numLogLines - 1L;
                            }
                            long lineNumber = minLogLine;

                            // The deletion range runs from the begin time of the first line to the
                            // end time of the last line, the same span that ProcessLogLine windows
                            // use.
                            _garrezoReview.GetLogLineTimes(_primaryChanSubjectId, minLogLine, out var _, out var start, out var _);
                            _garrezoReview.GetLogLineTimes(_primaryChanSubjectId, maxLogLine, out var _, out var _, out var end);
                            _resultsRepository.DeleteResultsInRange(start, end);
                            while (lineNumber <= maxLogLine)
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

            // Log-time selections are turned into cycles on their own channel, then follow the
            // same line-window steps as cycle selections.
            foreach (var channelLogTimes in _search.SearchRange.ChanelLogTimesDict)
            {
                foreach (long logTime in channelLogTimes.Value)
                {
                    long primaryCycle = _garrezoReview.GetCycleFromLogMarkTime(channelLogTimes.Key, logTime);
                    if (primaryCycle >= 0L)
                    {
                        if (channelLogTimes.Key != _primaryChanId)
                        {
                            primaryCycle = _garrezoReview.GetMatchingCycle(channelLogTimes.Key, primaryCycle, _primaryChanId);
                        }

                        if (primaryCycle >= 0L)
                        {
                            // As in the cycle-id loop above, logMarkTimeFromCycle may be
                            // reassigned by the min-cycle branch before the max-line lookup reads
                            // it.
                            long logMarkTimeFromCycle = _garrezoReview.GetLogMarkTimeFromCycle(_primaryChanId, primaryCycle);
                            long minLogLine;
                            if (!_garrezoReview.GetPreviousLogLine(_primaryChanSubjectId, logMarkTimeFromCycle, out minLogLine))
                            {
                                minLogLine = 0L;
                            }

                            if (searchState.MinLogLineRangeOffset.HasValue)
                            {
                                minLogLine += searchState.MinLogLineRangeOffset.Value;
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
                                    long minCycle = primaryCycle + searchState.MinCycleRangeOffset.Value;
                                    if (minCycle < 0L)
                                    {
                                        minCycle = 0L;
                                    }

                                    if (minCycle < primaryCycle)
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
                            if (!_garrezoReview.GetNextLogLine(_primaryChanSubjectId, logMarkTimeFromCycle, out long maxLogLine))
                            {
                                maxLogLine = numLogLines - 1L;
                            }

                            if (searchState.MaxLogLineRangeOffset.HasValue)
                            {
                                maxLogLine += searchState.MaxLogLineRangeOffset.Value;
                            }

                            if (maxLogLine >= numLogLines)
                            {
                                maxLogLine = numLogLines - 1L;
                            }

                            if (maxLogLine != numLogLines - 1L)
                            {
                                if (searchState.MaxCycleRangeOffset.HasValue)
                                {
                                    long nextCycle = primaryCycle + searchState.MaxCycleRangeOffset.Value;
                                    long cyclesCount = searchState.ChanCyclesCountDict[_primaryChanId];
                                    if (nextCycle >= cyclesCount)
                                    {
                                        nextCycle = cyclesCount - 1L;
                                    }

                                    if (nextCycle > primaryCycle)
                                    {
                                        logMarkTimeFromCycle = _garrezoReview.GetLogMarkTimeFromCycle(_primaryChanId, nextCycle);

                                        if (!_garrezoReview.GetNextLogLine(_primaryChanSubjectId, logMarkTimeFromCycle, out long nextLogLine))
                                        {
                                            nextLogLine = numLogLines;
                                        }

                                        if (nextLogLine > maxLogLine)
                                        {
                                            maxLogLine = nextLogLine;
                                        }
                                    }
                                }
                            }

                            minLogLine -= 2L;
                            if (minLogLine < 0L)
                            {
                                minLogLine = 0L;
                            }

                            maxLogLine += 2L;
                            if (maxLogLine >= numLogLines)
                            {
                                maxLogLine = numLogLines - 1L;
                            }
                            long lineNumber = minLogLine;

                            _garrezoReview.GetLogLineTimes(_primaryChanSubjectId, minLogLine, out var _, out var start, out var _);

                            _garrezoReview.GetLogLineTimes(_primaryChanSubjectId, maxLogLine, out var _, out var _, out var end);

                            _resultsRepository.DeleteResultsInRange(start, end);
                            while (lineNumber <= maxLogLine)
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

            // For time ranges, the line ends come straight from the range's start and end times.
            // The cycle offsets are applied to the cycles at the range's edges, mapped to the
            // primary channel.
            foreach (var channelTimeRanges in _search.SearchRange.ChannelTimeRangesDict)
            {
                foreach (SegmentTime segmentTime in channelTimeRanges.Value)
                {
                    long minLogLine;
                    if (!_garrezoReview.GetPreviousLogLine(_primaryChanSubjectId, segmentTime.StartTime, out minLogLine))
                    {
                        minLogLine = 0L;
                    }

                    if (searchState.MinLogLineRangeOffset.HasValue)
                    {
                        minLogLine += searchState.MinLogLineRangeOffset.Value;
                    }

                    if (minLogLine < 0L)
                    {
                        minLogLine = 0L;
                    }

                    ///minlines
                    if (minLogLine != 0L)
                    {
                        // The edge cycle uses the same fallback as the cycle scan: the cycle
                        // before the start, or failing that the cycle after it.
                        bool hasPreviousCycle = _garrezoReview.GetPreviousCycle(channelTimeRanges.Key, segmentTime.StartTime, out var previousCycle);
                        if (!hasPreviousCycle)
                        {
                            hasPreviousCycle = _garrezoReview.GetNextCycle(channelTimeRanges.Key, segmentTime.StartTime, out previousCycle);
                        }

                        if (hasPreviousCycle)
                        {
                            // The mapped cycle is used without a negative check. A negative
                            // minCycle is clamped to 0 a few lines below.
                            if (channelTimeRanges.Key != _primaryChanId)
                            {
                                previousCycle = _garrezoReview.GetMatchingCycle(channelTimeRanges.Key, previousCycle, _primaryChanId);
                            }

                            long minCycle = previousCycle;
                            if (searchState.MinCycleRangeOffset.HasValue)
                            {
                                minCycle += searchState.MinCycleRangeOffset.Value;
                            }

                            if (minCycle < 0L)
                            {
                                minCycle = 0L;
                            }

                            long logMarkTimeFromCycle = _garrezoReview.GetLogMarkTimeFromCycle(_primaryChanId, minCycle);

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

                    ///maxlines
                    if (!_garrezoReview.GetNextLogLine(_primaryChanSubjectId, segmentTime.EndTime, out var maxLogLine))
                    {
                        // When no line follows the range end, the upper end is the last line.
                        maxLogLine = numLogLines - 1L;
                    }

                    if (searchState.MaxLogLineRangeOffset.HasValue)
                    {
                        maxLogLine += searchState.MaxLogLineRangeOffset.Value;
                    }

                    if (maxLogLine >= numLogLines)
                    {
                        maxLogLine = numLogLines - 1L;
                    }

                    if (maxLogLine != numLogLines - 1L)
                    {
                        long endCycle;
                        // The cycle after the range end, or failing that the one before it, is the
                        // edge cycle for the max cycle offset.
                        bool hasNextCycle = _garrezoReview.GetNextCycle(channelTimeRanges.Key, segmentTime.EndTime, out endCycle);
                        if (!hasNextCycle)
                        {
                            hasNextCycle = _garrezoReview.GetPreviousCycle(channelTimeRanges.Key, segmentTime.EndTime, out endCycle);
                        }

                        if (hasNextCycle)
                        {
                            if (channelTimeRanges.Key != _primaryChanId)
                            {
                                endCycle = _garrezoReview.GetMatchingCycle(channelTimeRanges.Key, endCycle, _primaryChanId);
                            }

                            long maxCycle = endCycle;
                            if (searchState.MaxCycleRangeOffset.HasValue)
                            {
                                maxCycle += searchState.MaxCycleRangeOffset.Value;
                            }

                            long cyclesCount = searchState.ChanCyclesCountDict[_primaryChanId];
                            if (maxCycle >= cyclesCount)
                            {
                                maxCycle = cyclesCount - 1L;
                            }

                            // maxCycle is clamped only from above, so a negative mapped cycle
                            // reaches GetLogMarkTimeFromCycle as is.
                            long logMarkTimeFromCycle = _garrezoReview.GetLogMarkTimeFromCycle(_primaryChanId, maxCycle);

                            if (!_garrezoReview.GetNextLogLine(_primaryChanSubjectId, logMarkTimeFromCycle, out var nextLogLine))
                            {
                                nextLogLine = numLogLines;
                            }

                            if (nextLogLine > maxLogLine)
                            {
                                maxLogLine = nextLogLine;
                            }

                        }

                    }

                    // The padding and clamping match the other two selection kinds.
                    minLogLine -= 2L;
                    if (minLogLine < 0L)
                    {
                        minLogLine = 0L;
                    }

                    maxLogLine += 2L;
                    if (maxLogLine >= numLogLines)
                    {
                        maxLogLine = numLogLines - 1L;
                    }
                    long lineNumber = minLogLine;

                    _garrezoReview.GetLogLineTimes(_primaryChanSubjectId, minLogLine, out var _, out var start, out var _);

                    _garrezoReview.GetLogLineTimes(_primaryChanSubjectId, maxLogLine, out var _, out var _, out var end);

                    // Old results between the first line's begin time and the last line's end time
                    // are deleted before reprocessing.
                    _resultsRepository.DeleteResultsInRange(start, end);
                    while (lineNumber <= maxLogLine)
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
        /// <summary>
        /// A fresh SearchState per run means the base-search windows and series markers never carry
        /// over between runs.
        /// </summary>
        private void ProcessSearch()
        {
            var searchState = new SearchState();
            SetupSearchState(searchState);
            // Only CycleBased takes the cycle scan. Every other type goes to the log-line scan,
            // and ProcessLogLine sends non-LogBased lines on to ProcessCycle.
            if (_searchType == SearchType.CycleBased)
            {
                ProcessCycleBasedSearch(searchState);
                return;
            }

            ProcessLogLineBasedSearch(searchState);
        }

        /// <summary>
        /// Finds the input with the strictly smallest MinCycleRangeOffset and returns it, with the
        /// offset as the out value. With no inputs, it returns null and a null offset. An input
        /// whose offset equals int.MaxValue can never be chosen and reads the same as no inputs.
        /// </summary>
        private SearchInput GetSearchInputWithMinCycleRangeOffset(out int? minCycleRangeOffset)
        {
            var minOffset = int.MaxValue;
            var searchInput = null as SearchInput;

            foreach (var kvp in _searchInputs)
            {
                foreach (KeyValuePair<int, SearchInput> keyValuePair in kvp.Value)
                {
                    if (keyValuePair.Value.MinCycleRangeOffset < minOffset)
                    {
                        minOffset = keyValuePair.Value.MinCycleRangeOffset;
                        searchInput = keyValuePair.Value;
                    }
                }
            }

            // int.MaxValue survives only when no input lowered it. That case is reported as null
            // rather than as a real offset.
            if (minOffset == int.MaxValue)
            {
                minCycleRangeOffset = null;
            }
            else
            {
                minCycleRangeOffset = new int?(minOffset);
            }

            return searchInput;
        }

        /// <summary>
        /// Mirrors the min search: it keeps the first input with the strictly largest
        /// MaxCycleRangeOffset and reports null and no input when nothing exceeded int.MinValue.
        /// </summary>
        private SearchInput GetSearchInputWithMaxCycleRangeOffset(out int? maxCycleRangeOffset)
        {
            var maxOffset = int.MinValue;
            SearchInput searchInput = null;
            foreach (var kvp in _searchInputs)
            {
                foreach (KeyValuePair<int, SearchInput> keyValuePair in kvp.Value)
                {
                    if (keyValuePair.Value.MaxCycleRangeOffset > maxOffset)
                    {
                        maxOffset = keyValuePair.Value.MaxCycleRangeOffset;
                        searchInput = keyValuePair.Value;
                    }
                }
            }

            if (maxOffset == int.MinValue)
            {
                maxCycleRangeOffset = null;
            }
            else
            {
                maxCycleRangeOffset = new int?(maxOffset);
            }

            return searchInput;
        }

        /// <summary>
        /// Only the smallest log-line offset is needed, since log-line windows are always read on
        /// the primary subject regardless of the input's channel.
        /// </summary>
        private int? GetSearchInputWithMinLogLineRangeOffset()
        {
            var minOffset = int.MaxValue;
            foreach (var kvp in _searchInputs)
            {
                foreach (KeyValuePair<int, SearchInput> keyValuePair in kvp.Value)
                {
                    if (keyValuePair.Value.MinLogLineRangeOffset < minOffset)
                    {
                        minOffset = keyValuePair.Value.MinLogLineRangeOffset;
                    }
                }
            }

            if (minOffset == int.MaxValue)
            {
                return null;
            }

            return new int?(minOffset);
        }

        /// <summary>
        /// Returns the largest MaxLogLineRangeOffset, or null with no inputs. SetupSearchState
        /// clamps it to be at least 0.
        /// </summary>
        private int? GetSearchInputWithMaxLogLineRangeOffset()
        {
            var maxOffset = int.MinValue;
            foreach (var kvp in _searchInputs)
            {
                foreach (KeyValuePair<int, SearchInput> keyValuePair in kvp.Value)
                {
                    if (keyValuePair.Value.MaxLogLineRangeOffset > maxOffset)
                    {
                        maxOffset = keyValuePair.Value.MaxLogLineRangeOffset;
                    }
                }
            }

            if (maxOffset == int.MinValue)
            {
                return null;
            }

            return new int?(maxOffset);
        }

        /// <summary>
        /// Blocks the calling thread for the whole run. The order is: subscribe to base searches,
        /// set Waiting, wait for base searches, wait for parameter calculations, set InProgress,
        /// scan, set the final status, unsubscribe, then raise TaskCompleted.
        /// </summary>
        public void RunSearch()
        {
            try
            {
                GarrezoLogger.InfoFormat("Search execution started for search - Id: {0}, Name: {1}", _search.Id, _search.SearchDefinition.Name);
                
                // Subscribing before the statuses are checked, together with the lock around the
                // check and the Wait, means a base search finishing at any moment still pulses
                // after this thread is waiting. A wake-up is never lost.
                if (_baseSearchesDict != null)
                {
                    foreach (var kvp in _baseSearchesDict)
                    {
                        kvp.Value.SearchStatusChanged += OnBaseSearchStatusChanged;
                    }
                }

                // This is called before the first review query made from this method.
                _garrezoReview.TlsSetThreadIndexValue();
                // The callback fires only when the status actually changes to Waiting.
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
                    // The loop wakes on every Pulse and re-reads all base statuses, logging each
                    // one. It leaves when every base search is Completed or a stop was requested.
                    // With an empty dictionary it leaves at once.
                    while (!_stop && _baseSearchesDict != null)
                    {
                        bool allBaseSearchesCompleted = true;
                        foreach (KeyValuePair<Guid, Models.DomainModel.Search> keyValuePair in _baseSearchesDict)
                        {
                            GarrezoLogger.InfoFormat("Base search status - Id: {0}, Name: {1}, Status: {2}", keyValuePair.Value.Id, keyValuePair.Value.SearchDefinition.Name, keyValuePair.Value.Status);
                            if (keyValuePair.Value.Status != SearchStatus.Completed)
                            {
                                allBaseSearchesCompleted = false;
                                break;
                            }
                        }

                        if (allBaseSearchesCompleted)
                        {
                            break;
                        }

                        // Monitor.Wait releases _lock while blocked and takes it back before
                        // returning, so the status check and the wait are never split by a Pulse.
                        System.Threading.Monitor.Wait(_lock);
                    }
                }

                // Searches with template indexes wait until the review reports no parameter
                // calculations in progress, polling once per sleep. A stop is noticed at the next
                // poll, up to 1000 ms later.
                while (!_stop && _search.SearchDefinition.GetTemplateAgoIndexes().Count > 0)
                {
                    bool calculationsFinished = true;
                    GarrezoLogger.Info("Template search - wait for Param calculations");
                    if (_garrezoReview.AreParameterCalculationsInProgress())
                    {
                        calculationsFinished = false;
                    }

                    if (calculationsFinished)
                    {
                        break;
                    }

                    // The wait between polls is MaxResultsToRetreive milliseconds, which is 1000
                    // ms.
                    System.Threading.Thread.Sleep(MaxResultsToRetreive);
                }

                // A stop during either wait skips the scan entirely and goes straight to Stopped.
                if (!_stop)
                {
                    _search.Status = SearchStatus.InProgress;
                    if (_action != null)
                    {
                        _action(_search.PrimaryChannel.Id, _search.SearchDefinition.Id);
                    }
                    // OnSearchStart and OnSearchEnd bracket the scan. An exception from
                    // ProcessSearch skips OnSearchEnd, the status updates, the unsubscription and
                    // TaskCompleted, and goes to the catch below.
                    _resultsRepository.OnSearchStart();

                    ProcessSearch();

                    _resultsRepository.OnSearchEnd();
                }

                // _stop is read again because it may have been set during the scan. A stopped run
                // keeps its selections, while a completed one clears them.
                if (_stop)
                {
                    _search.Status = SearchStatus.Stopped;
                }
                else
                {
                    _search.Status = SearchStatus.Completed;
                    // After completion the range has no selections and IsFullRange is false, so
                    // running again without new selections processes nothing and deletes nothing.
                    _search.SearchRange.IsFullRange = false;
                    _search.SearchRange.ChannelCycleIds.Clear();
                    _search.SearchRange.ChanelLogTimesDict.Clear();
                    _search.SearchRange.ChannelTimeRangesDict.Clear();
                }

                if (_action != null)
                {
                    _action(_search.PrimaryChannel.Id, _search.SearchDefinition.Id);
                }

                // Handlers are removed so that later status changes of the base searches no longer
                // pulse this task.
                if (_baseSearchesDict != null)
                {
                    foreach (var kvp in _baseSearchesDict)
                    {
                        kvp.Value.SearchStatusChanged -= OnBaseSearchStatusChanged;
                    }
                }

                // The null check and the call read the event separately, so a handler removed on
                // another thread between them could still be called once.
                if (TaskCompleted != null)
                {
                    GarrezoLogger.InfoFormat("Triggering search execution completed event for search - Id: {0}, Name: {1}", _search.Id, _search.SearchDefinition.Name);
                    TaskCompleted(this, new EventArgs());
                }

                GarrezoLogger.InfoFormat("Search execution ended for search - Id: {0}, Name: {1}", _search.Id, _search.SearchDefinition.Name);
            }
            catch (Exception ex)
            {
                // The exception is logged as fatal and rethrown unchanged, so the caller of
                // RunSearch or RequestStop still sees it.
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Can be called from any thread. A scan in progress notices the stop before its next item,
        /// a base-search wait wakes at once through Pulse, and the template wait notices within one
        /// poll.
        /// </summary>
        public void RequestStop()
        {
            try
            {
                // The flag is set before Pulse, so the woken waiter sees it and leaves the loop.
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
