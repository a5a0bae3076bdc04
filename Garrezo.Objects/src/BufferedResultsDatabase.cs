using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;
using Garrezo.Logger;

namespace Garrezo.Objects
{
    /// <summary>
    ///     Class for buffered storage of results
    /// </summary>
    public class BufferedResultsDatabase : IDisposable
    {
        /// <summary>
        /// Upper bound on queued series per shard transaction, passed to each
        /// ShardTransactionSource as MaxSeriesCount.
        /// </summary>
        private const int MaxSeriesCountPerTransaction = 1000;
        private Timer _flushTimer;
        private const int FlushPeriod = 30 * 1000; // flush database every 30 seconds (30,000 milliseconds)

        private ResultsDatabase _resultsDatabase;

        private readonly Dictionary<long, ShardTransactionSource> _shardTransactionSources =
            new Dictionary<long, ShardTransactionSource>();

        /// <summary>
        /// Static, so constructing a second instance replaces the shard map seen by every instance,
        /// including actions already queued by an earlier one.
        /// </summary>
        private static Dictionary<long, ResultsDatabaseShard> _resultsShards = new Dictionary<long, ResultsDatabaseShard>();
        private object _resultsInsertLock = new object();

        /// <summary>
        /// Read on every insert, so an unknown subject channel id throws KeyNotFoundException at
        /// the call site rather than at flush time.
        /// </summary>
        private Dictionary<long, long> SubjectIdToChannelMap => Experiment.CurrExperiment.SubjectChannelToSubjectMap;

        public BufferedResultsDatabase(ResultsDatabase resultsDatabase)
        {
            GarrezoLogger.Info("BufferedResultsDatabase construction started");
            _resultsDatabase = resultsDatabase;
            var experiment = Experiment.CurrExperiment;
            // Every subject of the current experiment must have a shard here; a missing one throws
            // KeyNotFoundException during construction.
            _resultsShards = _resultsDatabase.GetAllShards();
            foreach (var subject in experiment.Subjects)
            {
                var shardTransactionSource = new ShardTransactionSource
                {
                    MaxSeriesCount = MaxSeriesCountPerTransaction,
                    TransactionSource = _resultsShards[subject.SubjectId]
                };
                _shardTransactionSources.Add(subject.SubjectId, shardTransactionSource);
            }

            // Timer is started only after all transaction sources exist, so the first flush never
            // sees a partially built dictionary.
            _flushTimer = new Timer(FlushPeriod);
            _flushTimer.Elapsed += FlushResultsDatabase;
            _flushTimer.Enabled = true;
        }

        /// <summary>
        ///     Inserts new reduction result.
        ///     Important: this queues results into a buffer to be stored in the database periodically. A table lock will occur on the results database when inserting
        /// </summary>
        /// <param name="subjectChannelId">Channel for which this result was generated (WAVEFORM CHANNELS ONLY)</param>
        /// <param name="parameterIndex">Channel parameter index to distinguish between difference result series for the same channel (or in Garrezo R4.2.2: algorithm)</param>
        /// <param name="startTime">Absolute result start time, i.e. time stamp of the first sample of the window over which this result was analyzed.</param>
        /// <param name="endTime">Absolute result end time, i.e. time stamp of the last sample of the window over which this result was analyzed.</param>
        /// <param name="resultVal">Reduction value</param>
        public void InsertAveragedResult(long subjectChannelId, int parameterIndex
            , DateTime startTime, DateTime endTime, float? resultVal)
        {
            // Shares the lock with the flush handler so an action is never enqueued while a flush
            // is walking the transaction sources.
            lock(_resultsInsertLock)
            {
                // The closure looks the shard up again when it runs, not when it is queued, so it
                // uses whatever the static shard map holds at flush time.
                _shardTransactionSources[SubjectIdToChannelMap[subjectChannelId]].EnqueueTransactionAction(() =>
                    _resultsShards[SubjectIdToChannelMap[subjectChannelId]].InsertAveragedResult(subjectChannelId
                        , parameterIndex
                        , startTime
                        , endTime
                        , resultVal));
            }
        }

        /// <summary>
        /// Inserts new reduction result.
        /// Important: this queues results into a buffer to be stored in the database periodically. A table lock will occur on the results database when inserting
        /// </summary>
        /// <param name="subjectChannelId"></param>
        /// <param name="parameterIndex"></param>
        /// <param name="statIndex"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="intervalLabel"></param>
        /// <param name="resultValue"></param>
        public void InsertReductionResult(long subjectChannelId, int parameterIndex, int statIndex
            , DateTime startTime, DateTime endTime, string intervalLabel, double? resultValue)
        {
            lock(_resultsInsertLock)
            {
                _shardTransactionSources[SubjectIdToChannelMap[subjectChannelId]].EnqueueTransactionAction(() =>
                    _resultsShards[SubjectIdToChannelMap[subjectChannelId]].InsertReductionResult(subjectChannelId
                        , parameterIndex
                        , statIndex
                        , startTime
                        , endTime
                        , intervalLabel
                        , resultValue));
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread every 30 seconds; the returned commit tasks are not
        /// awaited, so the lock is released before the commits finish.
        /// </summary>
        public void FlushResultsDatabase(object source, ElapsedEventArgs e)
        {
            lock (_resultsInsertLock)
            {
                foreach (var tas in _shardTransactionSources)
                {
                    Task<int> commitResult = tas.Value.FlushTransaction(false);
                }
            }
        }

        #region IDisposable

        public void Dispose()
        {
            // Timer is stopped before the transaction sources are disposed so an elapsed event
            // does not flush a disposed source.
            _flushTimer.Enabled = false;
            _flushTimer.Close();
            foreach (ShardTransactionSource trans in _shardTransactionSources.Values)
            {
                trans.Dispose();
            }
            _shardTransactionSources.Clear();
            _resultsDatabase.Dispose();
            _resultsDatabase = null;
        }

        #endregion
    }
}
