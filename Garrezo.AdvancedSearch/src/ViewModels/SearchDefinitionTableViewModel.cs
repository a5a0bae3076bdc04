/*
 * Presents one search-definition table as a tri-state selection node. Its children are one leaf
 * per active search definition from the search config, and every leaf writes into this table's
 * SearchDefs. Leaf IsSelected changes are re-raised so the node's aggregate refreshes, and setting
 * the node pushes one value to every leaf. The node can also remove the table from its owning
 * summary or group sheet, in both the configuration and the bound collection, and rename it
 * through a dialog.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Garrezo.AdvancedSearch.Infrastructure;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Models.DomainModel;
using Garrezo.AdvancedSearch.Views;

namespace Garrezo.AdvancedSearch.ViewModels
{
    public class SearchDefinitionTableViewModel : NotifyPropertyChanged
    {
        private readonly SearchDefinitionTable _table;
        private readonly object _parentSheet;
        private readonly ISearchConfig _searchConfig;

        public ObservableCollection<SearchDefinitionFieldViewModel> Fields { get; private set; }
        public string TableName { get { return _table.Name; } }
        public bool HasChildren { get { return Fields.Count > 0; } }
        /// <summary>
        /// Returns true when every leaf is selected, false when none is, and null for a mix; with
        /// no active definitions both counts stay 0, so the result is null.
        /// </summary>
        public Boolean? IsSelected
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
                // A null value counts as false. Each leaf raises its own change, which
                // field_PropertyChanged relays, so this node raises IsSelected once per leaf and
                // once more at the end.
                var selected = value.HasValue ? value.Value : false;
                foreach (var sdtvm in Fields)
                    sdtvm.IsSelected = selected;
                OnPropertyChanged("IsSelected");
            }
        }

        public ICommand RemoveTableCommand { get; private set; }
        public ICommand RenameTableCommand { get; private set; }

        public SearchDefinitionTableViewModel(SearchDefinitionTable table, object parentSheet, ISearchConfig searchConfig)
        {
            _table = table;
            _parentSheet = parentSheet;
            _searchConfig = searchConfig;
            Fields = new ObservableCollection<SearchDefinitionFieldViewModel>();
            // Only active definitions get a leaf; Ids of other definitions already in SearchDefs
            // are not shown and are left untouched.
            foreach (var sd in searchConfig.GetActiveSearchDefinitions())
            {
                var fvm = new SearchDefinitionFieldViewModel(sd, _table);
                fvm.PropertyChanged += field_PropertyChanged;
                Fields.Add(fvm);
            }

            RemoveTableCommand = new RelayCommand(OnRemoveTable);
            RenameTableCommand = new RelayCommand(OnRenameTable);
        }

        private void field_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSelected")
                OnPropertyChanged("IsSelected");
        }

        #region COMMAND EVENT HANDLERS
        /// <summary>
        /// Occurs when removing a table from its parent sheet.
        /// </summary>
        private void OnRemoveTable(object parameter)
        {
            // The summary sheet is tested before the group sheet, and any other parent does
            // nothing. The model table leaves the configuration before this view model leaves the
            // bound list.
            if (_parentSheet is SummarySheetViewModel)
            {
                var vm = (SummarySheetViewModel)_parentSheet;
                _searchConfig.ReportConfig.SummarySheet.SearchDefinitionTables.Remove(_table);
                vm.SearchDefinitionTables.Remove(this);
            }
            else if (_parentSheet is GroupSheetViewModel)
            {
                var vm = (GroupSheetViewModel)_parentSheet;
                _searchConfig.ReportConfig.GroupSheet.SearchDefinitionTables.Remove(_table);
                vm.SearchDefinitionTables.Remove(this);
            }
        }

        /// <summary>
        /// Occurs when renaming a table.
        /// </summary>
        private void OnRenameTable(object parameter)
        {
            var inputDialog = new InputDialog("Enter a new name for the table.", _table.Name);
            bool? dialogResult = inputDialog.ShowDialog();
            // Only an explicit true result with non-empty input renames the table. TableName reads
            // _table.Name, so it refreshes only through the notification below.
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

}
