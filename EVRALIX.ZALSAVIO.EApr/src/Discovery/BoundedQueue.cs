/*
 * Queues device events for a consumer that blocks with a timeout, holding at most 10000 items; a
 * full queue rejects new items instead of blocking. Every enqueue adds one semaphore count inside
 * the lock, so each successful wait in TryDequeue matches exactly one queued item.
 */
namespace Discovery
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// Provides a thread-safe queue of device events bounded to a fixed count,
    /// with a semaphore signalling the queued items.
    /// </summary>
    internal class BoundedQueue
    {
        private const int MAX_COUNT = 10000;

        readonly Semaphore _semaphore;

        readonly Queue<DeviceEvent> _queue;

        public BoundedQueue()
        {
            _queue = new Queue<DeviceEvent>();
            _semaphore = new Semaphore(0, MAX_COUNT);
        }

        public bool TryEnqueue(DeviceEvent item)
        {
            lock (this)
            {
                if (_queue.Count >= MAX_COUNT)
                {
                    return false;
                }
                // Enqueueing and then releasing, both under the lock, keeps the semaphore count no
                // larger than the queue count, so it cannot pass MAX_COUNT.
                _queue.Enqueue(item);
                _ = _semaphore.Release(1);
                return true;
            }
        }


        public bool TryDequeue(out DeviceEvent item, TimeSpan timeout)
        {
            if (!_semaphore.WaitOne(timeout))
            {
                item = null;
                return false;
            }

            lock (this)
            {
                item = _queue.Dequeue();
                return true;
            }
        }


        public bool HasItems()
        {
            lock (this)
            {
                return _queue.Count > 0;
            }
        }
    }
}
