namespace Garrezo.AdvancedSearch.Views
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using OxyPlot.Wpf;
    using Garrezo.AdvancedSearch.Helpers;
    using Garrezo.AdvancedSearch.Interfaces;
    using Garrezo.AdvancedSearch.Models.DomainModel;
    using Garrezo.AdvancedSearch.ViewModels;

    /// <summary>
    /// Interaction logic for AdvancedSearchView.xaml
    /// </summary>
    public partial class AdvancedSearchView : UserControl
    {
        #region ................................Menu strings........................................

        /// <summary>
        /// These strings serve both as the menu headers, through x:Static in the XAML, and as the
        /// values ChannelList_OnContextMenuOpening compares headers with. Editing one text changes
        /// both sides.
        /// </summary>
        public const string MenuEditSelectedSearch = "Edit Selected Search";
        public const string MenuDeleteSelectedSearch = "Delete Selected Search";
        public const string MenuDeleteSelectedSearches = "Delete Selected Searches";
        public const string MenuCreateNewSearch = "Create New Search";
        public const string MenuCopySearch = "Copy Search";
        public const string MenuExportSearch = "Export Search(es)";
        public const string MenuImportSearch = "Import Search(es)";
        public const string MenuRemoveSearches = "Remove searches from selected rows";
        public const string MenuRemoveSearchesAll = "Remove selected searches from all rows";
        public const string MenuEnableSearches = "Enable searches in selected rows";
        public const string MenuDisableSearches = "Disable searches in selected rows";

        #endregion

        /// <summary>
        /// Gets or sets the search list dragged item.
        /// </summary>
        /// <value>
        /// The search list dragged item.
        /// </value>
        public IList<SearchListEntryViewModel> SearchListDraggedItem
        {
            get { return (IList<SearchListEntryViewModel>)GetValue(SearchListDraggedItemProperty); }
            set { SetValue(SearchListDraggedItemProperty, value); }
        }

        /// <summary>
        /// No default value is registered, so SearchListDraggedItem stays null until the first
        /// drag.
        /// </summary>
        public static readonly DependencyProperty SearchListDraggedItemProperty =
            DependencyProperty.Register("SearchListDraggedItem", typeof(IList<SearchListEntryViewModel>), typeof(AdvancedSearchView));

        /// <summary>
        /// The drag start point for drag and drop of search entries
        /// </summary>
        private Point _dragStartPoint;

        #region ...............................constructor..........................................

        public AdvancedSearchView()
        {
            InitializeComponent();
        }

        #endregion .............................constructor..........................................

        #region ....................File menu...................................

        /// <summary>
        /// Handles the PreviewMouseLeftButtonDown event of the FileMenuItem control to update
        /// whether file menu items are enabled
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs"/> instance containing the event data.</param>
        private void FileMenuItem_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Enable/disable menu options
            ((AdvancedSearchViewModel)DataContext).UpdateFileMenuOptions();
        }

        #endregion ..................File menu...................................


        private void UIElement_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Stored on every press so that the move handler measures distance from the latest
            // press.
            _dragStartPoint = e.GetPosition(null);
        }

        private void UIElement_OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            Point mousePos = e.GetPosition(null);
            Vector diff = _dragStartPoint - mousePos;

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // The system drag thresholds keep a plain click, or a slight jitter while
                // clicking, from starting a drag. Both points are taken with GetPosition(null), so
                // they share one coordinate space.
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    // Get the dragged ListViewItem
                    IList<SearchListEntryViewModel> draggedItem = ((ListView) sender).SelectedItems.OfType<SearchListEntryViewModel>().ToList();

                    GridViewRowPresenter listViewItem =
                        UiHelper.TryFindFromPoint<GridViewRowPresenter>((UIElement)sender, e.GetPosition(SearchList));
                    // A drag starts only when the pointer is over a row, not over the header, a
                    // scrollbar or the empty space below the rows.
                    if (listViewItem == null)
                        return;

                    SearchListDraggedItem = draggedItem;

                    // An empty selection ends here, before the licence check, so no warning
                    // appears when there is nothing to drag.
                    if ((SearchListDraggedItem != null) && (SearchListDraggedItem.Count < 1))
                    {
                        return;
                    }

                    // Check to see if Search<=>Channel associations are permitted
                    if (!((AdvancedSearchViewModel) DataContext).SearchService.IsFeaturePermitted(EControlledFeatures.EAdvSearchSearchAssociation))
                    {
                        MessageBox.Show("The current access card does not permit changing the association of Search Definitions with Channels.", "Warning");
                        return;
                    }

                    // "myFormat" is the key the channel list looks up in DragEnter, DragOver and
                    // Drop, so all of them must use the same string. The payload comes from
                    // ToList, so it is a List<SearchListEntryViewModel>, which the receivers cast
                    // to with "as". Any other IList type would reach them as null. DoDragDrop
                    // blocks until the drop ends and offers Copy only.
                    var dragData = new DataObject("myFormat", SearchListDraggedItem);

                    // Initialize the drag & drop operation
                    DragDrop.DoDragDrop(listViewItem, dragData, DragDropEffects.Copy);
                }
            }
        }

        private void ChannelList_OnDragEnter(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent("myFormat") || sender == e.Source)
            {
                e.Effects = DragDropEffects.None;
                return;
            }

            GridViewRowPresenter listViewRow = UiHelper.TryFindFromPoint<GridViewRowPresenter>((UIElement)sender, e.GetPosition(ChannelList));
            // Entering anywhere but a row shows the no-drop cursor. DragOver judges every later
            // move again, including the header.
            if (listViewRow == null)
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// This method provides user feedback when he is dragging an item over the drop target
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ChannelList_OnDragOver(object sender, DragEventArgs e)
        {
            var channelListVm = ((AdvancedSearchViewModel) DataContext).ChannelListVm;

            if (!e.Data.GetDataPresent("myFormat"))
            {
                e.Effects = DragDropEffects.None;
                return;
            }

            // Get a list of all of the items being dragged
            List<SearchListEntryViewModel> srcItems = e.Data.GetData("myFormat") as List<SearchListEntryViewModel>;
            // Drop Above/Below are drawn by trigger on DragOver event
            GridViewRowPresenter rowPresenter = UiHelper.TryFindFromPoint<GridViewRowPresenter>((UIElement)sender, e.GetPosition(ChannelList));
            // Outside the rows, only the header row is a drop target. A header drop is judged
            // against all dragged items by IsDropPermittedOnHeader, and the per-row check below
            // does not apply to it.
            if (rowPresenter == null)
            {
                // Check to see if it is the list header
                GridViewHeaderRowPresenter headerPresenter =
                    UiHelper.TryFindFromPoint<GridViewHeaderRowPresenter>((UIElement)sender, e.GetPosition(ChannelList));

                if (headerPresenter == null)
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }

                // Only allow if all can be dropped on all header
                if (!channelListVm.IsDropPermittedOnHeader(srcItems))
                {
                    e.Effects = DragDropEffects.None;
                }

                return;
            }

            // Don't allow drop onto list entries that already have a search, or that do not pass the filter
            if (!channelListVm.IsDropPermitted((ChannelListEntryViewModel)rowPresenter.Content, srcItems))
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Handles the OnDrop events for drag and drop on the channel list
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ChannelList_OnDrop(object sender, DragEventArgs e)
        {
            // A checked cast, so a drop without an AdvancedSearchViewModel does nothing. The other
            // handlers cast directly and would throw instead.
            var advSearchViewModel = DataContext as AdvancedSearchViewModel;
            if (advSearchViewModel == null)
            {
                return;
            }
            var channelListVm = advSearchViewModel.ChannelListVm;

            if (e.Data.GetDataPresent("myFormat"))
            {
                List<SearchListEntryViewModel> srcItems = e.Data.GetData("myFormat") as List<SearchListEntryViewModel>;

                GridViewRowPresenter rowPresenter = UiHelper.TryFindFromPoint<GridViewRowPresenter>((UIElement)sender, e.GetPosition(ChannelList));
                if (rowPresenter == null)
                {
                    // Check to see if it was dropped on the header
                    GridViewHeaderRowPresenter headerPresenter = UiHelper.TryFindFromPoint<GridViewHeaderRowPresenter>((UIElement)sender,
                            e.GetPosition(ChannelList));
                    if (headerPresenter == null)
                    {
                        return;
                    }
                    channelListVm.DropOnHeader(srcItems);
                    return;
                }
                // Only the row path refreshes the search title. The header path has already
                // returned.
                channelListVm.DropOnRow((ChannelListEntryViewModel)rowPresenter.Content, srcItems);
                advSearchViewModel.RefreshSearchTitle();
            }
        }

        /// <summary>
        /// Handles the SelectionChanged event of the ChannelList control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="SelectionChangedEventArgs"/> instance containing the event data.</param>
        private void ChannelList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var advSearchViewModel = ((AdvancedSearchViewModel)DataContext);
            var channelListVm = advSearchViewModel.ChannelListVm;
            // This is the ListView's live selection, so the Remove calls below change what is
            // selected.
            IList selectedItems = ((ListView)sender).SelectedItems;

            IList<ChannelListEntryViewModel> selectedChannels = ((IEnumerable)selectedItems).OfType<ChannelListEntryViewModel>().ToList();

            // With more than one row selected, rows that are not channel entries are removed one
            // at a time. Removing from SelectedItems raises SelectionChanged again, so this
            // handler runs again and strips the next one. The return means NewChannelListSelection
            // only runs on the final pass, once GetFirstInvalidSelectionIndex yields -1.
            if (selectedItems.Count > 1)
            {
                object nonChannelItem = ((IEnumerable)selectedItems).Cast<object>().FirstOrDefault(x => !(x is ChannelListEntryViewModel));
                if (nonChannelItem != null)
                {
                    // Remove any that are non channel selection (e.g. for time columns)
                    selectedItems.Remove(nonChannelItem);
                    return;
                }
                int itemToRemove = channelListVm.GetFirstInvalidSelectionIndex(selectedChannels);
                if (-1 != itemToRemove)
                {
                    // Remove any that are non channel selection (e.g. for time columns)
                    selectedItems.Remove(selectedChannels[itemToRemove]);
                    return;
                }
            }
            else if (selectedItems.Count == 1)
            {
                // Store the index of the first searchdefinition under the channel list selection
                SearchListViewModel slVm = ((AdvancedSearchViewModel)DataContext).SearchListVm;
                ChannelListEntryViewModel chVm = selectedChannels.FirstOrDefault();
                if (chVm != null && chVm.SearchDefinition != null && slVm.SearchListEntries != null)
                {
                    // Entries are matched by search Id, not by reference.
                    var found = slVm.SearchListEntries.FirstOrDefault(x => x.SearchDefinition.Id == chVm.SearchDefinition.Id);
                    if (found != null)
                    {
                        // The index is taken from SearchListDataView rather than
                        // SearchListEntries, so it follows the order of the view, which can differ
                        // from the underlying list.
                        slVm.SelectedSearchIndex = slVm.SearchListDataView.IndexOf(found);
                    }
                }
            }

            channelListVm.NewChannelListSelection(selectedChannels);
        }

        /// <summary>
        /// Handles the SelectionChanged event of the SearchList control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="SelectionChangedEventArgs"/> instance containing the event data.</param>
        private void SearchList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            IList selectedItems = ((ListView)sender).SelectedItems;
            IList<SearchListEntryViewModel> searchItems = ((IEnumerable)selectedItems).OfType<SearchListEntryViewModel>().ToList();

            ((AdvancedSearchViewModel)DataContext).NewSearchListSelection(searchItems);
            // The list scrolls only for a single selection. With several selected, SelectedItem
            // would be just one of them.
            if (selectedItems.Count == 1){
                // Scroll selected item into view
                var list = sender as ListViewModifiedMultiselect;
                if (list != null){
                    list.ScrollIntoView(list.SelectedItem);
                }
            }

            foreach (GridViewColumn gvc in SearchDefinitionGv.Columns)
            {
                // Requires double since NaN can't be passed as a value so it has to be casted
                ResizeGridViewColumn(gvc);
            }

        }

        /// <summary>
        /// Resizes the name grid view column.
        /// </summary>
        /// <param name="column">The column.</param>
        private static void ResizeGridViewColumn(GridViewColumn column)
        {
            // From https://stackoverflow.com/questions/1044911/gridviewcolumn-setting-width-to-auto-and-then-fixing-it-at-its-new-width
            // - Clear the width, causing the column to adjust to its content
            // - Get/store the actual width
            // - Set the width value, which will override the auto-size
            if (double.IsNaN(column.Width))
            {
                // Setting Width to NaN when it is already NaN is not a change and does not
                // re-measure the column. Pinning it to ActualWidth first makes the following NaN a
                // real change, so the column sizes itself to its current content again.
                column.Width = column.ActualWidth;
            }
            // Requires double since NaN can't be passed as a value so it has to be casted
            column.Width = double.NaN;
        }

        /// <summary>
        /// Removes the search definition entries from the selected channel list entries
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ChannelListContextRemoveFromSelected(object sender, RoutedEventArgs e)
        {
            ((AdvancedSearchViewModel)DataContext).ChannelListRemoveFromSelectedRows();
        }

        /// <summary>
        /// Deletes the selected search definitions from the list.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The instance containing the event data.</param>
        private void SearchListContextDeleteSelectedSearches(object sender, RoutedEventArgs e)
        {
            // Both delete menu entries call this handler, so it always passes the whole selection.
            var allSearches = ((IEnumerable)SearchList.SelectedItems).OfType<SearchListEntryViewModel>().ToList();
            ((AdvancedSearchViewModel)DataContext).DeleteSelectedSearches(allSearches);
        }

        /// <summary>
        /// Removes the selected search definition entries from all channels
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The instance containing the event data.</param>
        private void ChannelListContextRemoveFromAll(object sender, RoutedEventArgs e)
        {
            ((AdvancedSearchViewModel)DataContext).ChannelListRemoveSelectedSearchesFromAllRows();
        }

        /// <summary>
        /// Handles the Click event of the EditSelectedSearch control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void SearchListContextEditSelectedSearch(object sender, RoutedEventArgs e)
        {
            EditSelectedSearch();
        }

        /// <summary>
        /// Edits the selected search definition.
        /// </summary>
        private void EditSelectedSearch()
        {
            AdvancedSearchViewModel parentVm = (AdvancedSearchViewModel)DataContext;

            // Check to see if changes to Search Definitions are permitted
            if (!parentVm.SearchService.IsFeaturePermitted(EControlledFeatures.EAdvSearchSearchDefinition))
            {
                // The permission check comes before the selection check, so the warning shows even
                // when nothing is selected.
                MessageBox.Show("The current access card does not permit creation or modification of Search Definitions.", "Warning");
                return;
            }

            SearchListEntryViewModel selectedSearch = SearchList.SelectedItem as SearchListEntryViewModel;
            // Invalid entries are never opened in the editor. The context menu also hides Edit for
            // them.
            if (selectedSearch == null || !selectedSearch.Valid) return;
            // Create the editor for the selection
            SearchEditorViewModel editSearchVm = new SearchEditorViewModel(selectedSearch.SearchDefinition, parentVm.SearchConfig, parentVm.ReviewConfig);
            var searchEditorView = new SearchEditorView { DataContext = editSearchVm };

            // Set the window owner
            var mainWindow = Window.GetWindow(this);
            // GetWindow returns null when the control is not hosted in a window. The dialog then
            // opens without an owner.
            if (mainWindow != null)
            {
                searchEditorView.Owner = mainWindow;
            }
            searchEditorView.HideMinimizeButton();

            bool? dialogResult = searchEditorView.ShowDialog();
            // Only an explicit true commits. False, or null after the window is closed, leaves the
            // list unchanged.
            if (true == dialogResult)
            {
                // Update the search definition
                int index = SearchList.SelectedIndex;
                // SelectedIndex is -1 when nothing is selected.
                if (index >= 0)
                {
                    parentVm.UpdateSearchDefinition(index, editSearchVm.GetSearchDefinition());
                    foreach (GridViewColumn gvc in SearchDefinitionGv.Columns)
                    {
                        // Requires double since NaN can't be passed as a value, so it has to be casted
                        ResizeGridViewColumn(gvc);
                    }
                }
            }
        }

        /// <summary>
        /// Handles the Click event of the CreateNew control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void SearchListContextCreateNewSearch(object sender, RoutedEventArgs e)
        {
            AdvancedSearchViewModel parentVm = (AdvancedSearchViewModel)DataContext;

            // Create the editor for the new search
            SearchEditorViewModel editSearchVm = new SearchEditorViewModel(null, parentVm.SearchConfig, parentVm.ReviewConfig);
            var searchEditorView = new SearchEditorView { DataContext = editSearchVm };

            // Set the window owner
            var mainWindow = Window.GetWindow(this);
            if (mainWindow != null)
            {
                searchEditorView.Owner = mainWindow;
            }
            searchEditorView.HideMinimizeButton();

            bool? dialogResult = searchEditorView.ShowDialog();
            if (true == dialogResult)
            {
                // Add the new search definition
                parentVm.AddSearchDefinition(editSearchVm.GetSearchDefinition());
            }
        }

        /// <summary>
        /// Handles the Click event of the CopySearch control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void SearchListContextCopySearch(object sender, RoutedEventArgs e)
        {
            AdvancedSearchViewModel parentVm = (AdvancedSearchViewModel)DataContext;

            SearchListEntryViewModel selectedSearch = SearchList.SelectedItem as SearchListEntryViewModel;
            if (selectedSearch == null || !selectedSearch.Valid) return;

            // Create new search definition
            SearchDefinition newSearchDef = selectedSearch.SearchDefinition.DeepClone();
            // The copy gets its own Id because channels are matched to search entries by Id in the
            // selection, click and double-click handlers. If the Id were shared, those lookups
            // would resolve to whichever entry comes first.
            newSearchDef.SetNewId();
            newSearchDef.Name = parentVm.SearchListVm.GetUniqueCopyName(newSearchDef.Name);

            // Add the new search definition
            parentVm.AddSearchDefinition(newSearchDef);
        }

        /// <summary>
        /// Handles the Click event of the ImportSearch control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void SearchListContextImportSearch(object sender, RoutedEventArgs e)
        {
            AdvancedSearchViewModel parentVm = (AdvancedSearchViewModel)DataContext;

            parentVm.ImportSearches();
        }

        /// <summary>
        /// Handles the Click event of the ExportSearch control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void SearchListContextExportSearch(object sender, RoutedEventArgs e)
        {
            AdvancedSearchViewModel parentVm = (AdvancedSearchViewModel)DataContext;

            IList selectedItems = SearchList.SelectedItems;
            IList<SearchListEntryViewModel> searchItems = ((IEnumerable)selectedItems).OfType<SearchListEntryViewModel>().ToList();
            parentVm.ExportSelectedSearches(searchItems);
        }

        /// <summary>
        /// Setup the search list context menu with the appropriate options.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void SearchList_OnContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            int selectedCount = SearchList.SelectedItems.Count;
            // Visibility by selection count: with 0 selected, only Create, Import and Export show.
            // With 1 selected, Edit (only for a valid entry), Delete Selected Search and Copy also
            // show. With 3 selected, Delete Selected Searches shows instead. singleOrMore is true
            // only above one, so the two delete entries never show together.
            bool single = (1 == selectedCount);
            bool singleOrMore = (selectedCount > 1);
            SearchListEntryViewModel selItem = SearchList.SelectedItem as SearchListEntryViewModel;

            var clickedElement = e.Source as FrameworkElement;
            // Visibilities are updated only when the event source is a FrameworkElement. Otherwise
            // the menu keeps its previous state.
            if (clickedElement != null){
                EditSelMenuItem.Visibility = single && selItem != null && selItem.Valid ? Visibility.Visible : Visibility.Collapsed;
                DeleteSelMenuItem.Visibility = single ? Visibility.Visible : Visibility.Collapsed;
                DeleteSelsMenuItem.Visibility = singleOrMore ? Visibility.Visible : Visibility.Collapsed;
                CreateNewMenuItem.Visibility = Visibility.Visible;
                CopySearchMenuItem.Visibility = single ? Visibility.Visible : Visibility.Collapsed;
                ImportSearchMenuItem.Visibility = Visibility.Visible;
                ExportSearchMenuItem.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Handles the MouseDoubleClick event of the SearchList control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The instance containing the event data.</param>
        private void SearchList_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            EditSelectedSearch();
        }

        /// <summary>
        /// Channels the list context enable in selected.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The instance containing the event data.</param>
        private void ChannelListContextEnableInSelected(object sender, RoutedEventArgs e)
        {
            // OfType keeps only channel entries, so any other selected rows are left out.
            var selectedItems = ((IEnumerable)ChannelList.SelectedItems).OfType<ChannelListEntryViewModel>().ToList();
            ((AdvancedSearchViewModel)DataContext).ChannelListVm.EnableSelectedSearches(selectedItems, true);
        }

        /// <summary>
        /// Channels the list context disable in selected.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The instance containing the event data.</param>
        private void ChannelListContextDisableInSelected(object sender, RoutedEventArgs e)
        {
            var selectedItems = ((IEnumerable)ChannelList.SelectedItems).OfType<ChannelListEntryViewModel>().ToList();
            ((AdvancedSearchViewModel)DataContext).ChannelListVm.EnableSelectedSearches(selectedItems, false);
            ((AdvancedSearchViewModel)DataContext).SearchListVm.Refresh();
        }

        /// <summary>
        /// Setup the channel list context menu with the appropriate options
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ChannelList_OnContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Stop if no channels selected
            if (ChannelList.SelectedItems.Count < 1)
            {
                // Marking the event handled stops the context menu from opening.
                e.Handled = true;
                return;
            }
            // Stop if the item is a time channel
            var item = ChannelList.SelectedItem as ChannelListEntryViewModel;
            if (item == null)
            {
                e.Handled = true;
                return;
            }

            // Stop if all the items selected are time channels
            var selectedItems = ((IEnumerable)ChannelList.SelectedItems).OfType<ChannelListEntryViewModel>().ToList();
            // string.Equals with "" is true only for an empty name, so a row whose SearchName is
            // null does not count here.
            if (selectedItems.All(x => string.Equals(x.SearchName, "")))
            {
                e.Handled = true;
                return;
            }

            // Rows without a search are ignored. A mixed selection, for example one enabled and
            // one disabled search, shows both Enable and Disable. A selection holding only enabled
            // searches shows only Disable.
            bool disableEnable = selectedItems.Any(x => x.Enabled && x.SearchDefinition != null);
            bool enableEnable = selectedItems.Any(x => !x.Enabled && x.SearchDefinition != null);

            var receivedFrom = e.Source as FrameworkElement;
            if (receivedFrom != null)
            {
                // Items are matched by Header text against the constants the XAML binds through
                // x:Static. Every item is cast to MenuItem and every Header to string, so the menu
                // must hold only MenuItems with string headers or this throws.
                foreach (MenuItem menuItem in receivedFrom.ContextMenu.Items)
                {
                    if ((string)menuItem.Header == MenuRemoveSearches)
                    {
                        menuItem.Visibility = Visibility.Visible;
                    }

                    if ((string)menuItem.Header == MenuRemoveSearchesAll)
                    {
                        menuItem.Visibility = Visibility.Visible;
                    }

                    if ((string)menuItem.Header == MenuEnableSearches)
                    {
                        menuItem.Visibility = enableEnable ? Visibility.Visible : Visibility.Collapsed;
                    }

                    if ((string)menuItem.Header == MenuDisableSearches)
                    {
                        menuItem.Visibility = disableEnable ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }
        }

        /// <summary>
        /// Handles the MouseDoubleClick event of the ChannelList control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The instance containing the event data.</param>
        private void ChannelList_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var selectedChannelItem = sender as ListViewItem;
            if (selectedChannelItem == null)
            {
                return;
            }
            // Find the channel for the row doubleclick
            ChannelListEntryViewModel chVm = selectedChannelItem.DataContext as ChannelListEntryViewModel;
            // Get the searchdefinition list
            SearchListViewModel slVm = ((AdvancedSearchViewModel)DataContext).SearchListVm;
            if (chVm != null && chVm.SearchDefinition != null && slVm.SearchListEntries != null)
            {
                // Find any search that matches the searchdefinition in the list
                var found = slVm.SearchListEntries.FirstOrDefault(x => x.SearchDefinition.Id == chVm.SearchDefinition.Id);
                if (found != null)
                {
                    // The selection must be set before EditSelectedSearch, which reads
                    // SearchList.SelectedItem and SelectedIndex instead of taking the entry as a
                    // parameter.
                    SearchList.SelectedItem = found;
                    // Edit the selection
                    EditSelectedSearch();
                }
            }
        }

        /// <summary>
        /// Handles the Click event of the CustomizeReportMenuItem control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void CustomizeReportMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            AdvancedSearchViewModel parentVm = (AdvancedSearchViewModel)DataContext;

            // Create the report view for the search selecion
            var contentSelectionVm = new ReportContentSelectionViewModel(parentVm.SearchConfig, parentVm.ReviewConfig, 
                parentVm.SearchService, parentVm.GarrezoReview);
            var reportSelectionView = new ReportContentSelectionView() { DataContext = contentSelectionVm };

            // Set the window owner
            var mainWindow = Window.GetWindow(this);
            if (mainWindow != null)
            {
                reportSelectionView.Owner = mainWindow;
            }

            reportSelectionView.ShowDialog();
        }

        /// <summary>
        /// Selects the search definition that belongs to the channel list row being clicked
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void ChannelList_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // sender is the row's ListViewItem, attached through the EventSetter. Being a Preview
            // event, it runs before the row's own selection handling.
            var selectedChannelItem = sender as ListViewItem;
            if (selectedChannelItem == null)
            {
                return;
            }

            //Always highlights the search definition (so that the right side bar is updated.  Left side changes will be handled by mouse selection events)
            
            // Find the channel for the clicked row
            ChannelListEntryViewModel chVm = selectedChannelItem.DataContext as ChannelListEntryViewModel;
            // Get the searchdefinition list
            SearchListViewModel slVm = ((AdvancedSearchViewModel)DataContext).SearchListVm;
            if (chVm != null && chVm.SearchDefinition != null && slVm.SearchListEntries != null)
            {
                // Find any search that matches the searchdefinition in the list
                var found = slVm.SearchListEntries.FirstOrDefault(x => x.SearchDefinition.Id == chVm.SearchDefinition.Id);
                // Assigned only when it differs, so clicking a row whose search is already
                // selected raises no extra SelectionChanged on the search list.
                if (found != null && SearchList.SelectedItem != found)
                {
                    SearchList.SelectedItem = found;
                }
            }
        }

        #region [Numeric textbox helper functions]
        /// <summary>
        /// Callback to only add numeric values to textbox.
        /// </summary>
        private void textBoxNumeric_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!this.IsNumber(e.Text))
            {
                // Handling the event keeps the typed text out. Pasted text does not pass through
                // PreviewTextInput, which is why TextChanged filters as well.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Callback to only add numeric values to textbox when copy and pasting
        /// </summary>
        private void textBoxNumeric_TextChanged(object sender, TextChangedEventArgs e)
        {
            //
            // Handle copy and paste text. 
            // This is not quite as elegant as using a converter but the bin length is designed to be a limited length
            //
            var tb = sender as TextBox;
            if (tb == null)
            {
                return;
            }

            bool stripped = false;
            string checkValue = tb.Text;
            for (var i = 0; i < checkValue.Length; i++)
            {
                var t = checkValue.Substring(i, 1);
                if (!this.IsNumber(t))
                {
                    checkValue = checkValue.Remove(i, 1);
                    // i steps back after Remove because the next character has moved into position
                    // i. Example: "1a2" drops 'a' at index 1, i returns to 0, the loop advances to
                    // 1 and checks '2', giving "12".
                    i--;
                    stripped = true;
                }
            }

            // Must store the caret position since it will be reset when setting the text
            if (stripped)
            {
                int cp = tb.SelectionStart;
                // Assigning Text raises TextChanged again. On that pass nothing is stripped, so it
                // does not repeat.
                tb.Text = checkValue;
                tb.SelectionStart = cp;
            }
        }

        /// <summary>
        /// Test to see if the text is numeric.
        /// </summary>
        /// <param name="text">Text to test.</param>
        /// <returns>True if numeric.</returns>
        private bool IsNumber(string text)
        {
            int inValue;
            // int.TryParse with the default style accepts a leading sign, so a multi-character
            // input such as "-5" passes the preview check. TextChanged tests one character at a
            // time, where "-" alone fails and is removed.
            return int.TryParse(text, out inValue);
        }

        #endregion
    }
}
