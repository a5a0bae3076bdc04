using EVRALIX.Common;
using EVRALIX.Common.Logging;
using EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using static EVRALIX.ZALSAVIO.TruSense.AssessmentTransformer.TelemetryDatabaseShard;

namespace EVRALIX.ZALSAVIO.TruSense.AssessmentTransformer
{
    /// <summary>
    /// Represents a telemetry database.
    /// NOTE: All methods deal with time.  The time associated with shards, configs, packets etc. is device time.
    /// </summary>
    public class TelemetryDatabase :
        IDisposable
    {
        #region Constructors

        /// <summary>
        /// Creates/updates a telemetry database of all data in the path provided.
        /// </summary>
        /// <param name="baseFolderPath">The base folder path where the databases will be updated. Existing files will be read and validated against. If no path is provided, the default path will be used.</param>
        /// <remarks>The default path for systems.db is EVRALIX.Common.SystemUtil. New databases created will be within a folder called "assmnts" in the same location as systems.db.</remarks>
        public TelemetryDatabase(string baseFolderPath = null)
        {
            // The base path must already exist, because File.GetAttributes throws for a missing
            // path before any shard is opened.
            SystemLogger.Instance.LogInfo("TelemetryDatabase opened");
            // With no argument, the system root data folder is the base, and shard files are
            // looked for in its "assmnts" subfolder.
            _baseFolderPath = baseFolderPath ?? SystemUtil.GetSystemRootDataFolder();

            // The base path may point to a single database file or to a folder of shard files.
            if ((File.GetAttributes(_baseFolderPath) & FileAttributes.Directory) != FileAttributes.Directory)
            {
                // A file that cannot be opened as a shard is logged and left out, so the database
                // then starts with no shards.
                try
                {
                    var shard = new TelemetryDatabaseShard(_baseFolderPath);
                    // Shards are keyed by their own StartTime. A second file with the same start
                    // time replaces the first in the map.
                    _telemetryShards[shard.StartTime] = shard;
                }

                catch (Exception ex)
                {
                    SystemLogger.Instance.LogError("Unable to open TelemetryDatabase in file {0}:{1}", _baseFolderPath, ex);
                }
            }
            else
            {
                // The folder is created up front so that the file listing below and later shard
                // creation have a place to work in.
                if (!Directory.Exists(TelemetryAssessmentFolderPath))
                {
                    Directory.CreateDirectory(TelemetryAssessmentFolderPath);
                }

                // Only files ending in ".db" are loaded. Each one that fails to open is logged and
                // skipped, and loading carries on with the rest.
                foreach (var file in Directory.GetFiles(TelemetryAssessmentFolderPath, string.Format("*.{0}", TelemetryDatabaseSuffix)))
                {
                    try
                    {
                        var shard = new TelemetryDatabaseShard(file);
                        _telemetryShards[shard.StartTime] = shard;
                    }

                    catch (Exception ex)
                    {
                        SystemLogger.Instance.LogError("Unable to open TelemetryDatabase in file {0}:{1}", file, ex);
                    }
                }
            }
        }
        #endregion Constructors

        #region Methods

        #region Public Methods

        /// <summary>
        /// Inserts device configuration for a given time if the config is not the same as the latest configuration in the database.
        /// </summary>
        /// <param name="timestamp">The timestamp of the configuration.</param>
        /// <param name="newConfiguration">A JSON string containing the new configuration.</param>
        /// <seealso cref="InsertConfigurationIfChanged" />
        public void InsertConfigurationIfChanged(DateTime timestamp, string newConfiguration)
        {
            // The value is stored before the null check, so a null configuration also clears the
            // remembered value.
            Configuration = newConfiguration;

            //If no new configuration, skip it
            if (Configuration == null)
            {
                return;
            }

            // If no shard covers the time, we will create a new shard/file for it.
            var currentShard = GetCurrentShard(timestamp);

            // Send the new configuration to the shard.
            currentShard.UpdateConfigurationIfChanged(timestamp, newConfiguration);
        }

        /// <summary>
        /// Gets the latest device configuration that has been recorded.
        /// </summary>
        /// <returns>A tuple consisting of the time the configuration was recorded (timestamp) and a JSON string containing the device configuration.</returns>
        public Tuple<DateTime, string> GetLatestConfiguration()
        {
            // Gets the latest(most recently persisted in time) config shard
            var currentShard = GetMostRecentShard();

            // This is null only when no shard has been loaded or created yet.
            if (currentShard == null)
            {
                return null;
            }

            return currentShard.GetLatestConfiguration();
        }

        /// <summary>
        /// Retrieves the most recent configuration at a given point in time.
        /// </summary>
        /// <param name="time">The time to search for</param>
        /// <returns>A tuple consisting of the time the configuration was recorded (timestamp) and a JSON string containing the device configuration.</returns>
        /// <seealso cref="GetConfigurations()" />
        /// <seealso cref="GetConfigurations(DateTime, DateTime)" />
        public Tuple<DateTime, string> GetConfigurationAt(DateTime time)
        {
            // Take the shard start times up to the given time; the last one belongs to the shard holding that time
            var iterableTimestampShardMap = _telemetryShards.Keys.TakeWhile(shardStartTime => shardStartTime <= time);

            // MinValue marks that no shard starts at or before the time.
            DateTime configTimestamp = DateTime.MinValue;

            // Only the last key yielded matters, which is the latest start not after the time.
            foreach (var item in iterableTimestampShardMap)
            {
                configTimestamp = item;
            }

            // If the time is earlier than every shard start, there is no configuration to report.
            if (configTimestamp == DateTime.MinValue)
            {
                return null;
            }

            TelemetryDatabaseShard candidateShard;

            lock (_syncLock)
            {
                candidateShard = _telemetryShards[configTimestamp];
            }

            // The shard decides which of its records is in effect at the time. Configurations in
            // earlier shards are not consulted here.
            return candidateShard.GetConfigurationAt(time);
        }

        /// <summary>
        /// Gets all device configurations between the given start and end times (inclusive).
        /// </summary>
        /// <param name="startTime">The start time.</param>
        /// <param name="endTime">The end time.</param>
        /// <returns>A Tuple (time, deviceConfiguration as JSON string)</returns>
        /// <seealso cref="GetConfigurations()" />
        public List<Tuple<DateTime, string>> GetConfigurations(DateTime startTime, DateTime endTime)
        {
            var configurations = new List<Tuple<DateTime, string>>();

            // A shard is queried only if its span overlaps the range. The results are appended in
            // ascending order of shard start time.
            foreach (var dbFile in QueryForShards(startTime, endTime))
            {
                var fileConfigurations = dbFile.GetConfigurations(startTime, endTime);

                // If there are no configurations in the timeline, we will get a null value for this result
                if (fileConfigurations != null)
                {
                    configurations.AddRange(fileConfigurations);
                }
            }

            return configurations;
        }

        /// <summary>
        /// Gets all device configurations between the start of the persisted telemetry configurations to the end.
        /// </summary>
        /// <returns>System timestamp, Device Configuration JSON tuple, List</returns>
        /// <seealso cref="GetConfigurations(DateTime, DateTime)" />
        public List<Tuple<DateTime, string>> GetConfigurations()
        {
            // The range runs from the start of the earliest shard to the end of the latest shard,
            // so it covers every file's span.
            return GetConfigurations(GetFirstSensorDataTime(), GetLastSensorDataTime());
        }

        /// <summary>
        /// Inserts DSP stats to the database.
        /// </summary>
        /// <param name="dspImplantStat">The DspImplantStat to insert.</param>
        /// <seealso cref="GetDspImplantStats(DateTime, DateTime)" />
        /// <seealso cref="GetDspImplantStats(uint, DateTime, DateTime)" />
        /// <seealso cref="GetDspImplantStats(IList&lt;uint&gt;, DateTime, DateTime)" />
        public void InsertDspImplantStats(DspImplantStat dspImplantStat)
        {
            // The record's own device time picks the weekly file it is written to, not the time it
            // arrives.
            DateTime time = dspImplantStat.Time.ToDateTime();

            var currentShard = GetCurrentShard(time);

            currentShard.InsertDspImplantStats(dspImplantStat);
        }

        /// <summary>
        /// Gets the DSP stats for a given time range.
        /// </summary>
        /// <param name="startTime">The start time.</param>
        /// <param name="endTime">The end time.</param>
        /// <returns>A list of DspImplantStat values.</returns>
        /// <seealso cref="GetDspImplantStats(IList&lt;uint&gt;, DateTime, DateTime)" />
        /// <seealso cref="GetDspImplantStats(uint, DateTime, DateTime)" />
        public List<DspImplantStat> GetDspImplantStats(DateTime startTime, DateTime endTime)
        {
            List<DspImplantStat> rv = new List<DspImplantStat>();

            foreach (var dbFile in QueryForShards(startTime, endTime))
            {
                var fileDspImplantStats = dbFile.GetDspImplantStats(startTime, endTime);

                // If there are no records in the timeline, we will get a null value for this result
                if (fileDspImplantStats != null)
                {
                    rv.AddRange(fileDspImplantStats);
                }
            }

            return rv;
        }

        /// <summary>
        /// Gets the DSP stats for a single implant ID and a given time range.
        /// </summary>
        /// <param name="implantId">The ID of the implant.</param>
        /// <param name="startTime">The start time.</param>
        /// <param name="endTime">The end time.</param>
        /// <returns></returns>
        /// <seealso cref="DspImplantStat"/>
        /// <seealso cref="GetDspImplantStats(IList&lt;uint&gt;, DateTime, DateTime)" />
        /// <seealso cref="GetDspImplantStats(DateTime, DateTime)" />
        public List<DspImplantStat> GetDspImplantStats(uint implantId, DateTime startTime, DateTime endTime)
        {
            return GetDspImplantStats(new[] { implantId }, startTime, endTime);
        }

        /// <summary>
        /// Gets the DSP stats for a list of implant IDs and a given time range.
        /// </summary>
        /// <param name="implantIds">The implant identifiers.</param>
        /// <param name="startTime">The start time.</param>
        /// <param name="endTime">The end time.</param>
        /// <returns></returns>
        /// <seealso cref="DspImplantStat"/>
        /// <seealso cref="GetDspImplantStats(uint, DateTime, DateTime)" />
        /// <seealso cref="GetDspImplantStats(DateTime, DateTime)" />
        public List<DspImplantStat> GetDspImplantStats(IList<uint> implantIds, DateTime startTime, DateTime endTime)
        {
            List<DspImplantStat> rv = new List<DspImplantStat>();

            foreach (var dbFile in QueryForShards(startTime, endTime))
            {
                var fileInfo = dbFile.GetDspImplantStats(implantIds, startTime, endTime);

                // If there are no records in the timeline, we will get a null value for this result
                if (fileInfo != null)
                {
                    rv.AddRange(fileInfo);
                }
            }

            return rv;
        }

        /// <summary>
        /// Gets the timestamp of the first sensor data telemetry message in the database.
        /// </summary>
        /// <returns>The timestamp of the first sensor data telemetry message in the database.</returns>
        /// <seealso cref="GetLastSensorDataTime" />
        public DateTime GetFirstSensorDataTime()
        {
            // This is the StartTime of the earliest shard file, not the time of its first stored
            // record. With no shards, DateTime.MinValue is returned.
            var shard = GetLeastRecentPersistedShard();
            return shard == null ? DateTime.MinValue : shard.StartTime;
        }

        /// <summary>
        /// Gets the timestamp of the last sensor data telemetry in the database.
        /// </summary>
        /// <returns>The timestamp of the last sensor data telemetry in the database.</returns>
        /// <seealso cref="GetFirstSensorDataTime" />
        public DateTime GetLastSensorDataTime()
        {
            // This is the EndTime of the shard with the latest start, not the time of its last
            // stored record. With no shards, DateTime.MinValue is returned.
            var shard = GetMostRecentShard();
            return shard == null ? DateTime.MinValue : shard.EndTime;
        }

        /// <summary>
        /// Gets the earliest time that an implant has received stim and the last time it received stim within a specified time frame.
        /// </summary>
        /// <param name="startTime">The start time.</param>
        /// <param name="endTime">The end time.</param>
        /// <returns>A Tuple contains a start time and an end time</returns>
        /// <seealso cref="GetImplantSensorDataStartEndTimesBetweenTwoTimes(uint, DateTime, DateTime)" />
        public Tuple<DateTime?, DateTime?> GetImplantSensorDataStartEndTimesBetweenTwoTimes(DateTime startTime, DateTime endTime)
        {
            // When the start is after the end, this returns null rather than an empty list.
            List<TelemetryDatabaseShard> shards = QueryForShards(startTime, endTime);

            // The sentinels start at the opposite extremes so that the first non-null result
            // always replaces them. If no shard overlaps the range, the sentinels are returned as
            // they are, with start MaxValue and end MinValue.
            var iStartTime = DateTime.MaxValue;
            var iEndTime = DateTime.MinValue;

            foreach (var shard in shards)
            {
                var res = shard.GetImplantSensorDataTimes(startTime, endTime);

                // Only the start is tested. The end is taken to be non-null whenever the start is.
                if (res.Item1 != null)
                {
                    if (res.Item1 < iStartTime)
                    {
                        iStartTime = (DateTime)res.Item1;
                    }

                    if (res.Item2 > iEndTime)
                    {
                        iEndTime = (DateTime)res.Item2;
                    }
                }
            }

            // Shards without data in the range are skipped. The answer is (null, null) only when
            // no overlapping shard had times.
            return iStartTime == DateTime.MaxValue && shards.Count > 0
                ? new Tuple<DateTime?, DateTime?>(null, null)
                : new Tuple<DateTime?, DateTime?>(iStartTime, iEndTime);
        }

        /// <summary>
        /// Gets the earliest time that an implant or list of implants have received stim and the last time it received stim within a specified time frame.
        /// </summary>
        /// <param name="implantId">The implant ID.</param>
        /// <param name="startTime">The start time.</param>
        /// <param name="endTime">The end time.</param>
        /// <returns>A Tuple contains a start time and an end time</returns>
        public Tuple<DateTime?, DateTime?> GetImplantSensorDataStartEndTimesBetweenTwoTimes(uint implantId, DateTime startTime, DateTime endTime)
        {
            // A single ID is wrapped in an array so that the list overload does all the work.
            return GetImplantSensorDataStartEndTimesBetweenTwoTimes(new[] { implantId }, startTime, endTime);
        }

        /// <summary>
        /// Gets the earliest time that an implant or list of implants have received stim and the last time it received stim within a specified time frame.
        /// </summary>
        /// <param name="implantIds">The implant identifiers.</param>
        /// <param name="startTime">The start time.</param>
        /// <param name="endTime">The end time.</param>
        /// <returns>A Tuple contains a start time and an end time</returns>
        public Tuple<DateTime?, DateTime?> GetImplantSensorDataStartEndTimesBetweenTwoTimes(IList<uint> implantIds, DateTime startTime, DateTime endTime)
        {
            List<TelemetryDatabaseShard> shards = QueryForShards(startTime, endTime);

            // These sentinels and the (null, null) result behave exactly as in the overload
            // without implant IDs.
            var iStartTime = DateTime.MaxValue;
            var iEndTime = DateTime.MinValue;

            foreach (var shard in shards)
            {
                var res = shard.GetImplantSensorDataTimes(implantIds, startTime, endTime);

                if (res.Item1 != null)
                {
                    if (res.Item1 < iStartTime)
                    {
                        iStartTime = (DateTime)res.Item1;
                    }

                    if (res.Item2 > iEndTime)
                    {
                        iEndTime = (DateTime)res.Item2;
                    }
                }
            }

            // Overlapping shards with no matching data for these implants are skipped.
            return iStartTime == DateTime.MaxValue && shards.Count > 0
                ? new Tuple<DateTime?, DateTime?>(null, null)
                : new Tuple<DateTime?, DateTime?>(iStartTime, iEndTime);
        }

        /// <summary>
        /// Inserts the implant sensor data.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        public void InsertImplantSensorData(TelemetryAssessmentInfo msg)
        {
            // The message's device time chooses the shard. A new weekly file is made if no shard
            // covers that time.
            var time = msg.Time.ToDateTime();

            var currentShard = GetCurrentShard(time);

            currentShard.InsertImplantSensorData(msg);
        }

        /// <summary>
        /// Gets the implant sensor data.
        /// </summary>
        /// <param name="startTime">The start time.</param>
        /// <param name="endTime">The end time.</param>
        /// <returns></returns>
        public List<TelemetryAssessmentInfo> GetImplantSensorData(DateTime startTime, DateTime endTime)
        {
            List<TelemetryAssessmentInfo> rv = new List<TelemetryAssessmentInfo>();

            foreach (var dbFile in QueryForShards(startTime, endTime))
            {
                var fileInfo = dbFile.GetImplantSensorData(startTime, endTime);

                // If there are no records in the timeline, we will get a null value for this result
                if (fileInfo != null)
                {
                    rv.AddRange(fileInfo);
                }
            }

            return rv;
        }

        /// <summary>
        /// Gets the implant sensor data.
        /// </summary>
        /// <param name="implantId">The implant identifier.</param>
        /// <param name="startTime">The start time.</param>
        /// <param name="endTime">The end time.</param>
        /// <returns></returns>
        public List<TelemetryAssessmentInfo> GetImplantSensorData(uint implantId, DateTime startTime, DateTime endTime)
        {
            return GetImplantSensorData(new[] { implantId }, startTime, endTime);
        }

        /// <summary>
        /// Gets the implant sensor data.
        /// </summary>
        /// <param name="implantIds">The device identifier.</param>
        /// <param name="startTime">The start time.</param>
        /// <param name="endTime">The end time.</param>
        /// <returns></returns>
        public List<TelemetryAssessmentInfo> GetImplantSensorData(IList<uint> implantIds, DateTime startTime, DateTime endTime)
        {
            List<TelemetryAssessmentInfo> rv = new List<TelemetryAssessmentInfo>();

            foreach (var dbFile in QueryForShards(startTime, endTime))
            {
                var fileInfo = dbFile.GetImplantSensorData(implantIds, startTime, endTime);

                // If there are no records in the timeline, we will get a null value for this result
                if (fileInfo != null)
                {
                    rv.AddRange(fileInfo);
                }
            }

            return rv;
        }

        /// <summary>
        /// Inserts a general message.
        /// </summary>
        /// <param name="msg">The msg.</param>
        public void InsertGeneralMessage(GeneralMessage msg)
        {
            // The device time of the message chooses the shard it is written to, in the same way
            // as for sensor data.
            var time = msg.Time.ToDateTime();

            var currentShard = GetCurrentShard(time);

            currentShard.InsertGeneralMessage(msg);
        }

        /// <summary>
        /// Gets the general messages.
        /// </summary>
        /// <param name="startTime">The start time.</param>
        /// <param name="endTime">The end time.</param>
        /// <returns></returns>
        public List<GeneralMessage> GetGeneralMessages(DateTime startTime, DateTime endTime)
        {
            List<GeneralMessage> rv = new List<GeneralMessage>();

            foreach (var dbFile in QueryForShards(startTime, endTime))
            {
                var fileInfo = dbFile.GetGeneralMessages(startTime, endTime);

                // If there are no messages in the timeline, we will get a null value for this result
                if (fileInfo != null && fileInfo.Count > 0)
                {
                    rv.AddRange(fileInfo);
                }
            }

            return rv;
        }

        /// <summary>
        /// Gets the general messages.
        /// </summary>
        /// <param name="implantId">The implant identifier.</param>
        /// <param name="startTime">The start time.</param>
        /// <param name="endTime">The end time.</param>
        /// <returns></returns>
        public List<GeneralMessage> GetGeneralMessages(uint implantId, DateTime startTime, DateTime endTime)
        {
            return GetGeneralMessages(new[] { implantId }, startTime, endTime);
        }

        /// <summary>
        /// Gets the general messages.
        /// </summary>
        /// <param name="implantIds">The device identifier.</param>
        /// <param name="startTime">The start time.</param>
        /// <param name="endTime">The end time.</param>
        /// <returns></returns>
        public List<GeneralMessage> GetGeneralMessages(IList<uint> implantIds, DateTime startTime, DateTime endTime)
        {
            List<GeneralMessage> rv = new List<GeneralMessage>();

            foreach (var dbFile in QueryForShards(startTime, endTime))
            {
                var fileInfo = dbFile.GetGeneralMessages(implantIds, startTime, endTime);

                // If there are no messages in the timeline, we will get a null value for this result
                if (fileInfo != null)
                {
                    rv.AddRange(fileInfo);
                }
            }

            return rv;
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Gets the least recent shard.
        /// </summary>
        /// <returns></returns>
        private TelemetryDatabaseShard GetLeastRecentPersistedShard()
        {
            // The count is read outside the lock. An empty map gives null here instead of an
            // exception from FirstOrDefault.
            if (_telemetryShards.Count == 0)
            {
                return null;
            }

            KeyValuePair<DateTime, TelemetryDatabaseShard> firstShard;
            lock (_syncLock)
            {
                // A SortedDictionary enumerates in key order, so the first pair holds the earliest
                // start time.
                firstShard = _telemetryShards.FirstOrDefault();
            }

            return firstShard.Value;
        }

        /// <summary>
        /// Gets the most recent shard.
        /// </summary>
        /// <returns></returns>
        private TelemetryDatabaseShard GetMostRecentShard()
        {
            if (_telemetryShards.Count == 0)
            {
                return null;
            }

            TelemetryDatabaseShard rv;
            lock (_syncLock)
            {
                // This takes the greatest start time, which identifies the newest shard, not the
                // one with the newest data.
                var recent = _telemetryShards.Keys.Max();

                rv = _telemetryShards[recent];
            }

            return rv;
        }

        /// <summary>
        /// Queries for shards.
        /// </summary>
        /// <param name="startTime">The startTime.</param>
        /// <param name="endTime">The endTime.</param>
        /// <returns></returns>
        private List<TelemetryDatabaseShard> QueryForShards(DateTime startTime, DateTime endTime)
        {
            // A reversed range gives null rather than an empty list.
            if (startTime > endTime)
            {
                return null;
            }

            var rv = new List<TelemetryDatabaseShard>();

            lock (_syncLock)
            {
                // Get shards
                foreach (var shard in _telemetryShards)
                {
                    // Both tests are inclusive, so a shard that only touches the range at one
                    // instant is still included. For example, a range starting exactly at a
                    // shard's EndTime includes that shard.
                    if (startTime > shard.Value.EndTime)
                    {
                        // Do not include shards that end before the start time
                        continue;
                    }

                    if (endTime < shard.Value.StartTime)
                    {
                        // Do not include shards that start after the end time
                        continue;
                    }

                    rv.Add(shard.Value);
                }
            }

            return rv;
        }

        /// <summary>
        /// Queries for a single shard.
        /// </summary>
        /// <param name="time">The time of the sensor data</param>
        /// <returns>Returns the DB shard for the record with the specified time</returns>
        private TelemetryDatabaseShard QueryForShard(DateTime time)
        {
            lock (_syncLock)
            {
                // The shards are scanned in ascending start order, and the first shard whose span
                // contains the time wins.
                foreach (var shard in _telemetryShards)
                {
                    // The key is the shard's StartTime, so the start is inclusive.
                    if (time < shard.Key)
                    {
                        // Skip shards that start after the time
                        continue;
                    }

                    // We found our shard!
                    if (time < shard.Value.EndTime)
                    {
                        return shard.Value;
                    }
                }
            }

            // No shard found
            return null;
        }

        /// <summary>
        /// Returns the DB shard for the provided date / time.
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        private TelemetryDatabaseShard GetCurrentShard(DateTime time)
        {
            // The lookup and the insert below take the lock separately.
            TelemetryDatabaseShard currentShard = QueryForShard(time);

            // Shard is only null if no existing shard covers the time
            if (currentShard != null)
            {
                return currentShard;
            }
            else
            {
                // Create a new shard
                currentShard = new TelemetryDatabaseShard(TelemetryAssessmentFolderPath, time);

                // lock access to our dictionary
                lock (_syncLock)
                {
                    // Create a new entry in our map
                    _telemetryShards[currentShard.StartTime] = currentShard;
                }

                return currentShard;
            }
        }

        /// <summary>
        /// Generates the default file name for a database based off the path and a passed in start time.
        /// </summary>
        /// <param name="path">The base path to store shards</param>
        /// <param name="startTime">The start time of the shard</param>
        /// <returns></returns>
        public static string GenerateDefaultShardPath(string path, DateTime startTime)
        {
            // The end is always the start plus DurationInDays. Both dates are formatted the same
            // way whatever the culture, with no character a file name may not hold.
            return Path.Combine(path, string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:yyyyMMdd_HHmmss}_{1:yyyyMMdd_HHmmss}.{2}", startTime, startTime.AddDays(DurationInDays), TelemetryDatabaseSuffix));
        }
        #endregion Private Methods

        #endregion Methods

        #region Properties

        #region Public Properties
        /// <summary>
        /// The schema version
        /// </summary>
        public const int SchemaVersion = 1;

        /// <summary>
        /// The seven day modulo limit of data to collect.
        /// </summary>
        public const int DurationInDays = 7;

        /// <summary>
        /// The database suffix
        /// </summary>
        public const string TelemetryDatabaseSuffix = "db";

        #endregion Public Properties

        #region Private Properties

        /// <summary>
        /// Only InsertConfigurationIfChanged reads or writes this value.
        /// </summary>
        private string Configuration { get; set; }

        //Assuming \assmnts\{startTime}_{endTime}.{TelemetryDatabaseSuffix}
        public string TelemetryAssessmentFolderPath
        {
            // This path is built from the base folder each time it is read. It is the folder where
            // new shard files are created and where the constructor looks for existing ones.
            get { return Path.Combine(_baseFolderPath, TelemetryAssessmentFolder); }
        }

        #endregion Private Properties

        #endregion Properties

        #region Fields

        /// <summary>
        /// Dictionary of start-timestamp to db shard.  We map by timestamp so we can efficiently account for time sync issues since a shard can have time synchronized sensor data that could be less than
        /// the start time.  Since this is a sorted dictionary, we can efficiently lookup a shard based on a time.  We simply need to search backwards from the telemetryTime to find the latest
        /// start time!
        /// </summary>
        private readonly SortedDictionary<DateTime, TelemetryDatabaseShard> _telemetryShards = new SortedDictionary<DateTime, TelemetryDatabaseShard>();

        /// <summary>
        /// This lock guards the shard map. Shard reads and writes themselves run outside it.
        /// </summary>
        private readonly object _syncLock = new object();
        private const string TelemetryAssessmentFolder = @"assmnts";
        private readonly string _baseFolderPath;

        #endregion Fields

        #region IDisposable

        /// <summary>
        /// Flushes the telemetry database shards.
        /// </summary>
        public void FlushTelemetryDatabase()
        {
            lock (_syncLock)
            {
                // All shard flushes start together, and the call waits for every one while holding
                // the lock, so shard lookups and creation wait until they finish. A failed flush
                // surfaces as an AggregateException from WaitAll.
                Task.WaitAll(_telemetryShards.Values.Select(shard => shard.Flush(true)).Cast<Task>().ToArray());
            }
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release
        /// only unmanaged resources.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // This type has no finalizer, so only the call with disposing true does any work.
            if (!disposing)
            {
                return;
            }

            SystemLogger.Instance.LogInfo("TelemetryDatabase closed");
            lock (_syncLock)
            {
                // Clean up databases
                foreach (var shard in _telemetryShards)
                {
                    // Each shard is disposed before the map is cleared, so no shard is left open
                    // without an entry that points to it.
                    shard.Value.Dispose();
                }

                // After clearing, any later insert creates and registers a fresh shard.
                _telemetryShards.Clear();
            }
        }

        /// <summary>
        /// Releases all resources used by this <see cref="TelemetryDatabase" />.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion IDisposable
    }
}
