/*
 * Keeps one results repository per channel and search definition in a two-level dictionary, keyed
 * first by channel id and then by definition Id. Repositories are created through a
 * SearchResultsFactory bound to the temp directory. Construction first deletes the .MatchResults
 * files in that directory. Every read and write of the dictionary takes the same lock.
 * Repositories enter only through AddSearchResultsRespository; Invalidate and Remove expect the
 * pair to be registered, while the Get methods return null when it is not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garrezo.AdvancedSearch.Models.DomainModel;
using Garrezo.Logger;

namespace Garrezo.AdvancedSearch.Models.DataAccess
{
    public class SearchResultsManager : ISearchResultsManager, IDisposable
    {
        private readonly string _tempDirectory;
        private readonly ISearchResultsFactory _searchResultsFactory;
        /// <summary>
        /// An inner dictionary stays in place, possibly empty, after its last repository is
        /// removed; only Clear drops inner dictionaries.
        /// </summary>
        private readonly IDictionary<long, IDictionary<Guid, ISearchResultsRepository>> _searchResultsRepositoriesDict = new Dictionary<long, IDictionary<Guid, ISearchResultsRepository>>();
        private readonly object _lock = new object();

        public SearchResultsManager(string tempDirectory)
        {
            _tempDirectory = tempDirectory;
            _searchResultsFactory = new SearchResultsFactory(tempDirectory);
            DeleteUnusedFiles();
        }

        /// <summary>
        /// Runs before any repository exists. A file that can't be deleted is logged at info level
        /// and skipped, so construction still completes.
        /// </summary>
        private void  DeleteUnusedFiles()
        {
            var searchResultsDict = new DirectoryInfo(_tempDirectory);
            // The Where keeps only files whose extension equals .MatchResults under an ordinal,
            // case-sensitive string comparison.
            var existingFiles = searchResultsDict.GetFiles("*.MatchResults").Where(p => p.Extension == ".MatchResults").ToArray();
            foreach (var file in existingFiles)
            {
                try
                {
                    File.Delete(file.FullName);
                }
                catch (Exception )
                {
                    GarrezoLogger.InfoFormat("Exception while deleting file: {0}", file.FullName);
                }
            }
        }

        /// <summary>
        /// Creates the channel's inner dictionary on first use. If a repository already exists for
        /// this definition Id, it is kept and the new action is not used, so a repeated call
        /// changes nothing.
        /// </summary>
        public void AddSearchResultsRespository(long channelId, SearchDefinition searchDefinition, System.Action<long, Guid> action)
        {
            lock (_lock)
            {
                if (!_searchResultsRepositoriesDict.TryGetValue(channelId, out IDictionary<Guid, ISearchResultsRepository> searchRepositoryDict))
                {
                    _searchResultsRepositoriesDict[channelId] = new Dictionary<Guid, ISearchResultsRepository>();
                }
                if (!_searchResultsRepositoriesDict[channelId].TryGetValue(searchDefinition.Id, out ISearchResultsRepository searchParameter))
                {
                    _searchResultsRepositoriesDict[channelId][searchDefinition.Id] = _searchResultsFactory.GetSearchResultsRepository(channelId, searchDefinition, action);
                }
            }
        }

        public void InvalidateSearchResultsRespository(Search search)
        {
            lock (_lock)
            {
                // Indexes directly, so an unregistered channel or definition throws
                // KeyNotFoundException.
                _searchResultsRepositoriesDict[search.PrimaryChannel.Id][search.SearchDefinition.Id].InvalidateMatchResults();
            }
        }

        public void RemoveSearchResultsRespository(Search search)
        {
            lock (_lock)
            {
                // Disposes the repository before removing its entry; an unregistered pair throws
                // KeyNotFoundException.
                _searchResultsRepositoriesDict[search.PrimaryChannel.Id][search.SearchDefinition.Id].Dispose();
                _searchResultsRepositoriesDict[search.PrimaryChannel.Id].Remove(search.SearchDefinition.Id);
            }
        }

        /// <summary>
        /// Returns null when either the channel or the definition Id is unknown.
        /// </summary>
        public ISearchResultsRepository GetSearchResultsRepository(long channelId, Guid searchDefId)
        {
            lock (_lock)
            {
                if (_searchResultsRepositoriesDict.TryGetValue(channelId, out IDictionary<Guid, ISearchResultsRepository> searchRepositoryDict))
                {
                    return searchRepositoryDict.TryGetValue(searchDefId, out ISearchResultsRepository searchParameter) ? searchParameter : null;
                }
                return null;
            }
        }

        /// <summary>
        /// Does the same lookup, keyed by the search's primary channel and its definition's Id.
        /// </summary>
        public ISearchResultsRepository GetSearchResultsRepository(Search search)
        {
            lock (_lock)
            {
                if (_searchResultsRepositoriesDict.TryGetValue(search.PrimaryChannel.Id, out IDictionary<Guid, ISearchResultsRepository> searchRepositoryDict))
                {
                    return searchRepositoryDict.TryGetValue(search.SearchDefinition.Id, out ISearchResultsRepository searchParameter) ? searchParameter : null;
                }
                return null;
            }
        }

        /// <summary>
        /// Returns the manager's own inner dictionary, not a copy, or null for an unknown channel.
        /// </summary>
        public IDictionary<Guid, ISearchResultsRepository> GetSearchResultsRepositories(long channelId)
        {
            lock (_lock)
            {
                return _searchResultsRepositoriesDict.TryGetValue(channelId, out IDictionary<Guid, ISearchResultsRepository> searchRepositoryDict) ? searchRepositoryDict : null;
            }
        }

        /// <summary>
        /// Disposes every registered repository and then empties the outer dictionary, so lookups
        /// return null until repositories are added again.
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                foreach (var item in _searchResultsRepositoriesDict)
                {
                    foreach (var searchRepositoryDict in item.Value)
                    {
                        searchRepositoryDict.Value.Dispose();
                    }
                }
                _searchResultsRepositoriesDict.Clear();
            }
        }

        public void Dispose()
        {
        }
    }
}
