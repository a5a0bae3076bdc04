using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace Garrezo.AdvancedSearch.Infrastructure
{
    /// <summary>
    /// DataGrid whose selected rows can be bound (SelectedItemsList), since DataGrid.SelectedItems is read-only
    /// and not a dependency property. Used for the results grid, bound to the selected match results.
    /// </summary>
    public class MultiSelectDataGrid : DataGrid
    {
        public static readonly DependencyProperty SelectedItemsListProperty =
            DependencyProperty.Register("SelectedItemsList", typeof(IList), typeof(MultiSelectDataGrid), new PropertyMetadata(null));

        public MultiSelectDataGrid()
        {
            SelectionChanged += (s, e) => SelectedItemsList = SelectedItems;
        }

        public IList SelectedItemsList
        {
            get { return (IList)GetValue(SelectedItemsListProperty); }
            set { SetValue(SelectedItemsListProperty, value); }
        }
    }
}
