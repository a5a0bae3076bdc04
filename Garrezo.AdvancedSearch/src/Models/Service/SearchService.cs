using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Garrezo.AdvancedSearch.Interfaces;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Models.DataAccess;
using Garrezo.AdvancedSearch.Models.DomainModel;
using Garrezo.AdvancedSearch.Models.Engine;
using Garrezo.AdvancedSearch.Models.Security;
using Garrezo.Logger;

namespace Garrezo.AdvancedSearch.Models.Service
{
    /// <summary>
    /// The hub between the host entry points, the UI and the models: it owns the search engine (one task thread
    /// per running search) and the results manager (one SQLite results store per channel and search definition),
    /// runs searches, hands out and changes their results, builds the report and relays the host's notifications.
    /// </summary>
    public class SearchService : ISearchService
    {
        /// <summary>
        /// Folder of the per-search results stores (*.MatchResults), emptied of old stores at start.
        /// </summary>
        public static readonly string ResultsDirectory = Path.Combine(Path.GetTempPath(), "Garrezo.AdvancedSearch");

        private readonly object _lock = new object();
        private readonly IReviewConfig _reviewConfig;
        private readonly IGarrezoReview _garrezoReview;
        private readonly ISecurity _security;
        private readonly ISearchEngine _searchEngine;
        private readonly ISearchResultsManager _searchResultsManager;
        private bool _haveResultsChanged;

        public event EventHandler ReviewChangeNotificationEvent;
        public event EventHandler SmartCardStatusChangedEvent;
        public event EventHandler<SearchEventArgs> SearchStatusChanged;
        public event EventHandler<SearchEventArgs> SearchResultsChanged;
        public event EventHandler ConfigurationSavedEvent;
        public event EventHandler ResultsSavedEvent;

        public SearchService(IReviewConfig reviewConfig, IGarrezoReview garrezoReview, ISecurity security)
        {
            _reviewConfig = reviewConfig;
            _garrezoReview = garrezoReview;
            _security = security;
            Directory.CreateDirectory(ResultsDirectory);
            _searchEngine = new SearchEngine(reviewConfig, garrezoReview);
            _searchResultsManager = new SearchResultsManager(ResultsDirectory);
        }

        #region Security
        public bool IsFeaturePermitted(EControlledFeatures feature)
        {
            return _security.IsFeaturePermitted(feature);
        }
        #endregion

        #region Search
        /// <summary>
        /// Gives the search its results store and starts it.
        /// </summary>
        public void AddSearch(Search search, ISearchConfig searchConfig)
        {
            _searchResultsManager.AddSearchResultsRespository(search.PrimaryChannel.Id, search.SearchDefinition, OnSearchResultsChanged);
            StartSearch(search, searchConfig);
        }

        /// <summary>
        /// Runs the search on its own task. The searches its clauses name (on the same channel) are handed in
        /// with their stores, so the task waits for them and reads their results.
        /// </summary>
        public void StartSearch(Search search, ISearchConfig searchConfig)
        {
            var repository = _searchResultsManager.GetSearchResultsRepository(search);
            if (repository == null)
            {
                GarrezoLogger.WarningFormat("SearchService :: StartSearch no results store for search {0}", search.Id);
                return;
            }
            var baseSearches = new Dictionary<Guid, Search>();
            var baseRepositories = new Dictionary<Guid, ISearchResultsRepository>();
            foreach (var searchDefId in search.SearchDefinition.GetAssociatedSearchDefinitionIds())
            {
                var baseSearch = searchConfig.GetSearch(search.PrimaryChannel.Id, searchDefId);
                if (baseSearch == null)
                {
                    continue;
                }
                baseSearches[searchDefId] = baseSearch;
                baseRepositories[searchDefId] = _searchResultsManager.GetSearchResultsRepository(baseSearch);
            }
            // A task still running for this search is stopped first; the engine holds one task per search.
            _searchEngine.ShutdownTask(search.Id);
            _searchEngine.AddTask(search, repository, baseSearches, baseRepositories, OnSearchStatusChanged);
        }

        public void StopSearch(Search search)
        {
            _searchEngine.ShutdownTask(search.Id);
        }

        public void RemoveSearch(Search search)
        {
            StopSearch(search);
            if (_searchResultsManager.GetSearchResultsRepository(search) != null)
            {
                _searchResultsManager.RemoveSearchResultsRespository(search);
                SetResultsChanged();
            }
        }

        public void InvalidateSearch(Search search)
        {
            StopSearch(search);
            if (_searchResultsManager.GetSearchResultsRepository(search) != null)
            {
                _searchResultsManager.InvalidateSearchResultsRespository(search);
                SetResultsChanged();
            }
        }

        /// <summary>
        /// Rejects the matches at the given log times; the searches built on this one run again.
        /// </summary>
        public void RejectSearchResults(Search search, IList<long> logTimes, ISearchConfig searchConfig)
        {
            var repository = _searchResultsManager.GetSearchResultsRepository(search);
            if (repository == null)
            {
                return;
            }
            repository.RejectResults(logTimes);
            RestartDecendentSearches(search, searchConfig);
        }

