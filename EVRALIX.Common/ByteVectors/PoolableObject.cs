using System.Collections.Generic;

namespace EVRALIX.Common
{
    /// <summary>
    /// A thread-safe pool of reusable objects.
    /// </summary>
    public class ObjectPool<T> where T : class, new()
    {
        private readonly Stack<T> _items = new Stack<T>();
        private readonly int _maxItems;

        public ObjectPool(int maxItems = 256)
        {
            _maxItems = maxItems;
        }

        public T Get()
        {
            lock (_items)
            {
                if (_items.Count > 0)
                {
                    return _items.Pop();
                }
            }
            return new T();
        }

        public void Put(T item)
        {
            if (item == null)
            {
                return;
            }
            lock (_items)
            {
                if (_items.Count < _maxItems && !_items.Contains(item))
                {
                    _items.Push(item);
                }
            }
        }

        public int Count
        {
            get { lock (_items) { return _items.Count; } }
        }
    }

    /// <summary>
    /// Base of objects that are taken from and handed back to a pool: Factory hands out a
    /// cleared instance, Recycle returns it and nulls the caller's reference.
    /// </summary>
    public abstract class PoolableObject<T> where T : PoolableObject<T>, new()
    {
        private static ObjectPool<T> _objectPoolInstance = new ObjectPool<T>();

        public static ObjectPool<T> ObjectPoolInstance
        {
            get { return _objectPoolInstance; }
            set { _objectPoolInstance = value ?? new ObjectPool<T>(); }
        }

        public static T Factory()
        {
            T item = _objectPoolInstance.Get();
            item.ResetPoolable();
            return item;
        }

        public static void Recycle(ref T item)
        {
            if (item != null)
            {
                item.ResetPoolable();
                _objectPoolInstance.Put(item);
            }
            item = null;
        }

        /// <summary>
        /// Brings the object back to its freshly created state.
        /// </summary>
        protected abstract void ResetPoolable();
    }
}
