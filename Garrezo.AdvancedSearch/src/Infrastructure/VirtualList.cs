using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;

namespace Garrezo.AdvancedSearch.Infrastructure
{
    /// <summary>
    /// Fills a page of rows: sort, filter, the buffer to fill (its length is the page size) and the index of the
    /// buffer's first row. Returns the total number of rows.
    /// </summary>
    public delegate int VirtualListLoadPage<T>(SortDescriptionCollection sortDescriptions, Predicate<object> filter, T[] buffer, int startIndex);

    /// <summary>
    /// Base of the virtual lists: holds the column set that the rows of every list of T expose as properties
    /// (set with SetupDynamicProperties before a list is made).
    /// </summary>
    public abstract class VirtualListBase<T> where T : class
    {
        internal static PropertyDescriptorCollection DynamicProperties { get; private set; }

        public static void SetupDynamicProperties(PropertyDescriptorCollection properties)
        {
            var wrapped = new PropertyDescriptor[properties.Count];
            for (var i = 0; i < properties.Count; i++)
            {
                wrapped[i] = new DataRefPropertyDescriptor<T>(properties[i]);
            }
            DynamicProperties = new PropertyDescriptorCollection(wrapped);
        }
    }

    /// <summary>
    /// Reference to one row of a virtual list. The row is loaded (with the rest of its page) the first time
    /// Data is read. Its properties are the list's dynamic columns, read from the row.
    /// </summary>
    public abstract class DataRefBase<T> : ICustomTypeDescriptor, INotifyPropertyChanged where T : class
    {
        public abstract T Data { get; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties()
        {
            return VirtualListBase<T>.DynamicProperties ?? PropertyDescriptorCollection.Empty;
        }

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes)
        {
            return ((ICustomTypeDescriptor)this).GetProperties();
        }