        /// <summary>
        /// Host request: rejects the match starting at startTime (Single) or the matches in the range (Multi);
        /// when any was rejected, the searches built on this one run again.
        /// </summary>
        public void RejectSearchResults(long channelId, Guid searchDefId, RejectRangeType rangeType, long startTime, long endTime, ISearchConfig searchConfig)
        {
            var repository = _searchResultsManager.GetSearchResultsRepository(channelId, searchDefId);
            var search = searchConfig.GetSearch(channelId, searchDefId);
            if (repository == null || search == null)
            {
                return;
            }
            repository.RejectResults(rangeType, startTime, endTime, rejected => RestartDecendentSearches(search, searchConfig));
        }

        public void DeleteSearchResults(Search search, IList<long> logTimes, ISearchConfig searchConfig)
        {
            var repository = _searchResultsManager.GetSearchResultsRepository(search);
            if (repository == null)
            {
                return;
            }
            repository.DeleteResults(logTimes);
            RestartDecendentSearches(search, searchConfig);
        }

        private void RestartDecendentSearches(Search baseSearch, ISearchConfig searchConfig)
        {
            foreach (var search in searchConfig.OrganizeSearches(searchConfig.GetDecendentSearches(baseSearch), true))
            {
                if (search.Id == baseSearch.Id)
                {
                    continue;
                }
                StopSearch(search);
                search.AddDataRange(new DataRange { ChannelId = search.PrimaryChannel.Id, RangeType = DataRangeType.EntireRange });
                StartSearch(search, searchConfig);
            }
        }

        public void SetSearchSortInfo(Search search, string sortColumn, ListSortDirection sortDirection)
        {
            _searchResultsManager.GetSearchResultsRepository(search)?.SetSortInfo(sortColumn, sortDirection);
        }

        public long GetMatchResultsCount(Search search, MatchResultType type)
        {
            var repository = _searchResultsManager.GetSearchResultsRepository(search);
            if (repository == null)
            {
                return 0;
            }
            return type == MatchResultType.Rejected ? repository.RejectedResultsCount : repository.AcceptedResultsCount;
        }

        public IList<MatchResult> GetMatchResults(Search search, long startIndex, long count, MatchResultType type, out long totalMatchResultsCount)
        {
            totalMatchResultsCount = 0;
            var repository = _searchResultsManager.GetSearchResultsRepository(search);
            return repository?.GetMatchResults(startIndex, count, type, out totalMatchResultsCount);
        }

        public long GetMatchResultIndex(Search search, long logTime, MatchResultType type)
        {
            var repository = _searchResultsManager.GetSearchResultsRepository(search);
            return repository?.GetMatchResultIndex(logTime, type) ?? -1;
        }

        public IList<MatchResult> GetMatchResultsInSampleRange(Search search, long sampleStart, long sampleCount, MatchResultType type, out long firstResultStartTotalSmpCnt)
        {
            firstResultStartTotalSmpCnt = 0;
            var repository = _searchResultsManager.GetSearchResultsRepository(search);
            return repository?.GetMatchResultsInSampleRange(search.PrimaryChannel.GetNsPerSample(), sampleStart, sampleCount, type, out firstResultStartTotalSmpCnt);
        }

        public long GetTotalSamplesCount(Search search, bool getSegLogTimeSamplePos, long logTime, MatchResultType type, out long segLogTimeSamplePos)
        {
            segLogTimeSamplePos = 0;
            var repository = _searchResultsManager.GetSearchResultsRepository(search);
            if (repository == null)
            {
                return 0;
            }
            return repository.GetTotalSamplesCount(search.PrimaryChannel.GetNsPerSample(), getSegLogTimeSamplePos, logTime, type, out segLogTimeSamplePos);
        }
        #endregion

        #region Result
        public long GetResultsCountInRangeUsingLogTime(Search search, long startTime, long endTime, MatchResultType type)
        {
            var repository = _searchResultsManager.GetSearchResultsRepository(search);
            return repository?.GetResultsCountInRangeUsingLogTime(startTime, endTime, type) ?? 0;
        }

        /// <summary>
        /// Total matches of one search definition over every channel it is associated with.
        /// </summary>
        public long GetAggregateMatchesForSearchDefinition(Guid searchDefId, ISearchConfig searchConfig, MatchResultType resultType)
        {
            return searchConfig.GetSearches().Where(s => s.SearchDefinition.Id == searchDefId).Sum(s => GetMatchResultsCount(s, resultType));
        }

