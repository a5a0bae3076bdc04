using System;
using System.Collections.Generic;
using System.ComponentModel;
using Garrezo.AdvancedSearch.Interfaces;
using Garrezo.AdvancedSearch.Models.DomainModel;

namespace Garrezo.AdvancedSearch.Models.DataAccess
{
    /// <summary>
    /// Interface for search results accessor
    /// </summary>
    public interface ISearchResultsRepository : IDisposable
    {
        /// <summary>
        /// Count of accepted results
        /// </summary>
        long AcceptedResultsCount { get; }

        /// <summary>
        /// Count of rejected results
        /// </summary>
        long RejectedResultsCount { get; }

        /// <summary>
        /// Initialize/Reset search, and begin transaction (if transactions are needed)
        /// </summary>
        void OnSearchStart();

        /// <summary>
        /// Populate the accessor with a MatchResult
        /// </summary>
        /// <param name="matchResult"></param>
        void InsertResult(MatchResult matchResult);

        /// <summary>
        /// Populates the match segments into the storage
        /// </summary>
        /// <param name="matchResultSegments"></param>
        void InsertMatchSegments(IEnumerable<MatchResultSegment> matchResultSegments);

        /// <summary>
        /// Called after evaluating a search, used to terminate a transaction, when required
        /// </summary>
        void OnSearchEnd();

        /// <summary>
        /// Mark as rejected the results corresponding with given cycles
        /// </summary>
        /// <param name="logTimes"></param>
        void RejectResults(IList<Int64> logTimes);

        /// <summary>
        /// Rejects a set of results
        /// </summary>
        /// <param name="rangeType"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="rejectAction"></param>
        /// <returns>flag indicating whether the accepted segments count changed</returns>
        bool RejectResults(RejectRangeType rangeType, long startTime, long endTime, Action<bool> rejectAction);

        /// <summary>
        /// Delete the results corresponding with the given cycles
        /// </summary>
        /// <param name="logTimes"></param>
        void DeleteResults(IList<Int64> logTimes);

        /// <summary>
        /// Invalidates the match results
        /// </summary>
        void InvalidateMatchResults();

        /// <summary>
        /// Deletes Results in Range
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        void DeleteResultsInRange(Int64 startTime, Int64 endTime);

        /// <summary>
        /// Deletes all system results
        /// </summary>
        void DeleteAllSystemResults();

        /// <summary>
        /// Sets the sort info for the search results repository.
        /// If the firstResultLogTime was previously requested, it should be re-evaluated
        /// </summary>
        /// <param name="sortColumn"></param>
        /// <param name="sortDirection"></param>
        /// <returns></returns>
        void SetSortInfo(string sortColumn, ListSortDirection sortDirection);

        /// <summary>
        /// Gets the match results segments
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        IEnumerable<MatchResultSegment> GetMatchSegments(MatchResultType type);

        /// <summary>
        /// Get all matched segments within the given linear time range.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        IEnumerable<MatchResultSegment> GetMatchSegments(MatchResultType type, long startTime, long endTime);

        /// <summary>
        /// Gets results count in given time range
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        long GetResultsCountInRangeUsingLogTime(long startTime, long endTime, MatchResultType type);

        /// <summary>
        /// Gets the match results
        /// </summary>
        /// <param name="startIndex"></param>
        /// <param name="count"></param>
        /// <param name="type"></param>
        /// <param name="totalMatchResultsCount">The total match results count for the searcg configuration and type</param>
        /// <returns></returns>
        IList<MatchResult> GetMatchResults(long startIndex, long count, MatchResultType type, out long totalMatchResultsCount);

        /// <summary>
        /// Gets all the results enumerated
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        IEnumerable<MatchResult> GetMatchResults(MatchResultType type);

        /// <summary>
        /// Gets the index for the specified result
        /// </summary>
        /// <param name="logTime"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        long GetMatchResultIndex(long logTime, MatchResultType type);

        /// <summary>
        /// Gets the total number of samples within the elapsed time of results, before the provided log time (if one exists)
        /// Note, that this range refers to all overlapping results, not just a single result object.
        /// </summary>
        /// <param name="nsPerSample"></param>
        /// <param name="getSegLogTimeSamplePos">Whether to return the position of the first sample of the segment starting at logTime.</param>
        /// <param name="logTime"></param>
        /// <param name="type"></param>
        /// <param name="segLogTimeSamplePos">Position of first sample of segment starting at logTime.</param>
        /// <returns></returns>
        long GetTotalSamplesCount(long nsPerSample, bool getSegLogTimeSamplePos, long logTime, MatchResultType type, out long segLogTimeSamplePos);

        /// <summary>
        /// Gets results within range
        /// </summary>
        /// <param name="nsPerSample"></param>
        /// <param name="sampleStart"></param>
        /// <param name="sampleCount"></param>
        /// <param name="type"></param>
        /// <param name="firstResultStartTotalSmpCnt">total sample count for the first result returned.</param>
        /// <returns></returns>
        IList<MatchResult> GetMatchResultsInSampleRange(long nsPerSample, long sampleStart, long sampleCount, MatchResultType type, out long firstResultStartTotalSmpCnt);

        /// <summary>
        /// Returns a list of search results, ready for display
        /// The result is a list of MatchResultDisplay, with the segment times normalized, and reduced in count
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="dTimePerPixel"></param>
        /// <param name="reqStart"></param>
        /// <param name="reqEnd"></param>
        /// <param name="garrezoReview"></param>
        /// <returns></returns>
        IList<SearchResultDisplay> GetDisplaySearchResults(long startTime, double dTimePerPixel, long reqStart, long reqEnd, IGarrezoReview garrezoReview);

        /// <summary>
        /// Gets a subset of the match results accepted log times (the time the result began)
        /// </summary>
        /// <param name="startIndex"></param>
        /// <param name="count"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        IList<Int64> GetMatchLogTimes(int startIndex, int count, MatchResultType type);

        /// <summary>
        /// Gets the match result. Reference time is used to determine the result. The closest
        /// result specified (going left or right from the ref time) is returned
        /// </summary>
        /// <param name="refLogTime"></param>
        /// <param name="getPrevResult">True gets closest left, false gets closest right</param>
        /// <param name="type"></param>
        /// <returns></returns>
        MatchResult GetMatchResult(long refLogTime, bool getPrevResult, MatchResultType type);

        /// <summary>
        /// Gets the next search result based upon the reference match result
        /// </summary>
        /// <param name="refResult"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        MatchResult GetNextMatchResult(MatchResult refResult, MatchResultType type);
    }
}
