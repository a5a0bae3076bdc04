using System;
using System.Collections.Generic;
using Garrezo.AdvancedSearch.Models.DomainModel;
using Garrezo.AdvancedSearch.Controls;

namespace Garrezo.AdvancedSearch.Models.Configuration
{
    /// <summary>
    /// SearchConfig interface
    /// </summary>
    public interface ISearchConfig
    {
        /// <summary>
        /// The length in ms of each bin to use in a histogram
        /// </summary>
        int BinLength { get; set; }

        /// <summary>
        /// The percentage threshold used to decide whether a cycle is indexed
        /// or not to use for the histograms
        /// </summary>
        int DataPercentage { get; set; }

        /// <summary>
        /// Whether histogram time axis is to be drawn on the histogram results
        /// </summary>
        bool ShowHistogramTimeAxis { get; set; }
        
        /// <summary>
        /// Report configuration
        /// </summary>
        ReportConfig ReportConfig { get; set; }

        /// <summary>
        /// Window Rect
        /// </summary>
        int WindowLeft { get; set; }
        /// <summary>
        /// Together with WindowLeft, these give the saved window rectangle in pixels.
        /// </summary>
        int WindowTop { get; set; }
        int WindowWidth { get; set; }
        int WindowHeight { get; set; }

        /// <summary>
        /// Load config data from xml string
        /// </summary>
        /// <param name="p3Version"></param>
        /// <param name="config"></param>
        void Initialize(GarrezoVersion p3Version, string config);

        /// <summary>
        /// Provide default data
        /// </summary>
        /// <param name="reviewConfig"></param>
        void LoadDefaults(IReviewConfig reviewConfig);

        /// <summary>
        /// Load the search config from the advsrch file (in review)
        /// </summary>
        void LoadSearches(IReviewConfig reviewConfig);

        /// <summary>
        /// Return xml configuration (root node = SearchConfig)
        /// </summary>
        /// <returns></returns>
        string GetConfiguration();

        /// <summary>
        /// Return true if search configuration changed, false otherwise
        /// </summary>
        /// <returns></returns>
        bool HasConfigurationChanged();

        /// <summary>
        /// Save the configuration changes
        /// </summary>
        void ConfigurationSaved();

        /// <summary>
        /// Returns a search definition with the specified name in Search Configuration.
        /// </summary>
        /// <param name="searchDefId"></param>
        /// <returns>The first search definition associated with the name. Null if not found.</returns>
        SearchDefinition GetSearchDefinition(Guid searchDefId);

        /// <summary>
        /// Get List of search definitions that can be used by this User/Review combination
        /// </summary>
        /// <param name="reviewConfig"></param>
        /// <returns></returns>
        IList<SearchDefinition> GetValidSearchDefinitions(IReviewConfig reviewConfig);

        /// <summary>
        /// Get list of search definitions that are not linked in the SearchConfig
        /// that get passed in, exluding the one with given search id, if any. If the search definition
        /// being passed in has search definition associations, it is not excluded.
        /// </summary>
        /// <param name="reviewConfig"></param>
        /// <param name="searchDef"></param>
        /// <param name="excludeSearchId"></param>
        /// <returns></returns>
        IList<SearchDefinition> GetIndependentSearchDefinitions(IReviewConfig reviewConfig, SearchDefinition searchDef, Guid excludeSearchId);

        /// <summary>
        /// Gets the aggregate search status for the search definition and its associated search definitions.
        /// This same search definition may be tied to multiple search definitions, thus the aggregate may differ
        /// from the search definitions status
        /// </summary>
        /// <param name="searchDefId"></param>
        /// <returns></returns>
        SearchStatus GetAggregateStatusForSearchDefinition(Guid searchDefId);

        /// <summary>
        /// Return list of associated search definitions
        /// </summary>
        /// <returns></returns>
        IList<SearchDefinition> GetAssociatedSearchDefinitions();

        /// <summary>
        /// Gets a list of search definitions that are tied to the search definition provided
        /// </summary>
        /// <param name="searchDefinition">Search Definition used to find children</param>
        /// <param name="includeParentSearchDef">True to include the search definition provided, false otherwise</param>
        /// <returns>List of child search definitions tied to the search definition provided, empty if none found</returns>
        IList<SearchDefinition> GetDecendentSearchDefinitions(SearchDefinition searchDefinition, bool includeParentSearchDef);

        /// <summary>
        /// Orders the list of searches <see cref="SearchDefinition"/> based on their association.
        /// </summary>
        /// <param name="searchDefs"></param>
        /// <param name="isBaseSearchDefFirst"></param>
        /// <returns></returns>
        IList<SearchDefinition> OrganizeSearchDefinitions(IList<SearchDefinition> searchDefs, bool isBaseSearchDefFirst);

        /// <summary>
        /// Determines whether or not the search definition has an association. This information is based off
        /// the search definition version file, loaded in Review.
        /// </summary>
        /// <param name="searchDefId"></param>
        /// <returns></returns>
        bool IsSearchDefinitionAssociated(Guid searchDefId);