        public IDictionary<SearchDefinition, IList<SearchResultDisplay>> GetDisplaySearchResults(long channelId, long startTime, double dTimePerPixel, long reqStart, long reqEnd, ISearchConfig searchConfig)
        {
            var displayResults = new Dictionary<SearchDefinition, IList<SearchResultDisplay>>();
            foreach (var searchDefinition in searchConfig.GetDisplayableSearchDefinitions(channelId))
            {
                var repository = _searchResultsManager.GetSearchResultsRepository(channelId, searchDefinition.Id);
                if (repository != null)
                {
                    displayResults[searchDefinition] = repository.GetDisplaySearchResults(startTime, dTimePerPixel, reqStart, reqEnd, _garrezoReview);
                }
            }
            return displayResults;
        }
        #endregion

        #region Report
        /// <summary>
        /// Writes the Excel report to the file the report configuration names.
        /// </summary>
        public ReportGenerationStatus GenerateReport(ISearchConfig searchConfig)
        {
            var report = new Report.Report(searchConfig, _reviewConfig, _garrezoReview, _searchResultsManager);
            report.GenerateReport_SL();
            return report.Status;
        }

        public MatchResult GetMatchResult(Search search, long refLogTime, bool getPrevResult, MatchResultType type)
        {
            return _searchResultsManager.GetSearchResultsRepository(search)?.GetMatchResult(refLogTime, getPrevResult, type);
        }

        public MatchResult GetNextMatchResult(Search search, MatchResult refResult, MatchResultType type)
        {
            return _searchResultsManager.GetSearchResultsRepository(search)?.GetNextMatchResult(refResult, type);
        }
        #endregion

        #region Notifications
        public void SmartCardStatusChanged()
        {
            SmartCardStatusChangedEvent?.Invoke(this, EventArgs.Empty);
        }

        public void ReviewChangeNotification()
        {
            ReviewChangeNotificationEvent?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Host hands in the matches it saved with the review: they go into the search's store.
        /// </summary>
        public void InsertMatchSegments(long channelId, Guid searchDefId, IEnumerable<MatchResultSegment> matchResultSegments, ISearchConfig searchConfig)
        {
            var search = searchConfig.GetSearch(channelId, searchDefId);
            if (search == null)
            {
                GarrezoLogger.WarningFormat("SearchService :: InsertMatchSegments no search for channel {0}, search definition {1}", channelId, searchDefId);
                return;
            }
            _searchResultsManager.AddSearchResultsRespository(channelId, search.SearchDefinition, OnSearchResultsChanged);
            _searchResultsManager.GetSearchResultsRepository(channelId, searchDefId).InsertMatchSegments(matchResultSegments);
        }

        public IDictionary<Guid, IEnumerable<MatchResultSegment>> GetMatchSegments(long channelId, MatchResultType type)
        {
            var segments = new Dictionary<Guid, IEnumerable<MatchResultSegment>>();
            var repositories = _searchResultsManager.GetSearchResultsRepositories(channelId);
            if (repositories != null)
            {
                foreach (var kvp in repositories.ToList())
                {
                    segments[kvp.Key] = kvp.Value.GetMatchSegments(type);
                }
            }
            return segments;
        }

        /// <summary>
        /// Accepted matches of one search in a time range; -1 for a bound means unbounded.
        /// </summary>
        public IEnumerable<MatchResultSegment> GetMatchSegments(long channelId, Guid searchDefId, long startTime, long endTime)
        {
            var repository = _searchResultsManager.GetSearchResultsRepository(channelId, searchDefId);
            if (repository == null)
            {
                return Enumerable.Empty<MatchResultSegment>();
            }
            return repository.GetMatchSegments(MatchResultType.Accepted, startTime == -1 ? long.MinValue : startTime, endTime == -1 ? long.MaxValue : endTime);
        }

        public bool HaveResultsChanged()
        {
            lock (_lock)
            {
                return _haveResultsChanged;
            }
        }

        public void ConfigurationSaved()
        {
            ConfigurationSavedEvent?.Invoke(this, EventArgs.Empty);
        }

        public void ResultsSaved()
        {
            lock (_lock)
            {
                _haveResultsChanged = false;
            }
            ResultsSavedEvent?.Invoke(this, EventArgs.Empty);
        }

        private void SetResultsChanged()
        {
            lock (_lock)
            {
                _haveResultsChanged = true;
            }
        }

        private void OnSearchStatusChanged(long channelId, Guid searchDefId)
        {
            SetResultsChanged();
            SearchStatusChanged?.Invoke(this, new SearchEventArgs(channelId, searchDefId));
        }

        private void OnSearchResultsChanged(long channelId, Guid searchDefId)
        {
            SetResultsChanged();
            SearchResultsChanged?.Invoke(this, new SearchEventArgs(channelId, searchDefId));
        }
        #endregion

        #region Service
        public void StopSearches()
        {
            _searchEngine.Shutdown();
        }

        public void Shutdown()
        {
            StopSearches();
            _searchResultsManager.Clear();
        }

        public void Dispose()
        {
            _searchEngine.Dispose();
            _searchResultsManager.Dispose();
        }
        #endregion
    }
}
