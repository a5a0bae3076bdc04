using System;
using System.Collections.Generic;
using System.ComponentModel;
using Garrezo.AdvancedSearch.Models.DomainModel;

namespace Garrezo.AdvancedSearch.Models.DataAccess
{
    /// <summary>
    /// Accessor into the data store
    /// </summary>
    public interface ISearchResultsStorage : IDisposable
    {
        /// <summary>
        /// Call before a series of insertions
        /// </summary>
        void BeginWriting();

        /// <summary>
        /// Must call after a series of insertions to ensure all results have been
        /// written to disk
        /// </summary>
        void EndWriting();

        /// <summary>
        /// Insert a result
        /// </summary>
        /// <param name="matchResult"></param>
        bool InsertResult(MatchResult matchResult);

        /// <summary>
        /// Inserts a match segment
        /// </summary>
        /// <param name="matchResultSegment"></param>
        bool InsertMatchSegment(MatchResultSegment matchResultSegment);

        /// <summary>
        /// Reject a result
        /// </summary>
        /// <param name="logTime"></param>
        void RejectResultWithLogTime(long logTime);

        /// <summary>
        /// Reject a result
        /// </summary>
        /// <param name="startTime"></param>
        /// <returns>number of results rejected 0 or 1</returns>
        int RejectResultWithStartTime(long startTime);

        /// <summary>
        /// Rejects results in a range.
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns>the number of results rejected</returns>
        int RejectResultsInRange(long startTime, long endTime);

        /// <summary>
        /// Delete a result
        /// </summary>
        /// <param name="logTime"></param>
        void DeleteResultWithLogTime(long logTime);

        /// <summary>
        /// Deletes result in range
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        int DeleteResultsInRange(long startTime, long endTime);

        /// <summary>
        /// Deletes all system results
        /// </summary>
        void DeleteAllSystemResults();

        /// <summary>
        /// Invalidates the match results
        /// </summary>
        void InvalidateMatchResults();

        /// <summary>
        /// Gets the match results segments
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        IEnumerable<MatchResultSegment> GetMatchSegments(MatchResultType type);

        /// <summary>
        /// Gets match segments in range
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        IEnumerable<MatchResultSegment> GetMatchSegmentsInRange(long startTime, long endTime, MatchResultType type);

        /// <summary>
        /// Gets results count in given time range
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        long GetResultsCountInRangeUsingLogTime(long startTime, long endTime, MatchResultType type);

        /// <summary>
        /// Gets results within range
        /// </summary>
        /// <param name="type"></param>
        /// <param name="columnName"></param>
        /// <param name="directionType"></param>
        /// <param name="sampleStart"></param>
        /// <param name="sampleCount"></param>
        /// <param name="nsPerSample"></param>
        /// <param name="firstResultStartTotalSmpCnt">total sample count for the first result returned.</param>
        /// <returns></returns>
        IList<MatchResult> GetSortedMatchResultsInSampleRange(MatchResultType type, string columnName,
            ListSortDirection directionType, long sampleStart, long sampleCount, long nsPerSample, out long firstResultStartTotalSmpCnt);

        /// <summary>
        /// Gets all the match results segments indexing are in descending order
        /// </summary>
        /// <param name="type"></param>
        /// <param name="columnName"></param>
        /// <param name="directionType"></param>
        /// <returns></returns>
        IEnumerable<MatchResultSegment> GetSortedMatchSegments(MatchResultType type, string columnName, ListSortDirection directionType);

        /// <summary>
        /// Gets the results using the specified column and direction
        /// </summary>
        /// <param name="startIndex"></param>
        /// <param name="count"></param>
        /// <param name="type"></param>
        /// <param name="columnName"></param>
        /// <param name="directionType"></param>
        /// <returns></returns>
        IEnumerable<MatchResult> GetSortedMatchResults(long startIndex, long count, MatchResultType type,
            string columnName, ListSortDirection directionType);

        /// <summary>
        /// Gets all the results enumerated
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        IEnumerable<MatchResult> GetMatchResults(MatchResultType type);

        /// <summary>
        /// Gets the index for the specified result
        /// </summary>
        /// <param name="type"></param>
        /// <param name="columnName"></param>
        /// <param name="directionType"></param>
        /// <param name="logTime"></param>
        /// <returns></returns>
        long GetMatchResultIndex(MatchResultType type, string columnName,
            ListSortDirection directionType, long logTime);

        /// <summary>
        /// Gets the accepted count
        /// </summary>
        /// <returns></returns>
        long GetAcceptedResultsCount();

        /// <summary>
        /// Gets a subset of the match results accepted log times
        /// </summary>
        /// <param name="startIndex"></param>
        /// <param name="count"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        IEnumerable<long> GetMatchLogTimes(int startIndex, int count, MatchResultType type);

        /// <summary>
        /// Gets the match result. Reference time is used to determine the result. The closest
        /// result specified (going left or right from the ref time) is returned
        /// </summary>
        /// <param name="type"></param>
        /// <param name="columnName"></param>
        /// <param name="directionType"></param>
        /// <param name="refLogTime"></param>
        /// <param name="getPrevResult">True gets closest left, false gets closest right</param>
        /// <returns></returns>
        MatchResult GetMatchResult(MatchResultType type, string columnName, ListSortDirection directionType,
            long refLogTime, bool getPrevResult);

        /// <summary>
        /// Gets the next search result based upon the reference match result
        /// </summary>
        /// <param name="type"></param>
        /// <param name="columnName"></param>
        /// <param name="directionType"></param>
        /// <param name="refResult"></param>
        /// <returns></returns>
        MatchResult GetNextMatchResult(MatchResultType type, string columnName, ListSortDirection directionType,
            MatchResult refResult);
    }
}
