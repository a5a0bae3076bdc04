/*
 * Holds device readings between a producer and a consumer, capped at 10000 items, and reports
 * overflow as an AserrType code rather than a bool. The semaphore count tracks queued readings, so
 * a reader waits outside the lock and takes the lock only to dequeue the item its wait claimed.
 */
namespace Discovery
{
    using EVRALIX.ZALSAVIO.EApr;
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// Provides a thread-safe queue of device readings bounded to a fixed count,
    /// with a semaphore signalling the queued items.
    /// </summary>
    internal class BoundedStatusQueue
    {
        private const int MAX_COUNT = 10000;

        private readonly Semaphore _semaphore;

        private readonly Queue<DeviceReading> _queue;

        public BoundedStatusQueue()
        {
            this._queue = new Queue<DeviceReading>();
            this._semaphore = new Semaphore(0, MAX_COUNT);
        }

        public AserrType Enqueue(DeviceReading item)
        {
            lock (this)
            {
                if (this._queue.Count >= MAX_COUNT)
                {
                    return AserrType.AserrDataBufferOverrun;
                }

                this._queue.Enqueue(item);
                this._semaphore.Release(1);
                return AserrType.AserrNoError;
            }
        }

        public bool TryDequeue(TimeSpan timeout, out DeviceReading item)
        {
            // The wait happens before locking, so a blocked reader never holds the lock that
            // Enqueue needs; on timeout item is null.
            if (!this._semaphore.WaitOne(timeout))
            {
                item = null;
                return false;
            }

            lock (this)
            {
                item = this._queue.Dequeue();
                return true;
            }
        }

        public bool HasItems()
        {
            lock (this)
            {
                return this._queue.Count > 0;
            }
        }
    }
}
