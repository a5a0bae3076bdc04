namespace Garrezo.Objects
{
    /// <summary>
    /// Strings of the marks database: statements, column names and log messages. Tables are those
    /// of Sql/MarksDatabaseSchema.sql. Cycles and match segments are stored under their channel or
    /// search context id (bound as @subjectChannelId by the shard), bad data marks and notes under
    /// the subject channel id, events under the subject id. Times are DateTime ticks.
    /// </summary>
    internal static class Resources
    {
        // Schema, version and transactions
        internal const string Mscf_SQLDirectory = "Garrezo_Objects.";
        internal const string Mscf_CreateMarksSchema_sql = "MarksDatabaseSchema.sql";
        internal const string Mscf_CreateMatch_sql = "CREATE TABLE IF NOT EXISTS matchSegment (id INTEGER PRIMARY KEY AUTOINCREMENT, searchContextId INTEGER NOT NULL, logOffset INTEGER NOT NULL, startOffset INTEGER NOT NULL, endOffset INTEGER NOT NULL)";
        internal const string Mscf_CreateEvent_sql = "CREATE TABLE IF NOT EXISTS event (id INTEGER PRIMARY KEY AUTOINCREMENT, subjectId INTEGER NOT NULL, eventIndex INTEGER NOT NULL, eventName TEXT NOT NULL, Tick INTEGER NOT NULL)";
        internal const string Mscf_InvalidateTable_sql = "DELETE FROM searchContext";
        internal const string MarksDatabase_SelectDatabaseMetadata_sql = "SELECT mainVersion, lastUpdate FROM metadata";
        internal const string MarksDatabase_UpdateDatabaseMetadata_sql = "DELETE FROM metadata; INSERT INTO metadata (mainVersion, lastUpdate) VALUES (@mainVersion, @lastUpdate)";
        internal const string MarksDatabase_UpdateDatabaseVersion_sql = "UPDATE metadata SET mainVersion = @mainVersion";
        internal const string Mscf_SelectLastInsertRowId_sql = "SELECT last_insert_rowid()";
        internal const string Mscf_AttachMainDbGetMode_sql = "BEGIN IMMEDIATE ";
        internal const string Mscf_DetachMainDb_sql = "END ";
        internal const string Mscf_ReadWriteJournalMode = "TRANSACTION";

        // Channel and search contexts, match segments
        internal const string Mscf_SelectChannelContext_sql = "SELECT id, subjectChannelId, ticksPerSample, algoMarkVersion, cycleMarkIndex, algorithmId FROM channelContext ORDER BY id";
        internal const string Mscf_AddChannelContext_sql = "INSERT INTO channelContext (subjectChannelId, ticksPerSample, algoMarkVersion, cycleMarkIndex, algorithmId) VALUES (@subjectChannelId, @ticksPerSample, @algoMarkVersion, @cycleMarkIndex, @algorithmId)";
        internal const string Mscf_SelectSearchContext_sql = "SELECT id, channelContextId, searchDefId, dataInsightVersion FROM searchContext ORDER BY id";
        internal const string Mscf_AddSearchContext_sql = "INSERT INTO searchContext (channelContextId, searchDefId, dataInsightVersion) VALUES (@subjectChannelId, @searchDefId, @dataInsightVersion)";
        internal const string Mscf_DeleteEmptySearchContexts_sql = "DELETE FROM searchContext WHERE id = @contextId AND NOT EXISTS (SELECT 1 FROM matchSegment WHERE searchContextId = @contextId)";
        internal const string Mscf_InsertCycle_sql = "INSERT INTO matchSegment (searchContextId, logOffset, startOffset, endOffset) VALUES (@subjectChannelId, @logOffset, @begin, @end)";
        internal const string Mscf_DeleteMatches_sql = "DELETE FROM matchSegment WHERE searchContextId = @contextId AND startOffset >= @begin AND endOffset <= @end";
        internal const string Mscf_SelectNumOfMatchCycles_sql = "SELECT COUNT(*) AS Count FROM matchSegment WHERE searchContextId = @contextId";
        internal const string MarksDatabase_SelectMatches_sql = "SELECT logOffset, startOffset, endOffset FROM matchSegment WHERE searchContextId = @contextId AND startOffset >= @begin AND endOffset <= @end ORDER BY startOffset";

        // Cycles (ToMarkList and the edge reads take tick, markData, cycleMarkIndex, ticksPerSample)
        internal const string Mscf_AddCycle_sql = "INSERT INTO cycle (channelContextId, tick, markData) VALUES (@subjectChannelId, @tickMark, @markData)";
        internal const string Mscf_DeleteCycles_sql = "DELETE FROM cycle WHERE channelContextId = @cid AND tick >= @begin AND tick <= @end";
        internal const string Mscf_DeleteCyclesAllChannels_sql = "DELETE FROM cycle";
        internal const string Mscf_DeleteCyclesInChannels_sql = "DELETE FROM cycle WHERE channelContextId IN (SELECT id FROM channelContext WHERE subjectChannelId IN ({0}))";
        internal const string Mscf_CyclesExistsInAllChannels_sql = "SELECT EXISTS (SELECT 1 FROM cycle)";
        internal const string Mscf_CyclesExistsInChannels_sql = "SELECT EXISTS (SELECT 1 FROM cycle WHERE channelContextId IN (SELECT id FROM channelContext WHERE subjectChannelId IN ({0})))";
        internal const string Mscf_NumberOfCycles_sql = "SELECT COUNT(*) AS Count FROM cycle";
        internal const string MarksDatabase_SelectMarks_sql = "SELECT c.tick AS tick, c.markData AS markData, cc.cycleMarkIndex AS cycleMarkIndex, cc.ticksPerSample AS ticksPerSample FROM cycle c JOIN channelContext cc ON cc.id = c.channelContextId WHERE c.channelContextId = @subjectChannelId AND c.tick >= @begin AND c.tick <= @end ORDER BY c.tick";
        internal const string MarksDatabase_SelectMarksReverse_sql = "SELECT c.tick AS tick, c.markData AS markData, cc.cycleMarkIndex AS cycleMarkIndex, cc.ticksPerSample AS ticksPerSample FROM cycle c JOIN channelContext cc ON cc.id = c.channelContextId WHERE c.channelContextId = @subjectChannelId AND c.tick <= @begin ORDER BY c.tick DESC";

        // Bad data marks (deleted by their start, read by overlap)
        internal const string MarksDatabase_AddBadDataMark_sql = "INSERT INTO bdm (subjectChannelId, startTick, endTick) VALUES (@subjectChannelId, @startTick, @endTick)";
        internal const string Mscf_DeleteBadDataMarks_sql = "DELETE FROM bdm WHERE subjectChannelId = @subjectChannelId AND startTick >= @begin AND startTick <= @end";
        internal const string Mscf_DeleteBadDataMarksAllChannels_sql = "DELETE FROM bdm";
        internal const string Mscf_DeleteBadDataMarksInChannels_sql = "DELETE FROM bdm WHERE subjectChannelId IN ({0})";
        internal const string Mscf_BadDataMarksExistAllChannels_sql = "SELECT EXISTS (SELECT 1 FROM bdm)";
        internal const string Mscf_BadDataMarksExistInChannels_sql = "SELECT EXISTS (SELECT 1 FROM bdm WHERE subjectChannelId IN ({0}))";
        internal const string MarksDatabase_IsAnyPartialBadMarks_sql = "SELECT COUNT(*) AS Count FROM bdm WHERE subjectChannelId = @subjectChannelId AND endTick >= @begin AND startTick <= @end AND (startTick < @begin OR endTick > @end)";

        // Events
        internal const string Mscf_AddEvent_sql = "INSERT INTO event (subjectId, eventIndex, eventName, Tick) VALUES (@subjectId, @eventIndex, @eventName, @Tick)";
        internal const string Mscf_DeleteEvents_sql = "DELETE FROM event WHERE subjectId = @subjectId AND Tick >= @begin AND Tick <= @end";
        internal const string MarksDatabase_SelectEvents_sql = "SELECT id, subjectId, eventIndex, eventName, Tick FROM event WHERE Tick >= @begin AND Tick <= @end ORDER BY Tick";

        // Notes
        internal const string MarksDatabase_AddNote_sql = "INSERT INTO note (subjectChannelId, tick, new, changed, text, userName, createdTime) VALUES (@subjectChannelId, @tick, @new, @changed, @text, @userName, @createdTime)";
        internal const string MarksDatabase_DeleteNote_sql = "DELETE FROM note WHERE subjectChannelId = @subjectChannelId AND tick >= @begin AND tick <= @end";
        internal const string MarksDatabase_DeleteAllNotes_sql = "DELETE FROM note";

        // Column names read by name
        internal const string Mscf_Count = "Count";
        internal const string Mscf_id = "id";
        internal const string Mscf_Id = "id";
        internal const string Mscf_eventIndex = "eventIndex";
        internal const string Mscf_subjectId = "subjectId";
        internal const string AVERAGE_FILE_COUNT_EXPORTED = "Exporting average data {0} row {1} ({2}%)";
        internal const string Mscf_eventName = "eventName";
        internal const string Mscf_Tick = "Tick";
        internal const string Utility_tickmark = "tick";
        internal const string Mscf_subjectChannelId = "subjectChannelId";
        internal const string Mscf_startTick = "startTick";
        internal const string Mscf_endTick = "endTick";
        internal const string Mscf_Text = "text";
        internal const string Mscf_New = "new";
        internal const string Mscf_Changed = "changed";
        internal const string Mscf_UserName = "userName";
        internal const string Mscf_CreatedTime = "createdTime";

        // File names and messages
        internal const string Mscf_MarksDatabase = MarksDatabase.MarksDatabaseSuffix;
        internal const string Mscf_InvalidBackupFileName = "Invalid {0}.{1}";
        internal const string MarksDatabase_CreateDatabase = "Creating the marks database of subject {0} at {1}";
        internal const string MarksDatabase_OpenDatabase = "Opening the marks database of subject {0}";
        internal const string MarksDatabase_OpenDatabase_NotFound = "No marks database found; creating one";
        internal const string MarksDatabase_OpenDatabase_Backup = "The marks database is invalid; moving it aside and creating a new one";
        internal const string MarksDatabse_BadDatabaseVersion = "The marks database version is not supported";
        internal const string MarksDatabase_DatabaseVersionMismatch = "The marks database does not match the expected version";
        internal const string MarksDatabase_Dispose = "Closing the marks database of subject {0}";
        internal const string Utility_CycleMarks_InvalidLength = "The cycle holds no valid marks";
    }
}
