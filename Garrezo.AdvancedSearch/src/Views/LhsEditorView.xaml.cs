/*
 * Code-behind for a dialog that adapts its layout to the kind of item chosen in a list box. When
 * the selection changes, every optional panel is first made visible again, the panels that do not
 * apply to the chosen kind are collapsed, and the window height is nudged by one. That nudge
 * raises SizeChanged, and the size handler then fits the window around the Cancel button's new
 * position. OK hands off to the LhsEditorViewModel found in DataContext before the dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using Garrezo.AdvancedSearch.ViewModels;

namespace Garrezo.AdvancedSearch.Views
{
    /// <summary>
    /// The dialog to create a LHS function.
    /// </summary>
    public partial class LhsEditorView : Window
    {
        public LhsEditorView()
        {
            InitializeComponent();
        }
        private void LhsEditorView_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            
            // Cancel has no presentation source until the window is connected to the screen.
            // PointToScreen would throw before then, so the fit is skipped.
            if (PresentationSource.FromVisual(Cancel) != null)
            {
                //This comes after the window is rendered
                Point ptOk = Cancel.PointToScreen(new Point(0, 0));
                // Converts Cancel's top-left corner into window coordinates. If Cancel sits at
                // (300, 200), the window becomes 390 wide and 280 high.
                Point ptUpperLeft = PointFromScreen(ptOk);
                // Setting the size can raise SizeChanged again. Once Cancel stops moving, the same
                // values are computed and the size stays put.
                this.Height = ptUpperLeft.Y + 80;
                this.Width = ptUpperLeft.X + 90;
            }
            else
            {
                return;
            }

        }

        private void Function_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any sender that is not a ListBox, or a list with no selection, skips the panel
            // changes. The height nudge at the end still runs.
            var lb = sender as ListBox;
            if (lb != null && lb.SelectedIndex >= 0)
            {
                // The item's ToString text is matched exactly, including case, against the names
                // below.
                var r = lb.Items[lb.SelectedIndex].ToString();

                //reset everything visible

                StackPFromTo1.Visibility = Visibility.Visible;
                // All panels are reset to visible before any are collapsed, so nothing collapsed
                // by an earlier choice carries over.
                StackPAlgo1.Visibility = Visibility.Visible;
                StackPParam1.Visibility = Visibility.Visible;
                StackPSpacer_1.Visibility = Visibility.Visible;
                StackPSpacer_2.Visibility = Visibility.Visible;
                StackPRange1.Visibility = Visibility.Visible;

                RangeLb1.Visibility = Visibility.Visible;
                StackPSeries1.Visibility = Visibility.Visible;
                StackP2.Visibility = Visibility.Visible;

                StackPFromToSpacer.Visibility = Visibility.Visible;
                StackPAlgoSpacer.Visibility = Visibility.Visible;
                StackPParamSpacer.Visibility = Visibility.Visible;
                StackPSpacer3_1.Visibility = Visibility.Visible;
                StackPSpacer3_2.Visibility = Visibility.Visible;

                //now make the invisible things invisible
                if (r == "Value")
                {
                    StackPFromTo1.Visibility = Visibility.Collapsed;
                    
                    StackP2.Visibility = Visibility.Collapsed;
                    
                    StackPFromToSpacer.Visibility = Visibility.Collapsed;
                    
                    StackPSeries1.Visibility = Visibility.Collapsed;
                
                }

                else if (r == "Template")
                {
                    // For Template, StackPAlgo1, StackPRange1 and StackPSpacer_2 remain visible,
                    // but RangeLb1 inside the range area is hidden.
                    StackPFromTo1.Visibility = Visibility.Collapsed;
                    StackPParam1.Visibility = Visibility.Collapsed;
                    StackPSpacer_1.Visibility = Visibility.Collapsed;
                    RangeLb1.Visibility = Visibility.Collapsed;
                    StackPSeries1.Visibility = Visibility.Collapsed;

                    StackP2.Visibility = Visibility.Collapsed;

                    StackPFromToSpacer.Visibility = Visibility.Collapsed;
                    StackPParamSpacer.Visibility = Visibility.Collapsed;
                    StackPSpacer3_1.Visibility = Visibility.Collapsed;
                    StackPSpacer3_2.Visibility = Visibility.Collapsed;
                }

                else if (r == "Search")
                {
                    StackPFromTo1.Visibility = Visibility.Collapsed;
                    StackPAlgo1.Visibility = Visibility.Collapsed;
                    StackPParam1.Visibility = Visibility.Collapsed;
                    StackPSpacer_1.Visibility = Visibility.Collapsed;
                    RangeLb1.Visibility = Visibility.Collapsed;
                    StackPSeries1.Visibility = Visibility.Collapsed;

                    StackP2.Visibility = Visibility.Collapsed;

                    StackPFromToSpacer.Visibility = Visibility.Collapsed;
                    StackPParamSpacer.Visibility = Visibility.Collapsed;
                    StackPSpacer3_1.Visibility = Visibility.Collapsed;
                    StackPSpacer3_2.Visibility = Visibility.Collapsed;
                }

                else if (r == "Real Time")
                {
                    // Real Time collapses every optional panel this handler touches except
                    // RangeLb1.
                    StackPFromTo1.Visibility = Visibility.Collapsed;
                    StackPAlgo1.Visibility = Visibility.Collapsed;
                    StackPParam1.Visibility = Visibility.Collapsed;
                    StackPSpacer_1.Visibility = Visibility.Collapsed;
                    StackPSpacer_2.Visibility = Visibility.Collapsed;
                    StackPRange1.Visibility = Visibility.Collapsed;
                    StackPSeries1.Visibility = Visibility.Collapsed;
                    
                    StackP2.Visibility = Visibility.Collapsed;

                    StackPFromToSpacer.Visibility = Visibility.Collapsed;
                    StackPAlgoSpacer.Visibility = Visibility.Collapsed;
                    StackPParamSpacer.Visibility = Visibility.Collapsed;
                    StackPSpacer3_1.Visibility = Visibility.Collapsed;
                    StackPSpacer3_2.Visibility = Visibility.Collapsed;
                
                }

                else if (r == "Series")
                {
                    // Series is the only choice that keeps StackPSeries1 visible.
                    StackPFromTo1.Visibility = Visibility.Collapsed;
                    StackPAlgo1.Visibility = Visibility.Collapsed;
                    StackPParam1.Visibility = Visibility.Collapsed;
                    StackPSpacer_1.Visibility = Visibility.Collapsed;
                    StackPSpacer_2.Visibility = Visibility.Collapsed;
                    StackPRange1.Visibility = Visibility.Collapsed;

                    StackP2.Visibility = Visibility.Collapsed;

                    StackPFromToSpacer.Visibility = Visibility.Collapsed;
                    StackPParamSpacer.Visibility = Visibility.Collapsed;
                    StackPSpacer3_1.Visibility = Visibility.Collapsed;
                    StackPSpacer3_2.Visibility = Visibility.Collapsed;
                }

                else
                {
                    // Any unlisted item text keeps every panel except the series one.
                    StackPSeries1.Visibility = Visibility.Collapsed;
                }

            }
            //change the hight of the window when the visibility changed
            this.Height++;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog returns false to the caller.
            DialogResult = false;
            this.Close();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Expects DataContext to be set to an LhsEditorViewModel before OK is pressed.
            var M = this.DataContext as LhsEditorViewModel;
            // OnOk runs while the window is still open, before the dialog result is set.
            M.OnOk();
            DialogResult = true;
            this.Close();
        }

        private void ParamLb1_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Keeps the selected parameter in view, including when the selection is set without
            // the user scrolling to it.
            ParamLb1.ScrollIntoView(ParamLb1.SelectedItem);
        }
    }
}
