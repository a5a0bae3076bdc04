/*
 * Stores an experiment's configuration in a SQLite file as named text sections with optional
 * metadata, alongside stored binary files and a schema-version record. CreateDatabase,
 * OpenDatabase or OpenOrCreateDatabase must run first, because the data methods all work through
 * the one connection field they set, and Dispose releases it. SaveConfigSection writes a section
 * by deleting the row that matches its section and metadata and inserting a fresh one.
 * CreateParameter turns null or empty strings into database NULL for section and file values.
 * ImportConfigFile and ExportConfigFile move all sections to and from a text file whose headers
 * begin with the U+0001 character, and a review flag decides which member of each section pair
 * takes the file's text. Import runs between savepoint calls and rolls back on any exception.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Data.SQLite;
using Garrezo.Objects;
namespace A
{
    /// <summary>
    /// Holds no state besides the connection, so the constants and public methods are everything
    /// other classes use to work with the file.
    /// </summary>
    internal class ExperimentConfigDatabase : IDisposable
    {
        /// <summary>
        /// Schema text for section rows, unique on section plus metadata. SQLite treats NULLs as
        /// distinct in a UNIQUE constraint, so this pair does not block two rows that share a
        /// section and both have NULL metadata.
        /// </summary>
        private const string CreateConfigInfoTableSql = "CREATE TABLE ConfigInfo( ConfigInfoId INTEGER PRIMARY KEY AUTOINCREMENT, ConfigSection TEXT, Metadata TEXT, Payload TEXT, UNIQUE (ConfigSection, Metadata) )";
        /// <summary>
        /// Stores each file's bytes as a BLOB, allowing one row per FileName, with ids assigned
        /// through AUTOINCREMENT.
        /// </summary>
        private const string CreateBinaryFileTableSql = "CREATE TABLE BinaryFile( BinaryFileId INTEGER PRIMARY KEY AUTOINCREMENT, FileName TEXT, Payload BLOB, UNIQUE (FileName) )";
        /// <summary>
        /// Both columns are INTEGER, which holds a 64-bit value such as DateTime.Ticks.
        /// </summary>
        private const string CreateExpDatabaseInfoTableSql = "CREATE TABLE ExpDatabaseInfo( SchemaVersion INTEGER, CreateDate INTEGER)";
        /// <summary>
        /// IsCurrentSchemaVersion compares the stored version with this value. InsertDatabaseInfo
        /// writes the same value, 3, as a literal.
        /// </summary>
        public const int CurrentSchemaVersion = 3;
        /// <summary>
        /// Stays null until a database is created or opened, and becomes null again after Dispose.
        /// Every query method uses it, so each one needs an open database first.
        /// </summary>
        private SQLiteConnection connection;
        /// <summary>
        /// Section-name strings. The two REVIEW names marked public can be used by other classes to
        /// refer to those sections.
        /// </summary>
        private const string GraphSetup3Section = "GRAPH SETUP 3";
        private const string DataReductionSetup2Section = "DATA REDUCTION SETUP 2";
        private const string WindowPositionsSection = "WINDOW POSITIONS";
        private const string WindowPositions2Section = "WINDOW POSITIONS 2";
        public const string GraphSetup3ReviewSection = "GRAPH SETUP 3 REVIEW";
        public const string DataReductionSetup2ReviewSection = "DATA REDUCTION SETUP 2 REVIEW";
        private const string WindowPositionsReviewSection = "WINDOW POSITIONS REVIEW";
        private const string WindowPositions2ReviewSection = "WINDOW POSITIONS 2 REVEIW";
        private const string AdvancedSearchConfigurationSection = "ADVANCED SEARCH CONFIGURATION";
        /// <summary>
        /// Leaves the connection unset. Call CreateDatabase, OpenDatabase or OpenOrCreateDatabase
        /// before any other member except Dispose.
        /// </summary>
        public ExperimentConfigDatabase()
        {
        }
        /// <summary>
        /// True only when the stored version equals CurrentSchemaVersion. A database with no
        /// version row reads as 0, so it reports false.
        /// </summary>
        internal bool IsCurrentSchemaVersion()
        {
            return CurrentSchemaVersion == this.GetSchemaVersion();
        }
        /// <summary>
        /// Reads the first column of the first row the query returns as an Int32. An empty result
        /// leaves the default of 0.
        /// </summary>
        internal int GetSchemaVersion()
        {
            int version = 0;
            using (SQLiteCommand command = this.connection.CreateCommand())
            {
                command.CommandText = c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(56634);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        version = reader.GetInt32(0);
                    }
                }
            }
            return version;
        }
        /// <summary>
        /// Builds one command from two looked-up text pieces and binds two named parameters: the
        /// version 3 and DateTime.Now.Ticks, which comes from the local clock. It returns 3 without
        /// reading anything back, so the result does not reflect what the command did.
        /// </summary>
        private int InsertDatabaseInfo()
        {
            int result;
            using (SQLiteCommand command = this.connection.CreateCommand())
            {
                command.CommandText = c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(56790);
                command.CommandText += c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(56899);
                command.Parameters.AddWithValue(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(16124), 3);
                command.Parameters.AddWithValue(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(16285), DateTime.Now.Ticks);
                command.ExecuteNonQuery();
                result = 3;
            }
            return result;
        }
        /// <summary>
        /// Replaces any file at path with a fresh database. The existence check and delete use the
        /// path as given, before the prefix adjustment below. Then the file is created, the
        /// connection is opened and kept in the field, three schema commands run in order, and
        /// InsertDatabaseInfo runs last.
        /// </summary>
        public void CreateDatabase(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            // Substring(0, 2) needs at least two characters, so a shorter path throws
            // ArgumentOutOfRangeException. When the first two characters equal a looked-up prefix,
            // another looked-up string is put in front, and the adjusted path is used for both
            // CreateFile and the connection string.
            path = ((path.Substring(0, 2) == c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(8316)) ? (c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(8321) + path) : path);
            SQLiteConnection.CreateFile(path);
            this.connection = new SQLiteConnection(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(56942) + path);
            this.connection.Open();
            // One command object is reused and its text is swapped between executions. An
            // exception at any step propagates and leaves the created file and open connection in
            // place.
            using (SQLiteCommand command = this.connection.CreateCommand())
            {
                command.CommandText = c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(56967);
                command.ExecuteNonQuery();
                command.CommandText = c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(57281);
                command.ExecuteNonQuery();
                command.CommandText = c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(57525);
                command.ExecuteNonQuery();
                // Runs after the three schema commands; its return value is ignored here.
                this.InsertDatabaseInfo();
            }
        }
        /// <summary>
        /// Runs InsertDatabaseInfo again on the open database with the current time and returns its
        /// literal 3.
        /// </summary>
        public int UpdateSchemaVersion()
        {
            return this.InsertDatabaseInfo();
        }
        /// <summary>
        /// Opens the file without checking that it exists and without creating tables. The same
        /// two-character prefix rule as CreateDatabase applies, and the new connection is assigned
        /// to the field.
        /// </summary>
        public void OpenDatabase(string path)
        {
            path = ((path.Substring(0, 2) == c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(8316)) ? (c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(8321) + path) : path);
            this.connection = new SQLiteConnection(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(56942) + path);
            this.connection.Open();
        }
        /// <summary>
        /// Branches on File.Exists for the path exactly as passed. An existing file is opened
        /// untouched and a missing one goes through CreateDatabase.
        /// </summary>
        public void OpenOrCreateDatabase(string path)
        {
            if (File.Exists(path))
            {
                this.OpenDatabase(path);
                return;
            }
            this.CreateDatabase(path);
        }
        /// <summary>
        /// Executes one looked-up statement on the shared connection and keeps no transaction
        /// object. CommitTransaction runs a different looked-up statement in the same way.
        /// </summary>
        public void BeginTransaction()
        {
            using (SQLiteCommand command = new SQLiteCommand(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(57671), this.connection))
            {
                command.ExecuteNonQuery();
            }
        }
        public void CommitTransaction()
        {
            using (SQLiteCommand command = new SQLiteCommand(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(57716), this.connection))
            {
                command.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Shorthand that stores the section with null metadata, which CreateParameter binds as
        /// NULL.
        /// </summary>
        public void SaveConfigSection(string sectionName,
            string payload)
        {
            this.SaveConfigSection(sectionName, null, payload);
        }
        /// <summary>
        /// A null section name throws ArgumentException before any database work. Otherwise
        /// DeleteConfigSection removes rows matching this section and metadata, and a new row is
        /// inserted. Empty metadata or payload is bound as NULL, the same as null, so
        /// GetConfigSection later returns null for either.
        /// </summary>
        public void SaveConfigSection(string sectionName,
            string metadata, string payload)
        {
            if (sectionName == null)
            {
                throw new ArgumentException(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(57761), c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(57840));
            }
            this.DeleteConfigSection(sectionName, metadata);
            using (SQLiteCommand command = this.connection.CreateCommand())
            {
                // The three parameter names are shared with GetConfigSection and
                // DeleteConfigSection, and the payload name is also used for the BLOB in
                // SaveBinaryFile.
                command.CommandText = c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(57855);
                command.Parameters.Add(
                    this.CreateParameter(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58069),
                    sectionName));
                command.Parameters.Add(
                    this.CreateParameter(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58086),
                    metadata));
                command.Parameters.Add(
                    this.CreateParameter(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58105),
                    payload));
                command.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Returns the first row the query yields for the section, or null when none matches; any
        /// further rows are not read. Column 0 is read as a non-null section name, and NULL in
        /// columns 1 or 2 becomes null metadata or payload.
        /// </summary>
        public ExperimentConfigSectionData GetConfigSection(string sectionName)
        {
            using (SQLiteCommand command = new SQLiteCommand(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58122),
                this.connection))
            {
                command.Parameters.Add(
                    this.CreateParameter(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58069),
                    sectionName));
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return new ExperimentConfigSectionData
                        {
                            SectionName = reader.GetString(0),
                            Metadata = (reader.IsDBNull(1) ? null : reader.GetString(1)),
                            Payload = (reader.IsDBNull(2) ? null : reader.GetString(2))
                        };
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Binds both section and metadata on every call, and null or empty metadata goes in as
        /// NULL. For one looked-up section name, an extra looked-up clause is appended to the base
        /// text before the command is built.
        /// </summary>
        public void DeleteConfigSection(string sectionName, string metadata)
        {
            string text = c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58296);
            if (sectionName == c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58403))
            {
                text += c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58418);
            }
            using (SQLiteCommand command = new SQLiteCommand(text, this.connection))
            {
                command.Parameters.Add(
                    this.CreateParameter(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58069),
                    sectionName));
                command.Parameters.Add(
                    this.CreateParameter(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58086),
                    metadata));
                command.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// An iterator, so the command and reader are created only when enumeration starts. They
        /// are disposed when it finishes or the enumerator is disposed, which keeps the reader open
        /// while the caller handles each item. Each row becomes a new object with the same column
        /// mapping as GetConfigSection.
        /// </summary>
        public IEnumerable<ExperimentConfigSectionData> GetAllConfigSections()
        {
            string text = c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(68946);
            using (SQLiteCommand command = new SQLiteCommand(text, this.connection))
            {
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return new ExperimentConfigSectionData
                        {
                            SectionName = reader.GetString(0),
                            Metadata = (reader.IsDBNull(1) ? null : reader.GetString(1)),
                            Payload = (reader.IsDBNull(2) ? null : reader.GetString(2))
                        };
                    }
                }
            }
        }
        /// <summary>
        /// Loads sections from a text file. It first records the current payloads of six named
        /// sections, then sets a savepoint and parses the file. Any exception rolls back to the
        /// savepoint and rethrows, and success releases it. The review flag decides which member of
        /// each of four section pairs receives the file's text and which is rewritten with its
        /// earlier value.
        /// </summary>
        public void ImportConfigFile(string path, bool review)
        {
            try
            {
                // Empty string is the fallback when a section is absent, and CreateParameter
                // stores it as NULL if it is saved back.
                string graphSetup = string.Empty;
                string dataReductionSetup = string.Empty;
                string windowPositions = string.Empty;
                string windowPositionsReview = string.Empty;
                string windowPositions2 = string.Empty;
                string windowPositions2Review = string.Empty;
                // This runs before the savepoint and before any write, so these locals keep the
                // values from before the import even after the parsing loop rewrites those rows.
                // The enumeration also runs to its end here, closing its reader before writes
                // begin.
                foreach (ExperimentConfigSectionData current in this.GetAllConfigSections())
                {
                    string sectionName = current.SectionName;
                    if (sectionName == c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58469))
                    {
                        graphSetup = current.Payload;
                    }
                    else if (sectionName == c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58496))
                    {
                        dataReductionSetup = current.Payload;
                    }
                    else if (sectionName == c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58541))
                    {
                        windowPositions = current.Payload;
                    }
                    else if (sectionName == c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58574))
                    {
                        windowPositionsReview = current.Payload;
                    }
                    else if (sectionName == c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58621))
                    {
                        windowPositions2 = current.Payload;
                    }
                    else if (sectionName == c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58658))
                    {
                        windowPositions2Review = current.Payload;
                    }
                }
                this.CreateSavepoint(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58709));
                string section = null;
                string metadata = null;
                // State for the section being read: set by a header line and flushed at the next
                // header or at end of file.
                string payload = "";
                using (StreamReader streamReader = new StreamReader(path, Encoding.ASCII))
                {
                    string line;
                    do
                    {
                        line = streamReader.ReadLine();
                        // A header is a line whose first character is U+0001. End of file (null)
                        // also flushes, so the last section is saved. An empty line is not a
                        // header and adds a blank line to the payload.
                        if (line == null || (line.Length > 0 && line[0] == '\u0001'))
                        {
                            // Section is null before the first header, so body lines above it are
                            // gathered into payload and then dropped by the reset below.
                            if (section != null)
                            {
                                // For each of the four pairs, review true saves the recorded value
                                // under the plain name and the file's text under its partner.
                                // Review false saves the file's text under the plain name and
                                // resaves the partner, taking its value from
                                // Experiment.CurrExperiment for the first two pairs and from the
                                // recorded values for the two window pairs. Both saves use the
                                // header's metadata.
                                if (section == c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58469))
                                {
                                    if (review)
                                    {
                                        this.SaveConfigSection(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58469), metadata, graphSetup);
                                        this.SaveConfigSection(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58789), metadata, payload);
                                    }
                                    else
                                    {
                                        this.SaveConfigSection(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58469), metadata, payload);
                                        this.SaveConfigSection(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58789), metadata, Experiment.CurrExperiment.GraphSetup3ReviewConfigSection);
                                    }
                                }
                                else if (section == c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58496))
                                {
                                    if (review)
                                    {
                                        this.SaveConfigSection(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58496), metadata, dataReductionSetup);
                                        this.SaveConfigSection(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58830), metadata, payload);
                                    }
                                    else
                                    {
                                        this.SaveConfigSection(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58496), metadata, payload);
                                        this.SaveConfigSection(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58830), metadata, Experiment.CurrExperiment.DataReductionSetupReviewConfigSection);
                                    }
                                }
                                else if (section == c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58541))
                                {
                                    if (review)
                                    {
                                        this.SaveConfigSection(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58541), metadata, windowPositions);
                                        this.SaveConfigSection(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58574), metadata, payload);
                                    }
                                    else
                                    {
                                        this.SaveConfigSection(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58541), metadata, payload);
                                        this.SaveConfigSection(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58574), metadata, windowPositionsReview);
                                    }
                                }
                                else if (section == c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58621))
                                {
                                    if (review)
                                    {
                                        this.SaveConfigSection(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58621), metadata, windowPositions2);
                                        this.SaveConfigSection(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58658), metadata, payload);
                                    }
                                    else
                                    {
                                        this.SaveConfigSection(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58621), metadata, payload);
                                        this.SaveConfigSection(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58658), metadata, windowPositions2Review);
                                    }
                                }
                                else if (section != c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58730))
                                {
                                    this.SaveConfigSection(section, metadata, payload);
                                }
                            }
                            section = null;
                            metadata = null;
                            payload = "";
                            // At end of file, continue jumps to the loop test, which sees null and
                            // ends the loop.
                            if (line == null)
                            {
                                continue;
                            }
                            int colon = line.IndexOf(':');
                            if (colon <= 1)
                            {
                                throw new Exception(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58889) + line + c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58982));
                            }
                            section = line.Substring(1, colon - 1);
                            if (colon < line.Length - 1)
                            {
                                metadata = line.Substring(colon + 1);
                            }
                        }
                        else
                        {
                            // Each body line is appended with Environment.NewLine, so a stored
                            // payload always ends with a newline. With CRLF newlines, body lines a
                            // and b give a\r\nb\r\n.
                            payload = payload + line + Environment.NewLine;
                        }
                    }
                    while (line != null);
                }
            }
            catch (Exception)
            {
                // RollbackToSavepoint also runs the release command, so the savepoint is removed
                // on both paths. The bare throw keeps the original stack trace.
                this.RollbackToSavepoint(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58709));
                throw;
            }
            // Reached only when the whole file was read and every section saved.
            this.ReleaseSavepoint(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58709));
        }
        /// <summary>
        /// Writes every stored section except the four review names to path, in the format
        /// ImportConfigFile reads, replacing any existing file. With review set, each of the four
        /// plain sections is written with its review partner's payload when that payload is
        /// non-empty. Importing the file with review true then puts that text back under the review
        /// names, since both methods pair the same names.
        /// </summary>
        public void ExportConfigFile(string path, bool review)
        {
            // Encoding.ASCII writes any character outside that range as '?'.
            using (StreamWriter streamWriter = new StreamWriter(path,
                false, Encoding.ASCII))
            {
                string graphSetupReview = string.Empty;
                string dataReductionSetupReview = string.Empty;
                string windowPositionsReview = string.Empty;
                string windowPositions2Review = string.Empty;
                // Without review these stay empty, so the substitution below never applies.
                if (review)
                {
                    foreach (ExperimentConfigSectionData current in
                        this.GetAllConfigSections())
                    {
                        string sectionName = current.SectionName;
                        if (sectionName == c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58789))
                        {
                            graphSetupReview = current.Payload;
                        }
                        else if (sectionName == c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58830))
                        {
                            dataReductionSetupReview = current.Payload;
                        }
                        else if (sectionName == c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58574))
                        {
                            windowPositionsReview = current.Payload;
                        }
                        else if (sectionName == c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58658))
                        {
                            windowPositions2Review = current.Payload;
                        }
                    }
                }
                // A separate second enumeration, which runs the query again.
                foreach (ExperimentConfigSectionData current2 in
                    this.GetAllConfigSections())
                {
                    // The four review sections never get headers of their own. Their text reaches
                    // the file only through the substitution below, and only in review mode.
                    if (!current2.SectionName.Equals(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58789)))
                    {
                        if (!current2.SectionName.Equals(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58830)))
                        {
                            if (!current2.SectionName.Equals(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58574)))
                            {
                                if (!current2.SectionName.Equals(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58658)))
                                {
                                    // Empty metadata gives a header that ends at the colon, which
                                    // import reads back as null metadata.
                                    streamWriter.Write('\u0001');
                                    streamWriter.Write(current2.SectionName);
                                    streamWriter.Write(':');
                                    if (!string.IsNullOrEmpty(current2.Metadata))
                                    {
                                        streamWriter.Write(current2.Metadata);
                                    }
                                    streamWriter.WriteLine();
                                    // A NULL payload produces a header with no body lines, and the
                                    // review substitution is skipped as well, even if a review
                                    // text exists.
                                    if (current2.Payload != null)
                                    {
                                        string sectionName = current2.SectionName;
                                        string text = current2.Payload;
                                        if (sectionName == c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58469))
                                        {
                                            if (!string.IsNullOrEmpty(graphSetupReview))
                                            {
                                                text = graphSetupReview;
                                            }
                                        }
                                        else if (sectionName == c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58496))
                                        {
                                            if (!string.IsNullOrEmpty(dataReductionSetupReview))
                                            {
                                                text = dataReductionSetupReview;
                                            }
                                        }
                                        else if (sectionName == c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58541))
                                        {
                                            if (!string.IsNullOrEmpty(windowPositionsReview))
                                            {
                                                text = windowPositionsReview;
                                            }
                                        }
                                        else if (sectionName == c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58621))
                                        {
                                            if (!string.IsNullOrEmpty(windowPositions2Review))
                                            {
                                                text = windowPositions2Review;
                                            }
                                        }
                                        streamWriter.Write(text);
                                        // A newline is added only when the text lacks one at its
                                        // end, so payloads stored by ImportConfigFile, which
                                        // already end in Environment.NewLine, get no extra blank
                                        // line.
                                        if (!text.EndsWith(Environment.NewLine))
                                        {
                                            streamWriter.WriteLine();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Writes by file name. A scalar lookup finds an existing id, then the whole file at path
        /// is read into memory and either updates that row's payload or inserts a new row with name
        /// and payload. ExecuteScalar gives null when nothing matches, and only a long counts as an
        /// id, so NULL or any other type goes to the insert. A missing file throws from
        /// ReadAllBytes before either write.
        /// </summary>
        public void SaveBinaryFile(string fileName, string path)
        {
            long? num = default(long?);
            using (SQLiteCommand command = new SQLiteCommand(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58987), this.connection))
            {
                command.Parameters.Add(
                    this.CreateParameter(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(59112),
                    fileName));
                object obj = command.ExecuteScalar();
                if (obj is long)
                {
                    num = new long?((long)obj);
                }
            }
            if (num != null)
            {
                using (SQLiteCommand updateCommand = new SQLiteCommand(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(59131),
                    this.connection))
                {
                    updateCommand.Parameters.Add(
                        this.CreateParameter(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(6429), num.Value));
                    updateCommand.Parameters.Add(this.CreateParameter(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58105),
                        File.ReadAllBytes(path)));
                    updateCommand.ExecuteNonQuery();
                    return;
                }
            }
            // Reached only when no id was found, because the update branch returns first.
            using (SQLiteCommand insertCommand = new SQLiteCommand(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(59263),
                this.connection))
            {
                insertCommand.Parameters.Add(
                    this.CreateParameter(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(59112),
                    fileName));
                insertCommand.Parameters.Add(
                    this.CreateParameter(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(58105),
                    File.ReadAllBytes(path)));
                insertCommand.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Writes the stored bytes to path, overwriting any file there. When no row matches or the
        /// value is not a byte array, as with NULL, nothing is written and no error is raised, so
        /// an existing file at path is left unchanged.
        /// </summary>
        public void ExtractBinaryFile(string fileName,
            string path)
        {
            using (SQLiteCommand command = new SQLiteCommand(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(59405), this.connection))
            {
                command.Parameters.Add(
                    this.CreateParameter(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(59112),
                    fileName));
                byte[] array = command.ExecuteScalar() as byte[];
                if (array != null)
                {
                    File.WriteAllBytes(path, array);
                }
            }
        }
        /// <summary>
        /// Null and empty strings both become DBNull, so this helper never stores an empty string.
        /// Byte arrays get DbType.Binary explicitly, and other values let SQLiteParameter infer
        /// their type. An empty byte array is not treated as empty and still binds as Binary.
        /// </summary>
        private SQLiteParameter CreateParameter(string name, object value)
        {
            if (value == null)
            {
                return new SQLiteParameter(name, DBNull.Value);
            }
            if (value is string && string.IsNullOrEmpty((string)value))
            {
                return new SQLiteParameter(name, DBNull.Value);
            }
            if (value is byte[])
            {
                return new SQLiteParameter(name, System.Data.DbType.Binary)
                {
                    Value = value
                };
            }
            return new SQLiteParameter(name, value);
        }
        /// <summary>
        /// The name is appended to the command text rather than bound as a parameter. Its only
        /// caller, ImportConfigFile, passes one looked-up name.
        /// </summary>
        private void CreateSavepoint(string name)
        {
            using (SQLiteCommand command = new SQLiteCommand(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(16313)
                + name, this.connection))
            {
                command.ExecuteNonQuery();
            }
        }
        private void ReleaseSavepoint(string name)
        {
            using (SQLiteCommand command = new SQLiteCommand(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(16334) + 
                name, this.connection))
            {
                command.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Runs the rollback command, then the same release command that ReleaseSavepoint builds,
        /// so a failed import ends with the same release as a successful one.
        /// </summary>
        private void RollbackToSavepoint(string name)
        {
            using (SQLiteCommand command = new SQLiteCommand(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(59520) + name, 
                this.connection))
            {
                command.ExecuteNonQuery();
            }
            using (SQLiteCommand releaseCommand = new SQLiteCommand(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(16334) + 
                name, this.connection))
            {
                releaseCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A second call does nothing because the null check skips it, and the field is cleared
        /// either way. Later calls need CreateDatabase or OpenDatabase first.
        /// </summary>
        public void Dispose()
        {
            if (null != this.connection)
            {
                this.connection.Dispose();
            }
            this.connection = null;
        }
    }
}
