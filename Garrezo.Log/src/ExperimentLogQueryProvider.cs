/*
 * Answers count and page requests for experiment log entries by building SQL text against the
 * ExperimentLogEntries table on the master log's SQLite connection. Count and FetchRange read the
 * same filter state, a hardware-only flag and an optional whole-day local date range, so a pager
 * sees matching totals and slices. Stored times are UTC ticks, so local day bounds are converted
 * to UTC before querying and rows are converted back to local time. Count changes on the master
 * log are passed on through CountChanged.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;

namespace Garrezo.Log
{
    public class ExperimentLogQueryProvider : IItemsProvider<ExperimentLogEntry>
    {
        #region Instance Data and Constructor
        private DateTime _queryStartTime;
        private DateTime _queryEndTime;

        internal ExperimentLogQueryProvider(IMasterExperimentLog masterExperimentLog)
        {
            MasterExperimentLog = masterExperimentLog;
            // Both bounds start at the same instant, so switching FilterToDateRange on without
            // setting them limits results to the current local day.
            DateTime now = DateTime.Now;
            _queryEndTime = now;
            _queryStartTime = now;
            // Forwarding lets a pager listen only to this provider and refetch whenever the master
            // log reports a count change.
            masterExperimentLog.CountChanged += MasterExperimentLogOnCountChanged;
        }

        private void MasterExperimentLogOnCountChanged(object sender, EventArgs eventArgs)
        {
            RaiseCountChanged();
        }
        #endregion

        #region IItemsProvider
        /// <summary>
        /// A missing connection and any query failure both yield 0, so callers cannot tell an empty
        /// log from an error.
        /// </summary>
        public int Count
        {
            get
            {
                if(MasterExperimentLog.DB == null)
                {
                    return 0;
                }

                try
                {
                    // Get the count of logs
                    using (SQLiteCommand cmd = MasterExperimentLog.DB.CreateCommand())
                    {
                        cmd.CommandText = GenerateCountQuery();
                        using (SQLiteDataReader rdr = cmd.ExecuteReader())
                        {
                            // COUNT(*) yields one row, so a single Read positions the reader on it
                            // before column 0 is read.
                            rdr.Read();
                            // Convert accepts whichever integer type the provider returns for the
                            // count.
                            return Convert.ToInt32(rdr[0]);
                        }
                    }
                }
                catch(Exception)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Runs a fresh count query on every call; nothing is cached.
        /// </summary>
        public int FetchCount()
        {
            return Count;
        }

        public event EventHandler CountChanged;

        private void RaiseCountChanged()
        {
            if(CountChanged != null)
            {
                CountChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The day range applies only when FilterToDateRange is set and the end day is not before
        /// the start day. Otherwise the count covers all entries, optionally hardware-only.
        /// </summary>
        private string GenerateCountQuery()
        {
            // This condition and its branches mirror GenerateQuery; keep them in step or the count
            // and the pages will describe different row sets.
            if(FilterToDateRange && IsQueryTimeRangeValid)
            {
                // Both bounds are inclusive and compare raw tick values against the stored Time
                // column. In UTC+5, a local day maps to 19:00:00 UTC of the previous day through
                // 18:59:59 UTC.
                string countQueryBetweenDates = String.Format(
                        "SELECT Count(*) From ExperimentLogEntries where Time >= {0} and Time <= {1}",
                        GetDateTimeAtBeginningOfDay(_queryStartTime).Ticks,
                        GetDateTimeAtEndOfDay(_queryEndTime).Ticks);
                string countQueryBetweenDatesAndFilteredToHardwareEvents = String.Format(
                        "SELECT Count(*) From ExperimentLogEntries where Origin='Hardware' and Time >= {0} and Time <= {1}",
                        GetDateTimeAtBeginningOfDay(_queryStartTime).Ticks,
                        GetDateTimeAtEndOfDay(_queryEndTime).Ticks);

                if(FilterToHardwareEvents)
                {
                    return countQueryBetweenDatesAndFilteredToHardwareEvents;
                }
                else
                {
                    return countQueryBetweenDates;
                }
            }
            else
            {
                if(!FilterToHardwareEvents)
                {
                    return "SELECT Count(*) From ExperimentLogEntries";
                }
                else
                {
                    return "SELECT Count(*) From ExperimentLogEntries where Origin='Hardware'";
                }
            }
        }

        /// <summary>
        /// Builds the page query: rows ordered newest first by LogEntryId, skipping startIndex rows
        /// and returning at most count. For example, startIndex 50 and count 50 give the 51st to
        /// 100th newest matching entries.
        /// </summary>
        private string GenerateQuery(int startIndex, int count)
        {
            if(FilterToDateRange && IsQueryTimeRangeValid)
            {
                // Invariant culture keeps culture-specific number formatting out of the SQL text.
                string sortedInReverseQueryBetweenDates = String.Format(CultureInfo.InvariantCulture,
                        "select * from ExperimentLogEntries where Time >= {0} and Time <= {1} order by LogEntryId desc limit {2} offset {3}",
                        GetDateTimeAtBeginningOfDay(_queryStartTime).Ticks,
                        GetDateTimeAtEndOfDay(_queryEndTime).Ticks,
                        count,
                        startIndex);
                string sortedInReverseQueryBetweenDatesAndFilteredToHardwareEvents = String.Format(CultureInfo.InvariantCulture,
                        "select * from ExperimentLogEntries where Origin='Hardware' and Time >= {0} and Time <= {1} order by LogEntryId desc limit {2} offset {3}",
                        GetDateTimeAtBeginningOfDay(_queryStartTime).Ticks,
                        GetDateTimeAtEndOfDay(_queryEndTime).Ticks,
                        count,
                        startIndex);

                if(FilterToHardwareEvents)
                {
                    return sortedInReverseQueryBetweenDatesAndFilteredToHardwareEvents;
                }
                else
                {
                    return sortedInReverseQueryBetweenDates;
                }
            }
            else
            {
                // Without a valid date range only the hardware flag shapes the filter, matching
                // the count query's fallback.
                string sortedInReverse = String.Format(CultureInfo.InvariantCulture,
                        "select * from ExperimentLogEntries order by LogEntryId desc limit {0} offset {1}",
                        count,
                        startIndex);
                string sortedInReverseAndFilteredToHardware = String.Format(CultureInfo.InvariantCulture,
                        "select * from ExperimentLogEntries where Origin='Hardware' order by LogEntryId desc limit {0} offset {1}",
                        count,
                        startIndex);

                if(FilterToHardwareEvents)
                {
                    return sortedInReverseAndFilteredToHardware;
                }
                else
                {
                    return sortedInReverse;
                }
            }
        }

        /// <summary>
        /// Takes 23:59:59 of the local calendar day and moves it to UTC, the form the stored
        /// times take. In UTC+5 that is 18:59:59 UTC of the same day.
        /// </summary>
        private DateTime GetDateTimeAtEndOfDay(DateTime dateTime)
        {
            DateTime dateTimeAtEndOfDay = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, 23, 59, 59, DateTimeKind.Local);

            // ToUniversalTime applies the machine's time zone rules for that date, including
            // daylight saving.
            return dateTimeAtEndOfDay.ToUniversalTime();
        }

        /// <summary>
        /// Same conversion as GetDateTimeAtEndOfDay, giving local midnight at the start of the day
        /// in UTC.
        /// </summary>
        private DateTime GetDateTimeAtBeginningOfDay(DateTime dateTime)
        {
            DateTime dateTimeAtBeginningOfDay = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, 0, 0, 0, DateTimeKind.Local);

            return dateTimeAtBeginningOfDay.ToUniversalTime();
        }

        public IList<ExperimentLogEntry> GetAll()
        {
            // Takes the current count, then fetches that many rows in a second query; if the count
            // changes between the two, the returned list reflects the earlier count.
            return FetchRange(0, Count);
        }

        public IList<ExperimentLogEntry> FetchRange(int startIndex, int count)
        {
            // Returns an empty list rather than null, the same result as a failed query.
            if(MasterExperimentLog.DB == null)
            {
                return new List<ExperimentLogEntry>();
            }

            try
            {
                using (SQLiteCommand cmd = MasterExperimentLog.DB.CreateCommand())
                {
                    cmd.CommandText = GenerateQuery(startIndex, count);
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    {
                        // 50 is only the starting capacity; the list grows past it for larger
                        // pages.
                        List<ExperimentLogEntry> entries = new List<ExperimentLogEntry>(50);
                        while (rdr.Read())
                        {
                            entries.Add(new ExperimentLogEntry(
                                    new DateTime(Convert.ToInt64(rdr["Time"]), DateTimeKind.Utc).ToLocalTime(), 
                                    ExperimentLog.ValidateReaderColumn<String>(rdr["Origin"]),
                                    ExperimentLog.ValidateReaderColumn<String>(rdr["User"]),
                                    ExperimentLog.ValidateReaderColumn<String>(rdr["ComputerName"]),
                                    ExperimentLog.ValidateReaderColumn<String>(rdr["Description"]),
                                    ExperimentLog.ValidateReaderColumn<String>(rdr["ChangeFrom"]),
                                    ExperimentLog.ValidateReaderColumn<String>(rdr["ChangeTo"])));
                        }
                        return entries;
                    }
                }
            }
            catch(Exception)
            {
                // Any exception, such as a missing column, ends in an empty list.
                return new List<ExperimentLogEntry>();
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Restricts both queries to rows whose Origin is exactly 'Hardware', with or without the
        /// date range.
        /// </summary>
        public bool FilterToHardwareEvents { get; set; }

        /// <summary>
        /// Setting a bound raises no event, so callers must refetch the count and pages after
        /// changing it. The queries use only the calendar day of each bound.
        /// </summary>
        public DateTime QueryStartTime
        {
            get
            {
                return _queryStartTime;
            }
            set
            {
                _queryStartTime = value;
            }
        }

        public DateTime QueryEndTime
        {
            get
            {
                return _queryEndTime;
            }
            set
            {
                _queryEndTime = value;
            }
        }

        /// <summary>
        /// Takes effect only while IsQueryTimeRangeValid is true.
        /// </summary>
        public bool FilterToDateRange { get; set; }

        /// <summary>
        /// Compares whole days, as the queries do. An inverted range disables date filtering
        /// entirely instead of returning no rows.
        /// </summary>
        public bool IsQueryTimeRangeValid
        {
            get
            {
                return QueryEndTime.Date >= QueryStartTime.Date;
            }
        }

        /// <summary>
        /// The connection is read on every call, and a null DB makes Count 0 and FetchRange empty.
        /// </summary>
        internal IMasterExperimentLog MasterExperimentLog { get; set; }
        #endregion
    }
}
