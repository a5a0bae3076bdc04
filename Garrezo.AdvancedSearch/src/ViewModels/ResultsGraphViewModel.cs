/*
 * Presents one results graph as a tri-state selection node. Its children are built one per search
 * from the search config, and each child's IsSelected change is re-raised here so the graph's
 * check box refreshes. Setting the node pushes one value to every child. The node can also remove
 * the graph from whichever sheet owns it, summary or group, in both the report configuration and
 * that sheet's bound collection, and it renames the graph through a dialog.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Garrezo.AdvancedSearch.Infrastructure;
using Garrezo.AdvancedSearch.Models.DomainModel;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Views;

namespace Garrezo.AdvancedSearch.ViewModels
{
    public class ResultsGraphViewModel : NotifyPropertyChanged
    {
        private readonly ResultsGraph _graph;
        private readonly object _parentSheet;
        private readonly ISearchConfig _searchConfig;

        /// <summary>
        /// Graph's search selections
        /// </summary>
        public ObservableCollection<ResultsGraphSearchFieldViewModel> Fields { get; private set; }
        public string GraphName { get { return _graph.Name; } }
        public bool HasChildren { get { return Fields.Count > 0; } }
        /// <summary>
        /// Returns true when every child is selected, false when none is, and null otherwise, which
        /// includes the case of no children at all. For example, 4 searches with 1 selected gives
        /// null.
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
                return null;
            }
            set
            {
                // A null value counts as false, so setting the indeterminate state clears every
                // child.
                var selected = value.HasValue ? value.Value : false;
                foreach (var sdtvm in Fields)
                    sdtvm.IsSelected = selected;
                OnPropertyChanged("IsSelected");
            }
        }

        public ICommand RemoveGraphCommand { get; private set; }
        public ICommand RenameGraphCommand { get; private set; }

        public ResultsGraphViewModel(ResultsGraph graph, object parentSheet, ISearchConfig searchConfig, IReviewConfig reviewConfig)
        {
            _graph = graph;
            _parentSheet = parentSheet;
            _searchConfig = searchConfig;

            Fields = new ObservableCollection<ResultsGraphSearchFieldViewModel>();
            foreach (Search sd in searchConfig.GetSearches())
            {
                var fvm = new ResultsGraphSearchFieldViewModel(sd, _graph, reviewConfig);
                // Subscribing here is what lets a single child toggle refresh this node's
                // aggregate value.
                fvm.PropertyChanged += field_PropertyChanged;
                Fields.Add(fvm);
            }

            RemoveGraphCommand = new RelayCommand(OnRemoveGraph);
            RenameGraphCommand = new RelayCommand(OnRenameGraph);
        }

        private void field_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSelected")
                OnPropertyChanged("IsSelected");
        }

        #region COMMAND EVENT HANDLERS
        /// <summary>
        /// Occurs when removing a graph from its parent sheet.
        /// </summary>
        private void OnRemoveGraph(object parameter)
        {
            // The summary sheet is tested first and the group sheet second; any other parent
            // leaves the graph untouched. Each branch removes the model graph from the
            // configuration before it removes this view model from the sheet's list.
            if (_parentSheet is SummarySheetViewModel)
            {
                var vm = (SummarySheetViewModel)_parentSheet;
                _searchConfig.ReportConfig.SummarySheet.ResultGraphs.Remove(_graph);
                vm.ResultGraphs.Remove(this);
            }
            else if (_parentSheet is GroupSheetViewModel)
            {
                var vm = (GroupSheetViewModel)_parentSheet;
                _searchConfig.ReportConfig.GroupSheet.ResultGraphs.Remove(_graph);
                vm.ResultGraphs.Remove(this);
            }
        }

        /// <summary>
        /// Occurs when renaming a graph.
        /// </summary>
        private void OnRenameGraph(object parameter)
        {
            var inputDialog = new InputDialog("Enter a new name for the graph.", _graph.Name);
            bool? dialogResult = inputDialog.ShowDialog();
            // Only an explicit true result with non-empty input renames the graph. GraphName reads
            // _graph.Name and has no setter, so it needs the explicit notification to refresh.
            if (dialogResult == true)
            {
                string input = inputDialog.Input;
                if (!string.IsNullOrEmpty(input))
                {
                    _graph.Name = input;
                    // Kick notify event to update UI
                    OnPropertyChanged("GraphName");
                }
            }
        }
        #endregion
    }
}
