/*
 * Creates a new SQLite database file, builds its starting schema and fills it with its first rows
 * inside one transaction on the static SqliteDatabase connection. It first records when, in which
 * time zone and by whom the file was created. It then creates the tables and interleaves them with
 * AddSetting calls, so those calls must come after the connection is opened and the transaction
 * has begun. It ends by writing 188 rows into _tmpColumns from four parallel lookup arrays and
 * committing; any exception is logged and rethrown to the caller.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using Garrezo.Logger;

namespace Garrezo.Objects
{
	public partial class GarrezoDatabase
	{
		protected static void CreateDb(string dbName)
		{
			int number;
			
			try
			{
				// With these System.Data.SQLite connection-string keys, DateTime values are
				// written as ISO8601 text and read back with DateTimeKind.Local; the connection is
				// kept in the static field for later calls, including AddSetting.
				SqliteDatabase = new SQLiteConnection($"Data Source={dbName}; Version=3;DateTimeKind=Local;DateTimeFormat=ISO8601");
				SqliteDatabase.Open();
				
				// A transaction is begun here and committed at the end of this method, so the
				// connection the caller opens next sees the new tables.
				number = SqliteDatabase.ExecuteNonQuery("BEGIN TRANSACTION; PRAGMA foreign_keys = 'false';");
				
				// Parameters are bound by name to @cTime, @cTz and @cUid, so the names here must
				// match the placeholders in the insert below; cTime is local time, which matches
				// DateTimeKind=Local.
				var parameters = new DbParameter[]
					{
						SqliteDatabase.CreateParameter("cTime", DateTime.Now),
						SqliteDatabase.CreateParameter("cTz", $"{TimeZoneInfo.Local.Id}"),
						SqliteDatabase.CreateParameter("cUid", Environment.UserName)
					};
				
				// _info holds a single row describing the creation of the file.
				number = SqliteDatabase.ExecuteNonQuery("CREATE TABLE _info (cTime datetime NOT NULL, cTz text NOT NULL, cUid text NOT NULL)");
				number = SqliteDatabase.ExecuteNonQuery(CommandType.Text, "insert into _info (cTime, cTz, cUid) VALUES(@cTime, @cTz, @cUid)", parameters);
				number = SqliteDatabase.ExecuteNonQuery("CREATE TABLE _detail (    cRedId integer  NOT NULL,    cKey text  NOT NULL,    cValue text  NOT NULL ); ");
				// cRedId is autoincrement here, unlike in _detail, which has no key at all.
				number = SqliteDatabase.ExecuteNonQuery($"CREATE TABLE _setting (    cRedId integer  NOT NULL primary key autoincrement,    cKey text  NOT NULL,    cValue text  NULL)");
				
				// Only {0} is replaced by string.Format, so adding a literal brace here would break
				// the format call.
				string sql = string.Format("CREATE TABLE Settings (cRedId integer  NOT NULL primary key autoincrement,    cName text NOT NULL,    cValueText text NULL,    cValueInteger int NULL,    cValueFloat decimal(11, 3) NULL,    cValueBoolean int NULL DEFAULT 0,    cValueBinary image  NULL,    cValueBinaryFormat text NULL); insert into Settings (cRedId, cName, cValueText) values (NULL, 'Version', '{0}'); ", CURRENT_DB_VERSION);
				// The Settings text above ends with a semicolon, so appending the Devices
				// statement gives one more separate statement in the same ExecuteNonQuery call.
				sql = sql + "CREATE TABLE Devices (cRedId integer  NOT NULL primary key autoincrement,  cDomainName text NOT NULL, cPart text NOT NULL, cStNum text ,  cRev text NULL, cSn text NOT NULL)";
				SqliteDatabase.ExecuteNonQuery(sql);
				
				SqliteDatabase.ExecuteNonQuery($"CREATE TABLE _tmpColumns (    cRedId integer  NOT NULL primary key autoincrement,    cTable text NOT NULL,    cColumn text,    cOnlyCopyIf text)");
				// Apostrophes in the user name are doubled so the default stays one SQL string
				// literal; a user named O'Neil becomes DEFAULT 'O''Neil'.
				number = SqliteDatabase.ExecuteNonQuery(string.Format("CREATE TABLE Studies (cRedId integer  NOT NULL primary key autoincrement,  cDescription text NOT NULL,  cStudyRevId integer  NULL,  cVersionNum text NULL,cDt datetime DEFAULT CURRENT_TIMESTAMP NOT NULL, cUid  nvarchar(20) DEFAULT '{0}' NOT NULL )", Environment.UserName.Replace("'", "''")));
				// The empty cOnlyCopyIf marks these rows apart from the layout rows written at the
				// end, which always hold a two-part value.
				number = SqliteDatabase.ExecuteNonQuery($"insert into _tmpColumns (cTable, cColumn, cOnlyCopyIf) values ('Studies', 'cUid', '')");
				
				AddSetting("Setting01", ACQ_TYPE_DASTAR_DEMO);
				AddSetting("Setting02", 0);
				AddSetting("Setting03", 0);
				AddSetting("Setting04", 1);
				AddSetting("Setting05", 0);
				AddSetting("Setting06", 100000);
				AddSetting("Setting07", 10000);
				AddSetting("Setting08", "");
				AddSetting("Setting09", "");
				
				// ON DELETE CASCADE declares that deleting a Studies row also deletes the
				// StudySettings rows that point to it.
				SqliteDatabase.ExecuteNonQuery($"CREATE TABLE StudySettings (	cRedId integer NOT NULL primary key autoincrement,	cStudyId integer NOT NULL 	REFERENCES Studies (cRedId) 	ON DELETE CASCADE,	cKey TEXT NOT NULL,	cValueInteger int,	cValueNumber decimal(11, 3),	cValueText TEXT,	cValueDateTime datetime DEFAULT CURRENT_TIMESTAMP,	cValueTimeSpan datetime,	cValueBlob image,	cValueBoolean int)");
				number = SqliteDatabase.ExecuteNonQuery($"insert into _tmpColumns (cTable, cColumn, cOnlyCopyIf) values ('StudySettings', 'cRedId', '')");
				
				AddSetting("Setting10", 0);
				AddSetting("Setting11", 6);
				
				// SQLite accepts a REFERENCES clause naming a table that does not exist yet, so
				// _API can point to Experiments before Experiments is created below.
				number = SqliteDatabase.ExecuteNonQuery($"CREATE TABLE _API (		cRedId integer NOT NULL primary key autoincrement,		cExperimentId integer   REFERENCES Experiments (cRedId)				ON DELETE CASCADE		ON UPDATE CASCADE,		cFlashCardFirmwareType text,		cFlashCardFirmwareVersion decimal(11, 3),		cFlashCardHardwareVersion decimal(11, 3),		cControllerFirmwareVersion decimal(11, 3),		cApiVersion decimal(11, 3) DEFAULT 0		NOT NULL )");
				number = SqliteDatabase.ExecuteNonQuery($"insert into _tmpColumns (cTable, cColumn, cOnlyCopyIf) values ('_API', 'cRedId', '')");
				SqliteDatabase.ExecuteNonQuery($"CREATE TABLE Containers (    cRedId integer  NOT NULL primary key autoincrement,    cKey text  NOT NULL,    cRev integer  NOT NULL,    cTypDisplayName text  NOT NULL,    cRevDisplayName text  NOT NULL,    cTp1 text ,    cTp2 text ,    cTp3 text ,    cTp4 text ,    cDesg text  NOT NULL,    cExcl text  NOT NULL,    cMethodConfig text ,    cDriver text ,    cValidationMeth text )");
				number = SqliteDatabase.ExecuteNonQuery($"insert into _tmpColumns (cTable, cColumn, cOnlyCopyIf) values ('Containers', 'cRedId', '')");
				// Containers is created before this table; ON DELETE RESTRICT declares that a
				// container still used by an experiment cannot be deleted, and ON DELETE SET NULL
				// declares that deleting a scale set clears cScaleSetId instead.
				SqliteDatabase.ExecuteNonQuery($"CREATE TABLE Experiments ( cRedId integer NOT NULL primary key autoincrement,  cDescription text NOT NULL,  cTyp int NOT NULL,  cStudyId integer NOT NULL  REFERENCES Studies (cRedId) 	ON DELETE CASCADE 	ON UPDATE CASCADE,  cContainerRevId integer  NOT NULL 	REFERENCES Containers (cRedId) 		ON DELETE RESTRICT 		ON UPDATE CASCADE,  cChannelStart int DEFAULT 1 NOT NULL,  cChannelEnd int DEFAULT 99999 NOT NULL,  cStartDt datetime DEFAULT CURRENT_TIMESTAMP NOT NULL,  cStopDt datetime,  cScaleSetId integer 	REFERENCES ScaleSets (cRedId) 		ON DELETE SET NULL 		ON UPDATE CASCADE,  cGroupIntervalCountCompleted int,  cUid nvarchar(20) NOT NULL,  cProcessedState int DEFAULT 0 null,  cCohortSeqNo int NOT NULL )");
				number = SqliteDatabase.ExecuteNonQuery($"insert into _tmpColumns (cTable, cColumn, cOnlyCopyIf) values ('Experiments', 'cRedId', '')");
				
				AddSetting("Setting12", 760);
				AddSetting("Setting13", 1);
				AddSetting("Setting14", "SettingValue");
				AddSetting("Setting15", "Containers");
				AddSetting("Setting16", Environment.CurrentDirectory);
				AddSetting("Setting17", 3);
				AddSetting("Setting18", 2);
				AddSetting("Setting19", 1);
				AddSetting("Setting20", 50);
				AddSetting("Setting21", 1);
				AddSetting("Setting22", 0);
				
				number = SqliteDatabase.ExecuteNonQuery($"CREATE TABLE Bins ( cRedId integer  NOT NULL primary key autoincrement,  cExperimentId integer NOT NULL 	REFERENCES Experiments (cRedId) 		ON DELETE CASCADE 		ON UPDATE CASCADE,  iBinNum int,  iGroupCount bigint,  iGroupStartNum bigint,  iGroupEndNum bigint,  tsGroupStart datetime DEFAULT CURRENT_TIMESTAMP NOT NULL,  tsGroupEnd datetime DEFAULT CURRENT_TIMESTAMP NOT NULL,  decGroupMaxRate decimal(11, 3) NULL,  decGroupMeanRate decimal(11, 3) NULL,  decGroupMinRate decimal(11, 3),  cFlag char DEFAULT 'N' null)");
				
				// {0} takes the table name, {3} the column name, and {1} and {2} are joined with a
				// semicolon into cOnlyCopyIf. Because the arguments are passed in the order 0, 1,
				// 2, 3, the slots are used out of order.
				string layoutSql = "insert into _tmpColumns (cTable, cColumn, cOnlyCopyIf) values ('{0}', '{3}', '{1};{2}')";
				
				// Each name matches, by index, one row of layoutWidths.
				string[] layoutNames = { "Containers", "Layout2", "Layout3", "Layout4" };
				
				// There are 47 column names, and layoutOrder and every layoutWidths row also have
				// 47 entries; the loop below indexes all three by the same column, so a shorter
				// array would throw IndexOutOfRangeException.
				string[] layoutColumns =
					{
						"cRev", "cType", "cPlatformPIC", "cIntervalStartDelay", "cGroupItemCount", "cGroupIntervalCount",
						"cUtcStartTime", "cUtcStopTime", "cSampleRateHz", "cDescription", "cAddressFilterString", "cDataFilterString",
						"cExclude", "cColumn14", "cColumn15", "cColumn16", "cColumn17", "cColumn18",
						"cColumn19", "cColumn20", "cColumn21", "cColumn22", "cColumn23", "cColumn24",
						"cColumn25", "cColumn26", "cColumn27", "cColumn28", "cColumn29", "cColumn30",
						"cColumn31", "cColumn32", "cColumn33", "cColumn34", "cColumn35", "cColumn36",
						"cColumn37", "cColumn38", "cColumn39", "cColumn40", "cColumn41", "cColumn42",
						"cColumn43", "cColumn44", "cColumn45", "cColumn46", "cColumn47"
					};
				
				// Indexes 12 to 25 carry 0 to 13; every other position holds -1.
				int[] layoutOrder =
					{
						-1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1,
						0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13,
						-1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1
					};
				
				int[][] layoutWidths =
					{
						new[] { 85, 0, 2400, 100, 70, 10, -2600, -237560, 6180, 0, 0, 0, 20, 300, 15, 52, 20, 10, 40, 60, 200, 100, 10, 10, 10, 8, 258, 10, 70, 280, 10, 171, 100, 150, 50, 20, 300, 10, 75, 100, 30, 600, 12, 100, 2000, 400, 200 },
						new[] { 85, 0, 2400, 100, 70, 10, -2600, -237560, 6180, 0, 0, 0, 30, 300, 10, 34, 20, 10, 40, 50, 170, 100, 10, 10, 10, 6, 65, 6, 120, 160, 6, 111, 100, 150, 50, 30, 300, 6, 300, 32, 20, 160, 12, 100, 2000, 100, 50 },
						new[] { 85, 0, 250, 100, 70, 10, -350, -237560, 6180, 0, 0, 0, 60, 600, 5, 22, 15, 8, 30, 40, 120, 300, 10, 10, 6, 5, 18, 5, 200, 80, 5, 71, 50, 100, 25, 60, 600, 5, 360, 99990, 999, 9999, 50, 150, 300, 50, 25 },
						new[] { 85, 0, 260, 100, 70, 10, -340, -237560, 6180, 0, 0, 0, 200, 1000, 5, 15, 10, 5, 20, 15, 60, 500, 5, 5, 2, 2, 2, 4, 300, 60, 3, 51, 20, 50, 20, 200, 1000, 4, 600, 99990, 999, 9999, 50, 400, 200, 50, 25 }
					};
				
				// Four names times 47 columns gives 188 insert statements, all inside the open
				// transaction.
				for (int group = 0; group < layoutNames.Length; group++)
				{
					for (int column = 0; column < layoutColumns.Length; column++)
					{
						// For group 0 and column 12 this writes ('Containers', 'cExclude',
						// '0;20'), since layoutOrder[12] is 0 and layoutWidths[0][12] is 20.
						number = SqliteDatabase.ExecuteNonQuery(string.Format(layoutSql, layoutNames[group], layoutOrder[column], layoutWidths[group][column], layoutColumns[column]));
					}
				}
				
				// Nothing is written to the file until this commit, so a failure before it leaves
				// no partly built schema saved.
				number = SqliteDatabase.ExecuteNonQuery("COMMIT TRANSACTION;");
			}
			catch (Exception ex)
			{
				// The message includes the database name and the exception text; throw; then
				// rethrows the original exception with its stack trace intact.
				GarrezoLogger.FatalFormat("Garrezo.DataProvider.CreateDb('{0}') Unexpected exception for DB connection {1}.", dbName, ex.Message);
				throw;
			}
		}
	}
}
