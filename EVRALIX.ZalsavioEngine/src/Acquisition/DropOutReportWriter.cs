/*
 * Writes dropout records to text files on one background thread. Producers call QueueDropOut,
 * which enqueues under a lock and pulses the consumer; the consumer dequeues each record, appends
 * one line to a per-source file and disposes it. Start stores the reference time, ends any earlier
 * consumer, creates a timestamped folder and starts a new thread. Stop ends the thread with a null
 * sentinel. When the configuration flag is off at construction, the public methods do nothing.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using log4net;
using System.Reflection;
using System.Xml.Serialization;
using EVRALIX.Common;
using EVRALIX.ZalsavioEngine;
using System.Diagnostics;
using System.Globalization;

namespace Acquisition
{
    class DropOutReportWriter : IDisposable
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private Thread _generatorThread = null;
        bool _bDisposed = false;
        /// <summary>
        /// Set once in the constructor; Start, QueueDropOut and Stop check it.
        /// </summary>
        internal bool enabled = false;
        private readonly Object _dropOutInfoQueueLock = new Object();

        /// <summary>
        /// Guarded by _dropOutInfoQueueLock; a null entry tells the consumer to end.
        /// </summary>
        private readonly Queue<DropOutInfo> _dropOutInfoQueue = new Queue<DropOutInfo>();
        /// <summary>
        /// Starts at the root folder; createReportFolder replaces it with the subfolder, so a later
        /// Start builds its subfolder inside this one.
        /// </summary>
        private string _reportFolder = AppSetting.REPORT_ROOT_FOLDER;
        /// <summary>
        /// Relative times in the report are measured from here; MinValue means no reference, and
        /// saveDropOutInfoToFile then writes nothing.
        /// </summary>
        DateTime _lastReceivedTime = DateTime.MinValue;

        public DropOutReportWriter()
        {
            bool generateDropOutReport;
            bool boolResult = DacssConfigurationManager.GetGenerateDropOutReport(out generateDropOutReport);
            // A failed configuration read disables reporting even if the flag came back true.
            enabled = boolResult && generateDropOutReport;
            _logger.InfoFormat("_isGenerateReport is {0}", enabled);
        }

        internal string ReportDirectory
        {
            get { return _reportFolder; }
        }

        public bool Start(DateTime firstTimeStamp)
        {
            if (enabled)
            {
                _lastReceivedTime = firstTimeStamp;
                _logger.Debug("Go to Start DropOutThreadProcess");
                // The earlier consumer is ended before the field is overwritten, so only one
                // thread drains the queue.
                ensureGenerateThreadStop();
                createReportFolder();
                _generatorThread = new Thread(new ThreadStart(dropOutReportGenerate));
                _generatorThread.Start();
            }
            return true;
        }

        public void QueueDropOut(DropOutInfo dropOutReport)
        {
            if (enabled)
            {
                lock (_dropOutInfoQueueLock)
                {
                    _dropOutInfoQueue.Enqueue(dropOutReport);
                    Monitor.Pulse(_dropOutInfoQueueLock);
                }
            }
        }

        public bool Stop()
        {
            if (enabled)
            {
                _logger.Debug("Go to Stop DropOut Thread Process");
                ensureGenerateThreadStop();
            }
            return true;
        }

        private void dropOutReportGenerate()
        {
            Thread.CurrentThread.Name = "DropOutReportGenerator";

            try
            {
                _logger.DebugFormat("{0}::dropOutThreadProcess() started", Thread.CurrentThread.Name);
                while (true)
                {
                    DropOutInfo dropOutInfo = null;
                    lock (_dropOutInfoQueueLock)
                    {
                        // The count is checked again after each wake, so the thread goes on only
                        // when a record is really queued.
                        while (_dropOutInfoQueue.Count == 0)
                        {
                            if (!Monitor.Wait(_dropOutInfoQueueLock))
                                continue;
                        }
                        dropOutInfo = _dropOutInfoQueue.Dequeue();
                    }

                    // The null sentinel ends the thread; anything queued after it stays in the
                    // queue.
                    if (null == dropOutInfo)
                    {
                        return;
                    }

                    // A dropout that cannot be written is logged and skipped; the thread goes on
                    // with the later ones.
                    try
                    {
                        saveDropOutInfoToFile(dropOutInfo);
                    }
                    catch (Exception exc)
                    {
                        _logger.ErrorFormat(CultureInfo.InvariantCulture, @"DropOutReportGenerator:saveDropOutInfoToFile exception:{0}", exc);
                    }
                    // Runs whether the save succeeded or failed.
                    dropOutInfo.Dispose(); //free resource...
                } //while(true)
            }
            catch (Exception exc)
            {
                // Reached only for an exception outside the per-record try, which ends the thread.
                _logger.FatalFormat(CultureInfo.InvariantCulture, @"DropOutReportGenerator:dropOutReportGenerate_fatal exception:{0}", exc);
            }
            finally
            {
                _logger.DebugFormat("{0}::dropOutReportGenerator() ended", Thread.CurrentThread.Name);
            }
        }

        private void createReportFolder()
        {
            if (!Directory.Exists(_reportFolder))
            {
                Directory.CreateDirectory(_reportFolder);
            }
            // DateTime.Now is written with a fixed pattern of digits, dashes and an underscore, so
            // the folder name holds no separators or characters that are invalid in a path.
            string subFolder = string.Format(CultureInfo.InvariantCulture, "{0}\\{1:yyyy-MM-dd_HH-mm-ss}_{2}", _reportFolder, DateTime.Now, AppSetting.REPORT_ROOT_FOLDER);
            if (!Directory.Exists(subFolder))
            {
                Directory.CreateDirectory(subFolder);
            }
            _reportFolder = subFolder;
        }

        void ensureGenerateThreadStop()
        {
            if (_generatorThread == null)
                return;

            // The sentinel is enqueued under the same lock as records, so every earlier record is
            // written before the thread ends.
            lock (_dropOutInfoQueueLock) //make finish report is last event
            {
                _dropOutInfoQueue.Enqueue(null);
                Monitor.Pulse(_dropOutInfoQueueLock);
            }
            // Waits up to one second, then falls back to an unbounded Join below.
            if (_generatorThread.Join(1000)) //1秒内关闭正常，不会引起其他阻塞
            {
                _generatorThread = null;
                return;
            }
            _logger.Error("DropOutReportGenerator::ensureGenerateThreadStop_enqueued Join Failed");
            //Wait until DropOutReportGenerator is finished.
            _generatorThread.Join(); //要等待直到出错异常处理完完成.
            _generatorThread = null;
        }

        private void saveDropOutInfoToFile(DropOutInfo dropOutInfo)
        {
            // One file per ZalsavioId and DataSourceIndex; append mode collects all dropouts for
            // that source in it.
            string fileName = string.Format("{0}\\{1}_{2}_{3}_droopOutReport.txt", _reportFolder, dropOutInfo.ZalsavioId, AppSetting.REPORT_ROOT_FOLDER, dropOutInfo.DataSourceIndex);
            // Duration in milliseconds of the inclusive sample range, e.g. samples 0 to 999 at
            // 1000 Hz give 1000 ms; computed in long, so large spans do not overflow; a zero
            // SampleRate throws.
            long length = (1L + dropOutInfo.EndIndex - dropOutInfo.StartIndex) * 1000 / dropOutInfo.SampleRate;

            // Start called with DateTime.MinValue leaves no reference, so the record is dropped
            // after logging.
            if (_lastReceivedTime == DateTime.MinValue)
            {
                _logger.ErrorFormat("No valid lastreceivtime exists...");
                return;
            }
            TimeSpan ts = dropOutInfo.TimeStamp.Subtract(_lastReceivedTime);
            // Days are folded into hours, e.g. 1 day 2 h 3 min 4.5 s gives "26:03:04:500".
            string stringDropOutHeader = string.Format("{0:d2}:{1:d2}:{2:d2}:{3:d3}",
                ts.Hours + 24 * ts.Days,
                ts.Minutes,
                ts.Seconds,
                ts.Milliseconds);

            // For example, StartIndex 1000 adds 3000 ticks, that is 0.3 ms.
            DateTime realDropoutTime = dropOutInfo.TimeStamp + new TimeSpan(dropOutInfo.StartIndex * 3); //3 ticks per sample
            // FileShare.Read lets other readers open the file while it is written; the using block
            // closes it after each line.
            using (TextWriter w = new StreamWriter(new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.Read)))
            {
                // Tab-separated columns: relative time, local time of the dropout, length in ms, a
                // constant 0 and the reason.
                w.WriteLine("{0}\t{1:yyyy-MM-dd HH:mm:ss:fff}\t{2}\t0\t{3}",
                    stringDropOutHeader, realDropoutTime.ToLocalTime(),
                         length, dropOutInfo.Reason);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Clears the queue and drops the thread reference without signalling or joining the
        /// thread; Stop is what ends it. Later calls return at once.
        /// </summary>
        protected virtual void Dispose(
         bool disposing)
        {
            if (_bDisposed) return;

            if (disposing)
            {
                _dropOutInfoQueue.Clear();
                _generatorThread = null;
            }

            _bDisposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
