/*
 * Keeps an observable list of search-definition entries for the species of the loaded subjects,
 * shows it through a sorted view, and keeps each entry's match count in step with the search
 * service. The constructor fills the list from the config, selects the first entry, and builds a
 * view sorted with valid entries first, then by a column the user picks. Methods that change or
 * walk the entry list take one shared lock. Deleting first widens the selection to every search
 * that refers to a deleted one, directly or through others, then removes them all from both the
 * list and the config.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using Garrezo.AdvancedSearch.Infrastructure;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Models.DomainModel;
using Garrezo.AdvancedSearch.Models.Service;

namespace Garrezo.AdvancedSearch.ViewModels
{
    public class SearchListViewModel : NotifyPropertyChanged, IDisposable
    {
        private readonly ISearchConfig _searchConfig;
        private readonly IReviewConfig _reviewConfig;
        private readonly ISearchService _searchService;

        /// <summary>
        /// Guards SearchListEntries in UpdateFromModel, UpdateAllMatches, UpdateMatch,
        /// DeleteSelectedSearches and GetUniqueCopyName; Sort and Refresh do not take it.
        /// </summary>
        private readonly object _lock = new object();

        private CollectionViewSource _searchListDataView;
        private int _selectedSearchIndex;
        private bool _isDisposed;
        
        /// <summary>
        /// Property names on SearchListEntryViewModel used as sort keys; Sort receives such a name
        /// as its command parameter.
        /// </summary>
        private const string SearchSortParam = "Search";
        private const string ValidSortParam = "Valid";
        
        private string _sortBy = SearchSortParam;
        /// <summary>
        /// Starts at Ascending (enum value 0), matching the constructor's initial Search sort, so
        /// the first Search sort command flips it to Descending.
        /// </summary>
        private ListSortDirection _sortDirection;

        /// <summary>
        /// Passed to every match-count query; a change shows only after the next Refresh or
        /// UpdateMatch.
        /// </summary>
        public MatchResultType ResultType { get; set; }

        public ObservableCollection<SearchListEntryViewModel> SearchListEntries { get; private set; }

        public ListCollectionView SearchListDataView
        {
            // The cast holds because an ObservableCollection source is an IList, for which WPF
            // creates a ListCollectionView.
            get { return (ListCollectionView) _searchListDataView.View; }
        }

        public int SelectedSearchIndex
        {
            get { return _selectedSearchIndex; }
            set
            {
                _selectedSearchIndex = value;
                OnPropertyChanged("SelectedSearchIndex");
            }
        }
        
        public ICommand SortCommand { get; private set; }

        private bool _editDefinition = true;
        public bool EditDefinition
        {
            get { return _editDefinition; }
            set
            {
                _editDefinition = value;
                OnPropertyChanged("EditDefinition");
            }
        }

        public SearchListViewModel(ISearchConfig searchConfig, IReviewConfig reviewConfig, ISearchService searchService)
        {
            _searchConfig = searchConfig;
            _reviewConfig = reviewConfig;
            _searchService = searchService;
            SearchListEntries = new ObservableCollection<SearchListEntryViewModel>();

            SortCommand = new RelayCommand(Sort);
            
            ResultType = MatchResultType.Accepted;
            
            // The list is filled before ResetSelection so index 0 is selected whenever any entry
            // was added.
            UpdateFromModel();
            ResetSelection();

            _searchListDataView = new CollectionViewSource {Source = SearchListEntries};
            // Descending on a bool puts valid entries (true) ahead of invalid ones.
            _searchListDataView.SortDescriptions.Add(new SortDescription(ValidSortParam, ListSortDirection.Descending));
            _searchListDataView.SortDescriptions.Add(new SortDescription(SearchSortParam, ListSortDirection.Ascending));

            // Initialize EditDefinition for Smartcard Status
            SmartCardStatusChanged();
        }

        ~SearchListViewModel()
        {
            Dispose(false);
        }

        public void UpdateFromModel()
        {
            lock (_lock)
            {
                // Fetched once per call and used only to set the Valid flag of newly added
                // entries.
                IList<SearchDefinition> validSearchDefinitions = _searchConfig.GetValidSearchDefinitions(_reviewConfig);

                foreach (SearchDefinition searchDefinition in _searchConfig.GetSearchDefinitions())
                {
                    // Adds a definition only if some loaded subject has its species and no entry
                    // already has its Id. Existing entries are never removed or re-flagged, so
                    // repeated calls only add.
                    if (_reviewConfig.LoadedSubjectsDictionary.Values.Any(x => x.SpeciesType == searchDefinition.Species) &&
                        !SearchListEntries.Any(x => x.SearchDefinition.Id == searchDefinition.Id))
                    {
                        SearchListEntries.Add(new SearchListEntryViewModel(searchDefinition, _searchConfig,
                                validSearchDefinitions.Contains(searchDefinition)));
                    }
                }
            }
        }

        private void ResetSelection()
        {
            // With no entries the index stays -1, meaning nothing is selected.
            SelectedSearchIndex = -1;
            if (SearchListEntries.Count > 0)
            {
                SelectedSearchIndex = 0;
            }
        }

        private void SortSearchList()
        {
            // Rebuilt from scratch so Valid always stays the primary key, ahead of the chosen
            // column.
            _searchListDataView.SortDescriptions.Clear();
            _searchListDataView.SortDescriptions.Add(new SortDescription(ValidSortParam, ListSortDirection.Descending));
            _searchListDataView.SortDescriptions.Add(new SortDescription(_sortBy, _sortDirection));
        }

        private void UpdateAllMatches()
        {
            lock (_lock)
            {
                foreach (SearchListEntryViewModel searchListEntry in SearchListEntries)
                {
                    // Only valid entries whose search has completed get a fresh count; the rest
                    // keep their previous Matches, unlike UpdateMatch, which zeroes them.
                    if (searchListEntry.Valid &&
                        _searchConfig.GetAggregateStatusForSearchDefinition(searchListEntry.SearchDefinition.Id)
                            == SearchStatus.Completed)
                    {
                        searchListEntry.Matches = _searchService.GetAggregateMatchesForSearchDefinition(
                            searchListEntry.SearchDefinition.Id, _searchConfig, ResultType);
                    }
                }
            }
        }

        private List<SearchListEntryViewModel> GetAllDecendentSearchesIncludingSelected(
            IList<SearchListEntryViewModel> selectedSearches)
        {
            List<SearchListEntryViewModel> deSearches = new List<SearchListEntryViewModel>();
            // Counts entries added during the current pass; a pass that adds none ends the loop.
            int numNew = 0;

            foreach (SearchListEntryViewModel selectedSearch in selectedSearches)
            {
                deSearches.Add(selectedSearch);
            }

            // Grows the set until nothing new is added. Example: B refers to A and C refers to B;
            // selecting A gives pass 1 over [A], which adds B; pass 2 over [A,B] adds C; pass 3
            // adds nothing and stops.
            do
            {
                // Iterates a snapshot because entries are appended to deSearches inside the loop,
                // which would otherwise throw during enumeration.
                foreach (var searchListEntry in deSearches.ToList())
                {
                    Guid searchDefinitionId = searchListEntry.SearchDefinition.Id;

                    foreach (SearchListEntryViewModel searchListEntryViewModel in SearchListEntries)
                    {
                        foreach (SearchClause searchClause in searchListEntryViewModel.SearchDefinition.SearchClauses)
                        {
                            // Only a clause's left-hand side counts as a reference, and only for
                            // the ESearch and ESeries functions.
                            if ((searchClause.ClauseLhs.Function == EFunction.ESearch &&
                                 searchClause.ClauseLhs.SearchDefinitionId == searchDefinitionId) ||
                                (searchClause.ClauseLhs.Function == EFunction.ESeries &&
                                 searchClause.ClauseLhs.SearchDefinitionId == searchDefinitionId))
                            {
                                // The Id check stops duplicates and guarantees termination even
                                // with circular references, since the set can only grow up to the
                                // number of entries.
                                if (!deSearches.Exists(x => x.SearchDefinition.Id == searchListEntryViewModel.SearchDefinition.Id))
                                {
                                    deSearches.Add(searchListEntryViewModel);
                                    numNew++;
                                }
                            }
                        }
                    }
                }

                if (numNew > 0)
                {
                    numNew = 0;
                }
                else
                {
                    break;
                }
            } while (true);

            return deSearches;
        }

        private void Dispose(bool disposing)
        {
            // Makes repeated disposal a no-op.
            if (_isDisposed) return;

            // Entries are disposed only on an explicit Dispose call, not from the finalizer.
            if (disposing)
            {
                foreach (SearchListEntryViewModel entry in SearchListEntries)
                {
                    entry.Dispose();
                }

                SearchListEntries = null;
                _searchListDataView = null;
            }

            _isDisposed = true;
        }
        
        public void Sort(object parameter)
        {
            string param = parameter as string;

            if(_sortBy == param)
            {
                // Flip sort direction
                _sortDirection = (ListSortDirection)(((int)_sortDirection + 1) % 2);
            }
            else
            {
                _sortBy = param;
                // A newly chosen column always starts ascending.
                _sortDirection = ListSortDirection.Ascending;
            }

            SortSearchList();
        }
        
        public void UpdateMatch(Guid searchDefinitionId)
        {
            lock (_lock)
            {
                foreach (SearchListEntryViewModel searchListEntry in SearchListEntries)
                {
                    // Ids are unique in the list because UpdateFromModel skips duplicates, so the
                    // loop stops at the first match.
                    if (searchListEntry.SearchDefinition.Id == searchDefinitionId)
                    {
                        if (_searchConfig.GetAggregateStatusForSearchDefinition(searchDefinitionId)
                            == SearchStatus.Completed)
                        {
                            searchListEntry.Matches =
                                _searchService.GetAggregateMatchesForSearchDefinition(
                                    searchDefinitionId, _searchConfig, ResultType);
                        }
                        else
                        {
                            // A search that has not completed shows zero rather than a stale
                            // count.
                            searchListEntry.Matches = 0;
                        }

                        break;
                    }
                }
            }
        }
        
        public void Refresh()
        {
            // Counts are updated before the sort is rebuilt and the view refreshed, so the
            // refreshed order reflects the new values.
            UpdateAllMatches();
            SortSearchList();
            _searchListDataView.View.Refresh();
        }
        
        public void DeleteSelectedSearches(IList<SearchListEntryViewModel> selectedSearchListEntries)
        {
            lock (_lock)
            {
                // Widening the selection inside the lock keeps the list from changing between
                // expansion and removal.
                List<SearchListEntryViewModel> selectionExpanded =
                    GetAllDecendentSearchesIncludingSelected(selectedSearchListEntries);

                foreach (SearchListEntryViewModel selectedSearchListEntry in selectionExpanded)
                {
                    SearchListEntries.Remove(selectedSearchListEntry);
                    // Removed entries are taken out of both the list and the config but are not
                    // disposed here.
                    _searchConfig.RemoveSearchDefinition(selectedSearchListEntry.SearchDefinition);
                }
            }
        }

        public void SmartCardStatusChanged()
        {
            // Called from the constructor and again from outside whenever the card status changes,
            // so editing follows the current permission.
            EditDefinition = _searchService.IsFeaturePermitted(
                Interfaces.EControlledFeatures.EAdvSearchSearchDefinition);
        }

        public string GetUniqueCopyName(string name)
        {
            lock (_lock)
            {
                return _searchConfig.GetUniqueCopyName(name);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Cleanup is already done, so the finalizer need not run.
            GC.SuppressFinalize(this);
        }
    }
}
