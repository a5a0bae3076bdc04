using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

using EVRALIX.Common;
using EVRALIX.Common.Logging;
using EVRALIX.ZALSAVIO.TruSense;

namespace EVRALIX.ZALSAVIO.TruSense.AssessmentTransformer
{
    /// <summary>
    /// Holds one weekly SQLite file. Records are staged in memory queues and written in one
    /// transaction by a 10-second timer or by Dispose. Readers query the file directly, so staged
    /// records are not visible until a flush has committed them.
    /// </summary>
    public class TelemetryDatabaseShard : IDisposable
    {
        private SQLiteConnection cnnDB = null;

        private SQLiteCommand insertImplantSensorDataCmd = null;
        private SQLiteCommand insertDspImplantStatsCmd = null;
        private SQLiteCommand insertConfigurationCmd = null;
        private SQLiteCommand insertGeneralMessageCmd = null;

        private SQLiteCommand beginTransactionCmd = null;
        private SQLiteCommand endTransactionCmd = null;

        private readonly string shardPath;

        private System.Timers.Timer flushTimer;

        private const int FLUSH_TIMER_MS = 10000;
        private const int MAX_STAGED_TELEMETRY = 1000;

        private Queue<TelemetryAssessmentInfo> telemetryInfoQueue;
        private Queue<GeneralMessage> generalMessageQueue;
        private Queue<DspImplantStat> dspImplantStatQueue;
        private readonly object queueLock = new object();

        private DateTime startTime;

        /// <summary>
        /// EndTime is StartTime plus this span. For example, a shard starting at 00:00 on the 3rd
        /// ends at 00:00 on the 10th.
        /// </summary>
        private readonly TimeSpan timeSpanPerFile = new TimeSpan(7, 0, 0, 0); //7 days per file

        /// <summary>
        /// This is the most recent background flush. Flush hands it back instead of starting a
        /// second one while it is still running.
        /// </summary>
        private Task<int> lastFlushTask = null;

        /// <summary>
        /// Only opens an existing database shard
        /// </summary>
        public TelemetryDatabaseShard(string existingShardPath)
        {
            // This constructor only opens an existing file; a missing file is an error here rather
            // than a reason to create one.
            if (!File.Exists(existingShardPath))
            {
                throw new EVRALIX.Common.DacssExceptionInvalidCondition("Shard files not found.");
            }

            this.cnnDB = new SQLiteConnection(GetConnectionString(existingShardPath));
            this.cnnDB.Open();

            PrepareQueries();

            int version; DateTime createDate, readStartTime;
            // StartTime comes from the DatabaseInfo row. If that table has no row, it falls back
            // to tick 0.
            GetDatabaseInfo(out version, out createDate, out readStartTime);
            // The stored start keeps its time of day; the shard starts at midnight of that day.
            this.StartTime = new DateTime(readStartTime.Year, readStartTime.Month, readStartTime.Day, 0, 0, 0);

            StartFlushTimer();
        }

        /// <summary>
        /// Creates a new file to open - throws if shard file already exists
        /// </summary>
        /// <exception cref="Common.DacssExceptionInvalidCondition">Thrown if specified shard already exists.</exception>
        public TelemetryDatabaseShard(string telemAssessmentFolder, DateTime startTime)
        {
            if (!Directory.Exists(telemAssessmentFolder))
            {
                throw new EVRALIX.Common.DacssExceptionInvalidCondition("Cannot create a DB shard without the target directory");
            }

            // The file name is derived from the folder and start time, so two shards for the same
            // start time map to the same path.
            this.shardPath = TelemetryDatabase.GenerateDefaultShardPath(telemAssessmentFolder, startTime);

            //Do not open an existing shard because that causes headaches when opening the shard repeatedly
            if (File.Exists(this.shardPath))
            {
                throw new EVRALIX.Common.DacssExceptionInvalidCondition("The shard already exists; do not create a new shard at this location");
            }

            //Remove the intra-day time
            this.StartTime = new DateTime(startTime.Year, startTime.Month, startTime.Day, 0, 0, 0);

            //Create the database file among the others
            SQLiteConnection.CreateFile(this.shardPath);
            this.cnnDB = new SQLiteConnection(GetConnectionString(this.shardPath));
            this.cnnDB.Open();

            using (SQLiteCommand cmdPopDb = cnnDB.CreateCommand())
            {
                // The schema script is an embedded resource. It must create every table that
                // PrepareQueries and the readers refer to before those run.
                cmdPopDb.CommandText = LoadSqlResourceFile("PopulateDatabase.sql");
                cmdPopDb.ExecuteNonQuery();
            }

            // The commands bind to cnnDB, so they must be prepared after the connection is open.
            PrepareQueries();
            InsertVersionInfo(startTime);
            StartFlushTimer();
        }

        /// <summary>
        /// The file name of this data shard on disk 
        /// </summary>
        private string CurrentShardPath
        {
            get 
            {
                return System.IO.Path.GetFileName(shardPath);
            }
        }

        /// <summary>
        /// The time when this shard begins 
        /// </summary>
        public DateTime StartTime
        {
            get { return startTime; }
            private set
            {
                startTime = value;
            }
        }

        /// <summary>
        /// The time when this shard ends
        /// </summary>
        public DateTime EndTime
        {
            // The end is exclusive by intent: one shard's EndTime equals the next shard's
            // StartTime.
            get { return StartTime + timeSpanPerFile; }
        }

