/*
 * Presents one results table as a selection tree with two group nodes. One group lists
 * ResultsTableFieldType values as column options. The other lists each search from the config,
 * sorted by display name. Both groups sit in a CompositeCollection so a view can bind them as one
 * list. Each group folds its leaves into a tri-state IsSelected and re-raises leaf changes. Column
 * leaves toggle entries in the table's Fields, and search leaves toggle search definition Ids
 * under their primary channel Id in SearchFields. The table node can also remove the table from
 * its owning sheet and rename it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows.Data;
using System.Windows.Input;
using Garrezo.AdvancedSearch.Helpers;
using Garrezo.AdvancedSearch.Infrastructure;
using Garrezo.AdvancedSearch.Models.DomainModel;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Views;

namespace Garrezo.AdvancedSearch.ViewModels
{
    public class ResultsTableViewModel : NotifyPropertyChanged
    {
        private readonly ResultsTable _table;
        private readonly object _parentSheet;
        private readonly ISearchConfig _searchConfig;

        /// <summary>
        /// Results table field name selections
        /// </summary>
        public ResultsTableFieldsViewModel Fields { get; private set; }

        /// <summary>
        /// Results table searches selections
        /// </summary>
        public ResultsTableSearchFieldsViewModel SearchFields { get; private set; }

        public IList AllFields { get; private set; }
        public string TableName { get { return _table.Name; } }

        public ICommand RemoveTableCommand { get; private set; }
        public ICommand RenameTableCommand { get; private set; }

        public ResultsTableViewModel(ResultsTable table, object parentSheet, ISearchConfig searchConfig, IReviewConfig reviewConfig)
        {
            _table = table;
            _parentSheet = parentSheet;
            _searchConfig = searchConfig;
            // The parent type picks the column set: a summary sheet hides the three per-bin field
            // types, and any other parent gets every value.
            if (parentSheet is SummarySheetViewModel)
                Fields = new ResultsTableFieldsViewModel(table, true);
            else
                Fields = new ResultsTableFieldsViewModel(table, false);
            SearchFields = new ResultsTableSearchFieldsViewModel(table, searchConfig, reviewConfig);
            // AllFields holds only the two group view models, not their leaves, so each group
            // appears as one entry labelled by its SubName.
            AllFields = new CompositeCollection();
            AllFields.Add(Fields);
            AllFields.Add(SearchFields);

            RemoveTableCommand = new RelayCommand(OnRemoveTable);
            RenameTableCommand = new RelayCommand(OnRenameTable);
        }

        #region COMMAND EVENT HANDLERS
        /// <summary>
        /// Occurs when removing a table from its parent sheet.
        /// </summary>
        private void OnRemoveTable(object parameter)
        {
            // The summary parent is checked first; any other parent type does nothing. The
            // configuration list is updated before the bound list.
            if (_parentSheet is SummarySheetViewModel)
            {
                var vm = (SummarySheetViewModel)_parentSheet;
                _searchConfig.ReportConfig.SummarySheet.ResultTables.Remove(_table);
                vm.ResultTables.Remove(this);
            }
            else if (_parentSheet is GroupSheetViewModel)
            {
                var vm = (GroupSheetViewModel)_parentSheet;
                _searchConfig.ReportConfig.GroupSheet.ResultTables.Remove(_table);
                vm.ResultTables.Remove(this);
            }
        }

        /// <summary>
        /// Occurs when renaming a table.
        /// </summary>
        private void OnRenameTable(object parameter)
        {
            var inputDialog = new InputDialog("Enter a new name for the table.", _table.Name);
            bool? dialogResult = inputDialog.ShowDialog();
            // Cancel, a closed dialog, or empty input all leave the name as it was; TableName
            // reads _table.Name, so it needs the explicit notification below.
            if (dialogResult == true)
            {
                string input = inputDialog.Input;
                if (!string.IsNullOrEmpty(input))
                {
                    _table.Name = input;
                    // Kick notify event to update UI
                    OnPropertyChanged("TableName");
                }
            }
        }
        #endregion
    }

    public class ResultsTableFieldsViewModel : NotifyPropertyChanged
    {
        /// <summary>
        /// The fields
        /// </summary>
        public ObservableCollection<ResultsTableFieldViewModel> Fields { get; private set; }
        public string SubName => "Fields";
        public bool HasChildren => Fields.Count > 0;
        /// <summary>
        /// Returns true when all leaves are selected, false when none are, and null for a mix or
        /// when there are no leaves. For example, 5 field types with 4 selected gives null.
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
                if (numUnselected > 0 && numSelected == 0)
                    return false;
                else
                    return null;
            }
            set
            {
                // A null value is treated as false, so the indeterminate state clears every
                // column.
                var selected = value.HasValue ? value.Value : false;
                foreach (var sdtvm in Fields)
                    sdtvm.IsSelected = selected;
                OnPropertyChanged("IsSelected");
            }
        }

        public ResultsTableFieldsViewModel(ResultsTable table, bool forSummarySheet)
        {
            Fields = new ObservableCollection<ResultsTableFieldViewModel>();
            // One leaf is created per value EnumHelper returns, in the order it returns them.
            foreach (var field in EnumHelper<ResultsTableFieldType>.GetValues())
            {
                if (!forSummarySheet)
                {
                    var fieldVm = new ResultsTableFieldViewModel(field, table);
                    fieldVm.PropertyChanged += field_PropertyChanged;
                    Fields.Add(fieldVm);
                }
                else
                {
                    // On summary sheets, BinValueX, BinDataLengthX and BinDataPercentageX get no
                    // leaf; every other value gets a leaf and a change handler.
                    if (field != ResultsTableFieldType.BinValueX &&
                        field != ResultsTableFieldType.BinDataLengthX &&
                        field != ResultsTableFieldType.BinDataPercentageX)
                    {
                        var fieldVm = new ResultsTableFieldViewModel(field, table);
                        fieldVm.PropertyChanged += field_PropertyChanged;
                        Fields.Add(fieldVm);
                    }
                }

            }
        }

        /// <summary>
        /// Re-raises a leaf's IsSelected change so the group's aggregate value refreshes.
        /// </summary>
        private void field_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSelected")
                OnPropertyChanged("IsSelected");
        }
    }

    public class ResultsTableFieldViewModel : NotifyPropertyChanged
    {
        private readonly ResultsTableFieldType _fieldType;
        private readonly ResultsTable _table;

        /// <summary>
        /// Is the field selected or not.
        /// </summary>
        public bool IsSelected
        {
            // Selection is stored entirely in _table.Fields; the leaf keeps no flag of its own, so
            // reading it always reflects the table.
            get { return _table.Fields.Contains(_fieldType); }
            set
            {
                if (value)
                    _table.Fields.Add(_fieldType);
                else
                    _table.Fields.Remove(_fieldType);
                OnPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// The field name.
        /// </summary>
        public string FieldName { get { return EnumHelper<ResultsTableFieldType>.GetDisplayName(_fieldType); } }

        public ResultsTableFieldViewModel(ResultsTableFieldType fieldType, ResultsTable table)
        {
            _fieldType = fieldType;
            _table = table;
        }
    }

    public class ResultsTableSearchFieldsViewModel : NotifyPropertyChanged
    {
        /// <summary>
        /// The search fields
        /// </summary>
        public ObservableCollection<ResultsTableSearchFieldViewModel> Fields { get; private set; }
        public string SubName => "Searches";
        public bool HasChildren => Fields.Count > 0;
        /// <summary>
        /// Uses the same rule as the column group: all selected gives true, none selected gives
        /// false, and a mix or an empty list gives null.
        /// </summary>
        public bool? IsSelected
        {
            get
            {
                int numSelected = 0;
                int numUnselected = 0;
                foreach (ResultsTableSearchFieldViewModel sdtvm in Fields)
                {
                    if (sdtvm.IsSelected)
                        numSelected++;
                    else
                        numUnselected++;
                }
                if (numSelected > 0 && numUnselected == 0) 
                    return true;
                if (numUnselected > 0 && numSelected == 0) 
                    return false;
                return null;
            }
            set
            {
                // A null value is treated as false, so setting the indeterminate state deselects
                // every search.
                var selected = value != null && value.Value;
                foreach (ResultsTableSearchFieldViewModel sdtvm in Fields)
                    sdtvm.IsSelected = selected;
                OnPropertyChanged("IsSelected");
            }
        }

        public ResultsTableSearchFieldsViewModel(ResultsTable table, ISearchConfig searchConfig, IReviewConfig reviewConfig)
        {
            // Leaves are built and subscribed in GetSearches order and then copied into a new
            // collection ordered by FieldName. The same instances move over, so their handlers
            // stay attached. Each leaf's FieldName is computed during the sort, which calls
            // GetChannelsSubject.
            var list = new ObservableCollection<ResultsTableSearchFieldViewModel>();
            foreach (Search search in searchConfig.GetSearches())
            {
                var fieldVm = new ResultsTableSearchFieldViewModel(search, table, reviewConfig);
                fieldVm.PropertyChanged += field_PropertyChanged;
                list.Add(fieldVm);
            }
            Fields = new ObservableCollection<ResultsTableSearchFieldViewModel>(list.OrderBy(f => f.FieldName));
        }

        private void field_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSelected")
                OnPropertyChanged("IsSelected");
        }
    }

    public class ResultsTableSearchFieldViewModel : NotifyPropertyChanged
    {
        private readonly Search _search;
        private readonly IReviewConfig _reviewConfig;
        private readonly ResultsTable _table;

        /// <summary>
        /// Is the field selected or not.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                List<Guid> fields;
                // A search counts as selected only when its channel entry exists and that list
                // holds its search definition Id; a missing channel reads as false and is not
                // created.
                return _table.SearchFields.TryGetValue(_search.PrimaryChannel.Id, out fields) && fields.Contains(_search.SearchDefinition.Id);
            }
            set
            {
                List<Guid> fields;
                // The channel list is created on demand even when deselecting. Selecting adds the
                // definition Id only if it is absent, and deselecting removes it.
                if (!_table.SearchFields.TryGetValue(_search.PrimaryChannel.Id, out fields))
                {
                    _table.SearchFields[_search.PrimaryChannel.Id] = new List<Guid>();
                }
                if (value && !_table.SearchFields[_search.PrimaryChannel.Id].Contains(_search.SearchDefinition.Id))
                    _table.SearchFields[_search.PrimaryChannel.Id].Add(_search.SearchDefinition.Id);
                else if (!value)
                    _table.SearchFields[_search.PrimaryChannel.Id].Remove(_search.SearchDefinition.Id);
                OnPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// The field name.
        /// </summary>
        public string FieldName
        {
            get
            {
                // For subject name S, channel label L and definition name D, this returns "S:L:D";
                // the same string is the sort key used by the parent group.
                var subject = _reviewConfig.GetChannelsSubject(_search.PrimaryChannel.Id);
                return string.Format("{0}:{1}:{2}", subject.Name, _search.PrimaryChannel.Label, _search.SearchDefinition.Name);
            }
        }

        public ResultsTableSearchFieldViewModel(Search search, ResultsTable table, IReviewConfig reviewConfig)
        {
            _search = search;
            _table = table;
            _reviewConfig = reviewConfig;
        }
    }
}
