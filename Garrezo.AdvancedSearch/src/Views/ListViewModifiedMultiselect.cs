/*
 * A ListView whose item containers keep an already selected item selected when it is pressed
 * without Shift or Ctrl, so an existing multi-selection survives the press. The press on such an
 * item is skipped and replayed as a mouse-down on release.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace Garrezo.AdvancedSearch.Views
{
    /// <summary>
    /// A modified multiselect version of the listview starts here.
    /// </summary>
    public class ListViewModifiedMultiselect : ListView
    {
        protected override System.Windows.DependencyObject GetContainerForItemOverride()
        {
            // Makes every row use the container type below in place of the stock ListViewItem.
            return new ListViewItemModifiedMultiselect();
        }

    }

    public class ListViewItemModifiedMultiselect : ListViewItem
    {
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Handles the press normally only for unselected items or when either Shift or Ctrl
            // key is held.
            if (!IsSelected || (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightShift) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                base.OnMouseLeftButtonDown(e);
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (!IsSelected || (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightShift) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                base.OnMouseLeftButtonUp(e);
            }

            else
            {
                // A plain click on a selected item applies its selection handling on release
                // rather than on press.
                base.OnMouseLeftButtonDown(e);
            }
        }

    }
}
