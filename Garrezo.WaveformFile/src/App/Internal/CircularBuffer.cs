using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace App.Internal
{
    /// <summary>
    /// A fixed-length queue using a circular buffer implementation.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal class CircularBuffer<T> : IEnumerable<T>
    {
        private readonly T[] _queue;
        private readonly int _size;
        private int _head;
        private int _tail;

        /// <summary>
        /// One extra slot is kept so that head == tail always means empty; a full buffer holds
        /// exactly size items.
        /// </summary>
        public CircularBuffer(int size)
        {
            _queue = new T[size + 1];
            _size = size + 1;

            Reset();
        }

        public int Capacity => _size - 1;

        /// <summary>
        /// Resets the head and tail counters, ultimately clearing all slots of data.
        /// </summary>
        public void Reset()
        {
            _head = 0;
            _tail = 0;
        }

        /// <summary>
        /// Returns the index above the provided index
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        private int GetUpIndex(int index)
        {
            return (index + 1 != _size) ? index + 1 : 0;
        }

        /// <summary>
        /// Returns the index below the provided index
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        private int GetDownIndex(int index)
        {
            return index != 0 ? index - 1 : _size - 1;
        }

        /// <summary>
        /// Enqueue an item at the tail.
        /// </summary>
        /// <param name="item"></param>
        public void Enqueue(T item)
        {
            _queue[_tail] = item;

            _tail = GetUpIndex(_tail);

            // When the buffer is full the tail has caught the head, so the oldest item is dropped
            // by moving head forward; Enqueue never fails.
            if (_tail == _head)
                _head = GetUpIndex(_head);
        }

        /// <summary>
        /// Returns true if this circular queue contains the item.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool Contains(T item)
        {
            return Enumerable.Contains(this, item);
        }

        /// <summary>
        /// Returns the number of items in the circular queue.
        /// </summary>
        public int Count
        {
            get
            {
                var value = _tail - _head;

                // Tail has wrapped below head, e.g. size 5, head 3, tail 1 gives 1 - 3 + 5 = 3
                // items.
                if (value < 0)
                    return value + _size;

                return value;
            }
        }

        public bool IsFull => Count == _size - 1;

        public IEnumerator<T> GetEnumerator()
        {
            if (_tail != _head)
            {
                // Enumerates newest first, stepping down from tail to head.
                var position = _tail;

                do
                {
                    position = GetDownIndex(position);
                    yield return _queue[position];
                } while (position != _head);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
