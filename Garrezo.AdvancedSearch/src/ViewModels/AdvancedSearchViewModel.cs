/*
 * Coordinates the advanced-search window. It builds the channel list, search list, definition
 * editor and three result views from shared search and review settings and one search service,
 * then keeps them in step. Service events mostly queue view refreshes on the dispatcher captured
 * at construction. Redraw, sync, mark and cycle-deletion calls go to GarrezoReview through the
 * main-thread dispatcher. Edits to a search definition are routed by the effect the definition
 * reports: heavier effects walk descendant definitions, decide which definitions and
 * channel-search associations are deleted, reset or re-run, ask the user to confirm, then copy the
 * edit in. Definitions can also be imported from and exported to XML, and Dispose detaches every
 * handler the constructor attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Garrezo.AdvancedSearch.Helpers;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Models.DomainModel;
using Garrezo.AdvancedSearch.Models.Service;
using Garrezo.AdvancedSearch.Interfaces;
using System.Windows;
using Microsoft.Win32;
using Garrezo.AdvancedSearch.Infrastructure;
using System.Xml;
using System.IO;
using System.Windows.Threading;

namespace Garrezo.AdvancedSearch.ViewModels
{
	/// <summary>
	/// The service and child view models hold references to this instance through their events, so
	/// an owner must call Dispose when the window closes or the instance stays reachable and keeps
	/// reacting to service events.
	/// </summary>
	public class AdvancedSearchViewModel : NotifyPropertyChanged, IDisposable, IAdvancedSearchViewModel
	{
		#region Properties

		/// <summary>
		/// The same config, review settings, GarrezoReview and service instances are handed to
		/// every child view model, so a change made through one child is seen by the others.
		/// </summary>
		public ISearchConfig SearchConfig { get; private set; }
		public IReviewConfig ReviewConfig { get; private set; }
		public IGarrezoReview GarrezoReview { get; private set; }
		public ISearchService SearchService { get; private set; }

		public ChannelListViewModel ChannelListVm { get; private set; }
		public SearchListViewModel SearchListVm { get; private set; }
		public SearchDefinitionViewModel SearchDefinitionVm { get; private set; }
		public ResultsDataViewViewModel ResultsDataViewVm { get; private set; }
		public ResultsWaveViewViewModel ResultsWaveViewVm { get; private set; }
		public ResultsDistributionViewModel ResultsDistributionVm { get; private set; }

		/// <summary>
		/// A different value is written straight into the shared config, the distribution view
		/// recomputes, and the search title is refreshed so a [Modified] mark can appear. Setting
		/// the current value does nothing. The only change notifications raised are those for
		/// SearchTitle and its tooltip.
		/// </summary>
		public int BinLength
		{
			get { return SearchConfig.BinLength; }
			set
			{
				if (SearchConfig.BinLength != value)
				{
					SearchConfig.BinLength = value;
					ResultsDistributionVm.OnSettingsChanged();
					RefreshSearchTitle();
				}
			}
		}

		/// <summary>
		/// Same pattern as BinLength: writes through to SearchConfig, then recomputes the
		/// distribution view and refreshes the search title only when the value really changes.
		/// </summary>
		public int DataPercentage
		{
			get { return SearchConfig.DataPercentage; }
			set
			{
				if (SearchConfig.DataPercentage != value)
				{
					SearchConfig.DataPercentage = value;
					ResultsDistributionVm.OnSettingsChanged();
					RefreshSearchTitle();
				}
			}
		}

		/// <summary>
		/// Set by UpdateFileMenuOptions to true only when every configured search is Completed;
		/// with no searches at all it also becomes true.
		/// </summary>
		private bool _isReportOptionEnabled;
		public bool IsReportOptionEnabled
		{
			get { return _isReportOptionEnabled; }
			set
			{
				if (_isReportOptionEnabled != value)
				{
					_isReportOptionEnabled = value;
					OnPropertyChanged(() => IsReportOptionEnabled);
				}
			}
		}
        #endregion

		#region Constructor/Destructor

		/// <summary>
		/// Two dispatchers are kept. _dispatcher is the one current on the constructing thread and
		/// is used for this view's own refreshes. mainThreadDispatcher is used for every call into
		/// GarrezoReview.
		/// </summary>
		public AdvancedSearchViewModel(Dispatcher mainThreadDispatcher, ISearchConfig searchConfig, IReviewConfig reviewConfig,
                        IGarrezoReview garrezoReview, ISearchService searchService)
		{
			_mainThreadDispatcher = mainThreadDispatcher;
			// Captured here, so the view model has to be constructed on the thread that owns its
			// views; every later BeginInvoke on _dispatcher runs view refreshes on that thread.
			_dispatcher = Dispatcher.CurrentDispatcher;

            // Written to the field rather than the ResultsType property, because the property
            // setter refreshes and resets child views that do not exist yet at this point.
            _resultsType = MatchResultType.Accepted;

            SearchConfig = searchConfig;
            ReviewConfig = reviewConfig;
            GarrezoReview = garrezoReview;
            SearchService = searchService;

            SearchListVm = new SearchListViewModel(SearchConfig, ReviewConfig, SearchService);
            // Only the channel list receives the main-thread dispatcher, so its own GarrezoReview
            // calls can be marshalled the same way as this class's.
            ChannelListVm = new ChannelListViewModel(SearchConfig, ReviewConfig, GarrezoReview, SearchService, _mainThreadDispatcher);

            SearchDefinitionVm = new SearchDefinitionViewModel(SearchConfig, ReviewConfig);
            ResultsDataViewVm = new ResultsDataViewViewModel(SearchConfig, ReviewConfig, GarrezoReview, SearchService);
            ResultsWaveViewVm = new ResultsWaveViewViewModel(SearchConfig, ReviewConfig, GarrezoReview, SearchService);
            ResultsDistributionVm = new ResultsDistributionViewModel(this, SearchConfig, ReviewConfig, GarrezoReview, SearchService);

            // Selection changes in the channel list are handled synchronously, on whatever thread
            // raises them, unlike the service events below.
            ChannelListVm.SelectedItemsChanged += OnChannelListSelectedItemsChanged;

			// Every service handler below either queues work on _dispatcher or marshals a
			// GarrezoReview call to _mainThreadDispatcher.
			searchService.SmartCardStatusChangedEvent += OnSmartCardStatusChanged;
			searchService.SearchStatusChanged += OnSearchStatusChanged;
			searchService.SearchResultsChanged += OnSearchResultsChanged;
            searchService.ReviewChangeNotificationEvent += OnReviewChangeNotification;
			searchService.ConfigurationSavedEvent += OnConfigurationSaved;
			searchService.ResultsSavedEvent += OnResultsSaved;

            // subscribe to internal sync from grid/wave
            ResultsDataViewVm.InternalSyncEvent += OnInternalSyncFromResultsDataGrid;
            ResultsWaveViewVm.InternalSyncEvent += OnInternalSyncFromWaveView;
            // The distribution view's sync does not move the grid or wave view; it only refreshes
            // the search title.
            ResultsDistributionVm.InternalSyncEvent += OnInternalSyncFromDistributionView;
            // subscribe to external sync from grid/wave
            ResultsDataViewVm.ExternalSyncEvent += OnExternalSync;
            // Both result views share one external-sync handler, which pushes the selected match
            // to GarrezoReview.
            ResultsWaveViewVm.ExternalSyncEvent += OnExternalSync;
            // Mark and cycle-deletion requests from either result view are forwarded to
            // GarrezoReview on its primary channel and wait for it to finish.
            ResultsDataViewVm.AddBdmsEvent += OnAddBdms;
            ResultsWaveViewVm.AddBdmsEvent += OnAddBdms;
            ResultsDataViewVm.DeleteCyclesEvent += OnDeleteCycles;
            ResultsWaveViewVm.DeleteCyclesEvent += OnDeleteCycles;

            // Initial state: results title from the service, list views filled for Accepted
            // results, then channels with background colour redrawn.
            ResultsChanged = SearchService.HaveResultsChanged();
			RefreshSearchViews();
            RefreshGraphs();
        }

        /// <summary>
        /// Queues one RedrawChannel per distinct primary channel among completed searches whose
        /// definition displays background colour. For example, two such searches on channel 7 cause
        /// one redraw, because channelIds records 7 after the first. The redraws run later on the
        /// main dispatcher, so this returns before any channel is drawn.
        /// </summary>
        private void RefreshGraphs()
        {
            List<long> channelIds = new List<long>();
            foreach (Search search in SearchConfig.GetSearches())
            {
                if (search.SearchDefinition.IsBackgroundColorDisplayed && 
                    search.Status == SearchStatus.Completed && 
                    !channelIds.Contains(search.PrimaryChannel.Id))
                {
                    // search is the foreach variable, which C# 5 and later give a fresh copy per
                    // iteration, so each queued delegate redraws its own search's channel.
                    _mainThreadDispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate { GarrezoReview.RedrawChannel(search.PrimaryChannel.Id); });
                    channelIds.Add(search.PrimaryChannel.Id);
                }
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Recomputes ResultsChanged from the service and re-raises the results title and tooltip,
        /// queued on the view thread rather than run on the raising thread.
        /// </summary>
        private void OnResultsSaved(object sender, EventArgs e)
		{
			_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)RefreshResultsTitle);
		}

		/// <summary>
		/// Re-reads the configuration's changed state through RefreshSearchTitle on the view
		/// thread.
		/// </summary>
		void OnConfigurationSaved(object sender, EventArgs e)
		{
			_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)RefreshSearchTitle);
		}

		/// <summary>
		/// Only the wave view is refreshed when a change notification arrives; the grid and
		/// distribution views are left as they are.
		/// </summary>
		void OnReviewChangeNotification(object sender, EventArgs e)
		{
			_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)ResultsWaveViewVm.Refresh);
		}

		/// <summary>
		/// Reacts only when the sender is a ChannelListViewModel. The hint is updated first, then
		/// all three result views are rebuilt for the selected row's search, which may be null,
		/// with the current ResultsType.
		/// </summary>
		void OnChannelListSelectedItemsChanged(object sender, EventArgs e)
		{
            if (sender is ChannelListViewModel)
			{
                Search selectedRowSearch = ChannelListVm.GetSelectedRowSearch();
                RefreshSearchHint(selectedRowSearch);

				ResultsDataViewVm.Reset(selectedRowSearch, ResultsType);
				ResultsWaveViewVm.Reset(selectedRowSearch, ResultsType);
                ResultsDistributionVm.Reset(selectedRowSearch, ResultsType);
            }
        }

		/// <summary>
		/// Events for searches not found in the config are ignored. Otherwise the lists are always
		/// refreshed, the result views only when the changed search is the selected row, and the
		/// channel is redrawn when its definition shows background colour. ResultsChanged is
		/// re-read last so the results title reflects the new data.
		/// </summary>
		void OnSearchResultsChanged(object sender, SearchEventArgs eventArgs)
		{
			Search search = SearchConfig.GetSearch(eventArgs.ChannelId, eventArgs.SearchDefId);
			if (search == null)
			{
				return;
			}

			_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)RefreshSearchViews);
            Search selectedRowSearch = ChannelListVm.GetSelectedRowSearch();
            if (selectedRowSearch != null && selectedRowSearch.Id == search.Id)
            {
                _dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)RefreshResultViews);
                // Runs immediately, before the queued RefreshResultViews, which updates the hint
                // again once it executes.
                RefreshSearchHint(selectedRowSearch);
            }

            if (search.SearchDefinition.IsBackgroundColorDisplayed)
            {
                _mainThreadDispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate { GarrezoReview.RedrawChannel(search.PrimaryChannel.Id); });
            }
            ResultsChanged = SearchService.HaveResultsChanged();
        }

        /// <summary>
        /// The hint is cleared first, so ShowSearchHint goes false. It is then set to a message
        /// when the row has no search, or when the search has zero results of the current
        /// ResultsType. A search with results leaves the hint null and hidden. SearchTitle is
        /// re-raised at the end.
        /// </summary>
        private void RefreshSearchHint(Search channelListSelectedRowSearch)
        {
            SearchHint = null;
            if (channelListSelectedRowSearch == null)
            {
                SearchHint = NoSearchAssociated;
            }
            else
            {
                if (SearchService.GetMatchResultsCount(channelListSelectedRowSearch, ResultsType) == 0)
                {
                    SearchHint = NoSearchResults;
                }
            }
            OnPropertyChanged(() => SearchTitle);
        }

        /// <summary>
        /// Both list views get the current result type before refreshing, so they refresh against
        /// the same type as the result views.
        /// </summary>
        void RefreshSearchViews()
		{
			ChannelListVm.ResultType = _resultsType;
            SearchListVm.ResultType = _resultsType;
            ChannelListVm.Refresh();
            SearchListVm.Refresh();
        }

        /// <summary>
        /// Refresh keeps the search the grid and wave view already hold, while the distribution
        /// view is always rebuilt through Reset for the selected row.
        /// </summary>
        void RefreshResultViews()
        {
            Search selectedRowSearch = ChannelListVm.GetSelectedRowSearch();
            RefreshSearchHint(selectedRowSearch);
            ResultsDataViewVm.Refresh();
            ResultsWaveViewVm.Refresh();
            ResultsDistributionVm.Reset(selectedRowSearch, ResultsType);
        }

        /// <summary>
        /// Used when ResultsType changes: unlike RefreshResultViews, all three views are rebuilt
        /// for the selected row with the new type.
        /// </summary>
        void ResetResultViews()
        {
            Search selectedRowSearch = ChannelListVm.GetSelectedRowSearch();
            RefreshSearchHint(selectedRowSearch);
            ResultsDataViewVm.Reset(selectedRowSearch, ResultsType);
            ResultsWaveViewVm.Reset(selectedRowSearch, ResultsType);
            ResultsDistributionVm.Reset(selectedRowSearch, ResultsType);
        }

		/// <summary>
		/// While a search is InProgress only the lists refresh. Once its status is anything else
		/// and it is the selected row, the result views are refreshed too. Channel redraw follows
		/// the same background-colour rule as OnSearchResultsChanged.
		/// </summary>
		void OnSearchStatusChanged(object sender, SearchEventArgs eventArgs)
		{
			Search search = SearchConfig.GetSearch(eventArgs.ChannelId, eventArgs.SearchDefId);
			if (search == null)
			{
				return;
			}

            _dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)RefreshSearchViews);

            if (search.Status != SearchStatus.InProgress)
			{
                Search selectedRowSearch = ChannelListVm.GetSelectedRowSearch();
                if (selectedRowSearch != null && selectedRowSearch.Id == search.Id)
				{
					_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)RefreshResultViews);
				}
			}

			if (search.SearchDefinition.IsBackgroundColorDisplayed)
			{
                _mainThreadDispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate { GarrezoReview.RedrawChannel(search.PrimaryChannel.Id); });
            }
        }

		/// <summary>
		/// All four views are notified inside one queued delegate, so they update together on the
		/// view thread.
		/// </summary>
		void OnSmartCardStatusChanged(object sender, EventArgs eventArgs)
		{
			_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
			{
				ResultsWaveViewVm.SmartCardStatusChanged();
                ResultsDataViewVm.SmartCardStatusChanged();
                SearchListVm.SmartCardStatusChanged();
				ChannelListVm.SmartCardStatusChanged();
			});
        }

		/// <summary>
		/// A row chosen in the grid moves the wave view to the same match result.
		/// </summary>
		void OnInternalSyncFromResultsDataGrid(object sender, SyncInfoEventArgs eventArgs)
		{
            ResultsWaveViewVm.Sync(eventArgs.MatchResult);
        }

		/// <summary>
		/// A match chosen in the wave view reaches the grid as its segment's log time, start and
		/// end, not as the match result object.
		/// </summary>
		void OnInternalSyncFromWaveView(object sender, SyncInfoEventArgs eventArgs)
		{
            ResultsDataViewVm.Sync(eventArgs.MatchResult.MatchSegment.LogTime,
                eventArgs.MatchResult.MatchSegment.StartTime, eventArgs.MatchResult.MatchSegment.EndTime);
        }

        void OnInternalSyncFromDistributionView(object sender, SyncInfoEventArgs eventArgs)
        {
            RefreshSearchTitle();
        }

        /// <summary>
        /// Invoke, not BeginInvoke: the raising view waits until GarrezoReview has synced to the
        /// channel and segment times. Called from the main thread itself, Invoke runs the delegate
        /// directly.
        /// </summary>
        void OnExternalSync(object sender, SyncInfoEventArgs eventArgs)
		{
            _mainThreadDispatcher.Invoke(() => GarrezoReview.SyncData(eventArgs.ChannelId,
                eventArgs.MatchResult.MatchSegment.LogTime,
                eventArgs.MatchResult.MatchSegment.StartTime, eventArgs.MatchResult.MatchSegment.EndTime));
        }

        /// <summary>
        /// Segments are marked on the search's primary channel; the call blocks until GarrezoReview
        /// returns.
        /// </summary>
        void OnAddBdms(object sender, AddBdmsEventArgs eventArgs)
		{
            _mainThreadDispatcher.Invoke(() => GarrezoReview.AddBadDataMarks(eventArgs.Search.PrimaryChannel.Id, eventArgs.Segments));
        }

        /// <summary>
        /// Cycles are deleted on the search's primary channel, again blocking until the main thread
        /// has finished.
        /// </summary>
        void OnDeleteCycles(object sender, DeleteCyclesEventArgs eventArgs)
		{
            _mainThreadDispatcher.Invoke(() => GarrezoReview.DeleteCycles(eventArgs.Search.PrimaryChannel.Id, eventArgs.Segments));
        }

        /// <summary>
        /// Only the data grid is told which definition changed; the wave and distribution views are
        /// not notified here.
        /// </summary>
        void NotifyResultViewsOfSearchDefinitionChange(Guid searchDefId)
		{
			ResultsDataViewVm.SearchDefinitionChanged(searchDefId);
		}
        #endregion

        #region Private Functions

        /// <summary>
        /// Hint texts used by RefreshSearchHint: the first when the selected channel row has no
        /// search, the second when its search has no results of the current type.
        /// </summary>
        private readonly string NoSearchAssociated = "No search associated with the channel, drag a search onto the channel or select another channel-search association";
        private readonly string NoSearchResults = "No results available, modify search definition or choose a new channel-search association";
        private readonly Dispatcher _dispatcher;
        private readonly Dispatcher _mainThreadDispatcher;
        /// <summary>
        /// Backing field, assigned directly in the constructor to avoid the property setter's
        /// refreshes.
        /// </summary>
        private MatchResultType _resultsType;
        private bool _resultsChanged;
        private bool _showSearchHint;
        private string _searchHint;

        /// <summary>
        /// Asks SearchConfig and, as a side effect, sets or clears SearchTitleToolTip without
        /// raising a notification. SearchTitle calls this on every read, so the tooltip follows the
        /// config whenever the title is bound.
        /// </summary>
        public bool HasConfigurationChanged()
		{
			bool configChanged = SearchConfig.HasConfigurationChanged();
			SearchTitleToolTip = configChanged ? "Configuration changed, save Review Protocol to save changes" : null;
			return configChanged;
		}

		/// <summary>
		/// HasConfigurationChanged runs first so the tooltip text is current before both
		/// notifications go out.
		/// </summary>
		public void RefreshSearchTitle()
		{
			HasConfigurationChanged();
            OnPropertyChanged(() => SearchTitle);
            OnPropertyChanged(() => SearchTitleToolTip);
		}

		public void RefreshResultsTitle()
		{
			ResultsChanged = SearchService.HaveResultsChanged();
            OnPropertyChanged(() => ResultsTitle);
            OnPropertyChanged(() => ResultsTitleToolTip);
        }

		/// <summary>
		/// Computed on every read, not cached; each read queries SearchConfig again.
		/// </summary>
		public string SearchTitle => HasConfigurationChanged() ? "Search [Modified]" : "Search";
        public string SearchTitleToolTip { get; private set; }

		/// <summary>
		/// The setter raises both notifications every time, even when the value is unchanged. The
		/// tooltip is assigned only when the value is true.
		/// </summary>
		public bool ResultsChanged
		{
			get { return _resultsChanged; }
			private set
			{
				_resultsChanged = value;
				if (_resultsChanged)
				{
					ResultsTitleToolTip = "Results changed, save Marks Section to save changes";
				}
                OnPropertyChanged(() => ResultsTitle);
                OnPropertyChanged(() => ResultsTitleToolTip);
			}
		}

		/// <summary>
		/// Example: ResultsType Rejected with unsaved result changes gives "Rejected Results
		/// [Modified]". Any type other than Accepted is labelled Rejected Results.
		/// </summary>
		public string ResultsTitle
		{
			get 
			{
				string title = ResultsType == MatchResultType.Accepted ? "Results" : "Rejected Results";
				if (ResultsChanged)
				{
					title += " [Modified]";
				}
				return title;
			}
		}

        public string ResultsTitleToolTip { get; private set; }

		/// <summary>
		/// Driven by SearchHint, which sets it to whether the hint text is non-empty.
		/// </summary>
		public bool ShowSearchHint
		{
			get { return _showSearchHint; }
			set
			{
				_showSearchHint = value;
                OnPropertyChanged(() => ShowSearchHint);
			}
		}

        /// <summary>
        /// Null or empty text hides the hint, and any other text shows it. ShowSearchHint notifies
        /// before SearchHint does.
        /// </summary>
        public string SearchHint
        {
            get { return _searchHint; }
            set
            {
                _searchHint = value;
                ShowSearchHint = !string.IsNullOrEmpty(_searchHint);
                OnPropertyChanged(() => SearchHint);
            }
        }

        /// <summary>
        /// Setting the same value is ignored. A real change notifies, refreshes both lists, then
        /// rebuilds every result view for the selected row with the new type.
        /// </summary>
        public MatchResultType ResultsType
		{
			get { return _resultsType; }
			set 
			{ 
				if (_resultsType != value)
				{
					_resultsType = value;
                    OnPropertyChanged(() => ResultsType);
					OnPropertyChanged(()=> ResultsTitle);
                    RefreshSearchViews();
					ResetResultViews();
				}
			}
		}

		/// <summary>
		/// Handles a change that invalidates dependants. Descendant definitions are walked in the
		/// order OrganizeSearchDefinitions returns. Each is marked invalid if a search-referencing
		/// clause points at a definition already marked invalid, or if its clauses' algorithm codes
		/// stop overlapping. That first check only sees definitions visited earlier, so it depends
		/// on the returned order. Every search on any descendant is then removed. After the user
		/// confirms, invalid definitions are deleted, then those searches, and only then is the
		/// edit copied in.
		/// </summary>
		void UpdateSearchDefinitionForEffectTypeRemoveAll(SearchDefinition oldSearchDefinition, 
															SearchDefinition newSearchDefinition)
		{
			// get decendent search definitions
			IList<SearchDefinition> childSearchDefs = SearchConfig.GetDecendentSearchDefinitions(oldSearchDefinition, true);
			childSearchDefs = SearchConfig.OrganizeSearchDefinitions(childSearchDefs, true);
			
			// collect invalid / valid search definitions
			var invalidSearchDefs = new List<SearchDefinition>();
			var validSearchDefs = new List<SearchDefinition>();
            foreach (SearchDefinition childSearchDef in childSearchDefs)
			{
				bool isSearchDefValid = true;

				// a derived search definition is valid if all of its 
				// ancestors use a consistent algorithm id for the same parameter name
				var paramIds = new List<int>();
				// Worked case: clause 1 yields codes {3,5}, so paramIds becomes {3,5}. Clause 2
				// yields {5,9}, which overlaps, so paramIds becomes {5,9}. Clause 3 yields {3},
				// with no overlap against {5,9}, so the definition is invalid. Each clause is
				// compared only with the previous qualifying clause.
				bool initial = true;
				
				// for each clause using an associated search definition...
				foreach (SearchClause clause in childSearchDef.SearchClauses)
				{
					// Only ESearch and ESeries clauses take part. For the clause that refers to
					// the edited definition, GetAlgoCodes receives the new definition so its new
					// codes are used. Only the first item of each code tuple is compared, with
					// duplicates removed.
					if (clause.ClauseLhs.Function == EFunction.ESearch || 
                        clause.ClauseLhs.Function == EFunction.ESeries)
					{
						if (invalidSearchDefs.Exists(x => x.Id == clause.ClauseLhs.SearchDefinitionId))
						{
							isSearchDefValid = false;
							break;
						}

						// get the (possibly new) algo codes associated with the associated search definition...
						List<int> newAlgoIds = (from x in clause.GetAlgoCodes(SearchConfig, clause.ClauseLhs.SearchDefinitionId == newSearchDefinition.Id ? newSearchDefinition : null)
												select x.Item1).Distinct().ToList();
						if (initial)
						{
							paramIds.AddRange(newAlgoIds);
							initial = false;
						}
						else
						{
							if (paramIds.Intersect(newAlgoIds).Any())
							{
								paramIds.Clear();
								paramIds.AddRange(newAlgoIds);
							}
							else
							{
								isSearchDefValid = false;
								break;
							}
						}
					}
				}

				// A definition with no qualifying clauses keeps isSearchDefValid true and counts
				// as valid.
				if (isSearchDefValid)
				{
					validSearchDefs.Add(childSearchDef);
				}
				else
				{
					invalidSearchDefs.Add(childSearchDef);
				}
			}

			// get searches involving invalid/valid search definitions
			var invalidSearches = new List<Search>();
			foreach (Search search in SearchConfig.GetSearches().ToList())
			{
				// Searches on valid descendants are included too, so in this effect type every
				// association to any descendant is removed, not only those on invalid definitions.
				if (invalidSearchDefs.Exists(x => x.Id == search.SearchDefinition.Id) ||
													 validSearchDefs.Exists(x => x.Id == search.SearchDefinition.Id))
				{
					invalidSearches.Add(search);
				}
			}

			// get message
			string errorMessage = GetWarningMessageForSearchDefinitionUpdate(invalidSearchDefs, invalidSearches, null);

			// display message & ask whether to continue
			if (errorMessage != string.Empty)
			{
				// The dialog appears only for a non-empty message. Cancel returns before anything
				// is deleted or copied, so the stored definition keeps its old properties.
				MessageBoxResult result = MessageBox.Show(errorMessage, "Effect of change", MessageBoxButton.OKCancel);
				if (result == MessageBoxResult.Cancel)
				{
					// do not update
					return;
				}
			}

            // if there are any invalid search definitions remove them
			if (invalidSearchDefs.Count > 0)
			{
				// Invalid definitions are matched to search-list entries by Id; a definition with
				// no entry in SearchListEntries is simply not passed on.
				invalidSearchDefs = SearchConfig.OrganizeSearchDefinitions(invalidSearchDefs, false).ToList();
				var selectedSearchListEntries = new List<SearchListEntryViewModel>();

                foreach (SearchDefinition invalidSearchDef in invalidSearchDefs)
				{
                    foreach (SearchListEntryViewModel visibleSearchDef in SearchListVm.SearchListEntries)
					{
                        if (visibleSearchDef.SearchDefinition.Id == invalidSearchDef.Id)
						{
                            selectedSearchListEntries.Add(visibleSearchDef);
							break;
						}
					}
				}
                // DeleteSelectedSearches removes the definitions from the channel rows and the
                // search list, then refreshes the result views.
                DeleteSelectedSearches(selectedSearchListEntries);
			}

			// remove/reset any searches involving invalid searchdefinitions
			if (invalidSearches.Count > 0)
			{
				// Only the definition Ids of these searches are passed to the channel list for
				// deletion.
				invalidSearches = SearchConfig.OrganizeSearches(invalidSearches, false).ToList();
				var searchDefIds = (from search in invalidSearches select search.SearchDefinition.Id).ToList();
				ChannelListVm.DeleteSelectedSearches(searchDefIds);
			}

			// copy in the new search definition properties
			oldSearchDefinition.Copy(newSearchDefinition);
			// The grid is notified after the copy, so it reads the new properties.
			NotifyResultViewsOfSearchDefinitionChange(oldSearchDefinition.Id);
		}

		/// <summary>
		/// Uses the same validity walk as the remove-all path, but splits searches on valid
		/// descendants. Such a search is removed if its channel's algorithm has no code in the new
		/// definition, or if a referenced definition has no search on the same primary channel, or
		/// if that search is already marked for removal. Otherwise it is reset. Reset searches are
		/// removed from the service before the copy and added again after it over the entire range.
		/// </summary>
		void UpdateSearchDefinitionForEffectTypeReset(SearchDefinition oldSearchDefinition, 
													SearchDefinition newSearchDefinition)
		{
            // get decendent search definitions
            IList<SearchDefinition> childSearchDefs = SearchConfig.GetDecendentSearchDefinitions(oldSearchDefinition, true);
            childSearchDefs = SearchConfig.OrganizeSearchDefinitions(childSearchDefs, true);

            // collect invalid search defintions and valid search definitions
            var invalidSearchDefs = new List<SearchDefinition>();
            var validSearchDefs = new List<SearchDefinition>();

            // for each descendent search definition...
            foreach (SearchDefinition childSearchDef in childSearchDefs)
            {
                bool isSearchDefValid = true;

                // a derived search definition is valid if all of its 
                // ancestors use the same algorithm id
                var paramIds = new List<int>();
                bool initial = true;

                // for each clause using an associated search definition...
                foreach (SearchClause clause in childSearchDef.SearchClauses)
                {
                    if (clause.ClauseLhs.Function == EFunction.ESearch ||
                        clause.ClauseLhs.Function == EFunction.ESeries)
                    {
                        if (invalidSearchDefs.Exists(x => x.Id == clause.ClauseLhs.SearchDefinitionId))
                        {
                            isSearchDefValid = false;
                            break;
                        }

                        // get the (possibly new) algo codes associated with the associated search definition...
                        List<int> newAlgoIds = (from x in clause.GetAlgoCodes(SearchConfig, clause.ClauseLhs.SearchDefinitionId == newSearchDefinition.Id ? newSearchDefinition : null)
                                                select x.Item1).Distinct().ToList();
                        if (initial)
                        {
                            paramIds.AddRange(newAlgoIds);
                            initial = false;
                        }
                        else
                        {
                            if (paramIds.Intersect(newAlgoIds).Any())
                            {
                                paramIds.Clear();
                                paramIds.AddRange(newAlgoIds);
                            }
                            else
                            {
                                isSearchDefValid = false;
                                break;
                            }
                        }
                    }
                }

                if (isSearchDefValid)
                {
                    validSearchDefs.Add(childSearchDef);
                }
                else
                {
                    invalidSearchDefs.Add(childSearchDef);
                }
            }

            // separate the valid search definitions into those validated all the way back to original search definition (no reset) and those with an interruption (reset)
            var invalidSearches = new List<Search>();
            var resetSearches = new List<Search>();
			// Snapshot used both for finding searches per definition and for checking referenced
			// searches; later deletions do not change it.
			List<Search> currentSearches = SearchConfig.GetSearches().ToList();
			// Algorithm codes of the new definition, applied to every descendant's searches.
			// Example: codes [(4,1),(7,2)] keep a search whose channel algorithm is 7 and mark one
			// on algorithm 5 for removal.
			List<Tuple<int,int>> algoCodes = newSearchDefinition.GetAlgoCodes(SearchConfig);
			var concatSearchDefs = validSearchDefs.Concat(invalidSearchDefs).ToList();
			// A search counts as broken only by a referenced search already placed in
			// invalidSearches, so the order returned here decides whether referenced searches are
			// classified before the searches that use them.
			concatSearchDefs = SearchConfig.OrganizeSearchDefinitions(concatSearchDefs, true).ToList();

			// get searches involving invalid/valid search definitions
			// iterate from ancestors to descendents to look for resets
			foreach (SearchDefinition concatSearchDef in concatSearchDefs)
			{
				foreach (Search search in currentSearches)
				{
					if (search.SearchDefinition.Id == concatSearchDef.Id)
					{
						// if the search definition is invalid remove it, otherwise check whether it can be reset
						if (invalidSearchDefs.Exists(x => x.Id == search.SearchDefinition.Id))
						{
							invalidSearches.Add(search);
						}
						else if (validSearchDefs.Exists(x => x.Id == search.SearchDefinition.Id))
						{
                            if (algoCodes.FindAll(x => x.Item1 == search.PrimaryChannel.AlgorithmId).Count == 0)
							{
								invalidSearches.Add(search);
							}
							else
							{
								// if the associated search definitions are invalid or there has been a reset, then remove it, otherwise reset it
								bool allAssociatedSearchesValid = true;
								// The edited definition is checked with its new clauses, because
								// the stored one keeps the old clauses until Copy runs.
								SearchDefinition actionSearchDef = concatSearchDef;
								if (concatSearchDef.Id == newSearchDefinition.Id)
								{
									actionSearchDef = newSearchDefinition;
								}
								foreach (SearchClause actionSearchClause in actionSearchDef.SearchClauses)
								{
									if (actionSearchClause.ClauseLhs.Function == EFunction.ESearch ||
                                        actionSearchClause.ClauseLhs.Function == EFunction.ESeries)
									{
										// The referenced definition must have a search on the same
										// primary channel, and that search must not be marked for
										// removal; failing either sends this search to
										// invalidSearches.
										if (!currentSearches.Exists(x => x.PrimaryChannel.Id == search.PrimaryChannel.Id && 
																			x.SearchDefinition.Id == actionSearchClause.ClauseLhs.SearchDefinitionId))
										{
											allAssociatedSearchesValid = false;
											break;
										}
										
										if (invalidSearches.Exists(x => x.PrimaryChannel.Id == search.PrimaryChannel.Id && 
																			x.SearchDefinition.Id == actionSearchClause.ClauseLhs.SearchDefinitionId))
										{
											allAssociatedSearchesValid = false;
											break;
										}
									}
								}

								if (allAssociatedSearchesValid)
								{
									resetSearches.Add(search);
								}
								else
								{
									invalidSearches.Add(search);
								}
							}
						}
					}
				}
			}

			// get message
			string errorMessage = GetWarningMessageForSearchDefinitionUpdate(invalidSearchDefs, invalidSearches, resetSearches);

			// display message & ask whether to continue
			if (errorMessage != string.Empty)
			{
				MessageBoxResult result = MessageBox.Show(errorMessage, "Effect of change", MessageBoxButton.OKCancel);
				if (result == MessageBoxResult.Cancel)
				{
					// do not update
					return;
				}
			}

			// if there are any invalid search definitions remove them
			if (invalidSearchDefs.Count > 0)
			{
				// Same mapping from invalid definitions to visible search-list entries as in the
				// remove-all path.
				invalidSearchDefs = SearchConfig.OrganizeSearchDefinitions(invalidSearchDefs, false).ToList();
				var selectedSearchListEntries = new List<SearchListEntryViewModel>();
				foreach (SearchDefinition invalidSearchDef in invalidSearchDefs)
				{
					foreach (SearchListEntryViewModel searchDef in SearchListVm.SearchListEntries)
					{
						if (searchDef.SearchDefinition.Id == invalidSearchDef.Id)
						{
							selectedSearchListEntries.Add(searchDef );
							break;
						}
					}
				}
				DeleteSelectedSearches(selectedSearchListEntries);
			}

			// remove any invalid searches
			if (invalidSearches.Count > 0)
			{
				// Unlike the remove-all path, each invalid search is deleted individually through
				// the channel list.
				invalidSearches = SearchConfig.OrganizeSearches(invalidSearches, false).ToList();
				foreach (Search invalidSearch in invalidSearches)
				{
					ChannelListVm.DeleteSearch(invalidSearch);
				}
			}

			// remove the searches to be reset
			if (resetSearches.Count > 0)
			{
				// Reset searches are removed from the service only; the same objects are added
				// back once the new properties are in place.
				resetSearches = SearchConfig.OrganizeSearches(resetSearches, false).ToList();
				foreach (Search resetSearch in resetSearches)
				{
					SearchService.RemoveSearch(resetSearch);
				}
			}

			// copy in the new search definition properties
			oldSearchDefinition.Copy(newSearchDefinition);
			NotifyResultViewsOfSearchDefinitionChange(oldSearchDefinition.Id);

			if (resetSearches.Count > 0)
			{
                // Ordered with true here, unlike the false used for removal. Each search
                // recomputes its associated channels from the updated config and gets an
                // entire-range data range on its primary channel before AddSearch.
                resetSearches = SearchConfig.OrganizeSearches(resetSearches, true).ToList();
                foreach (Search resetSearch in resetSearches)
				{
					resetSearch.UpdateAssociatedChannels(SearchConfig);
					resetSearch.AddDataRange(new DataRange(){ChannelId = resetSearch.PrimaryChannel.Id, RangeType = DataRangeType.EntireRange});
					SearchService.AddSearch(resetSearch, SearchConfig);
				}
			}
		}

        /// <summary>
        /// Asks for no confirmation and deletes nothing. Every search on a descendant definition is
        /// stopped, the new properties are copied, then each search restarts over the entire range
        /// of its primary channel.
        /// </summary>
        void UpdateSearchDefinitionForEffectTypeReExecute(SearchDefinition oldSearchDefinition, SearchDefinition newSearchDefinition)
        {
            // get decendent search definitions
            List<SearchDefinition> childSearchDefs = SearchConfig.GetDecendentSearchDefinitions(oldSearchDefinition, true).ToList();

            List<Search> reExecuteSearches = new List<Search>();
			IList<Search> currentSearches = SearchConfig.GetSearches().ToList();
            foreach (Search search in currentSearches)
            {
                if (childSearchDefs.Exists(x => x.Id == search.SearchDefinition.Id))
                {
                    reExecuteSearches.Add(search);
                }
            }

            if (reExecuteSearches.Count > 0)
            {
                reExecuteSearches = SearchConfig.OrganizeSearches(reExecuteSearches, false).ToList();

                foreach (Search reExecuteSearch in reExecuteSearches)
                {
                    SearchService.StopSearch(reExecuteSearch);
                }
            }

            // copy in the new search definition properties
            oldSearchDefinition.Copy(newSearchDefinition);

			if (reExecuteSearches.Count > 0)
			{
				reExecuteSearches = SearchConfig.OrganizeSearches(reExecuteSearches, true).ToList();

				foreach (Search reExecuteSearch in reExecuteSearches)
				{
					reExecuteSearch.UpdateAssociatedChannels(SearchConfig);
					reExecuteSearch.AddDataRange(new DataRange(){ChannelId = reExecuteSearch.PrimaryChannel.Id, RangeType = DataRangeType.EntireRange});
					// StartSearch is called after UpdateAssociatedChannels so each restarted
					// search uses channel associations derived from the copied definition.
					SearchService.StartSearch(reExecuteSearch, SearchConfig);
				}
			}
        }

        /// <summary>
        /// Builds up to three numbered sections separated by blank lines, followed by rejection
        /// warnings and an OK/Cancel prompt. It returns String.Empty when nothing is listed, and
        /// callers use that to skip the dialog. Reset searches are listed only if they have
        /// rejected results, so resets without rejections produce no text; validSearches is null on
        /// the remove-all path.
        /// </summary>
        private string GetWarningMessageForSearchDefinitionUpdate(
			IList<SearchDefinition> invalidSearchDefs, 
			IList<Search> invalidSearches,
			IList<Search> validSearches)
		{
			string errorMessage = String.Empty;

			// build the message...
			if (invalidSearchDefs.Count > 0)
			{
				errorMessage += "The following search definition(s) will be deleted";
				int n = 1;
				foreach (SearchDefinition invalidSearchDef in invalidSearchDefs)
				{
					errorMessage += Environment.NewLine;
					errorMessage += String.Format("    {0}. {1}", n, invalidSearchDef.Name);
					n++;
				}
			}

			bool anyRejections = false;
			
			if (invalidSearches.Count > 0)
			{
				if (errorMessage != String.Empty)
				{
					errorMessage += Environment.NewLine;
					errorMessage += Environment.NewLine;
				}
				errorMessage += "The following channel search association(s) will be removed";
				
				int n = 1;
				foreach (Search invalidSearch in invalidSearches)
				{
					errorMessage += Environment.NewLine;
					// Garrezo5X labels show the channel and search; other P3Version values also
					// show the subject name.
					if (ReviewConfig.P3Version == GarrezoVersion.Garrezo5X)
					{
						errorMessage += String.Format("    {0}. Channel: {1}, Search: {2}",
							n, invalidSearch.PrimaryChannel.GetDisplayLabel(ReviewConfig.P3Version), invalidSearch.SearchDefinition.Name);
					}
					else
					{
						errorMessage += String.Format("    {0}. Subject: {1}, Input: {2}, Search: {3}",
                            n, invalidSearch.Subject.Name, invalidSearch.PrimaryChannel.GetDisplayLabel(ReviewConfig.P3Version), invalidSearch.SearchDefinition.Name);
					}
					n++;

					// Any removed search that holds rejected results triggers the removal warning
					// further down.
					if (SearchService.GetMatchResultsCount(invalidSearch, MatchResultType.Rejected) > 0)
					{
						anyRejections = true;
					}
				}
            }

            bool anyValidResetRejections = false;
            
            if (validSearches != null && validSearches.Count > 0)
            {
                string errorSubMessage = String.Empty;
                // n advances only for listed searches, so numbering stays consecutive when some
                // reset searches have no rejections.
                int n = 1;
                foreach (Search validSearch in validSearches)
                {
                    if (SearchService.GetMatchResultsCount(validSearch, MatchResultType.Rejected) > 0)
                    {
                        errorSubMessage += Environment.NewLine;
						if (ReviewConfig.P3Version == GarrezoVersion.Garrezo5X)
						{
							errorSubMessage += String.Format("    {0}. Channel: {1}, Search: {2}",
								n, validSearch.PrimaryChannel.GetDisplayLabel(ReviewConfig.P3Version), validSearch.SearchDefinition.Name);
						}
						else
						{
							errorSubMessage += String.Format("    {0}. Subject: {1}, Input: {2}, Search: {3}",
                                n, validSearch.Subject.Name, validSearch.PrimaryChannel.GetDisplayLabel(ReviewConfig.P3Version), validSearch.SearchDefinition.Name);
						}
                        n++;
                    }
                }

                if (errorSubMessage != String.Empty)
                {
                    if (errorMessage != String.Empty)
                    {
                        errorMessage += Environment.NewLine;
                        errorMessage += Environment.NewLine;
                    }
                    errorMessage += "The following channel search association(s) will be reset";
                    errorMessage += errorSubMessage;
                    anyValidResetRejections = true;
                }
            }
            
            // Either the combined warning or the separate removal and reset warnings is appended,
            // never both forms.
            if (anyRejections & anyValidResetRejections)
            {
                errorMessage += Environment.NewLine;
                errorMessage += Environment.NewLine;
                errorMessage += "Removal or reset of a channel search association will result in previous rejections being lost.";
            }
            else
            {
                if (anyRejections)
                {
                    errorMessage += Environment.NewLine;
                    errorMessage += Environment.NewLine;
                    errorMessage += "Removal of a channel search association will result in previous rejections being lost.";
                }

                if (anyValidResetRejections)
                {
                    errorMessage += Environment.NewLine;
                    errorMessage += Environment.NewLine;
                    errorMessage += "Reset of a channel search association will result in previous rejections being lost.";
                }
            }


            // The closing prompt is added only when some section was written, keeping the empty
            // result that callers test for.
            if (errorMessage != String.Empty)
			{
				errorMessage += Environment.NewLine;
				errorMessage += Environment.NewLine;
				errorMessage += "Select OK to continue or Cancel to abort the edit";
			}

			return errorMessage;
		}
        #endregion

        #region Public Functions
        /// <summary>
        /// The report option stays disabled while any search is not Completed; the loop stops at
        /// the first such search.
        /// </summary>
        public void UpdateFileMenuOptions()
        {
            bool anySearchNotComplete = false;
            foreach (Search search in SearchConfig.GetSearches())
            {
                if (search.Status != SearchStatus.Completed)
                {
                    anySearchNotComplete = true;
                    break;
                }
            }
            
            IsReportOptionEnabled = !anySearchNotComplete;
        }

        /// <summary>
        /// The search list is refreshed after the channel rows change.
        /// </summary>
        public void ChannelListRemoveFromSelectedRows()
		{
			ChannelListVm.RemoveSearchesFromSelectedRows();
			SearchListVm.Refresh();
		}

		public void ChannelListRemoveSelectedSearchesFromAllRows()
		{
			ChannelListVm.RemoveSelectedSearchesFromAllRows();
			SearchListVm.Refresh();
		}

        /// <summary>
        /// Channel rows are cleared by definition Id before the search list entries are deleted,
        /// and the result views are refreshed last for the selected row.
        /// </summary>
        public void DeleteSelectedSearches(IList<SearchListEntryViewModel> searchListEntries)
		{
			var searchDefIds = (from entry in searchListEntries select entry.SearchDefinition.Id).ToList();
			ChannelListVm.DeleteSelectedSearches(searchDefIds);
			SearchListVm.DeleteSelectedSearches(searchListEntries);
			RefreshResultViews();
		}

		/// <summary>
		/// Only .xml files are offered, starting in the application folder. The loader's message is
		/// shown either way, and the search list reloads from the model only on success.
		/// </summary>
		public void ImportSearches()
		{
			var dlg = new OpenFileDialog();
			dlg.Filter = "XML file (*.xml)|*.xml";
			dlg.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
			bool? result = dlg.ShowDialog();

			if (result == true)
			{
				string message;
				bool success = SearchConfig.LoadSearchDefinitionsFromXmlFile(dlg.FileName, ReviewConfig, out message);

				if (success)
				{
					MessageBox.Show(message, "Information");
					SearchListVm.UpdateFromModel();
				}
				else
				{
					MessageBox.Show(message, "Warning");
				}
			}
		}

		/// <summary>
		/// Collects the selected definitions plus every definition they refer to, then writes them
		/// in reverse order, so referenced definitions appear in the file before those that use
		/// them. Ids already written are kept in oldNewIdsDict so each definition appears once.
		/// </summary>
		public void ExportSelectedSearches(IList<SearchListEntryViewModel> searchListEntries)
		{
			var oldNewIdsDict = new List<Guid>();
			var searchDefIds = (from entry in searchListEntries select entry.SearchDefinition.Id).ToList();

			// Count is re-read each pass, so Ids appended here are expanded as well, following the
			// whole chain. Example: A refers to B and B to C, which gives [A, B, C], written as C,
			// B, A.
			for (int n = 0; n < searchDefIds.Count(); n++)
			{
				List<Guid> associatedIds = SearchConfig.GetSearchDefinition(searchDefIds[n]).GetAssociatedSearchDefinitionIds();
				if (associatedIds.Count != 0)
				{
					searchDefIds.AddRange(associatedIds);
				}
			}

			// configure save file dialog box
			var dlg = new SaveFileDialog();
			dlg.Filter = "XML file (*.xml)|*.xml";
			dlg.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;

			// show save file dialog box
			bool? result = dlg.ShowDialog();
			// Cancelling or closing the dialog ends the export with no file written.
			if (result != true)
			{
				return;
			}

			// if the file already exists, delete it
			if (File.Exists(dlg.FileName))
			{
				// if the smartcard does not permit overwrite derived, then alert the user
				if (!SearchService.IsFeaturePermitted(EControlledFeatures.EOverwriteDerivedFiles))
				{
					MessageBox.Show("The current access card does not permit overwriting derived files.", "Warning");
					return;
				}

				// Reached only after the card check allows overwriting. Any exception from the
				// delete shows the file name and stops the export before anything is written.
				try
				{
					File.Delete(dlg.FileName);
				}
				catch (Exception)
				{
					MessageBox.Show(String.Format("Error while deleting file {0}", dlg.FileName), "Error");
					return;
				}
			}

			// create the document
			var doc = new XmlDocument();

			// create the declaration
			XmlDeclaration xmlDecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
			doc.AppendChild(xmlDecl);

			// create root element
			XmlNode rootElement = doc.CreateElement("Searches");
			doc.AppendChild(rootElement);

			// Walking backwards writes referenced definitions first; duplicates from the expansion
			// above are skipped by the Contains test.
			for (int n = searchDefIds.Count - 1; n >= 0; n--)
			{
				Guid searchDefId = searchDefIds[n];
				if (!oldNewIdsDict.Contains(searchDefId))
				{
					SearchDefinition searchDef = SearchConfig.GetSearchDefinition(searchDefId);

                    XmlNode searchNode = doc.CreateElement("Search");
					XmlAttribute att = doc.CreateAttribute("Name");
					att.Value = searchDef.Name;
					searchNode.Attributes.Append(att);
					att = doc.CreateAttribute("Species");
				    att.Value = EnumHelper<ESpecies>.GetDisplayName(searchDef.Species);
					searchNode.Attributes.Append(att);
					rootElement.AppendChild(searchNode);

					foreach (SearchClause clause in searchDef.SearchClauses)
					{
						XmlNode clauseNode = doc.CreateElement("Clause");
						att = doc.CreateAttribute("NestedLevel");
						att.Value = clause.NestedLevel.ToString();
						clauseNode.Attributes.Append(att);
						att = doc.CreateAttribute("And_Or");
						att.Value = EnumHelper<EBoolAction>.GetDisplayName(clause.EboolAction);
						clauseNode.Attributes.Append(att);
						att = doc.CreateAttribute("Function");
						att.Value = EnumHelper<EFunction>.GetDisplayName(clause.ClauseLhs.Function);
						clauseNode.Attributes.Append(att);
						att = doc.CreateAttribute("Operator");
						att.Value = EnumHelper<EOperator>.GetDisplayName(clause.Operator);
						clauseNode.Attributes.Append(att);

                        // Extra attributes depend on the function. Value-type functions write
                        // Value, ESearch writes the referenced definition's name and offset,
                        // ETemplate writes the template name, and ESeries writes Value plus the
                        // referenced name and cycle interval. Any other function gets only the
                        // common attributes, and references are written by name, not Id.
                        switch (clause.ClauseLhs.Function)
                        {
                            case EFunction.EValue:
                            case EFunction.EIncrease:
                            case EFunction.EDecrease:
                            case EFunction.EChange:
                            case EFunction.EPercIncrease:
                            case EFunction.EPercDecrease:
                            case EFunction.EPercChange:
                            case EFunction.ERealTime:
                                att = doc.CreateAttribute("Value");
                                att.Value = clause.GetValueString(SearchConfig);
                                clauseNode.Attributes.Append(att);
                                break;
                            case EFunction.ESearch:
                                att = doc.CreateAttribute("SearchName");
                                SearchDefinition associatedSearchDef = SearchConfig.GetSearchDefinition(clause.ClauseLhs.SearchDefinitionId);
							    att.Value = associatedSearchDef.Name;
							    clauseNode.Attributes.Append(att);
							    att = doc.CreateAttribute("SearchOffset");
							    att.Value = clause.ClauseLhs.SearchOffset.ToString();
							    clauseNode.Attributes.Append(att);
                                break;
                            case EFunction.ETemplate:
                                var templateIdNames = DefaultTemplateDefinitions.GetInstance().TemplateDictionary;
							    att = doc.CreateAttribute("TemplateName");
                                att.Value = templateIdNames[clause.ClauseLhs.TemplateTagId];
							    clauseNode.Attributes.Append(att);
                                break;
                            case EFunction.ESeries:
                                att = doc.CreateAttribute("Value");
                                att.Value = clause.GetValueString(SearchConfig);
                                clauseNode.Attributes.Append(att);
                                att = doc.CreateAttribute("SearchName");
                                SearchDefinition actionSearchDef = SearchConfig.GetSearchDefinition(clause.ClauseLhs.SearchDefinitionId);
							    att.Value = actionSearchDef.Name;
							    clauseNode.Attributes.Append(att);
							    att = doc.CreateAttribute("CycleInterval");
							    att.Value = clause.ClauseLhs.CycleInterval.ToString();
							    clauseNode.Attributes.Append(att);
                                break;
                        }
                        searchNode.AppendChild(clauseNode);

						// Input2 is written only when Input1 exists.
						if (clause.ClauseLhs.Input1 != null)
						{
							clauseNode.AppendChild(GetInputXmlNode(clause.ClauseLhs.Input1, doc));
							if (clause.ClauseLhs.Input2 != null)
							{
								clauseNode.AppendChild(GetInputXmlNode(clause.ClauseLhs.Input2, doc));
							}
						}
					}
				}
				
				oldNewIdsDict.Add(searchDefId);
			}
			// The document is saved in one call after every node is built, so an earlier return
			// leaves no partial file.
			doc.Save(dlg.FileName);
		}

		/// <summary>
		/// Param is "Num" for a negative ParamId. Otherwise it is the parameter's abbreviated name,
		/// or "???" when the algorithm is not loaded or has no such parameter.
		/// </summary>
		public XmlNode GetInputXmlNode(ClauseLhsInput input, XmlDocument xmlDoc)
		{
			XmlNode inputNode = xmlDoc.CreateElement("Input");
			XmlAttribute att = xmlDoc.CreateAttribute("Algorithm");
			att.Value = EnumHelper<AlgorithmType>.GetDisplayShortName((AlgorithmType)input.AlgoId);
			inputNode.Attributes.Append(att);
			att = xmlDoc.CreateAttribute("AlgorithmIndex");
			att.Value = input.AlgoIndex.ToString();
			inputNode.Attributes.Append(att);
			att = xmlDoc.CreateAttribute("Param");
			AlgorithmInfo info;
			ReviewConfig.LoadedAlgorithmInfosDictionary.TryGetValue(input.AlgoId, out info);
			AlgorithmParameter param = info?.GetAlgorithmParameter(input.ParamId);
			att.Value = input.ParamId < 0 ? "Num" : (param?.AbbreviatedName ?? "???");
			inputNode.Attributes.Append(att);
			att = xmlDoc.CreateAttribute("Range");
			att.Value = EnumHelper<ERange>.GetDisplayShortName(input.Range);
			inputNode.Attributes.Append(att);
			att = xmlDoc.CreateAttribute("RangeOffset");
			att.Value = input.RangeOffset.ToString();
			inputNode.Attributes.Append(att);
			return inputNode;
		}

		/// <summary>
		/// The editor shows a definition only for a single selection; zero or several selected
		/// entries set Guid.Empty.
		/// </summary>
		public void NewSearchListSelection(IList<SearchListEntryViewModel> selectedList)
		{
			SearchDefinitionVm.SelectedSearch = selectedList.Count != 1 ? Guid.Empty : selectedList[0].Id;
			SearchDefinitionVm.UpdateFromModel();

		}

		/// <summary>
		/// The index is a position in SearchListDataView, not in SearchListEntries. An index that
		/// does not give an entry returns before any refresh. After the effect is applied, both
		/// lists refresh, the editor reloads if it shows this definition, and the search title is
		/// recomputed.
		/// </summary>
		public void UpdateSearchDefinition(int collectionViewIndex, SearchDefinition newSearchDefinition)
		{
			SearchListEntryViewModel selectedEntry = SearchListVm.SearchListDataView.GetItemAt(collectionViewIndex) as SearchListEntryViewModel;
			if (selectedEntry == null)
			{
				return;
			}
			
			// update the search definition
			if (selectedEntry.SearchDefinition != null)
			{
				// NoAction and Redraw copy the new properties in place, and Redraw also queues a
				// redraw for each channel using the definition. RemoveAll, Reset and ReExecute
				// hand off to the methods above, which may delete, reset or restart searches.
				SearchDefinitionChangeEffectType effect = selectedEntry.SearchDefinition.GetEffectOfChange(newSearchDefinition);

				if (effect == SearchDefinitionChangeEffectType.NoAction)
				{
					selectedEntry.SearchDefinition.Copy(newSearchDefinition);
				}
				else if (effect == SearchDefinitionChangeEffectType.Redraw)
				{
					selectedEntry.SearchDefinition.Copy(newSearchDefinition);
					foreach (Search search in SearchConfig.GetSearches())
					{
						if (search.SearchDefinition.Id == selectedEntry.SearchDefinition.Id)
						{
                            // Each queued delegate captures its own per-iteration channel id.
                            long chanId = search.PrimaryChannel.Id;
                            _mainThreadDispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate { GarrezoReview.RedrawChannel(chanId); });
                        }
					}
				}
				else if (effect == SearchDefinitionChangeEffectType.RemoveAll)
				{
					UpdateSearchDefinitionForEffectTypeRemoveAll(selectedEntry.SearchDefinition, newSearchDefinition);
				}
				else if (effect == SearchDefinitionChangeEffectType.Reset)
				{
					UpdateSearchDefinitionForEffectTypeReset(selectedEntry.SearchDefinition, newSearchDefinition);
				}
				else if (effect == SearchDefinitionChangeEffectType.ReExecute)
				{
					UpdateSearchDefinitionForEffectTypeReExecute(selectedEntry.SearchDefinition, newSearchDefinition);
				}
			}

			SearchListVm.Refresh();
			ChannelListVm.Refresh();

			// The editor reloads only when it is showing the definition that was just edited.
			if (SearchDefinitionVm.SelectedSearch == newSearchDefinition.Id)
			{
				SearchDefinitionVm.UpdateFromModel();
			}

			RefreshSearchTitle();
		}

		/// <summary>
		/// The new entry is appended to SearchListEntries and then selected by its index in the
		/// data view, which can differ from its position in the list.
		/// </summary>
		public void AddSearchDefinition(SearchDefinition newSearchDefinition)
		{
			SearchConfig.AddSearchDefinition(newSearchDefinition);
			SearchListEntryViewModel searchVM = new SearchListEntryViewModel(newSearchDefinition, SearchConfig);
			SearchListVm.SearchListEntries.Add(searchVM);
            int index = SearchListVm.SearchListDataView.IndexOf(searchVM);
			SearchListVm.SelectedSearchIndex = index;
			RefreshSearchTitle();
		}

		public List<MatchResultSegment> GetVisibleSegments()
		{
			return ResultsWaveViewVm.GetVisibleSegments();
		}

		/// <summary>
		/// The handler is attached to the wave view's event and is not removed by Dispose; callers
		/// must detach it themselves.
		/// </summary>
		public void NotifyVisibleSegmentsChanged(EventHandler handler)
		{
			ResultsWaveViewVm.VisibleSegmentsChanged += handler;
		}
		#endregion

		/// <summary>
		/// Removes each handler the constructor added, in the same groups.
		/// </summary>
		public void Dispose()
		{
			// unhook events to avoid memory leaks
			ChannelListVm.SelectedItemsChanged -= OnChannelListSelectedItemsChanged;

			SearchService.SmartCardStatusChangedEvent -= OnSmartCardStatusChanged;
			SearchService.SearchStatusChanged -= OnSearchStatusChanged;
			SearchService.SearchResultsChanged -= OnSearchResultsChanged;
            SearchService.ReviewChangeNotificationEvent -= OnReviewChangeNotification;
            SearchService.ConfigurationSavedEvent -= OnConfigurationSaved;
			SearchService.ResultsSavedEvent -= OnResultsSaved;

            // unsubscribe internal
            ResultsDataViewVm.InternalSyncEvent -= OnInternalSyncFromResultsDataGrid;
            ResultsWaveViewVm.InternalSyncEvent -= OnInternalSyncFromWaveView;
            ResultsDistributionVm.InternalSyncEvent -= OnInternalSyncFromDistributionView;
            // unsubscribe external
            ResultsDataViewVm.ExternalSyncEvent -= OnExternalSync;
            ResultsWaveViewVm.ExternalSyncEvent -= OnExternalSync;
            ResultsDataViewVm.AddBdmsEvent -= OnAddBdms;
            ResultsWaveViewVm.AddBdmsEvent -= OnAddBdms;
            ResultsDataViewVm.DeleteCyclesEvent -= OnDeleteCycles;
            ResultsWaveViewVm.DeleteCyclesEvent -= OnDeleteCycles;
		}
	}
}
