using System.Collections.Generic;
using System.Threading;

namespace EVRALIX.Common.Zalsavio
{
    /// <summary>
    /// The queue of data packets between a plug-in and the engine. The event handed to Init stays
    /// signalled while packets are queued, so the engine reads until GetItem gives null.
    /// </summary>
    public class DataQueue
    {
        private readonly Queue<DataPacket> _queue = new Queue<DataPacket>();
        private readonly object _lock = new object();
        private ManualResetEvent _dataEvent;

        public void Init(ManualResetEvent dataEvent)
        {
            lock (_lock)
            {
                _dataEvent = dataEvent;
                if (_queue.Count > 0)
                    _dataEvent?.Set();
            }
        }

        public int Count
        {
            get { lock (_lock) { return _queue.Count; } }
        }

        public void AddItem(DataPacket packet)
        {
            lock (_lock)
            {
                _queue.Enqueue(packet);
                _dataEvent?.Set();
            }
        }

        /// <summary>Takes the oldest packet; null when the queue is empty. Never blocks.</summary>
        public void GetItem(out DataPacket packet)
        {
            lock (_lock)
            {
                packet = _queue.Count > 0 ? _queue.Dequeue() : null;
                if (_queue.Count == 0)
                    _dataEvent?.Reset();
            }
        }
    }
}
