using System;
using System.Diagnostics;
using System.Threading;
using EVRALIX.Common.SafeCollections;

namespace EVRALIX.Common
{
    /// <summary>
    /// A worker thread that processes queued items in order: Enqueue adds an item and wakes the
    /// thread, which calls ProcessItem for the head item and then Dequeue to remove it.
    /// </summary>
    public abstract class ThreadableQueue<T> : ThreadableWait
    {
        private readonly SafeQueue<T> _processingQueue = new SafeQueue<T>();
        private readonly AutoResetEvent _itemAdded = new AutoResetEvent(false);
        private int _itemAddedId = -1;

        protected ThreadableQueue()
            : this(null)
        {
        }

        protected ThreadableQueue(ThreadExceptionEventHandler onThreadException)
            : base(onThreadException)
        {
        }

        protected SafeQueue<T> ProcessingQueue
        {
            get { return _processingQueue; }
        }

        public void Enqueue(T item)
        {
            _processingQueue.Enqueue(item);
            _itemAdded.Set();
        }

        /// <summary>
        /// Handles one item; false means it failed (the item is dropped all the same).
        /// </summary>
        protected abstract bool ProcessItem(T item);

        /// <summary>
        /// Removes the head item after it was processed.
        /// </summary>
        protected virtual void Dequeue()
        {
            _processingQueue.Dequeue();
        }

        protected override void Run()
        {
            if (_itemAddedId < 0)
            {
                _itemAddedId = AddWaitHandle(_itemAdded);
            }
            // Items queued before the thread started are handled first.
            _itemAdded.Set();
            base.Run();
        }

        protected override void Work(WorkContextInfo workContextInfo)
        {
            while (!Done && _processingQueue.HasEntries)
            {
                T item = _processingQueue.Peek();
                try
                {
                    if (!ProcessItem(item))
                    {
                        Trace.TraceWarning("{0}: item not processed: {1}", ThreadName, item);
                    }
                }
                catch (Exception e)
                {
                    Trace.TraceError("{0}: processing an item failed: {1}", ThreadName, e);
                }
                Dequeue();
            }
        }
    }
}
