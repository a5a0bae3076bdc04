namespace Garrezo.Objects
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;

    public partial class GarrezoDatabase
    {
        public string[] GetLogTimeRange()
        {
            // On an empty table min and max are null and come back as two empty strings, not an
            // empty array.
            string QUERY = "select min(RealTime), max(RealTime) from ApplicationLog";
            var ds = SqliteDatabase.ExecuteDataset(QUERY);
            if (ds != null)
            {
                if (ds.Tables.Count > 0)
                {
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        var row = ds.Tables[0].Rows[0];
                        return new[] { Convert.ToString(row[0]), Convert.ToString(row[1]) };
                    }
                }
            }
            return new string[0];
        }

        public DataSet GetAdminLog(int iLevel, string userId)
        {
            // Only the first six characters are compared, so entries whose UserID equals those six
            // characters are excluded.
            if (userId != null)
            {
                if (userId.Length > 6)
                {
                    userId = userId.Substring(0, 6);
                }
            }
            // With a null userId the != comparison is never true in SQL, so no rows are returned.
            string QUERY =
                @"SELECT level, EventType, EventDate, UserID
                FROM AdminLog
                WHERE (level = @Level)
                and UserID != @UserId";
            DbParameter[] parameters = {
                SqliteDatabase.CreateParameter("@Level", iLevel),
                SqliteDatabase.CreateParameter("@UserId", userId)
            };
            return SqliteDatabase.ExecuteDataset(QUERY, parameters);
        }

        /// <summary>
        /// Reading the log also rewrites it: rows without a time zone are deleted and every
        /// realtime is normalised before the final select.
        /// </summary>
        public DataSet GetApplicationLog()
        {
            string QUERY = string.Format("delete from applicationlog where timezone is null");
            int affectedRows = SqliteDatabase.ExecuteNonQuery(QUERY);

            QUERY = "SELECT realtime from applicationlog order by realtime";
            DataSet ds = SqliteDatabase.ExecuteDataset(QUERY);

            if (ds != null)
            {
                if (ds.Tables.Count > 0)
                {
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        DateTime realTime;

                        // Parsing uses the current culture; values that do not parse are deleted
                        // from the log, not kept.
                        if (DateTime.TryParse(Convert.ToString(row[0]), out realTime))
                        {
                            var parameters = new[]
                                        {
                                            SqliteDatabase.CreateParameter("@RealTime", realTime),     
                                            SqliteDatabase.CreateParameter("@OriginalRealTime", Convert.ToString(row[0]))
                                        };

                            // Rows are matched by their old text, so duplicate timestamps are all
                            // rewritten together, and a value already in the new form is simply
                            // written again.
                            QUERY = "update applicationlog set realtime = @RealTime where realtime = @OriginalRealTime";
                            int iRow = SqliteDatabase.ExecuteNonQuery(CommandType.Text, QUERY, parameters);
                        }
                        else
                        {
                            var parameters = new[]
                                        {
                                            SqliteDatabase.CreateParameter("@RealTime", Convert.ToString(row[0]))
                                        };

                            QUERY = "delete from applicationlog where realtime = @RealTime";
                            int iRow = SqliteDatabase.ExecuteNonQuery(CommandType.Text, QUERY, parameters);
                        }
                    }
                }
            }

            // The time zone is split at the first colon, e.g. "-05:00" gives tzHour "-05" and
            // tzMin "00"; sorting uses datetime(realtime), which relies on the normalised form
            // written above.
            QUERY = @"SELECT substr(timezone, 0, instr(timezone, ':')) as tzHour,
                    substr(timezone, instr(timezone, ':')+1, length(timezone)) as tzMin,
                    EventType, EmployeeID, EventDate, UDField1, UDField2, UDField3, UDField4, UDField5, KeyID
                FROM ApplicationLog
                WHERE 1=1 ORDER BY datetime(realtime)";
            return SqliteDatabase.ExecuteDataset(QUERY);
        }

        /// <summary>
        /// Writes an entry to the application log; a time zone following the last space
        /// of the real time is split off and stored separately.
        /// </summary>
        /// <param name="iLogFunction">
        /// The log function.
        /// </param>
        /// <param name="strLogMessage">
        /// The log message.
        /// </param>
        /// <param name="strUserName">
        /// The user name.
        /// </param>
        /// <param name="strRealTime">
        /// The real time, optionally followed by a space and the time zone.
        /// </param>
        /// <returns>
        /// True when the entry was written.
        /// </returns>
        public bool ApplicationLog(int iLogFunction, string strLogMessage, string strUserName, string strRealTime)
        {
            // Without a space in strRealTime, the local time zone id is stored instead of an
            // offset.
            string timezone = TimeZoneInfo.Local.Id;

            // datetime with timezone ( 8/6/2017 10:58:06 AM -05:00)
            if (strRealTime.LastIndexOf(" ", StringComparison.Ordinal) > 0)
            {
                // Example: "8/6/2017 10:58:06 AM -05:00" splits at the last space into
                // "8/6/2017 10:58:06 AM" and "-05:00".
                timezone = strRealTime.Substring(strRealTime.LastIndexOf(" ", StringComparison.Ordinal) + 1);

                // A trailing Z is stripped here, so an ISO string ending in Z with a space before
                // it stores the text before the Z.
                if (timezone.EndsWith("Z", StringComparison.Ordinal))
                {
                    // if timezone is Z, it means this datetime is generated by javascript toISOString()
                    timezone = timezone.Substring(0, timezone.Length - 1);
                }

                strRealTime =
                    strRealTime.Substring(0, strRealTime.LastIndexOf(" ", StringComparison.Ordinal));
            }

            // A null strRealTime throws on LastIndexOf before anything is written.
            return ApplicationLog(iLogFunction, strLogMessage, strUserName, strRealTime, timezone);
        }

        /// <summary>
        /// Writes an entry to the application log.
        /// </summary>
        /// <param name="iLogFunction">
        /// The log function.
        /// </param>
        /// <param name="strLogMessage">
        /// The log message.
        /// </param>
        /// <param name="strUserName">
        /// The user name.
        /// </param>
        /// <param name="strRealTime">
        /// The real time.
        /// </param>
        /// <param name="strTimeZone">
        /// The time zone.
        /// </param>
        /// <returns>
        /// True when the entry was written.
        /// </returns>
        public bool ApplicationLog(int iLogFunction, string strLogMessage, string strUserName, string strRealTime, string strTimeZone)
        {
            // EmployeeID is filled from the CollectionSystemId setting, not from the user name.
            string strEmployeeId = GetSettingString("CollectionSystemId");
            string QUERY = @"INSERT INTO ApplicationLog (realTime, TimeZone, UserName, LogMessage, EmployeeID) 
                values (@RealTime, @TimeZone, @UserName, @LogMessage, @EmployeeID)";
            DbParameter[] parameters = {
                    SqliteDatabase.CreateParameter("@RealTime", strRealTime), 
                    SqliteDatabase.CreateParameter("@TimeZone", strTimeZone), 
                    SqliteDatabase.CreateParameter("@UserName", strUserName),
                    SqliteDatabase.CreateParameter("@LogMessage", strLogMessage),
                    SqliteDatabase.CreateParameter("@EmployeeID", strEmployeeId)
                };
            int iRow = SqliteDatabase.ExecuteNonQuery(CommandType.Text, QUERY, parameters);

            // Always true once the insert returns; failures surface only as exceptions.
            return true;
        }

        /// <summary>
        /// Get Audit Reasons 
        /// </summary>
        /// <returns>
        /// The list of audit reasons.
        /// </returns>
        public List<string> GetAuditReasons()
        {
            var userInfo = new List<string>();
            // Reasons are the lookup rows whose type is named 'Audit Type'; if that type is
            // missing the list is empty.
            string QUERY = "select text from lookup where lookuptypeid =(select lookuptypeid from lookuptype where name = 'Audit Type')";
            var ds = SqliteDatabase.ExecuteDataset(QUERY);
            if (ds != null)
            {
                if (ds.Tables.Count > 0)
                {
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        if (!row.IsNull(0))
                        {
                            userInfo.Add(row[0].ToString());
                        }
                    }
                }
            }

            return userInfo;
        }
    }
}
