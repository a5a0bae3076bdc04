namespace Garrezo.Objects
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.IO;
    using System.Threading.Tasks;
    using System.Data.SQLite;
    using Garrezo.Logger;

    /// <summary>
    /// This loads in the subject marks databases
    /// for reading and writing and tracking.
    /// </summary>
    public partial class MarksDatabase : IDisposable
    {
        /// <summary>
        /// The current experiment
        /// </summary>
        protected readonly Experiment CurrentExperiment;

        /// <summary>
        /// The suffix of the database file
        /// </summary>
        public const string MarksDatabaseSuffix = "DravadexMarks";

        /// <summary>
        /// This the readers/writers for the marks databases
        /// </summary>
        protected readonly Dictionary<long, MarksDatabaseShard> Shards = new Dictionary<long, MarksDatabaseShard>();

        /// <summary>
        /// This is so that when a sub channel is reset, 
        /// its shard will get dumped
        /// </summary>
        protected readonly Dictionary<long, long> SubjectChannelToSubjectMap = new Dictionary<long, long>();

        /// <summary>
        /// Instantiates and opens the subject marks databases
        /// </summary>
        /// <param name="currentExperiment">The current experiment</param>
        /// <param name="connectionConfiguration">The connection configuration</param>
        public MarksDatabase(Experiment currentExperiment, IConnectionConfiguration connectionConfiguration)
        {
            CurrentExperiment = currentExperiment;

            // One shard is opened per subject and keyed by SubjectId. Each of the subject's
            // channels is mapped to that subject. A channel id repeated anywhere in the experiment
            // makes Dictionary.Add throw.
            foreach (var subj in currentExperiment.Subjects)
            {
                foreach (var chan in subj.Channels)
                    SubjectChannelToSubjectMap.Add(chan.SubjectChannelId, subj.SubjectId);

                MarksDatabaseShard db = new MarksDatabaseShard();
                // The shard gets the caller's connection configuration. When that is null,
                // GetConnectionString falls back to the 300-second timeout.
                db.OpenShard(BaseString, subj, false, connectionConfiguration);
                Shards.Add(subj.SubjectId, db);
            }
        }

        /// <summary>
        /// This determines if the old database exists so
        /// that users can be alerted if they want
        /// to upgrade it.
        /// </summary>
        /// <param name="experiment">The experiment</param>
        /// <returns>Whether or not the old database exists</returns>
        public static bool OldDatabaseFileExists(Experiment experiment)
        {
            var baseString = GetMarksBaseString(experiment);

            // The old single-file store is the base plus ".DravadexMarks", with no subject part in the
            // name. If it is absent, there is nothing to upgrade.
            if (!File.Exists(string.Format(@"{0}.{1}", baseString, MarksDatabaseSuffix)))
                return false;

            var tmpF = string.Format(@"{0}.{1}", baseString, MarksDatabaseSuffix);
            var conn = new SQLiteConnection(GetConnectionString(null, tmpF));

            conn.Open();

            int version = 0;

            using (SQLiteCommand getVersionCmd = conn.CreateCommand())
            {
                getVersionCmd.CommandText = @"SELECT `marks_version_id` FROM `_marks_version`";

                using (SQLiteDataReader versionRdr = getVersionCmd.ExecuteReader())
                {
                    if (versionRdr.Read())
                        version = versionRdr.GetInt32(0);
                }
            }

            conn.Close();

            conn.Dispose();

            // Only version 1 counts as the old format. If the version table has no row, version
            // stays 0 and the result is false.
            return version == 1;
        }

        /// <summary>
        /// This upgrades the old old database format to the best known version
        /// </summary>
        /// <param name="cancel">Cancel the upgrade</param>
        /// <param name="progress">Progress of the upgrade</param>
        /// <param name="experimentObject">The experiment</param>
        public static void UpgradeDatabase(ref CancellationToken cancel, IProgress<ProgressStatus> progress, object experimentObject)
        {
            // Only an Experiment is accepted. A null or any other object type throws before any
            // file is touched.
            var experiment = experimentObject as Experiment;

            if (experiment == null)
                throw new Exception("You must specify an experiment");

            GarrezoLogger.DebugFormat("Upgrading marks database...");
            var baseString = GetMarksBaseString(experiment);

            var tmpF = string.Format(@"{0}.{1}", baseString, MarksDatabaseSuffix);
            var conn = new SQLiteConnection(GetConnectionString(null, tmpF));

            conn.Open();

            // For each subject, this maps old cycle ids to new ones. It is filled while marks are
            // copied and read back when mark metadata is copied, so the metadata pass must run
            // after the marks pass.
            var cycleIdToNewCycleId = experiment.Subjects.ToDictionary(x => x.SubjectId, x => new Dictionary<int, int>());

            if (progress != null)
                progress.Report(new ProgressStatus() { StatusText = "Counting records..." });

            // totalObjects is the denominator for the percentage reports below. It is fixed here
            // from the cycle and mark counts in the old file.
            long totalObjects = 0, numObjects = 0;

            using (SQLiteCommand countCycles = conn.CreateCommand())
            {
                countCycles.CommandText = "SELECT COUNT(*) FROM `cycle`";
                var cycleCount = (long)countCycles.ExecuteScalar();
                GarrezoLogger.DebugFormat("Found {0} cycles", cycleCount);
                totalObjects += cycleCount;
            }

            using (SQLiteCommand countMarks = conn.CreateCommand())
            {
                countMarks.CommandText = "SELECT COUNT(*) FROM `mark`";
                var markCount = (long)countMarks.ExecuteScalar();
                GarrezoLogger.DebugFormat("Found {0} marks", markCount);
                totalObjects += markCount;
            }

            // Constructing and disposing a MarksDatabase runs OpenShard once for every subject
            // before the insert loops. Disposing it releases those shards before direct
            // connections open the same files below.
            var mdb = new MarksDatabase(experiment, null);
            mdb.Dispose();

            if (progress != null)
                progress.Report(new ProgressStatus() { Percentage = 2 });

            //Inserting cycles, marks and bad data marks.
            foreach (var subj in experiment.Subjects)
            {
                var subjDbFile = DatabaseFilePath(baseString, subj);

                var insertConn = new SQLiteConnection(GetConnectionString(null, subjDbFile));

                insertConn.Open();

                var insertCycleCmd = insertConn.CreateCommand();
                insertCycleCmd.CommandText = @"INSERT OR REPLACE INTO `cycle` (`subject_id`, `tag`, `start_time`) VALUES (@subjectId, @tag, @startTime)";

                var insertMarkCmd = insertConn.CreateCommand();
                insertMarkCmd.CommandText = @"INSERT OR REPLACE INTO `mark` (`cycle_id`, `subject_channel_id`, `begin_time`, `end_time`, `mark_offset`, `start_index`, `end_index`) VALUES (@cycleId, @subjectChannelId, @beginTime, @endTime, @offset, @startIndex, @endIndex)";

                var insertMarkBadDataCmd = insertConn.CreateCommand();
                insertMarkBadDataCmd.CommandText = @"INSERT OR REPLACE INTO `mark_bad_data` (`id`, `subject_channel_id`, `begin_time`, `end_time`, `full_coverage`, `start_inclusive`, `end_inclusive`, `annotation`, `full_annotation`) VALUES (@id, @subjectChannelId, @beginTime, @endTime, @fullCoverage, @startInclusive, @endInclusive, @bad, @fullBad)";

                GarrezoLogger.DebugFormat("Inserting cycles for {0}...", subj.Name);

                if (progress != null)
                    progress.Report(new ProgressStatus() { StatusText = string.Format("Inserting {0} cycles...", subj.Name) });

                // All cycle inserts for one subject share a single transaction, so they are
                // written in one commit instead of one per row.
                using (var transaction = insertConn.BeginTransaction())
                {
                    insertCycleCmd.Transaction = transaction;

                    using (SQLiteCommand selectCycles = conn.CreateCommand())
                    {
                        selectCycles.CommandText = @"SELECT * FROM `cycle` WHERE `subject_id`=@subjectId";
                        selectCycles.Parameters.Clear();

                        selectCycles.Parameters.AddWithValue("@subjectId", Convert.ToInt32(subj.SubjectId));

                        var cycleReader = selectCycles.ExecuteReader();

                        while (cycleReader.Read())
                        {
                            var subjectId = Convert.ToInt32(cycleReader["subject_id"]);
                            var tag = (string)cycleReader["tag"];
                            // The old file stores start time as ticks, and they are read as UTC.
                            var startTime = new DateTime(Convert.ToInt64(cycleReader["start_time"]), DateTimeKind.Utc);

                            insertCycleCmd.Parameters.Clear();

                            insertCycleCmd.Parameters.AddWithValue("@subjectId", subj.SubjectId);
                            insertCycleCmd.Parameters.AddWithValue("@tag", subjectId);
                            insertCycleCmd.Parameters.AddWithValue("@tag", tag);
                            insertCycleCmd.Parameters.AddWithValue("@startTime", startTime.Ticks);

                            insertCycleCmd.ExecuteNonQuery();
                        }

                        cycleReader.Close();
                    }

                    transaction.Commit();
                }

                if (progress != null)
                    progress.Report(new ProgressStatus() { StatusText = string.Format("Inserting {0} marks...", subj.Name) });

                foreach (var chan in subj.Channels)
                {
                    GarrezoLogger.DebugFormat("Inserting cycle marks for {0} {1}...", subj.Name, chan.Label);
                    using (var selectMarks = conn.CreateCommand())
                    {
                        selectMarks.CommandText = @"SELECT * FROM `mark` WHERE `subject_channel_id`=@subjectChannelId";

                        selectMarks.Parameters.Clear();
                        selectMarks.Parameters.AddWithValue("@subjectChannelId", Convert.ToInt32(chan.SubjectChannelId));

                        var markReader = selectMarks.ExecuteReader();

                        while (markReader.Read())
                        {
                            var cycleId = Convert.ToInt32(markReader["cycle_id"]);
                            var beginTime = Convert.ToInt64(markReader["begin_time"]);
                            var endTime = Convert.ToInt64(markReader["end_time"]);
                            var markOffset = Convert.ToInt32(markReader["mark_offset"]);
                            var startIndex = Convert.ToInt32(markReader["start_index"]);
                            var endIndex = Convert.ToInt32(markReader["end_index"]);
                            
                            insertMarkCmd.Parameters.Clear();

                            insertMarkCmd.Parameters.AddWithValue("@beginTime", beginTime);
                            insertMarkCmd.Parameters.AddWithValue("@endTime", endTime);
                            insertMarkCmd.Parameters.AddWithValue("@offset", markOffset);

                            insertMarkCmd.Parameters.AddWithValue("@startIndex", startIndex);
                            insertMarkCmd.Parameters.AddWithValue("@endIndex", endIndex);

                            insertMarkCmd.ExecuteNonQuery();

                            long newCycleId;

                            using (var selectCycleForMark = insertConn.CreateCommand())
                            {
                                selectCycleForMark.CommandText = @"SELECT id FROM cycle WHERE start_time = @startTime";
                                newCycleId = (long)selectCycleForMark.ExecuteScalar();
                            }

                            cycleIdToNewCycleId[subj.SubjectId][cycleId] = Convert.ToInt32(newCycleId);
                        }

                        markReader.Close();
                    }

                    GarrezoLogger.DebugFormat("Inserting bad data marks for {0} {1}...", subj.Name, chan.Label);
                    using (var selectBadDataMarks = conn.CreateCommand())
                    {
                        selectBadDataMarks.CommandText = @"SELECT * FROM `bad_data_mark` WHERE `subject_channel_id`=@subjectChannelId";

                        selectBadDataMarks.Parameters.Clear();
                        selectBadDataMarks.Parameters.AddWithValue("@subjectChannelId", Convert.ToInt32(chan.SubjectChannelId));

                        var bdmReader = selectBadDataMarks.ExecuteReader();

                        while (bdmReader.Read())
                        {
                            long beginTime = Convert.ToInt64(bdmReader[1]);
                            string endTime = (string)bdmReader[2];
                            bool fullCoverage = Convert.ToBoolean(bdmReader[3]);
                            bool startInclusive = Convert.ToBoolean(bdmReader[4]);
                            string annotation = (string)bdmReader[5];
                            string fullAnnotation = (string)bdmReader[6];

                            insertMarkBadDataCmd.Parameters.Clear();
                            insertMarkBadDataCmd.Parameters.AddWithValue("@subjectChannelId", chan.SubjectChannelId);
                            insertMarkBadDataCmd.Parameters.AddWithValue("@beginTime", beginTime);
                            insertMarkBadDataCmd.Parameters.AddWithValue("@fullCoverage", fullCoverage);
                            insertMarkBadDataCmd.Parameters.AddWithValue("@startInclusive", startInclusive);
                            insertMarkBadDataCmd.Parameters.AddWithValue("@endTime", endTime);
                            insertMarkBadDataCmd.Parameters.AddWithValue("@bad", annotation);
                            insertMarkBadDataCmd.Parameters.AddWithValue("@fullBad", fullAnnotation);

                            insertMarkBadDataCmd.ExecuteNonQuery();
                        }

                        bdmReader.Close();
                    }
                }

                insertMarkCmd.Dispose();
                insertCycleCmd.Dispose();
                insertMarkBadDataCmd.Dispose();

                insertConn.Close();
                insertConn.Dispose();
            }

            if (progress != null)
                progress.Report(new ProgressStatus() { Percentage = 5 });

            //Inserting waves
            foreach (var subj in experiment.Subjects)
            {
                var subjDbFile = DatabaseFilePath(baseString, subj);

                var insertConn = new SQLiteConnection(GetConnectionString(null, subjDbFile));

                insertConn.Open();

                var insertWaveCmd = insertConn.CreateCommand();
                insertWaveCmd.CommandText = @"INSERT OR REPLACE INTO `rolling_waveform` (`subject_channel_id`, `start_time`, `end_time`) VALUES (@subjectChannelId, @startTime, @endTime)";

                if (progress != null)
                    progress.Report(new ProgressStatus() { StatusText = string.Format("Employing seventeen NASA scientists to upgrade {0}'s Vomit Comet database...", subj.Name) });

                foreach (var chan in subj.Channels)
                {
                    GarrezoLogger.DebugFormat("Inserting waves for {0} {1}...", subj.Name, chan.Label);

                    using (var selectMarks = conn.CreateCommand())
                    {
                        selectMarks.CommandText = @"SELECT * FROM `wave` WHERE `subject_channel_id`=@subjectChannelId";

                        selectMarks.Parameters.Clear();
                        selectMarks.Parameters.AddWithValue("@subjectChannelId", Convert.ToInt32(chan.SubjectChannelId));

                        var markReader = selectMarks.ExecuteReader();

                        while (markReader.Read())
                        {
                            var beginT = Convert.ToInt64(markReader["begin_time"]);
                            var endT = Convert.ToInt64(markReader["end_time"]);

                            insertWaveCmd.Parameters.Clear();

                            insertWaveCmd.Parameters.AddWithValue("@subjectChannelId", chan.SubjectChannelId);
                            insertWaveCmd.Parameters.AddWithValue("@startTime", beginT);
                            insertWaveCmd.Parameters.AddWithValue("@endTime", endT);

                            insertWaveCmd.ExecuteNonQuery();

                            numObjects++;

                            if (progress != null && numObjects % 1000 == 0)
                                progress.Report(new ProgressStatus() { Percentage = 5 + Convert.ToInt32(95 * numObjects / totalObjects) });
                        }

                        markReader.Close();
                    }
                }

                insertWaveCmd.Dispose();

                insertConn.Close();
                insertConn.Dispose();
            }

            //Inserting mark metadata
            foreach (var subj in experiment.Subjects)
            {
                GarrezoLogger.DebugFormat("Assiging marks for {0}...", subj.Name);

                var subjDbFile = DatabaseFilePath(baseString, subj);

                var insertConn = new SQLiteConnection(GetConnectionString(null, subjDbFile));

                insertConn.Open();

                var insertMarkMetadataCmd = insertConn.CreateCommand();
                insertMarkMetadataCmd.CommandText = @"INSERT OR REPLACE INTO `mark_metadata` (`mark_id`, `algorithm_version_id`, `material_site_id`) VALUES (@markId, @algoId, @materialId)";

                using (var transaction = insertConn.BeginTransaction())
                {
                    insertMarkMetadataCmd.Transaction = transaction;

                    foreach (var mk in cycleIdToNewCycleId[subj.SubjectId].Keys)
                    {
                        if (progress != null)
                            progress.Report(new ProgressStatus() { StatusText = string.Format("Scrubbing {0}'s mark {1} down...", subj.Name, cycleIdToNewCycleId[subj.SubjectId][mk]) });

                        using (var selectOldMarkMetadata = conn.CreateCommand())
                        {
                            selectOldMarkMetadata.CommandText = @"SELECT * FROM `mark_metadata` WHERE `mark_id`=@markId";
                            selectOldMarkMetadata.Parameters.Clear();
                            selectOldMarkMetadata.Parameters.AddWithValue("@markId", mk);
                            var reader = selectOldMarkMetadata.ExecuteReader();

                            while (reader.Read())
                            {
                                var oldMarkId = Convert.ToInt64(reader["mark_id"]);
                                // GetBytes with a null buffer returns the blob length, which sizes
                                // the array. The second call then copies the bytes.
                                var metaDataDataType = new byte[reader.GetBytes(1, 0, null, 0, 0)];
                                reader.GetBytes(1, 0, metaDataDataType, 0, metaDataDataType.Length);

                                insertMarkMetadataCmd.Parameters.Clear();
                                insertMarkMetadataCmd.Parameters.AddWithValue("@markId", cycleIdToNewCycleId[subj.SubjectId][mk]);
                                insertMarkMetadataCmd.Parameters.AddWithValue("@algoId", oldMarkId);
                                insertMarkMetadataCmd.Parameters.Add("@data", System.Data.DbType.Binary, metaDataDataType.Length).Value = metaDataDataType;

                                insertMarkMetadataCmd.ExecuteNonQuery();

                                numObjects++;

                                if (progress != null && numObjects % 1000 == 0)
                                    progress.Report(new ProgressStatus() { Percentage = 5 + Convert.ToInt32(95 * numObjects / totalObjects) });
                            }

                            reader.Close();
                        }
                    }

                    transaction.Commit();
                }

                insertMarkMetadataCmd.Dispose();

                insertConn.Close();
                insertConn.Dispose();
            }

            conn.Close();
            conn.Dispose();

            // The old file is kept but renamed to ".DravadexMarksOld", so OldDatabaseFileExists returns
            // false afterwards. Any earlier backup is deleted first because File.Move throws when
            // the target exists.
            var newPath = string.Format(@"{0}.{1}", baseString, "DravadexMarksOld");
            File.Delete(newPath);
            // The source connection must be closed and disposed before the move, or the file is
            // still held open.
            File.Move(tmpF, newPath);

            GarrezoLogger.DebugFormat("Done");

            // Result = 1 together with 100% marks the upgrade as finished for whoever listens to
            // progress.
            if (progress != null)
                progress.Report(new ProgressStatus() { StatusText = "Done", Percentage = 100, Result = 1 });
        }

        /// <summary>
        /// Gets the base marks file string
        /// </summary>
        public string BaseString
        {
            get { return GetMarksBaseString(CurrentExperiment); }
        }

        /// <summary>
        /// Gets the filename of the database for a subject and shard
        /// </summary>
        /// <param name="marksBaseString">The file base with the name and path of the current file for the experiment</param>
        /// <param name="subject">The subject</param>
        /// <returns>The database file path</returns>
        public static string DatabaseFilePath(string marksBaseString, Subject subject)
        {
            return DatabaseFilePath(marksBaseString, subject.SubjectId, subject.Name);
        }

        /// <summary>
        /// Gets the filename of the database for a subject and shard
        /// </summary>
        /// <param name="marksBaseString">The file base with the name and path of the current file for the experiment</param>
        /// <param name="subjectId">The subject id</param>
        /// <param name="subjectName">The subject name</param>
        /// <returns>The database file path</returns>
        public static string DatabaseFilePath(string marksBaseString, long subjectId, string subjectName)
        {
            // The subject id and name both go into the file name. For example, base C:\Exp\Run1,
            // id 7 and name "Rat A" give "C:\Exp\Run1 (7 Rat A).DravadexMarks". Renaming a subject
            // therefore points to a different file.
            return string.Format(@"{0} ({1} {2}).{3}", marksBaseString, subjectId, subjectName, MarksDatabaseSuffix);
        }

        /// <summary>
        /// Gets the connection string from the configuration, using the defaults if configuration is not specified
        /// </summary>
        /// <param name="connCfg">Sets the database connection configuration</param>
        /// <param name="path">The path of the database file</param>
        /// <returns>The connection string</returns>
        public static string GetConnectionString(IConnectionConfiguration connCfg, string path)
        {
            // A path that starts with two backslashes gets a third one in front, so a network path
            // such as \\host\share\run.DravadexMarks reaches System.Data.SQLite as
            // \\\host\share\run.DravadexMarks. The path must be at least two characters long, or
            // Substring throws.
            path = path.Substring(0, 2) == @"\\" ? @"\" + path : path;

            var connStr = new SQLiteConnectionStringBuilder
            {
                DataSource = path,
            };

            if (connCfg != null)
                connStr.DefaultTimeout = connCfg.DefaultTimeout;
            else
                connStr.DefaultTimeout = 300;//For some reason, it's in seconds. We really want this to be 5 minutes...

            return connStr.ToString();
        }

        /// <summary>
        /// Gets the base old marks database
        /// </summary>
        /// <param name="experiment">The export</param>
        /// <returns>The base string</returns>
        public static string GetMarksBaseString(Experiment experiment)
        {
            // The base is the experiment folder joined to the experiment name, with no extension.
            // Both the old single file and the per-subject files add to this base.
            return Path.Combine(experiment.ExperimentFolder, experiment.ExperimentName);
        }

        /// <summary>
        /// Determines whether or not any of the databases exist for an experiment.
        /// </summary>
        /// <param name="experiment">The current experiment</param>
        /// <returns>True, if any of the database and shard files exist</returns>
        public static bool DatabaseFilesExist(Experiment experiment)
        {
            var baseString = GetMarksBaseString(experiment);

            return experiment.Subjects.Any(subj => File.Exists(DatabaseFilePath(baseString, subj)));
        }

        /// <summary>
        /// Do marks exist for any channel in this experiment
        /// </summary>
        /// <returns>True, if any cycles, bad data marks, notes or events exist</returns>
        public bool MarksDataExists()
        {
            // All channel ids of all subjects are collected, so cycles and bad data marks are
            // checked across the whole experiment.
            var allSubjChans = CurrentExperiment.Subjects
                                                .SelectMany(x => x.Channels, (subj, chan) => chan.SubjectChannelId)
                                                .ToList();

            if (CyclesExist(allSubjChans))
                return true;

            if (BadDataMarksExist(allSubjChans))
                return true;

            // The full DateTime range makes notes and events count wherever they are in time.
            if (GetNotes(DateTime.MinValue, DateTime.MaxValue).Any())
                return true;

            if (ReadEvents(DateTime.MinValue, DateTime.MaxValue).Any())
                return true;

            return false;
        }

        /// <summary>
        /// This deletes the cycles, bad data marks and events
        /// that lie in the times where no data is available.
        /// </summary>
        /// <param name="timeZero">The time all of the data starts</param>
        /// <param name="nonAvailableTimes">The time ranges without data</param>
        public void Fix(DateTime timeZero, IList<Tuple<DateTime, DateTime>> nonAvailableTimes)
        {
            GarrezoLogger.InfoFormat("Fixing databases...");
            foreach (var subj in CurrentExperiment.Subjects)
            {
                var dbc = Shards[subj.SubjectId];
                foreach (var subjChan in subj.Channels)
                    foreach (var rangeToDelete in nonAvailableTimes)
                    {
                        var start = rangeToDelete.Item1;
                        var end = rangeToDelete.Item2;
                        // start and end are passed by ref and may be narrowed to what the
                        // channel's data allows, and the deletes below use the adjusted values.
                        var adjustedData = dbc.AdjustSubsectionRequestTime(subjChan.SubjectChannelId, timeZero.Ticks, ref start, ref end);
                        dbc.DeleteCycles(subjChan.SubjectChannelId, start, end);
                        dbc.DeleteBadDataMarks(subjChan.SubjectChannelId, start, end);
                        // Events are deleted by time only, not by channel, so the same range is
                        // applied again for every channel of the subject.
                        dbc.DeleteEvents(start, end);
                    }
            }
        }

        /// <summary>
        /// Begings a transactional writing session on the subject's shard database.
        /// </summary>
        public void BeginWriting(Subject subject)
        {
            Shards[subject.SubjectId].BeginWriting();
        }

        /// <summary>
        /// Begings a transactional writing session on each database.
        /// </summary>
        public void BeginWriting()
        {
            // One task runs per shard, and each shard is its own file, so the writes do not share
            // a connection. The Shards dictionary is only read here, so no shard may be added
            // while this runs.
            Parallel.ForEach(Shards.Keys, (sid) => Shards[sid].BeginWriting());
        }

        /// <summary>
        /// Flushes commits out of memory onto the disk.
        /// (Ends and begins a new transaction)
        /// </summary>
        public void Flush()
        {
            Parallel.ForEach(Shards.Keys, (sid) =>
            {
                // Ending the transaction commits what has been written so far, and beginning again
                // leaves the shard ready for more writes.
                Shards[sid].EndWriting();//This flushes out the written cycles to disk to save to memory.
                Shards[sid].BeginWriting();//Open back up.
            });
        }

        /// <summary>
        /// Ends transactional writing for the subject's shard database
        /// </summary>
        public void EndWriting(Subject subject)
        {
            Shards[subject.SubjectId].EndWriting();
        }

        /// <summary>
        /// Ends transactional writing for each database
        /// </summary>
        public void EndWriting()
        {
            Parallel.ForEach(Shards.Keys, (sid) => Shards[sid].EndWriting());
        }

        /// <summary>
        /// Gets the subject shard
        /// </summary>
        /// <param name="subject">The subject</param>
        /// <returns>The marks database shard of the subject</returns>
        public MarksDatabaseShard GetSubjectShard(Subject subject)
        {
            return Shards[subject.SubjectId];
        }

        /// <summary>
        /// Gets the marks database shard for the subject id
        /// </summary>
        private MarksDatabaseShard GetSubjectShard(long subjectId) { return Shards[subjectId]; }

        /// <summary>
        /// This gets the correct marks database shard
        /// </summary>
        /// <param name="subjectChannelId">The subject channel id</param>
        private MarksDatabaseShard GetSubjectChannelShard(long subjectChannelId)
        {
            // This is the fallback for a channel id missing from the map. It searches every
            // subject's channels, and if several match, the last one wins.
            if (!SubjectChannelToSubjectMap.TryGetValue(subjectChannelId, out long subjId))
            {
                Subject subj = null;

                foreach (var match in CurrentExperiment.Subjects
                                                            .SelectMany(x => x.Channels,
                                                                        (s, c) => new { subj = s, subjchan = c })
                                                            .Where(x => x.subjchan.SubjectChannelId == subjectChannelId)
                                                            .Select(x => x.subj))
                {
                    subj = match;
                }

                // A channel id not found in any subject of this experiment is an error, not a new
                // shard.
                if (subj == null)
                {
                    GarrezoLogger.FatalFormat("Tried to add new shard from a subject channel ({0}) not from this experiment", subjectChannelId);
                    throw new InvalidDataException("Subject channel not associated with this experiment");
                }

                GarrezoLogger.InfoFormat("No shard found for {0}, something changed. Opening a new shard", subjectChannelId);

                // Shards are keyed by subject id, and a subject that already has its shard keeps
                // it, so only a subject added after construction gets a shard opened here.
                if (!Shards.ContainsKey(subj.SubjectId))
                {
                    var db = new MarksDatabaseShard();

                    db.OpenShard(BaseString, subj, false, null);

                    Shards.Add(subj.SubjectId, db);
                }
                SubjectChannelToSubjectMap.Add(subjectChannelId, subj.SubjectId);

                subjId = subj.SubjectId;
            }

            return Shards[subjId];
        }

        /// <summary>
        /// This gets the correct marks database shard
        /// </summary>
        /// <param name="subjectChannel">The subject channel</param>
        private MarksDatabaseShard GetSubjectChannelShard(SubjectChannel subjectChannel)
        {
            return GetSubjectChannelShard(subjectChannel.SubjectChannelId);
        }

        /// <summary>
        /// Gets all of the shards
        /// </summary>
        /// <returns>The dictionary of subject ids => shards</returns>
        public Dictionary<long, MarksDatabaseShard> GetAllShards()
        {
            // This returns the live dictionary, so changes by the caller affect routing here.
            return Shards;
        }

        /// <summary>
        /// Marks the beginning of a search at this marks database
        /// </summary>
        /// <param name="subjectChannelId">The subject channel id</param>
        /// <param name="searchDefId">The value of the search context</param>
        /// <param name="dataInsightVersion">The version of the search behavior</param>
        /// <returns>The ID for this search session, to which futures calls should associ</returns>
        public long ConfigureSearch(long subjectChannelId, Guid searchDefId, int dataInsightVersion)
        {
            return GetSubjectChannelShard(subjectChannelId).ConfigureSearch(subjectChannelId, searchDefId, dataInsightVersion);
        }

        /// <summary>
        /// Adds a match part of a search to the database
        /// </summary>
        /// <param name="subjectChannelId">The subject channel id</param>
        /// <param name="searchcontextId">The search contxt ID, from ConfigureSearch</param>
        /// <param name="logOffset">The file offset in the log that describes the source of the match (usually the start)</param>
        /// <param name="startOffset">The file offset of the first byte of the match</param>
        /// <param name="endOffset">The file offset of the last byte of the match</param>
        public void AddMatchSegment(long subjectChannelId, long searchcontextId, long logOffset, long startOffset, long endOffset)
        {
            GetSubjectChannelShard(subjectChannelId).AddMatchSegment(searchcontextId, logOffset, startOffset, endOffset);
        }

        /// <summary>
        /// Deletes the match segments between the given dates
        /// </summary>
        /// <param name="subjectChannelId">Which subject & channel to delete the marks from</param>
        /// <param name="startTime">The start time</param>
        /// <param name="endTime">The end time</param>
        public void DeleteMatchSegments(long subjectChannelId, long startTime, long endTime)
        {
            GetSubjectChannelShard(subjectChannelId).DeleteMatchSegments(subjectChannelId, startTime, endTime);
        }

        /// <summary>
        /// Reads the matching segments for a particular search definition between the given dates
        /// </summary>
        /// <param name="subjectChannelId">Which subject & channel to query</param>
        /// <param name="searchDefId">The search registration ID</param>
        /// <param name="startTime">The start time</param>
        /// <param name="endTime">The end time</param>
        /// <returns>An enumerable of them</returns>
        public IEnumerable<MatchSegment> ReadMatchSegments(long subjectChannelId, Guid searchDefId, long startTime, long endTime)
        {
            return GetSubjectChannelShard(subjectChannelId).ReadMatchSegments(subjectChannelId, searchDefId, startTime, endTime);
        }

        /// <summary>
        /// Returns the definition that was active when the search was performed.
        /// </summary>
        /// <param name="subjectChannelId">Which subject & channel to query</param>
        public IList<Guid> GetSearchDefinitions(long subjectChannelId)
        {
            return GetSubjectChannelShard(subjectChannelId).GetSearchDefinitions(subjectChannelId);
        }

        /// <summary>
        /// This gets the search version (A version number that signifies how the data was found)
        /// </summary>
        /// <param name="subjectChannelId">Which subject & channel to query</param>
        public int GetSearchVersion(long subjectChannelId)
        {
            return GetSubjectChannelShard(subjectChannelId).GetSearchVersion(subjectChannelId);
        }

        /// <summary>
        /// Configures the samples per mark for a particular subject channel, if it doesn't exist.
        /// This should not be called for master channels.
        /// </summary>
        /// <param name="subjectChannelId">The subject channel id</param>
        /// <param name="ticksPerSample">The number of ticks between samples</param>
        /// <param name="algoMarksVersion">The marking algorithm version</param>
        /// <param name="cycleMarkIndex">The index (0 based, for each algorithm) of the cycle mark exported</param>
        /// <param name="algorithmId">The algorithm ID for the given value</param>
        public void ConfigureChannel(long subjectChannelId, long ticksPerSample, int algoMarksVersion, int cycleMarkIndex, int algorithmId)
        {
            GetSubjectChannelShard(subjectChannelId).ConfigureChannel(subjectChannelId, ticksPerSample, algoMarksVersion, cycleMarkIndex, algorithmId);
        }

        /// <summary>
        /// Configures the samples per mark for a particular subject channel, if it doesn't exist.
        /// This should not be called for master channels.
        /// </summary>
        /// <param name="subjectChannel">The subject channel</param>
        /// <param name="ticksPerSample">The number of ticks between samples</param>
        /// <param name="algoMarksVersion">The marking algorithm version</param>
        /// <param name="cycleMarkIndex">The index (0 based, for each algorithm) of the cycle mark exported</param>
        /// <param name="algorithmId">The algorithm ID for the given value</param>
        public void ConfigureChannel(SubjectChannel subjectChannel, long ticksPerSample, int algoMarksVersion, int cycleMarkIndex, int algorithmId)
        {
            GetSubjectChannelShard(subjectChannel).ConfigureChannel(subjectChannel.SubjectChannelId, ticksPerSample, algoMarksVersion, cycleMarkIndex, algorithmId);
        }

        /// <summary>
        /// This gets the version of the algorithm used to calculate the marks on a particular subject channel.
        /// </summary>
        /// <param name="subjectChannelId">The subject channel ID whose version to get</param>
        /// <param name="algorithmId">The algorithm ID whose version to get</param>
        /// <returns>The version, or null, if no version found or no cycles exist yet</returns>
        public int? GetChannelAlgorithmMarksVersion(long subjectChannelId, int algorithmId)
        {
            return GetSubjectChannelShard(subjectChannelId).GetChannelAlgorithmMarksVersion(subjectChannelId, algorithmId);
        }

        /// <summary>
        /// Adds a cycle to the database. This will check to make sure there will be no overlap
        /// and throw an error if there is.
        /// </summary>
        /// <param name="subjectChannelId">The subject channel id associated with the cycle</param>
        /// <param name="marks">The offsets of the marks associated with this cycle, in alg->tag order</param>
        public void AddCycle(long subjectChannelId, long[] marks)
        {
            GetSubjectChannelShard(subjectChannelId).AddCycle(subjectChannelId, marks);
        }

        /// <summary>
        /// Adds a cycle to the database. This will check to make sure there will be no overlap
        /// and throw an error if there is.
        /// </summary>
        /// <param name="subjectChannel">The subject channel associated with the cycle</param>
        /// <param name="marks">The offsets of the marks associated with this cycle, in alg->tag order</param>
        public void AddCycle(SubjectChannel subjectChannel, long[] marks)
        {
            GetSubjectChannelShard(subjectChannel).AddCycle(subjectChannel.SubjectChannelId, marks);
        }

        /// <summary>
        /// Deletes all cycles belonging to a subject, or any channel of a subject, between two times
        /// </summary>
        /// <param name="subjectChannelId">The subject or subject channel to which these cycles are attached</param>
        /// <param name="startTime">The start of the range to check</param>
        /// <param name="endTime">The end of the range to check</param>
        public void DeleteCycles(long subjectChannelId, DateTime startTime, DateTime endTime)
        {
            GetSubjectChannelShard(subjectChannelId).DeleteCycles(subjectChannelId, startTime, endTime);
        }

        /// <summary>
        /// Deletes all cycles between two times
        /// </summary>
        /// <param name="subjectChannel">The subject or subject channel to which these cycles are attached</param>
        /// <param name="startTime">The start of the range to check</param>
        /// <param name="endTime">The end of the range to check</param>
        public void DeleteCycles(SubjectChannel subjectChannel, DateTime startTime, DateTime endTime)
        {
            GetSubjectChannelShard(subjectChannel).DeleteCycles(subjectChannel.SubjectChannelId, startTime, endTime);
        }

        /// <summary>
        /// Deletes all cycles belonging to a subject, or any channel of a subject (Divides the work between multiple databases, if the channels are from more than one database)
        /// </summary>
        /// <param name="subjectChannelIds">The subject or subject channel to which these cycles are attached</param>
        public void DeleteCycles(IEnumerable<long> subjectChannelIds)
        {
            var keyValPairs = GetSubjectAndChannelsFromSubjectChannelIds(subjectChannelIds);

            // One task runs per subject shard, and each task gets only that shard's channel ids.
            Parallel.ForEach(keyValPairs.Keys, (subjId) => Shards[subjId].DeleteCycles(keyValPairs[subjId]));
        }

        /// <summary>
        /// Deletes all cycles belonging to a subject, or any channel of a subject (Divides the work between multiple databases, if the channels are from more than one database)
        /// </summary>
        /// <param name="subjectChannels">The subject or subject channel to which these cycles are attached</param>
        public void DeleteCycles(IEnumerable<SubjectChannel> subjectChannels)
        {
            var keyValPairs = GetSubjectAndChannelsFromSubjectChannelIds(subjectChannels.Select(x => x.SubjectChannelId).ToList());

            Parallel.ForEach(keyValPairs.Keys, (subjId) => Shards[subjId].DeleteCycles(keyValPairs[subjId]));
        }

        /// <summary>
        /// Checks to see if cycles exist for a subject, or any channel of a subject (Divides the work between multiple databases, if the channels are from more than one database)
        /// </summary>
        /// <param name="subjectChannelIds">The subject or subject channel to which these cycles are attached</param>
        public bool CyclesExist(IEnumerable<long> subjectChannelIds)
        {
            var keyValPairs = GetSubjectAndChannelsFromSubjectChannelIds(subjectChannelIds);

            // Shards are checked one after another, stopping at the first shard that has cycles.
            foreach (var subjKey in keyValPairs.Keys)
                if (Shards[subjKey].CyclesExist(keyValPairs[subjKey]))
                    return true;

            return false;
        }

        /// <summary>
        /// This reads the number of cycles for a subject
        /// </summary>
        /// <param name="subjectId">The subject id</param>
        /// <returns>The number of marked cycles for the subject</returns>
        public long ReadNumOfCycles(long subjectId)
        {
            return GetSubjectShard(subjectId).ReadNumOfCycles();
        }

        /// <summary>
        /// This reads the number of cycles for the entire file
        /// </summary>
        /// <returns>The number of marked cycles for all subjects</returns>
        public long ReadNumOfCycles()
        {
            // The total is the sum of each shard's own count.
            return Shards.Keys.Sum(sid => Shards[sid].ReadNumOfCycles());
        }

        /// <summary>
        /// Reads the marks between two times
        /// </summary>
        /// <param name="subjectChannelId">The subject channel id</param>
        /// <param name="startTime">Start time</param>
        /// <param name="endTime">End time</param>
        /// <returns>The marks that overlap with the given ranges (contain parts of),
        /// In weird alg=>tag order. The number of marks returned is:
        ///     (number of algorithms) * (number of indexes added for each algorithm)</returns>
        public IEnumerable<long[]> ReadMarks(long subjectChannelId, DateTime startTime, DateTime endTime)
        {
            return GetSubjectChannelShard(subjectChannelId).ReadMarks(subjectChannelId, startTime, endTime);
        }

        /// <summary>
        /// Checks to see the particular channel has data to accomodate the time requested and the time is in a reasonable range.
        /// </summary>
        /// <param name="subjectChannelId">The subject channel to query</param>
        /// <param name="zeroTicks">The time of ALL of the data starts (Need this for repeat cages!)</param>
        /// <param name="startTime">The start time requested. This gets adjusted to an allowed time that the data source is allowed to read</param>
        /// <param name="endTime">The end time requested. This gets adjusted to an allowed time that the data source is allowed to read</param>
        /// <returns>The result of the shard's adjustment</returns>
        public bool AdjustSubsectionRequestTime(long subjectChannelId, long zeroTicks, ref DateTime startTime, ref DateTime endTime)
        {
            return GetSubjectChannelShard(subjectChannelId).AdjustSubsectionRequestTime(subjectChannelId, zeroTicks, ref startTime, ref endTime);
        }

        /// <summary>
        /// Adds a bad data mark to the database.
        /// </summary>
        /// <param name="subjectChannelId">The subject or subject channel to which this bad data mark is associated</param>
        /// <param name="start">The start of the time range (inclusive)</param>
        /// <param name="end">The end of the time range (inclusive)</param>
        public void AddBadDataMark(long subjectChannelId, DateTime start, DateTime end)
        {
            GetSubjectChannelShard(subjectChannelId).AddBadDataMark(subjectChannelId, start, end);
        }

        /// <summary>
        /// Adds a bad data mark to the database.
        /// </summary>
        /// <param name="subjectChannel">The subject or subject channel to which this bad data mark is associated</param>
        /// <param name="start">The start of the time range (inclusive)</param>
        /// <param name="end">The end of the time range (inclusive)</param>
        public void AddBadDataMark(SubjectChannel subjectChannel, DateTime start, DateTime end)
        {
            GetSubjectChannelShard(subjectChannel).AddBadDataMark(subjectChannel.SubjectChannelId, start, end);
        }

        /// <summary>
        /// Deletes all bad data marks from a subject, subject channel, or channels of a subject (Divides the work between multiple databases, if the channels are from more than one database)
        /// </summary>
        /// <param name="subjectChannelId">The subject or subject channel to which these bad data marks are associated</param>
        /// <param name="startTime">The start of the time range (inclusive)</param>
        public void DeleteBadDataMarks(long subjectChannelId, DateTime startTime)
        {
            // Using DateTime.MaxValue as the end deletes everything from startTime onward.
            DeleteBadDataMarks(subjectChannelId, startTime, DateTime.MaxValue);
        }

        /// <summary>
        /// Deletes all bad data marks from a subject, subject channel, or channels of a subject (Divides the work between multiple databases, if the channels are from more than one database)
        /// </summary>
        /// <param name="subjectChannel">The subject or subject channel to which these bad data marks are associated</param>
        /// <param name="startTime">The start of the time range (inclusive)</param>
        public void DeleteBadDataMarks(SubjectChannel subjectChannel, DateTime startTime)
        {
            DeleteBadDataMarks(subjectChannel, startTime, DateTime.MaxValue);
        }

        /// <summary>
        /// Deletes all bad data marks from a subject, subject channel, or channels of a subject (Divides the work between multiple databases, if the channels are from more than one database)
        /// </summary>
        /// <param name="subjectChannelId">The subject or subject channel to which these bad data marks are associated</param>
        /// <param name="startTime">The start of the time range (inclusive)</param>
        /// <param name="endTime">The end of the time range (inclusive)</param>
        public void DeleteBadDataMarks(long subjectChannelId, DateTime startTime, DateTime endTime)
        {
            GetSubjectChannelShard(subjectChannelId).DeleteBadDataMarks(subjectChannelId, startTime, endTime);
        }

        /// <summary>
        /// Deletes all bad data marks from a subject, subject channel, or channels of a subject (Divides the work between multiple databases, if the channels are from more than one database)
        /// </summary>
        /// <param name="subjectChannel">The subject or subject channel to which these bad data marks are associated</param>
        /// <param name="startTime">The start of the time range (inclusive)</param>
        /// <param name="endTime">The end of the time range (inclusive)</param>
        public void DeleteBadDataMarks(SubjectChannel subjectChannel, DateTime startTime, DateTime endTime)
        {
            GetSubjectChannelShard(subjectChannel).DeleteBadDataMarks(subjectChannel.SubjectChannelId, startTime, endTime);
        }

        /// <summary>
        /// Deletes all bad data marks belonging to a subject, or any channel of a subject (Divides the work between multiple databases, if the channels are from more than one database)
        /// </summary>
        /// <param name="subjectChannelIds">The subject or subject channel to which these bad data marks are attached</param>
        public void DeleteBadDataMarks(IEnumerable<long> subjectChannelIds)
        {
            var keyValPairs = GetSubjectAndChannelsFromSubjectChannelIds(subjectChannelIds);

            Parallel.ForEach(keyValPairs.Keys, (subjId) => Shards[subjId].DeleteBadDataMarks(keyValPairs[subjId]));
        }

        /// <summary>
        /// Deletes all bad data marks belonging to a subject, or any channel of a subject (Divides the work between multiple databases, if the channels are from more than one database)
        /// </summary>
        /// <param name="subjectChannels">The subject or subject channel to which these bad data marks are attached</param>
        public void DeleteBadDataMarks(IEnumerable<SubjectChannel> subjectChannels)
        {
            var keyValPairs = GetSubjectAndChannelsFromSubjectChannelIds(subjectChannels.Select(x => x.SubjectChannelId).ToList());

            Parallel.ForEach(keyValPairs.Keys, (subjId) => Shards[subjId].DeleteBadDataMarks(keyValPairs[subjId]));
        }

        /// <summary>
        /// Checks to see if bad data marks exist for a subject, or any channel of a subject (Divides the work between multiple databases, if the channels are from more than one database)
        /// </summary>
        /// <param name="subjectChannelIds">The subject or subject channel to which these bad data marks are attached</param>
        public bool BadDataMarksExist(IEnumerable<long> subjectChannelIds)
        {
            var keyValPairs = GetSubjectAndChannelsFromSubjectChannelIds(subjectChannelIds);

            // Shards are checked one after another, stopping at the first shard that has bad data
            // marks.
            foreach (var subjKey in keyValPairs.Keys)
                if (Shards[subjKey].BadDataMarksExist(keyValPairs[subjKey]))
                    return true;

            return false;
        }

        /// <summary>
        /// This reads whether or not any bad data marks exist
        /// </summary>
        /// <param name="subjectChannelId">The subject channel id</param>
        /// <param name="startTime">The start time of the check</param>
        /// <param name="endTime">The end time of the check</param>
        /// <returns>True, if there is any part of a bad mark that isn't full coverage, and overlaps the given time subrange</returns>
        public bool IsAnyPartialBadMarks(long subjectChannelId, DateTime startTime, DateTime endTime)
        {
            return GetSubjectChannelShard(subjectChannelId).IsAnyPartialBadMarks(subjectChannelId, startTime, endTime);
        }

        /// <summary>
        /// This reads any overlapping bad data marks from the database.
        /// </summary>
        /// <param name="startTime">Start time</param>
        /// <param name="endTime">End time</param>
        /// <returns>The bad data marks over that time, containing start and end DateTimes, and the
        /// annotation (string, can be empty), and whether or not the mark makes the times wrong, and whether or not the start time or end time
        /// are inclusive of the given startTime and endTime</returns>
        public IEnumerable<MarksBdm> ReadBadDataMarks(DateTime startTime, DateTime endTime)
        {
            // Results are concatenated shard by shard, with no merge by time across shards.
            var retList = new List<MarksBdm>();

            foreach (var subjKey in Shards.Keys)
                retList.AddRange(Shards[subjKey].ReadBadDataMarks(startTime, endTime));

            return retList;
        }

        /// <summary>
        /// This reads any overlapping bad data marks from the database.
        /// </summary>
        /// <param name="subjectChannelId">The subject channel id</param>
        /// <param name="startTime">Start time</param>
        /// <param name="endTime">End time</param>
        /// <returns>The bad data marks over that time, containing start and end DateTimes, and the
        /// annotation (string, can be empty), and whether or not the mark makes the times wrong, and whether or not the start time or end time
        /// are inclusive of the given startTime and endTime</returns>
        public IEnumerable<MarksBdm> ReadBadDataMarks(long subjectChannelId, DateTime startTime, DateTime endTime)
        {
            return ReadBadDataMarks(new List<long>() { subjectChannelId }, startTime, endTime);
        }

        /// <summary>
        /// This reads any overlapping bad data marks from the database.
        /// </summary>
        /// <param name="subjectChannelIds">The subject channel ids</param>
        /// <param name="startTime">Start time</param>
        /// <param name="endTime">End time</param>
        /// <returns>The bad data marks over that time, containing start and end DateTimes, and the
        /// annotation (string, can be empty), and whether or not the mark makes the times wrong, and whether or not the start time or end time
        /// are inclusive of the given startTime and endTime</returns>
        public IEnumerable<MarksBdm> ReadBadDataMarks(IEnumerable<long> subjectChannelIds, DateTime startTime, DateTime endTime)
        {
            // Get all of the subjects and their channels
            if (subjectChannelIds == null)
                throw new ArgumentNullException("Not enough info");

            var keyValPairs = GetSubjectAndChannelsFromSubjectChannelIds(subjectChannelIds);

            var retList = new List<MarksBdm>();

            foreach (var subjKey in keyValPairs.Keys)
                retList.AddRange(Shards[subjKey].ReadBadDataMarks(keyValPairs[subjKey], startTime, endTime));

            return retList;
        }

        /// <summary>
        /// This adds an experiment event
        /// </summary>
        /// <param name="subjectId">The subject id</param>
        /// <param name="eventIndex">The index of the event</param>
        /// <param name="eventName">The name of the event</param>
        /// <param name="time">The time of the event</param>
        public void AddEvent(long subjectId, int eventIndex, string eventName, DateTime time)
        {
            GetSubjectShard(subjectId).AddEvent(eventIndex, eventName, time);
        }

        /// <summary>
        /// This adds an experiment event
        /// </summary>
        /// <param name="subject">The subject</param>
        /// <param name="eventIndex">The index of the event</param>
        /// <param name="eventName">The name of the event</param>
        /// <param name="time">The time of the event</param>
        public void AddEvent(Subject subject, int eventIndex, string eventName, DateTime time)
        {
            GetSubjectShard(subject).AddEvent(eventIndex, eventName, time);
        }

        /// <summary>
        /// This deletes events from the database
        /// </summary>
        /// <param name="subjectId">The subject id</param>
        /// <param name="startTime">The start time of the deletion</param>
        public void DeleteEvents(long subjectId, DateTime startTime)
        {
            // Using DateTime.MaxValue as the end deletes every event from startTime onward.
            GetSubjectShard(subjectId).DeleteEvents(startTime, DateTime.MaxValue);
        }

        /// <summary>
        /// This deletes events from the database
        /// </summary>
        /// <param name="subject">The subject</param>
        /// <param name="startTime">The start time of the deletion</param>
        public void DeleteEvents(Subject subject, DateTime startTime)
        {
            GetSubjectShard(subject).DeleteEvents(startTime, DateTime.MaxValue);
        }

        /// <summary>
        /// This deletes events from the database
        /// </summary>
        /// <param name="subjectId">The subject id</param>
        /// <param name="startTime">The start time of the deletion (Inclusive)</param>
        /// <param name="endTime">The end time of the deletion (Exclusive)</param>
        public void DeleteEvents(long subjectId, DateTime startTime, DateTime endTime)
        {
            GetSubjectShard(subjectId).DeleteEvents(startTime, endTime);
        }

        /// <summary>
        /// This deletes events from the database
        /// </summary>
        /// <param name="subject">The subject</param>
        /// <param name="startTime">The start time of the deletion (Inclusive)</param>
        /// <param name="endTime">The end time of the deletion (Exclusive)</param>
        public void DeleteEvents(Subject subject, DateTime startTime, DateTime endTime)
        {
            GetSubjectShard(subject).DeleteEvents(startTime, endTime);
        }

        /// <summary>
        /// This loads the lights on and lights off marks
        /// </summary>
        /// <param name="startTime">The time to start loading from (Inclusive)</param>
        /// <param name="endTime">The time to end loading (Exlcusive)</param>
        public IEnumerable<MarksEvent> ReadEvents(DateTime startTime, DateTime endTime)
        {
            // The cast selects the list overload over the single-id one. Null there means all
            // shards.
            return ReadEvents((IEnumerable<long>)null, startTime, endTime);
        }

        /// <summary>
        /// This loads the lights on and lights off marks
        /// </summary>
        /// <param name="subjectId">The subject id</param>
        /// <param name="startTime">The time to start loading from (Inclusive)</param>
        /// <param name="endTime">The time to end loading (Exlcusive)</param>
        public IEnumerable<MarksEvent> ReadEvents(long subjectId, DateTime startTime, DateTime endTime)
        {
            IEnumerable<MarksEvent> retList = ReadEvents(new long[] { subjectId }, startTime, endTime);

            return retList;
        }

        /// <summary>
        /// This loads the lights on and lights off marks
        /// </summary>
        /// <param name="subjectIds">The subject id</param>
        /// <param name="startTime">The time to start loading from (Inclusive)</param>
        /// <param name="endTime">The time to end loading (Exlcusive)</param>
        public IEnumerable<MarksEvent> ReadEvents(IEnumerable<long> subjectIds, DateTime startTime, DateTime endTime)
        {
            List<MarksEvent> retList = new List<MarksEvent>();

            // A null list reads every shard. A subject id with no shard throws
            // KeyNotFoundException.
            foreach (var subjId in subjectIds ?? Shards.Keys)
                retList.AddRange(Shards[subjId].ReadEvents(startTime, endTime));

            return retList.AsEnumerable();
        }

        /// <summary>
        /// Inserts a new note into the database.
        /// </summary>
        /// <param name="subjectChannelId">The subject channel id from whom the note is from</param>
        /// <param name="time">The time of the note</param>
        /// <param name="text">The note text</param>
        /// <param name="newNote">True if this is the first note inserted at this location, false otherwise.</param>
        /// <param name="changeNote">True if this new note is a duplicate of another note inserted after it, false otherwise.</param>
        /// <param name="userName">The user that made this note</param>
        /// <param name="createdTime">The time this note was made in the real-world</param>
        public void InsertNote(long subjectChannelId, DateTime time, string text, bool newNote, bool changeNote, string userName, string createdTime)
        {
            GetSubjectChannelShard(subjectChannelId).InsertNote(subjectChannelId, time, text, newNote, changeNote, userName, createdTime);
        }

        /// <summary>
        /// Inserts a new note into the database.
        /// </summary>
        /// <param name="subjectChannel">The subject channel from who the note is from</param>
        /// <param name="time">The time of the note</param>
        /// <param name="text">The note text</param>
        /// <param name="newNote">True if this is the first note inserted at this location, false otherwise.</param>
        /// <param name="changeNote">True if this new note is a duplicate of another note inserted after it, false otherwise.</param>
        /// <param name="userName">The user that made this note</param>
        /// <param name="createdTime">The time this note was made in the real-world</param>
        public void InsertNote(SubjectChannel subjectChannel, DateTime time, string text, bool newNote, bool changeNote, string userName, string createdTime)
        {
            GetSubjectChannelShard(subjectChannel).InsertNote(subjectChannel.SubjectChannelId, time, text, newNote, changeNote, userName, createdTime);
        }

        /// <summary>
        /// Deletes a note entirely from the database.
        /// </summary>
        /// <param name="subjectChannelId">The subject channel id from who the note is from</param>
        /// <param name="startTime">The start time of the deletion. (Inclusive)</param>
        /// <param name="endTime">The end time of the deletion. (Inclusive)</param>
        public void DeleteNotes(long subjectChannelId, DateTime startTime, DateTime endTime)
        {
            GetSubjectChannelShard(subjectChannelId).DeleteNotes(subjectChannelId, startTime, endTime);
        }

        /// <summary>
        /// Deletes a note entirely from the database.
        /// </summary>
        /// <param name="subjectChannel">The subject channel from who the note is from</param>
        /// <param name="startTime">The start time of the deletion. (Inclusive)</param>
        /// <param name="endTime">The end time of the deletion. (Inclusive)</param>
        public void DeleteNotes(SubjectChannel subjectChannel, DateTime startTime, DateTime endTime)
        {
            GetSubjectChannelShard(subjectChannel).DeleteNotes(subjectChannel.SubjectChannelId, startTime, endTime);
        }

        /// <summary>
        /// Gets notes for a specific time subrange of all subject+channels
        /// </summary>
        /// <param name="startTime">The start time (Inclusive)</param>
        /// <param name="endTime">The end time (Inclusive)</param>
        /// <returns>An enumerable of the notes found</returns>
        public IEnumerable<MarksNote> GetNotes(DateTime startTime, DateTime endTime)
        {
            var retList = new List<MarksNote>();

            var alloptions = Shards.Keys;

            foreach (var subjKey in alloptions)
                retList.AddRange(Shards[subjKey].GetNotes(startTime, endTime));

            return retList;
        }

        /// <summary>
        /// Gets notes for a specific time subrange of all subject+channels
        /// </summary>
        /// <param name="subjectChannelId">The subject channel id from who the note is from</param>
        /// <param name="startTime">The start time (Inclusive)</param>
        /// <param name="endTime">The end time (Inclusive)</param>
        /// <returns>An enumerable of the notes found</returns>
        public IEnumerable<MarksNote> GetNotes(long subjectChannelId, DateTime startTime, DateTime endTime)
        {
            IEnumerable<MarksNote> retVal = GetNotes(new List<long>() { subjectChannelId }, startTime, endTime);

            return retVal;
        }

        /// <summary>
        /// Gets notes for a specific time subrange of all of the given subject+channels
        /// </summary>
        /// <param name="subjectChannelIds">The subject channel ids</param>
        /// <param name="startTime">The start time (Inclusive)</param>
        /// <param name="endTime">The end time (Inclusive)</param>
        /// <returns>An enumerable of the notes found</returns>
        public IEnumerable<MarksNote> GetNotes(IEnumerable<long> subjectChannelIds, DateTime startTime, DateTime endTime)
        {
            // Get all subject Ids

            if (subjectChannelIds == null)
                throw new ArgumentNullException("Not enough info");

            var keyValPairs = GetSubjectAndChannelsFromSubjectChannelIds(subjectChannelIds);

            var retList = new List<MarksNote>();

            foreach (var subjKey in keyValPairs.Keys)
                retList.AddRange(Shards[subjKey].GetNotes(keyValPairs[subjKey], startTime, endTime));

            return retList;
        }

        /// <summary>
        /// This converts all the subject channel ids to a parallelable set of their subjects and subject channels
        /// </summary>
        private Dictionary<long, List<long>> GetSubjectAndChannelsFromSubjectChannelIds(IEnumerable<long> subjectChannelIds)
        {
            // Ids are grouped by subject, so each shard gets a single call with all of its
            // channels.
            var keyValPairs = new Dictionary<long, List<long>>();

            foreach (var subjChanId in subjectChannelIds)
            {
                // Every id must already be in the map, or the indexer throws KeyNotFoundException.
                // Unlike GetSubjectChannelShard, there is no fallback search here. An empty input
                // gives an empty result.
                var subjId = SubjectChannelToSubjectMap[subjChanId];

                if (!keyValPairs.ContainsKey(subjId))
                    keyValPairs.Add(subjId, new List<long>());

                keyValPairs[subjId].Add(subjChanId);
            }

            return keyValPairs;
        }

        /// <summary>
        /// Disposes of multiple marks database resources
        /// </summary>
        public void Dispose()
        {
            // Every shard is disposed and then both maps are cleared. Any call after this fails to
            // find a shard.
            foreach (var db in Shards.Values) db.Dispose();

            Shards.Clear();
            SubjectChannelToSubjectMap.Clear();
        }
    }
}
