// Stand-in for the column and cell editor types of the Xceed DataGrid for WPF (not served here).
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Data;

namespace Xceed.Wpf.DataGrid
{
    /// <summary>One column: the item property it shows (FieldName), its header and width.</summary>
    public class Column
    {
        public Column()
        {
            Width = new GridLength(1, GridUnitType.Auto);
        }

        public string FieldName { get; set; }
        public object Title { get; set; }
        public GridLength Width { get; set; }
        public bool ReadOnly { get; set; }
        /// <summary>Template of the cell while its row is edited; a text box when not set.</summary>
        public CellEditor CellEditor { get; set; }
        /// <summary>Template of the cell value when not edited.</summary>
        public DataTemplate CellContentTemplate { get; set; }
    }

    public class ColumnCollection : ObservableCollection<Column>
    {
    }

    public class CellEditor
    {
        public DataTemplate EditTemplate { get; set; }
    }

    /// <summary>
    /// {xcdg:CellEditorBinding}: binds an editor in a cell editor template two-way to the value
    /// of the cell that holds it.
    /// </summary>
    public class CellEditorBindingExtension : Binding
    {
        public CellEditorBindingExtension()
        {
            Path = new PropertyPath("Content");
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Cell), 1);
            Mode = BindingMode.TwoWay;
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
        }
    }

    /// <summary>The cell and item a CellValidationRule checks.</summary>
    public class CellValidationContext
    {
        public CellValidationContext(object dataItem, Cell cell)
        {
            DataItem = dataItem;
            Cell = cell;
        }

        public object DataItem { get; private set; }
        public Cell Cell { get; private set; }
    }

    public class DataGridItemEventArgs : EventArgs
    {
        public DataGridItemEventArgs(object item)
        {
            Item = item;
        }

        public object Item { get; private set; }
    }

    public class DataGridItemCancelEventArgs : DataGridItemEventArgs
    {
        public DataGridItemCancelEventArgs(object item) : base(item)
        {
        }

        public bool Cancel { get; set; }
    }

    /// <summary>
    /// A CollectionViewSource whose view tells of row edits: BeginningEdit (cancellable) when a
    /// row of a DataGridControl showing the view starts editing, EditCommitted when it ends.
    /// </summary>
    public class DataGridCollectionViewSource : System.Windows.Data.CollectionViewSource
    {
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, DataGridCollectionViewSource> Sources =
            new System.Runtime.CompilerServices.ConditionalWeakTable<object, DataGridCollectionViewSource>();

        public event EventHandler<DataGridItemCancelEventArgs> BeginningEdit;
        public event EventHandler<DataGridItemEventArgs> EditCommitted;

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == ViewProperty && e.NewValue != null)
            {
                Sources.Remove(e.NewValue);
                Sources.Add(e.NewValue, this);
            }
        }

        internal static DataGridCollectionViewSource FromView(object view)
        {
            DataGridCollectionViewSource source;
            return view != null && Sources.TryGetValue(view, out source) ? source : null;
        }

        internal bool OnBeginningEdit(object item)
        {
            var e = new DataGridItemCancelEventArgs(item);
            BeginningEdit?.Invoke(this, e);
            return !e.Cancel;
        }

        internal void OnEditCommitted(object item)
        {
            EditCommitted?.Invoke(this, new DataGridItemEventArgs(item));
        }
    }
}

namespace Xceed.Wpf.DataGrid.ValidationRules
{
    using System.Globalization;
    using System.Windows.Controls;

    public abstract class CellValidationRule
    {
        public abstract ValidationResult Validate(object value, CultureInfo culture, CellValidationContext context);
    }
}
