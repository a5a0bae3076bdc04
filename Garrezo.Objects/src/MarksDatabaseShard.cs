/*
 * Keeps one subject's marks in its own SQLite file: cycles, bad data marks, match segments, events
 * and notes, with channel and search contexts cached in memory. OpenShard must run first; it opens
 * or creates the file, checks its schema version and loads the contexts that later calls look up.
 * ConfigureChannel must come before AddCycle, ReadMarks and ConfigureSearch for a channel, because
 * cycles and search contexts are keyed by the channel's context id rather than by its own id.
 * CompressMarks packs cycles as 32-bit offsets from an anchor mark, and DecompressMarks rebuilds
 * them on read. Several statements are kept as commands created on first use and released by
 * Close.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SQLite;
using System.Reflection;
using System.IO;
using Garrezo.Logger;

namespace Garrezo.Objects
{
    /// <summary>
    /// Provides an object model for an open Garrezo Marks database.
    /// </summary>
    public class MarksDatabaseShard : IDisposable, IMarksDatabaseShard
    {
        #region Constants

        /// <summary>
        /// The version written to new files and required by CheckDatabaseIntegrity. OpenShard
        /// compares the stored version with it to decide whether to upgrade, rebuild or reject the
        /// file.
        /// </summary>
        public const int SchemaVersion = 3;
        
        #endregion

        #region Fields

        /// <summary>
        /// Set by OpenShard and CreateDatabase. It is used for the file path, as the subject id of
        /// events and in the Dispose log line.
        /// </summary>
        private Subject _subject;

        /// <summary>
        /// The single connection every command runs on. It is null before OpenShard and after
        /// Close, and ReadEvents checks for that.
        /// </summary>
        private SQLiteConnection _conn;
        /// <summary>
        /// Base directory given to OpenShard. MarksDatabase.DatabaseFilePath combines it with the
        /// subject to locate the file.
        /// </summary>
        private string _basePath;

        /// <summary>
        /// Each cached command is created on first use with its text set once. Its parameters are
        /// cleared and added again on every call, and only Close disposes it.
        /// </summary>
        private SQLiteCommand _insertCycleCommand;
        private SQLiteCommand _insertBadDataMarkCommand;
        private SQLiteCommand _deleteCyclesCommand;
        private SQLiteCommand _deleteMatchesCommand;
        private SQLiteCommand _deleteEventsCommand;
        private SQLiteCommand _deleteBadDataMarksCommand;
        private SQLiteCommand _addEventCommand;
        private SQLiteCommand _addNoteCommand;
        private SQLiteCommand _deleteNoteCommand;

        /// <summary>
        /// Mapping of Channel Context Ids and their context.
        /// </summary>
        private readonly Dictionary<long, ChannelContextInfo> _channelContexts = new Dictionary<long, ChannelContextInfo>();
        /// <summary>
        /// Maps a subject channel id to the id of its current channel context row. Cycle writes and
        /// reads, search lookups and the configured-channel checks all go through this map. A
        /// channel missing from it cannot store cycles, and most lookups on it throw
        /// KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<long, long> _subjectChannelToContextId = new Dictionary<long, long>();

        /// <summary>
        /// Mapping of current Search Context Ids and their contexts.
        /// </summary>
        private readonly Dictionary<long, SearchDefinitionContextInfo> _searchContexts = new Dictionary<long, SearchDefinitionContextInfo>();
        #endregion Fields

        #region Constructors

        /// <summary>
        /// Leaves the shard with no connection. OpenShard must run before any other member is used.
        /// </summary>
        public MarksDatabaseShard()
        {
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Creates and initializes a new Marks database.
        /// </summary>
        /// <param name="marksBaseString">base path of the marks databases</param>
        /// <param name="subject">the subject to which the database will belong</param>
        private void CreateDatabase(string marksBaseString, Subject subject, IConnectionConfiguration connectionConfiguration)
        {
            // The base path and subject are stored first because the file path is built from these
            // fields.
            _basePath = marksBaseString;
            _subject = subject;

            var filePath = MarksDatabase.DatabaseFilePath(_basePath, _subject);
            // CreateFile makes an empty database file at the path. The connection below opens it,
            // and the schema script is then applied.
            SQLiteConnection.CreateFile(filePath);

            GarrezoLogger.InfoFormat(Resources.MarksDatabase_CreateDatabase, subject, filePath);

            _conn = new SQLiteConnection(MarksDatabase.GetConnectionString(connectionConfiguration, filePath));
            _conn.Open();

            using (var cmd = _conn.CreateCommand())
            {
                // GetCreateSchemaScript reads the script from an embedded resource and throws
                // FileNotFoundException when that resource is absent.
                cmd.CommandText = GetCreateSchemaScript(Resources.Mscf_CreateMarksSchema_sql);

                cmd.ExecuteNonQuery();
            }

            // Writes SchemaVersion and the current UTC ticks, so a later CheckDatabaseIntegrity on
            // this file finds the expected version. The context maps are not filled here; a new
            // file starts with no contexts.
            UpdateDatabaseMetadata();
        }

        /// <summary>
        /// Runs a query and returns each row as a dictionary of column names and values.
        /// </summary>
        internal IEnumerable<Dictionary<string, string>> GetData(string commandString)
        {
            // Runs lazily. The command executes on the first MoveNext, and the reader stays open
            // until enumeration ends or the enumerator is disposed. Each row becomes a dictionary
            // built from the reader's name/value collection, keyed by column name and holding that
            // column's string value.
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = commandString;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var keyValues = reader.GetValues();
                        // Enumerating the collection yields its keys, so k and v are both the
                        // column name, and the value is looked up by that name.
                        yield return keyValues.Cast<object>().ToDictionary(k => k.ToString(), v => keyValues[v.ToString()]);
                    }
                }
            }
        }

        /// <summary>
        /// Loads every channel context row into both maps, so a channel id resolves to a context id
        /// and a context id resolves to its settings. When two rows share a channel id, the later
        /// row read overwrites the earlier one in the channel map.
        /// </summary>
        private void ReadChannelContexts()
        {
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = Resources.Mscf_SelectChannelContext_sql;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The columns are read by position: id, subject channel id, ticks per
                        // sample, marks version, cycle mark index and algorithm id. The select
                        // resource must return them in this order.
                        var id = reader.GetInt32(0);
                        var subjectChannelId = reader.GetInt64(1);
                        var ticksPerSample = reader.GetInt64(2);
                        var algoMarksVersion = reader.GetInt32(3);
                        var cycleMarkIndex = reader.GetInt32(4);
                        var algorithmId = reader.GetInt32(5);
                        
                        _channelContexts[id] = new ChannelContextInfo(subjectChannelId, ticksPerSample, algoMarksVersion, cycleMarkIndex, algorithmId);
                        _subjectChannelToContextId[subjectChannelId] = id;

                    }
                }
            }
        }

        /// <summary>
        /// Must run after ReadChannelContexts. The second column holds the channel context id that
        /// InsertSearchContext writes, and it is looked up in _channelContexts. An unknown id
        /// throws KeyNotFoundException, which CheckDatabaseIntegrity turns into a false result.
        /// </summary>
        private void ReadSearchContexts()
        {
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = Resources.Mscf_SelectSearchContext_sql;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var id = reader.GetInt32(0);
                        var subjectChannelId = reader.GetInt64(1);
                        var channelContext = _channelContexts[subjectChannelId];
                        var searchDefId = reader.GetGuid(2);
                        var dataInsightVersion = reader.GetInt32(3);
                        
                        _searchContexts[id] = new SearchDefinitionContextInfo(searchDefId, channelContext, dataInsightVersion);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the stored version equals SchemaVersion and both context tables
        /// load. Any exception, such as a missing table or a search context pointing at an unknown
        /// channel context, gives false. A failed load can leave some contexts already cached;
        /// OpenShard clears them before it rebuilds.
        /// </summary>
        protected bool CheckDatabaseIntegrity()
        {
            try
            {
                // GetDatabaseMetadata returns 0 when the metadata query yields no row, so a file
                // with an empty metadata table fails here.
                if (SchemaVersion != GetDatabaseMetadata())
                {
                    return false;
                }

                ReadChannelContexts();
                ReadSearchContexts();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs three resource scripts in order on one command and then stamps the version with
        /// SchemaVersion, not 2. A file stored as version 2 is therefore marked current afterwards.
        /// This overload writes no last-update time.
        /// </summary>
        private void UpgradeToVersion2()
        {
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = Resources.Mscf_CreateMatch_sql;
                int matchRows = cmd.ExecuteNonQuery();

                cmd.CommandText = Resources.Mscf_CreateEvent_sql;
                int eventRows = cmd.ExecuteNonQuery();

                cmd.CommandText = Resources.Mscf_InvalidateTable_sql;
                int invalidateRows = cmd.ExecuteNonQuery();
            }

            UpdateDatabaseMetadata(SchemaVersion);
        }

        /// <summary>
        /// Opens an existing Marks database.
        /// </summary>
        /// <param name="marksBaseString"></param>
        /// <param name="subject"></param>
        /// <param name="bIsFix"></param>
        public void OpenShard(string marksBaseString, Subject subject, bool bIsFix, IConnectionConfiguration connectionConfiguration)
        {
            // Opens the subject's file, or creates it when it is missing. An existing file is
            // validated with CheckDatabaseIntegrity, and on failure the stored version decides
            // what happens. Versions 0 and 1 throw, version 2 is upgraded in place, and 3 or any
            // other value is left as is. Only when the stored version equals SchemaVersion is the
            // file moved aside (or deleted) and rebuilt empty. A second integrity check must then
            // pass, or an exception is thrown.
            _basePath = marksBaseString;
            _subject = subject;

            GarrezoLogger.InfoFormat(Resources.MarksDatabase_OpenDatabase, _subject.SubjectId);

            var filePath = MarksDatabase.DatabaseFilePath(_basePath, _subject);
            // A missing file is created with the current schema. The integrity check is skipped
            // because the new file starts empty and at the current version.
            if (!File.Exists(filePath))
            {
                GarrezoLogger.InfoFormat(Resources.MarksDatabase_OpenDatabase_NotFound);
                CreateDatabase(_basePath, subject, connectionConfiguration);
                return;
            }

            _conn = new SQLiteConnection(MarksDatabase.GetConnectionString(connectionConfiguration, filePath));
            _conn.Open();

            // When the check succeeds it has already filled the context maps from the file.
            if (!this.CheckDatabaseIntegrity())
            {
                // The version is read again because CheckDatabaseIntegrity reports only true or
                // false, not why it failed. If the metadata table itself is missing, this call
                // throws out of OpenShard.
                var maj_ver = GetDatabaseMetadata();
                switch (maj_ver)
                {
                    case 0:
                    case 1:
                        throw new Exception(Resources.MarksDatabse_BadDatabaseVersion);
                    case 2:
                        // Worked case: stored version 2 runs the upgrade, which stamps version 3.
                        // maj_ver stays 2, so the rebuild below is skipped and the second check
                        // decides.
                        UpgradeToVersion2();
                        break;
                    case 3:
                    default:
                        break;
                }

                // Here the version matches but the contexts could not be loaded. The file is kept
                // under a new name built from a fresh Guid and replaced by an empty one.
                if (maj_ver == SchemaVersion)
                {
                    GarrezoLogger.InfoFormat(Resources.MarksDatabase_OpenDatabase_Backup);

                    // Closes the connection so the file is released before it is moved or deleted.
                    // Close also disposes any cached commands.
                    Close();

                    var dir = Path.GetDirectoryName(filePath);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        var newPath = Path.Combine(dir, string.Format(Resources.Mscf_InvalidBackupFileName, Guid.NewGuid(), Resources.Mscf_MarksDatabase));
                        File.Move(filePath, newPath);
                    }
                    else
                    {
                        // When the path has no directory part, the file is deleted instead of
                        // renamed.
                        File.Delete(filePath);
                    }

                    // The failed check may have cached contexts of the old file, which the new
                    // one does not hold.
                    _channelContexts.Clear();
                    _subjectChannelToContextId.Clear();
                    _searchContexts.Clear();
                    // CreateDatabase opens a new connection and applies the schema. The cleared
                    // maps stay empty until contexts are configured again.
                    this.CreateDatabase(marksBaseString, subject, connectionConfiguration);
                }

                // We should have a valid database by now
                if (!this.CheckDatabaseIntegrity())
                {
                    // Reached, for example, for a stored version outside 0 to 3, which is neither
                    // upgraded nor rebuilt.
                    throw new Exception(Resources.MarksDatabase_DatabaseVersionMismatch);
                }
            }
        }

        /// <summary>
        /// Returns the id of the search context for this channel's context, definition and version.
        /// A row is inserted only when no equal context is cached. The channel must be configured
        /// first, or the lookup throws KeyNotFoundException. How SearchDefinitionContextInfo
        /// defines equality decides whether a cached context is reused.
        /// </summary>
        public long ConfigureSearch(long subjectChannelId, Guid searchDefId, int dataInsightVersion)
        {
            var contextId = _subjectChannelToContextId[subjectChannelId];
            var channelContext = _channelContexts[contextId];

            var contextInfo = new SearchDefinitionContextInfo(searchDefId, channelContext, dataInsightVersion);

            if (_searchContexts.ContainsValue(contextInfo))
            {
                // Returns the key of the first cached entry matching the new context.
                return _searchContexts.First(kvp => kvp.Value == contextInfo).Key;
            }

            // The new id is cached right away, so the next call with the same values finds it
            // without another insert.
            var scid = InsertSearchContext(contextInfo);
            _searchContexts[scid] = contextInfo;
            return scid;
        }

        /// <summary>
        /// Points the channel at a channel context with the given settings. Nothing changes when
        /// its current context already matches; an equal cached context is shared; otherwise a new
        /// row is inserted and cached. Calling again with other settings remaps the channel, so
        /// later AddCycle and ReadMarks use the new context id. This method deletes nothing.
        /// </summary>
        public void ConfigureChannel(long subjectChannelId, long ticksPerSample, int algoMarksVersion, int cycleMarkIndex, int algorithmId)
        {
            var info = new ChannelContextInfo(subjectChannelId, ticksPerSample, algoMarksVersion, cycleMarkIndex, algorithmId);

            // The ContainsKey test comes first so a channel seen for the first time does not throw
            // on the lookup.
            if (_subjectChannelToContextId.ContainsKey(subjectChannelId) &&
                _channelContexts[_subjectChannelToContextId[subjectChannelId]] == info)
            {
                return;
            }

            // An equal context cached under another id, such as one loaded from the file, is
            // reused rather than inserted again.
            if (_channelContexts.ContainsValue(info))
            {
                var contextId = _channelContexts.First(kvp => kvp.Value == info).Key;
                _subjectChannelToContextId[subjectChannelId] = contextId;
            }
            else
            {
                var contextId = InsertChannelContext(info);
                _channelContexts[contextId] = info;
                _subjectChannelToContextId[subjectChannelId] = contextId;
            }
        }

        /// <summary>
        /// Writes a search context row that carries its channel context id, then reads
        /// last_insert_rowid on the same connection to get the new row's id. The key written is
        /// taken from the first cached channel context equal to the search's one; with no match,
        /// the default pair's key, 0, is used.
        /// </summary>
        private long InsertSearchContext(SearchDefinitionContextInfo info)
        {
            using (var cmd = _conn.CreateCommand())
            {
                var channelPair = _channelContexts.FirstOrDefault(kvp => kvp.Value == info.ChannelContext);
                cmd.CommandText = Resources.Mscf_AddSearchContext_sql;
                cmd.Parameters.AddWithValue("@subjectChannelId", channelPair.Key);
                cmd.Parameters.AddWithValue("@searchDefId", info.SearchDefId);
                cmd.Parameters.AddWithValue("@dataInsightVersion", info.DataInsightsVersion);
                cmd.ExecuteNonQuery();

                cmd.CommandText = Resources.Mscf_SelectLastInsertRowId_sql;
                // We're going to use the underlying sqlite last_insert_rowid. Internally, this is a 64-bit integer,
                // as is our registry object id
                return (long)cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Inserts the settings as a new row and returns its rowid. That id becomes the key in
        /// _channelContexts, the value stored for the channel in _subjectChannelToContextId, and
        /// what AddCycle writes into each cycle row.
        /// </summary>
        private long InsertChannelContext(ChannelContextInfo info)
        {
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = Resources.Mscf_AddChannelContext_sql;
                cmd.Parameters.AddWithValue("@subjectChannelId", info.SubjectChannelId);
                cmd.Parameters.AddWithValue("@ticksPerSample", info.TicksPerSample);
                cmd.Parameters.AddWithValue("@algoMarkVersion", info.AlgoMarkVersion);
                cmd.Parameters.AddWithValue("@cycleMarkIndex", info.CycleMarkIndex);
                cmd.Parameters.AddWithValue("@algorithmId", info.AlgorithmId);
                cmd.ExecuteNonQuery();

                cmd.CommandText = Resources.Mscf_SelectLastInsertRowId_sql;
                // We're going to use the underlying sqlite last_insert_rowid. Internally, this is a 64-bit integer,
                // as is our registry object id
                return (long)cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Returns the marks version of the first cached channel context with this channel and
        /// algorithm, or null when there is none. With several matches, the first one enumerated
        /// wins.
        /// </summary>
        public int? GetChannelAlgorithmMarksVersion(long subjectChannelId, int algorithmId)
        {
            int? version = null;
            foreach (var context in _channelContexts.Values.Where(c => c.SubjectChannelId == subjectChannelId && c.AlgorithmId == algorithmId))
            {
                version = context.AlgoMarkVersion;
                break;
            }

            return version;
        }
        
        /// <summary>
        /// Deletes match rows in the time range from every search context tied to the channel's
        /// context. Each search context left with no match rows is then removed from both the file
        /// and the cache. Returns early when no search contexts exist; otherwise the channel must
        /// be configured, or the lookup throws KeyNotFoundException.
        /// </summary>
        public void DeleteMatchSegments(long subjectChannelId, long startTime, long endTime)
        {
            // Don't bother with this if there are no search contexts at all
            if (!_searchContexts.Any()) return;

            var channelContext = _subjectChannelToContextId[subjectChannelId];
            var cc = _channelContexts[channelContext];

            // And because the default SQL Engine is crummy, we have to do this one by one
            var searchContextsToDelete = _searchContexts.Where(kvp => kvp.Value.ChannelContext == cc);
            // The query is deferred, so Any and the loop below each run the filter again. Removals
            // wait until after the loop because a dictionary cannot be changed while it is being
            // enumerated.
            if (!searchContextsToDelete.Any()) return;

            IList<long> empties = new List<long>();
            foreach (var pair in searchContextsToDelete)
            {
                var key = pair.Key;
                DeleteMatches(key, startTime, endTime);
                // The count is taken after the delete, so a context that the delete has emptied is
                // caught.
                var numOfMatchCycles = ReadNumOfMatchCycles(key);
                if (numOfMatchCycles == 0)
                {
                    empties.Add(key);
                }
            }

            foreach (var id in empties)
            {
                using (var cmd = _conn.CreateCommand())
                {
                    cmd.CommandText = Resources.Mscf_DeleteEmptySearchContexts_sql;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@contextId", id);

                    // If the statement throws, the entry stays cached and the remaining ids are
                    // not processed.
                    cmd.ExecuteNonQuery();
                    _searchContexts.Remove(id);
                }
            }
        }

        /// <summary>
        /// Returns the count column of the first result row as a long, or 0 when the query returns
        /// no row.
        /// </summary>
        public long ReadNumOfMatchCycles(long searchContextId)
        {
            long numOfMatchCycles = 0;

            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = Resources.Mscf_SelectNumOfMatchCycles_sql;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@contextId", searchContextId);

                var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    numOfMatchCycles = Convert.ToInt64(reader[Resources.Mscf_Count]);
                }

                reader.Close();
            }

            return numOfMatchCycles;
        }

        /// <summary>
        /// Reuses the lazily created delete command. Its text is set only once, and its parameters
        /// are rebuilt on every call.
        /// </summary>
        private void DeleteMatches(long searchContextId, long startTime, long endTime)
        {
            if (_deleteMatchesCommand == null)
            {
                _deleteMatchesCommand = _conn.CreateCommand();
                _deleteMatchesCommand.CommandText = Resources.Mscf_DeleteMatches_sql;
            }

            // Without Clear, each call's AddWithValue would add another parameter with the same
            // name next to the old ones.
            _deleteMatchesCommand.Parameters.Clear();
            _deleteMatchesCommand.Parameters.AddWithValue("@contextId", searchContextId);
            _deleteMatchesCommand.Parameters.AddWithValue("@begin", startTime);
            _deleteMatchesCommand.Parameters.AddWithValue("@end", endTime);
            _deleteMatchesCommand.ExecuteNonQuery();
        }

        public void AddMatchSegment(long searchcontextId, long logOffset,
            long startOffset, long endOffset)
        {
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = Resources.Mscf_InsertCycle_sql;

                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@subjectChannelId", searchcontextId);
                cmd.Parameters.AddWithValue("@logOffset", logOffset);
                cmd.Parameters.AddWithValue("@begin", startOffset);
                cmd.Parameters.AddWithValue("@end", endOffset);
                cmd.ExecuteNonQuery();
            }
        }

        #endregion Public Methods

        #region Cycle Methods

        /// <summary>
        /// Adds a match cycle to the database
        /// </summary>
        /// <remarks>The "cycle mark index" value must be configured for the channel first</remarks>
        /// <param name="subjectChannelId"></param>
        /// <param name="marks"></param>
        public void AddCycle(long subjectChannelId, long[] marks)
        {
            // The channel must be configured, because its context supplies the cycle mark index
            // and ticks per sample. CompressMarks packs the marks around that index, and the
            // anchor mark times ticks per sample is stored as the row's tick mark, which
            // GetEdgeCycleMarks divides back. Worked case: marks {100, 150, 0, 180}, index 1 and
            // 10 ticks per sample store tick mark 1500 and the offsets -50, missing and 30.
            if (!_subjectChannelToContextId.ContainsKey(subjectChannelId))
            {
                throw new Exception("subjectChannelId: " + subjectChannelId + " not configured");
            }

            var contextId = _subjectChannelToContextId[subjectChannelId];
            var cycleMarkIndex = _channelContexts[contextId].CycleMarkIndex;
            var blob = CompressMarks(cycleMarkIndex, marks);

            if (_insertCycleCommand == null)
            {
                _insertCycleCommand = _conn.CreateCommand();
                _insertCycleCommand.CommandText = Resources.Mscf_AddCycle_sql;
            }

            // We need to store the zero mark in tick-units, so grab it now, before clearing parameters
            var tps = _channelContexts[_subjectChannelToContextId[subjectChannelId]].TicksPerSample;
            
            _insertCycleCommand.Parameters.Clear();
            // The context id, not the channel id, goes into the channel column. That is why
            // ReadMarks and GetEdgeCycleMarks query by context id.
            _insertCycleCommand.Parameters.AddWithValue("@subjectChannelId", contextId);
            // marks[cycleMarkIndex] throws IndexOutOfRangeException when the array is too short
            // for the configured index.
            _insertCycleCommand.Parameters.AddWithValue("@tickMark", marks[cycleMarkIndex] * tps);

            // The blob is bound with an explicit binary type and length instead of AddWithValue.
            var param = (SQLiteParameter)_insertCycleCommand.Parameters.Add("@markData", DbType.Binary, blob.Length);
            param.Value = blob;

            _insertCycleCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes the channel's cycles between the two times, compared by DateTime ticks, under
        /// the channel's current context id only. An unconfigured channel throws before any command
        /// is made.
        /// </summary>
        public void DeleteCycles(long subjectChannelId, DateTime startTime, DateTime endTime)
        {
            if (!_subjectChannelToContextId.ContainsKey(subjectChannelId))
            {
                throw new Exception("subjectchannelid: " + subjectChannelId + " not configured");
            }

            var contextId = _subjectChannelToContextId[subjectChannelId];
            if (_deleteCyclesCommand == null)
            {
                _deleteCyclesCommand = _conn.CreateCommand();
                _deleteCyclesCommand.CommandText = Resources.Mscf_DeleteCycles_sql;
            }

            _deleteCyclesCommand.Parameters.Clear();
            _deleteCyclesCommand.Parameters.AddWithValue("@cid", contextId);
            _deleteCyclesCommand.Parameters.AddWithValue("@begin", startTime.Ticks);
            _deleteCyclesCommand.Parameters.AddWithValue("@end", endTime.Ticks);

            _deleteCyclesCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// A null list deletes the cycles of all channels. Otherwise the ids are joined with commas
        /// and formatted into the resource text, so an empty list yields an empty id list in that
        /// text.
        /// </summary>
        public void DeleteCycles(IEnumerable<long> subjectChannelIds)
        {
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = subjectChannelIds == null ? Resources.Mscf_DeleteCyclesAllChannels_sql : string.Format(
                    Resources.Mscf_DeleteCyclesInChannels_sql, string.Join(",", subjectChannelIds));

                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Runs the same all-channels delete that DeleteCycles(null) runs.
        /// </summary>
        public void DeleteCycles()
        {
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = Resources.Mscf_DeleteCyclesAllChannels_sql;

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the first column of the first row as a boolean. A null list checks all channels;
        /// otherwise the ids are comma-joined into the text. Read's result is not tested, so a
        /// query returning no row would make the column read throw.
        /// </summary>
        public bool CyclesExist(IEnumerable<long> subjectChannelIds)
        {
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = subjectChannelIds == null ? Resources.Mscf_CyclesExistsInAllChannels_sql : string.Format(
                    Resources.Mscf_CyclesExistsInChannels_sql, string.Join(",", subjectChannelIds));

                using (var reader = cmd.ExecuteReader())
                {
                    reader.Read();
                    return Convert.ToBoolean(reader[0]);
                }
            }
        }

        /// <summary>
        /// Counts cycle rows across the whole file, returning 0 when no row comes back.
        /// </summary>
        public long ReadNumOfCycles()
        {
            long numOfCycleMarks = 0;

            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = Resources.Mscf_NumberOfCycles_sql;
                var reader = cmd.ExecuteReader();

                if (reader.Read())
                {
                    numOfCycleMarks = Convert.ToInt64(reader[Resources.Mscf_Count]);
                }

                reader.Close();
            }

            return numOfCycleMarks;
        }

        /// <summary>
        /// Runs lazily. The channel id is resolved to its context id on the first MoveNext, so an
        /// unconfigured channel throws then rather than at the call. The ToMarkList extension on
        /// the reader turns each row into a marks array.
        /// </summary>
        public IEnumerable<long[]> ReadMarks(long subjectChannelId, DateTime startTime, DateTime endTime)
        {
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = Resources.MarksDatabase_SelectMarks_sql;

                // Cycles are stored under the channel's context id, as AddCycle writes them.
                cmd.Parameters.AddWithValue("@subjectChannelId", _subjectChannelToContextId[subjectChannelId]);
                cmd.Parameters.AddWithValue("@begin", startTime.Ticks);
                cmd.Parameters.AddWithValue("@end", endTime.Ticks);

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return reader.ToMarkList();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first and last cycle marks (adjusted for gaps in data) that overlap
        /// the given times.
        /// </summary>
        /// <param name="subjectChannelId"> </param>
        /// <param name="zeroTicks"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        public bool AdjustSubsectionRequestTime(long subjectChannelId, long zeroTicks, ref DateTime startTime, ref DateTime endTime)
        {
            // Reads boundary cycles around the range and may move startTime or endTime to a
            // cycle's stored tick mark. Returns true when a time moved or a boundary cycle
            // overlaps the range. GetEdgeCycleMarks reads the first row of the marks query from a
            // time up to DateTime.MaxValue, and GetCycleEndEdge reads the first row of the reverse
            // query at a time. Returns false when the first lookup finds nothing or decodes to one
            // mark or fewer.
            var returnValue = false;
            var adjustedTime = DateTime.MinValue;
            var marks = GetEdgeCycleMarks(subjectChannelId, startTime, ref adjustedTime);

            // Bad data? Short-circuit out since we have no way to validate things
            if (marks == null || marks.Count() <= 1) return false;
            // Begin is the smallest mark other than zeroTicks and missing marks, and finish is the
            // largest. Both are in ticks because StretchByTicksPerSample scaled them.
            var begin = GetBeginMark(marks, zeroTicks);
            var finish = GetEndMark(marks, zeroTicks);

            // The forward cycle lies wholly inside the range, so the reverse cycle at startTime is
            // checked. When it exists and ends at or after startTime, startTime moves to its tick
            // mark. Worked case: range 1000 to 5000 and a forward cycle 1200 to 1800; a reverse
            // cycle with tick mark 900 ending at 1100 moves startTime to 900.
            if (begin >= startTime.Ticks && finish <= endTime.Ticks)
            {
                marks = GetCycleEndEdge(subjectChannelId, startTime, ref adjustedTime);
                if (marks == null || GetEndMark(marks, zeroTicks) < startTime.Ticks)
                {
                }
                else
                {
                    startTime = new DateTime(adjustedTime.Ticks);
                    returnValue = true;
                }
            }
            else if (begin <= endTime.Ticks && finish >= startTime.Ticks)
            {
                returnValue = true;
            }
            
            // The same two steps are mirrored for endTime, now against the possibly moved
            // startTime. The reverse cycle at endTime is checked first. When it lies inside the
            // range, the forward cycle from endTime moves endTime to its tick mark if that cycle
            // begins at or before endTime.
            marks = GetCycleEndEdge(subjectChannelId, endTime, ref adjustedTime);

            // With no cycle found here, the start side's result is returned unchanged.
            if (marks == null) return returnValue;
            begin = GetBeginMark(marks, zeroTicks);
            finish = GetEndMark(marks, zeroTicks);

            if (begin >= startTime.Ticks && finish <= endTime.Ticks)
            {
                marks = GetEdgeCycleMarks(subjectChannelId, endTime, ref adjustedTime);
                if (marks == null || GetBeginMark(marks, zeroTicks) > endTime.Ticks)
                {
                }
                else
                {
                    endTime = new DateTime(adjustedTime.Ticks);
                    returnValue = true;
                }
            }
            else if (begin <= endTime.Ticks && finish >= startTime.Ticks)
            {
                returnValue = true;
            }

            return returnValue;
        }

        /// <summary>
        /// Decodes the first row of the marks query from the given time up to DateTime.MaxValue for
        /// the channel's context, and sets adjustedTime to that row's tick mark. Returns null when
        /// the channel has no context or no row matches. Decoding divides the stored tick mark by
        /// ticks per sample to get the anchor in samples, rebuilds the cycle with DecompressMarks,
        /// and scales every mark back to ticks.
        /// </summary>
        private long[] GetEdgeCycleMarks(long subjectChannelId, DateTime startTime, ref DateTime adjustedTime)
        {
            if (_channelContexts.Count == 0 ||
                !_subjectChannelToContextId.ContainsKey(subjectChannelId))
            {
                return null;
            }

            var contextId = _subjectChannelToContextId[subjectChannelId];
            var context = _channelContexts[contextId];
            long[] retVal = null;
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = Resources.MarksDatabase_SelectMarks_sql;

                cmd.Parameters.AddWithValue("@subjectChannelId", contextId);
                cmd.Parameters.AddWithValue("@begin", startTime.Ticks);
                cmd.Parameters.AddWithValue("@end", DateTime.MaxValue.Ticks);
                
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // GetBytes with a null buffer returns the blob's length, which sizes the
                        // array before the second call copies the bytes. Column 1 is the marks
                        // blob.
                        var tmpdata = new byte[reader.GetBytes(1, 0, null, 0, 0)];
                        reader.GetBytes(1, 0, tmpdata, 0, tmpdata.Length);
                        var cycleIndex = context.CycleMarkIndex;
                        // Worked case: stored tick mark 1500 with 10 ticks per sample gives anchor
                        // 150. Offsets {-50, missing, 30} decode to {100, 150, missing, 180} and
                        // stretch to {1000, 1500, long.MinValue, 1800}.
                        var tickMark = Convert.ToInt64(reader[Resources.Utility_tickmark]) / context.TicksPerSample;
                        retVal = DecompressMarks(cycleIndex, tickMark, tmpdata);
                        retVal = StretchByTicksPerSample(retVal, context.TicksPerSample);
                        adjustedTime = new DateTime(Convert.ToInt64(reader[Resources.Utility_tickmark]));
                    }
                }
            }

            return retVal;
        }

        private long[] GetCycleEndEdge(long subjectChannelId, DateTime startTime, ref DateTime adjustedTime)
        {
            if (_channelContexts.Count == 0 ||
                !_subjectChannelToContextId.ContainsKey(subjectChannelId))
            {
                return null;
            }

            var contextId = _subjectChannelToContextId[subjectChannelId];
            var context = _channelContexts[contextId];
            long[] retVal = null;
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = Resources.MarksDatabase_SelectMarksReverse_sql;

                cmd.Parameters.AddWithValue("@subjectChannelId", contextId);
                cmd.Parameters.AddWithValue("@begin", startTime.Ticks);

                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        var tmpdata = new byte[reader.GetBytes(1, 0, null, 0, 0)];
                        reader.GetBytes(1, 0, tmpdata, 0, tmpdata.Length);
                        var cycleIndex = context.CycleMarkIndex;
                        var tickMark = Convert.ToInt64(reader[Resources.Utility_tickmark]) / context.TicksPerSample;
                        retVal = DecompressMarks(cycleIndex, tickMark, tmpdata);
                        retVal = StretchByTicksPerSample(retVal, context.TicksPerSample);
                        adjustedTime = new DateTime(Convert.ToInt64(reader[Resources.Utility_tickmark]));

                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns the smallest mark that is neither ticksZero nor long.MinValue, the missing-mark
        /// marker. Worked case: {1000, 1500, long.MinValue, 1800} with ticksZero 1500 gives 1000.
        /// When every mark is excluded, the result stays long.MaxValue and
        /// InvalidOperationException is thrown.
        /// </summary>
        private static long GetBeginMark(IEnumerable<long> marks, long ticksZero)
        {
            var result = long.MaxValue;
            foreach (var mark in marks)
            {
                if (mark != ticksZero && mark != long.MinValue && mark < result)
                {
                    result = mark;
                }
            }

            if (result == long.MinValue || result == long.MaxValue)
            {
                throw new InvalidOperationException(Resources.Utility_CycleMarks_InvalidLength);
            }

            return result;
        }

        /// <summary>
        /// Returns the largest mark, with ticksZero included in the scan. It throws when there are
        /// no marks, when the maximum is long.MaxValue, or when the maximum equals ticksZero.
        /// Worked case: {1000, 1500, long.MinValue, 1800} gives 1800, and an all-missing cycle
        /// throws.
        /// </summary>
        private static long GetEndMark(IEnumerable<long> marks, long ticksZero)
        {
            var result = long.MinValue;

            foreach (var mark in marks)
            {
                if (mark > result)
                {
                    result = mark;
                }
            }

            if (result == long.MinValue || result == long.MaxValue || result == ticksZero)
            {
                throw new InvalidOperationException(Resources.Utility_CycleMarks_InvalidLength);
            }

            return result;
        }

        /// <summary>
        /// Multiplies each mark by the second argument but keeps long.MinValue unscaled as the
        /// missing marker. A null or empty input gives null. Example: {100, long.MinValue} times 10
        /// gives {1000, long.MinValue}.
        /// </summary>
        internal static long[] StretchByTicksPerSample(ICollection<long> marks, long mark)
        {
            long[] retVal = null;
            if (marks != null && marks.Count > 0)
            {
                var i = 0;
                retVal = new long[marks.Count];
                foreach (var item in marks)
                {
                    if (item != long.MinValue)
                    {
                        retVal[i++] = item * mark;
                    }
                    else
                    {
                        retVal[i++] = long.MinValue;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Reverses CompressMarks. The blob holds one 32-bit offset per non-anchor mark, and each
        /// is added to markVal; int.MinValue or int.MaxValue becomes long.MinValue. The anchor goes
        /// back in at markIndex. Worked case: markIndex 1, markVal 150 and offsets {-50,
        /// int.MinValue, 30} give {100, 150, long.MinValue, 180}.
        /// </summary>
        internal static long[] DecompressMarks(int markIndex, long markVal, byte[] diffValues)
        {
            // With an empty blob and a nonzero index, the code below returns an empty array,
            // because the index lies beyond zero offsets.
            if (diffValues.Length == 0)
            {
                if (markIndex == 0)
                {
                    return new[] { markVal };
                }
            }

            // A blob length that is not a multiple of four makes BlockCopy throw, because the int
            // array holds fewer bytes than the blob. The bytes are read in the machine's byte
            // order, as CompressMarks wrote them.
            var intArr = new int[diffValues.Length / 4];

            Buffer.BlockCopy(diffValues, 0, intArr, 0, diffValues.Length);

            // The array has room for the anchor when markIndex falls within the cycle: the loop
            // inserts it before an offset, or after the last one when it is the cycle's last mark.
            var retVal = new long[(markIndex <= intArr.Length ? intArr.Length + 1 : intArr.Length)];
            var j = 0;
            for (var i = 0; i < intArr.Length; i++)
            {
                if (i == markIndex)
                {
                    retVal[j++] = markVal;
                }

                if (intArr[i] == int.MinValue || intArr[i] == int.MaxValue)
                {
                    retVal[j++] = long.MinValue;
                }
                else
                {
                    retVal[j++] = markVal + intArr[i];
                }
            }

            // When the anchor is the last mark, its index equals the offset count, so the loop
            // never reaches it and it is appended here.
            if (markIndex == intArr.Length)
            {
                retVal[j++] = markVal;
            }

            return retVal;
        }

        #endregion Cycle Methods

        #region BadDataMark Methods

        /// <summary>
        /// Requires a configured channel and a start no later than the end; equal times are
        /// allowed. Unlike AddCycle, the row stores the subject channel id itself, which
        /// ReadBadDataMarks filters on.
        /// </summary>
        public void AddBadDataMark(long subjectChannelId, DateTime start, DateTime end)
        {
            if (!_subjectChannelToContextId.ContainsKey(subjectChannelId))
            {
                throw new Exception("subject channel id: " + subjectChannelId + " not configured");
            }

            if (start > end)
            {
                throw new Exception(start + " > " + end + ": start time is greater than end time");
            }

            if (_insertBadDataMarkCommand == null)
            {
                _insertBadDataMarkCommand = _conn.CreateCommand();
                _insertBadDataMarkCommand.CommandText = Resources.MarksDatabase_AddBadDataMark_sql;
            }

            _insertBadDataMarkCommand.Parameters.Clear();
            _insertBadDataMarkCommand.Parameters.AddWithValue("@subjectChannelId", subjectChannelId);
            _insertBadDataMarkCommand.Parameters.AddWithValue("@startTick", start.Ticks);
            _insertBadDataMarkCommand.Parameters.AddWithValue("@endTick", end.Ticks);

            _insertBadDataMarkCommand.ExecuteNonQuery();

        }

        /// <summary>
        /// Deletes by subject channel id and the ticks of both times. Unlike AddBadDataMark, it
        /// does not require the channel to be configured.
        /// </summary>
        public void DeleteBadDataMarks(long subjectChannelId, DateTime startTime, DateTime endTime)
        {
            if (_deleteBadDataMarksCommand == null)
            {
                _deleteBadDataMarksCommand = _conn.CreateCommand();
                _deleteBadDataMarksCommand.CommandText = Resources.Mscf_DeleteBadDataMarks_sql;
            }

            _deleteBadDataMarksCommand.Parameters.Clear();
            _deleteBadDataMarksCommand.Parameters.AddWithValue("@subjectChannelId", subjectChannelId);
            _deleteBadDataMarksCommand.Parameters.AddWithValue("@begin", startTime.Ticks);
            _deleteBadDataMarksCommand.Parameters.AddWithValue("@end", endTime.Ticks);

            _deleteBadDataMarksCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// A null list targets all channels; any other ids are comma-joined into the resource text.
        /// </summary>
        public void DeleteBadDataMarks(IEnumerable<long> subjectChannelIds)
        {
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = subjectChannelIds == null ? Resources.Mscf_DeleteBadDataMarksAllChannels_sql : string.Format(
                    Resources.Mscf_DeleteBadDataMarksInChannels_sql, string.Join(",", subjectChannelIds));

                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Deletes the bad data marks of all channels with the same statement that
        /// DeleteBadDataMarks(null) runs.
        /// </summary>
        public void DeleteBadDataMarks()
        {
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = string.Format(Resources.Mscf_DeleteBadDataMarksAllChannels_sql);

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Like CyclesExist: a null list checks all channels, and the first column of the first row
        /// is read as a boolean without testing Read's result.
        /// </summary>
        public bool BadDataMarksExist(IEnumerable<long> subjectChannelIds)
        {
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = subjectChannelIds == null ? Resources.Mscf_BadDataMarksExistAllChannels_sql : string.Format(
                    Resources.Mscf_BadDataMarksExistInChannels_sql, string.Join(",", subjectChannelIds));

                using (var reader = cmd.ExecuteReader())
                {
                    reader.Read();
                    return Convert.ToBoolean(reader[0]);
                }
            }
        }

        /// <summary>
        /// Returns the bad data marks of all channels that overlap the specified time range.
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        public IEnumerable<MarksBdm> ReadBadDataMarks(DateTime startTime, DateTime endTime)
        {
            // Passing null drops the channel filter, so marks of all channels are returned.
            return ReadBadDataMarks(null, startTime, endTime);
        }

        /// <summary>
        /// Returns the bad data marks of a channel that overlap the specified time range.
        /// </summary>
        /// <param name="subjectChannelId"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        public IEnumerable<MarksBdm> ReadBadDataMarks(long subjectChannelId, DateTime startTime, DateTime endTime)
        {
            // Wraps the single id in a list so the shared overload builds the IN filter.
            return ReadBadDataMarks(new List<long> { subjectChannelId }, startTime, endTime);
        }

        /// <summary>
        /// Runs lazily and returns every mark that overlaps the range, including marks that only
        /// touch its ends, because the test is endTick &gt;= begin and startTick &lt;= end. A null
        /// or empty list adds no channel filter; otherwise the long ids are joined into an IN
        /// clause appended to the query. Worked case: range 100 to 200 matches a mark from 50 to
        /// 100 but not one from 201 to 300.
        /// </summary>
        public IEnumerable<MarksBdm> ReadBadDataMarks(IEnumerable<long> subjectChannelIds, DateTime startTime, DateTime endTime)
        {
            var searchStr = string.Empty;

            if (subjectChannelIds != null)
            {
                var ids = subjectChannelIds.ToList();
                if (ids.Any())
                {
                    searchStr = "AND subjectChannelId in (";
                    searchStr += string.Join(",", ids);
                    searchStr += ")";
                }
            }

            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = @"
SELECT * FROM bdm
    WHERE
        endTick >= @begin
        AND startTick <= @end " + searchStr;

                cmd.Parameters.AddWithValue("@begin", startTime.Ticks);
                cmd.Parameters.AddWithValue("@end", endTime.Ticks);

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var subjectChannelId = Convert.ToInt64(reader[Resources.Mscf_subjectChannelId]);
                        yield return new MarksBdm(subjectChannelId,
                            new DateTime(Convert.ToInt64(reader[Resources.Mscf_startTick])),
                            new DateTime(Convert.ToInt64(reader[Resources.Mscf_endTick])));
                    }
                }
            }
        }
        #endregion BadDataMark Methods

        #region Match Segment Methods

        /// <summary>
        /// Runs lazily. It needs the channel to be configured. More than one search context for
        /// the channel and definition throws at the first MoveNext, and none yields nothing.
        /// </summary>
        public IEnumerable<MatchSegment> ReadMatchSegments(long subjectChannelId, Guid searchDefId, long startTime, long endTime)
        {
            // With no search contexts at all, nothing is yielded before the channel maps are
            // touched. An unconfigured channel therefore throws only once contexts exist. The
            // times are raw offsets, bound as given, not DateTime ticks.
            if (_searchContexts.Count == 0)
            {
                yield break;
            }

            // Get the Search Context Id
            var channelContext = _channelContexts[_subjectChannelToContextId[subjectChannelId]];
            // The filter is deferred, so Count, Any and ElementAt each run it again over the
            // cache.
            var contexts = _searchContexts.Where(kvp => kvp.Value.ChannelContext == channelContext &&
                kvp.Value.SearchDefId == searchDefId);
            if (contexts.Count() > 1)
            {
                var message = "Too many contexts for subjectChannelId: " + subjectChannelId + "; Aborting";
                throw new Exception(message);
            }
            if (!contexts.Any())
            {
                yield break;
            }
            var context = contexts.ElementAt(0);
            var contextId = context.Key;

            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = Resources.MarksDatabase_SelectMatches_sql;
                cmd.Parameters.AddWithValue("@contextId", contextId);
                cmd.Parameters.AddWithValue("@begin", startTime);
                cmd.Parameters.AddWithValue("@end", endTime);

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Columns 1 and 2 hold the start and end offsets; column 0 is passed first
                        // to MatchSegment.
                        var startOffset = Convert.ToInt64(reader[1]);
                        var endOffset = Convert.ToInt64(reader[2]);

                        // Only return match segments that lie entirely within the specified period
                        if (startOffset < startTime || endOffset > endTime) continue;

                        yield return new MatchSegment(Convert.ToInt64(reader[0]), startOffset, endOffset);
                    }
                }
            }
        }

        /// <summary>
        /// Lists the definition ids of each cached search context on the channel's current context.
        /// A definition appears more than once when it has contexts for several data insight
        /// versions. Throws KeyNotFoundException for an unconfigured channel.
        /// </summary>
        public IList<Guid> GetSearchDefinitions(long subjectChannelId)
        {
            var result = new List<Guid>();
            var contextId = _subjectChannelToContextId[subjectChannelId];
            var context = _channelContexts[contextId];

            foreach (var kvp in _searchContexts.Where(kvp => kvp.Value.ChannelContext == context))
            {
                result.Add(kvp.Value.SearchDefId);
            }

            return result;
        }

        /// <summary>
        /// Returns the data insight version of the first cached search context on the channel's
        /// current context. When there are several, the first one enumerated decides.
        /// </summary>
        public int GetSearchVersion(long subjectChannelId)
        {
            var contextId = _subjectChannelToContextId[subjectChannelId];
            var context = _channelContexts[contextId];
            // A channel with no search context yet has version 0.
            return _searchContexts.FirstOrDefault(kvp => kvp.Value.ChannelContext == context).Value?.DataInsightsVersion ?? 0;
        }

        /// <summary>
        /// Returns true when the count column of the query's first row is above zero, and false
        /// when it is zero or no row comes back. The channel id is bound directly, not its context
        /// id.
        /// </summary>
        public bool IsAnyPartialBadMarks(long subjectChannelId, DateTime startTime, DateTime endTime)
        {
            var anyPartialBadMarks = false;

            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = Resources.MarksDatabase_IsAnyPartialBadMarks_sql;
                cmd.Parameters.AddWithValue("@subjectChannelId", subjectChannelId);
                cmd.Parameters.AddWithValue("@begin", startTime.Ticks);
                cmd.Parameters.AddWithValue("@end", endTime.Ticks);

                var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    anyPartialBadMarks = Convert.ToInt32(reader[Resources.Mscf_Count]) > 0;
                }

                reader.Close();
            }

            return anyPartialBadMarks;
        }

        #endregion Match Segment Methods

        #region Event Methods

        /// <summary>
        /// Add an event to the database at a specified time. 
        /// </summary>
        /// <remarks>
        /// It is the responsibility of the calling 
        /// code to ensure the proper flush/ready-ness of the database before inserting events. Another important consideration 
        /// to take into account is to ensure that dictionaries passed
        /// to event plugins are time-correct, because plugins work on the general dictionary representation of subject/channel info,
        /// which is insufficient to have accurate highlight marks and other info.
        /// </remarks>
        /// <param name="eventIndex">the "index" of the event from the EventList</param>
        /// <param name="eventName">the name of the event"</param>
        /// <param name="time">the UTC time of the event</param>
        public void AddEvent(long eventIndex, string eventName, DateTime time)
        {
            // Stores the event under the subject's id with the time's ticks. The DateTimeKind is
            // not stored, so keeping the time in UTC is up to the caller; ReadEvents rebuilds
            // every time as UTC.
            if (_addEventCommand == null)
            {
                _addEventCommand = _conn.CreateCommand();
                _addEventCommand.CommandText = Resources.Mscf_AddEvent_sql;
            }

            _addEventCommand.Parameters.Clear();
            _addEventCommand.Parameters.AddWithValue("@subjectId", _subject.SubjectId);
            _addEventCommand.Parameters.AddWithValue("@eventIndex", eventIndex);
            _addEventCommand.Parameters.AddWithValue("@eventName", eventName);
            _addEventCommand.Parameters.AddWithValue("@Tick", time.Ticks);

            _addEventCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Passes the widest DateTime range as bounds, covering every event of this subject.
        /// </summary>
        public void DeleteEvents()
        {
            DeleteEvents(DateTime.MinValue, DateTime.MaxValue);
        }

        /// <summary>
        /// Binds the subject id and both times' ticks on the cached delete command.
        /// </summary>
        public void DeleteEvents(DateTime startTime, DateTime endTime)
        {
            if (_deleteEventsCommand == null)
            {
                _deleteEventsCommand = _conn.CreateCommand();
                _deleteEventsCommand.CommandText = Resources.Mscf_DeleteEvents_sql;
            }

            _deleteEventsCommand.Parameters.Clear();
            _deleteEventsCommand.Parameters.AddWithValue("@subjectId", _subject.SubjectId);
            _deleteEventsCommand.Parameters.AddWithValue("@begin", startTime.Ticks);
            _deleteEventsCommand.Parameters.AddWithValue("@end", endTime.Ticks);

            _deleteEventsCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Yields nothing when no connection is open, instead of throwing. Each row becomes a
        /// MarksEvent whose time is marked UTC and whose EventId is set from the id column.
        /// </summary>
        public IEnumerable<MarksEvent> ReadEvents(DateTime startTime, DateTime endTime)
        {
            if (_conn == null)
            {
                yield break;
            }

            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = Resources.MarksDatabase_SelectEvents_sql;

                // Events are database-wide and not subject-specific, so return all events 
                // for all subjects in this database.
                cmd.Parameters.AddWithValue("@begin", startTime.Ticks);
                cmd.Parameters.AddWithValue("@end", endTime.Ticks);

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return new MarksEvent(
                            Convert.ToInt64(reader[Resources.Mscf_subjectId]),
                            Convert.ToInt32(reader[Resources.Mscf_eventIndex]),
                            (string)reader[Resources.Mscf_eventName],
                            new DateTime(Convert.ToInt64(reader[Resources.Mscf_Tick]), DateTimeKind.Utc)
                            ) { EventId = Convert.ToUInt64(reader[Resources.Mscf_id]) };
                    }
                }
            }

        }

        #endregion Event Methods

        #region Note Methods

        /// <summary>
        /// Requires a configured channel but stores the subject channel id itself, not its context
        /// id, which is the id GetNotes filters on. The flags and creator fields are stored as
        /// given, and createdTime is a string rather than ticks.
        /// </summary>
        public void InsertNote(long subjectChannelId, DateTime time, string text, bool newNote, bool changeNote, string userName, string createdTime)
        {
            if (!_subjectChannelToContextId.ContainsKey(subjectChannelId))
            {
                throw new Exception("subjectchannelid: " + subjectChannelId + " not configured");
            }

            if (_addNoteCommand == null)
            {
                _addNoteCommand = _conn.CreateCommand();
                _addNoteCommand.CommandText = Resources.MarksDatabase_AddNote_sql;
            }

            _addNoteCommand.Parameters.Clear();
            _addNoteCommand.Parameters.AddWithValue("@subjectChannelId", subjectChannelId);
            _addNoteCommand.Parameters.AddWithValue("@tick", time.Ticks);
            _addNoteCommand.Parameters.AddWithValue("@new", newNote);
            _addNoteCommand.Parameters.AddWithValue("@changed", changeNote);
            _addNoteCommand.Parameters.AddWithValue("@text", text);
            _addNoteCommand.Parameters.AddWithValue("@userName", userName);
            _addNoteCommand.Parameters.AddWithValue("@createdTime", createdTime);

            _addNoteCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// There is no configuration check here; notes are deleted by channel id and the ticks of
        /// both times.
        /// </summary>
        public void DeleteNotes(long subjectChannelId, DateTime startTime, DateTime endTime)
        {
            if (_deleteNoteCommand == null)
            {
                _deleteNoteCommand = _conn.CreateCommand();
                _deleteNoteCommand.CommandText = Resources.MarksDatabase_DeleteNote_sql;
            }

            _deleteNoteCommand.Parameters.Clear();
            _deleteNoteCommand.Parameters.AddWithValue("@subjectChannelId", subjectChannelId);
            _deleteNoteCommand.Parameters.AddWithValue("@begin", startTime.Ticks);
            _deleteNoteCommand.Parameters.AddWithValue("@end", endTime.Ticks);

            _deleteNoteCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes the notes of all channels on a fresh command.
        /// </summary>
        public void DeleteNotes()
        {
            using (var cmd = _conn.CreateCommand())
            {
                var cmdstr = Resources.MarksDatabase_DeleteAllNotes_sql;
                cmd.CommandText = cmdstr;

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Null ids mean no channel filter, so notes from every channel are returned.
        /// </summary>
        public IEnumerable<MarksNote> GetNotes(DateTime startTime, DateTime endTime)
        {
            return GetNotes(null, startTime, endTime);
        }

        public IEnumerable<MarksNote> GetNotes(long subjectChannelId, DateTime startTime, DateTime endTime)
        {
            var notes = GetNotes(new List<long> {subjectChannelId}, startTime, endTime);
            return notes;
        }

        /// <summary>
        /// Runs lazily. As in ReadBadDataMarks, a null or empty id list adds no channel filter, and
        /// any other ids are joined into an IN clause. Both bounds are inclusive on the note's
        /// tick, and the time is read from the column named by Utility_tickmark.
        /// </summary>
        public IEnumerable<MarksNote> GetNotes(IEnumerable<long> subjectChannelIds, DateTime startTime, DateTime endTime)
        {
            var searchStr = "";
            if (subjectChannelIds != null)
            {
                var ids = subjectChannelIds.ToList();
                if (ids.Any())
                {
                    searchStr = "AND subjectChannelId in (";
                    searchStr += string.Join(",", ids);
                    searchStr += ")";
                }
            }

            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = @"
SELECT * FROM note
    WHERE
        tick >= @begin
        AND tick <= @end " + searchStr;

                cmd.Parameters.AddWithValue("@begin", startTime.Ticks);
                cmd.Parameters.AddWithValue("@end", endTime.Ticks);

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var id = Convert.ToInt64(reader[Resources.Mscf_Id]);
                        var time = new DateTime(Convert.ToInt64(reader[Resources.Utility_tickmark]));
                        var text = (string)reader[Resources.Mscf_Text];
                        var newnote = Convert.ToBoolean(reader[Resources.Mscf_New]);
                        var changednote = Convert.ToBoolean(reader[Resources.Mscf_Changed]);
                        var userName = (string) reader[Resources.Mscf_UserName];
                        var createdTime = (string) reader[Resources.Mscf_CreatedTime];

                        yield return new MarksNote(id, time, text, newnote, changednote, userName,createdTime);
                    }
                }
            }
        }

        #endregion Note Methods

        #region Static Methods

        /// <summary>
        /// Packs a cycle as 32-bit offsets from the anchor mark at markIndex, leaving the anchor
        /// out. Zero, long.MinValue and long.MaxValue are stored as int.MinValue, which
        /// DecompressMarks turns into long.MinValue. Worked case: {100, 150, 0, 180} with index 1
        /// gives {-50, int.MinValue, 30}, a 12-byte blob.
        /// </summary>
        private static byte[] CompressMarks(int markIndex, long[] marks)
        {
            var retVal = new List<int>();

            for (var i = 0; i < marks.Length; i++)
            {
                if (i != markIndex)
                {
                    if (marks[i] == 0 || marks[i] == long.MinValue || marks[i] == long.MaxValue)
                    {
                        retVal.Add(int.MinValue);
                    }
                    else
                    {
                        retVal.Add((int)(marks[i] - marks[markIndex]));
                    }
                }
            }

            // Four bytes per offset; BlockCopy writes them in the machine's byte order, the order
            // DecompressMarks reads.
            var marksBlob = new byte[retVal.Count * 4];
            Buffer.BlockCopy(retVal.ToArray(), 0, marksBlob, 0, marksBlob.Length);

            return marksBlob;
        }
        
        /// <summary>
        /// Returns the first column of the metadata row as the major version, or 0 when there is no
        /// row. A missing table throws: CheckDatabaseIntegrity turns that into false, while
        /// OpenShard's direct call lets it propagate.
        /// </summary>
        private int GetDatabaseMetadata()
        {
            var maj_ver = 0;
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = Resources.MarksDatabase_SelectDatabaseMetadata_sql;
                var reader = cmd.ExecuteReader();
                
                try
                {
                    if (reader.Read())
                    {
                        maj_ver = reader.GetInt32(0);
                    }
                }
                finally
                {
                    // The reader is disposed in finally so it is released even when reading
                    // throws.
                    reader.Dispose();
                }
            }

            return maj_ver;
        }

        /// <summary>
        /// Binds only the version, with no last-update time.
        /// </summary>
        private void UpdateDatabaseMetadata(int version)
        {
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = Resources.MarksDatabase_UpdateDatabaseVersion_sql;
                cmd.Parameters.AddWithValue("@mainVersion", version);

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes SchemaVersion along with the current UTC ticks as the last update. CreateDatabase
        /// calls it right after applying the schema.
        /// </summary>
        private void UpdateDatabaseMetadata()
        {
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = Resources.MarksDatabase_UpdateDatabaseMetadata_sql;
                cmd.Parameters.AddWithValue("@mainVersion", SchemaVersion);
                cmd.Parameters.AddWithValue("@lastUpdate", DateTime.UtcNow.Ticks);

                cmd.ExecuteNonQuery();
            }
        }

        #endregion Static Methods

        #region Write Methods

        /// <summary>
        /// Runs the attach resource text with the read-write journal mode appended, on the shard's
        /// connection.
        /// </summary>
        public void BeginWriting()
        {
            SetDatabaseMode(Resources.Mscf_ReadWriteJournalMode);
        }

        /// <summary>
        /// Detaches and then runs the attach again with the same mode, so a flush is an EndWriting
        /// followed by a BeginWriting.
        /// </summary>
        public void Flush()
        {
            DetachMainDb(Resources.Mscf_ReadWriteJournalMode);

            SetDatabaseMode(Resources.Mscf_ReadWriteJournalMode);
        }

        /// <summary>
        /// Runs the detach text with the mode appended and pairs with BeginWriting.
        /// </summary>
        public void EndWriting()
        {
            DetachMainDb(Resources.Mscf_ReadWriteJournalMode);
        }

        /// <summary>
        /// The mode string is appended to the SQL text as is, so it must complete that statement.
        /// </summary>
        private void SetDatabaseMode(string mode)
        {
            using (var cmd = new SQLiteCommand(Resources.Mscf_AttachMainDbGetMode_sql + mode, _conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// As in SetDatabaseMode, the mode is appended to the resource text before it runs.
        /// </summary>
        private void DetachMainDb(string mode)
        {
            using (var cmd = new SQLiteCommand(Resources.Mscf_DetachMainDb_sql + mode, _conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        #endregion Write Methods

        #region Private Methods
        /// <summary>
        /// Closes and disposes the connection and sets _conn to null, which ReadEvents checks. It
        /// then disposes each cached command that was created.
        /// </summary>
        private void Close()
        {
            if (_conn != null)
            {
                _conn.Close();
                _conn.Dispose();
            }
            _conn = null;

            if (_addEventCommand != null)
                _addEventCommand.Dispose();

            if (_deleteNoteCommand != null)
                _deleteNoteCommand.Dispose();

            if (_deleteMatchesCommand != null)
                _deleteMatchesCommand.Dispose();

            if (_insertBadDataMarkCommand != null)
                _insertBadDataMarkCommand.Dispose();

            if (_deleteBadDataMarksCommand != null)
                _deleteBadDataMarksCommand.Dispose();

            if (_deleteCyclesCommand != null)
                _deleteCyclesCommand.Dispose();

            if (_insertCycleCommand != null)
                _insertCycleCommand.Dispose();

            if (_deleteEventsCommand != null)
                _deleteEventsCommand.Dispose();

            if (_addNoteCommand != null)
                _addNoteCommand.Dispose();
        }

        /// <summary>
        /// Reads the named script from the assembly's embedded resources under the SQL directory
        /// prefix, throwing FileNotFoundException with the script name when it is absent. The whole
        /// text comes back as one string, which may hold several statements for one
        /// ExecuteNonQuery.
        /// </summary>
        private static string GetCreateSchemaScript(string scriptName)
        {
            var resourceName = Resources.Mscf_SQLDirectory + scriptName;
            var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (resourceStream == null)
            {
                throw new FileNotFoundException(scriptName);
            }
            
            var streamReader = new StreamReader(resourceStream);
            var sql = streamReader.ReadToEnd();
            resourceStream.Close();

            return sql;
        }
        #endregion Private Methods
        
        /// <summary>
        /// Logs the subject's name, which OpenShard sets, and then calls Close.
        /// </summary>
        public void Dispose()
        {
            GarrezoLogger.InfoFormat(Resources.MarksDatabase_Dispose, _subject.Name);

            Close();
        }
    }

}
