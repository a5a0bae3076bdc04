/*
 * Wraps one search's result storage with a lock, running counts of accepted and rejected results,
 * and the current sort column and direction. Writers bracket storage changes in
 * BeginWriting/EndWriting and adjust the counts by what they inserted, rejected or deleted.
 * Readers pass the sort settings to the storage's sorted queries. Rejections that rejected
 * something, deletions by log time and real sort changes send the channel id and search definition
 * id to the callback given at construction, always after the lock is released. Dispose drops that
 * callback and disposes the storage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Garrezo.AdvancedSearch.Interfaces;
using Garrezo.AdvancedSearch.Models.DomainModel;
using Garrezo.AdvancedSearch.Utilities;

namespace Garrezo.AdvancedSearch.Models.DataAccess
{
    public class SearchResultsRepository : ISearchResultsRepository, IDisposable
    {
        private readonly long _channelId;
        private readonly Guid _searchDefId;
        private readonly ISearchResultsStorage _searchResultsStorage;
        /// <summary>
        /// Not readonly so that Dispose can null it; every caller checks it for null first.
        /// </summary>
        private Action<long, Guid> _action;
        public long AcceptedResultsCount { get; private set; }
        public long RejectedResultsCount { get; private set; }
        public string SortColumn { get; private set; }
        public ListSortDirection SortDirection { get; private set; }

        /// <summary>
        /// Guards the counts, the sort settings and every storage call.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Starts with both counts at zero, sorting by LogTime ascending.
        /// </summary>
        public SearchResultsRepository(long channelId, Guid searchDefId, Action<long, Guid> action, ISearchResultsStorage searchResultsStorage)
        {
            _channelId = channelId;
            _searchDefId = searchDefId;
            _searchResultsStorage = searchResultsStorage;
            _action = action;
            AcceptedResultsCount = 0;
            RejectedResultsCount = 0;
            SortDirection = ListSortDirection.Ascending;
            SortColumn = "LogTime";
        }

        public void OnSearchStart()
        {
            lock (_lock)
            {
                _searchResultsStorage.BeginWriting();
            }
        }
        
        /// <summary>
        /// Counts the result only when storage reports the insert as accepted. Unlike the batch
        /// methods, this opens no write of its own and leaves BeginWriting and EndWriting to
        /// OnSearchStart and OnSearchEnd.
        /// </summary>
        public void InsertResult(MatchResult matchResult)
        {
            lock (_lock)
            {
                if (_searchResultsStorage.InsertResult(matchResult))
                {
                    ++AcceptedResultsCount;
                }
            }
        }

        /// <summary>
        /// Each segment raises the count for its type. Segments of any other type are stored but
        /// counted in neither total.
        /// </summary>
        public void InsertMatchSegments(IEnumerable<MatchResultSegment> matchResultSegments)
        {
            lock (_lock)
            {
                _searchResultsStorage.BeginWriting();
                foreach (var matchResultSegment in matchResultSegments)
                {
                    _searchResultsStorage.InsertMatchSegment(matchResultSegment);
                    switch (matchResultSegment.Type)
                    {
                        case MatchResultType.Accepted:
                            ++AcceptedResultsCount;
                            break;
                        case MatchResultType.Rejected:
                            ++RejectedResultsCount;
                            break;
                    }
                }
                _searchResultsStorage.EndWriting();
            }
        }

        public void OnSearchEnd()
        {
            lock (_lock)
            {
                _searchResultsStorage.EndWriting();
            }
        }
        
        /// <summary>
        /// Both counts move by logTimes.Count, one per log time supplied. The callback runs after
        /// the lock is released, even for an empty list.
        /// </summary>
        public void RejectResults(IList<long> logTimes)
        {
            lock (_lock)
            {
                _searchResultsStorage.BeginWriting();
                foreach (var logTime in logTimes)
                {
                    _searchResultsStorage.RejectResultWithLogTime(logTime);
                }
                _searchResultsStorage.EndWriting();
                AcceptedResultsCount -= logTimes.Count;
                RejectedResultsCount += logTimes.Count;
            }
            _action?.Invoke(_channelId, _searchDefId);
        }

        /// <summary>
        /// Returns true when at least one result was rejected, and only then calls rejectAction
        /// (always with true) and the construction callback. Single uses only startTime; every
        /// other range type is handled in chunks no longer than a day.
        /// </summary>
        public bool RejectResults(RejectRangeType rangeType, long startTime, long endTime, System.Action<bool> rejectAction)
        {
            long totalRejects = 0;
            lock (_lock)
            {
                _searchResultsStorage.BeginWriting();
                if (rangeType == RejectRangeType.Single)
                {
                    totalRejects = _searchResultsStorage.RejectResultWithStartTime(startTime);
                }
                else
                {
                    // Walks [startTime, endTime) in chunks of at most StaticExtensions.NsPerDay. A
                    // span from 0 to 2.5 times NsPerDay gives chunks ending at 1, 2 and 2.5 times
                    // NsPerDay. If endTime <= startTime, no chunk runs and the method returns
                    // false.
                    for (var i = startTime; i < endTime; i += StaticExtensions.NsPerDay)
                    {
                        var tempEndTime = endTime;
                        if ((tempEndTime - i) > StaticExtensions.NsPerDay)
                            tempEndTime = i + StaticExtensions.NsPerDay;
                        totalRejects += _searchResultsStorage.RejectResultsInRange(i, tempEndTime);
                    }
                }
                _searchResultsStorage.EndWriting();
                AcceptedResultsCount -= totalRejects;
                RejectedResultsCount += totalRejects;
            }

            if (totalRejects > 0)
            {
                rejectAction?.Invoke(true);
                _action?.Invoke(_channelId, _searchDefId);
            }
            return totalRejects > 0;
        }
        
        /// <summary>
        /// Only RejectedResultsCount falls, by logTimes.Count; AcceptedResultsCount is left
        /// unchanged.
        /// </summary>
        public void DeleteResults(IList<long> logTimes)
        {
            lock (_lock)
            {
                _searchResultsStorage.BeginWriting();
                foreach (var logTime in logTimes)
                {
                    _searchResultsStorage.DeleteResultWithLogTime(logTime);
                }

                _searchResultsStorage.EndWriting();
                RejectedResultsCount -= logTimes.Count;
            }

            _action?.Invoke(_channelId, _searchDefId);
        }


        /// <summary>
        /// Subtracts the count the storage reports as deleted from AcceptedResultsCount and raises
        /// no callback.
        /// </summary>
        public void DeleteResultsInRange(long startTime, long endTime)
        {
            lock (_lock)
            {
                AcceptedResultsCount -= _searchResultsStorage.DeleteResultsInRange(startTime, endTime);
            }
        }

        /// <summary>
        /// Sets AcceptedResultsCount to zero and leaves RejectedResultsCount untouched.
        /// </summary>
        public void DeleteAllSystemResults()
        {
            lock (_lock)
            {
                _searchResultsStorage.DeleteAllSystemResults();
                AcceptedResultsCount = 0;
            }
        }

        /// <summary>
        /// Like DeleteAllSystemResults, this zeroes only the accepted count.
        /// </summary>
        public void InvalidateMatchResults()
        {
            lock (_lock)
            {
                _searchResultsStorage.InvalidateMatchResults();
                AcceptedResultsCount = 0;
            }
        }

        /// <summary>
        /// The total comes from the cached counts, not from storage: Accepted reads
        /// AcceptedResultsCount and every other type reads RejectedResultsCount. The page is copied
        /// into a list while the lock is held.
        /// </summary>
        public IList<MatchResult> GetMatchResults(long startIndex, long count, MatchResultType type,
            out long totalMatchResultsCount)
        {
            lock (_lock)
            {
                totalMatchResultsCount = (type == MatchResultType.Accepted ? AcceptedResultsCount : RejectedResultsCount);
                return _searchResultsStorage.GetSortedMatchResults(startIndex, count, type, SortColumn, SortDirection).ToList();
            }
        }

        public IEnumerable<MatchResult> GetMatchResults(MatchResultType type)
        {
            lock (_lock)
            {
                return _searchResultsStorage.GetMatchResults(type);
            }
        }

        /// <summary>
        /// The callback fires only when the column or the direction actually changed, and only
        /// after the lock is released.
        /// </summary>
        public void SetSortInfo(string sortColumn, ListSortDirection sortDirection)
        {
            var sortInfoChanged = false;
            lock (_lock)
            {
                if (SortColumn != sortColumn ||
                    SortDirection != sortDirection)
                {
                    SortColumn = sortColumn;
                    SortDirection = sortDirection;
                    sortInfoChanged = true;
                }
            }
            if (_action != null && sortInfoChanged)
                _action(_channelId, _searchDefId);
        }

        public IEnumerable<MatchResultSegment> GetMatchSegments(MatchResultType type)
        {
            lock (_lock)
            {
                return _searchResultsStorage.GetMatchSegments(type);
            }
        }

        public IEnumerable<MatchResultSegment> GetMatchSegments(MatchResultType type, long startTime, long endTime)
        {
            lock (_lock)
            {
                return _searchResultsStorage.GetMatchSegmentsInRange(startTime, endTime, type);
            }
        }

        public long GetResultsCountInRangeUsingLogTime(long startTime, long endTime, MatchResultType type)
        {
            lock (_lock)
            {
                return _searchResultsStorage.GetResultsCountInRangeUsingLogTime(startTime, endTime, type);
            }
        }

        public long GetMatchResultIndex(long logTime, MatchResultType type)
        {
            lock (_lock)
            {
                return _searchResultsStorage.GetMatchResultIndex(type, SortColumn, SortDirection, logTime);
            }
        }

        /// <summary>
        /// Sums each segment's sample count in the current sort order, dividing both bounds by
        /// nsPerSample before subtracting. For example, nsPerSample 10, StartTime 15 and EndTime 47
        /// give 4 - 1 = 3 samples. An nsPerSample of zero throws DivideByZeroException.
        /// </summary>
        public long GetTotalSamplesCount(long nsPerSample, bool getSegLogTimeSamplePos, long logTime, MatchResultType type, out long segLogTimeSamplePos)
        {
            lock (_lock)
            {
                long silentCount = 0;
                segLogTimeSamplePos = 0;
                foreach (var segment in _searchResultsStorage.GetSortedMatchSegments(type, SortColumn, SortDirection))
                {
                    // The position is the samples of all earlier segments plus the offset of
                    // logTime inside its own segment. With 20 earlier samples and LogTime 33 in
                    // the segment above, it is 20 + (3 - 1) = 22. If no segment matches, it stays
                    // 0; if several match, the last one wins.
                    if (getSegLogTimeSamplePos
                        && segment.LogTime == logTime)
                    {
                        segLogTimeSamplePos = silentCount + ((segment.LogTime / nsPerSample) - (segment.StartTime / nsPerSample));
                    }
                    silentCount += ((segment.EndTime / nsPerSample) - (segment.StartTime / nsPerSample));
                }
                return silentCount;
            }
        }
        
        public IList<MatchResult> GetMatchResultsInSampleRange(long nsPerSample, long sampleStart, long sampleCount, MatchResultType type, out long firstResultStartTotalSmpCnt)
        {
            lock (_lock)
            {
                return _searchResultsStorage.GetSortedMatchResultsInSampleRange(type,SortColumn, SortDirection, sampleStart, sampleCount, nsPerSample, out firstResultStartTotalSmpCnt);
            }
        }

        /// <summary>
        /// Builds pixel spans for the accepted segments that overlap [reqStart, reqEnd], measured
        /// from the linear time of startTime.
        /// </summary>
        public IList<SearchResultDisplay> GetDisplaySearchResults(long startTime, double dTimePerPixel, long reqStart, long reqEnd, IGarrezoReview garrezoReview)
        {
            lock (_lock)
            {
                var searchResultArray = new List<SearchResultDisplay>();
                var timeOffset = garrezoReview.GetLinearTimeFromElapsedTime(_channelId, startTime);

                foreach (var mr in _searchResultsStorage.GetMatchSegmentsInRange(reqStart, reqEnd, MatchResultType.Accepted))
                {
                    var startRange = mr.StartTime;
                    var endRange = mr.EndTime;

                    // Clamps each segment to the requested window before converting. The recorded
                    // start time is still the segment's unclamped StartTime.
                    if (startRange < reqStart)
                        startRange = reqStart;
                    if (endRange > reqEnd)
                        endRange = reqEnd;

                    // The start pixel is truncated by the int cast and the end pixel is rounded
                    // up. With dTimePerPixel 10 and linear offsets of 25 and 63, the span runs
                    // from pixel 2 to pixel 7.
                    var startPixel =
                        (int) ((garrezoReview.GetLinearTimeFromElapsedTime(_channelId, startRange) - timeOffset)/
                                        dTimePerPixel);
                    var endPixel =
                        (int)
                                Math.Ceiling(
                                    (garrezoReview.GetLinearTimeFromElapsedTime(_channelId, endRange) - timeOffset)/
                                    dTimePerPixel);
                    // A segment is dropped when its end pixel does not go past the end pixel of
                    // the last added span; it is compared only with that last span.
                    var iLast = searchResultArray.Count;
                    if (iLast > 0)
                    {
                        if (endPixel <= searchResultArray[iLast - 1].EndPixel)
                            continue;
                    }

                    searchResultArray.Add(new SearchResultDisplay(startPixel, endPixel, mr.StartTime));
                }
                return searchResultArray;
            }
        }

        public IList<long> GetMatchLogTimes(int startIndex, int count, MatchResultType type)
        {
            lock (_lock)
            {
                return _searchResultsStorage.GetMatchLogTimes(startIndex, count, type).ToList();
            }
        }

        public MatchResult GetMatchResult(long refLogTime, bool getPrevResult, MatchResultType type)
        {
            lock (_lock)
            {
                return _searchResultsStorage.GetMatchResult(type, SortColumn, SortDirection, refLogTime, getPrevResult);
            }
        }

        public MatchResult GetNextMatchResult(MatchResult refResult, MatchResultType type)
        {
            lock (_lock)
            {
                return _searchResultsStorage.GetNextMatchResult(type, SortColumn, SortDirection, refResult);
            }
        }

        /// <summary>
        /// Clears the callback first, so later Reject, Delete or SetSortInfo calls raise no
        /// notification, then disposes the storage.
        /// </summary>
        public void Dispose()
        {
            _action = null;
            _searchResultsStorage.Dispose();
        }
    }
}
