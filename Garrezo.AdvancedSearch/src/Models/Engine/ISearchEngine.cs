/*
 * Disposable engine contract. AddTask takes a search, its results repository, base searches and
 * their repositories keyed by Guid, and a (long, Guid) callback. Tasks can be stopped one at a
 * time by id or all at once.
 */
using System;
using System.Collections.Generic;
using Garrezo.AdvancedSearch.Models.DataAccess;
using Garrezo.AdvancedSearch.Models.DomainModel;

namespace Garrezo.AdvancedSearch.Models.Engine
{
    public interface ISearchEngine : IDisposable
    {
        void AddTask(Search search, ISearchResultsRepository searchResultsRepository, IDictionary<Guid, Search> baseSearchesDict, IDictionary<Guid, ISearchResultsRepository> baseSearchResultsRepositoriesDict, Action<long, Guid> action);
        void ShutdownTask(Guid searchId);
        void Shutdown();
    }
}
