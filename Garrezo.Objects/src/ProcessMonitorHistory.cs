/*
 * Tracks CPU time per process across successive snapshots and reports the busiest processes. Each
 * AddInterval call reads every process's cumulative processor time, stores the change since the
 * previous snapshot in a per-interval record, and keeps a bounded queue of those records.
 * GetSortedTotals sums each process's changes over the queued intervals and orders them from
 * largest to smallest. GetMostActive and GetLogString both read that ordering. The first call that
 * stores any times only sets baselines, so no interval exists before a second call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.ComponentModel;

namespace Garrezo.Objects
{
    public class ProcessMonitorHistory
    {
        Dictionary<int, string> m_ProcessNames = new Dictionary<int, string>();
        /// <summary>
        /// Holds PIDs whose time read was denied, with the name seen then. A later process with the
        /// same PID and name is skipped outright, while a reused PID under a different name is read
        /// again.
        /// </summary>
        Dictionary<int, string> m_ProcessMissed = new Dictionary<int, string>();
        /// <summary>
        /// Holds the last cumulative processor seconds per PID, or -1 where the read failed.
        /// Entries are never removed.
        /// </summary>
        Dictionary<int, double> m_ProcessTime = new Dictionary<int, double>();
        /// <summary>
        /// Queue of per-snapshot records, oldest first, trimmed toward IntervalCount.
        /// </summary>
        Queue<ProcessMonitorRecord> m_Intervals = new Queue<ProcessMonitorRecord>();
        /// <summary>
        /// Seconds of processor time between two snapshots at which a process counts as busy.
        /// </summary>
        double m_Threshold = 1.0;
        int m_IntervalCount = 20;


        public ProcessMonitorHistory()
        {
        }
        

        public double Threshold
        {
            get { return m_Threshold; }
            set { m_Threshold = value; }
        }

        public int IntervalCount
        {
            get { return m_IntervalCount; }
            set { m_IntervalCount = value; }
        }

        public string AddInterval(string szTime, Process[] processes)
        {
            if (null == processes)
                return "";

            StringBuilder sb = new StringBuilder(szTime + "\nHIGH TOTAL UTILIZATION PROCESSES:\n");
            // Without baselines there is nothing to subtract from, so this pass only fills
            // m_ProcessTime.
            bool bStart = m_ProcessTime.Count == 0;
            bool bHighUtil = false;
            ProcessMonitorRecord currentInterval = new ProcessMonitorRecord();
            currentInterval.Timestamp = szTime;

            foreach (var p in processes)
            {
                if (p.Id == 0)
                    continue;

                string szName = "<unknown>";
                double dTime = -1.0;

                try
                {
                    szName = p.ProcessName;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }

                // Skipping here avoids retrying a read already known to be denied for this same
                // process.
                if (m_ProcessMissed.ContainsKey(p.Id))
                {
                    if (szName == m_ProcessMissed[p.Id])
                        continue;
                }
                try
                {
                    dTime = p.TotalProcessorTime.TotalSeconds;
                }
                catch (Win32Exception exe)
                {
                    // Native code 5 means access denied. Only that case marks the PID as missed,
                    // and other failures are retried on the next call.
                    if (5 == exe.NativeErrorCode)
                    {
                        Console.WriteLine(String.Format("Access denied for process name {0}, setting to missed.", szName));
                        m_ProcessMissed[p.Id] = szName;
                    }
                    else
                    {

                        Console.WriteLine(exe);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }


                if (szName == "IExceptionLogger")
                {
                    Console.WriteLine("IException time = " + dTime);
                }

                double previousTime = 0.0;
                
                if (m_ProcessTime.ContainsKey(p.Id))
                    previousTime = m_ProcessTime[p.Id];

                // A failed read leaves dTime at -1, so usage is -1. Otherwise it is the difference
                // from the baseline: 12.5 then 14.0 gives 1.5, which meets the default threshold
                // of 1.0. A PID with no baseline is compared with 0, so its whole cumulative time
                // counts.
                double dUsage = Math.Abs(dTime - -1.0) < float.Epsilon ? -1.0 : dTime - previousTime;

                if (!bStart)
                {
                    // This stores the name from the guarded read above, so it is "<unknown>"
                    // where that read failed.
                    m_ProcessNames[p.Id] = szName;
                    currentInterval.ProcessTimes[p.Id] = dUsage;

                    if (dUsage >= m_Threshold)
                    {
                        bHighUtil = true;
                        sb.Append("\nNAME: ")
                          .Append(szName)
                          .Append(" PID: ")
                          .Append(p.Id)
                          .Append(" ")
                          .Append(dUsage)
                          .Append("\n");
                    }
                }

                // This runs on the seeding pass too, which is what makes the next call's
                // differences possible.
                m_ProcessTime[p.Id] = dTime;
            }
            sb.Append("\n");

            if (!bStart)
                m_Intervals.Enqueue(currentInterval);

            // Only one record is dropped per call. With the default of 20, the 21st record evicts
            // the oldest, and lowering IntervalCount shrinks the queue by one record per call.
            if (m_Intervals.Count > m_IntervalCount)
            {
                var gone = m_Intervals.Dequeue();
            }

            // Callers get an empty string both for a quiet interval and for the seeding pass.
            if (bHighUtil)
                return sb.ToString();
            else
                return "";
        }

        public string GetMostActive()
        {
            string result = "";

            var sorted = GetSortedTotals();

            if (null == sorted)
                throw new ArgumentNullException("sorted list in History is null");

            // Takes at most the top four totals. A total counts here only if it is strictly above
            // the threshold, and it is summed over all queued intervals rather than one.
            for (int i = 0; i < Math.Min(4, sorted.Count); ++i)
            {
                if (sorted[i].Value > m_Threshold)
                    result += " " + m_ProcessNames[sorted[i].Key] + " ";
            }

            return result;
        }

        protected List<KeyValuePair<int, double>> GetSortedTotals()
        {
            List<KeyValuePair<int, double>> totals = new List<KeyValuePair<int, double>>();

            // A process recorded once but absent from every queued interval gets no total and
            // drops out of the results.
            foreach (var proc in m_ProcessNames)
            {
                bool bFound = false;
                double total = 0.0;

                foreach (var interval in m_Intervals)
                {
                    if (interval.ProcessTimes.ContainsKey(proc.Key))
                    {
                        total += interval.ProcessTimes[proc.Key];
                        bFound = true;
                    }
                }

                if (bFound)
                    totals.Add(new KeyValuePair<int, double>(proc.Key, total));

            }

            // Sorts in descending order, so index 0 holds the largest summed usage.
            totals.Sort(new Comparer());

            return totals;
        }

        public string GetLogString()
        {
            var sorted = GetSortedTotals();

            StringBuilder sb = new StringBuilder("\n");

            foreach (var p in sorted)
                sb.Append(p.Key.ToString(CultureInfo.InvariantCulture) + ": " + m_ProcessNames[p.Key] + "\n");

            sb.Append("\n");

            foreach (var interval in m_Intervals)
            {
                sb.Append(interval.Timestamp + "\n");
                // Rows follow the same order as the header list. A process missing from this
                // interval still gets an empty line, so positions stay aligned.
                foreach (var p in sorted)
                {
                    if (interval.ProcessTimes.ContainsKey(p.Key))
                        sb.Append(interval.ProcessTimes[p.Key]);
                    sb.Append("\n");
                }
                sb.Append("\n");
            }

            return sb.ToString();
        }

        private class ProcessMonitorRecord
        {
            public string Timestamp;
            public Dictionary<int, double> ProcessTimes = new Dictionary<int, double>();
        }

        /// <summary>
        /// Sorts larger values first and treats equal values as ties, with no secondary key.
        /// </summary>
        private class Comparer : IComparer<KeyValuePair<int, double>>
        {
            public int Compare(KeyValuePair<int, double> x, KeyValuePair<int, double> y)
            {
                if (x.Value > y.Value)
                    return -1;
                else if (x.Value < y.Value)
                    return 1;
                else
                    return 0;
            }
        }
    }
}
