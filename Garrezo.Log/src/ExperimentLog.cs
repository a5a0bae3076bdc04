/*
 * Stores experiment log entries in a SQLite file and reads them back, prints them or exports them
 * to a spreadsheet. Open either opens an existing file, after checking that its VersionInfo row
 * holds the current version, or creates a new file with both tables. Entries are put on a
 * concurrent queue and a background task writes each batch inside one transaction; WriteEntry and
 * FlushQueue block until that write ends. CountChanged fires after an existing file is opened and
 * after each batch. Export streams rows into a new worksheet part of a temporary workbook, then
 * copies that file to the destination.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Garrezo.Log
{
    /// <summary>
    /// Implements both log interfaces over one SQLite connection held in _db. A null _db means
    /// closed: the query provider factory then returns null, and writing, queueing or querying
    /// throw.
    /// </summary>
    public sealed class ExperimentLog : IExperimentLog, IMasterExperimentLog
    {
        public ExperimentLog ()
        {
        }

        public event EventHandler CountChanged;

        /// <summary>
        /// Maps null and DBNull to default(T), so a NULL text column reads back as a null string.
        /// Any other value is cast directly, so a stored value of a different type throws
        /// InvalidCastException.
        /// </summary>
        public static T ValidateReaderColumn <T> (object readerOutput)
        {
            return readerOutput == null || readerOutput is DBNull ? default(T) : (T)readerOutput;
        }

        #region CONSTANTS

        /// <summary>
        /// Written into VersionInfo when a file is created and compared when one is opened.
        /// Changing it makes every existing file fail to open with a version mismatch.
        /// </summary>
        private const int ExperimentLogVersion = 1;

        private SQLiteConnection _db;

        private const string SqlVersionInfoTable =
            "CREATE TABLE VersionInfo(" +
            " VersionInfoId INTEGER PRIMARY KEY AUTOINCREMENT," +
            " VersionNumber INTEGER)";

        /// <summary>
        /// Time holds DateTime ticks in UTC, as written by WriteEntries, and GetEntries converts
        /// them back to local time.
        /// </summary>
        private const string SqlExperimentLogEntriesTable =
            "CREATE TABLE ExperimentLogEntries(" +
            " LogEntryId INTEGER PRIMARY KEY AUTOINCREMENT," +
            " Time LONG," +
            " Origin TEXT," +
            " User TEXT," +
            " ComputerName TEXT," +
            " Description TEXT," +
            " ChangeFrom TEXT," +
            " ChangeTo TEXT)";
        #endregion CONSTANTS

        #region UI PRINT
        /// <summary>
        /// Print treats a return value of zero or less from the open call as failure. It treats a
        /// positive return from the string call as the start of a new page.
        /// </summary>
        [DllImport("hardcopy.dll", CharSet = CharSet.Ansi)]
        private static extern int HARDCOPY_TextPrintOpen (string printName, string header);

        [DllImport("hardcopy.dll")]
        private static extern int HARDCOPY_TextPrintHeaderFooter ();

        [DllImport("hardcopy.dll", CharSet = CharSet.Ansi)]
        private static extern int HARDCOPY_TextPrintString (string text, int style);

        [DllImport("hardcopy.dll")]
        private static extern void HARDCOPY_TextPrintClose ();

        private const int FontBold = 1;
        private const int FontNormal = 0;

        /// <summary>
        /// Printed in bold before the first entry and again after every page break reported by the
        /// print library.
        /// </summary>
        private const string PrintColumnHeader =
            " Date/Time             User Name            Action               Change From         Change To           Computer Name";
        #endregion UI PRINT

        #region PUBLIC

        public ExperimentLogQueryProvider CreateExperimentLogQueryProvider ()
        {
            // Returns null when no database is open.
            return _db != null ? new ExperimentLogQueryProvider(this) : null;
        }

        private string GetConnectionString (string path)
        {
            // A path that begins with two backslashes, a UNC share, gets four more backslashes in
            // front of it. Any other path is used unchanged.
            path = path.Substring(0, 2) == "\\\\" ? @"\\\\" + path : path;
            // With a 300-second default timeout, a command waits up to that long on a busy
            // database before failing.
            return new SQLiteConnectionStringBuilder { DataSource = path, DefaultTimeout = SQLITE_DEFAULT_TIMEOUT_SECONDS }.ToString();
        }

        /// <summary>
        /// Deletes any file already at the path, so calling it overwrites an existing log. Open
        /// calls it only when the file is absent.
        /// </summary>
        private void CreateDatabase (string path)
        {
            if (path.Length == 0)
                throw new Exception("ExperimentLog: Invalid database path.");

            // For new files, create the database and initialize the version info.
            if (File.Exists(path))
                File.Delete(path);
            SQLiteConnection.CreateFile(path);

            _db = new SQLiteConnection(GetConnectionString(path));
            _db.Open();
            // Creates both tables and inserts one VersionInfo row holding ExperimentLogVersion,
            // which OpenDatabase later requires.
            using (var cmd = _db.CreateCommand())
            {
                cmd.CommandText = SqlVersionInfoTable;
                cmd.ExecuteNonQuery();
                cmd.CommandText = SqlExperimentLogEntriesTable;
                cmd.ExecuteNonQuery();
                cmd.CommandText = "INSERT INTO VersionInfo(VersionNumber) VALUES ($version)";
                cmd.Parameters.Add(CreateParam("$version", ExperimentLogVersion));
                cmd.ExecuteNonQuery();
            }
        }

        private void OpenDatabase (string path)
        {
            path = path.Substring(0, 2) == "\\\\" ? @"\\\\" + path : path;
            _db = new SQLiteConnection("Data Source=" + path);
            _db.Open();
            using (var cmd = _db.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM VersionInfo";
                SQLiteDataReader rdr = cmd.ExecuteReader();
                // Only the first VersionInfo row is checked. An empty table throws "version
                // unknown" and a different number throws "version mismatch".
                if (rdr.Read())
                {
                    long versionNumber = Convert.ToInt64(rdr["VersionNumber"]);
                    if (ExperimentLogVersion != versionNumber)
                        throw new Exception("ExperimentLog: Database version mismatch.");
                }
                else
                {
                    throw new Exception("ExperimentLog: Database version unknown.");
                }
                rdr.Close();
            }
            // Raised so listeners can reload their counts from the existing file. CreateDatabase
            // does not raise it, because a new file is empty.
            RaiseCountChanged();
        }

        private void RaiseCountChanged ()
        {
            CountChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Null values and empty strings both bind as DBNull, so an empty description is stored as
        /// NULL and reads back as null. A long binds explicitly as Int64, so the UTC tick value
        /// goes in as a 64-bit integer.
        /// </summary>
        private SQLiteParameter CreateParam (string name, object obj)
        {
           if (obj == null)
                return new SQLiteParameter(name, DBNull.Value);
            if (obj is string && string.IsNullOrEmpty((string)obj))
                return new SQLiteParameter(name, DBNull.Value);
            if (obj is long)
                return new SQLiteParameter(name, DbType.Int64) { Value = obj };
            return new SQLiteParameter(name, obj);
        }

        /// <summary>
        /// Shared between the calling threads, which add entries through QueueEntry, and the
        /// background task in WriteEntries, which removes them.
        /// </summary>
        private ConcurrentQueue<ExperimentLogEntry> _queue = new ConcurrentQueue<ExperimentLogEntry>();

        /// <summary>
        /// Guards Open, Close and SetUser. The queue and the write task are not covered by this
        /// lock.
        /// </summary>
        private readonly object _lock = new object();

        private string _user;
        private string _computerName;

        private const int SQLITE_DEFAULT_TIMEOUT_SECONDS = 300;
        /// <summary>
        /// 300 seconds gives 300000 ms. A flush waits up to that value plus 1000 ms, so 301000 ms,
        /// for a write that is already running.
        /// </summary>
        private const int SQLITE_DEFAULT_TIMEOUT_MILLISECONDS = SQLITE_DEFAULT_TIMEOUT_SECONDS * 1000;

        /// <summary>
        /// The most recently started background write. It is checked so that a non-flushing call
        /// does not start a second write while one is still running.
        /// </summary>
        private Task _currentWriteTask;

        private void WriteEntries (bool flushAll = false)
        {
            if (_db == null)
                throw new Exception("ExperimentLog: Attempt to write to uninitialized database.");

            // While a write is running, a non-flushing call returns and leaves its entries in the
            // queue for a later write. A flush first waits for the running task, then starts its
            // own.
            if (_currentWriteTask != null && !_currentWriteTask.IsFaulted && !_currentWriteTask.IsCompleted && !_currentWriteTask.IsCanceled)
            {
                if (flushAll)
                {
                    Task.WaitAll(new Task[] { _currentWriteTask }, SQLITE_DEFAULT_TIMEOUT_MILLISECONDS + 1000);
                }
                else
                {
                    return;
                }
            }

            // One task drains the queue until it is empty and inserts every entry it dequeues
            // inside a single transaction, committing once at the end.
            _currentWriteTask = Task.Run(() =>
            {
                SQLiteTransaction transaction = _db.BeginTransaction();
                try
                {
                    ExperimentLogEntry entry;
                    while(_queue.TryDequeue(out entry))
                {
                        // The user is applied when the entry is written, not when it is queued.
                        // Calling SetUser before a flush therefore relabels entries that are
                        // already queued. The computer name always replaces the entry's own value.
                        if (!string.IsNullOrEmpty(_user))
                            entry.User = _user;
                        
                        entry.ComputerName = _computerName;
                    using (var cmd = _db.CreateCommand())
                    {
                            cmd.Transaction = transaction;
                        cmd.CommandText = "INSERT INTO ExperimentLogEntries(Time, Origin, User, ComputerName, Description, ChangeFrom, ChangeTo)" +
                            " VALUES ($time, $origin, $user, $computerName, $description, $changeFrom, $changeTo)";
                            // Stored as UTC ticks. For example, a Local time of 10:00 in a UTC+2
                            // zone is stored as the ticks of 08:00 UTC.
                            cmd.Parameters.Add(CreateParam("$time", entry.Time.ToUniversalTime().Ticks));
                            cmd.Parameters.Add(CreateParam("$origin", entry.Origin));
                            cmd.Parameters.Add(CreateParam("$user", entry.User));
                            cmd.Parameters.Add(CreateParam("$computerName", entry.ComputerName));
                            cmd.Parameters.Add(CreateParam("$description", entry.Description));
                            cmd.Parameters.Add(CreateParam("$changeFrom", entry.ChangeFrom));
                            cmd.Parameters.Add(CreateParam("$changeTo", entry.ChangeTo));

                        cmd.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    // Any other exception rolls back the transaction and is rethrown, which faults
                    // the task. A SQLiteException leaves the handler without being rethrown, so
                    // the task completes and CountChanged is still raised.
                    if (!(e is SQLiteException))
                    {
                        try
                        {
                            transaction.Rollback();
                        }
                        catch (Exception e2)
                        {
                            Console.WriteLine("ExperimentLog caught exception during rollback following initial exception.");
                            Console.WriteLine(e2);
                        }
                        throw;
                    }
                }

                RaiseCountChanged();
            });

            // This wait has no timeout. If the task faulted, WaitAll throws an AggregateException
            // to the caller.
            if (flushAll)
            {
                Task.WaitAll(new Task[] { _currentWriteTask });
            }
        }

        #endregion PUBLIC

        #region IExperimentLog
        /// <summary>
        /// Closes any current connection first, so reopening switches files. The machine name is
        /// taken only once, when no computer name is set yet.
        /// </summary>
        public void Open (string path)
        {
            lock (_lock)
            {
                Close();
                // Until we support reading this from the Channel Board we'll just use the machine name.
                if (string.IsNullOrEmpty(_computerName))
                    _computerName = Environment.MachineName;
                if (File.Exists(path))
                    OpenDatabase(path);
                else
                    CreateDatabase(path);
            }
        }

        public bool IsOpen ()
        {
            return _db != null;
        }

        /// <summary>
        /// Only the connection is closed. Entries still in the queue stay there and are not
        /// written.
        /// </summary>
        public void Close ()
        {
            lock (_lock)
            {
                if (_db == null)
                    return;
                _db.Close();
                _db = null;
            }
        }

        public void SetUser (string user)
        {
            lock (_lock)
                _user = user;
        }

        /// <summary>
        /// Queues the entry and then flushes, so the call returns only after the batch containing
        /// this entry has been written.
        /// </summary>
        public void WriteEntry (ExperimentLogEntry entry)
        {
            QueueEntry(entry);
            FlushQueue();
        }

        /// <summary>
        /// Only checks that the log is open. Nothing reaches the file until FlushQueue or
        /// WriteEntry runs.
        /// </summary>
        public void QueueEntry(ExperimentLogEntry entry)
        {
            if (!IsOpen())
                throw new Exception("ExperimentLog: log not open");

            _queue.Enqueue(entry);
        }

        public void FlushQueue()
        {
            WriteEntries(true);
        }

        /// <summary>
        /// An iterator, so both the open check and the query run on the first enumeration rather
        /// than at the call. Rows come back in whatever order SQLite returns them, because the
        /// query has no ORDER BY.
        /// </summary>
        public IEnumerable<ExperimentLogEntry> GetEntries ()
        {
            if (_db == null)
                throw new Exception("ExperimentLog: Attempt to query uninitialized database.");

            using (var cmd = _db.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM ExperimentLogEntries";
                SQLiteDataReader rdr = cmd.ExecuteReader();

                while (rdr.Read())
                {
                    yield return
                        new ExperimentLogEntry(
                            // Times are stored in UTC, so convert them back to local time when reading.
                            new DateTime(Convert.ToInt64(rdr["Time"]), DateTimeKind.Utc).ToLocalTime(),
                            ValidateReaderColumn<string>(rdr["Origin"]),
                            ValidateReaderColumn<string>(rdr["User"]),
                            ValidateReaderColumn<string>(rdr["ComputerName"]),
                            ValidateReaderColumn<string>(rdr["Description"]),
                            ValidateReaderColumn<string>(rdr["ChangeFrom"]),
                            ValidateReaderColumn<string>(rdr["ChangeTo"]));
                }
                rdr.Close();
            }
        }

        public void ClearAllEventHandlers()
        {
            // Drops every subscriber to CountChanged.
            CountChanged = null;
        }

        #endregion IExperimentLog

        #region IMasterExperimentLog
        /// <summary>
        /// The raw connection, or null when the log is closed.
        /// </summary>
        public SQLiteConnection DB => _db;
        #endregion IMasterExperimentLog

        /// <summary>
        /// Returns without printing if the print job cannot be opened. Origin is not printed.
        /// </summary>
        public void Print(IEnumerable<ExperimentLogEntry> entries)
        {
            // Start the print job.
            int result = HARDCOPY_TextPrintOpen("Experiment Log Print", "Experiment Log");
            if (result <= 0)
                return;

            // Indicate that there's got to be a print job header and footer.
            HARDCOPY_TextPrintHeaderFooter();

            // Print the line that will be repeated at the top of every new page.
            HARDCOPY_TextPrintString(PrintColumnHeader, FontBold);

            foreach (ExperimentLogEntry entry in entries)
            {
                // The time is right-aligned in 22 characters and the other fields are left-aligned
                // in 20. Longer values are not cut to fit the columns.
                result = HARDCOPY_TextPrintString(string.Format(
                    "{0,22} {1,-20} {2,-20} {3,-20} {4,-20} {5,-20}",
                    GetLocalDateTimeString(entry.Time),
                    entry.User,
                    entry.Description,
                    entry.ChangeFrom,
                    entry.ChangeTo,
                    entry.ComputerName),
                FontNormal);

                // For every page added, repeat the column heading.
                if (result > 0)
                {
                    HARDCOPY_TextPrintString(PrintColumnHeader, FontBold);
                }
            }

            // Done.
            HARDCOPY_TextPrintClose();
        }

        /// <summary>
        /// The workbook is built in the temp folder under a GUID-prefixed name and then copied over
        /// the destination. A null destination path makes GetFileName return null, and the method
        /// returns without writing anything.
        /// </summary>
        public void Export(string destinationFilePath, IEnumerable<ExperimentLogEntry> entries)
        {
            string fileName = Path.GetFileName(destinationFilePath);
            if (fileName == null)
                return;
            string tmpSpreadSheetExportFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + fileName);

            if (File.Exists(tmpSpreadSheetExportFile))
                File.Delete(tmpSpreadSheetExportFile);

            SpreadsheetDocument doc = SpreadsheetDocument.Create(tmpSpreadSheetExportFile, SpreadsheetDocumentType.Workbook);
            // AddWorksheet creates an empty sheet. RenderBegin then copies its part into a second
            // part, with generated rows in place of the empty SheetData.
            Sheet dataSheet = AddWorksheet(doc, "ApplicationLog");

            WorksheetPart wsp = doc.WorkbookPart.GetPartById(dataSheet.Id) as WorksheetPart;

            WorksheetPart wsp2 = doc.WorkbookPart.AddNewPart<WorksheetPart>();
            string wsPart2RelationshipId = doc.WorkbookPart.GetIdOfPart(wsp2);

            OpenXmlReader reader = OpenXmlReader.Create(wsp);
            OpenXmlWriter writer = OpenXmlWriter.Create(wsp2);

            // Writes one header row and then one row per entry, reusing the same Row object as the
            // start-element template. Cells carry no references, so they fill columns in order
            // from A. Date and time use the current culture's short date ("d") and long time ("T")
            // patterns applied to entry.Time as given.
            Action<OpenXmlWriter> childWriterAction = w =>
            {
                var row = new Row();
                w.WriteStartElement(row);

                WriteTextCell(w, "Date");
                WriteTextCell(w, "Time");
                WriteTextCell(w, "UserName");
                WriteTextCell(w, "Action");
                WriteTextCell(w, "ChangeFrom");
                WriteTextCell(w, "ChangeTo");
                WriteTextCell(w, "ComputerName");

                w.WriteEndElement();

                foreach (ExperimentLogEntry entry in entries)
                {
                    w.WriteStartElement(row);

                    WriteTextCell(w, entry.Time.ToString("d"));
                    WriteTextCell(w, entry.Time.ToString("T"));
                    WriteTextCell(w, entry.User);
                    WriteTextCell(w, entry.Description);
                    WriteTextCell(w, entry.ChangeFrom);
                    WriteTextCell(w, entry.ChangeTo);
                    WriteTextCell(w, entry.ComputerName);

                    w.WriteEndElement();
                }
            };

            RenderBegin(reader, writer, childWriterAction);

            reader.Close();
            writer.Close();

            // Point the sheet at the newly written part, then delete the original part.
            dataSheet.Id.Value = wsPart2RelationshipId;

            doc.WorkbookPart.DeletePart(wsp);

            doc.Close();
            doc.Dispose();
            doc = null;

            // Any existing destination file is replaced, and the temporary file is removed after
            // the copy.
            if (File.Exists(destinationFilePath))
                File.Delete(destinationFilePath);
            File.Copy(tmpSpreadSheetExportFile, destinationFilePath);
            File.Delete(tmpSpreadSheetExportFile);
        }

        /// <summary>
        /// Creates the workbook part when the document has none, then gives the new sheet the
        /// highest existing SheetId plus one. If the name already exists, compared
        /// case-insensitively, that ID is appended: with sheets 1 and 2 and an existing
        /// "ApplicationLog", the new sheet becomes ID 3, named "ApplicationLog_3". The header shows
        /// the sheet name (&amp;A) and the footer shows the page number (&amp;P).
        /// </summary>
        private Sheet AddWorksheet(SpreadsheetDocument doc, string name)
        {
            // If the workbook is brand new, add a worksheet and a sheets element.
            WorkbookPart workbookPart = doc.WorkbookPart;
            if (workbookPart == null)
            {
                workbookPart = doc.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();
                workbookPart.Workbook.RemoveNamespaceDeclaration("x");
                workbookPart.Workbook.Save();
            }

            // Add a Sheets element if one doesn't already exist.
            Sheets sheets = workbookPart.Workbook.Sheets ?? (workbookPart.Workbook.Sheets = new Sheets());

            WorksheetPart addNewWorksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            addNewWorksheetPart.Worksheet = new Worksheet(new SheetData());
            addNewWorksheetPart.Worksheet.RemoveNamespaceDeclaration("x");
            addNewWorksheetPart.Worksheet.Save();

            // Map the new worksheet to the Sheets element.
            uint sheetId = 1;
            if (sheets != null && sheets.Elements<Sheet>().Any())
            {
                sheetId = sheets.Elements<Sheet>().Select(s => s.SheetId.Value).Max() + 1;
                if (sheets.Elements<Sheet>().Count(s => name.Equals(s.Name, StringComparison.OrdinalIgnoreCase)) > 0)
                {
                    name = name + "_" + sheetId.ToString();
                }
            }

            // Create the new Sheet node and append it to the Sheets parent.
            Sheet sheet = new Sheet
            {
                Id = workbookPart.GetIdOfPart(addNewWorksheetPart),
                SheetId = sheetId,
                Name = name
            };

            sheets?.Append(sheet);
            var headerFooter = addNewWorksheetPart.Worksheet.Descendants<HeaderFooter>().FirstOrDefault();
            if (headerFooter == null)
            {
                headerFooter = new HeaderFooter();
                addNewWorksheetPart.Worksheet.AppendChild(headerFooter);
            }
            headerFooter.AppendChild(new OddHeader("&A"));
            headerFooter.AppendChild(new OddFooter("Page &P"));
            addNewWorksheetPart.Worksheet.Save();
            workbookPart.Workbook.Save();

            return sheet;
        }

        /// <summary>
        /// Copies every element of the source part unchanged except SheetData. That element is
        /// replaced by a new SheetData, which writerAction fills. The source SheetData's end tag is
        /// skipped because the writer has already closed its own. This relies on the source
        /// SheetData having no children, as AddWorksheet creates it.
        /// </summary>
        private static void RenderBegin(OpenXmlReader reader, OpenXmlWriter writer, Action<OpenXmlWriter> writerAction)
        {
            while (reader.Read())
            {
                if (reader.ElementType == typeof(SheetData))
                {
                    if (!reader.IsEndElement)
                    {
                        writer.WriteStartElement(new SheetData());
                        writerAction(writer);
                        writer.WriteEndElement();
                    }
                }
                else
                {
                    if (reader.IsStartElement)
                    {
                        writer.WriteStartElement(reader);
                        string text = reader.GetText();
                        if (!string.IsNullOrEmpty(text))
                        {
                            writer.WriteString(text);
                        }
                    }
                    else
                    {
                        if (reader.IsEndElement)
                        {
                            writer.WriteEndElement();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes a cell typed as String with the text as its value.
        /// </summary>
        private void WriteTextCell(OpenXmlWriter writer, string text)
        {
            Cell cell = new Cell
            {
                DataType = CellValues.String,
                CellValue = new CellValue(text)
            };

            writer.WriteElement(cell);
        }

        /// <summary>
        /// Writes a cell typed as Number, using the value's ToString output as its content.
        /// </summary>
        private void WriteNumberCell(OpenXmlWriter writer, object value)
        {
            Cell cell = new Cell
            {
                DataType = CellValues.Number,
                CellValue = new CellValue(value.ToString())
            };

            writer.WriteElement(cell);
        }

        /// <summary>
        /// Length limit applied to printed times and to the strings returned by GetWritableString.
        /// </summary>
        private const int MAX_EXCEL_ODBC_CHAR_COUNT = 255;

        private string GetLocalDateTimeString(DateTime dateTime)
        {
            // A Local value is unchanged, while an Unspecified value is treated as UTC and
            // converted. Entries read through GetEntries are already Local.
            DateTime local = dateTime.ToLocalTime();
            string dt = local.ToString();
            // A string of 255 or more characters keeps only its first 255; a 300-character string
            // loses its last 45.
            return dt.Length < MAX_EXCEL_ODBC_CHAR_COUNT ? dt : dt.Substring(0, MAX_EXCEL_ODBC_CHAR_COUNT);
        }

        /// <summary>
        /// Returns an empty string for null, and otherwise the value's ToString output cut to 255
        /// characters.
        /// </summary>
        private string GetWritableString(object writableValue)
        {
            if (writableValue == null)
                return string.Empty;

            string s = writableValue.ToString();
            return s.Length < MAX_EXCEL_ODBC_CHAR_COUNT ? s : s.Substring(0, MAX_EXCEL_ODBC_CHAR_COUNT);
        }
    }
}
