/*
 * Hosts two linked grids for managing frequency bin sets: FreqBinSetGrid lists the sets and BinSet
 * lists the bins of the current one, both bound to a FreqBinSetViewModel that holds the data and
 * saves it. When a bin edit begins, the bin is copied as a snapshot. When the edit is committed,
 * the view model validates it; on failure, only the field named by the error code is restored from
 * the snapshot and a warning balloon is anchored to that cell. Bin set renames work the same way,
 * with the old name kept in a field. Context menus are rebuilt from the current selection each
 * time they open. When focus leaves a grid for elsewhere in the window, any open row edit is
 * committed or cancelled.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Garrezo.Objects.Variability;
using Garrezo.UI.Controls;
using Xceed.Wpf.DataGrid;
using Xceed.Wpf.Toolkit;
using MessageBox = System.Windows.MessageBox;

namespace Garrezo.UI.Variability
{
    /// <summary>
    /// Interaction logic for FeqBinSetManagerWindow.xaml
    /// </summary>
    /// 
    public partial class FeqBinSetManagerWindow : Window
    {
        /// <summary>
        /// Name of the bin set as it stood when its edit began; FreqBinSetGrid_OnEditEnded compares
        /// the new name against it and restores it if the new name is rejected.
        /// </summary>
        private String _binSetName= "";
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the FeqBinSetManagerWindow class.
        /// </summary>
        public FeqBinSetManagerWindow()
        {
            InitializeComponent();
            // Every binding in the window and every handler below share this one view model
            // instance.
            Vm = new Model.FreqBinSetViewModel();
            DataContext = Vm;
        }

        #endregion Constructors
        #region Internal Properties
        /// <summary>
        /// Shared view model through which all bin set reads and writes go; replacing it after
        /// construction would leave the DataContext pointing at the old instance.
        /// </summary>
        internal Model.FreqBinSetViewModel Vm;
        #endregion Internal Properties

        /// <summary>
        /// Saves all changes through the view model before closing; Cancel_OnClick closes without
        /// that call.
        /// </summary>
        private void OK_OnClick(object sender, RoutedEventArgs e)
        {
            #region OK Button Clicked
            // no validation required at this point.
            //validation is done at each clicek of cell
            Vm.UpdateBinSetstoDatabase();
            Close();
            #endregion
        }

        private void Cancel_OnClick(object sender, RoutedEventArgs e)
        {
            #region Cancel Button Clicked
            Close();
            #endregion
        }
        /// <summary>
        /// Snapshot of the bin as it was when editing began, filled by Bins_BeginningEdit;
        /// Bins_EditCommitted restores single fields from it, so it must be set before any commit
        /// arrives.
        /// </summary>
        FreqBinDefinition _beginEditVal;
        /// <summary>
        /// Bin set that was current when the bin edit began; it is passed to the view model's
        /// validation instead of whatever set is current at commit time.
        /// </summary>
        FreqBinSetDefinition _beginEditBinSet;
        /// <summary>
        /// Runs after a bin row is committed: asks the view model to validate the edited bin
        /// against its set, and on failure restores only the failing field and shows the message
        /// beside that cell.
        /// </summary>
        private void Bins_EditCommitted(object sender, DataGridItemEventArgs e)
        {
            #region Commit Edit
            string err; BinValidationErrorCodes errCode;
            var bin = e.Item as FreqBinDefinition;
            if (bin == null) return;
            // A non-null result means validation failed, and err and errCode describe the failure.
            // Only the null check is used here; the revert below always writes to the edited bin,
            // not to the returned one.
            FreqBinDefinition errbin = Vm.BinSetValidate(e.Item as FreqBinDefinition, _beginEditBinSet, out err, out errCode);
            if (errbin != null)
            {
                var row = (BinSet.GetContainerFromItem(e.Item) as DataRow);
                int i = 0;
                // Maps the error code to the index of the failing cell and restores that property
                // from the snapshot: 0 name, 1 low limit, 2 high limit, 4 frequency component. Any
                // other code leaves i at 0 and reverts nothing, so the balloon lands on the name
                // cell. Example: an overlap reported as ErrHighLimit restores the old HighLimit
                // and points at cell 2.
                switch (errCode)
                {
                    case BinValidationErrorCodes.ErrName:
                        i = 0;
                        bin.Name = _beginEditVal.Name;
                        break;
                    case BinValidationErrorCodes.ErrLowLimit:
                        bin.LowLimit = _beginEditVal.LowLimit;
                        i = 1;
                        break;
                    case BinValidationErrorCodes.ErrHighLimit:
                        bin.HighLimit = _beginEditVal.HighLimit;
                        i = 2;
                        break;
                    case BinValidationErrorCodes.ErrFreqComponent:
                        bin.FrequencyCompnentIndex = _beginEditVal.FrequencyCompnentIndex;
                        i = 4;
                        break;
                }
                // The balloon is anchored to the chosen cell; focusing the row and then the cell
                // moves keyboard focus to the field that has to be corrected.
                var v = new Balloon(row.Cells[i], err, BalloonType.Warning);


                v.Show();
                row.Focus();
                row.Cells[i].Focus();
            }
            #endregion
        }

        /// <summary>
        /// Fires before a bin row enters edit mode and records the state used to undo a rejected
        /// commit.
        /// </summary>
        private void Bins_BeginningEdit(object sender, DataGridItemCancelEventArgs e)
        {
            #region Validate Edit Start
            _beginEditBinSet = Vm.CurrBinSetDefinition;
            // A new default bin is filled by Copy, so the snapshot never shares an object with the
            // row being edited; if the item is not a FreqBinDefinition, the snapshot keeps the
            // default constructor values.
            _beginEditVal = new FreqBinDefinition();
            if (((e as DataGridItemEventArgs).Item as FreqBinDefinition) != null)
            {
                _beginEditVal.Copy((e as DataGridItemEventArgs).Item as FreqBinDefinition);
            }
            #endregion
        }

        /// <summary>
        /// On a right-click inside a bin cell, moves focus to the grid, then to the cell and its
        /// row under the pointer.
        /// </summary>
        private void Bins_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            #region Selecting cell on Right Clicking a row
            var cell = GetParent<DataCell>(e.OriginalSource as DependencyObject);
            if (cell != null)
            {
                DataGridControl currGrid = sender as DataGridControl;
                // With more than one row selected the click is ignored, which leaves a multi-row
                // selection as it is.
                if (currGrid == null || currGrid.SelectedItems.Count > 1)
                {
                    return;
                }
                currGrid.Focus();
                cell.Focus();
                var row = GetParent<DataRow>(cell);
                row.Focus();
                // For an unselected row the event is marked handled, so it stops routing further.
                if (!row.IsSelected) e.Handled = true;
            }
            #endregion
        }

        /// <summary>
        /// Raised while a limit spinner changes. It only warns when the current bin has a negative
        /// low or high limit; it does not undo the value, which is left to commit-time validation.
        /// </summary>
        private void BinLowHighCtrl_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<Object> e)
        {
            #region Value changed in Bin Edit
            FreqBinDefinition bin = (BinSet.CurrentItem as FreqBinDefinition);
            if (bin == null || (!(bin.LowLimit < 0d) && !(bin.HighLimit < 0d)))
            {
                return;
            }
            string msg = "Can not be less than 0.";
            Balloon v = new Balloon(sender as Control, msg, BalloonType.Warning);
            v.Show();
            #endregion
        }

        /// <summary>
        /// Builds a message for text that a numeric spinner rejected and shows it in a balloon on
        /// the nearest visible control.
        /// </summary>
        private void UpDown_InputValidationError(object sender, Xceed.Wpf.Toolkit.Core.Input.InputValidationErrorEventArgs e)
        {
            #region Value Validation error
            DependencyObject obj = sender as DependencyObject;
            string msg = "Invalid value";
            var udCtrl = sender as DoubleUpDown;
            double val;
            // Text that parses but lies outside the spinner's range gets a specific message; with
            // Maximum 3 and text "5", the message names the limit 3. Text that does not parse,
            // such as "abc", keeps the generic message.
            if ((udCtrl != null) && double.TryParse(udCtrl.Text, out val))
            {
                if (udCtrl.Maximum != null && val > udCtrl.Maximum.Value)
                {
                    msg = "Value must be less than Maximum Limit of " + udCtrl.Maximum;
                }
                if (udCtrl.Minimum != null && (val < udCtrl.Minimum.Value))
                {
                    msg = "Value must be greater than Minimum Limit of " + udCtrl.Minimum;
                }
            }
            // Climbs from the sender until a visible Control is found, preferring the logical
            // parent and using the visual parent only when there is no logical one; a sender that
            // is already a visible Control is used directly.
            while (obj != null && !(obj is Control && (obj as Control).IsVisible))
            {
                var child = VisualTreeHelper.GetParent(obj);
                obj = LogicalTreeHelper.GetParent(obj);
                if (obj == null && child != null) obj = child;
            }
            // If the climb runs out of parents without finding a visible Control, no balloon is
            // shown.
            if (obj != null && obj is Control)
            {
                Balloon v = new Balloon(obj as Control, msg, BalloonType.Warning);
                v.Show();
            }
            #endregion
        }

        #region Helper
        /// <summary>
        /// Returns d itself or its nearest visual ancestor of type T, or null when there is none,
        /// since the loop only exits once d is null.
        /// </summary>
        private T GetParent<T>(DependencyObject d) where T : class
        {
            while (d != null)
            {
                if (d is T) return d as T;
                d = VisualTreeHelper.GetParent(d);
            }

            return d as T;
        }

        /// <summary>
        /// Follows visual parents to the topmost element and returns it; a null input returns null.
        /// </summary>
        private DependencyObject GetRoot(DependencyObject d)
        {
            DependencyObject parent = d;
            while (parent != null)
            {
                d = parent;
                parent = VisualTreeHelper.GetParent(parent);
            }

            return d;
        }

        /// <summary>
        /// Called when a grid loses focus. If focus has moved to an element of this window outside
        /// every grid while the grid is still editing, the edit is committed, or cancelled if the
        /// commit throws.
        /// </summary>
        private void GridLostFocus(DataGridControl grid)
        {
            // The element focused within the window's focus scope is looked up because the
            // LostFocus event does not say where focus went.
            var foc = FocusManager.GetFocusedElement(this) as DependencyObject;
            if (foc != null)
            {
                var g = GetParent<DataGridControl>(foc);
                // If focus is still inside the same grid, for example when moving between its
                // cells, the edit stays open.
                if (Equals((DataGridControl)g, grid)) return;
                var root = GetRoot(foc);
                // Popup content has its own visual tree with a different root, so focus moving
                // into a popup or another window does not end the edit.
                if (root is FeqBinSetManagerWindow)
                {
                    // If focus moved into another grid, g is not null and this grid's edit stays
                    // open.
                    if (g == null && grid.IsBeingEdited)
                    {
                        try
                        {
                            grid.EndEdit();
                        }
                        catch (Exception)
                        {
                            grid.CancelEdit();
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Both grids share GridLostFocus; each handler passes its own grid.
        /// </summary>
        private void Bin_OnLostFocus(object sender, RoutedEventArgs e)
        {
            GridLostFocus(BinSet);
        }


        private void FreqBinSetGrid_OnLostFocus(object sender, RoutedEventArgs e)
        {
            GridLostFocus(FreqBinSetGrid);
        }

        /// <summary>
        /// Rebuilt each time it opens. Bins can only be added once a bin set is selected in
        /// FreqBinSetGrid, and Delete Bin appears only when a bin is selected. With no bin set
        /// selected, the menu is removed so nothing opens.
        /// </summary>
        private void BinSet_OnContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            #region Bin Set conext option
            ContextMenu contextMenu = new ContextMenu();
            var currGrid = sender as DataGridControl;
            if (currGrid == null) return;
            if (contextMenu != null)
            {
                if (FreqBinSetGrid.SelectedItems.Count > 0)
                {
                    MenuItem menuItem = new MenuItem();
                    menuItem.Header = "Add New Bin";
                    menuItem.Click += AddNewBin;
                    // The grid is stored in Tag, but AddNewBin and DeleteBin read BinSet and
                    // FreqBinSetGrid directly.
                    menuItem.Tag = currGrid;
                    contextMenu.Items.Add(menuItem);
                    if (currGrid.SelectedItem != null)
                    {
                        MenuItem menuItem1 = new MenuItem();
                        menuItem1.Header = "Delete Bin";
                        menuItem1.Click += DeleteBin;
                        menuItem1.Tag = currGrid;
                        contextMenu.Items.Add(menuItem1);
                    }
                    currGrid.ContextMenu = contextMenu;
                }
                else
                {
                    currGrid.ContextMenu = null;
                }
            }
            #endregion
        }
        /// <summary>
        /// Adds a bin to the current set through the view model and makes the new bin both the
        /// selected and the current item of the bins grid.
        /// </summary>
        void AddNewBin(object sender, RoutedEventArgs e)
        {
            if (FreqBinSetGrid.SelectedItem != null)
            {
                BinSet.CurrentItem = BinSet.SelectedItem = Vm.AddNewBin();
            }
        }
        /// <summary>
        /// Removes the selected bin through the view model and clears the grid's current item; with
        /// nothing selected, the method returns without any change.
        /// </summary>
        void DeleteBin(object sender, RoutedEventArgs e)
        {
            var bin = (FreqBinDefinition)BinSet.SelectedItem;
            if (bin == null)
            {
                return;
            }
            Vm.DeleteBin(bin);
            BinSet.CurrentItem = null;
        }


        #region BinSets conext meanu

        /// <summary>
        /// Rebuilt each time it opens: Add New BinSet is always offered, while the delete and
        /// set-as-default items, labelled with the selected set's name, appear only when a set is
        /// selected.
        /// </summary>
        private void FreqBinSetGrid_OnContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            ContextMenu contextMenu = new ContextMenu();
            var currGrid = sender as DataGridControl;
            if (currGrid == null) return;
            if (contextMenu != null)
            {
                #region Add New BinSet

                MenuItem menuItem = new MenuItem();
                menuItem.Header = "Add New BinSet";
                menuItem.Click += AddNewBinSet;
                menuItem.Tag = currGrid;
                contextMenu.Items.Add(menuItem);
                #endregion

                // to delete the binset
                if (currGrid.SelectedItem != null)
                {
                    var binSet = (FreqBinSetDefinition)currGrid.SelectedItem;
                    #region Delete Binset
                    MenuItem menuItem1 = new MenuItem();
                    menuItem1.Header = "Delete " + binSet.Name;
                    menuItem1.Click += DeleteBinSet;
                    menuItem1.Tag = currGrid;
                    contextMenu.Items.Add(menuItem1);
                    #endregion

                    #region Set as default BinSet
                    MenuItem mnSetAsDefault = new MenuItem();
                    mnSetAsDefault.Header = "Set " + binSet.Name + " as Default";
                    mnSetAsDefault.Click += SetAsDefaultBinSet;
                    contextMenu.Items.Add(mnSetAsDefault);
                    mnSetAsDefault.Tag = currGrid;
                    #endregion
                }
                currGrid.ContextMenu = contextMenu;
            }
        }

        void AddNewBinSet(object sender, RoutedEventArgs e)
        {
            FreqBinSetGrid.CurrentItem = null;
            // The chained assignment makes the set returned by the view model both the selected
            // and the current item of the set grid.
            FreqBinSetGrid.CurrentItem = FreqBinSetGrid.SelectedItem = Vm.AddNewBinSet();
        }

        /// <summary>
        /// Asks for confirmation and then lets the view model decide. A false result means the
        /// deletion was refused, the message points to sets tied to a species, and the selection is
        /// kept. The current item is cleared only on success.
        /// </summary>
        void DeleteBinSet(object sender, RoutedEventArgs e)
        {
            var binSet = (FreqBinSetDefinition)FreqBinSetGrid.SelectedItem;
            if (binSet == null)
            {
                return;
            }
            if (MessageBox.Show(string.Format("Are you sure you want to delete {0}?", binSet.Name), "Delete", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                var isBinSetDeleted = Vm.DeleteBinSet(binSet);
                if (!isBinSetDeleted)
                {
                    MessageBox.Show(string.Format("Bin Set for a species cannot be deleted!"), "Warning", MessageBoxButton.OK);
                    return;
                }
                FreqBinSetGrid.CurrentItem = null;

            }
        }
        /// <summary>
        /// Delegates to the view model; with no set selected nothing happens.
        /// </summary>
        void SetAsDefaultBinSet(object sender, RoutedEventArgs e)
        {
            var binSet = (FreqBinSetDefinition)FreqBinSetGrid.SelectedItem;
            if (binSet == null)
            {
                return;
            }
            Vm.SetAsDefaultBinSet(binSet);
        }

        #endregion

        /// <summary>
        /// Moves focus to the clicked cell and row of whichever grid raised the event, ignoring the
        /// click when several rows are selected.
        /// </summary>
        private void FreqBinSetGrid_OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            #region Binset grid Mouse Right click
            var cell = GetParent<DataCell>(e.OriginalSource as DependencyObject);
            if (cell != null)
            {
                DataGridControl currGrid = sender as DataGridControl;
                if (currGrid == null || currGrid.SelectedItems.Count > 1)
                {
                    return;
                }
                currGrid.Focus();
                cell.Focus();
                var row = GetParent<DataRow>(cell);
                row.Focus();
                if (!row.IsSelected) e.Handled = true;
            }
            #endregion
        }

        /// <summary>
        /// Reuses the bin set grid handler, which works on the sender, so it serves the bins grid
        /// unchanged.
        /// </summary>
        private void BinSet_OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            #region Bins grid right mouse clikc

            FreqBinSetGrid_OnMouseRightButtonUp(sender, e);
            #endregion
        }

        /// <summary>
        /// After a bin set row edit ends, validates the name only if it differs from the one
        /// recorded in FreqBinSetGrid_OnEditBegun; a rejected name is restored and the reason is
        /// shown on the row.
        /// </summary>
        private void FreqBinSetGrid_OnEditEnded(object sender, RoutedEventArgs e)
        {
            #region Binset name update

            string newBinSetName = ((FreqBinSetDefinition)FreqBinSetGrid.SelectedItem).Name;
            if (newBinSetName == _binSetName)
                return;
            string error;
            if (!Vm.ValidateBinSetname(newBinSetName, out error))
            {
                var v = new Balloon((DataRow)FreqBinSetGrid.GetContainerFromItem(FreqBinSetGrid.SelectedItem), error, BalloonType.Warning);
                v.Show();
                // The rollback writes to the view model's current set, while the new name was read
                // from the grid's selection, so this relies on both referring to the same set.
                Vm.CurrBinSetDefinition.Name = _binSetName;
            }

            #endregion
        }

        /// <summary>
        /// Must run before FreqBinSetGrid_OnEditEnded; otherwise the comparison there uses a stale
        /// name.
        /// </summary>
        private void FreqBinSetGrid_OnEditBegun(object sender, RoutedEventArgs e)
        {
            // to track the exisiting name
            _binSetName = Vm.CurrBinSetDefinition.Name;
        }

    }
}
