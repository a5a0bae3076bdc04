/*
 * Models a subject node in a selection tree whose children are item view models, keeping the
 * node's checkbox state in step with them. The node listens to PropertyChanged on each child and
 * recomputes whether all children are selected. Setting the node's IsSelected while
 * ShouldSelectAll is on pushes the value down to every child. A flag set during that push stops
 * the per-child notifications from recomputing the node state partway through.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;

namespace Garrezo.UI.DataSelectionControl
{
    public class SubjectTreeViewModel: NotifyPropertyChangedViewModel
    {
        private bool _updateAllInProgress;
        private bool _isSelected;
        private ListCollectionView _children;

        public string Name { get; set; }

        /// <summary>
        /// A node with no children reports itself as hidden.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                return Children.Count > 0;
            }
        }

        public ListCollectionView Children
        {
            get
            {
                return _children;
            }
            set
            {
                // Detaching from each incoming item before attaching keeps an item from being
                // subscribed twice when the same collection is assigned again.
                foreach (var modelChild in value)
                {
                    if (!(modelChild is INotifyPropertyChanged))
                    {
                        continue;
                    }
                    var rModelChild = modelChild as INotifyPropertyChanged;
                    rModelChild.PropertyChanged -= ChildPropertyChanged;
                }
                _children = value;
                foreach (var modelChild in value)
                {
                    if (!(modelChild is INotifyPropertyChanged))
                    {
                        continue;
                    }
                    var rModelChild = modelChild as INotifyPropertyChanged;
                    rModelChild.PropertyChanged += ChildPropertyChanged;
                }
                RefreshBasedOnChildChange();
            }
        }
        /// <summary>
        /// Every child must be a DataSelectionItemViewModel, or the cast throws. With children, the
        /// node is selected only if all of them are, e.g. two of three selected gives false; with
        /// no children, the stored state is kept. IsVisible and IsSelected are raised in either
        /// case.
        /// </summary>
        private void RefreshBasedOnChildChange()
        {
            if (_updateAllInProgress)
            {
                return;
            }
            var models = Children.Cast<DataSelectionItemViewModel>();
            IList<DataSelectionItemViewModel> rModels = models as IList<DataSelectionItemViewModel> ?? models.ToList();
            if (rModels.Any())
            {
                var allSelected = true;
                foreach (var model in rModels)
                {
                    if (!model.IsSelected)
                    {
                        allSelected = false;
                    }
                }
                _isSelected = allSelected;
            }
            OnPropertyChanged(() => IsVisible);
            OnPropertyChanged(() => IsSelected);
        }

        /// <summary>
        /// Any child property change, IsEnabled as well as IsSelected, triggers a recompute.
        /// </summary>
        private void ChildPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RefreshBasedOnChildChange();
        }

        public bool ShouldSelectAll { get; set; }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                // Without ShouldSelectAll, only the node's own flag changes and the children are
                // left as they are.
                if (ShouldSelectAll && !_updateAllInProgress)
                {
                    try
                    {
                        _updateAllInProgress = true;
                        foreach (var model in Children.Cast<DataSelectionItemViewModel>())
                        {
                            model.IsSelected = value;
                        }
                        if (!value)
                        {
                            foreach (var model in Children.Cast<DataSelectionItemViewModel>())
                            {
                                model.IsSelected = false;
                            }
                        }
                    }
                    finally 
                    {
                        // Resetting the flag in finally keeps later child changes from being
                        // ignored if a child setter throws.
                        _updateAllInProgress = false;
                    }
                }
                _isSelected = value;
                OnPropertyChanged(() => IsSelected);
            }
        }
    }
}
