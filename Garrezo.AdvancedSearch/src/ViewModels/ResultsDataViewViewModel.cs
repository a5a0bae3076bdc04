/*
 * Backs a virtualized grid that lists one search's accepted or rejected match results and turns
 * grid gestures into service calls and events. Reset(search, type) sets the result type and builds
 * the column descriptors, then creates a VirtualList whose loader is Load. Load maps the grid's
 * sort column to a service sort field, fetches one page from the search service and formats each
 * result into string cells in the same order as the columns. The click, key, scroll and sort
 * handlers, Sync and Refresh keep selection and scroll position by finding rows again through
 * their log times. The shared state is guarded by _lock, which the nested calls take again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Controls;
using System.Windows;
using Garrezo.AdvancedSearch.Infrastructure;
using Garrezo.AdvancedSearch.Interfaces;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Models.DomainModel;
using Garrezo.AdvancedSearch.Models.Engine;
using Garrezo.AdvancedSearch.Models.Service;
using Garrezo.Logger;

namespace Garrezo.AdvancedSearch.ViewModels
{
    /// <summary>
    /// Each settable property below raises change notification under its own name on every
    /// assignment, even when the value is unchanged; several handlers rely on this to push a value
    /// to the view again.
    /// </summary>
    public class ResultsDataViewViewModel : NotifyPropertyChanged
    {
        #region Variables
        /// <summary>
        /// The paged row source bound to the grid; SetupResultsDataGrid replaces it and the private
        /// Reset() sets it to null.
        /// </summary>
        private VirtualList<DataRow> _results;
        private IList<string> _headerNames;

        /// <summary>
        /// Column descriptors built by SetupResultsDataGrid, named "N:Label" and numbered from 1;
        /// each DataRow made in Load gets them, and Load parses N from the sort column name.
        /// </summary>
        private PropertyDescriptorCollection _propertyDescriptorCollection;
        /// <summary>
        /// Direction of the first sort description last seen by Load; SetupResultsDataGrid and
        /// SearchDefinitionChanged set it back to ascending.
        /// </summary>
        private ListSortDirection _sortDirection;

        private readonly IReviewConfig _reviewConfig;
        private readonly ISearchConfig _searchConfig;
        private readonly IGarrezoReview _garrezoReview;
        private readonly ISearchService _searchService;

        /// <summary>
        /// Id of the search definition used by the last grid setup; when the next setup sees a
        /// different id it restores the default sort, and the private Reset() clears it.
        /// </summary>
        private Guid _prevSearchDefId = Guid.Empty;
        /// <summary>
        /// Result field name passed to SetSearchSortInfo: "LogTime", "Duration" or "ClauseK", where
        /// K counts only the clauses that get their own column.
        /// </summary>
        private string _sortColumnName = string.Empty;

        /// <summary>
        /// Nanoseconds in one second; GetElapsedTimeDisplayString divides nanosecond log times by
        /// it to get seconds.
        /// </summary>
        private const long NanoMultiplier = 1000000000;
        /// <summary>
        /// Monitor locks are reentrant, so ScrollToSpecifiedIndex and SetupResultsDataGrid can take
        /// this lock again when called from Sync, Refresh, OnSorted or Reset.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Set only when an accepted-results grid is built; they decide whether the real-time and
        /// duration columns exist, and Load must read them the same way so cells line up with
        /// columns.
        /// </summary>
        private bool _doesCurSearchHasRealTimeClause;
        private bool _doesCurSearchHasSeriesClause;

        // These are initialized to their real values in the constructor.
        private bool _rejectEnabled = true;
        private bool _deleteMarksEnabled = true;
        private bool _addBdmEnabled = true;

        /// <summary>
        /// Row the view is asked to scroll to; ScrollToSpecifiedIndex changes it through a
        /// neighbouring value when the target is unchanged.
        /// </summary>
        private int _scrollToIndex;
        private int _selectedRowIndex;
        private IList _selectedMatchResults;
        private bool _clearSelectedItems;
        /// <summary>
        /// Log time of the focused row saved by OnSorting, or -1 when there was none; OnSorted uses
        /// it only when it is greater than zero.
        /// </summary>
        private long _lastSelectedItemLogTime;
        /// <summary>
        /// Log time of the top visible row saved by OnSorting, or -1; OnSorting sets it to -1 when
        /// rows are selected, so OnSorted restores either the selection or the top row.
        /// </summary>
        private long _lastFirstDisplayItemLogTime;
        /// <summary>
        /// Vertical offset from the last scroll event, truncated to int and used as the index of
        /// the top visible row.
        /// </summary>
        private int _lastFirstDisplayItemIndex;
        /// <summary>
        /// Top row index saved by Refresh, only when the status seen at the previous Reset or
        /// Refresh was Completed; Reset(search, type) sets it back to zero.
        /// </summary>
        private int _lastValidFirstDisplayItemIndexBeforeRefresh;
        /// <summary>
        /// Search status seen at the last Reset or Refresh, or null when there is no search.
        /// </summary>
        private SearchStatus? _searchStatus;
        /// <summary>
        /// Whether the grid shows accepted or rejected results; it selects the column layout in
        /// SetupResultsDataGrid and the result set in every service query.
        /// </summary>
        private MatchResultType _resultsType;

        private int _focussedRowIndex;
        #endregion Variables

        #region Properties

        public ICommand RejectCommand { get; private set; }

        public ICommand AddBdmsCommand { get; private set; }

        public ICommand DeleteCyclesCommand { get; private set; }

        public ICommand SingleClickCommand { get; private set; }

        public ICommand DoubleClickCommand { get; private set; }

        public ICommand SortingCommand { get; private set; }

        public ICommand SortedCommand { get; private set; }

        public ICommand ScrollChangedCommand { get; private set; }

        public ICommand KeyUpCommand { get; private set; }

        public ICommand PreviewKeyDownCommand { get; private set; }

        public ICommand EnterKeyCommand { get; private set; }

        public ICommand GotFocusCommand { get; private set; }

        public Search Search { get; private set; }

        /// <summary>
        /// Used as a pulse: ClearAllSelectedItems sets it true and then false, so the view sees a
        /// change on every call.
        /// </summary>
        public bool ClearSelectedItems
        {
            get { return _clearSelectedItems; }
            set { _clearSelectedItems = value; OnPropertyChanged("ClearSelectedItems"); }
        }


        /// <summary>
        /// Rows selected in the grid; handlers use only items that are DataRefBase&lt;DataRow&gt;
        /// and skip any others.
        /// </summary>
        public IList SelectedMatchResults
        {
            get { return _selectedMatchResults; }
            set { _selectedMatchResults = value; OnPropertyChanged("SelectedMatchResults"); }
        }


        /// <summary>
        /// A plain auto-property: assigning it raises no change notification.
        /// </summary>
        public object SelectedMatchResult { get; set; }

        public int ScrollToIndex
        {
            get { return _scrollToIndex; }
            set { _scrollToIndex = value; OnPropertyChanged("ScrollToIndex"); }
        }

        /// <summary>
        /// The keyboard handlers and the selection-restore code in OnRejectMatchResults, OnSorted,
        /// Sync and Refresh move the selection by assigning this value.
        /// </summary>
        public int SelectedRowIndex
        {
            get { return _selectedRowIndex; }
            set { _selectedRowIndex = value; OnPropertyChanged("SelectedRowIndex"); }
        }

        public IList<string> HeaderNames
        {
            get { return _headerNames; }
            set { _headerNames = value; OnPropertyChanged("HeaderNames"); }
        }

        public VirtualList<DataRow> Results
        {
            get { return _results; }
            set { _results = value; OnPropertyChanged("Results"); }
        }

        /// <summary>
        /// These three flags come from feature permissions in SmartCardStatusChanged; the reject,
        /// delete and add handlers return early when their flag is false.
        /// </summary>
        public bool RejectEnabled
        {
            get { return _rejectEnabled; }
            set { _rejectEnabled = value; OnPropertyChanged("RejectEnabled"); }
        }

        public bool DeleteMarksEnabled
        {
            get { return _deleteMarksEnabled; }
            set { _deleteMarksEnabled = value; OnPropertyChanged("DeleteMarksEnabled"); }
        }

        public bool AddBdmEnabled
        {
            get { return _addBdmEnabled; }
            set { _addBdmEnabled = value; OnPropertyChanged("AddBdmEnabled"); }
        }

        /// <summary>
        /// Like SelectedRowIndex, callers set it to -1 and then to the target, so the view always
        /// receives two changes.
        /// </summary>
        public int FocussedRowIndex
        {
            get { return _focussedRowIndex; }
            set { _focussedRowIndex = value; OnPropertyChanged("FocussedRowIndex"); }
        }
        #endregion Properties

        #region Event Handler

        /// <summary>
        /// Raised on a single click on cell text and on Up/Down key release, with the primary
        /// channel id and the selected match result.
        /// </summary>
        public event EventHandler<SyncInfoEventArgs> InternalSyncEvent;

        /// <summary>
        /// Raised on a double click on cell text and on Enter.
        /// </summary>
        public event EventHandler<SyncInfoEventArgs> ExternalSyncEvent;

        /// <summary>
        /// These two carry the search and the selected match segments, sorted and merged so none
        /// overlap.
        /// </summary>
        public event EventHandler<AddBdmsEventArgs> AddBdmsEvent;

        public event EventHandler<DeleteCyclesEventArgs> DeleteCyclesEvent;

        #endregion Event Handler

        #region Constructor
        /// <summary>
        /// SmartCardStatusChanged runs last because it needs _searchService to set the three
        /// permission flags. Each command wraps one private handler, which receives the command
        /// parameter, usually the routed event args of the gesture.
        /// </summary>
        public ResultsDataViewViewModel(ISearchConfig searchConfig, IReviewConfig reviewConfig, IGarrezoReview garrezoReview, ISearchService searchService)
        {
            _reviewConfig = reviewConfig;
            _searchConfig = searchConfig;
            _garrezoReview = garrezoReview;
            _searchService = searchService;
            _searchStatus = null;

            // Commands.
            RejectCommand = new RelayCommand(OnRejectMatchResults);
            AddBdmsCommand = new RelayCommand(OnAddBdms);
            DeleteCyclesCommand = new RelayCommand(OnDeleteCycles);
            SingleClickCommand = new RelayCommand(OnSingleClick);
            DoubleClickCommand = new RelayCommand(OnDoubleClick);
            SortingCommand = new RelayCommand(OnSorting);
            SortedCommand = new RelayCommand(OnSorted);
            ScrollChangedCommand = new RelayCommand(OnScrollChanged);
            KeyUpCommand = new RelayCommand(OnKeyUp);
            PreviewKeyDownCommand = new RelayCommand(OnPreviewKeyDown);
            EnterKeyCommand = new RelayCommand(OnEnterKey);
            GotFocusCommand = new RelayCommand(OnGotFocus);

            SmartCardStatusChanged();
        }

        #endregion Constructor

        #region Protected/Private Method

        /// <summary>
        /// Page loader for the VirtualList: fills results from index 0 with rows starting at
        /// startIndex and returns the total result count, not the number of rows written. It
        /// returns 0 when there is no search, when the search is no longer in the configuration,
        /// when the search is not Completed, or when the service returns null. The sort field is
        /// updated before the status check, so a sort chosen while the search runs is kept for
        /// later loads.
        /// </summary>
        private int Load(SortDescriptionCollection sortDescriptions, Predicate<object> filter, DataRow[] results, int startIndex)
        {
            lock (_lock)
            {
                if (Search == null)
                {
                    return 0;
                }
                if (_searchConfig.GetSearch(Search.Id) == null)
                {
                    return 0;
                }

                // Sort.
                if (sortDescriptions != null)
                {
                    if (sortDescriptions.Count > 0)
                    {
                        // Column names look like "N:Label"; the part before the first colon is the
                        // column number from SetupResultsDataGrid, so "5:Speed" gives 5. A name
                        // without a numeric prefix makes Convert.ToInt32 throw.
                        var colIndex = Convert.ToInt32(sortDescriptions[0].PropertyName.Split(':')[0]);

                        // Rejected grid columns are 1 LogTime and 2 Duration; any other number
                        // falls back to LogTime.
                        if (_resultsType == MatchResultType.Rejected)
                        {
                            switch (colIndex)
                            {
                                case 1:
                                    _sortColumnName = "LogTime";
                                    break;

                                case 2:
                                    _sortColumnName = "Duration";
                                    break;

                                default:
                                    _sortColumnName = "LogTime";
                                    break;
                            }
                        }
                        else
                        {
                            // Accepted grid columns are LogTime, then LogTime(Real) and Duration
                            // when present, then CycleNum, then one per clause column. Columns
                            // without their own result field, such as real time and CycleNum, sort
                            // by LogTime.
                            if (_doesCurSearchHasRealTimeClause)
                            {
                                if (_doesCurSearchHasSeriesClause)
                                {
                                    // Layout here is 1 LogTime, 2 LogTime(Real), 3 Duration, 4
                                    // CycleNum, then clause columns from 5, so column 5 sorts by
                                    // Clause0 and column 7 by Clause2.
                                    switch (colIndex)
                                    {
                                        case 1:
                                        case 2:
                                            _sortColumnName = "LogTime";
                                            break;

                                        case 3:
                                            _sortColumnName = "Duration";
                                            break;

                                        case 4:
                                            _sortColumnName = "LogTime";
                                            break;

                                        default:
                                            _sortColumnName = $"Clause{colIndex - 5}";
                                            break;
                                    }
                                }
                                else
                                {
                                    // Layout here is 1 LogTime, 2 LogTime(Real), 3 CycleNum, then
                                    // clause columns from 4, so column 4 maps to Clause0.
                                    switch (colIndex)
                                    {
                                        case 1:
                                        case 2:
                                        case 3:
                                            _sortColumnName = "LogTime";
                                            break;

                                        default:
                                            _sortColumnName = $"Clause{colIndex - 4}";
                                            break;
                                    }
                                }
                            }
                            else
                            {
                                if (_doesCurSearchHasSeriesClause)
                                {
                                    // Layout here is 1 LogTime, 2 Duration, 3 CycleNum, then
                                    // clause columns from 4.
                                    switch (colIndex)
                                    {
                                        case 1:
                                            _sortColumnName = "LogTime";
                                            break;

                                        case 2:
                                            _sortColumnName = "Duration";
                                            break;

                                        case 3:
                                            _sortColumnName = "LogTime";
                                            break;

                                        default:
                                            _sortColumnName = $"Clause{colIndex - 4}";
                                            break;
                                    }
                                }
                                else
                                {
                                    // Layout here is 1 LogTime, 2 CycleNum, then clause columns
                                    // from 3, so column 3 maps to Clause0.
                                    switch (colIndex)
                                    {
                                        case 1:
                                        case 2:
                                            _sortColumnName = "LogTime";
                                            break;

                                        default:
                                            _sortColumnName = $"Clause{colIndex - 3}";
                                            break;
                                    }
                                }
                            }
                        }

                        // Only the first sort description counts; any secondary sort the grid
                        // holds is ignored.
                        _sortDirection = sortDescriptions[0].Direction;
                    }
                }

                if (Search.Status != SearchStatus.Completed)
                {
                    return 0;
                }

                // Called on every load, including loads with no sort descriptions, where the last
                // stored field and direction are sent again.
                _searchService.SetSearchSortInfo(Search, _sortColumnName, _sortDirection);

                long totalResultsCount;
                // Asks for one page of results.Length rows from startIndex; the out value is the
                // size of the whole result set.
                var searchResults = _searchService.GetMatchResults(Search, startIndex, results.Length, _resultsType,
                    out totalResultsCount);

                if (searchResults == null)
                {
                    return 0;
                }

                var resultCount = 0;

                var searchType = Search.GetSearchType();
                var primaryChannelId = Search.PrimaryChannel.Id;
                var algorithmId = Search.PrimaryChannel.AlgorithmId;
                var numParameters = _reviewConfig.LoadedAlgorithmInfosDictionary[algorithmId].ParameterDictionary.Count;
                long subjectId;
                // A missing subject id throws and ends the whole load, whatever the search type;
                // the id is used only for the log-line lookup below.
                if (!_reviewConfig.GetChannelsSubjectId(primaryChannelId, out subjectId))
                {
                    throw new Exception("Channel's group Id not found.");
                }

                // Cells are appended in the same order as the columns SetupResultsDataGrid built,
                // so each branch here must add exactly the cells its layout declares.
                foreach (var rs in searchResults)
                {
                    var itemList = new List<string>();

                    // When P3Version matches the version tested here, the first cell is a full
                    // wall-clock date and time; otherwise it is elapsed time, for example
                    // "0001:02:03.457".
                    if (_reviewConfig.P3Version == GarrezoVersion.Garrezo6X)
                    {
                        itemList.Add(_garrezoReview.GetRealTimeFromElapsedTime(rs.MatchSegment.LogTime)
                            .ToString("M/d/yyyy h:mm:ss.fff tt"));
                    }
                    else
                    {
                        itemList.Add(GetElapsedTimeDisplayString(rs.MatchSegment.LogTime));
                    }

                    if (_resultsType == MatchResultType.Rejected)
                    {
                        // End minus start is in nanoseconds; dividing by 100 gives 100-nanosecond
                        // ticks for TimeSpan. For example, 1,500,000,000 ns gives 15,000,000
                        // ticks, shown as "0:00:01.500".
                        var durationSpan =
                            new TimeSpan((rs.MatchSegment.EndTime - rs.MatchSegment.StartTime)/100); // Convert ns to 0.1 us
                        itemList.Add(string.Format("{0}:{1:00}:{2:00}.{3:000}", durationSpan.Hours, durationSpan.Minutes,
                            durationSpan.Seconds, durationSpan.Milliseconds));
                    }
                    else
                    {

                        // The real-time column shows only the time of day of the converted log
                        // time, to the millisecond.
                        if (_doesCurSearchHasRealTimeClause)
                        {
                            var realTime = _garrezoReview.GetRealTimeFromElapsedTime(rs.MatchSegment.LogTime);
                            itemList.Add(string.Format("{0:00}:{1:00}:{2:00}.{3:000}", realTime.Hour, realTime.Minute,
                                realTime.Second, realTime.Millisecond));
                        }

                        if (_doesCurSearchHasSeriesClause)
                        {
                            var durationSpan =
                                new TimeSpan((rs.MatchSegment.EndTime - rs.MatchSegment.StartTime)/100); // Convert ns to 0.1 us
                            itemList.Add(string.Format("{0}:{1:00}:{2:00}.{3:000}", durationSpan.Hours,
                                durationSpan.Minutes, durationSpan.Seconds, durationSpan.Milliseconds));
                        }

                        // Third group of cells: cycle-based search types show the display cycle
                        // number of the cycle that holds the log time, and log-based searches show
                        // the first averaged parameter of the matching log line.
                        switch (searchType)
                        {
                            case SearchType.CycleBased:
                            case SearchType.CycleAndLogBased:
                                var cycleIndex = _garrezoReview.GetCycleFromLogMarkTime(primaryChannelId,
                                    rs.MatchSegment.LogTime);
                                itemList.Add(_garrezoReview.GetDisplayCycleNum(primaryChannelId, cycleIndex).ToString());
                                break;

                            case SearchType.LogBased:
                                long logIndex;
                                var logString = string.Empty;
                                if (_garrezoReview.GetLogLineFromLogTime(subjectId, rs.MatchSegment.LogTime, out logIndex))
                                {
                                    var parameterValues = new float[numParameters];
                                    if (_garrezoReview.GetAvgData(primaryChannelId, logIndex, parameterValues))
                                    {
                                        // Averages from 0 up to int.MaxValue are shown as
                                        // integers; Convert.ToInt32 rounds, so 12.7 shows as "13".
                                        // Negative values and NaN fail this test and show "x". The
                                        // cell stays empty when the log line or its data is not
                                        // found.
                                        if (parameterValues[0] >= 0 && parameterValues[0] <= int.MaxValue)
                                        {
                                            logString = Convert.ToInt32(parameterValues[0]).ToString();
                                        }
                                        else
                                        {
                                            logString = "x";
                                        }
                                    }
                                }
                                itemList.Add(logString);
                                break;
                        }

                        // clauseIndex counts only clauses that get a column, and rs.Values is read
                        // in that order; the four skipped functions must match the filter in
                        // SetupResultsDataGrid, or values move into the wrong columns.
                        var clauseIndex = 0;
                        foreach (var clause in Search.SearchDefinition.SearchClauses)
                        {
                            if (clause.ClauseLhs.Function != EFunction.ERealTime && clause.ClauseLhs.Function != EFunction.ESearch && clause.ClauseLhs.Function != EFunction.ETemplate && clause.ClauseLhs.Function != EFunction.EInvalid)
                            {
                                // Invariant culture keeps '.' as the decimal separator whatever
                                // the user's locale.
                                itemList.Add(rs.Values[clauseIndex].ToString(CultureInfo.InvariantCulture));
                                clauseIndex++;
                            }
                        }
                    }

                    // The row gets the current column descriptors; the array is filled from index
                    // 0, so this relies on the service returning no more than results.Length rows.
                    results[resultCount] = new DataRow(_propertyDescriptorCollection, rs, itemList);
                    resultCount++;
                }

                return (int)totalResultsCount;
            }
        }

        /// <summary>
        /// Rejects the selected rows of an accepted list, or deletes them from a rejected list,
        /// identifying each by its log time. It then refreshes the view and selects the result that
        /// came after the old focused row, or the same index when there is none. The index is
        /// clamped to the new count, so it becomes -1 when no rows remain.
        /// </summary>
        private void OnRejectMatchResults(object parameter)
        {
            if (!RejectEnabled)
            {
                return;
            }

            var matchResults = SelectedMatchResults;
            if (matchResults != null && matchResults.Count > 0)
            {
                var logTimes = new List<long>();

                foreach (var obj in matchResults)
                {
                    var row = obj as DataRefBase<DataRow>;
                    if (row != null)
                    {
                        logTimes.Add(row.Data.Result.MatchSegment.LogTime);
                    }
                }

                if (logTimes.Count > 0)
                {
                    // Fallback selection index when no next result can be found.
                    long oldRowStartIndex = SelectedRowIndex;

                    if (_resultsType == MatchResultType.Accepted)
                    {
                        _searchService.RejectSearchResults(Search, logTimes, _searchConfig);
                    }
                    else
                    {
                        _searchService.DeleteSearchResults(Search, logTimes, _searchConfig);
                    }

                    // Get original selected item before refresh orig result list.
                    var origSelItem = SelectedMatchResult as DataRefBase<DataRow>;
                    MatchResult origSelMatch = null;
                    if (origSelItem != null)
                    {
                        var dataRow = origSelItem.Data;
                        if (dataRow != null)
                        {
                            // The segment and values are copied while the selected row still holds
                            // this result, before the refresh below.
                            origSelMatch = new MatchResult(dataRow.Result.MatchSegment, dataRow.Result.Values);
                        }
                    }

                    Results.CollectionView.Refresh();

                    if (origSelMatch != null)
                    {
                        // The result that followed the removed selection becomes the new
                        // selection, so the cursor moves forward after a reject.
                        var result = _searchService.GetNextMatchResult(Search, origSelMatch, _resultsType);
                        if (result != null)
                        {
                            var nextIndex = _searchService.GetMatchResultIndex(Search, result.MatchSegment.LogTime, _resultsType);
                            if (nextIndex >= 0)
                            {
                                oldRowStartIndex = nextIndex;
                            }
                        }
                    }

                    ClearAllSelectedItems();

                    // Clamp to the last valid row: with 10 rows and row 9 selected, rejecting it
                    // leaves 9 rows, so 9 becomes 8.
                    var curMaxValidIndex = _searchService.GetMatchResultsCount(Search, _resultsType);
                    if (oldRowStartIndex >= curMaxValidIndex)
                    {
                        oldRowStartIndex = curMaxValidIndex - 1;
                    }
                    // Assigning -1 first gives the view two distinct values, so the selection and
                    // focus are applied again even when the index has not changed.
                    SelectedRowIndex = -1;
                    SelectedRowIndex = (int)oldRowStartIndex;
                    FocussedRowIndex = -1;
                    FocussedRowIndex = (int) oldRowStartIndex;
                }
            }
        }

        /// <summary>
        /// Only for accepted results and when permitted; the event is raised only if at least one
        /// segment results and there is a subscriber.
        /// </summary>
        private void OnAddBdms(object parameter)
        {
            if(_resultsType == MatchResultType.Rejected)
            {
                return;
            }

            if (!AddBdmEnabled)
            {
                return;
            }

            var segList = GetSortedNonOverlappedSegmentsFromSelectedMatches();
            if (segList != null && segList.Count > 0)
            {
                var handler = AddBdmsEvent;
                if (handler != null)
                {
                    handler(this, new AddBdmsEventArgs(Search, segList));
                }
            }
        }

        /// <summary>
        /// Same checks as OnAddBdms; the merged segments of the selected rows go out through
        /// DeleteCyclesEvent.
        /// </summary>
        private void OnDeleteCycles(object parameter)
        {
            if (_resultsType == MatchResultType.Rejected)
            {
                return;
            }

            if (!DeleteMarksEnabled)
            {
                return;
            }

            var segList = GetSortedNonOverlappedSegmentsFromSelectedMatches();
            if (segList != null && segList.Count > 0)
            {
                var handler = DeleteCyclesEvent;
                if (handler != null)
                {
                    handler(this, new DeleteCyclesEventArgs(Search, segList));
                }
            }
        }

        /// <summary>
        /// Only clicks whose original source is a TextBlock, that is cell text, send a sync; clicks
        /// on any other element are ignored.
        /// </summary>
        private void OnSingleClick(object parameter)
        {
            var eventargs = parameter as MouseButtonEventArgs;

            if (eventargs == null)
            {
                return;
            }

            var tb = eventargs.OriginalSource as TextBlock;
            if (tb == null)
            {
                return;
            }

            var selItem = SelectedMatchResult as DataRefBase<DataRow>;
            if (selItem != null)
            {
                var handler = InternalSyncEvent;
                var dataRow = selItem.Data;
                if (handler != null && dataRow != null)
                {
                    handler(this, new SyncInfoEventArgs(Search.PrimaryChannel.Id, dataRow.Result));
                }
            }
        }

        /// <summary>
        /// Same checks as OnSingleClick, but raises ExternalSyncEvent.
        /// </summary>
        private void OnDoubleClick(object parameter)
        {
            var eventargs = parameter as MouseButtonEventArgs;

            if (eventargs == null)
            {
                return;
            }

            var tb = eventargs.OriginalSource as TextBlock;
            if (tb == null)
            {
                return;
            }

            var selItem = SelectedMatchResult as DataRefBase<DataRow>;
            if (selItem != null)
            {
                var handler = ExternalSyncEvent;
                var dataRow = selItem.Data;
                if (handler != null && dataRow != null)
                {
                    handler(this, new SyncInfoEventArgs(Search.PrimaryChannel.Id, dataRow.Result));
                }
            }
        }

        /// <summary>
        /// Runs before the grid sorts, so the rows still have their old order. It saves the focused
        /// row's log time and, when nothing is multi-selected, the top visible row's log time, so
        /// OnSorted can find these rows by log time after the reorder.
        /// </summary>
        private void OnSorting(object parameter)
        {
            lock (_lock)
            {
                if (_searchConfig.GetSearch(Search.Id) == null)
                {
                    return;
                }


                // Save original results before sorting.

                var origSelItem = SelectedMatchResult as DataRefBase<DataRow>;
         
                if (origSelItem != null && origSelItem.Data != null)
                {
                    var dataRow = origSelItem.Data;
                    if (dataRow != null)
                    {
                        _lastSelectedItemLogTime = dataRow.Result.MatchSegment.LogTime;
                    }
                }
                else
                {
                    _lastSelectedItemLogTime = -1;
                }

                if (SelectedMatchResults != null && SelectedMatchResults.Count > 0)
                {
                    _lastFirstDisplayItemLogTime = -1;
                    return;
                }
                else
                {
                    // The saved top row index is checked against the current count before Results
                    // is indexed; a row with no Data saves -1.
                    if (_lastFirstDisplayItemIndex >= 0 && _lastFirstDisplayItemIndex < _searchService.GetMatchResultsCount(Search, _resultsType))
                    {
                        var firstItem = Results[_lastFirstDisplayItemIndex].Data;
                        if (firstItem != null)
                        {
                            _lastFirstDisplayItemLogTime = firstItem.Result.MatchSegment.LogTime;
                        }
                        else
                        {
                            _lastFirstDisplayItemLogTime = -1;
                        }
                    }
                    else
                    {
                        _lastFirstDisplayItemLogTime = -1;
                    }
                }
            }
        }

        /// <summary>
        /// Runs after the grid sorts. If rows were selected, it clears the selection and scrolls to
        /// and selects the old focused row at its new index; otherwise it scrolls the old top row
        /// back into view. Saved log times of zero or less are ignored, and so are indexes outside
        /// [0, count).
        /// </summary>
        private void OnSorted(object parameter)
        {
            lock (_lock)
            {
                if (_searchConfig.GetSearch(Search.Id) == null)
                {
                    return;
                }

                if (SelectedMatchResults != null && SelectedMatchResults.Count > 0)
                {
                    ClearAllSelectedItems();

                    if (_lastSelectedItemLogTime > 0)
                    {
                        var count = _searchService.GetMatchResultsCount(Search, _resultsType);
                        var index = (int)_searchService.GetMatchResultIndex(Search, _lastSelectedItemLogTime, _resultsType);

                        if (index >= 0 && index < count)
                        {
                            ScrollToSpecifiedIndex(index, (int)count);
                            SelectedRowIndex = index;
                            return;
                        }
                    }
                }
                else if (_lastFirstDisplayItemLogTime > 0)
                {
                    var count = _searchService.GetMatchResultsCount(Search, _resultsType);
                    var index = (int)_searchService.GetMatchResultIndex(Search, _lastFirstDisplayItemLogTime, _resultsType);

                    if (index >= 0 && index < count)
                    {
                        ScrollToSpecifiedIndex(index, (int)count);
                    }
                }
            }
        }

        /// <summary>
        /// Assigning SelectedRowIndex to itself raises a change, so the grid applies the selection
        /// again after scrolling; the offset is then saved for OnSorting and Refresh.
        /// </summary>
        private void OnScrollChanged(object parameter)
        {
            var e = parameter as ScrollChangedEventArgs;

            SelectedRowIndex = _selectedRowIndex;

            if (e != null)
            {
                _lastFirstDisplayItemIndex = (int)e.VerticalOffset;
            }
        }

        /// <summary>
        /// On key release after Up or Down the selection has already moved, so the newly selected
        /// row is synced through InternalSyncEvent.
        /// </summary>
        private void OnKeyUp(object parameter)
        {
            var e = parameter as KeyEventArgs;

            if (e != null)
            {
                if(e.Key == Key.Up || e.Key == Key.Down)
                {
                    var selItem = SelectedMatchResult as DataRefBase<DataRow>;
                    if (selItem != null)
                    {
                        var handler = InternalSyncEvent;
                        var dataRow = selItem.Data;
                        if (handler != null && dataRow != null)
                        {
                            handler(this, new SyncInfoEventArgs(Search.PrimaryChannel.Id, dataRow.Result));
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Moves the selection one row within [0, Count - 1]: Up at row 0 and Down at the last row
        /// do nothing.
        /// </summary>
        private void OnPreviewKeyDown(object parameter)
        {
            var e = parameter as KeyEventArgs;

            if (e != null)
            {
                if (e.IsDown)
                {
                    var index = SelectedRowIndex;

                    if(e.Key == Key.Up && index > 0)
                    {
                        SelectedRowIndex = index - 1;
                    }
                    else
                    {
                        if (e.Key == Key.Down && index < _results.Count - 1)
                        {
                            SelectedRowIndex = index + 1; 
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the click handlers, Enter needs no particular source element; it sends the
        /// selected row through ExternalSyncEvent.
        /// </summary>
        private void OnEnterKey(object parameter)
        {
            var selItem = SelectedMatchResult as DataRefBase<DataRow>;
            if (selItem != null)
            {
                var handler = ExternalSyncEvent;
                var dataRow = selItem.Data;
                if (handler != null && dataRow != null)
                {
                    handler(this, new SyncInfoEventArgs(Search.PrimaryChannel.Id, dataRow.Result));
                }
            }
        }

        /// <summary>
        /// When a grid row gains focus, FocussedRowIndex is set through -1 to SelectedRowIndex, so
        /// keyboard focus follows the selected row.
        /// </summary>
        private void OnGotFocus(object parameter)
        {
            var e = parameter as RoutedEventArgs;

            if (e != null)
            {
                var source = e.OriginalSource as DataGridRow;
                if (source != null)
                {
                    FocussedRowIndex = -1;
                    FocussedRowIndex = SelectedRowIndex;
                }
            }
        }

        /// <summary>
        /// Formats nanoseconds as hours (four digits), minutes, seconds and rounded milliseconds.
        /// For example, 3,723,456,789,012 ns is 3723.456789012 s, so hh = 1, mm = 2, ss = 3 and fff
        /// = 457, which gives "0001:02:03.457".
        /// </summary>
        private static string GetElapsedTimeDisplayString(long elapsedTimeInNs)
        {
            var elapsedTime = elapsedTimeInNs / (double)NanoMultiplier;

            var truncatedElapsedTime = (long)elapsedTime;
            var hh = truncatedElapsedTime / 3600;
            var mm = (truncatedElapsedTime - (hh * 60 * 60)) / 60;
            var ss = truncatedElapsedTime - (hh * 60 * 60) - (mm * 60);
            var fff = Math.Round((elapsedTime - truncatedElapsedTime) * 1000, 0);

            var timeString = string.Format("{0:0000}:{1:00}:{2:00}.{3:000}", hh, mm, ss, fff);
            return timeString;
        }

        /// <summary>
        /// True then false gives the view a rising edge on every call, even when the flag was
        /// already false.
        /// </summary>
        private void ClearAllSelectedItems()
        {
            ClearSelectedItems = true;
            ClearSelectedItems = false;
        }

        // Use this method to scroll to specified row index.
        private void ScrollToSpecifiedIndex(int rowIndex, int count)
        {
            lock (_lock)
            {
                if (Search == null)
                {
                    return;
                }

                if (_searchConfig.GetSearch(Search.Id) == null)
                {
                    return;
                }

                // Scrolling to the index already stored would raise no visible change in the view,
                // so the code first moves to a neighbour, the next row or the previous one at the
                // end, and then back. For example, ScrollToIndex 5 with 10 rows goes to 6 and then
                // to 5. With one row there is no neighbour.
                if (rowIndex == ScrollToIndex && count > 1)
                {
                    if (rowIndex < count - 1)
                    {
                        ScrollToIndex = rowIndex + 1;
                    }
                    else
                    {
                        ScrollToIndex = rowIndex - 1;
                    }
                }

                ScrollToIndex = rowIndex;
            }
        }

        /// <summary>
        /// Returns null when nothing is selected. Otherwise it sorts the selected segments by start
        /// time and merges any that overlap or touch. For example, [10,20], [15,18], [25,30],
        /// [30,40] become [10,20] and [25,40], because 30 is not greater than the running end of
        /// 30.
        /// </summary>
        private List<SegmentTime> GetSortedNonOverlappedSegmentsFromSelectedMatches()
        {
            var matchResults = SelectedMatchResults;
            if (matchResults == null || matchResults.Count <= 0)
            {
                return null;
            }

            var segList = new List<SegmentTime>();

            foreach (var obj in matchResults)
            {
                var row = obj as DataRefBase<DataRow>;
                if (row != null)
                {
                    segList.Add(new SegmentTime(row.Data.Result.MatchSegment.StartTime, row.Data.Result.MatchSegment.EndTime));
                }
            }

            var orderedList = segList.OrderBy(x => x.StartTime);

            var nonOverlapSegList = new List<SegmentTime>();
            // Running maximum end time; starting at -1, a segment with a non-negative start is
            // always kept as the first entry.
            long lastEndTime = -1;

            foreach (var seg in orderedList)
            {
                if (seg.StartTime > lastEndTime)
                {
                    nonOverlapSegList.Add(seg);
                }
                else
                {
                    var lastSeg = nonOverlapSegList[nonOverlapSegList.Count - 1];
                    nonOverlapSegList.RemoveAt(nonOverlapSegList.Count - 1);
                    // The merged segment takes the later of the two ends as its end, so a segment
                    // lying wholly inside the previous one does not shrink the span.
                    nonOverlapSegList.Add(new SegmentTime(lastSeg.StartTime, Math.Max(lastSeg.EndTime, seg.EndTime)));
                }

                // The maximum keeps a segment nested inside an earlier one from lowering the end
                // used for the next comparison.
                lastEndTime = Math.Max(lastEndTime, seg.EndTime);
            }

            return nonOverlapSegList;
        }
        #endregion Private/Protected Method

        #region Public/Internal Method

        /// <summary>
        /// Rebuilds the columns and the row source for the current Search and result type. The sort
        /// resets to LogTime ascending only when the definition id differs from the last setup. For
        /// example, accepted results with real-time and series clauses and two value clauses give
        /// "1:LogTime", "2:LogTime(Real)", "3:Duration", "4:CycleNum", then one column per clause
        /// label from 5.
        /// </summary>
        private void SetupResultsDataGrid()
        {
            lock (_lock)
            {
                if (Search.SearchDefinition.Id != _prevSearchDefId)
                {
                    _sortColumnName = "LogTime";
                    _sortDirection = ListSortDirection.Ascending;
                }

                _prevSearchDefId = Search.SearchDefinition.Id;

                var dataColList = new List<PropertyDescriptor>();
                int colIndex = 1;
                dataColList.Add(new DataColumn(string.Format("{0}:LogTime", colIndex++), typeof(string)));

                if (_resultsType == MatchResultType.Accepted)
                {
                    _doesCurSearchHasRealTimeClause = Search.SearchDefinition.HasRealTimeClause();
                    _doesCurSearchHasSeriesClause = Search.SearchDefinition.HasSeriesClause();

                    if (_doesCurSearchHasRealTimeClause)
                    {
                        dataColList.Add(new DataColumn(string.Format("{0}:LogTime(Real)", colIndex++), typeof(string)));
                    }

                    if (_doesCurSearchHasSeriesClause)
                    {
                        dataColList.Add(new DataColumn(string.Format("{0}:Duration", colIndex++), typeof(string)));
                    }

                    dataColList.Add(new DataColumn(string.Format("{0}:CycleNum", colIndex++), typeof(string)));

                    foreach (var clause in Search.SearchDefinition.SearchClauses)
                    {
                        if (clause.ClauseLhs.Function != EFunction.ERealTime && clause.ClauseLhs.Function != EFunction.ESearch && clause.ClauseLhs.Function != EFunction.ETemplate && clause.ClauseLhs.Function != EFunction.EInvalid)
                        {
                            dataColList.Add(new DataColumn(string.Format("{0}:{1}", colIndex++, SearchHelper.GetLhsDisplayString(clause.ClauseLhs, _reviewConfig, _searchConfig)), typeof(string)));
                        }
                    }
                }
                else
                {
                    // The rejected layout has only LogTime and Duration; Load's rejected branch
                    // produces exactly these two cells.
                    dataColList.Add(new DataColumn(string.Format("{0}:Duration", colIndex), typeof(string)));
                }

                // Load passes this collection to every DataRow it creates, so it must be set
                // before the VirtualList below can request rows.
                _propertyDescriptorCollection = new PropertyDescriptorCollection(dataColList.ToArray());

                // This sets up the dynamic type.
                VirtualListBase<DataRow>.SetupDynamicProperties(_propertyDescriptorCollection);
                // The new list uses Load as its page callback, and setting Results tells the view
                // to bind to it.
                Results = new VirtualList<DataRow>(Load);
            }
        }

        /// <summary>
        /// Clears the row source and descriptors; clearing the previous definition id makes the
        /// next setup restore the default sort.
        /// </summary>
        private void Reset()
        {
            _propertyDescriptorCollection = null;
            _prevSearchDefId = Guid.Empty;
            Results = null;
        }

        public void Reset(Search search, MatchResultType resultType)
        {
            // Reset PosNegListView whatever there is change.
            lock (_lock)
            {
                // Each part of the message checks for null first, so this log line also works when
                // the search is cleared.
                GarrezoLogger.InfoFormat("ResultsDataViewViewModel : Reset called for channel: {0}, search: {1}", search == null ? "null" : search.PrimaryChannel.Label, search == null ? "null" : search.SearchDefinition == null ? "null" : search.SearchDefinition.Name);

                // Zeroing the saved top row keeps a new search from scrolling to the old search's
                // position.
                _lastValidFirstDisplayItemIndexBeforeRefresh = 0;

                // The result type must be set before SetupResultsDataGrid, which chooses the
                // columns from it.
                _resultsType = resultType;
                if (search != null)
                {
                    Search = search;
                    SetupResultsDataGrid();
                    _searchStatus = Search.Status;
                }
                else
                {
                    Search = null;
                    Reset();
                    _searchStatus = null;
                }
            }
        }

        /// <summary>
        /// Selects and scrolls to the result with the given log time after clearing the selection;
        /// when the service reports an index outside [0, count), the selection stays cleared.
        /// </summary>
        public void Sync(long logTime, long startTime, long endTime)
        {
            lock (_lock)
            {
                var count = _searchService.GetMatchResultsCount(Search, _resultsType);
                var index = (int)_searchService.GetMatchResultIndex(Search, logTime, _resultsType);
                ClearAllSelectedItems();

                if (index >= 0 && index < count)
                {
                    ScrollToSpecifiedIndex(index, (int)count);
                    SelectedRowIndex = index;
                    FocussedRowIndex = -1;
                    FocussedRowIndex = index;
                }
            }
        }

        /// <summary>
        /// Reloads the rows while keeping selection and scroll position. If the search has left the
        /// configuration, the grid is cleared instead. The top row index is saved only when the
        /// previous status was Completed, because Load returns no rows before completion and a
        /// scroll offset taken then is not useful.
        /// </summary>
        public void Refresh()
        {
            lock (_lock)
            {
                if (Results != null)
                {
                    if (Search != null)
                    {
                        if (_searchConfig.GetSearch(Search.Id) == null)
                        {
                            Search = null;
                            Reset();
                            return;
                        }

                        if (_searchStatus == SearchStatus.Completed)
                        {
                            _lastValidFirstDisplayItemIndexBeforeRefresh = _lastFirstDisplayItemIndex;
                        }

                        _searchStatus = Search.Status;
                    }

                    // Selection is restored as in OnRejectMatchResults: move to the result after
                    // the old focused row if one exists, then clamp to the last valid index.
                    long oldRowStartIndex = SelectedRowIndex;

                    // Get original selected item before refresh orig result list.
                    var origSelItem = SelectedMatchResult as DataRefBase<DataRow>;
                    
                    MatchResult origSelMatch = null;
                    if (origSelItem != null && origSelItem.Data != null)
                    {
                        var dataRow = origSelItem.Data;
                        if (dataRow != null)
                        {
                            origSelMatch = new MatchResult(dataRow.Result.MatchSegment, dataRow.Result.Values);
                        }
                    }

                    Results.CollectionView.Refresh();

                    if (origSelMatch != null)
                    {
                        var result = _searchService.GetNextMatchResult(Search, origSelMatch, _resultsType);
                        if (result != null)
                        {
                            var nextIndex = _searchService.GetMatchResultIndex(Search, result.MatchSegment.LogTime, _resultsType);
                            if (nextIndex >= 0)
                            {
                                oldRowStartIndex = nextIndex;
                            }
                        }
                    }

                    var curMaxValidIndex = _searchService.GetMatchResultsCount(Search, _resultsType);
                    if (oldRowStartIndex >= curMaxValidIndex)
                    {
                        oldRowStartIndex = curMaxValidIndex - 1;
                    }
                    SelectedRowIndex = -1;
                    SelectedRowIndex = (int)oldRowStartIndex;
                    FocussedRowIndex = -1;
                    FocussedRowIndex = SelectedRowIndex;

                    // Relocate the scroll bar's top item manually to keep it the same after the refresh.
                    if (Search != null && Search.Status == SearchStatus.Completed)
                    {
                        // Scrolls back only when the top row moved and a non-zero index was saved;
                        // for example, a saved 120 with a top row of 0 after the refresh scrolls
                        // to 120.
                        if (_lastFirstDisplayItemIndex != _lastValidFirstDisplayItemIndexBeforeRefresh && _lastValidFirstDisplayItemIndexBeforeRefresh > 0)
                        {
                            var count = _searchService.GetMatchResultsCount(Search, _resultsType);
                            GarrezoLogger.InfoFormat("SearchResultsDataViewViewModel :: _lastValidFirstDisplayItemIndexBeforeRefresh: {0}",
                                _lastValidFirstDisplayItemIndexBeforeRefresh);
                            ScrollToSpecifiedIndex(_lastValidFirstDisplayItemIndexBeforeRefresh, (int)count);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The definition id stays the same here, so SetupResultsDataGrid would keep the old sort;
        /// the sort is reset explicitly, since the old column numbers may no longer match the new
        /// clauses.
        /// </summary>
        public void SearchDefinitionChanged(Guid changedSearchDefId)
        {
            lock (_lock)
            {
                if (Search != null && Search.SearchDefinition != null && Search.SearchDefinition.Id == changedSearchDefId)
                {
                    Results = null;
                    _sortColumnName = "LogTime";
                    _sortDirection = ListSortDirection.Ascending;

                    SetupResultsDataGrid();
                }
            }
        }

        /// <summary>
        /// Reads the three feature permissions again; the reject, delete and add handlers check
        /// these flags each time they run.
        /// </summary>
        public void SmartCardStatusChanged()
        {
            RejectEnabled = _searchService.IsFeaturePermitted(EControlledFeatures.EAdvSearchResultRejection);
            DeleteMarksEnabled = _searchService.IsFeaturePermitted(EControlledFeatures.EReviewDeleteMarks);
            AddBdmEnabled = _searchService.IsFeaturePermitted(EControlledFeatures.EReviewAddBadDataMarks);
        }
        #endregion Public/Internal Method
    }
}
