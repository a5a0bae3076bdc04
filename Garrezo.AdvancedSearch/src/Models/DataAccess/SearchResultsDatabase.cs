/*
 * Keeps the results of one search in a temporary SQLite file, with one MatchResults row per match
 * keyed by LogTime: start and end times, a mode, a type, and one nullable float column per search
 * clause that is not ERealTime, ESearch, ETemplate or EInvalid. The constructor creates the file
 * under a random name, opens a single connection held until Dispose, builds the table from the
 * search definition's clauses and prepares one reusable insert command. InvalidateMatchResults
 * drops every row and repeats the table and command steps. BeginWriting and EndWriting open and
 * release one savepoint, so the writes between them commit together. Update methods turn
 * system-accepted rows into user-rejected ones, and delete methods remove rows by LogTime, range
 * or mode. Readers filter by type, order by LogTime, Duration or a stored column with LogTime as
 * second key, and rebuild clause values in clause order with NULL read as NaN.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.IO;
using Garrezo.AdvancedSearch.Models.DomainModel;
using Garrezo.Logger;

namespace Garrezo.AdvancedSearch.Models.DataAccess
{
    /// <summary>
    /// Each instance owns one database file and one open connection for its whole life, and only
    /// Dispose closes the connection and removes the file.
    /// </summary>
    public class SearchResultsDatabase : ISearchResultsStorage , IDisposable
    {
        /// <summary>
        /// Read again by UpdateColumns and by every reader that rebuilds a value list. Its clause
        /// list has to stay the one the table was built from, and rebuilding through
        /// InvalidateMatchResults brings the table back in line with it.
        /// </summary>
        private readonly SearchDefinition _searchDefinition;
        /// <summary>
        /// Names of the clause columns in table order, Clause0, Clause1 and so on, one per kept
        /// clause. The CREATE TABLE text, the insert command and ValidateSortColumn all read this
        /// list.
        /// </summary>
        private readonly IList<string> _columns;
        /// <summary>
        /// Opened in the constructor and kept until Dispose. Every command in the class runs on it,
        /// so a savepoint opened by BeginWriting covers the inserts, updates and deletes made
        /// through it until that savepoint is released.
        /// </summary>
        private readonly SQLiteConnection _sqliteDatabase;
        /// <summary>
        /// Fixed once the constructor finds a name it can create, and used again by DeleteFile.
        /// </summary>
        private readonly string _filePath;
        /// <summary>
        /// Ordinal of Clause0 in a SELECT * row. The table starts with the five fixed columns
        /// LogTime, StartTime, EndTime, Mode and Type at ordinals 0 to 4, so ClauseN is read at 5 +
        /// N.
        /// </summary>
        const int FirstClauseColumnIndex = 5;

        /// <summary>
        /// Path of the database file. After Dispose the file no longer exists, unless the delete
        /// failed and was only logged.
        /// </summary>
        public string FilePath
        {
            get { return _filePath; }
        }

        /// <summary>
        /// Built by CreateCommands from the current column list. InvalidateMatchResults disposes it
        /// and builds a replacement whenever the table is rebuilt.
        /// </summary>
        private SQLiteCommand _insertResultCommand;

        /// <summary>
        /// The steps must run in this order. The file has to exist before the connection opens, and
        /// CreateMatchResultsTable fills _columns before CreateCommands reads it to build the
        /// insert text.
        /// </summary>
        public SearchResultsDatabase(SearchDefinition searchDefinition,string tempPath)
        {
            _searchDefinition = searchDefinition;
            _columns = new List<string>();

            var created = false;

            // Tries new random file names while the one drawn is taken by a file that cannot be
            // replaced. Any other failure, such as a missing folder or a full disk, goes to the caller.
            while (created == false)
            {
                try
                {
                    // create an sqlite file
                    var fileName = string.Format("{0}.{1}", Guid.NewGuid(), "MatchResults");
                    // The path is tempPath plus a fresh GUID with the MatchResults extension, so a
                    // clash with an existing file is unlikely and is handled only by the retry
                    // loop.
                    _filePath = Path.Combine(tempPath, fileName);
                    // If this throws while a file is present at the path, the filter below treats
                    // it as a name clash. If it throws with no file there, the exception leaves
                    // the constructor.
                    SQLiteConnection.CreateFile(_filePath);
                    created = true;
                }
                catch (Exception) when (File.Exists(_filePath))
                {
                    // Logged at debug level only. The exception itself is dropped and the loop
                    // draws a new name.
                    GarrezoLogger.DebugFormat("Error on creating database file {0}", _filePath);
                }
            }

            // DefaultTimeout sets the default command timeout for commands on this connection,
            // here 300 seconds.
            var connectionString = new SQLiteConnectionStringBuilder()
            {
                DataSource = _filePath,
                DefaultTimeout = 300
            }.ToString();
            
            _sqliteDatabase = new SQLiteConnection(connectionString);
            // The connection has to be open before the table is created on the next line, and it
            // stays open until Dispose.
            _sqliteDatabase.Open();

            // Creating the table also fills _columns from the clauses, which CreateCommands needs
            // next.
            CreateMatchResultsTable();
            CreateCommands();
        }


        /// <summary>
        /// Rebuilds _columns from the clauses in order, skipping ERealTime, ESearch, ETemplate and
        /// EInvalid, and numbers only the clauses it keeps. Example: clauses ESearch, A, ERealTime,
        /// B give Clause0 for A and Clause1 for B. Every reader repeats this same skip test to
        /// place the values, so the two tests must stay identical.
        /// </summary>
        private void UpdateColumns()
        {
            // Clearing first lets InvalidateMatchResults run this again without duplicate names
            // piling up.
            _columns.Clear();

            // Counts kept clauses only, unlike i, so the names stay consecutive with no gaps for
            // skipped clauses.
            var clauseID = 0;
            for (int i = 0; i < _searchDefinition.SearchClauses.Count; i++)
            {
                if (_searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.ERealTime
                    || _searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.ESearch
                    || _searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.ETemplate
                    || _searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.EInvalid)
                {
                    continue;
                }
                _columns.Add(string.Format("Clause{0}", clauseID));
                clauseID++;
            }
        }

        /// <summary>
        /// Accepts null or empty (meaning unsorted), Duration, the five fixed columns or a current
        /// clause name, and throws for anything else. The sorting methods format columnName
        /// straight into their SQL text, so each of them calls this before building a query. A
        /// clause name stops being accepted once InvalidateMatchResults has rebuilt a list that no
        /// longer holds it.
        /// </summary>
        private void ValidateSortColumn(string columnName)
        {
            if (string.IsNullOrEmpty(columnName) || columnName == "Duration" || columnName == "LogTime"
                || columnName == "StartTime" || columnName == "EndTime" || columnName == "Mode" || columnName == "Type"
                || _columns.Contains(columnName))
            {
                return;
            }
            // The comparisons are case-sensitive, so logtime or clause0 is rejected here.
            throw new ArgumentException(string.Format("Unknown sort column {0}", columnName), "columnName");
        }


        /// <summary>
        /// Runs SAVEPOINT with the given name. Outside a transaction SQLite starts one at this
        /// point, so later statements on the connection stay uncommitted until the matching
        /// release. The name is placed into the SQL text as given.
        /// </summary>
        private void BeginSavepoint(string name)
        {
            using (var command = new SQLiteCommand("SAVEPOINT " + name, _sqliteDatabase))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// In SQLite, releasing the outermost savepoint commits everything written since it was
        /// opened. Releasing a name that is not open makes SQLite raise an error, which
        /// ExecuteNonQuery throws.
        /// </summary>
        private void CommitSavepoint(string name)
        {
            using (var command = new SQLiteCommand("RELEASE SAVEPOINT " + name, _sqliteDatabase))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes the database file when it exists, and a missing file is not an error. A failed
        /// delete is logged at info level with its stack trace and is not rethrown, so Dispose
        /// completes either way.
        /// </summary>
        private void DeleteFile()
        {
            #region Delete SQLite database

            if (File.Exists(_filePath))
            {

                try
                {

                    File.Delete(_filePath);

                }
                catch (Exception ex)
                {

                    GarrezoLogger.InfoFormat("Exception on deleting file: {0}", _filePath);
                    GarrezoLogger.InfoFormat(ex.StackTrace);

                }
            }

            #endregion
        }
        /// <summary>
        /// Calls UpdateColumns first, so this statement and the insert command built afterwards
        /// agree on the clause columns. The five fixed columns come first, which
        /// FirstClauseColumnIndex depends on. IF NOT EXISTS leaves a table that is already present
        /// untouched, which is why InvalidateMatchResults drops the table before calling this.
        /// </summary>
        private void CreateMatchResultsTable()
        {
            UpdateColumns();
            using (var command = _sqliteDatabase.CreateCommand())
            {
                // LogTime is the primary key, so the table holds at most one row per LogTime. The
                // INSERT OR IGNORE built in CreateCommands depends on that.
                var createTableStr = "CREATE TABLE IF NOT EXISTS MatchResults(LogTime LONG PRIMARY KEY, StartTime LONG, EndTime LONG, Mode INTEGER, Type INTEGER";
                foreach (var column in _columns)
                {
                    // Example: with two kept clauses this appends ", Clause0 FLOAT, Clause1 FLOAT"
                    // before the closing bracket.
                    createTableStr = createTableStr + ", " + column + " FLOAT";
                }
                createTableStr = createTableStr + ")";
                command.CommandText = createTableStr;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes the table along with all its rows. IF EXISTS makes this a no-op when there is no
        /// table.
        /// </summary>
        private void DropMatchResultsTable()
        {
            using (var command = _sqliteDatabase.CreateCommand())
            {
                command.CommandText = "DROP TABLE IF EXISTS MatchResults;";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Builds the insert with one parameter per column, and each clause parameter is the column
        /// name prefixed with $. Example with one clause: INSERT OR IGNORE INTO
        /// MatchResults(LogTime, StartTime, EndTime, Mode, Type, Clause0) VALUES($logTime,
        /// $startTime, $endTime, $mode, $type, $Clause0). InsertResult must add its parameters
        /// under exactly these names.
        /// </summary>
        private void CreateCommands()
        {
            // OR IGNORE turns a duplicate LogTime into a skipped row instead of an error. The
            // first row stored for a LogTime is kept and later ones with the same LogTime are
            // dropped.
            var insertResultStr = "INSERT OR IGNORE INTO MatchResults(LogTime, StartTime, EndTime, Mode, Type";
            foreach (var column in _columns)
            {
                insertResultStr = insertResultStr + ", " + column;
            }
            insertResultStr = insertResultStr + ") VALUES($logTime, $startTime, $endTime, $mode, $type";
            foreach (var column in _columns)
            {
                insertResultStr = insertResultStr + ", $" + column;
            }
            insertResultStr = insertResultStr + ")";

            // Built with the table and again each time InvalidateMatchResults rebuilds it, so it
            // lists the current columns. It is reused for every insert in between.
            _insertResultCommand = new SQLiteCommand(insertResultStr, _sqliteDatabase);
        }

        /// <summary>
        /// Fills the shared insert command and runs it. The parameters are cleared first because
        /// the command object is reused and still holds the previous call's values. Returns true
        /// when a row was written, and false when a row with the same LogTime already existed.
        /// </summary>
        private bool InsertResult(MatchResultSegment matchResultSegment, IList<float> values)
        {
            _insertResultCommand.Parameters.Clear();
            _insertResultCommand.Parameters.AddWithValue("$logTime", matchResultSegment.LogTime);
            _insertResultCommand.Parameters.AddWithValue("$startTime", matchResultSegment.StartTime);
            _insertResultCommand.Parameters.AddWithValue("$endTime", matchResultSegment.EndTime);
            // Mode and Type are stored as their integer values, and the readers cast them back
            // after GetInt32.
            _insertResultCommand.Parameters.AddWithValue("$mode", (int)matchResultSegment.Mode);
            _insertResultCommand.Parameters.AddWithValue("$type", (int)matchResultSegment.Type);
            // values needs at least one entry per clause column, in column order. Extra entries
            // are ignored, and a shorter list throws when it is indexed.
            if (values != null)
            {
                
                var i = 0;
                foreach (var column in _columns)
                {
                    // NaN marks a missing value and is written as NULL, which the readers turn
                    // back into NaN. Example: values 1.5 and NaN write 1.5 to Clause0 and NULL to
                    // Clause1.
                    if (float.IsNaN(values[i]))
                    {
                        _insertResultCommand.Parameters.AddWithValue("$" + column, null);
                    }
                    else
                    {
                        _insertResultCommand.Parameters.AddWithValue("$" + column, values[i]);
                    }
                    i++;
                }
            }
            else
            {
                // With no values, as InsertMatchSegment passes, every clause column is written as
                // NULL.
                foreach (var column in _columns)
                {
                    _insertResultCommand.Parameters.AddWithValue("$" + column, null);
                }
            }

            // ExecuteNonQuery reports 1 for a new row and 0 when OR IGNORE skipped a duplicate
            // LogTime.
            return _insertResultCommand.ExecuteNonQuery() > 0;
        }

        /// <summary>
        /// Opens the TopLevel savepoint. Writes made on this connection afterwards are committed
        /// together by EndWriting. Calls must come in pairs, because EndWriting throws when no
        /// TopLevel savepoint is open.
        /// </summary>
        public void BeginWriting()
        {
            BeginSavepoint("TopLevel");
        }

        /// <summary>
        /// Releases TopLevel. When it is the outermost savepoint, this commits every write made
        /// since BeginWriting.
        /// </summary>
        public void EndWriting()
        {
            CommitSavepoint("TopLevel");
        }

        /// <summary>
        /// Stores the segment together with its clause values. The private overload describes how
        /// duplicates and NaN values are handled.
        /// </summary>
        public bool InsertResult(MatchResult matchResult)
        {
            return InsertResult(matchResult.MatchSegment, matchResult.Values);
        }

        /// <summary>
        /// Stores a segment with no clause values, leaving every clause column NULL, so the readers
        /// return it with NaN values.
        /// </summary>
        public bool InsertMatchSegment(MatchResultSegment matchResultSegment)
        {
            return InsertResult(matchResultSegment, null);
        }


        /// <summary>
        /// Turns a System, Accepted row into a User, Rejected one. A row that is already User or
        /// Rejected, or a LogTime that is not stored, leaves the table unchanged without an error,
        /// and the caller is not told which case occurred.
        /// </summary>
        public void RejectResultWithLogTime(long logTime)
        {
            using (var command = _sqliteDatabase.CreateCommand())
            {
                // Matching on the old mode and type as well means that a second call for the same
                // LogTime changes nothing.
                command.CommandText = "UPDATE MatchResults SET Mode = $newMode, Type = $newType WHERE LogTime = $logTime AND Mode = $oldMode AND Type = $oldType";
                command.Parameters.AddWithValue("$logTime", logTime);
                command.Parameters.AddWithValue("$newMode", MatchResultMode.User);
                command.Parameters.AddWithValue("$oldMode", MatchResultMode.System);
                command.Parameters.AddWithValue("$newType", MatchResultType.Rejected);
                command.Parameters.AddWithValue("$oldType", MatchResultType.Accepted);
                command.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Applies the same change to every System, Accepted row whose StartTime equals startTime
        /// exactly. The return value is the connection's Changes count, which reflects only the
        /// latest statement, so it is read right after the UPDATE.
        /// </summary>
        public int RejectResultWithStartTime(long startTime)
        {
            using (var command = _sqliteDatabase.CreateCommand())
            {
                command.CommandText = "UPDATE MatchResults SET Mode = $newMode, Type = $newType WHERE StartTime = $start AND Mode = $oldMode AND Type = $oldType";
                command.Parameters.AddWithValue("$start", startTime);
                command.Parameters.AddWithValue("$newMode", MatchResultMode.User);
                command.Parameters.AddWithValue("$oldMode", MatchResultMode.System);
                command.Parameters.AddWithValue("$newType", MatchResultType.Rejected);
                command.Parameters.AddWithValue("$oldType", MatchResultType.Accepted);
                command.ExecuteNonQuery();
            }
            return _sqliteDatabase.Changes;
        }
        /// <summary>
        /// Rejects System, Accepted rows whose span overlaps startTime to endTime, with both ends
        /// inclusive: a row matches when it starts no later than endTime and ends no earlier than
        /// startTime. Example: the range 100 to 200 catches a row from 150 to 300 and one from 50
        /// to 100, but not one from 201 to 250. Returns the number of rows changed.
        /// </summary>
        public int RejectResultsInRange(long startTime, long endTime)
        {
            using (var command = _sqliteDatabase.CreateCommand())
            {
                command.CommandText = "UPDATE MatchResults SET Mode = $newMode, Type = $newType WHERE StartTime <= $end AND EndTime >= $start AND Mode = $oldMode AND Type = $oldType";
                command.Parameters.AddWithValue("$start", startTime);
                command.Parameters.AddWithValue("$end", endTime);
                command.Parameters.AddWithValue("$newMode", MatchResultMode.User);
                command.Parameters.AddWithValue("$oldMode", MatchResultMode.System);
                command.Parameters.AddWithValue("$newType", MatchResultType.Rejected);
                command.Parameters.AddWithValue("$oldType", MatchResultType.Accepted);
                command.ExecuteNonQuery();
            }
            return _sqliteDatabase.Changes;
        }

        /// <summary>
        /// Removes the row with this LogTime whatever its mode or type. A LogTime that is not
        /// stored makes this a silent no-op.
        /// </summary>
        public void DeleteResultWithLogTime(long logTime)
        {
            using (var command = _sqliteDatabase.CreateCommand())
            {
                command.CommandText = "DELETE FROM MatchResults WHERE LogTime = $logTime";
                command.Parameters.AddWithValue("$logTime", logTime);
                command.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Removes every System row of either type. Rows in User mode, such as those the reject
        /// methods produce, are kept.
        /// </summary>
        public void DeleteAllSystemResults()
        {
            using (var eventDelCommand = _sqliteDatabase.CreateCommand())
            {
                eventDelCommand.CommandText = "DELETE FROM MatchResults WHERE Mode = $mode";
                eventDelCommand.Parameters.AddWithValue("$mode", MatchResultMode.System);
                eventDelCommand.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Unlike RejectResultsInRange, this tests LogTime against startTime to endTime, with both
        /// ends inclusive, rather than testing the span, and it removes only System, Accepted rows.
        /// Example: the range 100 to 200 removes rows with LogTime 100 and 200 but keeps one with
        /// LogTime 201, even if that row started earlier. Returns the number of rows deleted.
        /// </summary>
        public int DeleteResultsInRange(long startTime, long endTime)
        {
            using (var eventDelCommand = _sqliteDatabase.CreateCommand())
            {
                eventDelCommand.CommandText = "DELETE FROM MatchResults WHERE LogTime >= $start AND LogTime <= $end AND Mode = $mode AND Type = $type";
                eventDelCommand.Parameters.AddWithValue("$start", startTime);
                eventDelCommand.Parameters.AddWithValue("$end", endTime);
                eventDelCommand.Parameters.AddWithValue("$mode", MatchResultMode.System);
                eventDelCommand.Parameters.AddWithValue("$type", MatchResultType.Accepted);
                eventDelCommand.ExecuteNonQuery();
            }
            return _sqliteDatabase.Changes;
        }

        /// <summary>
        /// Discards every row and rebuilds the table from the clause list as it stands now. The
        /// insert command has to be rebuilt after the table, because its column list and parameter
        /// names come from the _columns that CreateMatchResultsTable has just refilled.
        /// </summary>
        public void InvalidateMatchResults()
        {
            DropMatchResultsTable();
            CreateMatchResultsTable(); 
            _insertResultCommand.Dispose();
            CreateCommands();
        }
  
        /// <summary>
        /// Counts Accepted rows in both modes. Count always yields one row, so Read succeeds even
        /// on an empty table and the result is 0 in that case.
        /// </summary>
        public long GetAcceptedResultsCount()
        {
            var count = 0;
            using (var commnad = _sqliteDatabase.CreateCommand())
            {
                commnad.CommandText = "SELECT Count(1) Cnt FROM MatchResults WHERE Type = $type";
                commnad.Parameters.AddWithValue("$type", MatchResultType.Accepted);
                using (var rdr = commnad.ExecuteReader())
                {
                    if (rdr.Read())
                        count = Convert.ToInt32(rdr["Cnt"]);
                }
            }
            return count;
        }
        /// <summary>
        /// The query runs only when enumeration starts, and runs again for each new enumeration.
        /// The command and the reader stay open until the loop ends or the enumerator is disposed.
        /// Rows are returned in LogTime order.
        /// </summary>
        public IEnumerable<MatchResultSegment> GetMatchSegments(MatchResultType type)
        {
            using (var cmd = _sqliteDatabase.CreateCommand())
            {
                cmd.CommandText = "SELECT LogTime, StartTime, EndTime, Mode, Type FROM MatchResults " +
                                  " WHERE Type = $type" +
                                  " ORDER BY LogTime";
                cmd.Parameters.AddWithValue("$type", type);
                
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // Ordinals 0 to 4 follow the fixed SELECT list, and Mode and Type are cast
                        // back from their stored integers.
                        yield return new MatchResultSegment(rdr.GetInt64(0), rdr.GetInt64(1), rdr.GetInt64(2), (MatchResultMode)rdr.GetInt32(3), (MatchResultType)rdr.GetInt32(4));
                    }
                }
            }
        }
        /// <summary>
        /// Uses the same inclusive overlap rule as RejectResultsInRange, filtered by type, and
        /// yields the rows lazily in LogTime order.
        /// </summary>
        public IEnumerable<MatchResultSegment> GetMatchSegmentsInRange(long startTime, long endTime, MatchResultType type)
        {
            using (var cmd = _sqliteDatabase.CreateCommand())
            {
                cmd.CommandText = "SELECT LogTime, StartTime, EndTime, Mode, Type FROM MatchResults " +
                                  " WHERE StartTime <= $end AND EndTime >= $start" +
                                  "  AND Type = $type" +
                                  " ORDER BY LogTime";
                cmd.Parameters.AddWithValue("$start", startTime);
                cmd.Parameters.AddWithValue("$end", endTime);
                cmd.Parameters.AddWithValue("$type", type);

                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        yield return new MatchResultSegment(rdr.GetInt64(0), rdr.GetInt64(1), rdr.GetInt64(2), (MatchResultMode)rdr.GetInt32(3), (MatchResultType)rdr.GetInt32(4));
                    }
                }
            }
        }
        /// <summary>
        /// Counts rows of the given type whose LogTime falls in a half-open range, with the start
        /// included and the end excluded. Example: the range 100 to 200 counts LogTime 100 and 199
        /// but not 200. SQLite returns Count(*) as a 64-bit integer, so the result is cast
        /// directly.
        /// </summary>
        public long GetResultsCountInRangeUsingLogTime(long startTime, long endTime, MatchResultType type)
        {
            using (var cmd = _sqliteDatabase.CreateCommand())
            {
                cmd.CommandText = "SELECT Count(*) FROM MatchResults " +
                                  " WHERE LogTime < $end AND LogTime >= $start" +
                                  "  AND Type = $type";
                cmd.Parameters.AddWithValue("$start", startTime);
                cmd.Parameters.AddWithValue("$end", endTime);
                cmd.Parameters.AddWithValue("$type", type);
                return (long)cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Lays the sorted rows end to end, each taking as many samples as its span covers, and
        /// returns the rows that touch the window that starts at sampleStart and spans sampleCount
        /// samples. Reading keeps a running total, skips rows that end at or before sampleStart,
        /// and stops once the total reaches the end of the window. firstResultStartTotalSmpCnt
        /// receives the total reached before the first returned row, or 0 when no row is returned.
        /// </summary>
        public IList<MatchResult> GetSortedMatchResultsInSampleRange(MatchResultType type, string columnName, ListSortDirection directionType, long sampleStart, long sampleCount, long nsPerSample, out long firstResultStartTotalSmpCnt)
        {
            var matchList = new List<MatchResult>();
            long totalSamples = 0;
            bool firstFound = false;
            firstResultStartTotalSmpCnt = 0;
            // Runs before any SQL is built, because columnName is formatted into the query text.
            ValidateSortColumn(columnName);

            using (var cmd = _sqliteDatabase.CreateCommand())
            {
                // With no column there is no ORDER BY, so rows arrive in whatever order SQLite
                // returns them.
                if (string.IsNullOrEmpty(columnName))
                {
                    cmd.CommandText = "SELECT * FROM MatchResults " +
                                  " WHERE Type = $type";
                }
                else
                {
                    var ascDesc = "ASC";
                    if (directionType == ListSortDirection.Descending)
                        ascDesc = "DESC";
                    // Duration is not a stored column, so the order is computed from EndTime -
                    // StartTime.
                    if (columnName == "Duration")
                    {
                        cmd.CommandText = string.Format("SELECT * FROM MatchResults " +
                                                        " WHERE Type = $type" +
                                                        " ORDER BY (EndTime - StartTime) {0}", ascDesc);
                    }
                    else
                    {
                        cmd.CommandText = string.Format("SELECT * FROM MatchResults " +
                                                        " WHERE Type = $type" +
                                                        " ORDER BY {0} {1}", columnName, ascDesc);
                    }
                    // LogTime is unique, so adding it as a second key in the same direction gives
                    // one fixed order even when many rows share a sort value. The other sorted
                    // readers and GetMatchResultIndex build the same order.
                    if (columnName != "LogTime")
                    {
                        cmd.CommandText += string.Format(", LogTime {0}", ascDesc);
                    }
                }
                cmd.Parameters.AddWithValue("$type", type);
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // This check runs before a row is used, and the total covers samples up to
                        // the end of the rows read so far. Example with nsPerSample 10, rows of 5,
                        // 8 and 4 samples, sampleStart 7 and sampleCount 6: the first row brings
                        // the total to 5 and is skipped because 7 >= 5. The second brings it to 13
                        // and is returned, with the out value set to 5. Before the third row, 7 +
                        // 6 <= 13 stops the loop.
                        if (sampleStart + sampleCount <= totalSamples)
                            break;

                        var matchSegment = new MatchResultSegment(rdr.GetInt64(0), rdr.GetInt64(1), rdr.GetInt64(2), (MatchResultMode)rdr.GetInt32(3), (MatchResultType)rdr.GetInt32(4));

                        var prevTotalSamples = totalSamples;
                        // Integer division turns times into sample numbers, so a row counts the
                        // sample boundaries between its start and its end. Example: StartTime 25,
                        // EndTime 47 and nsPerSample 10 give samples 2 and 4, so 2 samples, and a
                        // span inside a single sample gives 0. An nsPerSample of 0 throws
                        // DivideByZeroException.
                        var startSmpNum = matchSegment.StartTime / nsPerSample;
                        var endSmpNum = matchSegment.EndTime / nsPerSample;
                        var segmentSampleCount = (endSmpNum - startSmpNum);
                        
                        totalSamples += segmentSampleCount;

                        // A row whose running total is still at or below sampleStart lies wholly
                        // before the window. A zero-sample row adds nothing to the total, so
                        // whether it is kept depends only on where the total already stands.
                        if (sampleStart >= totalSamples)
                            continue;

                        // Only the first returned row sets the out value, which tells the caller
                        // where the returned rows begin in the running sample count.
                        if (firstFound == false)
                        {
                            firstFound = true;
                            firstResultStartTotalSmpCnt = prevTotalSamples;
                        }

                        // Rebuilds the clause values with the same skip test as UpdateColumns.
                        // columnID walks Clause0, Clause1 and so on while i walks all clauses, and
                        // NULL comes back as NaN, the reverse of what InsertResult stores.
                        var values = new List<float>();
                        var columnID = 0;
                        for (int i = 0; i < _searchDefinition.SearchClauses.Count; i++)
                        {
                            if (_searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.ERealTime 
                                || _searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.ESearch
                                || _searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.ETemplate
                                || _searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.EInvalid)
                            {
                                continue;
                            }
                            // Ordinal 5 + columnID of a SELECT * row holds ClauseN only while the
                            // table keeps its CREATE TABLE column order and the clause list has
                            // not changed since the table was built.
                            values.Add(rdr.IsDBNull(FirstClauseColumnIndex + columnID) ? Single.NaN : rdr.GetFloat(FirstClauseColumnIndex + columnID));
                            columnID++;
                        }

                        // Every row that passes the window tests is added whole, so the first and
                        // last rows may reach outside the window.
                        matchList.Add(new MatchResult(matchSegment, values));
                    }
                }
            }
            // The list is empty when no row reaches the window, and the out value then stays at 0.
            return matchList;
        }

        /// <summary>
        /// Uses the same order as GetSortedMatchResultsInSampleRange but yields only the five fixed
        /// fields, lazily, with no window.
        /// </summary>
        public IEnumerable<MatchResultSegment> GetSortedMatchSegments(MatchResultType type,string columnName, ListSortDirection directionType)
        {
            ValidateSortColumn(columnName);
            using (var cmd = _sqliteDatabase.CreateCommand())
            {
                cmd.CommandText = "SELECT LogTime, StartTime, EndTime, Mode, Type FROM MatchResults " +
                                  " WHERE Type = $type";
                // An empty columnName keeps the unsorted query, while the other branches replace
                // the text with an ordered one.
                if (string.IsNullOrEmpty(columnName))
                {
                    cmd.CommandText = "SELECT LogTime, StartTime, EndTime, Mode, Type FROM MatchResults " +
                                      " WHERE Type = $type";
                }
                else
                {
                    var ascDesc = "ASC";
                    if (directionType == ListSortDirection.Descending)
                        ascDesc = "DESC";
                    if (columnName == "Duration")
                    {
                        cmd.CommandText = string.Format("SELECT LogTime, StartTime, EndTime, Mode, Type FROM MatchResults " +
                                                        " WHERE Type = $type" +
                                                        " ORDER BY (EndTime - StartTime) {0}", ascDesc);
                    }
                    else
                    {
                        cmd.CommandText = string.Format("SELECT LogTime, StartTime, EndTime, Mode, Type FROM MatchResults " +
                                                        " WHERE Type = $type" +
                                                        " ORDER BY {0} {1}", columnName, ascDesc);
                    }
                    if (columnName != "LogTime")
                    {
                        cmd.CommandText += string.Format(", LogTime {0}", ascDesc);
                    }
                }
                cmd.Parameters.AddWithValue("$type", type);
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        yield return new MatchResultSegment(rdr.GetInt64(0), rdr.GetInt64(1), rdr.GetInt64(2), (MatchResultMode)rdr.GetInt32(3), (MatchResultType)rdr.GetInt32(4));
                    }
                }
            }
        }

        /// <summary>
        /// Returns one page of full results in the chosen order: OFFSET skips startIndex rows and
        /// LIMIT keeps up to count of them. Example: startIndex 20 and count 10 yield the 21st to
        /// the 30th rows. Both numbers are formatted into the SQL text, and SQLite treats a
        /// negative LIMIT as no limit.
        /// </summary>
        public IEnumerable<MatchResult> GetSortedMatchResults(long startIndex, long count, MatchResultType type, string columnName, ListSortDirection directionType)
        {
            ValidateSortColumn(columnName);
            using (var cmd = _sqliteDatabase.CreateCommand())
            {
                if (string.IsNullOrEmpty(columnName))
                {
                    // Paging without ORDER BY, so the contents of each page depend on the order
                    // SQLite happens to return.
                    cmd.CommandText = string.Format("SELECT * FROM MatchResults " +
                                      " WHERE Type = $type" +
                                      " limit {0} offset {1}", count, startIndex);
                }
                else
                {
                    var ascDesc = "ASC";
                    if (directionType == ListSortDirection.Descending)
                        ascDesc = "DESC";
                    if (columnName == "Duration")
                    {
                        cmd.CommandText = string.Format("SELECT * FROM MatchResults " +
                                                        " WHERE Type = $type" +
                                                        " ORDER BY (EndTime - StartTime) {0}", ascDesc);
                    }
                    else
                    {
                        cmd.CommandText = string.Format("SELECT * FROM MatchResults " +
                                                        " WHERE Type = $type" +
                                                        " ORDER BY {0} {1}", columnName, ascDesc);
                    }
                    if (columnName != "LogTime")
                    {
                        cmd.CommandText += string.Format(", LogTime {0}", ascDesc);
                    }
                    // LIMIT and OFFSET follow the ORDER BY, so the page is cut from the sorted
                    // rows.
                    cmd.CommandText += string.Format(" limit {0} offset {1}", count, startIndex);
                }
                cmd.Parameters.AddWithValue("$type", type);
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        var matchSegment = new MatchResultSegment(rdr.GetInt64(0), rdr.GetInt64(1), rdr.GetInt64(2), (MatchResultMode)rdr.GetInt32(3), (MatchResultType)rdr.GetInt32(4));
                        
                        var values = new List<float>();
                        var columnID = 0;
                        for (int i = 0; i < _searchDefinition.SearchClauses.Count; i++)
                        {
                            if (_searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.ERealTime
                                || _searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.ESearch
                                || _searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.ETemplate
                                || _searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.EInvalid)
                            {
                                continue;
                            }
                            values.Add(rdr.IsDBNull(FirstClauseColumnIndex + columnID) ? Single.NaN : rdr.GetFloat(FirstClauseColumnIndex + columnID));
                            columnID++;
                        }

                        // Results are yielded one at a time, and the reader stays open between
                        // items.
                        yield return new MatchResult(matchSegment, values);
                    }
                }
            }
        }


        /// <summary>
        /// Returns every full result of the given type in LogTime order, lazily, with the clause
        /// values mapped as in the other readers.
        /// </summary>
        public IEnumerable<MatchResult> GetMatchResults(MatchResultType type)
        {
            using (var cmd = _sqliteDatabase.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM MatchResults " + 
                                  " WHERE Type = $type" +
                                  " ORDER BY LogTime ASC";
                cmd.Parameters.AddWithValue("$type", type);
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        var matchSegment = new MatchResultSegment(rdr.GetInt64(0), rdr.GetInt64(1), rdr.GetInt64(2),(MatchResultMode) rdr.GetInt32(3),(MatchResultType) rdr.GetInt32(4));
                        
                        var values = new List<float>();
                        var columnID = 0;
                        for (int i = 0; i < _searchDefinition.SearchClauses.Count; i++)
                        {
                            if (_searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.ERealTime
                                || _searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.ESearch
                                || _searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.ETemplate
                                || _searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.EInvalid)
                            {
                                continue;
                            }
                            values.Add(rdr.IsDBNull(FirstClauseColumnIndex + columnID) ? Single.NaN : rdr.GetFloat(FirstClauseColumnIndex+ columnID));
                            columnID++;
                        }
                        yield return new MatchResult(matchSegment, values);
                    }
                }
            }
        }
        /// <summary>
        /// Finds the zero-based position of the row with this LogTime in the chosen order by
        /// reading LogTimes from the top and counting, so the cost grows with the position. Returns
        /// -1 when no row of the given type has that LogTime. Example: if the order gives LogTimes
        /// 40, 10, 30, then logTime 30 returns 2. When a column is given, the ORDER BY matches
        /// GetSortedMatchResults, so the position works as its startIndex for the same type, column
        /// and direction.
        /// </summary>
        public long GetMatchResultIndex(MatchResultType type, string columnName, ListSortDirection directionType, long logTime)
        {
            // The counter is an int and is widened to long on return.
            int index = 0;
            bool found = false;
            ValidateSortColumn(columnName);
            using (var cmd = _sqliteDatabase.CreateCommand())
            {
                cmd.CommandText = "SELECT LogTime FROM MatchResults " +
                                      " WHERE Type = $type";
                if (string.IsNullOrEmpty(columnName))
                {
                    cmd.CommandText = "SELECT LogTime FROM MatchResults " +
                                      " WHERE Type = $type";
                }
                else
                {
                    var ascDesc = "ASC";
                    if (directionType == ListSortDirection.Descending)
                        ascDesc = "DESC";
                    if (columnName == "Duration")
                    {
                        cmd.CommandText = string.Format("SELECT LogTime FROM MatchResults " +
                                                        " WHERE Type = $type" +
                                                        " ORDER BY (EndTime - StartTime) {0}", ascDesc);
                    }
                    else
                    {
                        cmd.CommandText = string.Format("SELECT LogTime FROM MatchResults " +
                                                        " WHERE Type = $type" +
                                                        " ORDER BY {0} {1}", columnName, ascDesc);
                    }
                    if (columnName != "LogTime")
                    {
                        cmd.CommandText += string.Format(", LogTime {0}", ascDesc);
                    }
                }
                cmd.Parameters.AddWithValue("$type", type);
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // Matches on LogTime alone, because the SQL already limits the rows to the
                        // requested type.
                        if(rdr.GetInt64(0)==logTime)
                        {
                            found = true;
                            break;
                        }
                        index ++;
                    }
                }
            }
            return found ? index : -1;
        }
        /// <summary>
        /// Returns one page of LogTimes in LogTime order, skipping startIndex rows and returning up
        /// to count values.
        /// </summary>
        public IEnumerable<long> GetMatchLogTimes(int startIndex, int count, MatchResultType type)
        {
            using (var cmd = _sqliteDatabase.CreateCommand())
            {
                cmd.CommandText = string.Format("SELECT LogTime FROM MatchResults " +
                                      " WHERE Type = $type" +
                                      " ORDER BY LogTime" +
                                      " limit {0} offset {1}", count, startIndex);
                cmd.Parameters.AddWithValue("$type", type);
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        yield return rdr.GetInt64(0);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a neighbour of the row with refLogTime in the chosen order: the row before it
        /// when getPrevResult is true, otherwise the row after it. Returns null when refLogTime is
        /// not found, or when the reference is the first row and the previous one is wanted, or the
        /// last row and the next one is wanted. prevResult carries the returned neighbour in both
        /// cases.
        /// </summary>
        public MatchResult GetMatchResult(MatchResultType type, string columnName, ListSortDirection directionType, long refLogTime, bool getPrevResult)
        {
            ValidateSortColumn(columnName);
            using (var cmd = _sqliteDatabase.CreateCommand())
            {
                if (string.IsNullOrEmpty(columnName))
                {
                    cmd.CommandText = "SELECT * FROM MatchResults " +
                                      " WHERE Type = $type";
                }
                else
                {
                    var ascDesc = "ASC";
                    if (directionType == ListSortDirection.Descending)
                        ascDesc = "DESC";
                    if (columnName == "Duration")
                    {
                        cmd.CommandText = string.Format("SELECT * FROM MatchResults " +
                                                        " WHERE Type = $type" +
                                                        " ORDER BY (EndTime - StartTime) {0}", ascDesc);
                    }
                    else
                    {
                        cmd.CommandText = string.Format("SELECT * FROM MatchResults " +
                                                        " WHERE Type = $type" +
                                                        " ORDER BY {0} {1}"
                            , columnName, ascDesc);
                    }

                    if (columnName != "LogTime")
                    {
                        cmd.CommandText += string.Format(", LogTime {0}", ascDesc);
                    }
                }

                cmd.Parameters.AddWithValue("$type", type);

                MatchResult resultResult = null;
                MatchResult prevResult = null;
                bool resultFound = false;
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // prev holds the row read just before this one, and is null on the first
                        // row.
                        var prev = resultResult;
                        
                        var values = new List<float>();
                        var columnID = 0;
                        for (int i = 0; i < _searchDefinition.SearchClauses.Count; i++)
                        {
                            if (_searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.ERealTime
                                || _searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.ESearch
                                || _searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.ETemplate
                                || _searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.EInvalid)
                            {
                                continue;
                            }
                            values.Add(rdr.IsDBNull(FirstClauseColumnIndex + columnID) ? Single.NaN : rdr.GetFloat(FirstClauseColumnIndex + columnID));
                            columnID++;
                        }


                        resultResult = new MatchResult(new MatchResultSegment(rdr.GetInt64(0),
                            rdr.GetInt64(1), 
                            rdr.GetInt64(2), 
                            (MatchResultMode)rdr.GetInt32(3),
                            (MatchResultType)rdr.GetInt32(4)), values);
                        
                        // resultFound was set on the previous pass, so this row is the one after
                        // the reference and is returned.
                        if(resultFound)
                        {
                            prevResult = resultResult;
                            break;
                        }

                        // Example: with the order A, B, C and the refLogTime of B, getPrevResult
                        // stops the loop at B and returns A. Without it the loop continues and
                        // returns C on the next pass. For C without getPrevResult the reader runs
                        // out and null is returned.
                        if (resultResult.MatchSegment.LogTime == refLogTime)
                        {
                            resultFound = true;
                            if(getPrevResult)
                            {
                                prevResult = prev;
                                break;
                            }
                        }
                    }
                }
                // Null when the reference was not found, or when no neighbour exists on the
                // requested side.
                return prevResult;
            }
        }


        /// <summary>
        /// Returns the first row of the given type at or after refResult's place in the chosen
        /// order, where "at" means the same sort value and the same LogTime, so the reference row
        /// itself comes back while it is still stored with that type. The SQL pre-filters on the
        /// reference's sort value and orders by that value with LogTime as second key. The loop
        /// then makes the exact comparisons and the LogTime tie-break. Clause columns also need the
        /// NULL handling at the end. Returns null when nothing qualifies.
        /// </summary>
        public MatchResult GetNextMatchResult(MatchResultType type, string columnName, ListSortDirection directionType, MatchResult refResult)
        {
            ValidateSortColumn(columnName);
            using (var cmd = _sqliteDatabase.CreateCommand())
            {
                int columnId = -1;
                // ValidateSortColumn has already run, so only clause names start with Clause. The
                // number after the prefix indexes Values, because clause values are listed in
                // column order. Example: Clause2 gives columnId 2, while every other column leaves
                // columnId at -1.
                if (!string.IsNullOrEmpty(columnName) && columnName.StartsWith("Clause", StringComparison.Ordinal))
                {
                    columnId = Convert.ToInt32(columnName.Split(new string[] { "Clause" }, StringSplitOptions.None)[1]);
                }
                var ascDesc = "ASC";
                // Ascending looks for values at or above the reference and Descending for values
                // at or below it, matching the direction of the ORDER BY.
                var compStr = ">=";
                if (directionType == ListSortDirection.Descending)
                {
                    ascDesc = "DESC";
                    compStr = "<=";
                }
                // Unsorted case: every row of the type is read in SQLite's order, and the loop
                // takes the first row whose LogTime is at or beyond the reference in the chosen
                // direction.
                if (string.IsNullOrEmpty(columnName))
                {
                		cmd.CommandText = "SELECT * FROM MatchResults " +
                                      " WHERE Type = $type";
                }
                else if (columnName == "Duration")
                {
                    cmd.CommandText = string.Format("SELECT * FROM MatchResults " +
                                                    " WHERE Type = $type AND (EndTime - StartTime) {0} $value" +
                                                    " ORDER BY (EndTime - StartTime) {1}, LogTime {1}",
                        compStr, ascDesc);
                    // The reference duration comes from its segment. Example: a row from 100 to
                    // 140 compares against 40.
                    cmd.Parameters.AddWithValue("$value", refResult.MatchSegment.EndTime - refResult.MatchSegment.StartTime);
                }
                else if (columnId < 0 && columnName != "LogTime")
                {
                    // StartTime, EndTime, Mode or Type. These are never NULL, so no NULL fallback
                    // is needed.
                    cmd.CommandText = string.Format("SELECT * FROM MatchResults " +
                                                    " WHERE Type = $type AND {0} {1} $value" +
                                                    " ORDER BY {0} {2}, LogTime {2}",
                        columnName, compStr, ascDesc);
                    // The value is taken from the reference's own segment fields, so no stored row
                    // has to be read to get it.
                    cmd.Parameters.AddWithValue("$value", GetSegmentColumnValue(refResult.MatchSegment, columnName));
                }
                else if (columnName != "LogTime")
                {
                    // NaN here stands for a NULL cell in the reference row.
                    var value = refResult.Values[columnId];
                    // In SQL, a comparison with NULL is never true, so a NULL reference can only
                    // be matched by other NULL rows. This query lists them in LogTime order,
                    // because their sort values are all equal.
                    if (float.IsNaN(value))
                    {
                        cmd.CommandText = string.Format("SELECT * FROM MatchResults " +
                                                    " WHERE Type = $type AND {0} IS NULL" +
                                                    " ORDER BY {0} {1}, LogTime {1}",
                        columnName, ascDesc);
                    }
                    else
                    {
                        // $value is moved past the reference so that the SQL lets through rows a
                        // little short of it, and the loop below then applies the exact float
                        // comparison and skips those rows. A positive value moves by 1. Example:
                        // 3.2 Ascending filters on Clause >= 2.2, and Descending filters on Clause
                        // <= 4.2.
                        cmd.CommandText = string.Format("SELECT * FROM MatchResults " +
                                                    " WHERE Type = $type AND {0} {1} $value" +
                                                    " ORDER BY {0} {2}, LogTime {2}",
                        columnName, compStr, ascDesc);
                        //graph starts from bottom going up down -> so we have to lower the search criteria.
                        if (value > 0)
                        {
                            if (directionType == ListSortDirection.Ascending)
                            {
                                value -= 1;
                            }
                                //go down
                            else
                            {
                                value += 1;
                            }
                        }
                        else
                        {
                            if (directionType == ListSortDirection.Ascending)
                            {
                                // For zero or negative values the step is a tenth of the value: -5
                                // becomes -5.5 when Ascending and -4.5 when Descending, while 0
                                // stays 0 and still lets an equal 0 through.
                                value += value / 10;
                            }
                                //go down
                            else
                            {
                                value -= value / 10;
                            }
                        }
                        cmd.Parameters.AddWithValue("$value", value);
                    }
                }
                else
                {
                    // LogTime is unique, so when the reference is still present, the filter and
                    // order alone put it first.
                    cmd.CommandText = string.Format("SELECT * FROM MatchResults " +
                                    " WHERE Type = $type AND LogTime {0} $value" +
                                    " ORDER BY LogTime {1}",
                    compStr, ascDesc);
                    cmd.Parameters.AddWithValue("$value", refResult.MatchSegment.LogTime);
                }
                // $type is added last, but the parameters are named, so its position among them
                // does not matter.
                cmd.Parameters.AddWithValue("$type", type);
                MatchResult resultResult = null;
                bool resultFound = false;
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // The values are built before the tests because the clause branch compares
                        // them.
                        var values = new List<float>();
                        var columnID = 0;
                        for (int i = 0; i < _searchDefinition.SearchClauses.Count; i++)
                        {
                            if (_searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.ERealTime
                                || _searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.ESearch
                                || _searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.ETemplate
                                || _searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.EInvalid)
                            {
                                continue;
                            }
                            values.Add(rdr.IsDBNull(FirstClauseColumnIndex + columnID) ? Single.NaN : rdr.GetFloat(FirstClauseColumnIndex + columnID));
                            columnID++;
                        }
                        var current = new MatchResult(new MatchResultSegment(rdr.GetInt64(0),
                            rdr.GetInt64(1),
                            rdr.GetInt64(2),
                            (MatchResultMode) rdr.GetInt32(3),
                            (MatchResultType) rdr.GetInt32(4)), values);

                        // Each branch keeps to the chosen direction: Ascending skips rows before
                        // the reference's place and Descending skips rows after it. The first row
                        // that passes is returned and the loop stops.
                        if (string.IsNullOrEmpty(columnName) || columnName == "LogTime")
                        {
                            // In LogTime order this returns the reference itself or, when it is
                            // gone, the nearest LogTime beyond it in that direction.
                            if (directionType == ListSortDirection.Ascending)
                            {
                                if (current.MatchSegment.LogTime < refResult.MatchSegment.LogTime)
                                    continue;
                                resultResult = current;
                                resultFound = true;
                                break;
                            }
                            //go down
                            if (directionType == ListSortDirection.Descending)
                            {
                                if (current.MatchSegment.LogTime > refResult.MatchSegment.LogTime)
                                    continue;
                                resultResult = current;
                                resultFound = true;
                                break;
                            }
                        }
                        else if (columnName == "Duration")
                        {
                            //go up
                            if (directionType == ListSortDirection.Ascending)
                            {
                                // Equal durations are ordered by LogTime, so only rows at or past
                                // the reference's LogTime count. A shorter duration is skipped,
                                // and a longer one is the answer.
                                if (current.MatchSegment.EndTime - current.MatchSegment.StartTime ==
                                    refResult.MatchSegment.EndTime - refResult.MatchSegment.StartTime)
                                {
                                    if (current.MatchSegment.LogTime < refResult.MatchSegment.LogTime)
                                        continue;
                                    resultResult = current;
                                    resultFound = true;
                                    break;
                                }
                                else if (current.MatchSegment.EndTime - current.MatchSegment.StartTime <=
                                    refResult.MatchSegment.EndTime - refResult.MatchSegment.StartTime)
                                    continue;

                                resultResult = current;
                                resultFound = true;
                                break;
                            }
                            //go down
                            if (directionType == ListSortDirection.Descending)
                            {
                                // Mirror of the Ascending case: an equal duration needs a LogTime
                                // at or below the reference, a longer duration is skipped, and the
                                // first shorter one is returned.
                                if (current.MatchSegment.EndTime - current.MatchSegment.StartTime ==
                                    refResult.MatchSegment.EndTime - refResult.MatchSegment.StartTime)
                                {
                                    if (current.MatchSegment.LogTime > refResult.MatchSegment.LogTime)
                                        continue;
                                    resultResult = current;
                                    resultFound = true;
                                    break;
                                }
                                else if (current.MatchSegment.EndTime - current.MatchSegment.StartTime >=
                                    refResult.MatchSegment.EndTime - refResult.MatchSegment.StartTime)
                                    continue;

                                resultResult = current;
                                resultFound = true;
                                break;
                            }
                        }
                        else if (columnId < 0)
                        {
                            // The SQL kept only rows at or beyond the reference value, so only an
                            // equal value needs LogTime to decide.
                            if (GetSegmentColumnValue(current.MatchSegment, columnName) == GetSegmentColumnValue(refResult.MatchSegment, columnName)
                                && (directionType == ListSortDirection.Ascending
                                    ? current.MatchSegment.LogTime < refResult.MatchSegment.LogTime
                                    : current.MatchSegment.LogTime > refResult.MatchSegment.LogTime))
                                continue;
                            resultResult = current;
                            resultFound = true;
                            break;
                        }
                        else
                        {
                            //go up
                            if (directionType == ListSortDirection.Ascending)
                            {

                                // Two NaN values count as equal here, because NaN == NaN is false
                                // in C#. A NULL reference therefore uses the LogTime tie-break
                                // against the other NULL rows.
                                if (current.Values[columnId] == refResult.Values[columnId] || (Single.IsNaN(current.Values[columnId]) && Single.IsNaN(refResult.Values[columnId])))
                                {
                                    if (current.MatchSegment.LogTime < refResult.MatchSegment.LogTime)
                                        continue;
                                    resultResult = current;
                                    resultFound = true;
                                    break;
                                }
                                // Rows between the moved SQL bound and the reference are skipped
                                // here, and the first row strictly above the reference is the
                                // answer. Example: with reference 3.2 Ascending, rows at 2.5 and
                                // 3.0 are skipped and a row at 3.7 is returned.
                                if (!(current.Values[columnId] > refResult.Values[columnId]))
                                    continue;
                                resultResult = current;
                                resultFound = true;
                                break;
                            }
                            //go down
                            if (directionType == ListSortDirection.Descending)
                            {
                                if (current.Values[columnId] == refResult.Values[columnId] || (Single.IsNaN(current.Values[columnId]) && Single.IsNaN(refResult.Values[columnId])))
                                {
                                    if (current.MatchSegment.LogTime > refResult.MatchSegment.LogTime)
                                        continue;
                                    resultResult = current;
                                    resultFound = true;
                                    break;
                                }
                                // Mirror for Descending: values from the moved bound down to just
                                // above the reference are skipped, and the first value strictly
                                // below it is returned.
                                if (!(current.Values[columnId] < refResult.Values[columnId]))
                                    continue;
                                resultResult = current;
                                resultFound = true;
                                break;
                            }
                        }
                    }
                }
                // Only clause columns can hold NULL, so the NULL fallback below never applies to
                // the unsorted, LogTime, Duration, StartTime, EndTime, Mode or Type orders.
                if (resultFound||columnId<0)
                    return resultResult;
                //non found until now, 
                if(directionType == ListSortDirection.Descending && !float.IsNaN(refResult.Values[columnId]))
                {
                    // SQLite sorts NULL below every number, so in Descending order the NULL rows
                    // come after the smallest value. When a non-NULL reference had nothing at or
                    // below it, the next row is the first NULL row in LogTime descending order.
                    // The command is reused, so $type is still bound.
                    cmd.CommandText = string.Format("SELECT * FROM MatchResults " +
                        " WHERE Type = $type AND {0} IS NULL" +
                        " ORDER BY {0} {1}, LogTime {1}",
                        columnName, ascDesc);
                    
                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            var values = new List<float>();
                            var columnID = 0;
                            for (int i = 0; i < _searchDefinition.SearchClauses.Count; i++)
                            {
                                if (_searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.ERealTime
                                    || _searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.ESearch
                                    || _searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.ETemplate
                                    || _searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.EInvalid)
                                {
                                    continue;
                                }
                                values.Add(rdr.IsDBNull(FirstClauseColumnIndex + columnID) ? Single.NaN : rdr.GetFloat(FirstClauseColumnIndex + columnID));
                                columnID++;
                            }
                            resultResult = new MatchResult(new MatchResultSegment(rdr.GetInt64(0),
                                rdr.GetInt64(1),
                                rdr.GetInt64(2),
                                (MatchResultMode) rdr.GetInt32(3),
                                (MatchResultType) rdr.GetInt32(4)), values);
                            // Only the first row of the fallback query is wanted.
                            break;
                        }
                    }
                }
                else if(directionType == ListSortDirection.Ascending && float.IsNaN(refResult.Values[columnId]))
                {
                    // In Ascending order the NULL rows come first. Once a NULL reference has no
                    // NULL row at or after it, the next row is the smallest non-NULL value, with
                    // LogTime ascending among equal values.
                    cmd.CommandText = string.Format("SELECT * FROM MatchResults " +
                        " WHERE Type = $type AND {0} IS NOT NULL" +
                        " ORDER BY {0} {1}, LogTime {1}",
                        columnName, ascDesc);
                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            var values = new List<float>();
                            var columnID = 0;
                            for (int i = 0; i < _searchDefinition.SearchClauses.Count; i++)
                            {
                                if (_searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.ERealTime
                                    || _searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.ESearch
                                    || _searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.ETemplate
                                    || _searchDefinition.SearchClauses[i].ClauseLhs.Function == EFunction.EInvalid)
                                {
                                    continue;
                                }
                                values.Add(rdr.IsDBNull(FirstClauseColumnIndex + columnID) ? Single.NaN : rdr.GetFloat(FirstClauseColumnIndex + columnID));
                                columnID++;
                            }
                            resultResult = new MatchResult(new MatchResultSegment(rdr.GetInt64(0),
                                rdr.GetInt64(1),
                                rdr.GetInt64(2),
                                (MatchResultMode) rdr.GetInt32(3),
                                (MatchResultType) rdr.GetInt32(4)), values);
                            break;
                        }
                    }
                }
                // Null when neither the main query nor a fallback produced a row. This includes a
                // Descending search from a NULL reference with no later NULL row, because nothing
                // follows the NULL rows in that order.
                return resultResult;
            }
        }

        /// <summary>
        /// The value a match holds in the StartTime, EndTime, Mode or Type column.
        /// </summary>
        private static long GetSegmentColumnValue(MatchResultSegment segment, string columnName)
        {
            if (columnName == "StartTime")
                return segment.StartTime;
            if (columnName == "EndTime")
                return segment.EndTime;
            if (columnName == "Mode")
                return (int)segment.Mode;
            // Any other name reads Type, so callers pass only these four names. GetNextMatchResult
            // reaches here only for a non-clause name other than LogTime and Duration, which
            // ValidateSortColumn limits to these four.
            return (int)segment.Type;
        }

        /// <summary>
        /// The insert command and the connection are released before the delete, because the open
        /// connection keeps the database file in use. A failed delete is only logged.
        /// </summary>
        public void Dispose()
        {

            _insertResultCommand.Dispose();
            _sqliteDatabase.Close();
            _sqliteDatabase.Dispose();
            DeleteFile();
        }
    }
}