        /// <summary>
        /// Called by constructors to start the flush-to-disk timer
        /// </summary>
        private void StartFlushTimer()
        {
            //Allocate the queues - with enough room for a MAX_STAGED_TELEMETRY overflow
            this.telemetryInfoQueue = new Queue<TelemetryAssessmentInfo>(MAX_STAGED_TELEMETRY);
            this.dspImplantStatQueue = new Queue<DspImplantStat>(MAX_STAGED_TELEMETRY);
            this.generalMessageQueue = new Queue<GeneralMessage>(MAX_STAGED_TELEMETRY);

            //Start a timer to push queues to disk regularly
            this.flushTimer = new System.Timers.Timer(FLUSH_TIMER_MS);
            this.flushTimer.Elapsed += FlushTimer_Elapsed;
            this.flushTimer.Enabled = true;
        }

        /// <summary>
        /// Called by Dispose()
        /// </summary>
        private void ClosePreviousShard()
        {
            // The commands are disposed before the connection that owns them is closed.
            CloseQueries();

            if (this.cnnDB != null)
            {
                this.cnnDB.Close();
                this.cnnDB.Dispose();
                this.cnnDB = null;
            }
        }

        /// <summary>
        /// Called by various constructors
        /// </summary>
        private void PrepareQueries()
        {
            //Create insert queries for various tables
            insertImplantSensorDataCmd = new SQLiteCommand("INSERT INTO ImplantSensorData (ImplantId,Timestamp,TrxBeaconId,ImplantRssi,Trx1,Trx1Rssi,"
                + "Trx2,Trx2Rssi,Trx3,Trx3Rssi,"
                + "RetryCounts,TxOnTime,RxOnTime,ActiveOnTime,StandbyOnTime) "
                + "VALUES ( @ImplantId, @Timestamp, @TrxBeaconId, @ImplantRssi, @Trx1, @Trx1Rssi, @Trx2, @Trx2Rssi, @Trx3, @Trx3Rssi, "
                    + "@RetryCounts, @TxOnTime, @RxOnTime, @ActiveOnTime, @StandbyOnTime)", cnnDB);

            insertDspImplantStatsCmd = new SQLiteCommand("INSERT INTO DspImplantStats (ImplantId, Timestamp, SensorHeaderGood, SensorHeaderBad, NetSlotCountGood, NetSlotCountBad,NetNonSlotGood,NetNonSlotBad,"
                + "RetriesRequested,RetriesGood,RetriesBad) VALUES ( @ImplantId, @Timestamp, @SensorHeaderGood, @SensorHeaderBad, @NetSlotCountGood, @NetSlotCountBad, @NetNonSlotGood, @NetNonSlotBad,"
                + "@RetriesRequested,@RetriesGood,@RetriesBad)", cnnDB);

            insertConfigurationCmd = new SQLiteCommand("INSERT INTO Configuration (Timestamp,Comment,ConfigXml) " +
                "VALUES (@Timestamp, @Comment, @ConfigXml)", cnnDB);

            insertGeneralMessageCmd = new SQLiteCommand("INSERT INTO GeneralMessages (Timestamp,Message_Code,Device_Id,Message) " +
            "VALUES (@Timestamp, @Message_Code, @Device_Id, @Message)", cnnDB);

            //Create command that allow us to manually start/stop a transaction; using TRANSACTIONS greatly improves performance
            beginTransactionCmd = new SQLiteCommand("BEGIN TRANSACTION", cnnDB);
            endTransactionCmd = new SQLiteCommand("END TRANSACTION", cnnDB);
        }

        /// <summary>
        /// Called by ClosePreviousShard()
        /// </summary>
        private void CloseQueries()
        {
            if (insertImplantSensorDataCmd != null)
            {
                insertImplantSensorDataCmd.Dispose();
            }

            if (insertDspImplantStatsCmd != null)
            {
                insertDspImplantStatsCmd.Dispose();
            }

            if (insertConfigurationCmd != null)
            {
                insertConfigurationCmd.Dispose();
            }

            if (insertGeneralMessageCmd != null)
            {
                insertGeneralMessageCmd.Dispose();
            }

            if (beginTransactionCmd != null)
            {
                beginTransactionCmd.Dispose();
            }

            if (endTransactionCmd != null)
            {
                endTransactionCmd.Dispose();
            }
        }

        /// <summary>
        /// Reads metadata from the shard file
        /// </summary>
        public void GetDatabaseInfo(out int version, out DateTime createDate, out DateTime startDate)
        {
            // These defaults are returned when DatabaseInfo has no row: version 0 and DateTime
            // ticks 0.
            int readVersion = 0;
            long readCreateDate = 0;
            long readStartDate = 0;

            using (SQLiteCommand cmd = cnnDB.CreateCommand())
            {
                cmd.CommandText = @"SELECT * FROM DatabaseInfo";

                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        readVersion = Convert.ToInt32(reader["VersionId"]);
                        // CreateDate and StartDate are stored as DateTime ticks, not as the
                        // seconds used for telemetry timestamps.
                        readCreateDate = Convert.ToInt64(reader["CreateDate"]);
                        readStartDate = Convert.ToInt64(reader["StartDate"]);
                    }
                }
            }

