using Garrezo.Logger;
using Garrezo.WaveformFile;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Garrezo.Objects
{
    public partial class ResultsDatabase : IDisposable
    {
        /// <summary>
        /// The suffix of the results database.
        /// </summary>
        public const string ResultsDatabaseSuffix = "DravadexResults";

        /// <summary>
        /// The extension of each subject's shard file.
        /// </summary>
        public const string ShardFileExtension = ResultsDatabaseSuffix;

        /// <summary>
        /// The experiment corresponding to this database.
        /// </summary>
        private readonly Experiment experiment;

        private readonly Dictionary<long, ResultsDatabaseShard> shards = new Dictionary<long, ResultsDatabaseShard>();
        /// <summary>
        /// A map from each <see cref="SubjectChannelId"/> to its associated <see cref="ResultsDatabaseShard"/>.
        /// This will be lazily updated when a shard is opened.  The only time when all values of subjectChannelIdSubjectMap
        /// are guaranteed to be filled out is if the experiment had been opened and closed before, in which case this
        /// will all be read in from a table.
        /// </summary>
        private readonly Dictionary<long, long> subjectChannelIdSubjectMap = new Dictionary<long, long>();

        /// <summary>
        /// The time zone for the experiment, as a time zone identifier.  All times will be stored as UTC, but this time zone is
        /// provided so that local times can be provided as inputs to methods.
        /// </summary>
        private readonly string experimentTimeZoneString;

        /// <summary>
        /// Instantiate a new ResultsDatabase for the given experiment.  This will open a database at the location specified by the file
        /// name and will do a configuration of all subject channels.  When this constructor returns, the database will be at least in a state
        /// so that people can query the results, and new results can be added via <see cref="InsertAveragedResult"/> or <see cref="InsertReductionResult"/>.
        /// </summary>
        /// <param name="experiment">The experiment.</param>
        /// <param name="experimentTimeZone">The experiment TimeZone</param>
        /// <param name="insertUnitsAction">What additional action to take post insert of parameter labels. This occurs immediately following the insert but prior to commit.</param>
        public ResultsDatabase(Experiment experiment, string experimentTimeZone = "", Action insertUnitsAction = null)
        {
            this.experiment = experiment;
            // An empty string, the default, means "use the experiment's own time zone"; any other
            // value overrides it for every shard opened here.
            experimentTimeZoneString = experimentTimeZone == "" ? experiment.GlobalSettings.ExperimentTimeZoneID : experimentTimeZone;

            foreach (var subject in experiment.Subjects)
            {
                foreach (var subjectChannel in subject.Channels)
                {
                    // Each subject channel ID may appear only once across all subjects; a
                    // duplicate makes Dictionary.Add throw ArgumentException and the constructor
                    // fail part way, with earlier shards already opened.
                    subjectChannelIdSubjectMap.Add(subjectChannel.SubjectChannelId, subject.SubjectId);
                }
                // One shard, and so one database file, is opened per subject, and it is kept open
                // for the life of this object until Dispose.
                var shard = new ResultsDatabaseShard();
                shard.OpenShard(BaseString, subject, false, experimentTimeZoneString, insertUnitsAction);
                shards.Add(subject.SubjectId, shard);
            }
        }

        /// <summary>
        /// The base string for the data, e.g. c:\DRAVADEX\2019-10-22_12-00-00\2019-10-12_12-00-00
        /// </summary>
        public string BaseString => GetResultsBaseString(experiment);

        /// <summary>
        /// Get the base string for the results for the specified experiment.
        /// </summary>
        /// <param name="experiment">The experiment for which to obtain the results base string</param>
        /// <returns>The base string for the specified experiment</returns>
        public static string GetResultsBaseString(Experiment experiment)
        {
            // Each shard derives its own file path from this base and its subject, so all shard
            // files share the experiment folder and name.
            return Path.Combine(experiment.ExperimentFolder, experiment.ExperimentName);
        }

        /// <summary>
        /// For a given experiment, do the database files exist (according to the standard path) for the results database.
        /// </summary>
        /// <param name="experiment">The experiment in question.</param>
        /// <returns>True if database files already exist for this experiment.</returns>
        public static bool DatabaseFilesExist(Experiment experiment)
        {
            string databasePath = GetResultsBaseString(experiment);
            // True as soon as any one subject's file exists, even when files for other subjects
            // are missing.
            return experiment.Subjects.Any(subj => File.Exists(ResultsDatabaseShard.DatabaseFilePath(databasePath, subj)));
        }

        public static string GetConnectionString(string path)
        {
            // A path starting with two backslashes is a UNC share and gets two more leading
            // backslashes before it reaches the builder; any path shorter than two characters makes Substring throw
            // ArgumentOutOfRangeException, so callers must pass a full file path.
            path = path.Substring(0, 2) == @"\\" ? @"\\" + path : path;
            // DefaultTimeout is in seconds, so each command waits up to 300 seconds (five minutes)
            // for a locked file before failing, which lets shards written from parallel tasks wait
            // on each other instead of erroring.
            var conn = new SQLiteConnectionStringBuilder
            {
                DataSource = path,
                DefaultTimeout = 300
            };
            return conn.ToString();
        }

        /// <summary>
        /// This method is to take a series of intervals which were indeed computed during the period of time covered by this ResultsDatabase instance,
        /// but for which results may not be calculated. Intervals are typically not calculated when an interval cannot be computed in its entirety
        /// either because all input waveform files used in some part of the interval do not exist (because the subject was off for a period of time),
        /// or an exception was encountered at some point during the computation of the interval (e.g. Apron algorithm cannot process area under the curve
        /// on a waveform consisting of all detected values === 0, because it tries to divide this by 0).
        /// 
        /// In such circumstances, the results of calculating the intervals must be tagged as not calculated for proper reporting in WaveView.  In addition,
        /// some cases will require filling in empty intervals to be consistent with the schema of ResultsDatabase.
        /// </summary>
        /// <param name="nonAvailableTimes">The intervals in question.</param>
        /// <param name="timeZoneId">The timezone identifier of the computer EmitData ran on.</param>
        public void Fix(IList<Tuple<DateTime, DateTime>> nonAvailableTimes, string timeZoneId)
        {
            GarrezoLogger.InfoFormat("Fixing up the results database.");
            foreach (var subject in experiment.Subjects)
            {
                using (var shard = new ResultsDatabaseShard())
                {
                    shard.OpenShard(BaseString, subject, true, timeZoneId);
                    // Both the averaged and the reduction results are deleted for every interval,
                    // so neither table keeps values for a time that was not fully computed; an
                    // empty interval list opens and closes each shard but deletes nothing.
                    foreach (var t in nonAvailableTimes)
                    {
                        var start = t.Item1;
                        var end = t.Item2;
                        shard.DeleteAveragedResults(start, end);
                        shard.DeleteReductionResults(start, end);
                    }
                }
            }
        }

        /// <summary>
        /// Tell all shards to begin writing for the given subject.
        /// </summary>
        /// <param name="subject">The subject.</param>
        public void BeginWriting(Subject subject)
        {
            shards[subject.SubjectId].BeginWriting();
        }

        /// <summary>
        /// Tell all shards to begin writing.
        /// </summary>
        public void BeginWriting()
        {
            // Shards are separate files, so they begin writing concurrently; an exception in any
            // of them surfaces as an AggregateException.
            Parallel.ForEach(shards.Keys, subjId => shards[subjId].BeginWriting());
        }

        /// <summary>
        /// Tell all shards to end writing for the specified subject
        /// </summary>
        /// <param name="subject">The subject.</param>
        public void EndWriting(Subject subject)
        {
            shards[subject.SubjectId].EndWriting();
        }

        /// <summary>
        /// Tell all shards to end writing.
        /// </summary>
        public void EndWriting()
        {
            // Shards end writing concurrently; a failure in any of them surfaces as an
            // AggregateException after the others have run.
            Parallel.ForEach(shards.Keys, subjId => shards[subjId].EndWriting());
        }

        /// <summary>
        /// Get the minimum timestamp for any results that have been inserted to any shard, or <c>null</c> if no
        /// such results exist.
        /// </summary>
        public DateTime? MinResultTime
        {
            get
            {
                // MaxValue is the "nothing seen yet" sentinel; shards with no results report null
                // and are skipped. Example: shard minimums of 10:00, null and 09:00 give 09:00,
                // and all null gives null.
                var min = DateTime.MaxValue;
                foreach (var kvp in shards)
                {
                    var shard = kvp.Value;
                    if (shard.MinResultTime != null && shard.MinResultTime < min)
                    {
                        min = (DateTime)shard.MinResultTime;
                    }
                }
                return min == DateTime.MaxValue ? (DateTime?)null : min;
            }
        }

        /// <summary>
        /// Get the maximum timestamp for any results that have been inserted to any shard, or <c>null</c> if no
        /// such results exist.
        /// </summary>
        public DateTime? MaxResultTime
        {
            get
            {
                // MinValue is the "nothing seen yet" sentinel; shards with no results report null
                // and are skipped. Example: shard maximums of 10:00, null and 12:00 give 12:00,
                // and all null gives null.
                var max = DateTime.MinValue;
                foreach (var kvp in shards)
                {
                    var shard = kvp.Value;
                    if (shard.MaxResultTime != null && shard.MaxResultTime > max)
                    {
                        max = (DateTime)shard.MaxResultTime;
                    }
                }
                return max == DateTime.MinValue ? (DateTime?)null : max;
            }
        }

        /// <summary>
        /// Configure a channel, inserting its algorithm and labels.
        /// </summary>
        /// <param name="subjectChannelId">The subject channel id</param>
        /// <param name="algorithmId">The algorithm ID</param>
        /// <param name="channelLabel">The channel label</param>
        /// <param name="algorithmLabel">The algorithm label</param>
        public void ConfigureChannel(long subjectChannelId, int algorithmId, string channelLabel, string algorithmLabel)
        {
            // Routed by channel ID, so an unmapped channel triggers the lazy subject lookup and
            // may open a new shard.
            var shard = GetSubjectShardForSubjectChannelId(subjectChannelId);
            shard.ConfigureChannel(subjectChannelId, algorithmId, channelLabel, algorithmLabel);
        }

        /// <summary>
        /// Configure a channel, inserting its algorithm and labels.
        /// </summary>
        /// <param name="subjectChannel">The subject channel</param>
        /// <param name="algorithmId">The algorithm ID</param>
        /// <param name="channelLabel">The channel label</param>
        /// <param name="algorithmLabel">The algorithm label</param>
        public void ConfigureChannel(SubjectChannel subjectChannel, int algorithmId, string channelLabel, string algorithmLabel)
        {
            var shard = GetSubjectShardForSubjectChannelId(subjectChannel.SubjectChannelId);
            shard.ConfigureChannel(subjectChannel.SubjectChannelId, algorithmId, channelLabel, algorithmLabel);
        }

        /// <summary>
        /// Insert a parameter for a given subject channel for all intervals over the time range of this database.
        /// </summary>
        /// <param name="subjectChannelId">The subject channel ID of subject channel in question.</param>
        /// <param name="parameterIndex">The parameter index.</param>
        /// <param name="paramName">The parameter name</param>
        /// <param name="paramUnit">The parameter unit</param>
        public void InsertParameter(long subjectChannelId, int parameterIndex, string paramName, string paramUnit)
        {
            var shard = GetSubjectShardForSubjectChannelId(subjectChannelId);
            shard.AddToDatabaseCaches(subjectChannelId, parameterIndex, paramName, paramUnit);
        }

        /// <summary>
        /// Insert a parameter for a given subject channel for all intervals over the time range of this database.
        /// </summary>
        /// <param name="subjectChannel">The subject channel in question.</param>
        /// <param name="parameterIndex">The parameter index.</param>
        /// <param name="paramName">The parameter name</param>
        /// <param name="paramUnit">The parameter unit</param>
        public void InsertParameter(SubjectChannel subjectChannel, int parameterIndex, string paramName, string paramUnit)
        {
            var shard = GetSubjectShardForSubjectChannelId(subjectChannel.SubjectChannelId);
            shard.AddToDatabaseCaches(subjectChannel.SubjectChannelId, parameterIndex, paramName, paramUnit);
        }

        /// <summary>
        /// Get the parameter units for a given subject channel and algorithm.
        /// </summary>
        /// <param name="subjectChannelId">The subject channel ID</param>
        /// <param name="algorithmId">The algorithm ID</param>
        /// <returns>A mapping from parameter index to the unit for the corresponding parameter.</returns>
        public IDictionary<int, string> GetParameterUnits(long subjectChannelId, int algorithmId)
        {
            var shard = GetSubjectShardForSubjectChannelId(subjectChannelId);
            return shard.GetStatisticNames(subjectChannelId, algorithmId);
        }

        /// <summary>
        /// Insert an averaged result value of one of the "child" type parameters.  The parameter given by paramId needs to already have been inserted
        /// into the database with type PARAM_TYPE_TOP or PARAM_TYPE_CHILD in the correct parent child hierarchy.  It is okay to insert only a subset of
        /// the child values at a time; multiple results insertions for the same parameter ID, subject channel, and time will update the result appropriately.
        /// 
        /// Note that it is *not* okay to insert child parameters which are not enumerated in the channel algorithm "Test CSV Parameter Labels for Algorithm Parameter File"
        /// configuration option; the parameter daemon limits what parameters Garrezo will report on.  The ResultsDatabase class does not have all this metadata and
        /// is hence ignorant of such limits.  Other "child" type algorithm parameters may be added as time to the results database, however, simply by creating different
        /// ResultsDatabase instances containing only the new set of parameters.
        /// </summary>
        /// <param name="subjectChannelId">The subject channel id of the subject channel in question.</param>
        /// <param name="parameterIndex">The parameter ID</param>
        /// <param name="startTime">The start time of the averaging interval</param>
        /// <param name="endTime">The end time of the averaging interval</param>
        /// <param name="resultVal">The result value to insert</param>
        public void InsertAveragedResult(long subjectChannelId, int parameterIndex, DateTime startTime, DateTime endTime, float? resultVal)
        {
            var shard = GetSubjectShardForSubjectChannelId(subjectChannelId);
            shard.InsertAveragedResult(subjectChannelId, parameterIndex, startTime, endTime, resultVal);
        }

        /// <summary>
        /// Insert an averaged result value of one of the "child" type parameters.  The parameter given by paramId needs to already have been inserted
        /// into the database with type PARAM_TYPE_TOP or PARAM_TYPE_CHILD in the correct parent child hierarchy.  It is okay to insert only a subset of
        /// the child values at a time; multiple results insertions for the same parameter ID, subject channel, and time will update the result appropriately.
        ///
        /// Note that it is *not* okay to insert child parameters which are not enumerated in the channel algorithm "Test CSV Parameter Labels for Algorithm Parameter File"
        /// configuration option; the parameter daemon limits what parameters Garrezo will report on.  The ResultsDatabase class does not have all this metadata and
        /// is hence ignorant of such limits.  Other "child" type algorithm parameters may be added as time to the results database, however, simply by creating different
        /// ResultsDatabase instances containing only the new set of parameters.
        /// </summary>
        /// <param name="subjectChannel">The subject channel in question</param>
        /// <param name="parameterIndex">The parameter ID</param>
        /// <param name="startTime">The start time of the averaging interval</param>
        /// <param name="endTime">The end time of the averaging interval</param>
        /// <param name="resultVal">The result value to insert</param>
        public void InsertAveragedResult(SubjectChannel subjectChannel, int parameterIndex, DateTime startTime, DateTime endTime, float? resultVal)
        {
            var shard = GetSubjectShardForSubjectChannelId(subjectChannel);
            shard.InsertAveragedResult(subjectChannel.SubjectChannelId, parameterIndex, startTime, endTime, resultVal);
        }

        /// <summary>
        /// Determines if there exist any Averaged type parameter results for all subject channels of a given subject.
        /// </summary>
        /// <param name="subject">The subject in question</param>
        /// <returns>True if there exist any averaged data.</returns>
        public bool GetAverageDataExists(Subject subject)
        {
            var shard = GetSubjectShard(subject);
            return shard.GetAverageDataExists();
        }

        /// <summary>
        /// Determines if there exist any averaged type parameter results for all subject channels of a given subject within
        /// the given query time range.
        /// </summary>
        /// <param name="subject">The subject in question.  The subject channels are retrieved from this object.</param>
        /// <param name="startTime">The start time for the query.</param>
        /// <param name="endTime">The end time for the query.</param>
        /// <returns>True if there exist any average data within this time range.</returns>
        public bool GetAverageDataExists(Subject subject, DateTime startTime, DateTime endTime)
        {
            var shard = GetSubjectShard(subject);
            return shard.GetAverageDataExists(startTime, endTime);
        }

        /// <summary>
        /// Determine how many intervals of averaged data exists for a given subject.  This count is of the number of logical intervals
        /// which when preceded by the channel id and the algorithm parameter index gives a unique (but not necessarily existent) row in
        /// the averaged data table.  Hence, if the parameters list contains 5 parameters, one channel_algorithm exists having the first
        /// three parameters as averaged type and the last two as top type, and one channel_algorithm exists with the first four as
        /// averaged type and the last one as top type, and one channel_algorithm exists with the last parameter as top type and
        /// no averaged type parameters, then there would be 5 * 4 + 4 * 4 + 1 * 1 = 41 intervals.  Clearly, since not all parameters exist
        /// in each channel, the number of rows is less than this.
        /// </summary>
        /// <param name="subject">The subject for the number of averaged data intervals is to be obtained.  The subject channels are retrieved from this object.</param>
        /// <returns>The number of intervals (not rows) of averaged data in this database.</returns>
        public int GetAverageDataIntervalCount(Subject subject)
        {
            var shard = GetSubjectShard(subject);
            return shard.GetAverageDataIntervalCount();
        }

        /// <summary>
        /// Same as <see cref="GetAverageDataIntervalCount(Subject)"/>, except counting the number of
        /// logical intervals for a given subject, restricted to the time ranges given.
        /// </summary>
        /// <param name="subject">The subject to count it.</param>
        /// <param name="startDateTime">the start date/time.</param>
        /// <param name="endDateTime">The end date/time for the query.</param>
        /// <returns>The number of intervals of averaged data in the database with the given time range.</returns>
        public int GetAverageDataIntervalCount(Subject subject, DateTime startDateTime, DateTime endDateTime)
        {
            var shard = GetSubjectShard(subject);
            return shard.GetAverageDataIntervalCount(startDateTime, endDateTime);
        }

        /// <summary>
        /// Read all averaged data for a given subject.  This is an extremely slow operation (since there may be millions of results)
        /// and should be used only sparingly.  Prefered variants include specifying a time range or select only certain subject channels
        /// or parameters.  This method cannot lazily query the database since each subject shard must dispose of its database connection
        /// when the method returns.
        /// </summary>
        /// <param name="subject">The subject in question</param>
        /// <returns>All the averaged data des</returns>
        public IEnumerable<AverageData> ReadEnumerableAverageData(Subject subject)
        {
            var shard = GetSubjectShard(subject);
            return shard.ReadEnumerableAverageData();
        }

        /// <summary>
        /// Read all averaged data given a time range.  This method cannot lazily query the database since each subject shard must 
        /// dispose of its database connection when the method returns.
        /// </summary>
        /// <param name="subject">The subject in question.</param>
        /// <param name="startTime">The time range start</param>
        /// <param name="endTime">The time range end.</param>
        /// <returns></returns>
        public IEnumerable<AverageData> ReadEnumerableAverageData(Subject subject, DateTime startTime, DateTime endTime)
        {
            var shard = GetSubjectShard(subject);
            return shard.ReadEnumerableAverageData(startTime, endTime);
        }

        /// <summary>
        /// Deletes all averaged results over the given time range.  This results in deletion of all averaged results on all six
        /// subjects.  This is used when atypical parameters are inserted into the database and it is desirable that they don't
        /// exist, such as when we create a results database by looking at the DRAVADEX sample files alone.  If we had inserted all
        /// raw data (which we don't do), we would be able to get all these calculations simply by looking at what parameters exist
        /// in the results database and reparsing with EmitData.
        /// </summary>
        /// <param name="startTime">The start time for which to delete averaged results.</param>
        /// <param name="endTime">The end time (exclusive) for which to delete averaged results for all subjects and channels</param>
        public void DeleteAveragedResults(DateTime startTime, DateTime endTime)
        {
            // Deletion runs concurrently across all subject shards; any failure surfaces as an
            // AggregateException.
            var shards = this.shards.Select(c => c.Value);
            Parallel.ForEach(shards, shard => shard.DeleteAveragedResults(startTime, endTime));
        }

        /// <summary>
        /// Deletes all averaged results on the given subject, over the given time range.  This is used when atypical parameters are inserted into
        /// the database and it is desirable that they don't exist, such as when we create a results database by looking at the DRAVADEX sample files alone.
        /// If we had inserted all raw data (which we don't do), we would be able to get all these calculations simply by looking at what parameters exist
        /// in the results database and reparsing with EmitData.
        /// </summary>
        /// <param name="subjectId">The subject ID in question.</param>
        /// <param name="startTime">The start time for which to delete averaged results.</param>
        /// <param name="endTime">The end time (exclusive) for which to delete averaged results for all channels on the given subject</param>
        public void DeleteAveragedResults(long subjectId, DateTime startTime, DateTime endTime)
        {
            var shard = GetSubjectShard(subjectId);
            shard.DeleteAveragedResults(startTime, endTime);
        }

        /// <summary>
        /// Delete all averaged results in the database for a specific subject.  Will not cascade deletion of
        /// child channels, child algorithms or of all child parameters.
        /// </summary>
        /// <param name="subject">The subject of the data</param>
        /// <param name="startTime">The start time</param>
        /// <param name="endTime">The end time of the range</param>
        public void DeleteAveragedResults(Subject subject, DateTime startTime, DateTime endTime)
        {
            var shard = GetSubjectShard(subject);
            shard.DeleteAveragedResults(startTime, endTime);
        }

        /// <summary>
        /// Delete all averaged results in the database for a specific subject channel and parameter.  Will not cascade deletion of
        /// child channels, child algorithms or of all child parameters.
        /// </summary>
        /// <param name="subjectChannelId">The subject channel ID</param>
        /// <param name="parameterId">The parameter ID</param>
        public void DeleteAveragedResults(long subjectChannelId, int parameterId)
        {
            var shard = GetSubjectShardForSubjectChannelId(subjectChannelId);
            shard.DeleteAveragedResults(subjectChannelId, parameterId);
        }

        /// <summary>
        /// Insert a statistic for reduction calculation.  This needs to be done before any reduction results are
        /// inserted.  All intervals in the results database then will have results for specifying this stat; if not
        /// results are inserted, it will be an unknown value in the DB.
        /// </summary>
        /// <param name="subjectChannelId">The subject channel ID to insert a reduction statistic for.</param>
        /// <param name="statIndex">The stat index </param>
        /// <param name="statName">The stat name</param>
        public void InsertReductionStatistic(long subjectChannelId, int statIndex, string statName)
        {
            var shard = GetSubjectShardForSubjectChannelId(subjectChannelId);
            // The stat is stored in the shard of the channel's subject only; the channel ID itself
            // is used just to pick that shard.
            shard.UpdateSortedStatisticName(statIndex, statName);
        }

        /// <summary>
        /// Insert a statistic for reduction calculation.  This needs to be done before any reduction results are
        /// inserted.  All intervals in the results database then will have results for specifying this stat; if not
        /// results are inserted, it will be an unknown value in the DB.
        /// </summary>
        /// <param name="subject">The owner of the shard into which the stat will be inserted.</param>
        /// <param name="statIndex">The stat index </param>
        /// <param name="statName">The stat name</param>
        public void InsertReductionStatistic(Subject subject, int statIndex, string statName)
        {
            var shard = GetSubjectShard(subject);
            shard.UpdateSortedStatisticName(statIndex, statName);
        }

        /// <summary>
        /// Insert a reduction result.
        /// </summary>
        /// <param name="subjectChannelId">Subject channel id</param>
        /// <param name="parameterIndex">parameter index</param>
        /// <param name="statIndex">statistic index</param>
        /// <param name="startTime">interval start time</param>
        /// <param name="endTime">interval end time</param>
        /// <param name="intervalLabel">interval label</param>
        /// <param name="resultValue">the result value</param>
        public void InsertReductionResult(long subjectChannelId, int parameterIndex, int statIndex, DateTime startTime, DateTime endTime, string intervalLabel, double? resultValue)
        {
            var shard = GetSubjectShardForSubjectChannelId(subjectChannelId);
            shard.InsertReductionResult(subjectChannelId, parameterIndex, statIndex, startTime, endTime, intervalLabel, resultValue);
        }

        /// <summary>
        /// Insert a reduction result.
        /// </summary>
        /// <param name="subjectChannel">Subject channel</param>
        /// <param name="parameterIndex">parameter index</param>
        /// <param name="statIndex">statistic index</param>
        /// <param name="startTime">interval start time</param>
        /// <param name="endTime">interval end time</param>
        /// <param name="intervalLabel">interval label</param>
        /// <param name="resultValue">the result value</param>
        public void InsertReductionResult(SubjectChannel subjectChannel, int parameterIndex, int statIndex, DateTime startTime, DateTime endTime, string intervalLabel, double? resultValue)
        {
            var shard = GetSubjectShardForSubjectChannelId(subjectChannel);
            shard.InsertReductionResult(subjectChannel.SubjectChannelId, parameterIndex, statIndex, startTime, endTime, intervalLabel, resultValue);
        }

        /// <summary>
        /// Determines if there exist any reduction results for all subject channels of a given subject.
        /// </summary>
        /// <param name="subject">The subject in question</param>
        /// <returns>True if there exist any reduction data in this subject's shard.</returns>
        public bool GetReductionDataExists(Subject subject)
        {
            var shard = GetSubjectShard(subject);
            return shard.GetReductionDataExists();
        }

        /// <summary>
        /// Determines if there exist any reduction data in the given subject's results database shard.
        /// </summary>
        /// <param name="subject">The subject in question</param>
        /// <param name="startTime">Consider only data at or after this time</param>
        /// <param name="endTime">Consider only data at or before this time</param>
        /// <returns>True if there exist any reduction data in this database.</returns>
        public bool GetReductionDataExists(Subject subject, DateTime startTime, DateTime endTime)
        {
            var shard = GetSubjectShard(subject);
            return shard.GetReductionDataExists(startTime, endTime);
        }

        /// <summary>
        /// Get the number of intervals of reduction data for the given subject.
        /// </summary>
        /// <param name="subject">The subject in question</param>
        /// <returns>The number of intervals of reduction data contained in the database.</returns>
        public int GetReductionDataIntervalCount(Subject subject)
        {
            var shard = GetSubjectShard(subject);
            return shard.GetReductionDataIntervalCount();
        }

        /// <summary>
        /// Get the number of intervals of reduction data for the given subject, only considering intervals between the given
        /// two times, inclusive.
        /// </summary>
        /// <param name="subject">The subject in question</param>
        /// <param name="startTime">The start time for determing the number of matching intervals (inclusive).</param>
        /// <param name="endTime">The end time for determining the number of matching intervals (inclusive)</param>
        /// <returns>The number of intervals of reduction data contained in the database.</returns>
        public int GetReductionDataIntervalCount(Subject subject, DateTime startTime, DateTime endTime)
        {
            var shard = GetSubjectShard(subject);
            return shard.GetReductionDataIntervalCount(startTime, endTime);
        }

        /// <summary>
        /// Read all reduction data in the given subject's results database shard.  This method should only be called sparingly since
        /// it may iterate over a very large number of results when there are many subject channels/parameters/stats.
        /// </summary>
        /// <param name="subject">The subject in question</param>
        /// <returns>An enumberble over all reduction data in the given subject's database.</returns>
        public IEnumerable<ReductionData> ReadEnumerableReductionData(Subject subject)
        {
            var shard = GetSubjectShard(subject);
            return shard.ReadEnumerableReductionData();
        }

        /// <summary>
        /// Read all reduction data in the given subject's results database shard from the given time range.  This method should only be
        /// called sparingly since it may iterate over a very large number of results when there are many subject channels/parameters/stats.
        /// </summary>
        /// <param name="subject">The subject in question</param>
        /// <param name="startTime">The given start time</param>
        /// <param name="endTime">The given end time</param>
        /// <returns>An enumberble over all reduction data in the given subject's database with the given time range.</returns>
        public IEnumerable<ReductionData> ReadEnumerableReductionData(Subject subject, DateTime startTime, DateTime endTime)
        {
            var shard = GetSubjectShard(subject);
            return shard.ReadEnumerableReductionData(startTime, endTime);
        }

        /// <summary>
        /// Delete all reduction results that are between start and end time (inclusive), for all subjects.
        /// </summary>
        /// <param name="startTime">The start time for the window across which to delete results.</param>
        /// <param name="endTime">The end time for the window across which to delete results.</param>
        public void DeleteReductionResults(DateTime startTime, DateTime endTime)
        {
            // Deletion runs concurrently across all subject shards; any failure surfaces as an
            // AggregateException.
            var shards = this.shards.Select(c => c.Value);
            Parallel.ForEach(shards, shard => shard.DeleteReductionResults(startTime, endTime));
        }

        /// <summary>
        /// Deletes all channel algorithms on the given subject, over the given time range.  This is used when atypical parameters are inserted into
        /// the database and it is desirable that they don't exist, such as when we create a results database by looking at the DRAVADEX sample files alone.
        /// If we had inserted all raw data (which we don't do), we would be able to get all these calculations simply by looking at what parameters exist
        /// in the results database and reparsing with EmitData.
        /// </summary>
        /// <param name="subjectId">The subject ID in question.</param>
        /// <param name="startTime">The start time for which to delete averaged results.</param>
        /// <param name="endTime">The end time (exclusive) for which to delete averaged results for all channels on the given subject</param>
        public void DeleteReductionResults(long subjectId, DateTime startTime, DateTime endTime)
        {
            var shard = GetSubjectShard(subjectId);
            shard.DeleteReductionResults(startTime, endTime);
        }

        /// <summary>
        /// Delete all reduction results in the database for a specific subject.  Will not cascade deletion of
        /// child channels, child algorithms or of all child parameters.
        /// </summary>
        /// <param name="subject">The subject of the data</param>
        /// <param name="startTime">The start time</param>
        /// <param name="endTime">The end time of the range</param>
        public void DeleteReductionResults(Subject subject, DateTime startTime, DateTime endTime)
        {
            var shard = GetSubjectShard(subject);
            shard.DeleteReductionResults(startTime, endTime);
        }

        /// <summary>
        /// Determines if algorithm specific data (averages or reductions) exists for the given set of subject channel IDs.
        /// </summary>
        /// <param name="subjectChannelIds">The subject channel IDs in question.</param>
        /// <returns>True if any intervals, channel algorithms or parameters exist in the database (averages or reductions) for the 
        /// given collection of subject channel IDs</returns>
        public bool AlgorithmSpecificDataExists(IEnumerable<long> subjectChannelIds)
        {
            bool exists = false;
            // Grouping first means each shard is queried once, with all of its own channel IDs,
            // and the per-subject queries can then run in parallel.
            var idSets = groupBySubjectId(subjectChannelIds);
            Parallel.ForEach(idSets.Keys, subjectId =>
            {
                // Tasks only ever set the flag to true, never back to false, so the result is true
                // when at least one shard reports data; an empty ID list gives false.
                if (shards[subjectId].AnyResultsExist(idSets[subjectId]))
                {
                    exists = true;
                }
            });
            return exists;
        }

        /// <summary>
        /// Remove data related to the given subject channel IDs, which are dependent on assignment of particular algorithms for each of the channels
        /// (i.e. averaged results and reductions.
        /// </summary>
        /// <param name="subjectChannelIds">The subject channels in question</param>
        public void ClearAlgorithmDependentData(IList<long> subjectChannelIds)
        {
            var idSets = groupBySubjectId(subjectChannelIds);
            // Each shard receives only the channel IDs that belong to its subject.
            Parallel.ForEach(idSets.Keys, subjectId => shards[subjectId].DeleteSortedStatistics(idSets[subjectId]));
        }

        /// <summary>
        /// Get a particular shard associated with a given subject.
        /// </summary>
        /// <param name="subject">The subject</param>
        /// <returns>The per-subject shard of the results database allotted for the given subject.</returns>
        public ResultsDatabaseShard GetSubjectShard(Subject subject)
        {
            // Throws KeyNotFoundException for a subject that had no shard at construction and has
            // not been opened by a channel lookup since.
            return shards[subject.SubjectId];
        }

        /// <summary>
        /// Get a particular shard associated with a given subject ID.
        /// </summary>
        /// <param name="subjectId">The subject ID</param>
        /// <returns>The per-subject shard of the results database allotted for the given subject.</returns>
        private ResultsDatabaseShard GetSubjectShard(long subjectId)
        {
            return shards[subjectId];
        }

        /// <summary>
        /// Get a particular shard associated with a given subject channel ID
        /// </summary>
        /// <param name="subjectChannelId">The subject channel ID</param>
        /// <returns>The pre-subject shard of the results database allotted for the given channel ID.</returns>
        private ResultsDatabaseShard GetSubjectShardForSubjectChannelId(long subjectChannelId)
        {
            // The map is filled eagerly by the constructor, but a channel added to the experiment
            // after construction is missing from it, so a miss falls back to searching the
            // experiment's current subjects.
            if (!subjectChannelIdSubjectMap.TryGetValue(subjectChannelId, out long subjectId))
            {
                // A lazy initialization is needed (since it is possible we have opened a ResultsDatabase that was constructed with
                // an experimenet built from DRAVADEX files, and the subject channel ID map will not be filled at all, but will later
                // be written into when new subjects & channels are added from the device.
                Subject subject = experiment.Subjects.SelectMany(subj => subj.Channels, (subj, subjchan) => new { subj, subjchan })
                                              .Where(m => m.subjchan.SubjectChannelId == subjectChannelId)
                                              .Select(m => m.subj)
                                              .LastOrDefault();
                // An ID that matches no subject's channel is a caller error; it is logged as fatal
                // and thrown as InvalidDataException rather than creating an orphan shard.
                if (subject == null)
                {
                    GarrezoLogger.FatalFormat("Could not find the Subject associated with SubjectChannelId {0}, error.",
                                          subjectChannelId);
                    throw new InvalidDataException("Could not find the subject corresponding with the subject channel.");
                }
                GarrezoLogger.InfoFormat("No mapping from subject channel ID {0} to subject, creating one now.", subjectChannelId);

                subjectId = subject.SubjectId;
                // A subject added after construction has no shard yet, so one is opened here with
                // the same base path and false flag as the constructor, but without the time zone
                // or units action the constructor passes.
                if (!shards.ContainsKey(subjectId))
                {
                    var shard = new ResultsDatabaseShard();
                    shard.OpenShard(BaseString, subject, false);
                    shards.Add(subjectId, shard);
                }
                // The new mapping is cached so later calls for this channel skip the search.
                subjectChannelIdSubjectMap.Add(subjectChannelId, subjectId);
            }

            return shards[subjectId];
        }

        private ResultsDatabaseShard GetSubjectShardForSubjectChannelId(SubjectChannel subjectChannel)
        {
            return GetSubjectShardForSubjectChannelId(subjectChannel.SubjectChannelId);
        }

        /// <summary>
        /// A convenience method to allow access to all shards.  Note that while this class should throw an exception if any of the methods
        /// is called on ResultsDatabase itself after instances of shards have been disposed, it will not throw an exception if someone were
        /// to call, e.g. GetSubjectShard(...).InsertResult() after shards had been disposed.  This method should be used with extreme
        /// caution as a result.
        /// </summary>
        /// <returns>A map of subject ID to the corresponding results database shard</returns>
        public Dictionary<long, ResultsDatabaseShard> GetAllShards()
        {
            // The live dictionary is returned, not a copy, so changes made by the caller affect
            // this instance and later lookups.
            return shards;
        }

        /// <summary>
        /// Read the individual channel parameter labels for a particular subject channel.
        /// </summary>
        /// <param name="subjectChannel">The subject channel.</param>
        /// <returns>An enumerable of ChannelParameterLabel instances, one for each parameter index.</returns>
        public IEnumerable<ChannelParameterLabel> ReadIndividualChannelParameterLabelsForExport(SubjectChannel subjectChannel)
        {
            var shard = GetSubjectShardForSubjectChannelId(subjectChannel);
            return shard.ReadIndividualChannelParameterLabelsForExport(subjectChannel);
        }

        /// <summary>
        /// Group the given subject channel IDs by their subject ID.
        /// </summary>
        /// <param name="subjectChannelIds">The subjectChannelIds in question</param>
        /// <returns>Per subject ID, the subject channel ID list</returns>
        private Dictionary<long, List<long>> groupBySubjectId(IEnumerable<long> subjectChannelIds)
        {
            var dict = new Dictionary<long, List<long>>();
            foreach (var subjectChannelId in subjectChannelIds)
            {
                // Unlike the single-channel lookup, this indexer does no lazy initialisation, so
                // an ID not already in the map throws KeyNotFoundException.
                long subjectId = subjectChannelIdSubjectMap[subjectChannelId];
                // Example: channel IDs 11, 12 and 21, with 11 and 12 on subject 1 and 21 on
                // subject 2, give {1: [11, 12], 2: [21]}; input order is kept within each list.
                if (!dict.ContainsKey(subjectId))
                {
                    dict.Add(subjectId, new List<long>());
                }
                dict[subjectId].Add(subjectChannelId);
            }
            return dict;
        }

        /// <summary>
        /// Dispose all results database instances associated with this experiment.
        /// </summary>
        public void Dispose()
        {
            // Every shard is disposed before the maps are cleared, so no open shard is left
            // unreachable.
            foreach (var shard in shards)
            {
                shard.Value.Dispose();
            }

            shards.Clear();
            subjectChannelIdSubjectMap.Clear();
        }
    }
}
