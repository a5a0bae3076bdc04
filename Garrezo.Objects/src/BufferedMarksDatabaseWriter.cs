/*
 * Buffers cycle, event and bad-data-mark writes per shard before they reach the marks database.
 * The constructor builds three TransactionSourceQueue maps over the base class's shard keys,
 * binding each queue to that shard's transaction source with a per-kind MaxBufferedCount. The Add
 * methods enqueue closures that call the shard, a 30-second timer triggers Flush, and FlushAndWait
 * lets callers await the flushes. Each kind has its own lock.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;

namespace Garrezo.Objects
{
    public class BufferedMarksDatabaseWriter : MarksDatabase, IDisposable
    {
        private Timer flushTimer;
        private const int FlushIntervalMilliseconds = 30000;
        private readonly Dictionary<long, TransactionSourceQueue> badDataMarkQueues = new Dictionary<long, TransactionSourceQueue>();
        private object badDataMarkLock = new object();
        private readonly Dictionary<long, TransactionSourceQueue> cycleQueues = new Dictionary<long, TransactionSourceQueue>();
        private object cycleLock = new object();
        private readonly Dictionary<long, TransactionSourceQueue> eventQueues = new Dictionary<long, TransactionSourceQueue>();
        private object eventLock = new object();

        public BufferedMarksDatabaseWriter(Experiment currentExperiment, IConnectionConfiguration connectionConfiguration, IBufferSettings bufferSettings)
            : base(currentExperiment, connectionConfiguration)
        {
            // A null argument falls back to default BufferSettings instead of failing.
            if (bufferSettings == null)
            {
                bufferSettings = new BufferSettings();
            }

            // Shard keys double as subject ids: the Add methods look queues and shards up by
            // subject id, so an id with no shard throws KeyNotFoundException.
            foreach (var shard in Shards.Keys)
            {
                var badDataQueue = new TransactionSourceQueue
                {
                    MaxBufferedCount = bufferSettings.MaxBufferBadDataMarks,
                    TransactionSource = Shards[shard]
                };
                badDataMarkQueues.Add(shard, badDataQueue);

                var cEQueue = new TransactionSourceQueue
                {
                    MaxBufferedCount = bufferSettings.MaxBufferCycles,
                    TransactionSource = Shards[shard]
                };
                cycleQueues.Add(shard, cEQueue);

                var eventQueue = new TransactionSourceQueue
                {
                    MaxBufferedCount = bufferSettings.MaxBufferEvents,
                    TransactionSource = Shards[shard]
                };
                eventQueues.Add(shard, eventQueue);
            }

            // Elapsed is raised on a thread-pool thread, so FlushMarksDatabase can run alongside
            // Add calls; the per-kind locks keep enqueuing and flushing apart.
            flushTimer = new Timer(30000d);
            flushTimer.Elapsed += FlushMarksDatabase;
            flushTimer.Enabled = true;
        }

        public void AddCycle(long subjectChannelId, long[] marks)
        {
            lock (cycleLock)
            {
                // Queues are keyed by subject, so the channel is first mapped to its subject
                // through the current experiment.
                var subjectId = CurrentExperiment.SubjectChannelToSubjectMap[subjectChannelId];
                var cEQueue = cycleQueues[subjectId];
                // Only the closure is queued; the shard write happens when the queue runs it, and
                // marks is the caller's array, so changing it beforehand changes what is written.
                cEQueue.EnqueueForTransaction(() =>
                {
                    Shards[subjectId].AddCycle(subjectChannelId, marks);
                });
            }
        }

        public void AddEvent(long subjectId, int eventIndex, string eventName, DateTime time)
        {
            lock (eventLock)
            {
                var eventQueue = eventQueues[subjectId];
                eventQueue.EnqueueForTransaction(() =>
                {
                    Shards[subjectId].AddEvent(eventIndex, eventName, time);
                });
            }
        }

        public void AddBadDataMark(long subjectChannelId, DateTime start, DateTime end)
        {
            lock (badDataMarkLock)
            {
                var subjectId = CurrentExperiment.SubjectChannelToSubjectMap[subjectChannelId];
                var badDataQueue = badDataMarkQueues[subjectId];
                badDataQueue.EnqueueForTransaction(() =>
                {
                    Shards[subjectId].AddBadDataMark(subjectChannelId, start, end);
                });
            }
        }

        /// <summary>
        /// Locks are taken one kind at a time (cycles, bad data, events), so an Add waits only
        /// while its own kind flushes; the returned tasks aren't awaited, so this only starts the
        /// flushes.
        /// </summary>
        public void Flush(bool flushAll = false)
        {
            lock (cycleLock)
            {
                foreach (var cEQueue in cycleQueues)
                {
                    cEQueue.Value.Flush(flushAll);
                }
            }
            lock (badDataMarkLock)
            {
                foreach (var badDataQueue in badDataMarkQueues)
                {
                    badDataQueue.Value.Flush(flushAll);
                }
            }
            lock (eventLock)
            {
                foreach (var eventQueue in eventQueues)
                {
                    eventQueue.Value.Flush(flushAll);
                }
            }
        }

        /// <summary>
        /// Awaits each queue in turn, so flushes run one after another, and totals the counts
        /// returned by the cycle and bad-data queues.
        /// </summary>
        public async Task<int> FlushAndWait(bool flushAll)
        {
            var flushCount = 0;
            foreach (var cEQueue in cycleQueues)
            {
                flushCount += await cEQueue.Value.Flush(flushAll);
            }
            foreach (var badDataQueue in badDataMarkQueues)
            {
                flushCount += await badDataQueue.Value.Flush(flushAll);
            }
            foreach (var eventQueue in eventQueues)
            {
                await eventQueue.Value.Flush(flushAll);
            }
            return flushCount;
        }

        /// <summary>
        /// Timer callback; it always flushes with flushAll false.
        /// </summary>
        public void FlushMarksDatabase(object source, ElapsedEventArgs e)
        {
            Flush();
        }

        /// <summary>
        /// Declared with new, so it hides any base Dispose; the timer stops first so no new timed
        /// flush starts while queues are disposed.
        /// </summary>
        public new void Dispose()
        {
            flushTimer.Enabled = false;
            flushTimer.Close();
            foreach (var queue in cycleQueues)
            {
                queue.Value.Dispose();
            }
            cycleQueues.Clear();
            foreach (var queue in badDataMarkQueues)
            {
                queue.Value.Dispose();
            }
            badDataMarkQueues.Clear();
            foreach (var queue in eventQueues)
            {
                queue.Value.Dispose();
            }
            eventQueues.Clear();
        }
    }
}
