/*
 * Binds one check box to whether a search definition's Id is in a SearchDefinitionTable's
 * SearchDefs. Reading checks for the Id, and writing adds it once or removes it. Each write raises
 * IsSelected so a parent node can recount its children. FieldName shows the definition's name.
 */
using Garrezo.AdvancedSearch.Infrastructure;
using Garrezo.AdvancedSearch.Models.DomainModel;
using Garrezo.AdvancedSearch.Models.Configuration;

namespace Garrezo.AdvancedSearch.ViewModels
{
    public class SearchDefinitionFieldViewModel : NotifyPropertyChanged
    {
        private readonly SearchDefinitionTable _table;
        private readonly SearchDefinition _searchDefinition;

        /// <summary>
        /// Is the field selected or not.
        /// </summary>
        public bool IsSelected
        {
            get { return _table.SearchDefs.Contains(_searchDefinition.Id); }
            set
            {
                if (value && !_table.SearchDefs.Contains(_searchDefinition.Id))
                    _table.SearchDefs.Add(_searchDefinition.Id);
                else if (!value)
                    _table.SearchDefs.Remove(_searchDefinition.Id);
                OnPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// Returns the search definition name
        /// </summary>
        public string FieldName { get { return _searchDefinition.Name; } }

        public SearchDefinitionFieldViewModel(SearchDefinition searchDef, SearchDefinitionTable table)
        {
            _searchDefinition = searchDef;
            _table = table;
        }
    }
}
