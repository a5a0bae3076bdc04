/*
 * Stores and reads one subject's reduction and averaged results in a SQLite file of its own.
 * OpenShard opens or creates that file and repairs older schema versions before anything else may
 * run. Channel contexts, statistic ids, sorted statistic ids and the last interval used are cached
 * in memory, so repeated inserts skip lookups. ConfigureChannel, or the integrity load on open,
 * must map a subject channel before its results can be inserted. The row-reading methods build an
 * IN list of context ids for the subject's configured channels and yield rows lazily, so the
 * connection must stay open until enumeration ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Garrezo.Logger;
using System.IO;
using System.Runtime.CompilerServices;

namespace Garrezo.Objects
{
    /// <summary>
    /// Implements IWriteBatch through the public BeginWriting and EndWriting. Callers can wrap
    /// these around many InsertAveragedResult or InsertReductionResult calls so that the rows
    /// commit together.
    /// </summary>
    public class ResultsDatabaseShard : IDisposable, IWriteBatch
    {
        /// <summary>
        /// Template for reading every reduction row of the given contexts. {0} takes the
        /// comma-separated ChannelContextId list, and {1} takes the fragment that GetReductionData
        /// builds from QueryConstants pieces, placed in the ORDER BY between the statistic and the
        /// channel parameter. GetReductionData reads these columns by position, so reordering the
        /// select list means updating that mapping too.
        /// </summary>
        private const string OrderedReductionDataQuery = "SELECT ar.ROWID,cci.SubjectChannelId,rs.Name StatName,di.StartTime,di.EndTime,ar.Value,di.Label, rs.StatisticId, ar.ReductionIntervalId, cci.SubjectChannelId, pr.ParameterId FROM ReductionResult ar    JOIN ChannelParameter pr ON ar.ChannelParameterId = pr.ChannelParameterId   JOIN ReductionDataInterval di ON di.ReductionIntervalId = ar.ReductionIntervalId   JOIN ChannelContextInfo cci ON pr.ChannelContextId = cci.ChannelContextId   JOIN ReductionStatistic rs ON ar.StatisticId = rs.StatisticId WHERE cci.ChannelContextId IN ( {0} ) ORDER BY ar.ReductionIntervalId, ar.StatisticId, {1} , pr.ChannelParameterId,StartTime,EndTime";
        /// <summary>
        /// Same joins and column list with LIMIT 1, so DoGetReductionDataExists only needs to know
        /// whether one row comes back.
        /// </summary>
        private const string ReductionDataExistsQuery = "SELECT ar.ROWID,cci.SubjectChannelId,rs.Name StatName,di.StartTime,di.EndTime,ar.Value,di.Label, rs.StatisticId, ar.ReductionIntervalId, cci.SubjectChannelId, pr.ParameterId FROM ReductionResult ar    JOIN ChannelParameter pr ON ar.ChannelParameterId = pr.ChannelParameterId   JOIN ReductionDataInterval di ON di.ReductionIntervalId = ar.ReductionIntervalId   JOIN ChannelContextInfo cci ON pr.ChannelContextId = cci.ChannelContextId   JOIN ReductionStatistic rs ON ar.StatisticId = rs.StatisticId WHERE cci.ChannelContextId IN ( {0} ) LIMIT 1";
        /// <summary>
        /// Range form of the ordered query, with $startticks and $endticks bound by
        /// GetReductionData. An interval counts only when it lies wholly inside the range, starting
        /// at or after the start and ending at or before the end. For a range of 08:00–12:00, an
        /// interval of 11:00–13:00 is left out.
        /// </summary>
        private const string OrderedReductionDataInRangeQuery = "SELECT ar.ROWID,cci.SubjectChannelId,rs.Name StatName,di.StartTime,di.EndTime,ar.Value,di.Label, rs.StatisticId, ar.ReductionIntervalId, cci.SubjectChannelId, pr.ParameterId FROM ReductionResult ar    JOIN ChannelParameter pr ON ar.ChannelParameterId = pr.ChannelParameterId   JOIN ReductionDataInterval di ON di.ReductionIntervalId = ar.ReductionIntervalId   JOIN ChannelContextInfo cci ON pr.ChannelContextId = cci.ChannelContextId   JOIN ReductionStatistic rs ON ar.StatisticId = rs.StatisticId WHERE cci.ChannelContextId IN ( {0} ) AND di.StartTime >= $startticks AND di.EndTime <= $endticks ORDER BY ar.ReductionIntervalId , ar.StatisticId, {1} , pr.ChannelParameterId,StartTime,EndTime";
        /// <summary>
        /// Range form of the existence check. The same containment rule applies, so an interval
        /// that only overlaps the edge of the range does not count as data.
        /// </summary>
        private const string ReductionDataExistsInRangeQuery = "SELECT ar.ROWID,cci.SubjectChannelId,rs.Name StatName,di.StartTime,di.EndTime,ar.Value,di.Label, rs.StatisticId, ar.ReductionIntervalId, cci.SubjectChannelId, pr.ParameterId FROM ReductionResult ar    JOIN ChannelParameter pr ON ar.ChannelParameterId = pr.ChannelParameterId   JOIN ReductionDataInterval di ON di.ReductionIntervalId = ar.ReductionIntervalId   JOIN ChannelContextInfo cci ON pr.ChannelContextId = cci.ChannelContextId   JOIN ReductionStatistic rs ON ar.StatisticId = rs.StatisticId WHERE cci.ChannelContextId IN ( {0} ) AND di.StartTime >= $startticks AND di.EndTime <= $endticks LIMIT 1";
        /// <summary>
        /// OpenShard treats a stored version equal to this as current, rebuilds files at versions 0
        /// to 3 and runs the duplicate cleanup for version 4. PopulateTables writes this value into
        /// new or cleaned files.
        /// </summary>
        private const int CurrentDatabaseSchemaVersion = 5;

        /// <summary>
        /// Base path prefix kept from OpenShard so that DatabaseFilePath() can rebuild the shard's
        /// file name.
        /// </summary>
        private string m_resultsBaseString;
        /// <summary>
        /// Subject whose channels drive every read and whose SubjectId is stamped on each returned
        /// row; set by OpenShard.
        /// </summary>
        private Subject m_subject;
        /// <summary>
        /// Open connection for the shard, used directly by every query method. It is null before
        /// OpenShard and after CloseDatabase.
        /// </summary>
        private SQLiteConnection m_db;

        /// <summary>
        /// Single-entry memo of the last reduction interval resolved, pairing the database id with
        /// its (start, end, label) key. Only the most recent key is kept, so alternating between
        /// two intervals still goes to the database each time.
        /// </summary>
        Tuple<int, Tuple<DateTime, DateTime, string>> startEndIdTuple_cache;
        /// <summary>
        /// Single-entry memo of the last averaging interval resolved, pairing its id with its
        /// (start, end) key.
        /// </summary>
        Tuple<int, Tuple<DateTime, DateTime>> startEndTupleStringId_cache;

        /// <summary>
        /// Insert commands built once per connection by CreateCommonCommands and reused for each
        /// result row. Their parameters are cleared and re-added on each call, and CloseDatabase
        /// disposes them.
        /// </summary>
        SQLiteCommand m_reductionResultCommand_cache;
        SQLiteCommand m_averageResultCommand_cache;

        /// <summary>
        /// Maps context id to (subject channel id, algorithm id). CheckDatabaseIntegrity loads it
        /// from the file and ConfigureChannel extends it; ConfigureChannel also searches its values
        /// to reuse an existing context.
        /// </summary>
        readonly Dictionary<int, Tuple<long, int>> m_channelCache = new Dictionary<int, Tuple<long, int>>();
        /// <summary>
        /// Maps subject channel id to context id for the insert path. A subject channel maps to one
        /// context at a time, and ConfigureChannel may repoint it.
        /// </summary>
        readonly Dictionary<long, int> m_channelIdLookup = new Dictionary<long, int>();
        /// <summary>
        /// Maps sorted statistic id to the row id found by FindChannelIdFromDatabaseCache. Only
        /// hits are stored, so a missing id is looked up again on every call.
        /// </summary>
        readonly Dictionary<int, int> m_databaseChannelCache = new Dictionary<int, int>();
        /// <summary>
        /// Maps (context id, statistic id) to the database statistic id; filled by
        /// AddStatIdToDatabaseCache.
        /// </summary>
        readonly Dictionary<Tuple<int, int>, int> m_statId_cache = new Dictionary<Tuple<int, int>, int>();

        /// <summary>
        /// Leaves every field unset. OpenShard must run before any other member, because m_db and
        /// m_subject stay null until then.
        /// </summary>
        public ResultsDatabaseShard() { }

        /// <summary>
        /// Checks the whole file for any reduction row that belongs to the subject's configured
        /// channels. Channels with no context row map to null and are dropped, so a subject with no
        /// configured channel returns false without querying.
        /// </summary>
        public bool GetReductionDataExists()
        {
            var ids = GetAllChannelContexts(m_subject);
            List<int> subjectChannelIdList = ids.Values.Where(id => id.HasValue).Select(id => id.Value).ToList<int>();
            return GetReductionDataExists(subjectChannelIdList);
        }

        /// <summary>
        /// Counts only intervals that lie wholly inside the two times. The bounds are compared by
        /// raw Ticks, so their DateTimeKind is not converted.
        /// </summary>
        public bool GetReductionDataExists(DateTime startDateTime, DateTime endDateTime)
        {
            var ids = GetAllChannelContexts(m_subject);
            List<int> subjectChannelIdList = ids.Values.Where(id => id.HasValue).Select(id => id.Value).ToList<int>();
            return GetReductionDataExists(subjectChannelIdList, startDateTime, endDateTime);
        }

        /// <summary>
        /// Passes Ticks straight through, so a Local and a Utc DateTime with the same clock reading
        /// give the same bounds.
        /// </summary>
        private bool GetReductionDataExists(List<int> subjectChannelIdList, DateTime startDateTime, DateTime endDateTime)
        {
            long startTicks = startDateTime.Ticks;
            long stopTicks = endDateTime.Ticks;

            return DoGetReductionDataExists(subjectChannelIdList, ReductionDataExistsInRangeQuery, startTicks, stopTicks);
        }

        private bool GetReductionDataExists(List<int> subjectChannelIdList)
        {
            return DoGetReductionDataExists(subjectChannelIdList, ReductionDataExistsQuery);
        }

        /// <summary>
        /// Shared existence check: returns true when the formatted query yields at least one row.
        /// An empty list or any exception gives false, so a failed query reads the same as no data.
        /// The time parameters are bound only when both bounds are given.
        /// </summary>
        private bool DoGetReductionDataExists(List<int> subjectChannelIdList, string queryCommand, long? startTicks = null, long? stopTicks = null)
        {
            // Guards the Substring below, which would get a length of -1 for an empty list and
            // throw.
            if (subjectChannelIdList.Count <= 0)
            {
                return false;
            }

            // Builds the literal IN list. Ids 3, 5 and 9 give "3,5,9," and the trailing comma is
            // then trimmed to leave "3,5,9". The ids are ints formatted with the invariant
            // culture, so no group separators appear.
            string inClause = subjectChannelIdList.Aggregate("", (current, i) => current + i.ToString(CultureInfo.InvariantCulture) + ",");
            inClause = inClause.Substring(0, inClause.Length - 1);

            // The fragment for {1} starts with the shared field list, gets one formatted piece per
            // id with the parameter index counting from 0, and ends with the closing piece.
            string statementString = QueryConstants.SelectRowFields;

            int param = 0;
            foreach (int id in subjectChannelIdList)
            {
                statementString += string.Format(QueryConstants.ChannelContextIdMatchesParameterFormat, id, param);
                param++;
            }

            statementString += QueryConstants.ConcludeSingleRowWithWhereClause;

            string queryString = string.Format(queryCommand, inClause, statementString);

            try
            {
                using (SQLiteCommand command = m_db.CreateCommand())
                {
                    command.CommandText = queryString;

                    // Both bounds must be present; a single bound is ignored, and the parameters
                    // are then left unbound.
                    if (startTicks != null && stopTicks != null)
                    {
                        command.Parameters.AddWithValue("$startticks", startTicks.Value);
                        command.Parameters.AddWithValue("$endticks", stopTicks.Value);
                    }

                    // HasRows is read without calling Read, so only the presence of a first row
                    // matters.
                    using (SQLiteDataReader reader = command.ExecuteReader())
                        return reader.HasRows;

                }
            }
            catch (Exception)
            {
                // Any exception from creating or running the command is swallowed here and
                // reported as false.
                return false;
            }

        }

        /// <summary>
        /// Existence of averaged data in a range, gathering the context list in the same way as the
        /// reduction checks.
        /// </summary>
        public bool GetAverageDataExists(DateTime startDateTime, DateTime endDateTime)
        {
            var ids = GetAllChannelContexts(m_subject);
            var subjectChannelIdList = ids.Values.Where(id => id.HasValue).Select(id => id.Value).ToList();
            return GetAverageDataExists(subjectChannelIdList, startDateTime, endDateTime);
        }

        public bool GetAverageDataExists()
        {
            var ids = GetAllChannelContexts(m_subject);
            List<int> subjectChannelIdList = ids.Values.Where(id => id.HasValue).Select(id => id.Value).ToList<int>();
            return GetAverageDataExists(subjectChannelIdList);
        }


        /// <summary>
        /// The inline query lists the same columns as the reduction queries and takes only the IN
        /// list. DoGetReductionDataExists binds $startticks and $endticks because both ticks are
        /// supplied.
        /// </summary>
        private bool GetAverageDataExists(List<int> subjectChannelIdList, DateTime startDateTime, DateTime endDateTime)
        {
            long startTicks = startDateTime.Ticks;
            long stopTicks = endDateTime.Ticks;

            string queryCommand = "SELECT ar.ROWID,cci.SubjectChannelId,rs.Name StatName,di.StartTime,di.EndTime,ar.Value,di.Label, rs.StatisticId, ar.ReductionIntervalId, cci.SubjectChannelId, pr.ParameterId FROM ReductionResult ar    JOIN ChannelParameter pr ON ar.ChannelParameterId = pr.ChannelParameterId   JOIN ReductionDataInterval di ON di.ReductionIntervalId = ar.ReductionIntervalId   JOIN ChannelContextInfo cci ON pr.ChannelContextId = cci.ChannelContextId   JOIN ReductionStatistic rs ON ar.StatisticId = rs.StatisticId WHERE cci.ChannelContextId IN ( {0} ) AND di.StartTime >= $startticks AND di.EndTime <= $endticks ORDER BY ar.ReductionIntervalId , ar.StatisticId, cci.SubjectChannelId, rs.Name	,StartTime,EndTime LIMIT 1";

            return DoGetReductionDataExists(subjectChannelIdList, queryCommand, startTicks, stopTicks);
        }

        /// <summary>
        /// Unranged form with LIMIT 1 and no ordering, passed to the shared existence check.
        /// </summary>
        private bool GetAverageDataExists(List<int> subjectChannelIdList)
        {
            string queryCommand = "SELECT ar.ROWID,cci.SubjectChannelId,rs.Name StatName,di.StartTime,di.EndTime,ar.Value,di.Label, rs.StatisticId, ar.ReductionIntervalId, cci.SubjectChannelId, pr.ParameterId FROM ReductionResult ar    JOIN ChannelParameter pr ON ar.ChannelParameterId = pr.ChannelParameterId   JOIN ReductionDataInterval di ON di.ReductionIntervalId = ar.ReductionIntervalId   JOIN ChannelContextInfo cci ON pr.ChannelContextId = cci.ChannelContextId   JOIN ReductionStatistic rs ON ar.StatisticId = rs.StatisticId WHERE cci.ChannelContextId IN ( {0} ) LIMIT 1";

            return DoGetReductionDataExists(subjectChannelIdList, queryCommand);
        }

        #region Selects

        /// <summary>
        /// Runs a single-value query and returns the first column of the first row as an int. No
        /// rows, or any exception, give 0, so callers cannot tell an empty result from a failed
        /// query.
        /// </summary>
        private int DoScalarInt64Query(string sqlCommand, long? startTicks = null, long? stopTicks = null)
        {
            int returnValue = 0;

            try
            {
                using (var command = m_db.CreateCommand())
                {
                    command.CommandText = sqlCommand;

                    // The range parameters are bound only when both are present, matching the
                    // $startticks and $endticks names used in the ranged count queries.
                    if (startTicks != null && stopTicks != null)
                    {
                        command.Parameters.AddWithValue("$startticks", startTicks.Value);
                        command.Parameters.AddWithValue("$endticks", stopTicks.Value);
                    }

                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            reader.Read();
                            // SQLite hands the count back as a 64-bit integer, so it is read with
                            // GetInt64 and then narrowed to int.
                            returnValue = (int)reader.GetInt64(0);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return returnValue;
        }

        /// <summary>
        /// Counts the joined rows of averaged intervals over the whole file, with IsAverage matched
        /// as the text 'True'. Because this goes through DoScalarInt64Query, a failure reads as 0.
        /// </summary>
        public int GetAverageDataIntervalCount()
        {
            const string sqlCommand = @"SELECT COUNT(di.ReductionIntervalId) FROM ReductionDataInterval di JOIN ReductionResult ar ON ar.ReductionInterVALiD=di.ReductionInterValID WHERE IsAverage='True'";
            return DoScalarInt64Query(sqlCommand);
        }

        /// <summary>
        /// Range form. DISTINCT makes each interval count once however many result rows join to it,
        /// so one interval with three statistics counts as 1.
        /// </summary>
        public int GetAverageDataIntervalCount(DateTime startDateTime, DateTime endDateTime)
        {
            const string sqlCommand = @"SELECT COUNT(DISTINCT(di.ReductionIntervalId)) FROM ReductionDataInterval di JOIN ReductionResult ar ON ar.ReductionInterVALiD=di.ReductionInterValID WHERE IsAverage='True'  AND StartTime >= $startticks AND EndTime <= $endticks ";
            return DoScalarInt64Query(sqlCommand, startDateTime.Ticks, endDateTime.Ticks);
        }

        /// <summary>
        /// Counts the joined rows of reduction intervals, with IsAverage matched as the text
        /// 'False'.
        /// </summary>
        public int GetReductionDataIntervalCount()
        {
            const string sqlCommand = @"SELECT COUNT(di.ReductionInterValID) FROM ReductionDataInterval di JOIN ReductionResult ar	ON ar.ReductionInterVALiD=di.ReductionInterValID WHERE IsAverage='False'	";
            return DoScalarInt64Query(sqlCommand);
        }

        /// <summary>
        /// Counts the result rows joined to reduction intervals that lie wholly inside the range.
        /// The bounds are bound as $startticks and $endticks from Ticks.
        /// </summary>
        public int GetReductionDataIntervalCount(DateTime startDateTime, DateTime endDateTime)
        {
            const string sqlCommand = @"SELECT COUNT(ar.ReductionIntervalId) FROM ReductionDataInterval di JOIN ReductionResult ar ON ar.ReductionInterVALiD=di.ReductionInterValID WHERE IsAverage='False'" + "  AND StartTime >= $startticks AND EndTime <= $endticks ";
            return DoScalarInt64Query(sqlCommand, startDateTime.Ticks, endDateTime.Ticks);
        }

        /// <summary>
        /// The subject's context ids are gathered now, but no averaged-data query runs until the
        /// caller enumerates the returned sequence.
        /// </summary>
        public IEnumerable<AverageData> ReadEnumerableAverageData(DateTime startDateTime, DateTime endDateTime)
        {
            var ids = GetAllChannelContexts(m_subject);
            var subjectChannelIdList = ids.Values.Where(id => id.HasValue).Select(id => id.Value).ToList();
            return GetAverageData(subjectChannelIdList, startDateTime, endDateTime);
        }

        public IEnumerable<AverageData> ReadEnumerableAverageData()
        {
            var ids = GetAllChannelContexts(m_subject);
            var subjectChannelIdList = ids.Values.Where(id => id.HasValue).Select(id => id.Value).ToList();
            return GetAverageData(subjectChannelIdList);
        }

        /// <summary>
        /// Uses the long command and passes the range as ticks, which also makes the interval query
        /// take its range form.
        /// </summary>
        private IEnumerable<AverageData> GetAverageData( List<int> subjectChannelIdList, DateTime startDateTime, DateTime endDateTime)
        {
            return GetAverageData(subjectChannelIdList, QueryConstants.LongGetAverageDataCommand, startDateTime.Ticks, endDateTime.Ticks);
        }
        /// <summary>
        /// Uses the short command with no range, so every averaging interval id is listed.
        /// </summary>
        private IEnumerable<AverageData> GetAverageData(List<int> subjectChannelIdList)
        {
            return GetAverageData(subjectChannelIdList, QueryConstants.ShortGetAverageDataCommand);
        }

        /// <summary>
        /// Iterator that first lists averaging interval ids, all of them or those in range, then
        /// runs the per-interval query with reductionIntervalId bound for each id. It yields one
        /// AverageData per result row. Being an iterator, even the empty-list check runs only on
        /// enumeration, and two readers stay open on m_db while the caller consumes rows.
        /// </summary>
        private IEnumerable<AverageData> GetAverageData(List<int> subjectChannelIdList, string queryCommand, long? startTicks = null, long? stopTicks = null)
        {
            if (subjectChannelIdList.Count <= 0)
            {
                yield break;
            }

            string inClause = subjectChannelIdList.Aggregate("", (current, i) => current + i.ToString(CultureInfo.InvariantCulture) + ",");
            inClause = inClause.Substring(0, inClause.Length - 1);

            string statementString = QueryConstants.SelectRowFields;

            var param = 0;
            foreach (int id in subjectChannelIdList)
            {
                statementString += string.Format(QueryConstants.ChannelContextIdMatchesParameterFormat, id, param);
                param++;
            }

            statementString += QueryConstants.ConcludeSingleRowWithWhereClause;

            string queryString = string.Format(queryCommand, inClause, statementString);

            using (SQLiteCommand command = m_db.CreateCommand())
            {
                string intervalQuery = QueryConstants.AverageIntervalIdsCommand;
                // Chooses the range form of the interval-id query when both bounds are given.
                if (startTicks != null && stopTicks != null)
                {
                    intervalQuery = QueryConstants.AverageIntervalIdsInRangeCommand;
                }

                command.CommandText = intervalQuery;

                if (startTicks != null && stopTicks != null)
                {
                    command.Parameters.AddWithValue("$startticks", startTicks.Value);
                    command.Parameters.AddWithValue("$endticks", stopTicks.Value);
                }

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Each interval id drives its own result query, so the number of queries
                        // grows with the number of averaging intervals.
                        long id = reader.GetInt64(0);

                        using (SQLiteCommand resultCommand = m_db.CreateCommand())
                        {
                            resultCommand.CommandText = queryString;
                            resultCommand.Parameters.AddWithValue("reductionIntervalId", id);
                            using (SQLiteDataReader resultsReader = resultCommand.ExecuteReader())
                            {
                                while (resultsReader.Read())
                                {
                                    var avgData = new AverageData();
                                    // Columns of the per-interval query are read by position. 0 is
                                    // start ticks, 1 end ticks, 2 the value, 3 the interval id, 4
                                    // the subject channel id (NULL is read as 0) and 5 the
                                    // parameter id.
                                    avgData.Value = resultsReader.GetValue(2);
                                    avgData.StartTime = ConvertNetworkValueToDateTime(resultsReader.GetInt64(0), DateTimeKind.Utc);
                                    avgData.EndTime = ConvertNetworkValueToDateTime(resultsReader.GetInt64(1),DateTimeKind.Utc);
                                    avgData.AveragedIntervalID = resultsReader.GetInt64(3);
                                    avgData.SubjectChannelID = resultsReader.IsDBNull(4) ? 0 : resultsReader.GetInt64(4);
                                    avgData.ParameterID = resultsReader.GetInt64(5);
                                    avgData.SubjectID = m_subject.SubjectId;

                                    yield return avgData;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns stored ticks into a DateTime of the requested kind. Ticks at or beyond either
        /// DateTime limit collapse to DateTime.MinValue, so 0 or a negative count becomes MinValue
        /// instead of making the constructor throw. Other values are read as UTC and converted to
        /// local time only when Local is asked for.
        /// </summary>
        private DateTime ConvertNetworkValueToDateTime(long ticks, DateTimeKind kind)
        {
            if (ticks <= DateTime.MinValue.Ticks || ticks >= DateTime.MaxValue.Ticks)
            {
                return new DateTime(DateTime.MinValue.Ticks, kind);
            }

            DateTime utcTime = new DateTime(ticks, DateTimeKind.Utc);
            if (kind == DateTimeKind.Local)
            {
                return utcTime.ToLocalTime();
            }

            return utcTime;
        }

        /// <summary>
        /// Earliest time across reduction and averaged results. Either query may give null, and a
        /// null side yields the other; 09:00 from results and 08:30 from averages give 08:30.
        /// </summary>
        public DateTime? MinResultTime {
            get {
                DateTime? time1 = GetMinMaxResultTime(QueryConstants.MinTimeFromReductionResultCommand);
                DateTime? time2 = GetMinMaxResultTime(QueryConstants.MinTimeFromReductionAverageCommand);
                if (!time1.HasValue)
                    return time2;
                if (!time2.HasValue)
                    return time1;
                return time1.Value < time2.Value ? time1 : time2;
            }
        }

        /// <summary>
        /// Latest time across both kinds of result, with the same null handling; 17:00 and 18:15
        /// give 18:15.
        /// </summary>
        public DateTime? MaxResultTime {
            get {
                DateTime? time1 = GetMinMaxResultTime(QueryConstants.MaxTimeFromReductionResultCommand);
                DateTime? time2 = GetMinMaxResultTime(QueryConstants.MaxTimeFromReductionAverageCommand);
                if (!time1.HasValue)
                    return time2;
                if (!time2.HasValue)
                    return time1;
                return time1.Value > time2.Value ? time1 : time2;
            }
        }

        /// <summary>
        /// Reads the first column of the first row as ticks. A NULL value or no row gives null.
        /// Unlike the scalar counters, this method does not catch exceptions.
        /// </summary>
        private DateTime? GetMinMaxResultTime(string queryCommand) {
            using (SQLiteCommand command = m_db.CreateCommand()) {
                command.CommandText = queryCommand;
                using(SQLiteDataReader dataReader = command.ExecuteReader()) {
                    if (dataReader.HasRows) {
                        dataReader.Read();
                        return dataReader.IsDBNull(0) ? (DateTime?)null : ConvertNetworkValueToDateTime(dataReader.GetInt64(0),DateTimeKind.Utc); 
                    }
                }
            }
            return (DateTime?)null;
        }

        /// <summary>
        /// Lazy read of every reduction row for the subject's configured channels. Rows are ordered
        /// by interval, statistic, the {1} fragment, channel parameter and time.
        /// </summary>
        public IEnumerable<ReductionData> ReadEnumerableReductionData()
        {
            var ids = GetAllChannelContexts(m_subject);
            var subjectChannelIdList = ids.Values.Where(id => id.HasValue).Select(id => id.Value).ToList();
            return GetReductionData(subjectChannelIdList);
        }

        /// <summary>
        /// Range form, keeping only intervals wholly inside the two times, compared by raw Ticks.
        /// </summary>
        public IEnumerable<ReductionData> ReadEnumerableReductionData(DateTime startDateTime, DateTime endDateTime)
        {
            var ids = GetAllChannelContexts(m_subject);
            var subjectChannelIdList = ids.Values.Where(id => id.HasValue).Select(id => id.Value).ToList();
            return GetReductionData(subjectChannelIdList, OrderedReductionDataInRangeQuery, startDateTime.Ticks, endDateTime.Ticks);
        }

        private IEnumerable<ReductionData> GetReductionData(List<int> subjectChannelIdList)
        {
            return GetReductionData(subjectChannelIdList, OrderedReductionDataQuery);
        }

        /// <summary>
        /// Removes every character that \w does not match, leaving letters, digits and underscores,
        /// so "Day 1-A" becomes "Day1A".
        /// </summary>
        private static string SanitiseString(string dirtyString) {
            return Regex.Replace(dirtyString, @"[^\w\d_]", "");
        }

        /// <summary>
        /// Iterator that runs one ordered query and yields a ReductionData per row. Like
        /// GetAverageData, it does nothing until enumerated and holds its reader open on m_db
        /// during enumeration.
        /// </summary>
        private IEnumerable<ReductionData> GetReductionData(List<int> subjectChannelIdList, string queryCommand, long? startTicks = null, long? stopTicks = null)
        {
            if (subjectChannelIdList.Count <= 0)
            {
                yield break;
            }

            var inClause = subjectChannelIdList.Aggregate("", (current, i) => current + i.ToString(CultureInfo.InvariantCulture) + ",");
            inClause = inClause.Substring(0, inClause.Length - 1);

            var statementString = QueryConstants.SelectRowFields;

            var param = 0;
            foreach (int id in subjectChannelIdList)
            {
                statementString += string.Format(QueryConstants.ChannelContextIdMatchesParameterFormat, id, param);
                param++;
            }

            statementString += QueryConstants.ConcludeSingleRowWithWhereClause;

            var queryString = string.Format(queryCommand, inClause, statementString);

            using (SQLiteCommand command = m_db.CreateCommand()) {
                command.CommandText = queryString;

                if (startTicks != null && stopTicks != null) {
                    command.Parameters.AddWithValue("$startticks", startTicks.Value);
                    command.Parameters.AddWithValue("$endticks", stopTicks.Value);
                }

                using (SQLiteDataReader reader = command.ExecuteReader()) {
                    while (reader.Read()) {
                        // Columns are read by position from the select list. 2 is the statistic
                        // name, 3 and 4 the start and end ticks, 5 the value, 6 the label (NULL
                        // becomes empty, others are sanitised), 7 the statistic id, 8 the interval
                        // id, 9 the subject channel id (NULL becomes 0) and 10 the parameter id.
                        ReductionData reductionData = new ReductionData {
                            Value = reader.GetValue(5),
                            StatisticID = reader.GetInt64(7),
                            ReductionIntervalID = reader.GetInt64(8),
                            StatName = reader.GetString(2),
                            IntervalLabel = reader.IsDBNull(6) ? String.Empty : SanitiseString(reader.GetString(6)),
                            StartTime = ConvertNetworkValueToDateTime(reader.GetInt64(3),DateTimeKind.Utc),
                            EndTime = ConvertNetworkValueToDateTime(reader.GetInt64(4),DateTimeKind.Utc),
                            SubjectChannelID = reader.IsDBNull(9) ? 0 : reader.GetInt64(9),
                            ParameterID = reader.GetInt64(10),
                            SubjectID = m_subject.SubjectId
                        };

                        yield return reductionData;
                    }
                }
            }
        }


        /// <summary>
        /// Looks up the context for the channel and its algorithm. A channel with no context yields
        /// an empty sequence instead of a query.
        /// </summary>
        public IEnumerable<ChannelParameterLabel> ReadIndividualChannelParameterLabelsForExport(SubjectChannel subjectChannel) {
            var cfgChannelId = GetConfigurationChannelId(subjectChannel.SubjectChannelId, subjectChannel.AlgorithmInfo.AlgorithmId);
            if (cfgChannelId == null)
                return Enumerable.Empty<ChannelParameterLabel>();
            else
                return ReadChannelParameterLabelsForExport(cfgChannelId.Value);
        }

        /// <summary>
        /// Iterator over the label rows of one context; the id is formatted into the query text
        /// with the invariant culture. A NULL unit, channel label or algorithm label becomes an
        /// empty string, and a NULL subject channel id becomes 0. The parameter name is read with
        /// GetString and no NULL check, so it must not be NULL.
        /// </summary>
        private IEnumerable<ChannelParameterLabel> ReadChannelParameterLabelsForExport(int channelId)
        {
            string queryString = string.Format(QueryConstants.ChannelParameterLabelsQuery, channelId.ToString(CultureInfo.InvariantCulture));

            using (SQLiteCommand command = m_db.CreateCommand()) {
                command.CommandText = queryString;

                using (var dataReader = command.ExecuteReader()) {
                    while (dataReader.Read()) {
                        var channelParameterLabel = new ChannelParameterLabel {
                            ParameterName = dataReader.GetString(0),
                            ParameterUnit = dataReader.IsDBNull(1) ? "" : dataReader.GetString(1),
                            ChannelLabel = dataReader.IsDBNull(2) ? "" : dataReader.GetString(2),
                            AlgorithmLabel = dataReader.IsDBNull(3) ? "" : dataReader.GetString(3),
                            ParameterId = dataReader.GetInt64(4),
                            SubjectChannelId = dataReader.IsDBNull(5) ? 0 : dataReader.GetInt64(5)
                        };
                        
                        yield return channelParameterLabel;
                    }
                }
            }
        }

        #endregion

        #region Setup

        /// <summary>
        /// Rebuilds this shard's path from the values that OpenShard stored.
        /// </summary>
        public string DatabaseFilePath() {
            return DatabaseFilePath(m_resultsBaseString, m_subject);
        }

        /// <summary>
        /// Forwards the subject's id and name to the formatting overload.
        /// </summary>
        public static string DatabaseFilePath(string resultsBaseString, Subject subject) {
            return DatabaseFilePath(resultsBaseString, subject.SubjectId, subject.Name);
        }

        public static string DatabaseFilePath(string resultsBaseString, long subjectId, string subjectName) {
            // For example, subject 7 named "A" gives base + ".7.A.DravadexResults".
            return string.Format(@"{0}.{1}.{2}.{3}", resultsBaseString, subjectId, subjectName, ResultsDatabase.ShardFileExtension);
        }

        /// <summary>
        /// Runs the given SQL and yields each row as a dictionary from column name to its value as
        /// text. SQLiteDataReader.GetValues returns a NameValueCollection whose enumeration gives
        /// the keys, so each key is looked up again in the same collection.
        /// </summary>
        internal IEnumerable<Dictionary<string, string>> ReadRowValuesIntoDictionaries(string sqlCommandString) {
            using (SQLiteCommand command = m_db.CreateCommand()) {
                command.CommandText = sqlCommandString;

                using (var dataReader = command.ExecuteReader()) {
                    while (dataReader.Read()) {
                        var nvCollection = dataReader.GetValues();
                        var dictRowValues = nvCollection.Cast<object>().ToDictionary(x => x.ToString(), x => nvCollection[x.ToString()]);
                        yield return dictRowValues;
                    }
                }
            }
        }

        private void CreateDatabaseWithSubject(string resultsBaseString, Subject subject) {
            m_resultsBaseString = resultsBaseString;
            m_subject = subject;

            string dbPath = DatabaseFilePath();
            SQLiteConnection.CreateFile(dbPath);
            GarrezoLogger.InfoFormat("Creating query database for subject '{0}' with path: '{1}'", subject, dbPath);

            m_db = new SQLiteConnection(ResultsDatabase.GetConnectionString(dbPath));
            m_db.Open();

            // synchronous=OFF lets SQLite hand writes to the operating system without waiting for
            // them to reach disk, and temp_store=2 keeps temporary tables and indices in memory.
            ExecuteNonQuery("synchronous", "OFF");
            ExecuteNonQuery("temp_store", "2");

            using (var command = m_db.CreateCommand()) {
                command.CommandText = ExecuteResource("ResultsDatabaseInitializationScript.sql");

                int result = command.ExecuteNonQuery();
            }

            // The insert commands need the open connection. PopulateTables records
            // CurrentDatabaseSchemaVersion together with the current UTC ticks as the last-written
            // time.
            CreateCommonCommands();
            PopulateTables();
        }

        /// <summary>
        /// Sets the file at currentDbPath aside and builds a new one. OpenShard closes the
        /// connection before calling this, so the file is not held open while it is moved or
        /// deleted.
        /// </summary>
        private void MoveAndCreateDatabaseWithSubject(string resultsBaseString, Subject subject, string currentDbPath) {

            // Move that DB and create a new one
            string directoryName = Path.GetDirectoryName(currentDbPath);
            if (!string.IsNullOrEmpty(directoryName)) {
                // The file is renamed to a new GUID with a .pmo2.sqlite.bad suffix in the same
                // folder, so each set-aside file gets its own name. A bare file name with no
                // folder part is deleted instead.
                File.Move(currentDbPath, Path.Combine(directoryName, string.Format("{0}{1}", Guid.NewGuid(), ".pmo2.sqlite.bad")));
            }
            else {
                File.Delete(currentDbPath);
            }

            CreateDatabaseWithSubject(resultsBaseString, subject);
        }

        /// <summary>
        /// Runs the embedded duplicate-cleanup script, then calls PopulateTables with
        /// CurrentDatabaseSchemaVersion. The second integrity check in OpenShard reads that version
        /// back.
        /// </summary>
        private void CleanupData()
        {
            using (SQLiteCommand command = m_db.CreateCommand())
            {
                command.CommandText = ExecuteResource(@"ResultsDatabaseRowValueDuplicateCleanup.sql");

                command.ExecuteNonQuery();
            }

            PopulateTables();
            GarrezoLogger.InfoFormat("Cleaning up row value duplicates for subject '{0}'", m_subject, CurrentDatabaseSchemaVersion);
        }

        /// <summary>
        /// Opens or creates the subject's shard file and leaves m_db open. A new file is built from
        /// the script. An existing file is checked, and if that fails it is either rebuilt with the
        /// old file set aside (versions 0 to 3) or cleaned and followed by insertUnitsAction
        /// (version 4). A repair that still fails the check throws. bIsFix is passed to every
        /// integrity check.
        /// </summary>
        public void OpenShard(string resultsBaseString, Subject subject, bool bIsFix, string experimentTimeZone = "", Action insertUnitsAction = null)
        {
            m_resultsBaseString = resultsBaseString;
            m_subject = subject;

            GarrezoLogger.InfoFormat("Opening database shard for subject: {0}", subject.SubjectId);

            string dbPath = DatabaseFilePath();
            if (!File.Exists(dbPath)) {
                GarrezoLogger.InfoFormat("Database file not found, creating and populating");
                CreateDatabaseWithSubject(m_resultsBaseString, subject);
            } else {
                m_db = new SQLiteConnection(ResultsDatabase.GetConnectionString(dbPath));
                m_db.Open();

                ExecuteNonQuery("synchronous", "OFF");
                ExecuteNonQuery("temp_store", "2");

                CreateCommonCommands();

                if (!CheckDatabaseIntegrity(bIsFix))
                {
                    GarrezoLogger.InfoFormat("Database is not in a valid state.  Attempting to correct...");
                    // Version 0 also covers a file whose version query failed or returned no row,
                    // so an unreadable state table leads to a rebuild.
                    switch (GetDatabaseSchemaVersionState())
                    {
                        case 0:
                        case 1:
                        case 2:
                        case 3:
                            // Releases the connection and cached commands before the file is
                            // moved. CreateDatabaseWithSubject then opens a fresh connection and
                            // prepares new commands.
                            CloseDatabase();
                            MoveAndCreateDatabaseWithSubject(resultsBaseString, subject, dbPath);
                            break;

                        case 4:
                            CleanupData();
                            // insertUnitsAction runs only after a version 4 cleanup; null is
                            // allowed and skipped.
                            insertUnitsAction?.Invoke();
                            break;
                    }

                    // The second check reloads the channel caches from the repaired file. A
                    // version outside 0 to 4 passes through the switch unchanged, so it reaches
                    // this check as it was.
                    if (!CheckDatabaseIntegrity(bIsFix))
                    {
                        throw new Exception("Unable to correct corrupt database");
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the stored schema version equals CurrentDatabaseSchemaVersion and
        /// the channel context rows load. While loading, it fills m_channelCache and, outside fix
        /// mode, m_channelIdLookup. Any exception gives false, and rows loaded before the failure
        /// stay in the caches.
        /// </summary>
        protected bool CheckDatabaseIntegrity(bool bIsFix)
        {
            try
            {
                if (CurrentDatabaseSchemaVersion == GetDatabaseSchemaVersionState()) // nothing to fix if we're current
                {
                    using (SQLiteCommand command = m_db.CreateCommand())
                    {
                        command.CommandText = QueryConstants.LoadChannelContextInfoQuery;

                        using (SQLiteDataReader dataReader = command.ExecuteReader()) {
                            while (dataReader.Read()) {
                                int channelContextId = dataReader.GetInt32(0);
                                long subjectChannelId = dataReader.GetInt64(1);
                                int algorithmId = dataReader.GetInt32(2);

                                m_channelCache[channelContextId] = Tuple.Create(subjectChannelId, algorithmId);
                                // The reverse lookup from subject channel to context is filled
                                // outside fix mode, so a shard opened on an existing file can
                                // insert without a ConfigureChannel call. The first context seen
                                // for a subject channel wins, and later duplicates are ignored.
                                if (!bIsFix) {
                                    if (!m_channelIdLookup.ContainsKey(subjectChannelId)) {
                                        m_channelIdLookup[subjectChannelId] = channelContextId;
                                    }
                                }
                            }
                        }
                    }

                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the stored schema version. No row, or an SQLiteException, gives 0, which OpenShard
        /// treats as a rebuild case; other exception types are not caught.
        /// </summary>
        private int GetDatabaseSchemaVersionState() {
            int curState = 0;
            using (SQLiteCommand command = m_db.CreateCommand())
            {
                command.CommandText = QueryConstants.QueryCurrentDatabaseSchemaVersion;

                try
                {
                    using (SQLiteDataReader dataReader = command.ExecuteReader())
                    {
                        if (dataReader.Read())
                        {
                            curState = dataReader.GetInt32(0);
                        }
                    }
                }
                catch (SQLiteException)
                {
                    curState = 0;
                }
            }
            return curState;
        }

        /// <summary>
        /// Writes the schema version and the current UTC ticks through the generic state command.
        /// Called when a file is created and after cleanup.
        /// </summary>
        private void PopulateTables()
        {
            using (var command = m_db.CreateCommand())
            {
                command.CommandText = QueryConstants.GenericPopulateDatabaseStateCommand;
                command.Parameters.AddWithValue("schemaVersion", CurrentDatabaseSchemaVersion);
                command.Parameters.AddWithValue("lastWritten", DateTime.UtcNow.Ticks);

                int result = command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Prepares the two insert commands on the current connection. It has to run again whenever
        /// m_db is replaced, and both open paths call it.
        /// </summary>
        private void CreateCommonCommands()
        {
            m_averageResultCommand_cache = new SQLiteCommand(QueryConstants.InsertAverageResultCommand, m_db);
            m_reductionResultCommand_cache = new SQLiteCommand(QueryConstants.InsertReductionResultCommand, m_db);
        }

        /// <summary>
        /// Inserts a channel context row keyed by subject channel and algorithm, with the algorithm
        /// bound as channelIndex. It returns the new id through ExecuteScalarStatement, which must
        /// run right after the insert on the same connection. Empty labels are stored as NULL by
        /// CreateParameter.
        /// </summary>
        private int AddStatementForString(long subjChannelId, int algorithmId, string channelLabel, string algorithmLabel)
        {
            using (var command = m_db.CreateCommand())
            {
                command.CommandText = QueryConstants.ChannelParameterInsertCommand;
                command.Parameters.Add(CreateParameter("subjectChannelId", subjChannelId));
                command.Parameters.Add(CreateParameter("channelIndex", algorithmId));
                command.Parameters.Add(CreateParameter("channelLabel", channelLabel));
                command.Parameters.Add(CreateParameter("algorithmLabel", algorithmLabel));

                var result = command.ExecuteNonQuery();
            }

            return ExecuteScalarStatement();
        }

        /// <summary>
        /// Finds the context id for a subject channel and algorithm, reading only the first
        /// matching row. Returns null when no row matches.
        /// </summary>
        private int? GetConfigurationChannelId(long subjChannelId, int algorithmId)
        {
            using (var statement = m_db.CreateCommand())
            {
                statement.CommandText = QueryConstants.ChannelParameterSelectCommand;
                statement.Parameters.Add(CreateParameter("subjectChannelId", subjChannelId));
                statement.Parameters.Add(CreateParameter("channelIndex", algorithmId));

                using (var reader = statement.ExecuteReader())
                {
                    if (reader.Read())
                        return reader.GetInt32(0);
                }
            }

            return null;
        }

        /// <summary>
        /// Maps each of the subject's channels to its context id, or to null when it has none. Keys
        /// are subject channel ids, so if two channels share an id the later one wins.
        /// </summary>
        private Dictionary<long, int?> GetAllChannelContexts(Subject subject) {
            var channelContexts = new Dictionary<long, int?>();
            foreach (var channel in subject.Channels)
            {
                channelContexts[channel.SubjectChannelId] = GetConfigurationChannelId(channel.SubjectChannelId, channel.AlgorithmInfo.AlgorithmId);
            }
            return channelContexts;
        }

        /// <summary>
        /// Resolves a subject channel and statistic to the stored statistic id, caching the result
        /// by context id and statistic. This throws if ConfigureChannel or the integrity
        /// load has not mapped the channel, or if the statistic row is missing.
        /// </summary>
        private int AddStatIdToDatabaseCache(long subjectChannelId, int statId)
        {
            if (!m_channelIdLookup.ContainsKey(subjectChannelId))
                throw new InvalidDataException();

            // The cache key uses the context id, so two subject channels pointed at the same
            // context share entries.
            var configurationChannelId = m_channelIdLookup[subjectChannelId];
            var key = Tuple.Create(configurationChannelId, statId);
            if (m_statId_cache.ContainsKey(key))
                return m_statId_cache[key];

            var databaseStatisticId = ExecuteScalarIdFromStatisticStatement(configurationChannelId, statId);
            if (databaseStatisticId == -1)
            {
                GarrezoLogger.FatalFormat("Unable to find statistic {1} for subject channel {0}", subjectChannelId, statId);
                throw new InvalidDataException();
            }

            m_statId_cache[key] = databaseStatisticId;
            return databaseStatisticId;
        }

        /// <summary>
        /// Returns the statistic row id for a context and statistic, or -1 when none exists.
        /// AddStatIdToDatabaseCache and AddToDatabaseCaches both test for -1 as the miss marker.
        /// </summary>
        private int ExecuteScalarIdFromStatisticStatement(int configurationChannelId, int statId)
        {
            using (var statement = m_db.CreateCommand())
            {
                statement.CommandText = QueryConstants.SortedStatSelectCommand;
                statement.Parameters.Add(CreateParameter("channelContextId", configurationChannelId));
                statement.Parameters.Add(CreateParameter("statID", statId));

                using (var reader = statement.ExecuteReader())
                {
                    if (reader.Read())
                        return reader.GetInt32(0);
                }
            }

            return -1;
        }

        /// <summary>
        /// Collects statistic names for a subject channel and algorithm, keyed by statistic id.
        /// NULL names become empty strings, and a repeated id makes Dictionary.Add throw.
        /// </summary>
        internal IDictionary<int, string> GetStatisticNames(long subjChannelId, int algorithmId)
        {
            var statisticNames = new Dictionary<int, string>();
            using (var statement = m_db.CreateCommand())
            {
                statement.CommandText = QueryConstants.StatisticNamesSelectCommand;
                statement.Parameters.Add(CreateParameter("subjectChannelId", subjChannelId));
                statement.Parameters.Add(CreateParameter("channelIndex", algorithmId));

                using (var reader = statement.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        statisticNames.Add(reader.GetInt32(0), reader.IsDBNull(1) ? "" : reader.GetString(1));
                    }
                }
            }

            return statisticNames;
        }

        /// <summary>
        /// Looks up an averaging interval by exact start and end ticks. Returns -1 when none
        /// exists, so the caller creates one.
        /// </summary>
        private int TryGetAveragingIntervalIdFromDatabaseCache(DateTime start, DateTime end)
        {
            using (var statement = m_db.CreateCommand())
            {
                statement.CommandText = QueryConstants.AveragingIntervalSelectCommand;
                statement.Parameters.Add(CreateParameter("startTime", start.Ticks));
                statement.Parameters.Add(CreateParameter("endTime", end.Ticks));

                using (var reader = statement.ExecuteReader())
                {
                    if (reader.Read())
                        return reader.GetInt32(0);
                }

                return -1;
            }
        }

        /// <summary>
        /// Returns the averaging interval ids in range, or null rather than an empty list when none
        /// match. The delete methods test for null to skip the transaction.
        /// </summary>
        private List<long> GetAveragingIntervalIds(DateTime start, DateTime end)
        {
            List<long> intervalIds = null;
            using (var statement = m_db.CreateCommand())
            {
                statement.CommandText = QueryConstants.AveragingIntervalIdsInRangeCommand;
                statement.Parameters.Add(CreateParameter("startTime", start.Ticks));
                statement.Parameters.Add(CreateParameter("endTime", end.Ticks));

                using (var reader = statement.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (intervalIds == null)
                            intervalIds = new List<long>();
                        intervalIds.Add(reader.GetInt64(0));
                    }
                }
            }

            return intervalIds;
        }

        /// <summary>
        /// Exact lookup by start, end and trimmed label, returning -1 on a miss. Trimming here
        /// matches CreateReductionInterval, so " Day " and "Day" resolve to the same row.
        /// </summary>
        private int TryGetReductionIntervalIdFromDatabaseCache(DateTime start, DateTime end, string intervalLabel)
        {
            using (var statement = m_db.CreateCommand())
            {
                statement.CommandText = QueryConstants.ReductionIntervalSelectCommand;
                statement.Parameters.Add(CreateParameter("startTime", start.Ticks));
                statement.Parameters.Add(CreateParameter("endTime", end.Ticks));
                statement.Parameters.Add(CreateParameter("label", intervalLabel.Trim()));

                using (var reader = statement.ExecuteReader())
                {
                    if (reader.Read())
                        return reader.GetInt32(0);
                }

                return -1;
            }
        }

        /// <summary>
        /// Returns the matching reduction interval ids, or null when none match. An empty label
        /// selects the range query that takes no label parameter; a non-empty label switches to the
        /// labelled query and binds it.
        /// </summary>
        private List<long> GetReductionIntervalIds(DateTime start, DateTime end, string intervalLabel = "")
        {
            List<long> intervalIds = null;
            string queryString = intervalLabel == "" ? QueryConstants.ReductionIntervalIdsInRangeCommand : QueryConstants.LabeledReductionIntervalIdsInRangeCommand;
            using (var statement = m_db.CreateCommand())
            {
                statement.CommandText = queryString;
                statement.Parameters.Add(CreateParameter("startTime", start.Ticks));
                statement.Parameters.Add(CreateParameter("endTime", end.Ticks));
                if (intervalLabel != "")
                    statement.Parameters.Add(CreateParameter("label", intervalLabel));

                using (var reader = statement.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (intervalIds == null)
                            intervalIds = new List<long>();
                        intervalIds.Add(reader.GetInt64(0));
                    }
                }
            }

            return intervalIds;
        }

        /// <summary>
        /// Makes sure the subject channel maps to a context for this algorithm, reusing a context
        /// before inserting one. If the current mapping already holds this (channel, algorithm)
        /// pair, nothing happens. If another cached context holds the pair, the lookup is repointed
        /// to it; otherwise a new context row is inserted. With context 40 cached as (12, 3),
        /// ConfigureChannel(12, 3, ...) sets 12 → 40 and writes nothing.
        /// </summary>
        public void ConfigureChannel(long subjectChannelId, int algorithmId, string channelLabel, string algorithmLabel)
        {
            var key = Tuple.Create(subjectChannelId, algorithmId);

            if (m_channelIdLookup.ContainsKey(subjectChannelId))
            {
                var existingChannelContextId = m_channelIdLookup[subjectChannelId];
                // Tuple.Equals compares item by item, so a freshly created (id, algorithm) tuple
                // matches a cached one holding the same values.
                if (m_channelCache[existingChannelContextId].Equals(key))
                    return;
            }

            // ContainsValue scans every cached context. This case covers, for example, contexts
            // loaded in fix mode, where the reverse lookup was not filled.
            if (m_channelCache.ContainsValue(key))
            {
                m_channelIdLookup[subjectChannelId] = m_channelCache.First(pair => Equals(pair.Value, key)).Key;
                return;
            }

            // Channel and algorithm labels are written only here, when a new context is created;
            // existing contexts keep their stored labels.
            var channelContextId = AddStatementForString(subjectChannelId, algorithmId, channelLabel, algorithmLabel);
            m_channelCache[channelContextId] = key;
            m_channelIdLookup[subjectChannelId] = channelContextId;
        }

        /// <summary>
        /// Stores the start and end ticks unchanged, because the Utc kind is only a relabel: a
        /// Local 10:00 is written with the ticks of 10:00. The new row id comes back through
        /// ExecuteScalarStatement.
        /// </summary>
        private int CreateAveragingInterval(DateTime start, DateTime end)
        {
            using (var statement = m_db.CreateCommand())
            {
                var utcStart = new DateTime(start.Ticks, DateTimeKind.Utc);
                var utcEnd = new DateTime(end.Ticks, DateTimeKind.Utc);
                statement.CommandText = QueryConstants.AveragingIntervalInsertCommand;
                statement.Parameters.Add(CreateParameter("intervalStart", utcStart.Ticks));
                statement.Parameters.Add(CreateParameter("intervalEnd", utcEnd.Ticks));
                var result = statement.ExecuteNonQuery();
            }

            return ExecuteScalarStatement();
        }

        /// <summary>
        /// Works like CreateAveragingInterval but adds a trimmed label, so " Day 1 " is stored as
        /// "Day 1".
        /// </summary>
        private int CreateReductionInterval(DateTime start, DateTime end, string intervalLabel)
        {
            using (var statement = m_db.CreateCommand())
            {
                var utcStart = new DateTime(start.Ticks, DateTimeKind.Utc);
                var utcEnd = new DateTime(end.Ticks, DateTimeKind.Utc);
                statement.CommandText = QueryConstants.ReductionIntervalInsertCommand;
                statement.Parameters.Add(CreateParameter("intervalStart", utcStart.Ticks));
                statement.Parameters.Add(CreateParameter("intervalEnd", utcEnd.Ticks));
                statement.Parameters.Add(CreateParameter("intervalLabel", intervalLabel.Trim()));
                var result = statement.ExecuteNonQuery();
            }

            return ExecuteScalarStatement();
        }

        /// <summary>
        /// Reads the key that the GetLastPrimaryKey query returns on this connection, so it must
        /// follow the insert directly. The boxed scalar is unboxed as long before being narrowed to
        /// int, since unboxing a long straight to int throws InvalidCastException.
        /// </summary>
        private int ExecuteScalarStatement()
        {
            using (var statement = m_db.CreateCommand())
            {
                statement.CommandText = QueryConstants.GetLastPrimaryKey;
                return (int)(long)statement.ExecuteScalar();
            }
        }

        #endregion

        #region Generic calls to execute SQL

        /// <summary>
        /// Inserts a statistic row for a context. statName is trimmed, so a null name throws. A
        /// null or blank resultType is stored as NULL, because the trimmed empty string becomes
        /// DBNull.
        /// </summary>
        private void InsertAStringIntoTheStatisticLookupTable(int configurationChannelId, int statID, string statName, string resultType)
        {
            using (var statement = m_db.CreateCommand())
            {
                statement.CommandText = QueryConstants.SortedStatInsertCommand;
                statement.Parameters.Add(CreateParameter("configurationChannelId", configurationChannelId));
                statement.Parameters.Add(CreateParameter("statID", statID));
                statement.Parameters.Add(CreateParameter("statName", statName.Trim()));
                statement.Parameters.Add(CreateParameter("resultType", resultType?.Trim()));
                var result = statement.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Changes only the result type of an existing statistic row; its name is left as stored.
        /// </summary>
        private void UpdateSortedStatisticResultType(int configurationChannelId, int statID, string resultType)
        {
            using (var statement = m_db.CreateCommand())
            {
                statement.CommandText = QueryConstants.SortedStatUpdateCommand;
                statement.Parameters.Add(CreateParameter("configurationChannelId", configurationChannelId));
                statement.Parameters.Add(CreateParameter("statID", statID));
                statement.Parameters.Add(CreateParameter("updatedResultType", resultType?.Trim()));
                var result = statement.ExecuteNonQuery();
            }
        }
        #endregion

        #region Insertion

        /// <summary>
        /// Upserts a statistic for a configured subject channel. An existing row gets only its
        /// result type updated, and a missing one is inserted with name and type. The channel must
        /// already be in m_channelIdLookup, or the indexer throws KeyNotFoundException.
        /// m_statId_cache is not touched here; the first insert that needs the id caches it.
        /// </summary>
        internal void AddToDatabaseCaches(long subjChannelId, int statId,string statName, string resultType)
        {
            var configurationChannelId = m_channelIdLookup[subjChannelId];
            if (ExecuteScalarIdFromStatisticStatement(configurationChannelId, statId) != -1)
            {
                UpdateSortedStatisticResultType(configurationChannelId, statId, resultType);
                return;
            }

            InsertAStringIntoTheStatisticLookupTable(configurationChannelId, statId, statName, resultType);
        }


        #endregion

        #region Caches

        /// <summary>
        /// Resolves or creates the reduction interval id, remembering only the last key. A null
        /// label is looked up and stored as an empty label, but the memo key keeps null, so (s, e,
        /// null) and (s, e, "") are separate memo keys that run the same database lookup.
        /// </summary>
        private long AddReductionIntervalIdToDatabaseCache(DateTime start, DateTime end, string intervalLabel = null)
        {
            Tuple<DateTime, DateTime, string> key =
                Tuple.Create(start, end, intervalLabel);

            if (startEndIdTuple_cache != null)
                if (startEndIdTuple_cache.Item2.Equals(key))
                    return startEndIdTuple_cache.Item1;

            int output = TryGetReductionIntervalIdFromDatabaseCache(start, end, intervalLabel ?? "");
            if (output == -1)
            {
                output = CreateReductionInterval(start, end, intervalLabel ?? "");
            }

            startEndIdTuple_cache = Tuple.Create(output, key);
            return output;
        }

        /// <summary>
        /// Averaging counterpart. The exact start and end are the key, the last pair is remembered,
        /// and a miss in the database creates the interval.
        /// </summary>
        private long AddAveragingIntervalIdToDatabaseCache(DateTime start, DateTime end){
            Tuple<DateTime, DateTime> key =
                Tuple.Create(start, end);

            if (startEndTupleStringId_cache != null)
                if (startEndTupleStringId_cache.Item2.Equals(key))
                    return startEndTupleStringId_cache.Item1;

            int averageIntervalId = TryGetAveragingIntervalIdFromDatabaseCache(start, end);
            if (averageIntervalId == -1)
            {
                averageIntervalId = CreateAveragingInterval(start, end);
            }

            startEndTupleStringId_cache = Tuple.Create(averageIntervalId, key);
            return averageIntervalId;
        }

        /// <summary>
        /// Maps a sorted statistic id to the row id from SortedStatIdSelectCommand and caches hits.
        /// An id with no row throws InvalidDataException, so InsertReductionResult fails before
        /// writing its result.
        /// </summary>
        private int AddSortedStatIdToDatabaseCache(int sortedStatId)
        {
            if (m_databaseChannelCache.ContainsKey(sortedStatId))
                return m_databaseChannelCache[sortedStatId];

            var statementId = FindChannelIdFromDatabaseCache(sortedStatId);
            if (statementId != -1)
            {
                m_databaseChannelCache[sortedStatId] = statementId;
                return statementId;
            }

            throw new InvalidDataException();
        }

        /// <summary>
        /// Returns the first column of the matching row, or -1 when there is none.
        /// </summary>
        private int FindChannelIdFromDatabaseCache(long sortedStatId)
        {
            using (var statement = m_db.CreateCommand())
            {
                statement.CommandText = QueryConstants.SortedStatIdSelectCommand;
                statement.Parameters.Add(CreateParameter("sortedStatId", sortedStatId));

                using (var reader = statement.ExecuteReader())
                {
                    if (reader.Read())
                        return reader.GetInt32(0);
                }

                return -1;
            }
        }

        #endregion

        #region Data insertion

        /// <summary>
        /// Writes one averaged value. The statistic is resolved first, and that throws when the
        /// channel is not configured, before any interval is created. The interval is then found or
        /// created, and the cached insert command runs with fresh parameters. A null value is
        /// stored as NULL.
        /// </summary>
        internal void InsertAveragedResult(long subjectChannelId, int statId, DateTime start, DateTime end, float? value)
        {
            var databaseStatisticId = AddStatIdToDatabaseCache(subjectChannelId, statId);
            var averageResultsDataId = AddAveragingIntervalIdToDatabaseCache(start, end);

            {
                var xd = m_averageResultCommand_cache.Parameters;
                // The cached command keeps its parameters between calls, so they are cleared
                // before the three for this row are added.
                xd.Clear();
                xd.Add(CreateParameter("channelParameterId", databaseStatisticId));
                xd.Add(CreateParameter("reductionIntervalId", averageResultsDataId));
                xd.Add(CreateParameter("reductionValue", value));

                m_averageResultCommand_cache.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes one reduction value with its statistic, interval (label included) and sorted
        /// statistic. The interval is resolved before the sorted statistic, so an interval row may
        /// be created even when the sorted statistic lookup then throws.
        /// </summary>
        internal void InsertReductionResult(long subjectChannelId, int statId, int sortedStatId, DateTime start, DateTime end, string label, double? value)
        {
            var databaseStatisticId = AddStatIdToDatabaseCache(subjectChannelId, statId);
            var reductionIntervalId = AddReductionIntervalIdToDatabaseCache(start, end, label);
            var sortedStatisticId = AddSortedStatIdToDatabaseCache(sortedStatId);

            {
                var xd = m_reductionResultCommand_cache.Parameters;
                xd.Clear();
                xd.Add(CreateParameter("channelParameterId", databaseStatisticId));
                xd.Add(CreateParameter("sortedStatisticId", sortedStatisticId));
                xd.Add(CreateParameter("reductionIntervalId", reductionIntervalId));
                xd.Add(CreateParameter("reductionValue", value));

                m_reductionResultCommand_cache.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes averaged results and their intervals between the given times, defaulting to the
        /// whole time line. When no interval matches, it returns before opening a transaction. Both
        /// deletes run inside one BeginWriting/EndWriting pair, so it must not be called while
        /// another such transaction is open, because SQLite rejects a nested BEGIN.
        /// </summary>
        internal void DeleteAveragedResults(DateTime? start = null, DateTime? end = null)
        {
            DateTime startTime = start ?? DateTime.MinValue;
            DateTime endTime = end ?? DateTime.MaxValue;

            var intervalIds = GetAveragingIntervalIds(startTime, endTime);
            if (intervalIds == null)
                return;

            GarrezoLogger.InfoFormat("Deleting average results for subject {0} ({1}) between {2} and {3}",
                m_subject.SubjectId, m_subject.Name,
                startTime.ToString(QueryConstants.LogDateTimeFormat), endTime.ToString(QueryConstants.LogDateTimeFormat));

            BeginWriting();

            // Joins the long ids into a literal IN list, such as "4,7,12", that sits between the
            // delete prefix and InClauseEnd.
            string idList = string.Join(",", intervalIds.ToArray());

            using (SQLiteCommand command = m_db.CreateCommand())
            {
                // Results are deleted before the intervals that they point at.
                command.CommandText = QueryConstants.DeleteAverageResultsForIntervals + idList + QueryConstants.InClauseEnd;
                command.ExecuteNonQuery();
            }

            using (SQLiteCommand command = m_db.CreateCommand())
            {
                command.CommandText = QueryConstants.DeleteAveragingIntervals + idList + QueryConstants.InClauseEnd;
                int result = command.ExecuteNonQuery();
            }

            EndWriting();
        }

        /// <summary>
        /// Deletes every averaged result of one statistic, with no transaction of its own.
        /// Resolving the statistic throws when the channel is not configured or the statistic row
        /// is missing.
        /// </summary>
        internal void DeleteAveragedResults(long subjectChannelId, int statId)
        {
            var databaseStatisticId = AddStatIdToDatabaseCache(subjectChannelId, statId);

            using (SQLiteCommand command = m_db.CreateCommand())
            {
                command.CommandText = QueryConstants.DeleteAverageResultsForStatistic;
                command.Parameters.Add(CreateParameter("statisticId", databaseStatisticId));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Stores the name trimmed and lowercased with the current culture, so " Mean HR " becomes
        /// "mean hr".
        /// </summary>
        internal void UpdateSortedStatisticName(int sortedStatId, string statName)
        {
            using (SQLiteCommand command = m_db.CreateCommand())
            {
                command.CommandText = QueryConstants.SortedStatNameUpdateCommand;
                command.Parameters.Add(CreateParameter("sortedStatId", sortedStatId));
                command.Parameters.Add(CreateParameter("sortedStatName", statName.Trim().ToLower()));
                int result = command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reduction counterpart of the ranged averaged delete, with the same defaults, early
        /// return and single transaction.
        /// </summary>
        internal void DeleteReductionResults(DateTime? start = null, DateTime? end = null)
        {
            DateTime startTime = start ?? DateTime.MinValue;
            DateTime endTime = end ?? DateTime.MaxValue;

            // The empty label selects the range query that takes no label parameter.
            var intervalIds = GetReductionIntervalIds(startTime, endTime, "");
            if (intervalIds == null)
                return;

            GarrezoLogger.InfoFormat("Deleting reduction results for subject {0} ({1}) between {2} and {3}",
                m_subject.SubjectId, m_subject.Name,
                startTime.ToString(QueryConstants.LogDateTimeFormat), endTime.ToString(QueryConstants.LogDateTimeFormat));

            BeginWriting();

            string idList = string.Join(",", intervalIds.ToArray());

            using (SQLiteCommand command = m_db.CreateCommand())
            {
                command.CommandText = QueryConstants.DeleteReductionResultsForIntervals + idList + QueryConstants.InClauseEnd;
                int result = command.ExecuteNonQuery();
            }

            using (SQLiteCommand command = m_db.CreateCommand())
            {
                command.CommandText = QueryConstants.DeleteReductionIntervals + idList + QueryConstants.InClauseEnd;
                int result = command.ExecuteNonQuery();
            }

            EndWriting();
        }

        /// <summary>
        /// Formats the subject channel ids into the query, reads one row and converts its first
        /// column to bool. The query must return a row, or reading column 0 throws.
        /// </summary>
        internal bool AnyResultsExist(IEnumerable<long> subjectChannelIds)
        {
            string queryString = string.Format(QueryConstants.ResultsExistForChannelsQuery, string.Join(",", subjectChannelIds));

            using (SQLiteCommand command = m_db.CreateCommand())
            {
                command.CommandText = queryString;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    reader.Read();
                    return Convert.ToBoolean(reader[0]);
                }
            }
        }

        /// <summary>
        /// Deletes all averaged and reduction results and intervals in the shard, whatever the
        /// channels, each kind in its own transaction. It then deletes the statistic rows of the
        /// listed subject channels through their parameters and contexts.
        /// </summary>
        internal void DeleteSortedStatistics(IList<long> subjectChannelIds)
        {
            DeleteAveragedResults();
            DeleteReductionResults();

            using (SQLiteCommand command = m_db.CreateCommand())
            {
                // The channel ids are joined straight into the nested IN list, for example
                // "12,15".
                command.CommandText = string.Format(
                    @"DELETE FROM ReductionStatistic WHERE ChannelParameterId IN
                    (SELECT ChannelParameterId FROM ChannelParameter WHERE ChannelContextId IN 
                    (SELECT ChannelContextId FROM ChannelContextInfo WHERE SubjectChannelId IN ({0})))",
                    string.Join(",", subjectChannelIds));
                int result = command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs eight cleanup statements in a fixed order. No transaction is opened here, so each
        /// statement commits on its own.
        /// </summary>
        public void ResetResults()
        {
            using (var command = new SQLiteCommand(QueryConstants.ConcludeReductionResultAndReductionIntervalCascadeDelete, m_db))
            {
                var result = command.ExecuteNonQuery();
            }

            using (var command = new SQLiteCommand(QueryConstants.ConcludeChannelParameterAndChannelContextWithStatisticCascadeDelete, m_db))
            {
                var result = command.ExecuteNonQuery();
            }

            using (var statement = new SQLiteCommand(QueryConstants.DeleteTemporaryStatistics, m_db))
            {
                var result = statement.ExecuteNonQuery();
            }

            using (var statement = new SQLiteCommand(QueryConstants.DeleteTemporaryChannel, m_db))
            {
                var result = statement.ExecuteNonQuery();
            }

            using (var statement = new SQLiteCommand(QueryConstants.DeleteAllOldReductionData, m_db))
            {
                statement.ExecuteNonQuery();
            }

            using (var statement = new SQLiteCommand(QueryConstants.DeleteAllOldAverageData, m_db))
            {
                var result = statement.ExecuteNonQuery();
            }

            using (var statement = new SQLiteCommand(QueryConstants.DeleteAllOldReductionIntervals, m_db))
            {
                var result = statement.ExecuteNonQuery();
            }

            using (var statement = new SQLiteCommand(QueryConstants.DeleteAllOldAveragingIntervals, m_db))
            {
                var result = statement.ExecuteNonQuery();
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Builds a named parameter and normalises empty values. Null and the empty string become
        /// DBNull, so blank text is stored as NULL; byte arrays are typed Binary; any other value
        /// leaves the type to be inferred. A nullable value that is null arrives here as null after
        /// boxing.
        /// </summary>
        private SQLiteParameter CreateParameter(string parameterString, object value)
        {
            if (value == null)
            {
                return new SQLiteParameter(parameterString, DBNull.Value);
            }
            else if (value is string s)
            {
                if (s.Length == 0)
                    return new SQLiteParameter(parameterString, DBNull.Value);

                return new SQLiteParameter(parameterString, s);
            }
            else if (value is byte[])
            {
                return new SQLiteParameter(parameterString, DbType.Binary) { Value = value };
            }
            else
            {
                return new SQLiteParameter(parameterString, value);
            }
        }

        /// <summary>
        /// Opens a write transaction with BEGIN IMMEDIATE TRANSACTION, which takes SQLite's write
        /// lock at once. Other writers are therefore held off from this point rather than from the
        /// first write. Must be paired with EndWriting.
        /// </summary>
        public void BeginWriting()
        {
            PerformDatabaseOperation("TRANSACTION");
        }

        /// <summary>
        /// Sends END TRANSACTION, which SQLite treats as a commit.
        /// </summary>
        public void EndWriting()
        {
            PerformDatabaseOperationAndCommit("TRANSACTION");
        }

        private void PerformDatabaseOperation(string commandString)
        {
            using (var command = new SQLiteCommand(@"BEGIN IMMEDIATE " + commandString, m_db))
            {
                command.ExecuteNonQuery();
            }
        }

        private void PerformDatabaseOperationAndCommit(string commandString)
        {
            using (var command = new SQLiteCommand(@"END " + commandString, m_db))
            {
                var result = command.ExecuteNonQuery();
            }
        }

        private void ExecuteNonQuery(string pragmaName, string pragmaValue) {
            using (var command = new SQLiteCommand(string.Format("PRAGMA {0}={1}", pragmaName, pragmaValue), m_db)) {
                var result = command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Disposes both cached insert commands, then closes and drops the connection. The
        /// connection part is skipped when m_db is already null.
        /// </summary>
        private void CloseDatabase()
        {
            m_averageResultCommand_cache?.Dispose();
            m_reductionResultCommand_cache?.Dispose();

            if (m_db != null)
            {
                m_db.Close();
                m_db.Dispose();
                m_db = null;
            }
        }

        /// <summary>
        /// The resource name is prefixed with "Garrezo_Objects.", and a FileNotFoundException is
        /// thrown when the resource is not embedded.
        /// </summary>
        private static string ExecuteResource(string resourcePath)
        {
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Garrezo_Objects." + resourcePath);
            if (stream == null)
            {
                throw new FileNotFoundException(resourcePath);
            }

            // The whole script is read into one string, and callers run it as a single command
            // text.
            var sqlCommand = new StreamReader(stream).ReadToEnd();
            stream.Close();
            return sqlCommand;
        }

        #endregion

        /// <summary>
        /// Releases the cached commands and the connection through CloseDatabase, then logs the
        /// subject's name.
        /// </summary>
        public void Dispose()
        {
            CloseDatabase();
            GarrezoLogger.InfoFormat("Disposing of database shard for subject: {0}", m_subject.Name);
        }
    }
}