        /// <summary>
        /// Return active search definitions
        /// </summary>
        /// <returns></returns>
        IList<SearchDefinition> GetActiveSearchDefinitions();

        /// <summary>
        /// Return definitions
        /// </summary>
        /// <returns></returns>
        IList<SearchDefinition> GetSearchDefinitions();

        /// <summary>
        /// </summary>
        /// <param name="channelId"></param>
        /// <returns></returns>
        IList<SearchDefinition> GetDisplayableSearchDefinitions(long channelId);

        /// <summary>
        /// Register Search Definition
        /// </summary>
        /// <param name="searchDefinition"></param>
        void AddSearchDefinition(SearchDefinition searchDefinition);

     	/// <summary>
        /// </summary>
        /// <param name="searchDefinition"></param>
        void RemoveSearchDefinition(SearchDefinition searchDefinition);

        /// <summary>
        /// GetValidChannelAssociatedSearchDefinitions
        /// For a given channel, lists all searchids that have associations.
        /// This includes invalid association lists, and should check whether the search
        /// ids exist in channel's searchdef list.
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="reviewConfig"></param>
        /// <returns></returns>
        IList<Guid> GetValidChannelAssociatedSearchDefinitions(long channelId, IReviewConfig reviewConfig);

        /// <summary>
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="searchDefId"></param>
        /// <returns></returns>
        bool IsChannelSearchDefinitionAssociationPartOfConfig(long channelId, Guid searchDefId);

        /// <summary>
        /// Register Search
        /// </summary>
        /// <param name="search"></param>
        void AddSearch(Search search);

        /// <summary>
        /// </summary>
        /// <param name="search"></param>
        void RemoveSearch(Search search);

        /// <summary>
        /// </summary>
        /// <param name="searchId"></param>
        /// <returns></returns>
        Search GetSearch(Guid searchId);

        /// <summary>
        /// Get associated search for a channel
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="searchDefId"></param>
        /// <returns></returns>
        Search GetSearch(long channelId, Guid searchDefId);

        /// <summary>
        /// Get specific search associated with a channel
        /// </summary>
        /// <param name="channelId"></param>
        /// <returns></returns>
        IList<Search> GetSearches(long channelId);

        /// <summary>
        /// Get searches associated with a channel and "snapshot" of the search
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="searchDefHashCode"></param>
        /// <returns></returns>
        IList<Search> GetSearches(long channelId, int searchDefHashCode);

        /// <summary>
        /// Scan the garrezo folder for available templates
        /// </summary>
        void ScanTemplateNames();

        /// <summary>
        /// Orders the searches based on their associations.
        /// </summary>
        /// <param name="searches"></param>
        /// <param name="isBaseSearchFirst"></param>
        /// <returns></returns>
        IList<Search> OrganizeSearches(IList<Search> searches, bool isBaseSearchFirst);

        /// <summary>
        /// Gets a list of search that derive from the search provided
        /// </summary>
        /// <param name="baseSearch">Search to use to find derived searches</param>
        /// <returns>Derived searches, empty if none found</returns>
        IList<Search> GetDecendentSearches(Search baseSearch);

        /// <summary>
        /// Gets a list of ancestor searches that derive from the search
        /// provided
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        IList<Search> GetAncestorSearches(Search search);

        /// <summary>
        /// Gets a list of search instances that derive from the searches
        /// provided
        /// </summary>
        /// <param name="searches"></param>
        /// <param name="includeParentSearches"></param>
        /// <returns></returns>
        IList<Search> GetDecendentSearches(IList<Search> searches, bool includeParentSearches);

        /// <summary>
        /// Gets a list of ancestor searches that derive from the searches
        /// provided
        /// </summary>
        /// <param name="searches"></param>
        /// <param name="includeChildSearches"></param>
        /// <returns></returns>
        IList<Search> GetAncestorSearches(IList<Search> searches, bool includeChildSearches);

        /// <summary>
        /// Gets a new name based on the current name by analyzing the name and adding (Copy * N) suffix.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        string GetUniqueCopyName(string name);

        /// <summary>
        /// Get all the searches
        /// </summary>
        /// <returns></returns>
        IList<Search> GetSearches();

        /// <summary>
        /// Clear out all the searches in the internal search configuration.
        /// </summary>
        void ClearSearches();

        /// <summary>
        /// Loads the search definitions into memory in SearchConfiguration, using
        /// the definitions found in the xml file provided.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="reviewConfig"></param>
        /// <param name="result">returns the value found in the 'Result' xml node that was specified in the xml input file</param>
        /// <returns></returns>
        bool LoadSearchDefinitionsFromXmlFile(string fileName, IReviewConfig reviewConfig,
            out string result);

        /// <summary>
        /// Return list of channels with valid associations
        /// </summary>
        /// <returns></returns>
        IList<long> GetChannelsWithValidAssociations(IReviewConfig reviewConfig);
    }
}
