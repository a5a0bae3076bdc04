using System;
using System.Collections.Concurrent;
using Garrezo.AdvancedSearch.Models.DomainModel;

namespace Garrezo.AdvancedSearch.Models.DataAccess
{
    /// <summary>
    /// A Factory for getting a SearchResultsRepositoryManager
    /// </summary>
    public interface ISearchResultsFactory
    {
        /// <summary>
        /// Get a SearchResultsRepository
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="searchDefinition"></param>
        /// <param name="action"></param>
        /// <returns></returns>
        ISearchResultsRepository GetSearchResultsRepository(long channelId,
            SearchDefinition searchDefinition, Action<long, Guid> action);
    }
}
