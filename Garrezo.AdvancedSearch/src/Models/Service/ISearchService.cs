/*
 * Disposable service contract for searches and their results. It raises events for review, smart
 * card, search status, results and save changes. Its methods fall into security, search, result,
 * report, smart card, review and service groups, and most of them take a Search, or a channel id
 * together with a definition Guid. The reject, delete and segment-insert calls also take an
 * ISearchConfig, and most result reads take a MatchResultType, so accepted and rejected results
 * are read separately.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Garrezo.AdvancedSearch.Interfaces;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Models.DomainModel;

namespace Garrezo.AdvancedSearch.Models.Service
{
    public interface ISearchService : IDisposable
    {
        event EventHandler ReviewChangeNotificationEvent;
        event EventHandler SmartCardStatusChangedEvent;
        event EventHandler<SearchEventArgs> SearchStatusChanged;
        event EventHandler<SearchEventArgs> SearchResultsChanged;
        event EventHandler ConfigurationSavedEvent;
        event EventHandler ResultsSavedEvent;

        // Security
        bool IsFeaturePermitted(EControlledFeatures feature);
        // Search
        void AddSearch(Search search, ISearchConfig searchConfig);
        void StartSearch(Search search, ISearchConfig searchConfig);
        void StopSearch(Search search);
        void RemoveSearch(Search search);
        void InvalidateSearch(Search search);
        void RejectSearchResults(Search search, IList<long> logTimes, ISearchConfig searchConfig);
        /// <summary>
        /// Rejects by time window rather than by listed log times, addressing results through a
        /// channel id and a definition Guid; RejectRangeType qualifies the startTime to endTime
        /// span.
        /// </summary>
        void RejectSearchResults(long channelId, Guid searchDefId, RejectRangeType rangeType, long startTime, long endTime, ISearchConfig searchConfig);
        void DeleteSearchResults(Search search, IList<long> logTimes, ISearchConfig searchConfig);        
        void SetSearchSortInfo(Search search, string sortColumn, ListSortDirection sortDirection);
        long GetMatchResultsCount(Search search, MatchResultType type);
        /// <summary>
        /// Paged read by start index and count; the out parameter returns the total count for the
        /// same type alongside the page.
        /// </summary>
        IList<MatchResult> GetMatchResults(Search search, long startIndex, long count, MatchResultType type, out long totalMatchResultsCount);
        long GetMatchResultIndex(Search search, long logTime, MatchResultType type);
        IList<MatchResult> GetMatchResultsInSampleRange(Search search, long sampleStart, long sampleCount, MatchResultType type, out long firstResultStartTotalSmpCnt);
        /// <summary>
        /// Because segLogTimeSamplePos is an out parameter, every implementation must assign it,
        /// whatever getSegLogTimeSamplePos holds.
        /// </summary>
        long GetTotalSamplesCount(Search search, bool getSegLogTimeSamplePos, long logTime, MatchResultType type, out long segLogTimeSamplePos);
        // Result
        long GetResultsCountInRangeUsingLogTime(Search search, long startTime, long endTime, MatchResultType type);
        long GetAggregateMatchesForSearchDefinition(Guid searchDefId, ISearchConfig searchConfig,
            MatchResultType resultType);
        IDictionary<SearchDefinition, IList<SearchResultDisplay>> GetDisplaySearchResults(long channelId, long startTime, double dTimePerPixel, long reqStart, long reqEnd, ISearchConfig searchConfig);
        // Report
        ReportGenerationStatus GenerateReport(ISearchConfig searchConfig);
        MatchResult GetMatchResult(Search search, long refLogTime, bool getPrevResult, MatchResultType type);
        MatchResult GetNextMatchResult(Search search, MatchResult refResult, MatchResultType type);
        // Smart Card
        void SmartCardStatusChanged();
        // Review
        void ReviewChangeNotification();
        void InsertMatchSegments(long channelId, Guid searchDefId, IEnumerable<MatchResultSegment> matchResultSegments, ISearchConfig searchConfig);
        /// <summary>
        /// This overload returns segments for every definition on the channel, keyed by definition
        /// Guid and filtered by type. The next one narrows to one definition and a time window and
        /// takes no type.
        /// </summary>
        IDictionary<Guid, IEnumerable<MatchResultSegment>> GetMatchSegments(long channelId, MatchResultType type);
        IEnumerable<MatchResultSegment> GetMatchSegments(long channelId, Guid searchDefId, long startTime, long endTime);
        bool HaveResultsChanged();

        void ConfigurationSaved();
        void ResultsSaved();

        // Service
        void StopSearches();
        void Shutdown();
    }
}