        AttributeCollection ICustomTypeDescriptor.GetAttributes() { return AttributeCollection.Empty; }
        string ICustomTypeDescriptor.GetClassName() { return GetType().Name; }
        string ICustomTypeDescriptor.GetComponentName() { return null; }
        TypeConverter ICustomTypeDescriptor.GetConverter() { return null; }
        EventDescriptor ICustomTypeDescriptor.GetDefaultEvent() { return null; }
        PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty() { return null; }
        object ICustomTypeDescriptor.GetEditor(Type editorBaseType) { return null; }
        EventDescriptorCollection ICustomTypeDescriptor.GetEvents() { return EventDescriptorCollection.Empty; }
        EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes) { return EventDescriptorCollection.Empty; }
        object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd) { return this; }
    }

    /// <summary>
    /// A column of the rows, read through the row reference.
    /// </summary>
    internal class DataRefPropertyDescriptor<T> : PropertyDescriptor where T : class
    {
        private readonly PropertyDescriptor _column;

        public DataRefPropertyDescriptor(PropertyDescriptor column) : base(column.Name, null)
        {
            _column = column;
        }

        public override object GetValue(object component)
        {
            var data = ((DataRefBase<T>)component).Data;
            return data == null ? null : _column.GetValue(data);
        }

        public override void SetValue(object component, object value)
        {
            var data = ((DataRefBase<T>)component).Data;
            if (data != null)
            {
                _column.SetValue(data, value);
            }
        }

        public override bool IsReadOnly { get { return _column.IsReadOnly; } }
        public override Type PropertyType { get { return _column.PropertyType; } }
        public override Type ComponentType { get { return typeof(DataRefBase<T>); } }
        public override bool CanResetValue(object component) { return false; }
        public override void ResetValue(object component) { }
        public override bool ShouldSerializeValue(object component) { return false; }
    }

    /// <summary>
    /// A list whose rows are loaded page by page through the load function when they are first read. Sorting
    /// and filtering go through its CollectionView; a refresh drops the loaded pages and reloads the count.
    /// </summary>
    public class VirtualList<T> : VirtualListBase<T>, IList, INotifyCollectionChanged where T : class
    {
        private const int PageSize = 100;

        private readonly VirtualListLoadPage<T> _load;
        private readonly Dictionary<int, T[]> _pages = new Dictionary<int, T[]>();
        private readonly Dictionary<int, DataRef> _refs = new Dictionary<int, DataRef>();
        private int _count = -1;

        public VirtualList(VirtualListLoadPage<T> load)
        {
            _load = load;
            CollectionView = new VirtualCollectionView(this);
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public ICollectionView CollectionView { get; private set; }

        public int Count
        {
            get
            {
                if (_count < 0)
                {
                    LoadPage(0);
                }
                return _count;
            }
        }

        object IList.this[int index]
        {
            get { return this[index]; }
            set { throw new NotSupportedException(); }
        }

        public DataRefBase<T> this[int index]
        {
            get
            {
                if (index < 0 || index >= Count)
                {
                    throw new ArgumentOutOfRangeException("index");
                }
                DataRef dataRef;
                if (!_refs.TryGetValue(index, out dataRef))
                {
                    _refs[index] = dataRef = new DataRef(this, index);
                }
                return dataRef;
            }
        }

        private T[] LoadPage(int page)
        {
            var view = (VirtualCollectionView)CollectionView;
            var buffer = new T[PageSize];
            _count = _load(view.SortDescriptions, view.Filter, buffer, page * PageSize);
            _pages[page] = buffer;
            return buffer;
        }

        internal T GetData(int index)
        {
            T[] page;
            if (!_pages.TryGetValue(index / PageSize, out page))
            {
                page = LoadPage(index / PageSize);
            }
            return page[index % PageSize];
        }

        internal void Reset()
        {
            _pages.Clear();
            _refs.Clear();
            _count = -1;
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public int IndexOf(object value)
        {
            var dataRef = value as DataRef;
            return dataRef != null && dataRef.List == this ? dataRef.Index : -1;
        }

        public bool Contains(object value) { return IndexOf(value) >= 0; }

        public void CopyTo(Array array, int index)
        {
            for (var i = 0; i < Count; i++)
            {
                array.SetValue(this[i], index + i);
            }
        }

        public IEnumerator GetEnumerator()
        {
            for (var i = 0; i < Count; i++)
            {
                yield return this[i];
            }
        }

        public bool IsReadOnly { get { return true; } }
        public bool IsFixedSize { get { return false; } }
        public object SyncRoot { get { return this; } }
        public bool IsSynchronized { get { return false; } }
        public int Add(object value) { throw new NotSupportedException(); }
        public void Clear() { throw new NotSupportedException(); }
        public void Insert(int index, object value) { throw new NotSupportedException(); }
        public void Remove(object value) { throw new NotSupportedException(); }
        public void RemoveAt(int index) { throw new NotSupportedException(); }

        private class DataRef : DataRefBase<T>
        {
            public DataRef(VirtualList<T> list, int index)
            {
                List = list;
                Index = index;
            }

            public VirtualList<T> List { get; private set; }
            public int Index { get; private set; }
            public override T Data { get { return List.GetData(Index); } }
        }

        /// <summary>
        /// The view over the list: its sort descriptions and filter are handed to the load function.
        /// </summary>
        private class VirtualCollectionView : ICollectionView
        {
            private readonly VirtualList<T> _list;
            private readonly SortDescriptionCollection _sortDescriptions = new SortDescriptionCollection();
            private Predicate<object> _filter;
            private int _position = -1;

            public VirtualCollectionView(VirtualList<T> list)
            {
                _list = list;
                ((INotifyCollectionChanged)_sortDescriptions).CollectionChanged += (s, e) => Refresh();
            }

            public event NotifyCollectionChangedEventHandler CollectionChanged
            {
                add { _list.CollectionChanged += value; }
                remove { _list.CollectionChanged -= value; }
            }

            public event CurrentChangingEventHandler CurrentChanging;
            public event EventHandler CurrentChanged;

            public CultureInfo Culture { get; set; }
            public IEnumerable SourceCollection { get { return _list; } }
            public Predicate<object> Filter { get { return _filter; } set { _filter = value; Refresh(); } }
            public bool CanFilter { get { return true; } }
            public SortDescriptionCollection SortDescriptions { get { return _sortDescriptions; } }
            public bool CanSort { get { return true; } }
            public bool CanGroup { get { return false; } }
            public System.Collections.ObjectModel.ObservableCollection<GroupDescription> GroupDescriptions { get { return null; } }
            public System.Collections.ObjectModel.ReadOnlyObservableCollection<object> Groups { get { return null; } }
            public bool IsEmpty { get { return _list.Count == 0; } }
            public object CurrentItem { get { return _position >= 0 && _position < _list.Count ? _list[_position] : null; } }
            public int CurrentPosition { get { return _position; } }
            public bool IsCurrentAfterLast { get { return _position >= _list.Count; } }
            public bool IsCurrentBeforeFirst { get { return _position < 0; } }

            public bool Contains(object item) { return _list.Contains(item); }
            public void Refresh() { _list.Reset(); }
            public IDisposable DeferRefresh() { return new DeferHelper(this); }
            public IEnumerator GetEnumerator() { return _list.GetEnumerator(); }
            public bool MoveCurrentToFirst() { return MoveCurrentToPosition(0); }
            public bool MoveCurrentToLast() { return MoveCurrentToPosition(_list.Count - 1); }
            public bool MoveCurrentToNext() { return MoveCurrentToPosition(_position + 1); }
            public bool MoveCurrentToPrevious() { return MoveCurrentToPosition(_position - 1); }
            public bool MoveCurrentTo(object item) { return MoveCurrentToPosition(_list.IndexOf(item)); }

            public bool MoveCurrentToPosition(int position)
            {
                CurrentChanging?.Invoke(this, new CurrentChangingEventArgs(false));
                _position = Math.Max(-1, Math.Min(position, _list.Count));
                CurrentChanged?.Invoke(this, EventArgs.Empty);
                return CurrentItem != null;
            }

            private class DeferHelper : IDisposable
            {
                private readonly VirtualCollectionView _view;
                public DeferHelper(VirtualCollectionView view) { _view = view; }
                public void Dispose() { _view.Refresh(); }
            }
        }
    }
}
