/*
 * Samples the system's running processes on a background thread at a fixed interval and feeds each
 * sample to a ProcessMonitorHistory. StartMonitoring runs MonitoringLoop on a
 * below-normal-priority thread. Each pass takes a timestamp, snapshots all processes, hands them
 * to the history, disposes them and passes any non-empty interval text to the log delegate.
 * StopMonitoring signals an event and waits for the thread, after which LogText and MostActiveText
 * hold summaries built when the loop ended. Settings and delegates can be changed only while no
 * monitoring thread exists.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Garrezo.Objects
{
    public class ProcessMonitor
    {
        private Thread monitoringThread;
        private TimeStringDelegate TimeStrDelegate;
        private LogIntervalDelegate LogIntervalDele;
        private string fullLog;
        private string mostActiveString;
        private readonly AutoResetEvent exitEvent = new AutoResetEvent(false);
        /// <summary>
        /// Seconds between samples; the loop waits intervalLength * 1000 milliseconds.
        /// </summary>
        private int intervalLength = 5;
        private int intervalCount = 24;



        public ProcessMonitor()
        {  }

        public TimeStringDelegate TimeDelegate
        {
            set
            {
                AssertMonitoringNotInProgress();
                TimeStrDelegate = value;
            }
        }

        public LogIntervalDelegate LogDelegate
        {
            set
            {
                AssertMonitoringNotInProgress();
                LogIntervalDele = value;
            }
        }

        public int IntervalLength
        {
            get
            {
                return intervalLength;
            }
            set
            {
                AssertMonitoringNotInProgress();
                intervalLength = value;
            }
        }

        public int IntervalCount
        {
            get
            {
                return intervalCount;
            }
            set
            {
                AssertMonitoringNotInProgress();
                intervalCount = value;
            }
        }



        /// <summary>
        /// A non-null monitoringThread marks a run in progress, and StopMonitoring clears it only
        /// after Join, so settings become writable again once the thread has ended.
        /// </summary>
        private void AssertMonitoringNotInProgress()
        {
            if (monitoringThread != null)
            {
                throw new Exception("Process monitoring already in progress.");
            }
        }

        public void StartMonitoring()
        {
            AssertMonitoringNotInProgress();
            monitoringThread = new Thread(MonitoringLoop);
            monitoringThread.Priority = ThreadPriority.BelowNormal;
            monitoringThread.Start();
        }

        public void StopMonitoring()
        {
            if (monitoringThread == null)
            {
                return;
            }
            // Setting the event wakes the loop from its wait early, so stopping does not sit out
            // the rest of the interval.
            bool signalSet = exitEvent.Set();
            monitoringThread.Join();
            monitoringThread = null;
        }

        public string LogText
        {
            get
            {
                return fullLog;
            }
        }

        public string MostActiveText
        {
            get
            {
                return mostActiveString;
            }
        }

        public void MonitoringLoop()
        {
            ProcessMonitorHistory pm = new ProcessMonitorHistory();
            // Scales with interval length and core count; for example, 5 seconds on 8 processors
            // gives 5 * 8 * 0.1 = 4.0.
            pm.Threshold = intervalLength * Environment.ProcessorCount * 0.1;
            pm.IntervalCount = intervalCount;

            bool endThread = false;
            while (!endThread)
            {
                // Without a time delegate, the local wall-clock time as a long time string is
                // used.
                string time = (TimeStrDelegate == null) ? DateTime.Now.ToLongTimeString() : TimeStrDelegate();

                Process[] procs = Process.GetProcesses();

                string interval = pm.AddInterval(time, procs);

                // Disposed only after AddInterval has used them.
                foreach (Process proc in procs)
                {
                    proc.Dispose();
                }

                if (interval.Length > 0 && LogIntervalDele != null)
                {
                    LogIntervalDele(interval);
                }

                // True when StopMonitoring has set the event, which ends the loop after this pass;
                // a timeout returns false and another sample follows.
                endThread = exitEvent.WaitOne(intervalLength * 1000, true);
            }

            // Reached only after the loop ends, so LogText and MostActiveText stay null until a
            // first run has stopped.
            fullLog = pm.GetLogString();
            mostActiveString = pm.GetMostActive();
        }
    }
}
