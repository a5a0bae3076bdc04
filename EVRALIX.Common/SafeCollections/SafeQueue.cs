using System;
using System.Collections;
using System.Collections.Generic;

namespace EVRALIX.Common.SafeCollections
{
    /// <summary>
    /// A queue whose members lock SyncRoot; ElementAdded is raised after each Enqueue.
    /// </summary>
    public class SafeQueue<T> : IEnumerable<T>
    {
        private readonly Queue<T> _queue = new Queue<T>();
        private readonly object _syncRoot = new object();

        public event EventHandler ElementAdded;

        public object SyncRoot
        {
            get { return _syncRoot; }
        }

        public int Count
        {
            get { lock (_syncRoot) { return _queue.Count; } }
        }

        public bool HasEntries
        {
            get { return Count > 0; }
        }

        public void Enqueue(T item)
        {
            lock (_syncRoot)
            {
                _queue.Enqueue(item);
            }
            EventHandler handler = ElementAdded;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public T Dequeue()
        {
            lock (_syncRoot)
            {
                return _queue.Dequeue();
            }
        }

        public T Peek()
        {
            lock (_syncRoot)
            {
                return _queue.Peek();
            }
        }

        public void Clear()
        {
            lock (_syncRoot)
            {
                _queue.Clear();
            }
        }

        public T[] ToArray()
        {
            lock (_syncRoot)
            {
                return _queue.ToArray();
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