            version = readVersion;
            createDate = new DateTime(readCreateDate);
            startDate = new DateTime(readStartDate);
        }

        /// <summary>
        /// Inserts version and datetime information
        /// </summary>
        private void InsertVersionInfo(DateTime startDate)
        {
            SQLiteCommand cmdDbVer = this.cnnDB.CreateCommand();

            try
            {
                cmdDbVer.CommandText = @"INSERT INTO DatabaseInfo (VersionId,CreateDate,StartDate) VALUES(@VersionId,@CreateDate,@StartDate)";
                cmdDbVer.Parameters.AddWithValue("@VersionId", TelemetryDatabase.SchemaVersion);
                // CreateDate is recorded in UTC.
                cmdDbVer.Parameters.AddWithValue("@CreateDate", DateTime.UtcNow.Ticks);
                // StartDate is stored as raw ticks; the existing-shard constructor reads it back
                // into StartTime.
                cmdDbVer.Parameters.AddWithValue("@StartDate", startDate.Ticks);

                cmdDbVer.ExecuteNonQuery();
            }
            finally
            {
                if (cmdDbVer != null)
                {
                    cmdDbVer.Dispose();
                }
            }
        }

        /// <summary>
        /// Inserts an incoming message into the queue for writing to the DB
        /// </summary>
        public void InsertGeneralMessage(GeneralMessage msg)
        {
            lock (queueLock)
            {
                // Each queue holds at most MAX_STAGED_TELEMETRY (1000) records. When full, the
                // incoming record is not queued and every staged message is discarded, so the
                // queue restarts empty.
                if (generalMessageQueue.Count < MAX_STAGED_TELEMETRY) //If we have pending data for our cache or disk is full, don't add more
                {
                    generalMessageQueue.Enqueue(msg);
                }
                else
                {
                    SystemLogger.Instance.LogError("There are more than {0} messages in the queue for this DB; data may be dropped", MAX_STAGED_TELEMETRY);

                    generalMessageQueue.Clear();
                }
            }
        }

        /// <summary>
        /// Called by FlushNowLocked while the mutex is held.
        /// Inserts a staged message into the database.
        /// </summary>
        private void InsertStagedGeneralMessageLocked(GeneralMessage generalMessage)
        {
            // The command object is shared. This must run only from FlushNowLocked under queueLock
            // so that two callers never interleave their parameter sets.
            this.insertGeneralMessageCmd.Parameters.Clear();

            insertGeneralMessageCmd.Parameters.AddWithValue("@Timestamp", generalMessage.Time);
            insertGeneralMessageCmd.Parameters.AddWithValue("@Message_Code", generalMessage.MessageCode);

            insertGeneralMessageCmd.Parameters.AddWithValue("@Device_Id", generalMessage.DeviceId);
            insertGeneralMessageCmd.Parameters.AddWithValue("@Message", generalMessage.Message);

            insertGeneralMessageCmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns all the DSP human-readable alert messages for the time range specified
        /// </summary>
        public List<GeneralMessage> GetGeneralMessages(DateTime startTime, DateTime endTime)
        {
            var sql = "SELECT * FROM GeneralMessages WHERE Timestamp >= @startTime AND Timestamp <= @endTime";

            return GetGeneralMessages(sql, startTime, endTime);
        }

        /// <summary>
        /// Returns all the DSP human-readable alert messages for the time range specified
        /// </summary>
        public List<GeneralMessage> GetGeneralMessages(IEnumerable<uint> implantIds, DateTime startTime, DateTime endTime)
        {
            // The ids are written into the SQL text as a comma-separated list, for example {5, 9}
            // gives "IN (5,9)". Only the times are bound parameters.
            var sql = string.Format(@"SELECT * FROM GeneralMessages WHERE Device_Id IN ({0}) AND Timestamp >= @startTime AND Timestamp <= @endTime", string.Join(",", implantIds));

            return GetGeneralMessages(sql, startTime, endTime);
        }

        /// <summary>
        /// Returns all the DSP human-readable alert messages for the time range specified
        /// </summary>
        private List<GeneralMessage> GetGeneralMessages(string sql, DateTime startTime, DateTime endTime)
        {
            List<GeneralMessage> list = null;

            using (SQLiteCommand cmdQuery = cnnDB.CreateCommand())
            {
                cmdQuery.CommandText = sql;
                // Message timestamps are stored as time_t seconds, so both bounds are converted
                // the same way. Both ends are inclusive.
                cmdQuery.Parameters.Add(DbParam("@startTime", DateTimeUtil.ToTimeT(startTime)));
                cmdQuery.Parameters.Add(DbParam("@endTime", DateTimeUtil.ToTimeT(endTime)));

                using (var reader = cmdQuery.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The list is created lazily, so the caller gets null rather than an empty
                        // list when no row matches. The same applies to the other reader methods.
                        if (list == null)
                        {
                            list = new List<GeneralMessage>();
                        }

                        list.Add(new GeneralMessage()
                        {
                            Time = Convert.ToUInt32(reader["Timestamp"]),
                            MessageCode = Convert.ToUInt16(reader["Message_Code"]),

                            DeviceId = Convert.ToUInt32(reader["Device_Id"]),
                            Message = Convert.ToString(reader["Message"])
                        });
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Inserts an incoming message from the DSP into the queue for writing to the DB
        /// </summary>
        public void InsertDspImplantStats(DspImplantStat dspImplantStat)
        {
            lock (queueLock)
            {
                // As with the other queues, at 1000 staged stats the new stat is dropped and the
                // whole queue is cleared.
                if (dspImplantStatQueue.Count < MAX_STAGED_TELEMETRY) //If we have pending data for our cache or disk is full, don't add more
                {
                    dspImplantStatQueue.Enqueue(dspImplantStat);
                }
                else
                {
                    SystemLogger.Instance.LogError("There are more than {0} DSP stats for this DB; data may be dropped", MAX_STAGED_TELEMETRY);

                    dspImplantStatQueue.Clear();
                }
            }
        }

        /// <summary>
        /// Called by FlushNowLocked while the mutex is held.
        /// Inserts a staged DSP statistic into the database.
        /// </summary>
        private void InsertDspImplantStatDataLocked(DspImplantStat dspImplantStat)
        {
            // This runs only under queueLock from FlushNowLocked, because insertDspImplantStatsCmd
            // is shared between calls.
            this.insertDspImplantStatsCmd.Parameters.Clear();

            insertDspImplantStatsCmd.Parameters.AddWithValue("@ImplantId", dspImplantStat.ImplantId);
            insertDspImplantStatsCmd.Parameters.AddWithValue("@Timestamp", dspImplantStat.Time);

            insertDspImplantStatsCmd.Parameters.AddWithValue("@SensorHeaderGood", dspImplantStat.SensorHeaderGood);
            insertDspImplantStatsCmd.Parameters.AddWithValue("@SensorHeaderBad", dspImplantStat.SensorHeaderBad);

            insertDspImplantStatsCmd.Parameters.AddWithValue("@NetSlotCountGood", dspImplantStat.NetSlotCountGood);
            insertDspImplantStatsCmd.Parameters.AddWithValue("@NetSlotCountBad", dspImplantStat.NetSlotCountBad);
            insertDspImplantStatsCmd.Parameters.AddWithValue("@NetNonSlotGood", dspImplantStat.NetNonSlotGood);
            insertDspImplantStatsCmd.Parameters.AddWithValue("@NetNonSlotBad", dspImplantStat.NetNonSlotBad);

            insertDspImplantStatsCmd.Parameters.AddWithValue("@RetriesRequested", dspImplantStat.RetriesRequested);
            insertDspImplantStatsCmd.Parameters.AddWithValue("@RetriesGood", dspImplantStat.RetriesGood);
            insertDspImplantStatsCmd.Parameters.AddWithValue("@RetriesBad", dspImplantStat.RetriesBad);

            insertDspImplantStatsCmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns all the DSP-computed statistics for the time range specified
        /// </summary>
        public List<DspImplantStat> GetDspImplantStats(DateTime startTime, DateTime endTime)
        {
            var sql = @"SELECT * FROM DspImplantStats WHERE Timestamp >= @startTime AND Timestamp <= @endTime";

            return GetDspImplantStats(sql, startTime, endTime);
        }

        /// <summary>
        /// Returns all the DSP-computed statistics for the time range specified
        /// </summary>
        public List<DspImplantStat> GetDspImplantStats(IEnumerable<uint> implantIds, DateTime startTime, DateTime endTime)
        {
            var sql = string.Format(@"SELECT * FROM DspImplantStats WHERE ImplantId IN ({0}) AND Timestamp >= @startTime AND Timestamp <= @endTime", string.Join(",", implantIds));

            return GetDspImplantStats(sql, startTime, endTime);
        }

        /// <summary>
        /// Returns all the DSP-computed statistics for the time range specified
        /// </summary>
        private List<DspImplantStat> GetDspImplantStats(string sql, DateTime startTime, DateTime endTime)
        {
            List<DspImplantStat> list = null;
            
            using (SQLiteCommand cmdQuery = cnnDB.CreateCommand())
            {
                cmdQuery.CommandText = sql;
                // DSP stat timestamps are time_t seconds, with both bounds inclusive.
                cmdQuery.Parameters.Add(DbParam("@startTime", DateTimeUtil.ToTimeT(startTime)));
                cmdQuery.Parameters.Add(DbParam("@endTime", DateTimeUtil.ToTimeT(endTime)));

                using (var reader = cmdQuery.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (list == null)
                        {
                            list = new List<DspImplantStat>();
                        }

                        var stat = new DspImplantStat()
                        {
                            ImplantId = Convert.ToUInt32(reader["ImplantId"]),
                            Time = Convert.ToUInt32(reader["Timestamp"]),

                            SensorHeaderGood = Convert.ToUInt32(reader["SensorHeaderGood"]),
                            SensorHeaderBad = Convert.ToUInt32(reader["SensorHeaderBad"]),

                            NetSlotCountGood = Convert.ToUInt32(reader["NetSlotCountGood"]),
                            NetSlotCountBad = Convert.ToUInt32(reader["NetSlotCountBad"]),
                            NetNonSlotGood = Convert.ToUInt32(reader["NetNonSlotGood"]),
                            NetNonSlotBad = Convert.ToUInt32(reader["NetNonSlotBad"]),

                            RetriesRequested = Convert.ToUInt32(reader["RetriesRequested"]),
                            RetriesGood = Convert.ToUInt32(reader["RetriesGood"]),
                            RetriesBad = Convert.ToUInt32(reader["RetriesBad"]),
                        };

                        list.Add(stat);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Inserts an incoming message from the implant TRX into the queue for writing to the DB
        /// </summary>
        public void InsertImplantSensorData(TelemetryAssessmentInfo ngMsg)
        {
            lock (queueLock)
            {
                // At 1000 staged rows the new row is dropped and every staged row is cleared.
                if (telemetryInfoQueue.Count < MAX_STAGED_TELEMETRY) //If we have pending data for our cache or disk is full, don't add more
                {
                    telemetryInfoQueue.Enqueue(ngMsg);
                }
                else
                {
                    SystemLogger.Instance.LogError("There are more than {0} rows for this DB; data may be dropped", MAX_STAGED_TELEMETRY);

                    telemetryInfoQueue.Clear();
                }
            }
        }

        /// <summary>
        /// Called by FlushNowLocked while the mutex is held.
        /// Inserts a staged telemetry record into the database.
        /// </summary>
        private void InsertStagedTelemetryDataLocked(TelemetryAssessmentInfo telemInfo)
        {
            this.insertImplantSensorDataCmd.Parameters.Clear();

            insertImplantSensorDataCmd.Parameters.AddWithValue("@ImplantId", telemInfo.ImplantId);
            insertImplantSensorDataCmd.Parameters.AddWithValue("@Timestamp", telemInfo.Time);
            insertImplantSensorDataCmd.Parameters.AddWithValue("@TrxBeaconId", telemInfo.TrxBeaconId);
            insertImplantSensorDataCmd.Parameters.AddWithValue("@ImplantRssi", telemInfo.ImplantRssi);

            // Trx must hold at least three entries; indexes 0 to 2 are read unconditionally.
            insertImplantSensorDataCmd.Parameters.AddWithValue("@Trx1", telemInfo.Trx[0].TrxData);
            insertImplantSensorDataCmd.Parameters.AddWithValue("@Trx1Rssi", telemInfo.Trx[0].TrxRssi);
            insertImplantSensorDataCmd.Parameters.AddWithValue("@Trx2", telemInfo.Trx[1].TrxData);
            insertImplantSensorDataCmd.Parameters.AddWithValue("@Trx2Rssi", telemInfo.Trx[1].TrxRssi);
            insertImplantSensorDataCmd.Parameters.AddWithValue("@Trx3", telemInfo.Trx[2].TrxData);
            insertImplantSensorDataCmd.Parameters.AddWithValue("@Trx3Rssi", telemInfo.Trx[2].TrxRssi);

            insertImplantSensorDataCmd.Parameters.AddWithValue("@RetryCounts", telemInfo.RetryCounts);
            insertImplantSensorDataCmd.Parameters.AddWithValue("@TxOnTime", telemInfo.TxOnTime);
            insertImplantSensorDataCmd.Parameters.AddWithValue("@RxOnTime", telemInfo.RxOnTime);
            insertImplantSensorDataCmd.Parameters.AddWithValue("@ActiveOnTime", telemInfo.ActiveOnTime);
            insertImplantSensorDataCmd.Parameters.AddWithValue("@StandbyOnTime", telemInfo.StandbyOnTime);

            insertImplantSensorDataCmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the min and max timestamps of ImplantSensorData found in the shard file for the specified time range
        /// </summary>
        public Tuple<DateTime?, DateTime?> GetImplantSensorDataTimes(DateTime startTime, DateTime endTime)
        {
            // An aggregate always returns exactly one row. With no matching data, MIN and MAX are
            // NULL instead of the row being absent.
            var sql = @"SELECT MIN(Timestamp),MAX(Timestamp) FROM ImplantSensorData WHERE Timestamp >= @startTime AND Timestamp <= @endTime";

            return GetImplantSensorDataTimes(sql, startTime, endTime);
        }

        /// <summary>
        /// Returns the min and max timestamps of ImplantSensorData found in the shard file for the specified time range
        /// </summary>
        public Tuple<DateTime?, DateTime?> GetImplantSensorDataTimes(IEnumerable<uint> implantIds, DateTime startTime, DateTime endTime)
        {
            var sql = string.Format(@"SELECT MIN(Timestamp),MAX(Timestamp) FROM ImplantSensorData WHERE ImplantId IN ({0}) AND Timestamp >= @startTime AND Timestamp <= @endTime", string.Join(",", implantIds));

            return GetImplantSensorDataTimes(sql, startTime, endTime);
        }

        /// <summary>
        /// Returns the min and max timestamps of ImplantSensorData found in the shard file for the specified time range
        /// </summary>
        private Tuple<DateTime?, DateTime?> GetImplantSensorDataTimes(string sql, DateTime startTime, DateTime endTime)
        {
            DateTime minT;
            DateTime maxT;

            using (SQLiteCommand cmdQuery = cnnDB.CreateCommand())
            {
                cmdQuery.CommandText = sql;
                cmdQuery.Parameters.Add(DbParam("@startTime", DateTimeUtil.ToTimeT(startTime)));
                cmdQuery.Parameters.Add(DbParam("@endTime", DateTimeUtil.ToTimeT(endTime)));

                using (var reader = cmdQuery.ExecuteReader())
                {
                    // Checking for DBNull tells "no matching rows" apart from real values. If both
                    // values are present, MAX is non-null whenever MIN is.
                    if (reader.Read() && reader[0].GetType() != typeof(System.DBNull)) //At least one row
                    {
                        // The stored seconds are converted back to DateTime here, unlike the list
                        // readers, which return raw seconds.
                        uint minTime = Convert.ToUInt32(reader[0]);
                        uint maxTime = Convert.ToUInt32(reader[1]);
                        minT = DateTimeUtil.ToDateTime(minTime);
                        maxT = DateTimeUtil.ToDateTime(maxTime);
                    }
                    else
                    {
                        // Returns (null, null) both for an empty range and when no row could be
                        // read.
                        return new Tuple<DateTime?, DateTime?>(null, null); //Empty or error
                    }
                }
            }

            return new Tuple<DateTime?, DateTime?>(minT, maxT);
        }

        /// <summary>
        /// Returns the telemetry in this shard for the time range specified
        /// </summary>
        public List<TelemetryAssessmentInfo> GetImplantSensorData(DateTime startTime, DateTime endTime)
        {
            var sql = @"SELECT * FROM ImplantSensorData WHERE Timestamp >= @startTime AND Timestamp <= @endTime";

            return GetImplantSensorData(sql, startTime, endTime);
        }

        /// <summary>
        /// Returns the telemetry in this shard for the time range specified
        /// </summary>
        public List<TelemetryAssessmentInfo> GetImplantSensorData(IEnumerable<uint> implantIds, DateTime startTime, DateTime endTime)
        {
            var sql = string.Format(@"SELECT * FROM ImplantSensorData WHERE ImplantId IN ({0}) AND Timestamp >= @startTime AND Timestamp <= @endTime", string.Join(",", implantIds));

            return GetImplantSensorData(sql, startTime, endTime);
        }

        /// <summary>
        /// Returns the telemetry in this shard for the time range specified
        /// </summary>
        private List<TelemetryAssessmentInfo> GetImplantSensorData(string sql, DateTime startTime, DateTime endTime)
        {
            List<TelemetryAssessmentInfo> telems = null;

            using (SQLiteCommand cmdQuery = cnnDB.CreateCommand())
            {
                cmdQuery.CommandText = sql;
                cmdQuery.Parameters.Add(DbParam("@startTime", DateTimeUtil.ToTimeT(startTime)));
                cmdQuery.Parameters.Add(DbParam("@endTime", DateTimeUtil.ToTimeT(endTime)));

                using (var reader = cmdQuery.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (telems == null)
                        {
                            telems = new List<TelemetryAssessmentInfo>();
                        }

                        // TrxRssiInfo elements are assigned in place without construction, so it
                        // is a value type. The array always has exactly three slots, matching Trx1
                        // to Trx3.
                        TrxRssiInfo[] trxs = new TrxRssiInfo[3];
                        trxs[0].TrxData = Convert.ToByte(reader["Trx1"]);
                        trxs[0].TrxRssi = Convert.ToByte(reader["Trx1Rssi"]);
                        trxs[1].TrxData = Convert.ToByte(reader["Trx2"]);
                        trxs[1].TrxRssi = Convert.ToByte(reader["Trx2Rssi"]);
                        trxs[2].TrxData = Convert.ToByte(reader["Trx3"]);
                        trxs[2].TrxRssi = Convert.ToByte(reader["Trx3Rssi"]);

                        TelemetryAssessmentInfo telem = new TelemetryAssessmentInfo()
                        {
                            ImplantId = Convert.ToUInt32(reader["ImplantId"]),
                            Time = Convert.ToUInt32(reader["Timestamp"]),
                            TrxBeaconId = Convert.ToByte(reader["TrxBeaconId"]),
                            ImplantRssi = Convert.ToByte(reader["ImplantRssi"]),
                            Trx = trxs,

                            RetryCounts = Convert.ToUInt16(reader["RetryCounts"]),
                            TxOnTime = (uint)Convert.ToInt32(reader["TxOnTime"]),
                            RxOnTime = (uint)Convert.ToInt32(reader["RxOnTime"]),
                            ActiveOnTime = (uint)Convert.ToInt32(reader["ActiveOnTime"]),
                            StandbyOnTime = (uint)Convert.ToInt32(reader["StandbyOnTime"])
                        };

                        telems.Add(telem);
                    }
                }
            }

            return telems;
        }

        /// <summary>
        /// Inserts the configuration into the database if it differs from the latest recorded one
        /// </summary>
        public void UpdateConfigurationIfChanged(DateTime dateTime, string newConfigXml)
        {
            // Configuration writes bypass the queues and the timer. They are executed immediately
            // on the caller's thread.
            var previous = GetLatestConfiguration();

            if (null != previous)
            {
                // An exact string comparison is used, so any textual difference, including
                // whitespace, produces a new row. The very first configuration is always inserted.
                if (previous.Item2.Equals(newConfigXml))
                {
                    return; //No change, no log to do
                }
            }

            InsertConfigXmlLocked(dateTime, newConfigXml);
        }

        /// <summary>
        /// Returns the number of configuration records; useful for asserting whether any records are present
        /// </summary>
        public long ReadNumOfConfigurationRows()
        {
            long lengthConfig = 0;

            using (SQLiteCommand cmd = cnnDB.CreateCommand())
            {
                cmd.CommandText = @"SELECT COUNT(*) FROM Configuration";

                SQLiteDataReader reader = cmd.ExecuteReader();

                if (reader.Read())
                {
                    // The column is read by its generated name "COUNT(*)". Renaming or aliasing
                    // the expression in the SQL would require changing this key.
                    lengthConfig = Convert.ToInt64(reader["COUNT(*)"]);
                }

                reader.Close();
            }

            return lengthConfig;
        }

        /// <summary>
        /// Returns the XML string representing what the device configuration was at the given time
        /// </summary>
        public Tuple<DateTime, string> GetConfigurationAt(DateTime time)
        {
            List<Tuple<DateTime, string>> configs = new List<Tuple<DateTime, string>>();

            //Query DB for all configuration data ordered by time 
            using (SQLiteCommand cmd = cnnDB.CreateCommand())
            {
                // Newest first, so the first row at or before the requested time is the
                // configuration in force then.
                cmd.CommandText = @"SELECT * FROM Configuration ORDER BY Timestamp DESC";

                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        configs.Add(new Tuple<DateTime, string>(new DateTime(Convert.ToInt64(reader["Timestamp"])),
                            Convert.ToString(reader["ConfigXml"])));
                    }
                }
            }

            foreach (var config in configs)
            {
                //If we find a time that is less than the time at the current row,
                //return it because the last recorded time indicates which configuration is appropriate for the given time
                if (time >= config.Item1)
                {
                    return config;
                }
            }

            // Returns null when the requested time is earlier than every recorded configuration,
            // or when none exist.
            return null;
        }

        /// <summary>
        /// Returns the latest XML string representing what the device configuration is today
        /// </summary>
        public Tuple<DateTime, string> GetLatestConfiguration()
        {
            // Counting first avoids reading columns from an empty result below, where the Read
            // result is not checked.
            if (ReadNumOfConfigurationRows() == 0)
            {
                return null;
            }

            DateTime dt;
            string retVal;

            using (SQLiteCommand cmd = cnnDB.CreateCommand())
            {
                cmd.CommandText = @"SELECT * FROM Configuration ORDER BY Timestamp DESC LIMIT 1";

                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    bool exists = reader.Read();
                    dt = new DateTime(Convert.ToInt64(reader["Timestamp"]));
                    retVal = Convert.ToString(reader["ConfigXml"]);
                }
            }

            return new Tuple<DateTime, string>(dt, retVal);
        }

        /// <summary>
        /// Returns the XML string representing what the device configuration was within the given time range
        /// </summary>
        public List<Tuple<DateTime, string>> GetConfigurations(DateTime startTime, DateTime endTime)
        {
            var results = new List<Tuple<DateTime, string>>();

            using (SQLiteCommand cmd = cnnDB.CreateCommand())
            {
                cmd.CommandText = @"SELECT * FROM Configuration ORDER BY Timestamp DESC";

                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Configuration timestamps are DateTime ticks, not time_t seconds, so the
                        // range is compared in .NET rather than in SQL.
                        var timestamp = new DateTime(Convert.ToInt64(reader["Timestamp"]));
                        var setting = Convert.ToString(reader["ConfigXml"]);

                        // The start is inclusive and the end exclusive, unlike the time_t readers,
                        // which include both ends.
                        if (startTime <= timestamp && timestamp < endTime)
                        {
                            results.Add(new Tuple<DateTime, string>(timestamp, setting));
                        }
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Called by UpdateConfigurationIfChanged()
        /// </summary>
        private void InsertConfigXmlLocked(DateTime now, string configXml)
        {
            this.insertConfigurationCmd.Parameters.Clear();

            // The timestamp is stored as ticks, which the configuration readers expect.
            insertConfigurationCmd.Parameters.AddWithValue("@Timestamp", now.Ticks);
            insertConfigurationCmd.Parameters.AddWithValue("@ConfigXml", configXml);
            insertConfigurationCmd.Parameters.AddWithValue("@Comment", DBNull.Value);

            insertConfigurationCmd.ExecuteNonQuery();
        }

        public void StartTransaction()
        {
            // BEGIN fails if a transaction is already open on this connection. Callers must pair
            // this with EndTransaction and must not overlap it with FlushNowLocked.
            this.beginTransactionCmd.ExecuteNonQuery();
        }

        public void EndTransaction()
        {
            this.endTransactionCmd.ExecuteNonQuery();
        }

        private static string LoadSqlResourceFile(string name)
        {
            // The resource name is the namespace plus ".Sql." plus the file name, so the script
            // must be embedded under the Sql folder of this namespace.
            string resPath = typeof(TelemetryDatabaseShard).Namespace + ".Sql." + name;

            Stream resFile = Assembly.GetExecutingAssembly().GetManifestResourceStream(resPath);

            if (null == resFile)
            {
                throw new FileNotFoundException(name);
            }

            string sqlRes = new StreamReader(resFile).ReadToEnd();
            resFile.Close();

            return sqlRes;
        }

        private static SQLiteParameter DbParam(string paramName, object paramVal)
        {
            // Null and empty strings both become SQL NULL.
            if (paramVal == null)
            {
                return new SQLiteParameter(paramName, DBNull.Value);
            }

            string strParamVal = paramVal as string;

            if (null != strParamVal)
            {
                if (string.IsNullOrEmpty(strParamVal)) //Some logic doesn't like empty strings, but translates them into 0x0 just fine
                {
                    return new SQLiteParameter(paramName, DBNull.Value);
                }
            }

            if (paramVal is byte[])
            {
                // Byte arrays are bound explicitly as Binary so they are stored as BLOBs.
                return new SQLiteParameter(paramName, System.Data.DbType.Binary)
                {
                    Value = paramVal
                };
            }

            return new SQLiteParameter(paramName, paramVal);
        }

        /// <summary>
        /// Runs an arbitrary query against this shard of data
        /// </summary>
        public IEnumerable<Dictionary<string, string>> ExecuteQuery(string sqlQuery)
        {
            // This is an iterator: the query runs only when enumeration starts. The command and
            // reader stay open until enumeration ends or the enumerator is disposed.
            using (SQLiteCommand cmdQuery = cnnDB.CreateCommand())
            {
                cmdQuery.CommandText = sqlQuery;

                using (var reader = cmdQuery.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new Dictionary<string, string>(); //We return a collection of rows, where each row is a bunch of column names mapped to their corresponding values

                        // GetValues returns a name/value collection, so enumerating it yields
                        // column names. Each value is looked up by name, and every value comes
                        // back as a string.
                        var sqlResultVals = reader.GetValues();

                        foreach (var colNameObject in Enumerable.Cast<object>(sqlResultVals))
                        {
                            var colNameString = colNameObject.ToString();

                            row[colNameString] = sqlResultVals[colNameString];
                        }

                        // Rows are produced one at a time; nothing is buffered. Enumerating twice
                        // runs the query twice.
                        yield return row;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the SQLite "data source" connection string for the TelemetryDatabaseShard with file name 'path'
        /// </summary>
        public static string GetConnectionString(string path)
        {
            // The path must be at least two characters long, or Substring throws. A path starting
            // with two backslashes gets two more prepended, so it begins with four.
            if (path.Substring(0,2) == "\\\\")
            {
                path = @"\\" + path;
            }

            var builder = new SQLiteConnectionStringBuilder()
                {
                    DataSource = path,
                    DefaultTimeout = 30 //Wait 30 seconds before concluding there's a deadlock
                };

            return builder.ToString();
        }

        /// <summary>
        /// Writes Queued Telemetry Data to this Shared DB File - will return within a few seconds if still working on a previous task
        /// </summary>
        /// <param name="flushAll">if flushAll, blocks and waits until all data in queue is flushed</param>
        /// <returns>Returns the last Task</returns>
        public Task<int> Flush(bool flushAll = false)
        {
            // While a flush is still running, its task is returned unchanged. Records queued after
            // it took the lock wait for the next flush.
            if (lastFlushTask != null)
            {
                if (!lastFlushTask.IsCanceled && !lastFlushTask.IsCompleted && !lastFlushTask.IsFaulted)
                {
                    return lastFlushTask; //If we only want to flush what we have, but the last Task is still working, return and don't waste time or memory starting new Tasks
                }
            }

            // The flush runs on the thread pool. Its result is the number of telemetry rows
            // written, not counting DSP stats or messages.
            lastFlushTask = Task.Run(() => FlushNowLocked());
            
            return lastFlushTask;
        }

        /// <summary>
        /// Immediately writes any outstanding data to this data file's SQLite DB; blocks for disk IO
        /// </summary>
        private void FlushNow()
        {
            if (lastFlushTask != null)
            {
                if (!lastFlushTask.IsCanceled && !lastFlushTask.IsCompleted && !lastFlushTask.IsFaulted)
                {
                    // Waiting first guarantees that the Flush call below starts a fresh task. That
                    // task also picks up records queued while the previous one ran.
                    lastFlushTask.Wait(); //If the last Task is already working, wait until it's done (briefly)
                }
            }

            Task.WaitAll(new Task[] { Flush(true) }); //Now the last Task has finished, and we'll wait here for the new one we just started to finish
        }

        /// <summary>
        /// Async Blocking; Locks Memory and Writes records to disk
        /// </summary>
        /// <returns>The number of telemetry records written</returns>
        private int FlushNowLocked()
        {
            int numRecordsWritten = 0;
            // The transaction starts before queueLock is taken. All three queues therefore commit
            // together at EndTransaction, which also runs if an insert throws.
            StartTransaction(); //we must manually control the transaction for performance purposes

            try
            {
                //Lock our memory structures long enough to commit the changes to the DB
                lock (queueLock)
                {
                    // Telemetry is written first, then DSP stats, then messages; only the telemetry
                    // loop is counted.
                    while (telemetryInfoQueue.Count > 0)
                    {
                        var telemInfo = telemetryInfoQueue.Dequeue();
                        InsertStagedTelemetryDataLocked(telemInfo);
                        ++numRecordsWritten;
                    }

                    while (dspImplantStatQueue.Count > 0)
                    {
                        var dspStat = dspImplantStatQueue.Dequeue();
                        InsertDspImplantStatDataLocked(dspStat);
                    }

                    while (generalMessageQueue.Count > 0)
                    {
                        var generalMessage = generalMessageQueue.Dequeue();
                        InsertStagedGeneralMessageLocked(generalMessage);
                    }
                }
            }
            finally
            {
                EndTransaction();
            }

            return numRecordsWritten;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is stopped before the final flush, so no timer flush can start after
                // the connection is closed.
                flushTimer.Enabled = false;
                flushTimer.Close();

                // This blocks until all staged records are committed, so nothing queued before
                // Dispose is lost.
                FlushNow();

                // The connection is closed last, after the final flush has used it.
                ClosePreviousShard();
            }
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Timer-event method to push queue data to the database
        /// </summary>
        private void FlushTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The returned task is not awaited. Exceptions from a timer flush stay on the task and
            // are not raised here.
            var task = Flush(); //Use the most-recently-present task in a manner that resists blocking
        }
    }
}
