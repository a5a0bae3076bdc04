// Stand-in for DataGridControl, Row/DataRow and Cell/DataCell of the Xceed DataGrid for WPF (not
// served here). A list whose rows show one cell per column. A row is edited as a whole: double
// click or F2 starts it (the cells swap to their editors), Enter, another row or EndEdit writes the
// cells to the item, Escape or CancelEdit drops the changes. Delete removes the selected items.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Xceed.Wpf.Toolkit.Core;

namespace Xceed.Wpf.DataGrid
{
    public class DataGridControl : ListBox
    {
        static readonly DataTemplate DefaultEditTemplate = CreateDefaultEditTemplate();

        static DataGridControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DataGridControl), new FrameworkPropertyMetadata(typeof(DataGridControl)));
            SelectionModeProperty.OverrideMetadata(typeof(DataGridControl), new FrameworkPropertyMetadata(SelectionMode.Extended));
        }

        public DataGridControl()
        {
            Columns.CollectionChanged += (s, e) => BuildHeaders();
            AutoCreateColumns = true;
        }

        public ColumnCollection Columns { get; } = new ColumnCollection();

        public bool AutoCreateColumns { get; set; }

        public object CurrentItem
        {
            get { return Items.CurrentItem; }
            set
            {
                if (value == null)
                    Items.MoveCurrentToPosition(-1);
                else
                    Items.MoveCurrentTo(value);
            }
        }

        internal Row EditingRow { get; set; }

        public bool IsBeingEdited
        {
            get { return EditingRow != null; }
        }

        public event CancelRoutedEventHandler DeletingSelectedItems;

        public event RoutedEventHandler SelectedItemsDeleted;

        public DependencyObject GetContainerFromItem(object item)
        {
            return ItemContainerGenerator.ContainerFromItem(item);
        }

        public void EndEdit()
        {
            if (EditingRow != null)
                EditingRow.EndEdit();
        }

        public void CancelEdit()
        {
            if (EditingRow != null)
                EditingRow.CancelEdit();
        }

        internal static DataTemplate EditTemplateFor(Column column)
        {
            return column.CellEditor != null && column.CellEditor.EditTemplate != null ? column.CellEditor.EditTemplate : DefaultEditTemplate;
        }

        static DataTemplate CreateDefaultEditTemplate()
        {
            var textBox = new FrameworkElementFactory(typeof(TextBox));
            textBox.SetBinding(TextBox.TextProperty, new CellEditorBindingExtension());
            return new DataTemplate { VisualTree = textBox };
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new DataRow();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is Row;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            if (AutoCreateColumns && Columns.Count == 0 && item != null)
            {
                foreach (var p in item.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0))
                    Columns.Add(new Column { FieldName = p.Name, Title = p.Name, ReadOnly = !p.CanWrite });
            }
            ((Row)element).Build(item, Columns);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            BuildHeaders();
        }

        void BuildHeaders()
        {
            var headers = GetTemplateChild("PART_Headers") as Border;
            if (headers != null)
                headers.Child = Row.CreatePanel(Columns, (column, i) => new TextBlock { Text = Convert.ToString(column.Title), Margin = new Thickness(4, 2, 4, 2), FontWeight = FontWeights.SemiBold });
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            if (EditingRow != null && !SelectedItems.Contains(EditingRow.Item))
                EndEdit();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Enter && IsBeingEdited)
            {
                EndEdit();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && IsBeingEdited)
            {
                CancelEdit();
                e.Handled = true;
            }
            else if (e.Key == Key.F2 && !IsBeingEdited && SelectedItem != null)
            {
                var row = GetContainerFromItem(SelectedItem) as Row;
                if (row != null)
                    row.BeginEdit(null);
                e.Handled = true;
            }
            else if (e.Key == Key.Delete && !IsBeingEdited && SelectedItems.Count > 0)
            {
                DeleteSelectedItems();
                e.Handled = true;
            }
            if (!e.Handled)
                base.OnKeyDown(e);
        }

        /// <summary>Asks DeletingSelectedItems, then removes the selected items from the source.</summary>
        void DeleteSelectedItems()
        {
            var args = new CancelRoutedEventArgs();
            DeletingSelectedItems?.Invoke(this, args);
            if (args.Cancel || SelectedItems.Count == 0)
                return;

            var editable = (System.ComponentModel.IEditableCollectionView)Items;
            foreach (var item in SelectedItems.Cast<object>().ToList())
                editable.Remove(item);
            SelectedItemsDeleted?.Invoke(this, new RoutedEventArgs());
        }
    }

    public abstract class Row : ListBoxItem
    {
        public static readonly RoutedEvent EditBegunEvent = EventManager.RegisterRoutedEvent(
            "EditBegun", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Row));

        public static readonly RoutedEvent EditEndedEvent = EventManager.RegisterRoutedEvent(
            "EditEnded", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Row));

        readonly List<Cell> _cells = new List<Cell>();

        public static void AddEditBegunHandler(DependencyObject d, RoutedEventHandler handler)
        {
            ((UIElement)d).AddHandler(EditBegunEvent, handler);
        }

        public static void RemoveEditBegunHandler(DependencyObject d, RoutedEventHandler handler)
        {
            ((UIElement)d).RemoveHandler(EditBegunEvent, handler);
        }

        public static void AddEditEndedHandler(DependencyObject d, RoutedEventHandler handler)
        {
            ((UIElement)d).AddHandler(EditEndedEvent, handler);
        }

        public static void RemoveEditEndedHandler(DependencyObject d, RoutedEventHandler handler)
        {
            ((UIElement)d).RemoveHandler(EditEndedEvent, handler);
        }

        public event RoutedEventHandler EditBegun
        {
            add { AddHandler(EditBegunEvent, value); }
            remove { RemoveHandler(EditBegunEvent, value); }
        }

        public event RoutedEventHandler EditEnded
        {
            add { AddHandler(EditEndedEvent, value); }
            remove { RemoveHandler(EditEndedEvent, value); }
        }

        public IList<Cell> Cells
        {
            get { return _cells; }
        }

        public object Item { get; private set; }

        public bool IsBeingEdited { get; private set; }

        DataGridControl Grid
        {
            get { return ItemsControl.ItemsControlFromItemContainer(this) as DataGridControl; }
        }

        /// <summary>A grid with one column per Column (Auto widths shared across the rows).</summary>
        internal static Grid CreatePanel(IList<Column> columns, Func<Column, int, UIElement> createCell)
        {
            var panel = new Grid();
            for (int i = 0; i < columns.Count; i++)
            {
                var definition = new ColumnDefinition { Width = columns[i].Width };
                if (columns[i].Width.IsAuto)
                    definition.SharedSizeGroup = "xcdgColumn" + i;
                panel.ColumnDefinitions.Add(definition);
                var cell = createCell(columns[i], i);
                System.Windows.Controls.Grid.SetColumn(cell, i);
                panel.Children.Add(cell);
            }
            return panel;
        }

        internal void Build(object item, IList<Column> columns)
        {
            Item = item;
            IsBeingEdited = false;
            _cells.Clear();
            Content = CreatePanel(columns, (column, i) =>
            {
                var cell = new DataCell(column);
                var property = item == null ? null : item.GetType().GetProperty(column.FieldName);
                cell.IsReadOnly = column.ReadOnly || property == null || !property.CanWrite;
                cell.SetBinding(ContentControl.ContentProperty, new Binding(column.FieldName)
                {
                    Source = item,
                    Mode = cell.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.Explicit
                });
                _cells.Add(cell);
                return cell;
            });
        }

        /// <summary>Starts editing unless BeginningEdit cancels it; focus goes to the given cell's editor.</summary>
        internal void BeginEdit(Cell focusCell)
        {
            var grid = Grid;
            if (IsBeingEdited || grid == null)
                return;
            grid.EndEdit();
            var source = DataGridCollectionViewSource.FromView(grid.ItemsSource);
            if (source != null && !source.OnBeginningEdit(Item))
                return;

            IsBeingEdited = true;
            grid.EditingRow = this;
            foreach (var cell in _cells.Where(c => !c.IsReadOnly))
                cell.ContentTemplate = DataGridControl.EditTemplateFor(cell.Column);
            RaiseEvent(new RoutedEventArgs(EditBegunEvent, this));

            var target = focusCell != null && !focusCell.IsReadOnly ? focusCell : _cells.FirstOrDefault(c => !c.IsReadOnly);
            if (target != null)
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => FocusFirst(target)));
        }

        public void EndEdit()
        {
            if (!IsBeingEdited)
                return;
            foreach (var cell in _cells.Where(c => !c.IsReadOnly))
            {
                var expression = BindingOperations.GetBindingExpression(cell, ContentControl.ContentProperty);
                if (expression != null)
                    expression.UpdateSource();
            }
            StopEditing();
            var grid = Grid;
            var source = grid == null ? null : DataGridCollectionViewSource.FromView(grid.ItemsSource);
            if (source != null)
                source.OnEditCommitted(Item);
            RaiseEvent(new RoutedEventArgs(EditEndedEvent, this));
        }

        public void CancelEdit()
        {
            if (!IsBeingEdited)
                return;
            foreach (var cell in _cells)
            {
                var expression = BindingOperations.GetBindingExpression(cell, ContentControl.ContentProperty);
                if (expression != null)
                    expression.UpdateTarget();
            }
            StopEditing();
        }

        void StopEditing()
        {
            IsBeingEdited = false;
            foreach (var cell in _cells)
                cell.ContentTemplate = cell.Column.CellContentTemplate;
            var grid = Grid;
            if (grid != null && grid.EditingRow == this)
                grid.EditingRow = null;
        }

        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            DependencyObject d = e.OriginalSource as DependencyObject;
            while (d != null && !(d is Cell))
                d = VisualTreeHelper.GetParent(d);
            BeginEdit(d as Cell);
        }

        static void FocusFirst(DependencyObject d)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
            {
                var child = VisualTreeHelper.GetChild(d, i);
                var element = child as UIElement;
                if (element != null && element.Focusable && element.IsVisible && element.Focus())
                    return;
                FocusFirst(child);
                if (Keyboard.FocusedElement is DependencyObject && IsDescendant(d, (DependencyObject)Keyboard.FocusedElement))
                    return;
            }
        }

        static bool IsDescendant(DependencyObject ancestor, DependencyObject d)
        {
            while (d != null && d != ancestor)
                d = VisualTreeHelper.GetParent(d);
            return d != null;
        }
    }

    public class DataRow : Row
    {
    }

    /// <summary>Holds the value of one field of the row's item as its Content.</summary>
    public abstract class Cell : ContentControl
    {
        protected Cell(Column column)
        {
            Column = column;
            ContentTemplate = column.CellContentTemplate;
            Padding = new Thickness(4, 1, 4, 1);
        }

        public Column Column { get; private set; }

        public string FieldName
        {
            get { return Column.FieldName; }
        }

        public bool IsReadOnly { get; internal set; }
    }

    public class DataCell : Cell
    {
        public DataCell(Column column) : base(column)
        {
        }
    }
}
