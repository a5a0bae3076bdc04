/*
 * Tree node for picking parameters. It holds a sorted view of ParameterTypeInfo children and
 * listens to each child's PropertyChanged. Whenever a child changes, the node works out again
 * whether every child is selected and raises IsVisible, so nodes with no children in view drop out
 * of the tree.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;

using Garrezo.ParameterViewer.ViewModels;
using Garrezo.UI;


namespace Garrezo.ParameterViewer
{
    /// <summary>
    /// For visual treeview display when selecting parameters. Handles "Select All"
    /// for the specified parameter type category and collections of subjects.
    /// </summary>
    public class ParameterTreeViewModel : NotifyPropertyChangedViewModel
    {
        #region Public properties

        public string Name { get; set; }

        public bool IsVisible
        {
            // This uses the view's Count, so it counts the items currently in view.
            get { return Children.Count > 0; }
        }

        public ListCollectionView Children
        {
            get
            {
                return _children;
            }

            // A null value throws here at the first foreach.
            set
            {
                // Removing the handler before adding it again means an item from the new
                // collection ends up with exactly one subscription, even if it was already
                // attached.
                foreach (var item in value)
                {
                    if (item is INotifyPropertyChanged)
                    {
                        (item as INotifyPropertyChanged).PropertyChanged -= ChildPropertyChanged;
                    }
                }

                _children = value;
                foreach (var item in value)
                {
                    if (item is INotifyPropertyChanged)
                    {
                        (item as INotifyPropertyChanged).PropertyChanged += ChildPropertyChanged;
                    }
                }

                // Setting CustomSort replaces any other sort on the view. The comparer throws if
                // an item is not a ParameterTypeInfo.
                _children.CustomSort = new SortParametersByName();

                RefreshBasedOnChildChange();
            }
        }

        private void RefreshBasedOnChildChange()
        {
            // Cast throws InvalidCastException on the first child that is not a ParameterTypeInfo.
            var childTypes = Children.Cast<ParameterTypeInfo>();
            var enumerable = childTypes as IList<ParameterTypeInfo> ?? childTypes.ToList();
            if (enumerable.Any())
            {
                var allSelected = true;
                foreach (var parameter in enumerable)
                {
                    if (!parameter.IsSelected)
                    {
                        allSelected = false;
                    }
                }
                // The backing field is written directly, with no change notification. With no
                // children, the previous value is left unchanged.
                _isSelected = allSelected;
            }

            // Raised on every child change, because adding or removing children can change the
            // result.
            OnPropertyChanged(() => IsVisible);
        }


        private void ChildPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RefreshBasedOnChildChange();
        }

        public bool ShouldSelectAll { get; set; }

        private bool _isSelected;

        private ListCollectionView _children;

        #endregion
    }
}
