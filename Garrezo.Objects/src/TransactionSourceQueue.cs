using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Garrezo.Objects
{
    /// <summary>
    /// Queues write actions for one shard and runs them in batches, each batch inside one
    /// BeginWriting/EndWriting transaction of the shard. Reaching MaxBufferedCount starts a flush.
    /// </summary>
    internal class TransactionSourceQueue : IDisposable
    {
        private readonly Queue<Action> _actions = new Queue<Action>();

        public int MaxBufferedCount { get; set; }

        public IWriteBatch TransactionSource { get; set; }

        public void EnqueueForTransaction(Action action)
        {
            int count;
            lock (_actions)
            {
                _actions.Enqueue(action);
                count = _actions.Count;
            }
            if (MaxBufferedCount > 0 && count >= MaxBufferedCount)
                Flush(false);
        }

        /// <summary>
        /// Runs up to MaxBufferedCount queued actions in one transaction, or all of them when
        /// flushAll is set; the task gives the number of actions written.
        /// </summary>
        public Task<int> Flush(bool flushAll)
        {
            return Task.Run(() =>
            {
                // Queues that share one shard share its transaction: they write one at a time.
                lock (TransactionSource)
                {
                    var batch = new List<Action>();
                    lock (_actions)
                    {
                        while (_actions.Count > 0 && (flushAll || MaxBufferedCount <= 0 || batch.Count < MaxBufferedCount))
                            batch.Add(_actions.Dequeue());
                    }
                    if (batch.Count == 0)
                        return 0;
                    TransactionSource.BeginWriting();
                    try
                    {
                        foreach (var action in batch)
                            action();
                    }
                    finally
                    {
                        TransactionSource.EndWriting();
                    }
                    return batch.Count;
                }
            });
        }

        public void Dispose()
        {
            Flush(true).Wait();
        }
    }

    /// <summary>
    /// The results database's name for a transaction queue over one ResultsDatabaseShard.
    /// </summary>
    internal class ShardTransactionSource : TransactionSourceQueue
    {
        public int MaxSeriesCount
        {
            get { return MaxBufferedCount; }
            set { MaxBufferedCount = value; }
        }

        public void EnqueueTransactionAction(Action action)
        {
            EnqueueForTransaction(action);
        }

        public Task<int> FlushTransaction(bool flushAll)
        {
            return Flush(flushAll);
        }
    }
}
