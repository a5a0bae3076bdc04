/*
 * Builds a three-level selection tree for one match-conditions table. The table node holds one
 * node per search from the search config. Each search node holds one leaf per distinct clause
 * left-hand-side display name. Each leaf reads and writes the table's MatchConditionFields map,
 * which is keyed by the search's primary channel Id and then its search definition Id and holds
 * the selected field display strings. A leaf's IsSelected change is re-raised by its search node
 * so that node's tri-state box refreshes. The table node can also remove itself from a group sheet
 * and rename the table through a dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Garrezo.AdvancedSearch.Infrastructure;
using Garrezo.AdvancedSearch.Models.DomainModel;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Views;

namespace Garrezo.AdvancedSearch.ViewModels
{
    public class MatchConditionsTableViewModel : NotifyPropertyChanged
    {
        private readonly MatchConditionsTable _table;
        /// <summary>
        /// Typed as object, so OnRemoveTable must test its runtime type before it can act.
        /// </summary>
        private readonly object _parentSheet;
        private readonly ISearchConfig _searchConfig;

        public ObservableCollection<MatchConditionsTableSearchFieldViewModel> Fields { get; private set; }
        public string TableName { get { return _table.Name; } }

        public ICommand RemoveTableCommand { get; private set; }
        public ICommand RenameTableCommand { get; private set; }

        public MatchConditionsTableViewModel(MatchConditionsTable table, object parentSheet,
            ISearchConfig searchConfig, IReviewConfig reviewConfig)
        {
            _table = table;
            _parentSheet = parentSheet;
            _searchConfig = searchConfig;

            // One child is created per search that GetSearches returns, in that order; which
            // leaves show as checked is decided by the table's stored data, not by anything set
            // here.
            Fields = new ObservableCollection<MatchConditionsTableSearchFieldViewModel>();
            foreach (Search sd in searchConfig.GetSearches())
            {
                var field = new MatchConditionsTableSearchFieldViewModel(sd, _table, searchConfig,  reviewConfig);
                Fields.Add(field);
            }

            RemoveTableCommand = new RelayCommand(OnRemoveTable);
            RenameTableCommand = new RelayCommand(OnRenameTable);
        }

        #region COMMAND EVENT HANDLERS
        /// <summary>
        /// Occurs when removing a table from its parent sheet.
        /// </summary>
        private void OnRemoveTable(object parameter)
        {
            // Only a GroupSheetViewModel parent is handled; for any other parent the command does
            // nothing and the table stays in both lists.
            if (_parentSheet is GroupSheetViewModel)
            {
                var vm = (GroupSheetViewModel)_parentSheet;
                // The model table is removed from the group sheet's configuration before this view
                // model leaves the sheet's bound collection, so the saved report and the displayed
                // list stay in step.
                _searchConfig.ReportConfig.GroupSheet.MatchConditionTables.Remove(_table);
                vm.MatchConditionTables.Remove(this);
            }
        }

        /// <summary>
        /// Occurs when renaming a table.
        /// </summary>
        private void OnRenameTable(object parameter)
        {
            var inputDialog = new InputDialog("Enter a new name for the table.", _table.Name);
            // ShowDialog blocks until the dialog closes; only an explicit true result goes on, so
            // a false or null result leaves the name unchanged.
            bool? dialogResult = inputDialog.ShowDialog();
            if (dialogResult == true)
            {
                string input = inputDialog.Input;
                // Null or empty input is ignored, so the table can never be given a blank name
                // here.
                if (!string.IsNullOrEmpty(input))
                {
                    // TableName has no setter and reads _table.Name directly, so the notification
                    // below is the only thing that makes bindings re-read it.
                    _table.Name = input;
                    // Kick notify event to update UI
                    OnPropertyChanged("TableName");
                }
            }
        }
        #endregion
    }

    public class MatchConditionsTableSearchFieldViewModel : NotifyPropertyChanged
    {
        private readonly Search _search;
        private readonly IReviewConfig _reviewConfig;

        public ObservableCollection<MatchConditionFieldViewModel> Fields { get; private set; }
        public string FieldName
        {
            get
            {
                // The subject is looked up for the primary channel on every read; for subject name
                // S, channel label L and definition name D the result is "S:L:D".
                var subject = _reviewConfig.GetChannelsSubject(_search.PrimaryChannel.Id);
                return string.Format("{0}:{1}:{2}", subject.Name, _search.PrimaryChannel.Label, _search.SearchDefinition.Name);
            }
        }

        public bool HasChildren { get { return Fields.Count > 0; } }
        /// <summary>
        /// Returns true when every leaf is selected, false when none is, and null for a mix; with
        /// no leaves both counts stay 0, so it returns null. For example, 3 leaves with 2 selected
        /// gives null.
        /// </summary>
        public bool? IsSelected
        {
            get
            {
                var numSelected = 0;
                var numUnselected = 0;
                foreach (var sdtvm in Fields)
                {
                    if (sdtvm.IsSelected)
                        numSelected++;
                    else
                        numUnselected++;
                }
                if (numSelected > 0 && numUnselected == 0)
                    return true;
                else if (numUnselected > 0 && numSelected == 0)
                    return false;
                else
                    return null;
            }
            set
            {
                // A null (indeterminate) value is treated as false, so setting the mixed state
                // clears every leaf; each leaf raises its own change as well.
                var selected = value.HasValue ? value.Value : false;
                foreach (var sdtvm in Fields)
                    sdtvm.IsSelected = selected;
                OnPropertyChanged("IsSelected");
            }
        }

        public MatchConditionsTableSearchFieldViewModel(Search search, MatchConditionsTable table, 
            ISearchConfig searchConfig, IReviewConfig reviewConfig)
        {
            _search = search;
            _reviewConfig = reviewConfig;
            Fields = new ObservableCollection<MatchConditionFieldViewModel>();
            foreach (SearchClause sc in _search.SearchDefinition.SearchClauses)
            {
                var mcfvm = new MatchConditionFieldViewModel(sc, _search, table, searchConfig, _reviewConfig);
                // A clause whose display name (with algorithm) matches an already added leaf is
                // skipped, so several clauses on the same left-hand side give one check box; only
                // the added leaves get the change handler.
                if (Fields.All(f => mcfvm.FieldName != f.FieldName))
                {
                    mcfvm.PropertyChanged += field_PropertyChanged;
                    Fields.Add(mcfvm);
                }
            }
        }

        /// <summary>
        /// Relays a leaf's IsSelected change so bindings to this node's tri-state value re-read it.
        /// </summary>
        private void field_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSelected")
                OnPropertyChanged("IsSelected");
        }
    }

    public class MatchConditionFieldViewModel : NotifyPropertyChanged
    {
        private readonly SearchClause _searchClause;
        private readonly Search _search;
        private readonly MatchConditionsTable _table;
        private readonly ISearchConfig _searchConfig;
        private readonly IReviewConfig _reviewConfig;

        /// <summary>
        /// Is the field selected or not.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                IDictionary<Guid, List<string>> search;
                List<string> matchFields;
                // A missing channel or definition entry reads as unselected; the getter does not
                // create either level.
                if (_table.MatchConditionFields.TryGetValue(_search.PrimaryChannel.Id, out search) &&
                     search.TryGetValue(_search.SearchDefinition.Id, out matchFields))
                {
                    var hasField = matchFields.Contains(FieldName);
                    // An entry stored in the no-algorithm form is migrated: every copy of it is
                    // removed, the full FieldName is added, and the leaf counts as selected, so
                    // reading this property can change the table's data.
                    if (!hasField && matchFields.Contains(FieldNameNoAlgo))
                    {
                        _table.MatchConditionFields[_search.PrimaryChannel.Id][_search.SearchDefinition.Id].RemoveAll(m => m == FieldNameNoAlgo);
                        _table.MatchConditionFields[_search.PrimaryChannel.Id][_search.SearchDefinition.Id].Add(FieldName);
                        hasField = true;
                    }
                    return hasField;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                IDictionary<Guid, List<string>> search;
                // The channel level and the definition level are created on demand, even when
                // deselecting, so that both indexers below find an entry.
                if (!_table.MatchConditionFields.TryGetValue(_search.PrimaryChannel.Id, out search))
                {
                    _table.MatchConditionFields[_search.PrimaryChannel.Id] = new Dictionary<Guid, List<string>>();
                }
                List<string> matchFields;
                if (!_table.MatchConditionFields[_search.PrimaryChannel.Id].TryGetValue(_search.SearchDefinition.Id, out matchFields))
                {
                    _table.MatchConditionFields[_search.PrimaryChannel.Id][_search.SearchDefinition.Id] = new List<string>();
                }
                if (value)
                {
                    // The Contains check keeps each display name in the list at most once;
                    // deselecting removes the first occurrence of FieldName.
                    if (!_table.MatchConditionFields[_search.PrimaryChannel.Id][_search.SearchDefinition.Id].Contains(FieldName))
                        _table.MatchConditionFields[_search.PrimaryChannel.Id][_search.SearchDefinition.Id].Add(FieldName);
                }
                else
                    _table.MatchConditionFields[_search.PrimaryChannel.Id][_search.SearchDefinition.Id].Remove(FieldName);
                OnPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// The field name.
        /// </summary>
        public string FieldName
        {
            // This is the string stored in and compared against the table's list: the clause's
            // left-hand side rendered with its algorithm.
            get { return _searchClause.ClauseLhs.GetDisplayString(_searchConfig, _reviewConfig, addAlgo: true); }
        }

        /// <summary>
        /// The same rendering without the algorithm; it is used only to recognise and migrate
        /// entries that were stored in that form.
        /// </summary>
        public string FieldNameNoAlgo
        {
            get { return _searchClause.ClauseLhs.GetDisplayString(_searchConfig, _reviewConfig, addAlgo: false); }
        }

        public MatchConditionFieldViewModel(SearchClause searchClause, Search search, MatchConditionsTable table, 
            ISearchConfig searchConfig, IReviewConfig reviewConfig)
        {
            _searchClause = searchClause;
            _search = search;
            _table = table;
            _searchConfig = searchConfig;
            _reviewConfig = reviewConfig;
        }
    }
}
