/*
 * Maintains the grid of channel rows for the advanced-search screen. Each row pairs a subject
 * channel with at most one search definition and its running search, so a channel with several
 * searches appears on several rows. Rows are built once from the loaded configuration. Later drops
 * of search definitions, removals and enable toggles create or discard Search objects, registering
 * them with both the search config and the search service. Dependencies between searches,
 * expressed through ESearch and ESeries clauses on the same channel, decide which rows are touched
 * together and in what order. A CollectionViewSource over the collection supplies the sorted view,
 * and Refresh and UpdateMatch pull match counts back from the search service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

using System.ComponentModel;
using System.Collections.ObjectModel;

using Garrezo.Logger;

using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Models.Engine;
using Garrezo.AdvancedSearch.Models.Service;
using Garrezo.AdvancedSearch.Models.DomainModel;
using Garrezo.AdvancedSearch.Infrastructure;
using Garrezo.AdvancedSearch.Interfaces;

namespace Garrezo.AdvancedSearch.ViewModels
{
    using System.Windows.Threading;

    /// <summary>
    /// Derives from ObservableCollection so that Add and RemoveItem raise collection-change
    /// notifications for the view, and its protected OnPropertyChanged is reused for the selection
    /// and association properties below.
    /// </summary>
    public class ChannelListViewModel : ObservableCollection<ChannelListEntryViewModel>, IDisposable
    {
        #region Fields

        /// <summary>
        /// These strings are used as SortDescription property names, and the Sort command parameter
        /// is compared against them, so SortChannelList can skip the tie-breaker that equals the
        /// primary key.
        /// </summary>
        private const string ChannelNumberParam = "ChannelNumber";
        private const string ChannelNameParam = "ChannelName";
        private const string SearchSortParam = "SearchName";
        private const string SubjectSortParam = "SubjectName";

        /// <summary>
        /// Current primary sort key. Sort compares it by string equality to decide between toggling
        /// the direction and switching to another column.
        /// </summary>
        private string _sortBy;

        /// <summary>
        /// Sample rate every row of a multi-row selection must share. The value -1 means no
        /// single-row selection has been recorded yet, which turns off the check in
        /// GetFirstInvalidSelectionIndex.
        /// </summary>
        private long _permittedSampleRate = -1;

        /// <summary>
        /// Shared by the primary and every secondary sort description; it starts as Ascending, the
        /// enum's zero value.
        /// </summary>
        private ListSortDirection _sortDirection;

        private readonly ISearchConfig _searchConfig;
        private readonly IReviewConfig _reviewConfig;
        private readonly IGarrezoReview _garrezoReview;
        /// <summary>
        /// Created in the constructor only after the rows are loaded, so nothing reached from
        /// UpdateFromModel may touch it.
        /// </summary>
        private readonly CollectionViewSource _channelListDataView;
        private readonly ISearchService _searchService;

        /// <summary>
        /// Used only to queue channel redraws after a search is removed or stopped; a null
        /// dispatcher skips the redraw.
        /// </summary>
        private readonly Dispatcher _mainThreadDispatcher;

        /// <summary>
        /// Guards adds, removals and match updates. Refresh takes it and then calls
        /// UpdateAllMatches, which takes it again; this works because Monitor locks are re-entrant
        /// on the same thread.
        /// </summary>
        private readonly object _lock = new object();

        private int _selectedIndex;

        private ChannelListEntryViewModel _selectedItem;

        /// <summary>
        /// Starts true, but the constructor's SmartCardStatusChanged call overwrites it straight
        /// away.
        /// </summary>
        private bool _modifyAssociation = true;

        #endregion Fields

        #region Public Properties

        /// <summary>
        /// Last selection handed in by NewChannelListSelection or GetFirstInvalidSelectionIndex. It
        /// is null until one of them runs, which the removal methods check for.
        /// </summary>
        public IList<ChannelListEntryViewModel> SelectedRows { get; private set; }

        public int SelectedIndex
        {
            get
            {
                return _selectedIndex;
            }

            set
            {
                // Notifies only on a real change, so ResetSelection's -1 then 0 gives two
                // notifications when rows exist.
                if (_selectedIndex != value)
                {
                    _selectedIndex = value;

                    OnPropertyChanged(new PropertyChangedEventArgs("SelectedIndex"));
                }
            }
        }

        public ChannelListEntryViewModel SelectedItem
        {
            get
            {
                return _selectedItem;
            }

            set
            {
                if (_selectedItem != value)
                {
                    _selectedItem = value;

                    OnPropertyChanged(new PropertyChangedEventArgs("SelectedItem"));
                }
            }
        }


        /// <summary>
        /// Resolves to ChannelNumber for Garrezo5X and to ChannelName for every other version.
        /// </summary>
        public string ChannelSortParam
        {
            get
            {
                return _reviewConfig.P3Version == GarrezoVersion.Garrezo5X ?
                    ChannelNumberParam : ChannelNameParam;
            }
        }

        public ICommand SortCommand { get; private set; }

        /// <summary>
        /// The as cast yields null if the view source produces a view that is not a
        /// ListCollectionView.
        /// </summary>
        public ListCollectionView ChannelListDataView
        {
            get
            {
                return _channelListDataView.View as ListCollectionView;
            }
        }

        public bool ModifyAssociation
        {
            get
            {
                return _modifyAssociation;
            }

            set
            {
                // Raises a notification on every set, even when the value is unchanged, unlike the
                // two selection properties above.
                _modifyAssociation = value;

                OnPropertyChanged(new PropertyChangedEventArgs("ModifyAssociation"));
            }
        }

        /// <summary>
        /// Filter passed to the search service when counting matches. It is Accepted unless a
        /// caller changes it.
        /// </summary>
        public MatchResultType ResultType { get; set; }

        public string SubjectColumnHeader => (_reviewConfig.P3Version == GarrezoVersion.Garrezo5X) ? "Group" : "Subject";
        public string ChannelColumnHeader => (_reviewConfig.P3Version == GarrezoVersion.Garrezo5X) ? "Channel" : "Input";

        #endregion Public Properties

        #region Events

        /// <summary>
        /// Raised after a non-empty selection change, after the selected row's search is added,
        /// removed or toggled, and when a removal touches the selected row.
        /// </summary>
        public event EventHandler SelectedItemsChanged;

        #endregion Events

        #region Constructors

        /// <summary>
        /// Order matters here. The config references must be stored before the sort key is chosen,
        /// rows must exist before ResetSelection can pick index 0, and the view source is built
        /// last over the filled collection.
        /// </summary>
        public ChannelListViewModel(ISearchConfig searchConfig,
            IReviewConfig reviewConfig, IGarrezoReview garrezoReview,
            ISearchService searchService, Dispatcher mainThreadDispatcher)
        {
            _searchConfig = searchConfig;
            _reviewConfig = reviewConfig;
            _garrezoReview = garrezoReview;
            _searchService = searchService;
            _mainThreadDispatcher = mainThreadDispatcher;

            // For Garrezo5X this yields ChannelNumber through ChannelSortParam; every other
            // version starts sorted by SubjectName.
            _sortBy = (_reviewConfig.P3Version == GarrezoVersion.Garrezo5X) ? ChannelSortParam : SubjectSortParam;

            ResultType = MatchResultType.Accepted;

            SortCommand = new RelayCommand(Sort);

            UpdateFromModel();

            ResetSelection();

            // Wraps the collection itself, so later Add and RemoveItem calls reach the view
            // through collection-change notifications.
            _channelListDataView = new CollectionViewSource { Source = this };

            SmartCardStatusChanged();
        }

        #endregion Constructors

        #region Private Methods

        /// <summary>
        /// Builds one row for each valid associated search definition of each channel, or a single
        /// search-less row when a channel has none, and creates and registers a Search for each
        /// definition found. After all rows exist, the config's searches are reordered with
        /// OrganizeSearches(…, true). They are handed to the service in that order rather than in
        /// row order.
        /// </summary>
        private void UpdateFromModel()
        {
            foreach (var subject in _reviewConfig.LoadedSubjectsDictionary.Values)
            {
                foreach (var channel in subject.Channels)
                {
                    // A null or empty result both fall through to the single search-less row in
                    // the else branch.
                    IList<Guid> searchDefinitionIdList = _searchConfig.GetValidChannelAssociatedSearchDefinitions(channel.Id, _reviewConfig);

                    if (searchDefinitionIdList != null && searchDefinitionIdList.Count > 0)
                    {
                        foreach (var searchDefinitionId in searchDefinitionIdList)
                        {
                            var searchDefinition = _searchConfig.GetSearchDefinition(searchDefinitionId);
                            var associatedChannelList = SearchHelper.GetAssociatedChannels(channel, subject, searchDefinition,
                                                                                            _searchConfig);
                            // Stays null when the definition lookup fails. A row is still added
                            // below, carrying a null definition and a null search.
                            Search search = null;
                            if (searchDefinition != null)
                            {
                                search = new Search(searchDefinition, channel, subject, associatedChannelList);
                                _searchConfig.AddSearch(search);
                            }
                            // The algorithm indexer throws KeyNotFoundException if the channel's
                            // AlgorithmId is missing from the loaded algorithm dictionary.
                            AddItem(new ChannelListEntryViewModel(subject, channel, _reviewConfig.LoadedAlgorithmInfosDictionary[channel.AlgorithmId],
                                                                   searchDefinition, search, _reviewConfig.P3Version));
                        }
                    }
                    else
                    {
                        AddItem(new ChannelListEntryViewModel(subject, channel, _reviewConfig.LoadedAlgorithmInfosDictionary[channel.AlgorithmId],
                                                              null, null, _reviewConfig.P3Version));
                    }
                }
            }

            var searches = _searchConfig.GetSearches();
            var stateSearchList = _searchConfig.OrganizeSearches(searches, true);

            if (stateSearchList != null)
            {
                foreach (var stateSearch in stateSearchList)
                {
                    _searchService.AddSearch(stateSearch, _searchConfig);
                }
            }
        }

        /// <summary>
        /// Forces -1 first so the index always re-notifies. A non-empty list ends at row 0 and an
        /// empty one stays at -1.
        /// </summary>
        void ResetSelection()
        {
            SelectedIndex = -1;
            if (Count > 0)
            {
                SelectedIndex = 0;
            }
        }


        /// <summary>
        /// Takes the search out of both the running service and the config. The channel id and
        /// definition are captured into locals before removal. The queued redraw uses that id and
        /// is queued with BeginInvoke only when the definition paints a background colour.
        /// </summary>
        private void RemoveSearch(Search search)
        {
            if (search == null)
            {
                return;
            }

            var channelId = search.PrimaryChannel.Id;
            var searchDefinition = search.SearchDefinition;

            _searchService.RemoveSearch(search);
            _searchConfig.RemoveSearch(search);

            if (searchDefinition.IsBackgroundColorDisplayed && _mainThreadDispatcher != null)
            {
                _mainThreadDispatcher.BeginInvoke(new Action(() => _garrezoReview.RedrawChannel(channelId)));
            }
        }

        /// <summary>
        /// Same as RemoveSearch(Search), except the service is asked to StopSearch instead of
        /// RemoveSearch. EnableSelectedSearches uses it when turning a row off.
        /// </summary>
        private void DisableSearch(Search search)
        {
            if (search == null)
            {
                return;
            }

            var channelId = search.PrimaryChannel.Id;
            var searchDefinition = search.SearchDefinition;

            _searchService.StopSearch(search);
            _searchConfig.RemoveSearch(search);

            if (searchDefinition.IsBackgroundColorDisplayed && _mainThreadDispatcher != null)
            {
                _mainThreadDispatcher.BeginInvoke(new Action(() => _garrezoReview.RedrawChannel(channelId)));
            }
        }

        private void FireSelectedItemsChangedEvent()
        {
            if (SelectedItemsChanged != null)
            {
                SelectedItemsChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Applies the checks in order and returns false at the first failure. They are: species
        /// match; every associated search definition already present on this channel; the channel's
        /// algorithm among the definition's codes at index 0; enough subject channels of each
        /// required algorithm; and no row for this channel already holding the same definition.
        /// </summary>
        private bool IsDropPermitted(ChannelListEntryViewModel cleVm, SearchListEntryViewModel dragItem)
        {
            //--- Species match.

            if (cleVm.GetSpecies() != dragItem.Species)
            {
                GarrezoLogger.Debug("IsDropPermitted: Invalid Species");
                return false;
            }

            //--- Associated Search Required

            var associatedSearchIdList = dragItem.SearchDefinition.GetAssociatedSearchDefinitionIds(Guid.Empty);

            if (associatedSearchIdList.Count > 0)
            {
                bool associatedSearchListAvailable = true;

                foreach (var id in associatedSearchIdList)
                {
                    bool searchAvailable = false;
                    // Scans every row, so rows added earlier in the same drop count. DropOnRow
                    // orders dragged items bases first to rely on this.
                    foreach (var s in Items)
                    {
                        if (s.Channel.Id == cleVm.Channel.Id &&
                            s.SearchDefinition != null && s.SearchDefinition.Id == id)
                        {
                            searchAvailable = true;
                            break;
                        }
                    }

                    // The loop keeps going after a miss; the outcome is the same as stopping at
                    // the first missing id.
                    if (!searchAvailable)
                    {
                        associatedSearchListAvailable = false;
                    }
                }

                if (!associatedSearchListAvailable)
                {
                    GarrezoLogger.Debug("IsDropPermitted: All associated searches do not have valid searches");
                    return false;
                }
            }

            //---- Algorithm match.

            var algorithms = dragItem.SearchDefinition.GetAlgoCodes(_searchConfig);

            //--- Find if channel's algorithm(primary/algorithm) is found in the required algorithms/algorithms.

            if (!algorithms.Contains(new Tuple<int, int>(cleVm.Channel.AlgorithmId, 0)))
            {
                // Reached when no (AlgorithmId, 0) tuple is among the codes. Tuple equality is by
                // value, so the freshly built tuple matches an equal one in the list.
                GarrezoLogger.Debug("IsDropPermitted: Invalid Algorithm");
                return false;
            }

            //---- All required channels are present.

            var presentAlgos = cleVm.Subject.GetAssociatedAlgoList();

            // Example: codes (7,0), (7,1) and (9,0) give unique algorithms 7 and 9. The subject's
            // associated algorithm list must then hold 7 at least twice and 9 at least once. This
            // failure is the one check that returns false without logging.
            foreach (var algo in GetUniqueAlgos(algorithms))
            {
                var algoId = algo;

                if (presentAlgos.Count(x => x == algoId) < algorithms.Count(x => x.Item1 == algoId))
                {
                    return false;
                }
            }

            //---- Search with same search definition is not present in the row.

            var entries = GetEntriesWithMatchingChan(cleVm.Channel.Id);

            // Compares against every row for this channel, including the target row itself, so
            // dropping a definition the row already holds is refused.
            foreach (var matchingEntry in entries)
            {
                if (matchingEntry.SearchDefinition != null && matchingEntry.SearchDefinition.Id == dragItem.SearchDefinition.Id)
                {
                    GarrezoLogger.Debug("IsDropPermitted: Search present");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the distinct first components in first-seen order; for (7,0), (7,1) and (9,0)
        /// the result is 7, 9.
        /// </summary>
        private static IEnumerable<int> GetUniqueAlgos(IEnumerable<Tuple<int, int>> algoAlgoIndex)
        {
            var algos = new List<int>();

            foreach (var a in algoAlgoIndex)
            {
                if (!algos.Contains(a.Item1))
                {
                    algos.Add(a.Item1);
                }
            }

            return algos;
        }

        /// <summary>
        /// Materialised with ToList, so callers get a snapshot rather than a query re-run against
        /// the live collection.
        /// </summary>
        private IEnumerable<ChannelListEntryViewModel> GetEntriesWithMatchingChan(long channelId)
        {
            return (from x in this where x.Channel.Id == channelId select x).ToList();
        }

        /// <summary>
        /// Rebuilds the sort as the primary key followed by tie-breakers that skip whichever key is
        /// primary, all in one direction. Example: a Garrezo6X list sorted by SearchName gets
        /// SearchName, SubjectName, ChannelName. A Garrezo5X list sorted by ChannelNumber gets
        /// ChannelNumber, SearchName, because Subject is a tie-breaker only for Garrezo6X.
        /// </summary>
        private void SortChannelList()
        {
            _channelListDataView.SortDescriptions.Clear();
            _channelListDataView.SortDescriptions.Add(new SortDescription(_sortBy, _sortDirection));

            //----- Secondary Sorting.

            if (_sortBy != SubjectSortParam &&
                _reviewConfig.P3Version == GarrezoVersion.Garrezo6X)
            {
                _channelListDataView.SortDescriptions.Add(new SortDescription(SubjectSortParam, _sortDirection));
            }

            if (_sortBy != ChannelSortParam)
            {
                _channelListDataView.SortDescriptions.Add(new SortDescription(ChannelSortParam, _sortDirection));
            }

            if (_sortBy != SearchSortParam)
            {
                _channelListDataView.SortDescriptions.Add(new SortDescription(SearchSortParam, _sortDirection));
            }
        }

        private void AddItem(ChannelListEntryViewModel modVm)
        {
            lock (_lock)
            {
                Add(modVm);
            }
        }

        /// <summary>
        /// Routes index removal through the lock by calling the base RemoveItem directly.
        /// </summary>
        private void Remove(int index)
        {
            lock (_lock)
            {
                RemoveItem(index);
            }
        }

        /// <summary>
        /// Refreshes counts only for enabled rows whose search has Completed; other rows keep their
        /// previous Matches value.
        /// </summary>
        private void UpdateAllMatches()
        {
            lock (_lock)
            {
                foreach (var item in Items)
                {
                    if (item.Search != null && item.Enabled && item.Search.Status == SearchStatus.Completed)
                    {
                        item.Matches = _searchService.GetMatchResultsCount(item.Search, ResultType);
                    }
                }
            }
        }

        /// <summary>
        /// Grows the selection to a fixed point. Each pass adds rows on the same channel whose
        /// definition has an ESearch or ESeries left-hand clause naming a definition already
        /// collected, and passes repeat until one adds nothing. Every addition is a new
        /// channel-and-definition pair drawn from the existing rows, so the passes end. The result
        /// is ordered with dependents before their bases, the order used when stopping or removing.
        /// </summary>
        private List<ChannelListEntryViewModel> GetAllDecendentSearchesIncludingSelected(IList<ChannelListEntryViewModel> selectedSearches)
        {
            var searches = new List<ChannelListEntryViewModel>();
            var newDependentSearchAdded = 0;

            //---- Add selected search.

            foreach (var cele in selectedSearches)
            {
                searches.Add(cele);
            }

            do
            {
                // Iterates a copy because entries are appended to searches inside the loop, and
                // changing the list being enumerated would throw.
                foreach (var affectedChannelListEntry in searches.ToList())
                {
                    if (affectedChannelListEntry.SearchDefinition != null)
                    {
                        var affectedSearchDefinitionId = affectedChannelListEntry.SearchDefinition.Id;

                        //------ Find searches whose expression applies this search.

                        foreach (var channelListEntry in this)
                        {
                            // Rows of other channels and the entry's own definition are excluded,
                            // so dependencies never cross channels.
                            if (channelListEntry.Channel.Id == affectedChannelListEntry.Channel.Id &&
                                 channelListEntry.SearchDefinition != null && channelListEntry.SearchDefinition.Id != affectedChannelListEntry.SearchDefinition.Id)
                            {
                                foreach (var searchClause in channelListEntry.SearchDefinition.SearchClauses)
                                {
                                    if ((searchClause.ClauseLhs.Function == EFunction.ESearch &&
                                         searchClause.ClauseLhs.SearchDefinitionId == affectedSearchDefinitionId) ||
                                         (searchClause.ClauseLhs.Function == EFunction.ESeries &&
                                         searchClause.ClauseLhs.SearchDefinitionId == affectedSearchDefinitionId))
                                    {
                                        if (!searches.Exists(x => x.Channel.Id == channelListEntry.Channel.Id &&
                                                                  x.SearchDefinition.Id == channelListEntry.SearchDefinition.Id))
                                        {
                                            searches.Add(channelListEntry);
                                            newDependentSearchAdded++;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (newDependentSearchAdded <= 0)
                {
                    break;
                }

                newDependentSearchAdded = 0;

            } while (true);

            searches = OrganiseSearchList(searches, false);

            return searches;
        }

        /// <summary>
        /// Mirror of the descendant walk. For each collected row, every ESearch or ESeries clause
        /// names a base definition, and that base's row on the same channel is pulled in; passes
        /// repeat until one adds nothing. The result is ordered with bases before dependents, so
        /// enabling starts a base before anything that reads it.
        /// </summary>
        private List<ChannelListEntryViewModel> GetAllAncestorSearchesIncludingSelected(IList<ChannelListEntryViewModel> selectedSearches)
        {
            var searches = new List<ChannelListEntryViewModel>();
            var newDependentSearchAdded = 0;

            //---- Add selected search.

            foreach (var cele in selectedSearches)
            {
                searches.Add(cele);
            }

            do
            {
                foreach (var affectedChannelListEntry in searches.ToList())
                {
                    if (affectedChannelListEntry.SearchDefinition != null)
                    {
                        foreach (var searchClause in affectedChannelListEntry.SearchDefinition.SearchClauses)
                        {
                            if (searchClause.ClauseLhs.Function == EFunction.ESearch)
                            {
                                if (!searches.Exists(x => x.Channel.Id == affectedChannelListEntry.Channel.Id &&
                                                           x.SearchDefinition.Id == searchClause.ClauseLhs.SearchDefinitionId))
                                {
                                    //---- Search must exist for the rows being added.

                                    var channel = (from x in this where (x.Channel.Id == affectedChannelListEntry.Channel.Id && x.SearchDefinition != null && x.SearchDefinition.Id == searchClause.ClauseLhs.SearchDefinitionId) select x).First();

                                    if (channel == null)
                                    {
                                        throw new Exception("Entry not found");
                                    }

                                    // The pulled-in row keeps its own Enabled state;
                                    // EnableSelectedSearches later skips rows already in the
                                    // requested state.
                                    searches.Add(channel);

                                    newDependentSearchAdded++;
                                }
                            }
                            else if (searchClause.ClauseLhs.Function == EFunction.ESeries)
                            {
                                if (!searches.Exists(x => x.Channel.Id == affectedChannelListEntry.Channel.Id &&
                                                           x.SearchDefinition.Id == searchClause.ClauseLhs.SearchDefinitionId))
                                {
                                    //---- Search must exist for the rows being added.

                                    var channel = (from x in this where (x.Channel.Id == affectedChannelListEntry.Channel.Id && x.SearchDefinition != null && x.SearchDefinition.Id == searchClause.ClauseLhs.SearchDefinitionId) select x).First();

                                    if (channel == null)
                                    {
                                        throw new Exception("Entry not found");
                                    }

                                    searches.Add(channel);
                                    newDependentSearchAdded++;
                                }
                            }
                        }
                    }
                }

                if (newDependentSearchAdded <= 0)
                {
                    break;
                }

                newDependentSearchAdded = 0;

            } while (true);

            searches = OrganiseSearchList(searches, true);

            return searches;
        }

        /// <summary>
        /// A channel keeps at least one row. When other rows share this ChannelNumber the row is
        /// deleted outright; otherwise it is kept and blanked into a search-less, enabled row. Rows
        /// not in the collection are ignored.
        /// </summary>
        private void RemoveSearch(ChannelListEntryViewModel rowToRemove)
        {
            int index;
            if ((index = IndexOf(rowToRemove)) == -1)
            {
                return;
            }

            //---- If any duplicates of channel number found, remove the row otherwise add search as null.

            if (Items.Count(x => x.ChannelNumber == rowToRemove.ChannelNumber) > 1)
            {
                // Restores the same index after removal, clamped to the new last row. Example:
                // with three rows, index 2 selected and one row removed, Count becomes 2, so the
                // index becomes 1. An emptied list gives -1.
                var row = SelectedIndex;

                RemoveSearch(rowToRemove.Search);

                Remove(index);

                if (Count > row)
                {
                    SelectedIndex = row;
                }
                else
                {
                    SelectedIndex = Count - 1;
                }
            }
            else
            {
                // Stops and removes the search only if the row had one; the blanking below happens
                // either way.
                if (this[index].Search != null)
                {
                    RemoveSearch(this[index].Search);
                }

                this[index].Enabled = true;
                this[index].Search = null;
                this[index].SearchDefinition = null;
            }

            // Checked after removal, so a blanked row that stays selected still triggers a
            // redisplay of its now-empty search.
            if (SelectedItem != null && SelectedItem == rowToRemove)
            {
                FireSelectedItemsChangedEvent();
            }
        }

        /// <summary>
        /// Removes in the given order, which callers supply dependents first, then re-sorts once at
        /// the end.
        /// </summary>
        private void RemoveSearches(IEnumerable<ChannelListEntryViewModel> rowsToRemove)
        {
            foreach (var cle in rowsToRemove)
            {
                RemoveSearch(cle);
            }

            SortChannelList();
        }

        /// <summary>
        /// Reorders a copy so that, for every ESearch or ESeries reference between rows of the same
        /// channel, the base sits before the dependent when isBaseSearchFirst is true and after it
        /// when false. Each out-of-order pair moves the base next to the dependent, and the scan
        /// restarts from the top. It ends only when a whole pass makes no move. Example with true:
        /// [B using A, A] gives dependentIndex 0 and baseIndex 1, so A moves to index 0, giving [A,
        /// B].
        /// </summary>
        private static List<ChannelListEntryViewModel> OrganiseSearchList(List<ChannelListEntryViewModel> searchList, bool isBaseSearchFirst)
        {
            var sourceList = new List<ChannelListEntryViewModel>();
            foreach (var s in searchList)
            {
                sourceList.Add(s);
            }

            bool continueOrganise = true;

            while (continueOrganise)
            {
                continueOrganise = false;

                foreach (var channelListEntry in sourceList.ToList())
                {
                    if (channelListEntry.SearchDefinition != null)
                    {
                        foreach (var searchClause in channelListEntry.SearchDefinition.SearchClauses)
                        {
                            if (searchClause.ClauseLhs.Function == EFunction.ESearch)
                            {
                                var dependentIndex = sourceList.FindIndex(x => x.Channel.Id == channelListEntry.Channel.Id &&
                                                                   x.SearchDefinition != null && x.SearchDefinition.Id == channelListEntry.SearchDefinition.Id);

                                var baseIndex = sourceList.FindIndex(x => x.Channel.Id == channelListEntry.Channel.Id &&
                                                                   x.SearchDefinition != null && x.SearchDefinition.Id == searchClause.ClauseLhs.SearchDefinitionId);

                                // With false, removing the base first shifts the dependent down by
                                // one, so inserting at dependentIndex lands the base just after
                                // it.
                                if (baseIndex >= 0 && ((dependentIndex < baseIndex) == isBaseSearchFirst))
                                {
                                    var baseEntry = sourceList[baseIndex];
                                    sourceList.RemoveAt(baseIndex);
                                    sourceList.Insert(dependentIndex, baseEntry);
                                    continueOrganise = true;
                                    // This break and the one below leave both the clause and entry
                                    // loops, so the scan restarts on a fresh snapshot after a
                                    // move.
                                    break;
                                }
                            }
                            else if (searchClause.ClauseLhs.Function == EFunction.ESeries)
                            {
                                var dependentIndex = sourceList.FindIndex(x => x.Channel.Id == channelListEntry.Channel.Id &&
                                                                   x.SearchDefinition != null && x.SearchDefinition.Id == channelListEntry.SearchDefinition.Id);

                                var baseIndex = sourceList.FindIndex(x => x.Channel.Id == channelListEntry.Channel.Id &&
                                                                   x.SearchDefinition != null && x.SearchDefinition.Id == searchClause.ClauseLhs.SearchDefinitionId);

                                if (baseIndex >= 0 && ((dependentIndex < baseIndex) == isBaseSearchFirst))
                                {
                                    var baseEntry = sourceList[baseIndex];
                                    sourceList.RemoveAt(baseIndex);
                                    sourceList.Insert(dependentIndex, baseEntry);
                                    continueOrganise = true;
                                    break;
                                }
                            }
                        }

                        if (continueOrganise)
                        {
                            break;
                        }
                    }
                }
            }

            return sourceList;
        }

        /// <summary>
        /// Ordering is delegated to the search config by definition. Each returned definition is
        /// mapped back to the first entry with that Id, so duplicate ids collapse and an unmatched
        /// definition yields a null entry.
        /// </summary>
        private List<SearchListEntryViewModel> OrganizeSearchDefinitionList(List<SearchListEntryViewModel> searchEntryList, bool isBaseSearchFirst)
        {
            var searches = new List<SearchDefinition>();

            foreach (var a in searchEntryList)
            {
                searches.Add(a.SearchDefinition);
            }

            searches = _searchConfig.OrganizeSearchDefinitions(searches, isBaseSearchFirst).ToList();

            var organizedEntryList = new List<SearchListEntryViewModel>();

            foreach (var searchDefinition in searches)
            {
                organizedEntryList.Add(searchEntryList.Find(x => x.SearchDefinition.Id == searchDefinition.Id));
            }

            return organizedEntryList;
        }

        /// <summary>
        /// Adds each permitted dragged definition to the target channel. The target row is filled
        /// in place while it has no definition, and later items get new rows for the same channel.
        /// Every accepted item gets a new Search registered with the config and started in the
        /// service. DropOnHeader shares the ref flag across rows, so only the first row created in
        /// the whole drop becomes selected.
        /// </summary>
        private void DropOnRow(ChannelListEntryViewModel cleVm,
            List<SearchListEntryViewModel> dragItems, bool sort,
            ref bool selectFirstAddedItem)
        {
            //---- Organize searches.

            dragItems = OrganizeSearchDefinitionList(dragItems, true);

            // Items were ordered bases first above, so when a dependent is checked here it can see
            // the base row just added for this channel.
            foreach (var dragItem in dragItems)
            {
                if (IsDropPermitted(cleVm, dragItem))
                {
                    ChannelListEntryViewModel modifyingModVm;

                    // Once the target row is filled, the next accepted item fails this test and
                    // takes the new-row branch.
                    if (cleVm.SearchDefinition == null)
                    {
                        cleVm.SearchDefinition = _searchConfig.GetSearchDefinition(dragItem.SearchDefinition.Id);
                        modifyingModVm = cleVm;
                    }
                    else
                    {
                        modifyingModVm = new ChannelListEntryViewModel(cleVm.Subject, cleVm.Channel, _reviewConfig.LoadedAlgorithmInfosDictionary[cleVm.Channel.AlgorithmId],
                                                       _searchConfig.GetSearchDefinition(dragItem.SearchDefinition.Id), null, _reviewConfig.P3Version);

                        AddItem(modifyingModVm);
                    }

                    var associatedChannelList = SearchHelper.GetAssociatedChannels(modifyingModVm.Channel, modifyingModVm.Subject, modifyingModVm.SearchDefinition,
                                                                   _searchConfig);

                    var search = new Search(modifyingModVm.SearchDefinition, modifyingModVm.Channel, modifyingModVm.Subject, associatedChannelList);

                    modifyingModVm.Search = search;

                    _searchConfig.AddSearch(search);

                    _searchService.AddSearch(search, _searchConfig);

                    if (selectFirstAddedItem)
                    {
                        SelectedItem = modifyingModVm;
                        selectFirstAddedItem = false;
                    }

                    // Fires only when the new row's search is the selected one, which includes the
                    // row just selected above.
                    if (SelectedItem != null && SelectedItem.Search != null && SelectedItem.Search.Id == modifyingModVm.Search.Id)
                    {
                        FireSelectedItemsChangedEvent();
                    }
                }
            }

            // Refresh below sorts as well, so the view ends sorted whether or not this flag is
            // set.
            if (sort)
            {
                SortChannelList();
            }

            Refresh();
        }

        #endregion Private Methods

        #region Public Methods

        /// <summary>
        /// Updates match counts, reapplies the sort descriptions and refreshes the view, all under
        /// the lock.
        /// </summary>
        public void Refresh()
        {
            lock (_lock)
            {
                UpdateAllMatches();
                SortChannelList();
                _channelListDataView.View.Refresh();
            }
        }

        /// <summary>
        /// True when at least one dragged item would be accepted by this row, which is enough for
        /// DropOnRow to change something.
        /// </summary>
        public bool IsDropPermitted(ChannelListEntryViewModel cleVm,
                                    List<SearchListEntryViewModel> dragItems)
        {
            foreach (var sleVm in dragItems)
            {
                if (IsDropPermitted(cleVm, sleVm))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when any row accepts any dragged item.
        /// </summary>
        public bool IsDropPermittedOnHeader(List<SearchListEntryViewModel> dragItems)
        {
            foreach (var cleVm in this)
            {
                if (IsDropPermitted(cleVm, dragItems))
                {
                    return true;
                }
            }

            return false;
        }

        public void DropOnRow(ChannelListEntryViewModel cleVm, List<SearchListEntryViewModel> dragItems)
        {
            var selectFirstAddedItem = true;

            DropOnRow(cleVm, dragItems, true, ref selectFirstAddedItem);
        }

        /// <summary>
        /// Offers the drop to every row. The index loop re-reads Count, so rows appended by a drop
        /// are visited too, and the collection is not enumerated while it changes.
        /// </summary>
        public void DropOnHeader(List<SearchListEntryViewModel> dragItems)
        {
            var selectFirstAddedItem = true;

            for (var a = 0; a < Count; a++)
            {
                DropOnRow(this[a], dragItems, false, ref selectFirstAddedItem);
            }

            SortChannelList();
        }


        /// <summary>
        /// Stores the selection, then returns the position of the first row whose sample rate
        /// differs from the recorded one. It returns -1 when none differs or no rate has been
        /// recorded yet.
        /// </summary>
        public int GetFirstInvalidSelectionIndex(IList<ChannelListEntryViewModel> selectedListVms)
        {
            if (selectedListVms == null)
            {
                throw new ArgumentNullException("selectedListVms");
            }

            SelectedRows = selectedListVms;

            if (_permittedSampleRate == -1)
            {
                return -1;
            }

            foreach (var cle in SelectedRows)
            {
                if (_permittedSampleRate != cle.Channel.SampleRate)
                {
                    return SelectedRows.IndexOf(cle);
                }
            }

            return -1;
        }

        /// <summary>
        /// An empty selection is stored without raising the event. A single-row selection records
        /// that row's sample rate, which persists through later multi-row selections until another
        /// single row is chosen.
        /// </summary>
        public void NewChannelListSelection(IList<ChannelListEntryViewModel> selectedListVms)
        {
            if (selectedListVms == null)
            {
                throw new ArgumentNullException("selectedListVms");
            }

            SelectedRows = selectedListVms;

            if (SelectedRows.Count == 0)
            {
                return;
            }

            if (SelectedRows.Count == 1)
            {
                _permittedSampleRate = SelectedRows[0].Channel.SampleRate;
            }

            FireSelectedItemsChangedEvent();
        }

        /// <summary>
        /// Removal extends to every dependent search on the same channels, so no remaining row
        /// keeps a clause naming a removed base.
        /// </summary>
        public void RemoveSearchesFromSelectedRows()
        {
            var searchesForSelectedRows = SelectedRows;

            if (searchesForSelectedRows == null ||
                !searchesForSelectedRows.Any())
            {
                return;
            }

            var searches = GetAllDecendentSearchesIncludingSelected(searchesForSelectedRows);

            RemoveSearches(searches);
        }

        /// <summary>
        /// Removes only the first row holding this search's Id, then re-sorts.
        /// </summary>
        public void DeleteSearch(Search search)
        {
            foreach (var cm in Items)
            {
                if (cm.Search != null && cm.Search.Id == search.Id)
                {
                    RemoveSearch(cm);
                    break;
                }
            }

            SortChannelList();
        }

        /// <summary>
        /// Matches by SearchName, so a search selected on one channel is removed from every channel
        /// whose row shows the same name, along with their dependents.
        /// </summary>
        public void RemoveSelectedSearchesFromAllRows()
        {
            bool reDisplaySearch = false;

            var searchesForSelectedRows = SelectedRows;

            var searches = new List<ChannelListEntryViewModel>();

            if (searchesForSelectedRows == null ||
                !searchesForSelectedRows.Any())
            {
                return;
            }

            foreach (var selectedSearch in searchesForSelectedRows)
            {
                var searchName = selectedSearch.SearchName;

                foreach (var cle in this)
                {
                    if (cle.SearchName == searchName)
                    {
                        if (!searches.Contains(cle))
                        {
                            searches.Add(cle);

                            //---- If selected row appears in more than one row. we need to fire selection change event.

                            if (ChannelListDataView.IndexOf(cle) == SelectedIndex)
                            {
                                // Compares the row's position in the sorted view with
                                // SelectedIndex, so the event fires when the selected row is among
                                // those being removed.
                                reDisplaySearch = true;
                            }
                        }
                    }
                }
            }

            searches = GetAllDecendentSearchesIncludingSelected(searches);

            RemoveSearches(searches);

            if (reDisplaySearch)
            {
                FireSelectedItemsChangedEvent();
            }
        }

        /// <summary>
        /// Collects rows whose definition Id is in the given list, skipping rows without a
        /// definition, and removes them with their dependents.
        /// </summary>
        public void DeleteSelectedSearches(IList<Guid> searchDefinitionIds)
        {
            var searchesToBeDeleted = new List<ChannelListEntryViewModel>();

            foreach (var cle in Items)
            {
                if (cle.SearchDefinition != null && searchDefinitionIds.Contains(cle.SearchDefinition.Id))
                {
                    searchesToBeDeleted.Add(cle);
                }
            }

            var searches = GetAllDecendentSearchesIncludingSelected(searchesToBeDeleted);

            RemoveSearches(searches);
        }

        /// <summary>
        /// Enabling pulls in base searches and starts them bases first; disabling pulls in
        /// dependents and stops them dependents first. Rows already in the requested state, or
        /// without a definition, are skipped. The selected-items event fires once per changed row.
        /// </summary>
        public void EnableSelectedSearches(IList<ChannelListEntryViewModel> selectedList, bool enable)
        {
            List<ChannelListEntryViewModel> searches;

            //------ Find searches in the selected row.

            if (enable)
            {
                searches = GetAllAncestorSearchesIncludingSelected(selectedList);

                searches = OrganiseSearchList(searches, true);
            }
            else
            {
                searches = GetAllDecendentSearchesIncludingSelected(selectedList);

                searches = OrganiseSearchList(searches, false);
            }

            foreach (var search in searches)
            {
                if (search.SearchDefinition != null && search.Enabled != enable)
                {
                    if (enable)
                    {
                        var associatedChannelList = SearchHelper.GetAssociatedChannels(search.Channel, search.Subject, search.SearchDefinition,
                                                                       _searchConfig);

                        // Each enable builds a fresh Search rather than reusing the stopped one,
                        // which was cleared from the row on disable.
                        var newSearch = new Search(search.SearchDefinition, search.Channel, search.Subject, associatedChannelList);

                        search.Search = newSearch;

                        _searchConfig.AddSearch(search.Search);

                        _searchService.AddSearch(search.Search, _searchConfig);
                    }
                    else
                    {
                        DisableSearch(search.Search);
                        search.Search = null;
                    }

                    search.Enabled = enable;
                    FireSelectedItemsChangedEvent();
                }
            }

            SortChannelList();
        }

        /// <summary>
        /// Choosing the current column flips the direction; any other column becomes the primary
        /// key in ascending order.
        /// </summary>
        public void Sort(object parameter)
        {
            var param = parameter as string;

            if (_sortBy == param)
            {
                _sortDirection = (_sortDirection == ListSortDirection.Ascending) ? ListSortDirection.Descending : ListSortDirection.Ascending;
            }
            else
            {
                _sortBy = param;

                _sortDirection = ListSortDirection.Ascending;
            }

            SortChannelList();
        }

        /// <summary>
        /// Updates only the first row holding this search, without the enabled and completed checks
        /// that UpdateAllMatches applies.
        /// </summary>
        public void UpdateMatch(Guid searchId)
        {
            lock (_lock)
            {
                foreach (var item in Items)
                {
                    if (item.Search != null && item.Search.Id == searchId)
                    {
                        item.Matches = _searchService.GetMatchResultsCount(item.Search, ResultType);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first selected row's search, which may itself be null for a search-less row.
        /// </summary>
        public Search GetSelectedRowSearch()
        {
            if (SelectedRows != null && SelectedRows.Count > 0)
            {
                return SelectedRows[0].Search;
            }

            return null;
        }

        /// <summary>
        /// Re-reads whether search association is permitted. ModifyAssociation raises a
        /// notification even when the answer is unchanged.
        /// </summary>
        public void SmartCardStatusChanged()
        {
            ModifyAssociation = _searchService.IsFeaturePermitted(EControlledFeatures.EAdvSearchSearchAssociation);
        }

        /// <summary>
        /// Disposes each row but leaves it in the collection.
        /// </summary>
        public void Dispose()
        {
            foreach (var item in Items)
            {
                item.Dispose();
            }
        }
        #endregion Public Methods
    }
}
