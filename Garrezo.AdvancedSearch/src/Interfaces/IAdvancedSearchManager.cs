using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Garrezo.AdvancedSearch.Models.DomainModel;

namespace Garrezo.AdvancedSearch.Interfaces
{
    /// <summary>
    /// Using this to provide a list of searches to go through (or none at all)
    /// </summary>
    public interface IAdvancedSearchManager
    {
        /// <summary>
        /// Launch Advance Search UI
        /// </summary>
        /// <param name="hParent">Parent Handle</param>
        /// <returns>True if Success</returns>
        [return:MarshalAs(UnmanagedType.Bool)]
        bool LaunchUi(IntPtr hParent);

        /// <summary>
        /// Read and written by the host.
        /// </summary>
        bool IsUiEnabled { get; set; }

        /// <summary>
        /// Close Advanced Search UI
        /// </summary>
        /// <returns>True if success</returns>
        [return: MarshalAs(UnmanagedType.Bool)]
        bool CloseUi();

        /// <summary>
        /// Initialize the configuration
        /// </summary>
        /// <param name="config"></param>
        void SetConfiguration(string config);

        /// <summary>
        /// Return the configuration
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
        /// Notification of review change, so that ui knows to close
        /// </summary>
        void OnReviewChangeNotification();

        /// <summary>
        /// register with notification, which chanel is about to change data (only for avg, and beat)
        /// this data can be used by ui to get the data for raw data changing event.
        /// </summary>
        /// <param name="channelIds">Ids of channel for which the data is to change</param>
        /// <param name="dataType">avg, or beat</param>
        void OnDataChanging(IList<long> channelIds, DataType dataType);

        /// <summary>
        /// Notification that some data has changed
        /// </summary>
        /// <param name="channelIds">Ids of channel for which the data is to change</param>
        /// <param name="dataType">avg, or beat</param>
        /// <param name="dataRange">range of data that has changed</param>
        void OnDataChanged(IList<long> channelIds, DataType dataType, DataRange dataRange);

        /// <summary>
        /// Notification that a template data is about to change
        /// </summary>
        /// <param name="channelIds"></param>
        void OnTemplateDataChanging(IList<long> channelIds);

        /// <summary>
        /// Notification that template data has changed
        /// </summary>
        /// <param name="channelIds"></param>
        void OnTemplateDataChanged(IList<long> channelIds);


        /// <summary>
        /// Notification that smart card has been inserted
        /// </summary>
        /// <param name="permittedFeatures1">32-bit flag value for permitted features</param>
        /// <param name="permittedFeatures2">32-bit flag value for additional permitted features</param>
        /// <param name="permittedFeatures3">16-bit flag value for additional permitted features</param>
        void SmartCardStatusChanged(long permittedFeatures1, long permittedFeatures2, long permittedFeatures3);

        /// <summary>
        /// Get Search Results for given channel and timerange
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="searchDefId"></param>
        /// <param name="startTime">-1 if unspecified</param>
        /// <param name="endTime">-1 if unspecified</param>
        /// <returns>List of Results in the time range</returns>
        IEnumerable<MatchResultSegment> GetSearchResults(long channelId, Guid searchDefId, long startTime, long endTime);

        /// <summary>
        /// Get the search results segments for configured search defs on channel in the given range.
        /// This is a dictionary or arrays indexed by the searchDefId to use managed array.
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="linearStartTime"></param>
        /// <param name="dTimePerPixel"></param>
        /// <param name="reqStart"></param>
        /// <param name="reqEnd"></param>
        /// <returns></returns>
        IDictionary<SearchDefinition, IList<SearchResultDisplay>> GetDisplaySearchResults(long channelId, long linearStartTime, double dTimePerPixel, long reqStart, long reqEnd);

        /// <summary>
        /// Get the list of search definitions that has displayable search results in a channel
        /// </summary>
        /// <param name="channelId"></param>
        /// <returns></returns>
        IList<SearchDefinition> GetDisplayableSearches(long channelId);

        /// <summary>
        /// Reject the search results from the given time range
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="searchDefId"></param>
        /// <param name="startTime">-1 if unspecified</param>
        /// <param name="endTime">-1 if unspecified</param>
        /// <param name="rangeType">specifies the rule to use when selecting the time range</param>
        void RejectSearchResults(long channelId, Guid searchDefId, RejectRangeType rangeType, long startTime, long endTime);

        /// <summary>
        /// Load segments into the system cache from 
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="searchDefId"></param>
        /// <param name="version"></param>
        /// <param name="matchSegments"></param>
        void LoadMatchSegments(long channelId, Guid searchDefId, int version, IEnumerable<MatchResultSegment> matchSegments);

        /// <summary>
        /// return a list of match result segments corresponding to the search definitions
        /// in the advsrch data base file associated with the currently open review file.
        /// </summary>
        /// <returns></returns>
        IDictionary<Guid, IEnumerable<MatchResultSegment>> GetMatchSegments(long channelId, MatchResultType type);

        /// <summary>
        /// Gets the number of match results associated with a search.
        /// </summary>
        /// <param name="channelId">Channel ID to get the match result count for</param>
        /// <param name="searchDefId">Search ID to return the count for.</param>
        /// <param name="type">Type of match results to return count for (System or User)</param>
        /// <returns></returns>
        long GetMatchResultsCount(long channelId, Guid searchDefId, MatchResultType type);

        /// <summary>
        /// returns true if the review channel search results have changed since the last time they were loaded / saved.
        /// </summary>
        /// <returns>returns true if the review channel search results have changed since the last time they were loaded / saved.</returns>
        bool HaveResultsChanged();

        /// <summary>
        /// tell the manager that the changes to the search results have been saved to disk.
        /// </summary>
        void ResultsSaved();

        /// <summary>
        /// Debug only method to shutdown thread to ensure it gets cleaned up
        /// </summary>
        void Shutdown();
    }
}
