using System;
using System.Collections.Generic;

namespace EVRALIX.Common.SafeCollections
{
    /// <summary>
    /// A list whose changing members lock SyncRoot; callers enumerating it lock SyncRoot too.
    /// </summary>
    public class SafeList<T> : List<T>
    {
        private readonly object _syncRoot = new object();

        public SafeList()
        {
        }

        public SafeList(IEnumerable<T> items)
            : base(items)
        {
        }

        public object SyncRoot
        {
            get { return _syncRoot; }
        }

        public new T this[int index]
        {
            get { lock (_syncRoot) { return base[index]; } }
            set { lock (_syncRoot) { base[index] = value; } }
        }

        public new int Count
        {
            get { lock (_syncRoot) { return base.Count; } }
        }

        public new void Add(T item)
        {
            lock (_syncRoot) { base.Add(item); }
        }

        public new void AddRange(IEnumerable<T> items)
        {
            lock (_syncRoot) { base.AddRange(items); }
        }

        public new bool Remove(T item)
        {
            lock (_syncRoot) { return base.Remove(item); }
        }

        public new void Clear()
        {
            lock (_syncRoot) { base.Clear(); }
        }

        public new T Find(Predicate<T> match)
        {
            lock (_syncRoot) { return base.Find(match); }
        }

        public new int FindIndex(int startIndex, Predicate<T> match)
        {
            lock (_syncRoot) { return base.FindIndex(startIndex, match); }
        }
    }
}
