/*
 * Builds a SearchResultsRepository for one channel and search definition, backed by a new
 * SearchResultsDatabase over that definition and the temp directory given to this factory's
 * constructor.
 */
using Garrezo.AdvancedSearch.Models.DomainModel;

namespace Garrezo.AdvancedSearch.Models.DataAccess
{
    public class SearchResultsFactory : ISearchResultsFactory
    {
       private readonly string _tempDirectory;

        public SearchResultsFactory(string tempPath)
        {
            _tempDirectory = tempPath;
        }
        public ISearchResultsRepository GetSearchResultsRepository(long channelId, SearchDefinition searchDefinition, System.Action<long, System.Guid> action)
        {
            return new SearchResultsRepository(channelId, 
                searchDefinition.Id, 
                action, 
                new SearchResultsDatabase(searchDefinition, _tempDirectory));
        }
    }
}
