/*
 * Exports one experiment's results to an Excel workbook through the Open XML SDK, writing the
 * marks-event sheets, the experiment log sheet, optional pivot-style sheets, and subject,
 * reduction and average data. The constructor removes any file already at the target path.
 * OpenDatabase must be called before ExportData, because it sets the database, time zero and time
 * zone that the export steps read. ExportData then either writes all subjects together or loops
 * over them one by one, depending on the options. Progress is reported as windows of 0–100 that
 * are kept in two shared fields. At the end, each sheet's row count is checked against Excel's row
 * limit, and a warning is stored in ErrorMessage.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Garrezo.Logger;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Garrezo.Objects
{
    public partial class ResultsExporterUsingOpenXml : IDisposable
    {
        #region Member Variables

        private SpreadsheetDocument spreadsheetDocument;
        private string _filename;
        private List<string> _sheetNames;
        private bool _disposed;

        private string _experimentFolder;
        private string _experimentName;
        private TimeZoneInfo _timeZoneInfo;
        /// <summary>
        /// Copied from the experiment in OpenDatabase after the experiment's acquired data has been
        /// refreshed if needed, so it is not DateTime.MinValue merely because that data had not yet
        /// been loaded.
        /// </summary>
        private DateTime _timeZero;

        private ResultsDatabase _database;
        private const uint StyleIndex5 = 5;
        private const uint StyleIndex7 = 7;
        private const uint StyleIndex8 = 8;
        private const uint StyleIndex9 = 9;
        private Dictionary<Int64, List<MarksEvent>> _runs;
        /// <summary>
        /// Excel's maximum row count per worksheet (2^20). After export, any tracked sheet whose
        /// RowCount is greater than this is named in ErrorMessage.
        /// </summary>
        private const int MaxExcelRows = 1048576;
        /// <summary>
        /// Lower bound of the progress window that ReportScaledProgress maps 0–100 into. It is set
        /// either through that method's start argument or directly by the per-subject loop in
        /// ExportData.
        /// </summary>
        private double _progressStart;

        /// <summary>
        /// Upper bound of the same progress window as _progressStart.
        /// </summary>
        private double _progressEnd;

        /// <summary>
        /// Assigned by ExportData when an exception is caught or when a sheet passes the row limit.
        /// ExportData never resets it, so a value set during one call is still present after a
        /// later call.
        /// </summary>
        private string _errorMessage;

        /// <summary>
        /// Replaced by the id passed to OpenDatabase, which also resolves it into _timeZoneInfo.
        /// </summary>
        private string _timeZoneId = "";

        /// <summary>
        /// Reset to 1 at the start of every ExportData call.
        /// </summary>
        private int _sheetIndex = 1;
        /// <summary>
        /// Keyed by name. After all sheets are written, ExportData reads each writer's RowCount to
        /// build the row-limit warning, and the key is shown as the subject name in that warning.
        /// </summary>
        private ConcurrentDictionary<string, WorksheetWriter> _sheetStatistics = new ConcurrentDictionary<string, WorksheetWriter>();
        private object _lock = new object();

        #endregion Member Variables

        /// <summary>
        /// Deletes any existing file at the path before calling PrepareDocument, so the export
        /// never opens or appends to an older workbook.
        /// </summary>
        public ResultsExporterUsingOpenXml(string filename)
        {
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }

            _filename = filename;
            PrepareDocument();
            // Created after PrepareDocument, so the list is still null while PrepareDocument runs.
            _sheetNames = new List<string>();
        }
        #region Properties

        #region Public Properties
        /// <summary>
        /// The first entry is empty, so an index of 0 maps to no prefix; indexes 1 to 26 give the
        /// column letters A to Z.
        /// </summary>
        private static readonly string[] _alphaList = new string[]
        {
                        string.Empty,
                        "A",
                        "B",
                        "C",
                        "D",
                        "E",
                        "F",
                        "G",
                        "H",
                        "I",
                        "J",
                        "K",
                        "L",
                        "M",
                        "N",
                        "O",
                        "P",
                        "Q",
                        "R",
                        "S",
                        "T",
                        "U",
                        "V",
                        "W",
                        "X",
                        "Y",
                        "Z"
        };
        /// <summary>
        /// Exposes the same array instance as _alphaList, typed as a sequence.
        /// </summary>
        public static IEnumerable<string> AlphaList = _alphaList;

        #endregion Public Properties

        #endregion Properties

        #region Event Handlers

        #endregion Event Handlers

        #region Methods
        #region Public Methods

        /// <summary>
        /// Records the experiment's folder, name and time zero, creates the ResultsDatabase that
        /// every export step reads, and returns it. It must run before ExportData.
        /// </summary>
        public ResultsDatabase OpenDatabase(Experiment experiment, string expTimeZone)
        {
            _experimentFolder = experiment.ExperimentFolder;
            _experimentName = experiment.ExperimentName;

            //this is need when the main window in GarrezoSummary.exe resumes after opening an experiment, also following three lines together.
            if (experiment.TimeZero == DateTime.MinValue)
            {
                experiment.RefreshAcquiredData();
            }
            _timeZero = experiment.TimeZero;

            _database = new ResultsDatabase(experiment, expTimeZone, null);
            _timeZoneId = expTimeZone;

            try
            {
                // FindSystemTimeZoneById returns exception if not founded
                _timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(_timeZoneId);
            }
            catch
            {
                // Any failure to resolve the id falls back to the machine's local time zone
                // instead of failing.
                _timeZoneInfo = TimeZoneInfo.Local;
            }

            return _database;
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            private set { _errorMessage = value; }
        }
        #endregion Public Methods
        #region Private Methods


        /// <summary>
        /// Does nothing when no progress sink is given, so every export path can report
        /// unconditionally.
        /// </summary>
        private static void ReportProgress(IProgress<ExportStatus> progress, string statusText, int percentage)
        {
            if (progress == null)
                return;
            progress.Report(new ExportStatus()
            {
                StatusText = statusText,
                Percentage = percentage
            });
        }

        /// <summary>
        /// Maps percent (0–100) into the current window and truncates the result. For example, with
        /// start 30 and end 60, a percent of 50 gives 30 + 0.5 × 30 = 45. Passing start or end
        /// changes the shared window for later calls that omit them.
        /// </summary>
        private void ReportScaledProgress(IProgress<ExportStatus> progress, string statusText, double percent, double? start = null, double? end = null)
        {
            if (start.HasValue)
                _progressStart = start.Value;
            if (end.HasValue)
                _progressEnd = end.Value;
            double percentage = _progressStart + percent / 100.0 * (_progressEnd - _progressStart);
            ResultsExporterUsingOpenXml.ReportProgress(progress, statusText, (int)percentage);
        }

        /// <summary>
        /// A new CancellationToken equals CancellationToken.None, so ThrowIfCancelled never throws
        /// on this path, and progress is not reported.
        /// </summary>
        public void ExportData(IExportOptionsRetriever exportOptionsRetriever)
        {
            ExportData(exportOptionsRetriever, new CancellationToken(), null);
        }

        /// <summary>
        /// Runs the whole export. Every exception, including the OperationCanceledException raised
        /// on cancellation, is caught here and turned into a log entry, ErrorMessage, a message box
        /// and a final 100% report.
        /// </summary>
        public void ExportData(IExportOptionsRetriever exportOptionsRetriever, CancellationToken cancellationToken, IProgress<ExportStatus> progress)
        {
            try
            {
                // The subjects are materialised once, so the retriever's sequence is not
                // enumerated again for the count and the loop.
                Subject[] subjects = exportOptionsRetriever.SubjectsToExport.ToArray();
                int subjectCount = subjects.Count<Subject>();
                // With no subjects, it returns before any sheet is written or any progress is
                // reported.
                if (subjectCount == 0)
                    return;
                this._sheetIndex = 1;
                ResultsExporterUsingOpenXml.ReportProgress(progress, string.Format(EncodedStrings.Get(54690), this._filename), 3);
                ResultsExporterUsingOpenXml.ThrowIfCancelled(cancellationToken);
                this.CreateMarksEventsSheets(subjects);
                ResultsExporterUsingOpenXml.ReportProgress(progress, EncodedStrings.Get(54755), 5);
                ResultsExporterUsingOpenXml.ThrowIfCancelled(cancellationToken);
                this.CreateExperimentLogSheet(exportOptionsRetriever, progress);
                ResultsExporterUsingOpenXml.ThrowIfCancelled(cancellationToken);

                // The pivot sheets receive only their header rows here. Their data rows come from
                // the reduction and average writers later.
                if (exportOptionsRetriever.PivotCompatibleSheets)
                {
                    AddSheet(EncodedStrings.Get(54804));

                    AddRow(EncodedStrings.Get(54804), new object[] {
                        EncodedStrings.Get(54827), EncodedStrings.Get(54842),
                        EncodedStrings.Get(54855), EncodedStrings.Get(54872),
                        EncodedStrings.Get(54889), EncodedStrings.Get(54900),
                        EncodedStrings.Get(54911), EncodedStrings.Get(54938),
                        EncodedStrings.Get(54959) });

                    AddSheet(EncodedStrings.Get(54988));

                    AddRow(EncodedStrings.Get(54988), new object[] {
                         EncodedStrings.Get(55015), EncodedStrings.Get(54827), EncodedStrings.Get(54842),
                         EncodedStrings.Get(55026), EncodedStrings.Get(55037), EncodedStrings.Get(55058),
                         EncodedStrings.Get(7551), EncodedStrings.Get(55077),
                         EncodedStrings.Get(7570), EncodedStrings.Get(55092),
                         EncodedStrings.Get(54911), EncodedStrings.Get(54938) });
                }

                // True only when pivot-style sheets are requested without per-subject sheets. That
                // case is routed through the all-subjects branch and passed on as the
                // pivotCompatible flag.
                var isPivotCompatibleAndWarningCheckRequired = (!exportOptionsRetriever.SubjectSheets && exportOptionsRetriever.PivotCompatibleSheets);

                if ((exportOptionsRetriever.AggregateExport || isPivotCompatibleAndWarningCheckRequired))
                {
                    ResultsExporterUsingOpenXml.ReportProgress(progress, EncodedStrings.Get(55109), 7);
                    // Reports the start of the 10–30 window. The calls at 30–60 and 60–90 below
                    // open the windows for the reduction and average phases in the same way.
                    this.ReportScaledProgress(progress, null, 0.0, 10.0, 30.0);

                    this.WriteSubjects(subjects, EncodedStrings.Get(55168));//send all subject to write to excel 

                    ResultsExporterUsingOpenXml.ReportProgress(progress, EncodedStrings.Get(55199), 30);
                    ResultsExporterUsingOpenXml.ThrowIfCancelled(cancellationToken);

                    this.ReportScaledProgress(progress, null, 0.0, 30.0, 60.0);
                    this.ExportReductionData(subjects, exportOptionsRetriever, progress, cancellationToken, isPivotCompatibleAndWarningCheckRequired);

                    ResultsExporterUsingOpenXml.ReportProgress(progress, EncodedStrings.Get(55272), 60);
                    ResultsExporterUsingOpenXml.ThrowIfCancelled(cancellationToken);

                    this.ReportScaledProgress(progress, null, 0.0, 60.0, 90.0);
                    this.ExportAverageData(subjects, exportOptionsRetriever, progress, cancellationToken, isPivotCompatibleAndWarningCheckRequired);

                    ResultsExporterUsingOpenXml.ReportProgress(progress, EncodedStrings.Get(55357), 90);
                    ResultsExporterUsingOpenXml.ThrowIfCancelled(cancellationToken);
                }
                else
                {
                    // Each subject gets an equal share of 0–100, split in half between reduction
                    // and average data. For example, with 4 subjects the step is 25, so subject
                    // index 2 uses 50–62.5 for reduction data and 62.5–75 for average data.
                    double step = 100.0 / subjectCount;

                    for (int index = 0; index < subjectCount; ++index)
                    {
                        Subject subject = subjects.ElementAt<Subject>(index);
                        double halfStep = step / 2.0;
                        this.WriteSubjectInfo(subject);
                        ResultsExporterUsingOpenXml.ThrowIfCancelled(cancellationToken);
                        this._progressStart = step * index;
                        this._progressEnd = this._progressStart + halfStep;
                        this.ReportScaledProgress(progress, string.Format(EncodedStrings.Get(55432), subject.Name), 0.0, null, null);
                        this.ExportReductionData(subject, exportOptionsRetriever, progress, cancellationToken, isPivotCompatibleAndWarningCheckRequired);
                        ResultsExporterUsingOpenXml.ThrowIfCancelled(cancellationToken);
                        this._progressStart = step * index + halfStep;
                        this._progressEnd = this._progressStart + halfStep;
                        this.ReportScaledProgress(progress, string.Format(EncodedStrings.Get(55432), subject.Name), 0.0, null, null);
                        this.ExportAverageData(subject, exportOptionsRetriever, progress, cancellationToken, isPivotCompatibleAndWarningCheckRequired);
                        ResultsExporterUsingOpenXml.ThrowIfCancelled(cancellationToken);
                    }
                }

                // Checked only after all data is written, so an oversized sheet is reported rather
                // than stopping the export.
                var exceededSheets = _sheetStatistics.Where(x => x.Value.RowCount > ResultsExporterUsingOpenXml.MaxExcelRows).ToList();
                var warning = false;
                var exceededDetails = string.Empty;

                foreach (var kvPair in exceededSheets)
                {
                    warning = true;
                    exceededDetails += $"\n Subject Name : {kvPair.Key} Number of Rows : {kvPair.Value.RowCount}";
                }

                if (warning)
                {
                    ErrorMessage = EncodedStrings.Get(55526) + exceededDetails;
                }

                ResultsExporterUsingOpenXml.ReportProgress(progress, EncodedStrings.Get(55619), 100);
            }
            catch (Exception ex)
            {
                GarrezoLogger.ErrorFormat(EncodedStrings.Get(55650), new object[] { this._experimentName, this._experimentFolder, ex.Message });
                this.ErrorMessage = ex.Message;
                ShowExportError(EncodedStrings.Get(55794) + ex.Message, EncodedStrings.Get(55851));
                // Passing true asks for file and line information, where available, in the logged
                // stack trace.
                StackTrace stackTrace = new StackTrace(ex, true);
                GarrezoLogger.ErrorFormat(EncodedStrings.Get(55892), new object[] { stackTrace.ToString() });
                ResultsExporterUsingOpenXml.ReportProgress(progress, EncodedStrings.Get(55959), 100);
            }
        }

        // Apart from ExportData, so that its compilation does not load WPF where WPF is absent (Mono).
        private static void ShowExportError(string text, string caption)
        {
            // Blocks until the user dismisses it. When called through ExportDataAsync, it runs on
            // the thread-pool thread.
            MessageBox.Show(text, caption, MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        /// <summary>
        /// Returns early for CancellationToken.None. Otherwise it throws OperationCanceledException
        /// once cancellation is requested, and ExportData's catch block handles that exception.
        /// </summary>
        private static void ThrowIfCancelled(CancellationToken cancellationToken)
        {
            if (cancellationToken == CancellationToken.None)
                return;
            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Wraps one item in a lazily produced sequence, so single-subject calls can reuse the
        /// writers that take sequences of subjects, data sets and counts.
        /// </summary>
        private static IEnumerable<T> Yield<T>(T item)
        {
            yield return item;
        }

        /// <summary>
        /// Checks for data first and asks for the interval count only when data exists, applying
        /// the date-time filter to all three queries when it is enabled. When there is no data, it
        /// returns without writing.
        /// </summary>
        private void ExportAverageData(Subject subject, IExportOptionsRetriever exportOptionsRetriever, IProgress<ExportStatus> progress, CancellationToken cancellationToken, bool pivotCompatible)
        {
            IEnumerable<AverageData> averageData;
            bool averageDataExists;
            var approximateRollCount = 0;
            if (exportOptionsRetriever.ExportDateTimeFilter)
            {
                averageDataExists = this._database.GetAverageDataExists(subject, exportOptionsRetriever.StartDateTime, exportOptionsRetriever.EndDateTime);
                if (averageDataExists)
                    approximateRollCount = this._database.GetAverageDataIntervalCount(subject, exportOptionsRetriever.StartDateTime, exportOptionsRetriever.EndDateTime);
                averageData = this._database.ReadEnumerableAverageData(subject, exportOptionsRetriever.StartDateTime, exportOptionsRetriever.EndDateTime);
            }
            else
            {
                averageDataExists = this._database.GetAverageDataExists(subject);
                if (averageDataExists)
                    approximateRollCount = this._database.GetAverageDataIntervalCount(subject);
                averageData = this._database.ReadEnumerableAverageData(subject);
            }

            if (!averageDataExists)
            {
                return;
            }

            // Taken only when pivot sheets are requested without subject sheets. This call omits
            // the PivotCompatibleSheets argument that the per-subject-sheet call below passes.
            if (pivotCompatible)
            {
                GetAverageDataForExport(ResultsExporterUsingOpenXml.Yield<IEnumerable<AverageData>>(averageData), ResultsExporterUsingOpenXml.Yield<int>(approximateRollCount), ResultsExporterUsingOpenXml.Yield<Subject>(subject), string.Format(EncodedStrings.Get(56000), subject.Name), progress, cancellationToken);
                return;
            }

            // With neither per-subject sheets nor the pivot-only route, no average data is written
            // for this subject.
            if (!exportOptionsRetriever.SubjectSheets)
            {
                return;
            }

            this.GetAverageDataForExport(ResultsExporterUsingOpenXml.Yield<IEnumerable<AverageData>>(averageData), ResultsExporterUsingOpenXml.Yield<int>(approximateRollCount), ResultsExporterUsingOpenXml.Yield<Subject>(subject), string.Format(EncodedStrings.Get(56000), subject.Name), progress, cancellationToken, exportOptionsRetriever.PivotCompatibleSheets);

        }

        /// <summary>
        /// Runs ExportData on the thread pool. If the token is already cancelled before the task
        /// starts, the task is cancelled without running. Failures during the export are caught
        /// inside ExportData, so callers should check ErrorMessage rather than the task's
        /// exception.
        /// </summary>
        public Task ExportDataAsync(IExportOptionsRetriever exportOptionsRetriever, CancellationToken cancellationToken, IProgress<ExportStatus> progress)
        {
            return Task.Run(() => this.ExportData(exportOptionsRetriever, cancellationToken, progress), cancellationToken);
        }

        /// <summary>
        /// Follows the same exists, count and read sequence as ExportAverageData. Unlike that
        /// method, it does not check SubjectSheets, so reduction data goes to a per-subject sheet
        /// whenever the pivot-only route is not taken.
        /// </summary>
        private void ExportReductionData(Subject subject, IExportOptionsRetriever exportOptionsRetriever, IProgress<ExportStatus> progress, CancellationToken cancellationToken, bool pivotCompatible)
        {
            IEnumerable<ReductionData> reductionData;
            bool reductionDataExists;
            var approximateDataCount = 0;
            if (!exportOptionsRetriever.ExportDateTimeFilter)
            {
                reductionDataExists = this._database.GetReductionDataExists(subject);
                if (reductionDataExists)
                    approximateDataCount = this._database.GetReductionDataIntervalCount(subject);
                reductionData = this._database.ReadEnumerableReductionData(subject);
            }
            else
            {
                reductionDataExists = this._database.GetReductionDataExists(subject, exportOptionsRetriever.StartDateTime, exportOptionsRetriever.EndDateTime);
                if (reductionDataExists)
                    approximateDataCount = this._database.GetReductionDataIntervalCount(subject, exportOptionsRetriever.StartDateTime, exportOptionsRetriever.EndDateTime);
                reductionData = this._database.ReadEnumerableReductionData(subject, exportOptionsRetriever.StartDateTime, exportOptionsRetriever.EndDateTime);
            }
            if (!reductionDataExists)
                return;
            if (pivotCompatible)
            {
                WriteReductionDataPivotOnly(ResultsExporterUsingOpenXml.Yield<IEnumerable<ReductionData>>(reductionData), ResultsExporterUsingOpenXml.Yield<int>(approximateDataCount), ResultsExporterUsingOpenXml.Yield<Subject>(subject), string.Format(EncodedStrings.Get(56029), subject.Name), progress, cancellationToken);
            }
            else
            {
                WriteReductionDataSheet(ResultsExporterUsingOpenXml.Yield<IEnumerable<ReductionData>>(reductionData), ResultsExporterUsingOpenXml.Yield<int>(approximateDataCount), ResultsExporterUsingOpenXml.Yield<Subject>(subject), string.Format(EncodedStrings.Get(56029), subject.Name), progress, cancellationToken, exportOptionsRetriever.PivotCompatibleSheets);
            }
        }

        /// <summary>
        /// Writes one subject's information to a sheet whose name is built from the subject's name.
        /// It is used by the per-subject loop in ExportData.
        /// </summary>
        private void WriteSubjectInfo(Subject subject)
        {
            this.WriteSubjects(ResultsExporterUsingOpenXml.Yield<Subject>(subject), string.Format(EncodedStrings.Get(56042), subject.Name));
        }

        #endregion Private Methods

        #region Override and Event Controlled Methods

        #endregion Override and Event Controlled Methods


        #endregion Methods
        private class SheetStatistics
        {
            public int RowCount;
            public int SheetCount;
        }

    }
}
