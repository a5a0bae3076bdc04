using System;
using System.Collections.Generic;

namespace EVRALIX.Common
{
    public enum VectorResizeModes
    {
        /// <summary>
        /// The vector grows as items are added.
        /// </summary>
        Dynamic,

        /// <summary>
        /// Adding beyond the initial capacity throws.
        /// </summary>
        Fixed
    }

    /// <summary>
    /// A list with an initial capacity that either grows or stays fixed.
    /// </summary>
    public class Vector<T> : List<T>
    {
        private readonly int _fixedCapacity;
        private readonly VectorResizeModes _resizeMode;

        public Vector(int capacity, VectorResizeModes resizeMode)
            : base(capacity)
        {
            _fixedCapacity = capacity;
            _resizeMode = resizeMode;
        }

        public VectorResizeModes ResizeMode
        {
            get { return _resizeMode; }
        }

        public new void Add(T item)
        {
            CheckRoom(1);
            base.Add(item);
        }

        public new void AddRange(IEnumerable<T> items)
        {
            var list = new List<T>(items);
            CheckRoom(list.Count);
            base.AddRange(list);
        }

        private void CheckRoom(int count)
        {
            if (_resizeMode == VectorResizeModes.Fixed && Count + count > _fixedCapacity)
            {
                throw new InvalidOperationException(string.Format("Vector is full (capacity {0})", _fixedCapacity));
            }
        }
    }
}
