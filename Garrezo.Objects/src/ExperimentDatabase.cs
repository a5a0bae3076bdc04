using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace Garrezo.Objects
{
    /// <summary>
    /// The experiment database file (.DravadexExp): the config sections of the experiment, the
    /// protocol and auxiliary files as blobs, and the schema version. Its tables are those of
    /// A.ExperimentConfigDatabase.
    /// </summary>
    internal class ExperimentDatabase : IDisposable
    {
        public const int CurrentSchemaVersion = 3;
        private const string ProtocolFileName = "ProtocolFile";
        private const string ReviewProtocolFileName = "ProtocolFileReview";

        private SQLiteConnection _connection;

        public void CreateDatabase(string path)
        {
            if (File.Exists(path))
                File.Delete(path);
            SQLiteConnection.CreateFile(path);
            Open(path);
            Execute("CREATE TABLE ConfigInfo( ConfigInfoId INTEGER PRIMARY KEY AUTOINCREMENT, ConfigSection TEXT, Metadata TEXT, Payload TEXT, UNIQUE (ConfigSection, Metadata) )");
            Execute("CREATE TABLE BinaryFile( BinaryFileId INTEGER PRIMARY KEY AUTOINCREMENT, FileName TEXT, Payload BLOB, UNIQUE (FileName) )");
            Execute("CREATE TABLE ExpDatabaseInfo( SchemaVersion INTEGER, CreateDate INTEGER)");
            InsertDatabaseInfo();
        }

        public void OpenDatabase(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("Experiment file not found", path);
            Open(path);
        }

        /// <summary>
        /// Opens an existing file; a missing one (Save As) is created, as
        /// A.ExperimentConfigDatabase.OpenOrCreateDatabase does.
        /// </summary>
        public void OpenForWrite(string path)
        {
            if (File.Exists(path))
                OpenDatabase(path);
            else
                CreateDatabase(path);
        }

        /// <summary>
        /// The version of the latest info row; 0 when there is none.
        /// </summary>
        public int GetDatabaseVersion()
        {
            using (var command = new SQLiteCommand("SELECT SchemaVersion FROM ExpDatabaseInfo ORDER BY rowid DESC LIMIT 1", _connection))
            {
                var value = command.ExecuteScalar();
                return value == null || value is DBNull ? 0 : Convert.ToInt32(value);
            }
        }

        public bool IsVersionSupported()
        {
            return GetDatabaseVersion() == CurrentSchemaVersion;
        }

        /// <summary>
        /// The tables of older versions are those of the current one; upgrading stamps the current
        /// version.
        /// </summary>
        public int UpgradeDatabase()
        {
            return InsertDatabaseInfo();
        }

        public IEnumerable<ExperimentConfigSectionData> GetConfigSections()
        {
            var sections = new List<ExperimentConfigSectionData>();
            using (var command = new SQLiteCommand("SELECT ConfigSection, Metadata, Payload FROM ConfigInfo ORDER BY ConfigInfoId", _connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    sections.Add(new ExperimentConfigSectionData
                    {
                        SectionName = reader.IsDBNull(0) ? null : reader.GetString(0),
                        Metadata = reader.IsDBNull(1) ? null : reader.GetString(1),
                        Payload = reader.IsDBNull(2) ? null : reader.GetString(2)
                    });
                }
            }
            return sections;
        }

        public void ClearConfigSections()
        {
            Execute("DELETE FROM ConfigInfo");
        }

        public void WriteConfigSection(string sectionName, string payload)
        {
            using (var command = new SQLiteCommand("INSERT OR REPLACE INTO ConfigInfo (ConfigSection, Metadata, Payload) VALUES (@section, NULL, @payload)", _connection))
            {
                command.Parameters.AddWithValue("@section", sectionName);
                command.Parameters.AddWithValue("@payload", payload);
                command.ExecuteNonQuery();
            }
        }

        public void StoreProtocolFile(string path, bool reviewMode)
        {
            StoreAuxiliaryFile(reviewMode ? ReviewProtocolFileName : ProtocolFileName, path);
        }

        /// <summary>
        /// In review mode the review copy is extracted when there is one, else the acquisition copy.
        /// </summary>
        public void ExtractProtocolFile(string path, bool reviewMode)
        {
            if (!(reviewMode && ExtractAuxiliaryFile(ReviewProtocolFileName, path)))
                ExtractAuxiliaryFile(ProtocolFileName, path);
        }

        public void StoreAuxiliaryFile(string fileName, string path)
        {
            using (var command = new SQLiteCommand("INSERT OR REPLACE INTO BinaryFile (FileName, Payload) VALUES (@fileName, @payload)", _connection))
            {
                command.Parameters.AddWithValue("@fileName", fileName);
                command.Parameters.Add(new SQLiteParameter("@payload", DbType.Binary) { Value = File.ReadAllBytes(path) });
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes nothing and returns false when no blob is stored under the name.
        /// </summary>
        public bool ExtractAuxiliaryFile(string fileName, string path)
        {
            using (var command = new SQLiteCommand("SELECT Payload FROM BinaryFile WHERE FileName = @fileName", _connection))
            {
                command.Parameters.AddWithValue("@fileName", fileName);
                var payload = command.ExecuteScalar() as byte[];
                if (payload == null)
                    return false;
                File.WriteAllBytes(path, payload);
                return true;
            }
        }

        public void Dispose()
        {
            _connection?.Dispose();
            _connection = null;
        }

        private void Open(string path)
        {
            _connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = path }.ToString());
            _connection.Open();
        }

        private int InsertDatabaseInfo()
        {
            using (var command = new SQLiteCommand("INSERT INTO ExpDatabaseInfo (SchemaVersion, CreateDate) VALUES (@version, @createDate)", _connection))
            {
                command.Parameters.AddWithValue("@version", CurrentSchemaVersion);
                command.Parameters.AddWithValue("@createDate", DateTime.Now.Ticks);
                command.ExecuteNonQuery();
            }
            return CurrentSchemaVersion;
        }

        private void Execute(string sql)
        {
            using (var command = new SQLiteCommand(sql, _connection))
                command.ExecuteNonQuery();
        }
    }
}
