/*
 * Code-behind for the search editor dialog, which edits a search as a list of clauses. The context
 * menu handlers take the current selection and pass it to the SearchEditorViewModel set as the
 * DataContext; those handlers cast without a check, so a different DataContext throws. After each
 * change, the auto-sized grid columns are made to fit their content again. The opening handler
 * shows only the menu items that suit the selection. The TimeSpanUpDown key handlers screen digits
 * for each hh:mm:ss field and move the selection to the next field, or move focus on, once the
 * text is complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Garrezo.AdvancedSearch.ViewModels;
using Xceed.Wpf.Toolkit;


namespace Garrezo.AdvancedSearch.Views
{
    /// <summary>
    /// A window providing a gui for specifying a search
    /// </summary>
    public partial class SearchEditorView : Window
    {
        /// <summary>
        /// Indexes into SearchEntryGv.Columns for the columns that are re-fitted after edits.
        /// </summary>
        private const int BooleanColumn = 1;
        private const int NestingColumn = 2;
        private const int FunctionColumn = 3;
        private const int ValueColumn = 5;

        public const string InsertClauseAboveSelected = "Insert Clause Above Selected";
        public const string AddNewClause = "Add New Clause";
        public const string DeleteSelectedClause = "Delete Selected Clause";
        public const string DeleteSelectedClauses = "Delete Selected Clauses";
        public const string GroupSelectedClauses = "Group Selected Clauses";
        public const string UngroupSelectedClauses = "Ungroup Selected Clauses";

        /// <summary>
        /// Construct an instance
        /// </summary>
        public SearchEditorView()
        {
            InitializeComponent();

            // The columns are re-fitted on Loaded because ActualWidth only has a value after the
            // first layout pass.
            Loaded += ((s, e) =>
            {
                ResizeGridViewColumn(SearchEntryGv.Columns[BooleanColumn]);
                ResizeGridViewColumn(SearchEntryGv.Columns[NestingColumn]);
                ResizeGridViewColumn(SearchEntryGv.Columns[FunctionColumn]);
                ResizeGridViewColumn(SearchEntryGv.Columns[ValueColumn]);
            });
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to true tells the ShowDialog caller that the edits were
            // accepted.
            DialogResult = true;
            Close();
        }

        private void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void SearchEditor_OnSelectionChanged( object sender, SelectionChangedEventArgs e )
        {
        }

        private void SearchEditor_OnMouseLeftButtonUp( object sender, MouseButtonEventArgs e )
        {
        }

        private void SearchEditor_OnPreviewMouseLeftButtonDown( object sender, MouseButtonEventArgs e )
        {
        }


        private void SearchEditorContextInsertClause( object sender, RoutedEventArgs e )
        {
            var viewModel = (SearchEditorViewModel)DataContext;
            // SelectedIndex is -1 when nothing is selected; the menu shows this item only for a
            // single selection, so it is normally a real row.
            var selectedIndex = SearchEditor.SelectedIndex;

            viewModel.InsertSearchClause( selectedIndex );
        }

        private void SearchEditorContextAddNewClause( object sender, RoutedEventArgs e )
        {
            ((SearchEditorViewModel)DataContext).InsertSearchClause( SearchEditor.Items.Count );
            ResizeGridViewColumn(SearchEntryGv.Columns[BooleanColumn]);
            ResizeGridViewColumn(SearchEntryGv.Columns[NestingColumn]);
            ResizeGridViewColumn(SearchEntryGv.Columns[FunctionColumn]);
        }

        private void SearchEditorContextDeleteSelectedClauses( object sender, RoutedEventArgs e )
        {
            // OfType keeps only clause entries, and ToList takes a snapshot, so the view model can
            // change the bound collection while it uses the list.
            var selectedEntries = SearchEditor.SelectedItems.OfType<SearchEditorEntry>().ToList();

            ((SearchEditorViewModel)DataContext).DeleteSelectedClauses( selectedEntries );
            ResizeGridViewColumn(SearchEntryGv.Columns[BooleanColumn]);
            ResizeGridViewColumn(SearchEntryGv.Columns[NestingColumn]);
        }

        private void SearchEditorContextGroupSelectedClauses( object sender, RoutedEventArgs e )
        {
            var selectedEntries = SearchEditor.SelectedItems.OfType<SearchEditorEntry>().ToList();

            ((SearchEditorViewModel)DataContext).GroupSelectedClauses( selectedEntries );
            ResizeGridViewColumn(SearchEntryGv.Columns[BooleanColumn]);
            ResizeGridViewColumn(SearchEntryGv.Columns[NestingColumn]);
        }

        /// <summary>
        /// A GridViewColumn whose Width is NaN auto-sizes only when its Width changes. Pinning it
        /// to ActualWidth and then setting NaN again makes it measure its content once more. A
        /// column that had a fixed width ends up auto-sized.
        /// </summary>
        private static void ResizeGridViewColumn(GridViewColumn column) {
            if (double.IsNaN(column.Width)) {
                column.Width = column.ActualWidth;
            }
            column.Width = double.NaN;
        }

        private void SearchEditorContextUngroupSelectedClauses( object sender, RoutedEventArgs e )
        {
            var selectedEntries = SearchEditor.SelectedItems.OfType<SearchEditorEntry>().ToList();

            ((SearchEditorViewModel)DataContext).UngroupSelectedClauses(selectedEntries);
            ResizeGridViewColumn(SearchEntryGv.Columns[BooleanColumn]);
            ResizeGridViewColumn(SearchEntryGv.Columns[NestingColumn]);
        }

        /// <summary>
        /// Shows only the context menu items that apply to the current selection
        /// </summary>
        private void SearchEditor_OnContextMenuOpening( object sender, ContextMenuEventArgs e )
        {
            IList<SearchEditorEntry> selectedEntries = SearchEditor.SelectedItems.OfType<SearchEditorEntry>().ToList();
            var viewModel = (SearchEditorViewModel)DataContext;

            // Single selection counts every selected item, but multiple selection counts only
            // clause entries.
            bool isSingleSelection = SearchEditor.SelectedItems.Count == 1;
            bool isMultipleSelection = selectedEntries.Count > 1;
            // The view model is asked about fragmentation and grouping only when at least one
            // clause is selected.
            bool isFragmented = selectedEntries.Count != 0 && viewModel.IsSelectionFragmented( selectedEntries );
            bool isGrouped = selectedEntries.Count != 0 && viewModel.IsSelectionGrouped( selectedEntries );

            // If the source is not a FrameworkElement, the items keep whatever visibility they had
            // the last time the menu opened.
            if ( e.Source is FrameworkElement )
            {
                insertMenuItem.Visibility =  isSingleSelection ? Visibility.Visible : Visibility.Collapsed;
                deleteMenuItem.Visibility = isSingleSelection ? Visibility.Visible : Visibility.Collapsed;
                deleteManyMenuItem.Visibility = isMultipleSelection ? Visibility.Visible : Visibility.Collapsed;
                // Grouping needs more than one clause, all of them contiguous and not already
                // grouped; ungrouping needs more than one grouped clause, whether or not it is
                // fragmented.
                groupMenuItem.Visibility = ( isMultipleSelection && !isFragmented  && !isGrouped ) 
                                            ? Visibility.Visible 
                                            : Visibility.Collapsed;
                ungroupMenuItem.Visibility = ( isMultipleSelection &&  isGrouped )  // leave out isFragmented
                                             ? Visibility.Visible
                                             : Visibility.Collapsed;
            }
        }

        #region Time span up down custom key down / key up key handling



        /// <summary>
        /// Setting e.Handled swallows the key before the text box sees it, so these checks limit
        /// what each field of the time text can hold.
        /// </summary>
        private void tim_Value_KeyDown(object sender, KeyEventArgs e) {
            TimeSpanUpDown tim = sender as TimeSpanUpDown;
            if (tim == null) {
                return;
            }
            TextBox textBox = e.OriginalSource as TextBox;
            if (textBox != null) {
                // A separator at position 0 is not counted, because the searches accept only index
                // > 0.
                int[] indexOfColon = new []{-1,-1}; // indexOfColon[0] between hh and mm, indexOfColon[1] between mm and ss
                var dateTimeFormatInfo = System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat;
                string format = string.Format("HH{0}mm{0}ss", dateTimeFormatInfo.TimeSeparator);
                int index = textBox.Text.IndexOf(dateTimeFormatInfo.TimeSeparator, StringComparison.Ordinal);
                if (index > 0) {
                    indexOfColon[0] = index;
                    index = textBox.Text.IndexOf(dateTimeFormatInfo.TimeSeparator, index + 1, StringComparison.Ordinal);
                    if (index > 0) {
                        indexOfColon[1] = index;
                    }
                }
                // The filtering applies only when both separators are present; otherwise every key
                // passes.
                if (indexOfColon[0] >= 0 && indexOfColon[1] >= 0) {
                    int keyDigit = GetKeyDigit(e.Key);
                    if (e.Key == Key.Tab) { // Let tab key processing go thru as TimeSpanEditor.ValueChanged event has not been change.
                    }
                    else if (textBox.SelectionStart >= 0 && textBox.SelectionStart <= indexOfColon[0]) {
                        if (keyDigit < 0) {
                            e.Handled = true;
                        } 
                        else {
                            // part holds the hours text before the first separator, or "0" if
                            // there is no separator.
                            string part = textBox.Text.IndexOf(dateTimeFormatInfo.TimeSeparator, StringComparison.Ordinal) > 0 ? textBox.Text.Substring(0, textBox.Text.IndexOf(dateTimeFormatInfo.TimeSeparator, StringComparison.Ordinal)) : "0";
                            if (format.StartsWith("HH")) {
                                // When replacing a selection, the tens digit of the hours can be
                                // at most 2. With no selection and hours of exactly "2", the next
                                // digit can be at most 3. For example, typing 5 after "2" is
                                // blocked, which caps the hours at 23.
                                if (textBox.SelectionLength > 0 && keyDigit >= 3)
                                {
                                    e.Handled = true;
                                }
                                else if (textBox.SelectionLength == 0 && part.Equals("2") && keyDigit >= 4) {
                                    e.Handled = true;
                                }                                
                            } 
                            else if (format.StartsWith("hh")) {
                                if (textBox.SelectionLength > 0 && keyDigit >= 2)
                                {
                                    e.Handled = true;
                                }
                                else if (textBox.SelectionLength == 0 && part.Equals("1") && keyDigit >= 3) {
                                    e.Handled = true;
                                }
                            } 
                            else if (format.StartsWith("h")) {
                                if (textBox.SelectionLength == 0 && keyDigit >= 3) {
                                    e.Handled = true;
                                }
                            }
                        }
                    }
                    else if (textBox.SelectionStart >= indexOfColon[0] && textBox.SelectionStart <= indexOfColon[1]) {
                        // When replacing a selection, a digit of 6 or more is blocked, so the
                        // minutes tens digit stays between 0 and 5.
                        if (keyDigit < 0 || (textBox.SelectionLength > 0 && keyDigit >= 6)) {
                            e.Handled = true;
                        }
                        else if (textBox.SelectionLength == 0 && textBox.SelectionStart > 0) {
                            // With no selection, the key is blocked when the character just left
                            // of the caret is a digit of 6 or more.
                            string digitString = textBox.Text.Substring(textBox.SelectionStart - 1, 1);
                            if (char.IsDigit(digitString, 0) && Convert.ToInt32(digitString) >= 6) {
                                e.Handled = true;
                            }
                        }
                    }
                    else if (textBox.SelectionStart >= indexOfColon[1]) {
                        // The seconds field accepts only digits, and blocks 6 to 9 when replacing
                        // a selection.
                        if (keyDigit < 0 || (textBox.SelectionLength > 0 && keyDigit >= 6)) {
                            e.Handled = true;
                        }
                    }
                }
            }
        }



        private void tim_Value_KeyUp(object sender, KeyEventArgs e) {
            TimeSpanUpDown tim = sender as TimeSpanUpDown;
            if (tim == null) {
                return;
            }
            TimeSpan ts;
            // Nothing happens until the whole text parses as a TimeSpan.
            if (TimeSpan.TryParse(tim.Text, out ts)) {
                string textString = tim.Text;
                var dateTimeFormatInfo = System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat;
                string format = string.Format(@"hh\{0}mm\{0}ss", dateTimeFormatInfo.TimeSeparator);
                if (textString.StartsWith("0") && !format.StartsWith("hh", StringComparison.OrdinalIgnoreCase)) {
                    tim.CommitInput();
                }
                // Matches only when every field has two digits. "1:5:30" parses, but it formats as
                // "01:05:30" and so does not match, and the caret is not moved.
                if (ts.ToString(format).Equals(textString, StringComparison.OrdinalIgnoreCase)) {
                    TextBox textBox = e.OriginalSource as TextBox;
                    if (textBox != null) {
                       int selectionStart = textBox.SelectionStart;
                       // With the caret at the end, the value is committed and focus moves to the
                       // next control; Handled stops further processing of this key.
                       if (selectionStart == textBox.Text.Length) {
                           tim.CommitInput();
                           TraversalRequest newKey = new TraversalRequest(FocusNavigationDirection.Next);
                           UIElement elementWithFocus = Keyboard.FocusedElement as UIElement;

                           if (elementWithFocus != null) {
                               elementWithFocus.MoveFocus(newKey);
                           }
                           e.Handled = true;
                           return;
                       }
                       // The caret is left after a leading "1" so a second hour digit can be
                       // typed.
                       if (selectionStart == 1 && textString.StartsWith("1")) {
                           return;
                       }
                       // Otherwise the next field is selected. For example, in "01:05:30" with the
                       // caret at 2, the next index is 3 and "05" is selected.
                       int next = IndexOfNext(textBox.Text, selectionStart);
                       if (next >= 0) {
                           textBox.SelectionStart = next;
                           textBox.SelectionLength = 2;
                       }
                    }
                }
            }
        }

        /// <summary>
        /// Maps the top-row and numeric-keypad digit keys to 0–9, and any other key to -1.
        /// </summary>
        private int GetKeyDigit(Key key) {
            if (key >= Key.D0 && key <= Key.D9) {
                return key - Key.D0;
            }
            if (key >= Key.NumPad0 && key <= Key.NumPad9) {
                return key - Key.NumPad0;
            }           
            return -1;
        }


        /// <summary>
        /// Scans forward from startIndex to the first character that is neither white space nor a
        /// separator. The separators are the current culture's date and time separators plus ':'.
        /// The loop stops only when it finds such a character, so one must follow startIndex within
        /// the text.
        /// </summary>
        private int IndexOfNext(string text, int startIndex) {
            string separators = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.DateSeparator +
                                System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.TimeSeparator +
                                ":";
            char[] token = text.ToCharArray();

            while (true) {

                if (!Char.IsWhiteSpace(token[startIndex])) {
                    if (separators.IndexOf(token[startIndex]) < 0) {
                        return startIndex;
                    }
                }

                startIndex++;
            }
        }
        #endregion

        /// <summary>
        /// A non-empty hint turns ShowHint on. The function column is re-fitted because the hint
        /// can change how wide its content is.
        /// </summary>
        private void _lhs_HintChanged(object sender, string e) {
            System.Diagnostics.Trace.WriteLine("lhs_HintChanged() '"+e+"'");
            var vm = ((SearchEditorViewModel)DataContext);
            vm.Hint = e;
            vm.ShowHint = !string.IsNullOrEmpty(e);
            ResizeGridViewColumn(SearchEntryGv.Columns[FunctionColumn]);
        }

        private void _lhs_RequestSizeChange(object sender, EventArgs e) {
            // Re-fits the function column when the left-hand editor asks for a new size.
            ResizeGridViewColumn(SearchEntryGv.Columns[FunctionColumn]);
        }

        private void cmb_AndOr_StartEdit(object sender, EventArgs e) {
            // The And/Or column is re-fitted both when editing starts and when it finishes, since
            // the editing control and the shown text can differ in width.
            ResizeGridViewColumn(SearchEntryGv.Columns[BooleanColumn]);
        }

        private void cmb_AndOr_FinishedEdit(object sender, EventArgs e) {
            ResizeGridViewColumn(SearchEntryGv.Columns[BooleanColumn]);
        }

        private void cmb_Template_DropDownClosed(object sender, EventArgs e) {
            // The value column is re-fitted after a template choice, since the chosen value can
            // change its width.
            ResizeGridViewColumn(SearchEntryGv.Columns[ValueColumn]);
        }
    }
}
