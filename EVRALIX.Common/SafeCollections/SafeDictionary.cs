using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace EVRALIX.Common.SafeCollections
{
    /// <summary>
    /// A dictionary whose changing members lock SyncRoot; callers enumerating it lock SyncRoot too.
    /// </summary>
    [Serializable]
    public class SafeDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        [NonSerialized]
        private object _syncRoot = new object();

        public SafeDictionary()
        {
        }

        protected SafeDictionary(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public object SyncRoot
        {
            get { return _syncRoot ?? (_syncRoot = new object()); }
        }

        public new TValue this[TKey key]
        {
            get { lock (SyncRoot) { return base[key]; } }
            set { lock (SyncRoot) { base[key] = value; } }
        }

        public new int Count
        {
            get { lock (SyncRoot) { return base.Count; } }
        }

        public new void Add(TKey key, TValue value)
        {
            lock (SyncRoot) { base.Add(key, value); }
        }

        public new bool Remove(TKey key)
        {
            lock (SyncRoot) { return base.Remove(key); }
        }

        public new void Clear()
        {
            lock (SyncRoot) { base.Clear(); }
        }

        public new bool ContainsKey(TKey key)
        {
            lock (SyncRoot) { return base.ContainsKey(key); }
        }

        public new bool TryGetValue(TKey key, out TValue value)
        {
            lock (SyncRoot) { return base.TryGetValue(key, out value); }
        }

        /// <summary>
        /// The first value that matches, or the default.
        /// </summary>
        public TValue Find(Predicate<TValue> match)
        {
            lock (SyncRoot)
            {
                foreach (TValue value in Values)
                {
                    if (match(value))
                    {
                        return value;
                    }
                }
                return default(TValue);
            }
        }

        /// <summary>
        /// A copy of the values, safe to enumerate while others change the dictionary.
        /// </summary>
        public List<TValue> ValuesSnapshot()
        {
            lock (SyncRoot)
            {
                return Values.ToList();
            }
        }
    }
}
