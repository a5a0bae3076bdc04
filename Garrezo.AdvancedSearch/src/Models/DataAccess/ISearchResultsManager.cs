using System;
using System.Collections.Generic;
using Garrezo.AdvancedSearch.Models.DomainModel;

namespace Garrezo.AdvancedSearch.Models.DataAccess
{
    /// <summary>
    /// Interface for SearchResultsRepositoryCollection
    /// </summary>
    public interface ISearchResultsManager : IDisposable
    {
        /// <summary>
        /// Add a result repository for the channel and search definition
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="searchDefinition"></param>
        /// <param name="action">The actions </param>
        void AddSearchResultsRespository(long channelId, SearchDefinition searchDefinition, Action<long, Guid> action);

        /// <summary>
        /// Invalidates the search results for the search, indicating they are no longer reliable.
        /// This should be called if the search results were loaded previously and the search configuration 
        /// has since changed.
        /// </summary>
        /// <param name="search"></param>
        void InvalidateSearchResultsRespository(Search search);

        /// <summary>
        /// Removes the ResultsRepository for the search
        /// </summary>
        /// <param name="search"></param>
        void RemoveSearchResultsRespository(Search search);

        /// <summary>
        /// Get a result repository for the channel and search definition
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="searchDefId"></param>
        /// <returns></returns>
        ISearchResultsRepository GetSearchResultsRepository(long channelId, Guid searchDefId);

        /// <summary>
        /// Get a result repository for the channel and search definition
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        ISearchResultsRepository GetSearchResultsRepository(Search search);

        /// <summary>
        /// Gets all the results repositories for the channel
        /// </summary>
        /// <param name="channelId"></param>
        /// <returns></returns>
        IDictionary<Guid, ISearchResultsRepository> GetSearchResultsRepositories(long channelId);

        /// <summary>
        /// Clear all the repositories
        /// </summary>
        void Clear();
    }
}
