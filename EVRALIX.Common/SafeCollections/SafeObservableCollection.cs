using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace EVRALIX.Common.SafeCollections
{
    /// <summary>
    /// An observable collection whose changes lock SyncRoot when made thread safe.
    /// </summary>
    public class SafeObservableCollection<T> : ObservableCollection<T>
    {
        private readonly object _syncRoot = new object();
        private readonly bool _isThreadSafe;

        public SafeObservableCollection()
            : this(true)
        {
        }

        public SafeObservableCollection(bool isThreadSafe)
        {
            _isThreadSafe = isThreadSafe;
        }

        public SafeObservableCollection(bool requireThreadSafety, string name = null)
            : this(name, requireThreadSafety)
        {
        }

        public SafeObservableCollection(string name, bool isThreadSafe)
        {
            Name = name;
            _isThreadSafe = isThreadSafe;
        }

        public SafeObservableCollection(IEnumerable<T> items, bool isThreadSafe)
            : base(items)
        {
            _isThreadSafe = isThreadSafe;
        }

        public string Name { get; set; }

        public object SyncRoot
        {
            get { return _syncRoot; }
        }

        public bool IsThreadSafe
        {
            get { return _isThreadSafe; }
        }

        protected override void InsertItem(int index, T item)
        {
            if (!_isThreadSafe) { base.InsertItem(index, item); return; }
            lock (_syncRoot) { base.InsertItem(index, item); }
        }

        protected override void RemoveItem(int index)
        {
            if (!_isThreadSafe) { base.RemoveItem(index); return; }
            lock (_syncRoot) { base.RemoveItem(index); }
        }

        protected override void SetItem(int index, T item)
        {
            if (!_isThreadSafe) { base.SetItem(index, item); return; }
            lock (_syncRoot) { base.SetItem(index, item); }
        }

        protected override void MoveItem(int oldIndex, int newIndex)
        {
            if (!_isThreadSafe) { base.MoveItem(oldIndex, newIndex); return; }
            lock (_syncRoot) { base.MoveItem(oldIndex, newIndex); }
        }

        protected override void ClearItems()
        {
            if (!_isThreadSafe) { base.ClearItems(); return; }
            lock (_syncRoot) { base.ClearItems(); }
        }

        /// <summary>
        /// The first item that matches, or the default of T.
        /// </summary>
        public T Find(System.Predicate<T> match)
        {
            foreach (T item in this)
            {
                if (match(item)) return item;
            }
            return default(T);
        }

        /// <summary>
        /// Every item that matches, in order.
        /// </summary>
        public List<T> FindAll(System.Predicate<T> match)
        {
            List<T> found = new List<T>();
            foreach (T item in this)
            {
                if (match(item)) found.Add(item);
            }
            return found;
        }

        public void AddRange(IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                Add(item);
            }
        }

        /// <summary>
        /// The collection's name, for messages; without one, the name of its item type.
        /// </summary>
        public string CollectionName
        {
            get { return Name ?? typeof(T).Name; }
        }

        /// <summary>
        /// Removes each of the items (a copy of the list may be passed while it is enumerated elsewhere).
        /// </summary>
        public void RemoveRangeFast(IEnumerable<T> items)
        {
            foreach (T item in new List<T>(items))
            {
                Remove(item);
            }
        }
    }
}
