/*
 * Connects a review host to a search configuration, a search service and an optional viewer
 * window, and serves as one process-wide entry point. GetInstance builds the manager, whose
 * constructor loads a ReviewConfig and creates Security and SearchService from it.
 * SetConfiguration must then load or default the SearchConfig before the notification, UI and
 * result methods use it. Data-change notifications find the searches that read the changed
 * channels, stop them before the change, and queue a data range and restart them afterwards.
 * Result queries, rejections and saves go to SearchService, and the public methods log any
 * exception and rethrow it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using Garrezo.AdvancedSearch.Interfaces;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Models.DomainModel;
using Garrezo.AdvancedSearch.Models.Security;
using Garrezo.AdvancedSearch.Models.Service;
using Garrezo.Logger;

namespace Garrezo.AdvancedSearch {

    /// <summary>
    /// The constructor is private, so instances come only from GetInstance; IDisposable lets
    /// DestroyInstance release the search service.
    /// </summary>
    public class AdvancedSearchManager : IAdvancedSearchManager, IDisposable 
    {
        /// <summary>
        /// Filled by the review object in the constructor; SetConfiguration later reads its
        /// P3Version and uses it to load default and configured searches.
        /// </summary>
        public IReviewConfig ReviewConfig { get; private set; }
        /// <summary>
        /// Null until SetConfiguration runs. GetConfiguration allows for that, but the
        /// notification, UI and result-count methods dereference it, so SetConfiguration has to
        /// come first.
        /// </summary>
        public ISearchConfig SearchConfig { get; private set; }
        public ISearchService SearchService { get; private set; }
        public IGarrezoReview GarrezoReview { get; private set; }
        public ISecurity Security { get; private set; }

        /// <summary>
        /// Per-instance lock taken by the notification and result methods, so stopping, restarting,
        /// querying and rejecting searches do not interleave with each other.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Holds the instance that GetInstance returns until DestroyInstance clears it.
        /// </summary>
        private static IAdvancedSearchManager _advancedSearchManager;
        /// <summary>
        /// Created on the first LaunchUi and kept until CloseUi disposes it; null while no window
        /// has been opened.
        /// </summary>
        private AdvancedSearchViewer _viewer;
        public const int Version = 1;

        public bool IsUiEnabled
        {
            // Reads false while no viewer exists, whatever was last assigned.
            get { return _viewer != null && _viewer.IsUiEnabled; }
            set
            {
                GarrezoLogger.InfoFormat("AdvancedSearchManager :: IsUiEnabled set to {0}", value);
                // With no viewer the value is only logged, so a viewer created later by LaunchUi
                // does not receive it.
                if (_viewer != null)
                {
                    _viewer.IsUiEnabled = value;
                }
            }
        }
        /// <summary>
        /// Steps run in dependency order: LoadReviewConfig fills ReviewConfig before Security and
        /// SearchService are built, and SearchService receives ReviewConfig, the review object and
        /// Security. SearchConfig is not set here.
        /// </summary>
        private AdvancedSearchManager(IGarrezoReview garrezoReview)
        {
            try
            {
                GarrezoLogger.InfoFormat("AdvancedSearchManager :: Constructor called");
                GarrezoReview = garrezoReview;
                ReviewConfig = new ReviewConfig();
                GarrezoReview.LoadReviewConfig(ReviewConfig);
                Security = new Security(GarrezoReview);
                SearchService = new SearchService(ReviewConfig, GarrezoReview, Security);
            } 
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                // A bare throw rethrows the same exception with its stack trace, so callers still
                // see the original failure after it is logged; every catch in this class ends this
                // way.
                throw;
            }
        }
        /// <summary>
        /// Returns the searches, keyed by Id, that read at least one of the given channels and
        /// whose type fits searchType. SearchConfig must already be set.
        /// </summary>
        private IDictionary<Guid, Search> GetSearches(ICollection<long> channelIds, SearchType searchType) 
        {
            Dictionary<Guid, Search> searches = new Dictionary<Guid, Search>();
            foreach (Search search in SearchConfig.GetSearches()) 
            {
                // A search passes when its type equals the request, when its own type is
                // CycleAndLogBased, or when the request is Any. For example, a LogBased request
                // keeps LogBased and CycleAndLogBased searches and skips CycleBased ones.
                if (search.GetSearchType() == searchType
                        || search.GetSearchType() == SearchType.CycleAndLogBased
                        || searchType == SearchType.Any) 
                {
                    bool foundMatch = false;
                    // Channels are looked at across every algorithm entry of the search, not only
                    // its primary channel.
                    foreach (IDictionary<long, Channel> channels in search.AlgoChannelDict.Values) 
                    {
                        foreach (Channel channel in channels.Values) 
                        {
                            if (channelIds.Contains(channel.Id)) 
                            {
                                foundMatch = true;
                                // This leaves only the inner loop; later algorithm entries are
                                // still scanned, but foundMatch stays true once set.
                                break;  
                            }
                        }
                    }
                    // If two searches share an Id, the first one found is kept.
                    if (foundMatch && !searches.ContainsKey(search.Id)) 
                    {
                        searches[search.Id] = search;
                    }
                }
            }
            return searches;
        }
        /// <summary>
        /// Finds the searches that read template data from the given channels, ignoring search
        /// type.
        /// </summary>
        private IDictionary<Guid, Search> GetAffectedTemplateSearches(ICollection<long> channelIds) 
        {
            Dictionary<Guid, Search> searches = new Dictionary<Guid, Search>();
            foreach (Search search in SearchConfig.GetSearches()) 
            {
                bool foundMatch = false;
                // A search is considered only when its definition uses template algorithm indexes
                // and its channel map has an entry under DataTag.Template; only the channels in
                // that entry are matched.
                if (search.SearchDefinition.GetTemplateAgoIndexes().Count > 0 && search.AlgoChannelDict.ContainsKey((int)DataTag.Template)) 
                {
                    foreach (Channel channel in search.AlgoChannelDict[(int)DataTag.Template].Values) 
                    {
                        if (channelIds.Contains(channel.Id)) 
                        {
                            foundMatch = true;
                            break;
                        }
                    }
                }
                if (foundMatch && !searches.ContainsKey(search.Id)) 
                {
                    searches[search.Id] = search;
                }
            }
            return searches;
        }
        /// <summary>
        /// Maps a data type to the search type used as a filter: BeatData gives CycleBased, AvgData
        /// gives LogBased, Both gives Any, and any other value gives CycleAndLogBased.
        /// </summary>
        private static SearchType GetSearchType(DataType dataType) 
        {
            SearchType searchType = SearchType.CycleAndLogBased;
            switch (dataType) 
            {
                case DataType.BeatData:
                    searchType = SearchType.CycleBased;
                    break;
                case DataType.AvgData:
                    searchType = SearchType.LogBased;
                    break;
                case DataType.Both:
                    searchType = SearchType.Any;
                    break;
            }
            return searchType;
        }
        /// <summary>
        /// The first call creates the manager; later calls return it and ignore their argument
        /// until DestroyInstance clears it.
        /// </summary>
        public static IAdvancedSearchManager GetInstance(IGarrezoReview garrezoReview)
        {
            GarrezoLogger.InfoFormat("AdvancedSearchManager :: GetInstance called");
            return _advancedSearchManager ?? (_advancedSearchManager = new AdvancedSearchManager(garrezoReview));
        }
        /// <summary>
        /// Disposes the current manager and clears the field, so the next GetInstance builds a new
        /// one with fresh services.
        /// </summary>
        public static void DestroyInstance() 
        {
            GarrezoLogger.InfoFormat("AdvancedSearchManager :: DestroyInstance called");
            ((AdvancedSearchManager)_advancedSearchManager).Dispose();
            _advancedSearchManager = null;
        }
        /// <summary>
        /// Static and independent of any manager instance; it returns the dictionary held by the
        /// DefaultTemplateDefinitions singleton.
        /// </summary>
        public static IDictionary<Guid, string> GetTemplateTags()
        {
            try
            {
                GarrezoLogger.InfoFormat("AdvancedSearchManager :: GetTemplateTags called");
                return DefaultTemplateDefinitions.GetInstance().TemplateDictionary;
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }
        /// <summary>
        /// Looks the name up in the same DefaultTemplateDefinitions singleton; no manager instance
        /// is needed.
        /// </summary>
        public static string GetTemplateTagName(Guid guid)
        {
            try
            {
                GarrezoLogger.InfoFormat("AdvancedSearchManager :: GetTemplateTagName called");
                return DefaultTemplateDefinitions.GetInstance().GetTemplateName(guid);
            } 
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }
        /// <summary>
        /// Converts a stored configuration through a SearchConfig. It is initialised as Garrezo6X
        /// with no original text, and then Upgrade remaps channel indexes to ids through
        /// channelIndexToIdMap. Null or empty input is returned unchanged.
        /// </summary>
        public static string UpgradeConfiguration(string config, IDictionary<int, long> channelIndexToIdMap) 
        {
            try
            {
                GarrezoLogger.InfoFormat("AdvancedSearchManager :: UpgradeConfiguration called");
                // Checked before any XML is parsed, so a null input comes back as null and an
                // empty one as empty.
                if (string.IsNullOrEmpty(config)) 
                {
                    return config;
                }
                using (var textReader = new StringReader(config))
                {
                    using (var reader = new XmlTextReader(textReader))
                    {
                        // The reader rejects DTDs and resolves no external resources before the
                        // configuration is deserialised.
                        reader.DtdProcessing = DtdProcessing.Prohibit;
                        reader.XmlResolver = null;
                        var searchConfig = (SearchConfig)new DataContractSerializer(typeof(SearchConfig)).ReadObject(reader);
                        searchConfig.Initialize(GarrezoVersion.Garrezo6X, null);
                        searchConfig.Upgrade(channelIndexToIdMap);
                        return searchConfig.GetConfiguration();    
                    }
                }
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }
    
        /// <summary>
        /// Replaces SearchConfig with a new object, either defaults built from ReviewConfig or one
        /// deserialised from the given XML.
        /// </summary>
        public void SetConfiguration(string config)
        {
            try
            {
                GarrezoLogger.InfoFormat("AdvancedSearchManager :: SetConfiguration called");
                if (string.IsNullOrEmpty(config))
                {
                    // Null and empty input both lead here. The defaults come from ReviewConfig,
                    // which the constructor already loaded.
                    SearchConfig = new SearchConfig();
                    SearchConfig.LoadDefaults(ReviewConfig);
                }
                else
                {
                    using (var textReader = new StringReader(config))
                    {
                        using (var reader = new XmlTextReader(textReader))
                        {
                            // Same reader settings as UpgradeConfiguration: DTDs are rejected and
                            // no resolver is used.
                            reader.DtdProcessing = DtdProcessing.Prohibit;
                            reader.XmlResolver = null;
                            var serializer = new DataContractSerializer(typeof(SearchConfig));
                            SearchConfig = (SearchConfig)serializer.ReadObject(reader);
                        }
                    }
                }
                // Runs for both branches after SearchConfig is assigned. Initialize gets the
                // version from ReviewConfig and the raw string, which is null or empty in the
                // default branch. Searches are loaded and template names are scanned only after
                // that.
                SearchConfig.Initialize(ReviewConfig.P3Version, config);
                SearchConfig.LoadSearches(ReviewConfig);
                SearchConfig.ScanTemplateNames();
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }
        public bool HasConfigurationChanged()
        {
            try
            {
                GarrezoLogger.InfoFormat("AdvancedSearchManager :: HasConfigurationChanged called");
                // Delegates entirely to SearchConfig and throws if SetConfiguration has not run
                // yet.
                return SearchConfig.HasConfigurationChanged();
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }
   
        public string GetConfiguration()
        {
            try
            {
                GarrezoLogger.InfoFormat("AdvancedSearchManager :: GetConfiguration called");
                // Yields an empty string rather than throwing when no configuration has been set.
                return SearchConfig != null ? SearchConfig.GetConfiguration() : string.Empty;
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }
        public void ConfigurationSaved() 
        {
            try
            {
                GarrezoLogger.InfoFormat("AdvancedSearchManager :: ConfigurationSaved called");
                // Both the configuration and the search service are told of the save, with the
                // configuration first.
                SearchConfig.ConfigurationSaved();
                SearchService.ConfigurationSaved();
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }
        public bool LaunchUi(IntPtr hParent)
        {
            try
            {
                GarrezoLogger.InfoFormat("AdvancedSearchManager :: LaunchUi called");
                // The viewer is reused across LaunchUi calls until CloseUi; it is built from the
                // SearchConfig current at that moment.
                if (_viewer == null) 
                {
                    _viewer = new AdvancedSearchViewer(SearchConfig, ReviewConfig, GarrezoReview, SearchService);
                }
                var res = _viewer.Open(hParent);
                GarrezoLogger.InfoFormat("AdvancedSearchManager :: end of LaunchUi");
                return res;
            }
            catch (Exception ex)
            {
                // Failures here are logged at error level rather than fatal, unlike the other
                // methods, and are still rethrown.
                GarrezoLogger.Error("Exception thrown in AdvancedSearchManager :: LaunchUi");
                GarrezoLogger.Error(ex.ToString());
                throw;
            } 
        }
        public bool CloseUi()
        {
            try
            {
                GarrezoLogger.InfoFormat("AdvancedSearchManager :: CloseUi called");
                // Reports success when no viewer is open, so CloseUi can be called repeatedly.
                var res = true;
                if (_viewer != null) 
                {
                    res = _viewer.Close();
                    // The viewer is disposed right after Close, whatever Close returned.
                    _viewer.Dispose();
                }
                // Clearing the field makes the next LaunchUi build a new viewer.
                _viewer = null;
                return res;
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }
        public void OnReviewChangeNotification() 
        {
            try
            {
                lock (_lock)
                {
                    GarrezoLogger.InfoFormat("AdvancedSearchManager :: OnReviewChangeNotification called");
                    // Runs under the lock so the service is not notified while a data-change or
                    // result call is in progress.
                    SearchService.ReviewChangeNotification();
                }
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }
        /// <summary>
        /// First half of a data update: finds the searches reading the changed channels with a
        /// fitting type, and stops them in the order OrganizeSearches returns. OnDataChanged is the
        /// matching second half.
        /// </summary>
        public void OnDataChanging(IList<long> channelIds, DataType dataType) 
        {
            try
            {
                lock (_lock)
                {
                    GarrezoLogger.InfoFormat("AdvancedSearchManager :: OnDataChanging called");
                    // With dataType Both the type becomes Any, so every search that reads one of
                    // the channels is stopped.
                    var searchType = GetSearchType(dataType);
                    var searches = GetSearches(channelIds, searchType);
                    foreach (Search search in SearchConfig.OrganizeSearches(searches.Values.ToList(), false))
                    {
                        SearchService.StopSearch(search);
                    }
                }
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }   
        /// <summary>
        /// Second half of a data update. Each affected search gets a data range to process and is
        /// restarted, in the order OrganizeSearches returns with its flag set to true.
        /// </summary>
        public void OnDataChanged(IList<long> channelIds, DataType dataType, DataRange dataRange) 
        {
            try
            {
                lock (_lock)
                {
                    GarrezoLogger.InfoFormat("AdvancedSearchManager :: OnDataChanged called");
                    SearchType searchType = GetSearchType(dataType);
                    IDictionary<Guid, Search> searches = GetSearches(channelIds, searchType);
                    foreach (Search search in SearchConfig.OrganizeSearches(searches.Values.ToList(), true))
                    {
                        // The caller's dataRange is relabelled with the channel this search reads.
                        // The primary channel is used if it changed; otherwise the first
                        // associated non-primary channel that changed is used. If neither matches,
                        // ChannelId keeps whatever value it already had.
                        if (channelIds.Contains(search.PrimaryChannel.Id))
                        {
                            dataRange.ChannelId = search.PrimaryChannel.Id;
                        }
                        else
                        {
                            foreach (long channelId in search.GetAllAssociatedChannels())
                            {
                                if (channelId != search.PrimaryChannel.Id && channelIds.Contains(channelId))
                                {
                                    dataRange.ChannelId = channelId;
                                    break;
                                }
                            }
                        }
                        // Searches with a series clause get a new range covering the whole channel
                        // instead of the changed range; the caller's range is not added for them.
                        if (search.SearchDefinition.HasSeriesClause())
                        {
                            search.AddDataRange(new DataRange { ChannelId = dataRange.ChannelId, RangeType = DataRangeType.EntireRange });
                        }
                        else
                        {
                            // The same dataRange object is passed to each search here, with
                            // ChannelId set for that search.
                            search.AddDataRange(dataRange);
                        }

                        // The search is stopped before it is started again, even though
                        // OnDataChanging may already have stopped it.
                        SearchService.StopSearch(search);
                        SearchService.StartSearch(search, SearchConfig);
                    }
                }
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }
        /// <summary>
        /// First half of a template update: stops the searches whose template channels include one
        /// of the given ids.
        /// </summary>
        public void OnTemplateDataChanging(IList<long> channelIds) 
        {
            try
            {
                lock (_lock)
                {
                    GarrezoLogger.InfoFormat("AdvancedSearchManager :: OnTemplateDataChanging called");
                    var searches = GetAffectedTemplateSearches(channelIds);
                    foreach (Search search in SearchConfig.OrganizeSearches(searches.Values.ToList(), false))
                    {
                        SearchService.StopSearch(search);
                    }
                }
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }
        /// <summary>
        /// Second half of a template update. No StopSearch is called here, since stopping was done
        /// in OnTemplateDataChanging.
        /// </summary>
        public void OnTemplateDataChanged(IList<long> channelIds) 
        {
            try
            {
                lock (_lock)
                {
                    GarrezoLogger.InfoFormat("AdvancedSearchManager :: OnTemplateDataChanged called");
                    var searches = GetAffectedTemplateSearches(channelIds);
                    foreach (Search search in SearchConfig.OrganizeSearches(searches.Values.ToList(), true))
                    {
                        // Template changes always queue the entire range of the primary channel,
                        // whichever template channel changed.
                        search.AddDataRange(new DataRange { ChannelId = search.PrimaryChannel.Id, RangeType = DataRangeType.EntireRange });
                        SearchService.StartSearch(search, SearchConfig);
                    }
                }
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }

        public IEnumerable<MatchResultSegment> GetSearchResults(long channelId, Guid searchDefId, long startTime, long endTime)
        {
            try
            {
                lock (_lock)
                {
                    GarrezoLogger.InfoFormat(
                        "AdvancedSearchManager :: GetSearchResults called for channelId: {0}, searchDefId: {1}, startTime: {2}, endTime: {3}",
                        channelId, searchDefId, startTime, endTime);
                    // The lock is held only while the service call runs.
                    return SearchService.GetMatchSegments(channelId, searchDefId, startTime, endTime);
                }
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }

        public IList<SearchDefinition> GetDisplayableSearches(long channelId)
        {
            try
            {
                lock (_lock)
                {
                    GarrezoLogger.InfoFormat("AdvancedSearchManager :: GetDisplayableSearches called for channelId: {0}", channelId);
                    // Reads from SearchConfig under the same lock that the data-change methods
                    // hold while restarting searches.
                    return SearchConfig.GetDisplayableSearchDefinitions(channelId);
                }
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }
        public IDictionary<SearchDefinition, IList<SearchResultDisplay>> GetDisplaySearchResults(long channelId, long startTime, 
            double dTimePerPixel, long reqStart, long reqEnd) 
        {
            try
            {
                lock (_lock)
                {
                    // Passes the current SearchConfig with the display window parameters; this
                    // call is not logged on entry.
                    return SearchService.GetDisplaySearchResults(channelId, startTime, dTimePerPixel, reqStart, reqEnd, SearchConfig);
                }
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }
        public void RejectSearchResults(long channelId, Guid searchDefId, RejectRangeType rangeType, long startTime, long endTime) 
        {
            try
            {
                lock (_lock)
                {
                    GarrezoLogger.InfoFormat("AdvancedSearchManager :: RejectSearchResults called for channelId: {0}, searchDefId: {1}, rangeType: {2}, startTime: {3}, endTime: {4}", 
                        channelId, searchDefId, rangeType, startTime, endTime);
                    // SearchConfig is passed along so the service can apply the rejection to the
                    // configured search.
                    SearchService.RejectSearchResults(channelId, searchDefId, rangeType, startTime, endTime, SearchConfig);
                }
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }
        public void SmartCardStatusChanged(long permittedFeatures1, long permittedFeatures2, long permittedFeatures3)
        {
            try
            {
                GarrezoLogger.InfoFormat("AdvancedSearchManager :: SmartCardStatusChanged called");
                lock (_lock)
                {
                    // Within one lock hold, the new feature bits are stored in Security before
                    // SearchService is notified of the change.
                    Security.Update(permittedFeatures1, permittedFeatures2, permittedFeatures3);
                    SearchService.SmartCardStatusChanged();
                }
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }
        public void LoadMatchSegments(long channelId, Guid searchDefId, int version, IEnumerable<MatchResultSegment> matchSegments) 
        {
            try
            {
                lock (_lock)
                {
                    GarrezoLogger.InfoFormat("AdvancedSearchManager :: LoadMatchSegments called");
                    // Inserts previously stored segments for one channel and search definition;
                    // the version argument is not passed on.
                    SearchService.InsertMatchSegments(channelId, searchDefId, matchSegments, SearchConfig);
                }
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }
        public IDictionary<Guid, IEnumerable<MatchResultSegment>> GetMatchSegments(long channelId, MatchResultType type) 
        {
            try
            {
                lock (_lock)
                {
                    GarrezoLogger.InfoFormat("AdvancedSearchManager :: GetMatchSegments called");
                    // Returns segments grouped by search definition Id for one channel and result
                    // type.
                    return SearchService.GetMatchSegments(channelId, type);
                }
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }    
        public long GetMatchResultsCount(long channelId, Guid searchDefId, MatchResultType type) 
        {
            try
            {
                lock (_lock)
                {
                    GarrezoLogger.InfoFormat("AdvancedSearchManager :: GetMatchResultsCount called");
                    // The search is looked up by channel and definition; when none exists the
                    // count is 0 and the service is not called.
                    var search = SearchConfig.GetSearch(channelId, searchDefId);
                    return search != null ? SearchService.GetMatchResultsCount(search, type) : 0;
                }
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }
        public bool HaveResultsChanged()
        {
            try
            {
                GarrezoLogger.InfoFormat("AdvancedSearchManager :: HaveResultsChanged called");
                lock (_lock)
                {
                    // Taken under the lock so the answer is not read while searches are being
                    // restarted.
                    return SearchService.HaveResultsChanged();
                }
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }
        public void ResultsSaved()
        {
            try
            {
                GarrezoLogger.InfoFormat("AdvancedSearchManager :: ResultsSaved called");
                // Acknowledges a save to SearchService; unlike most result calls this one does not
                // take the lock.
                SearchService.ResultsSaved();
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }
        public void Shutdown()
        {
            try
            {
                lock (_lock)
                {
                    GarrezoLogger.InfoFormat("AdvancedSearchManager :: Shutdown called");
                    // Stops the service under the lock. It is separate from Dispose, which
                    // DestroyInstance calls.
                    SearchService.Shutdown();
                }
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }
        public void Dispose()
        {
            try
            {
                GarrezoLogger.InfoFormat("AdvancedSearchManager :: Dispose called");
                // Disposes only SearchService; the viewer is released through CloseUi.
                SearchService.Dispose();
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }
    }
}
