/*
 * Reads and writes the settings kept in the misc table and the rows of the Users table, all
 * through the shared static SQLite connection. UpdateMisc writes tech email, analysis reset and
 * replay speed, then copies them into the instance properties that the constructor first filled
 * from misc. UpdateSecurityInfo and GetSecurityInfo write and read one username column in misc.
 * UpdateUserList replaces the Users rows inside one transaction, and GetUserList reads them back
 * newest first, with NULL text columns turned into empty strings.
 */
namespace Garrezo.Objects
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;

    public partial class GarrezoDatabase
    {
        /// <summary>
        /// Update misc table
        /// </summary>
        /// <param name="techSupportEmail">tech support email</param>
        /// <param name="analysisReset">analysis reset time (s)</param>
        /// <param name="replaySpeed">replay speed (kbps)</param>
        public void UpdateMisc(string techSupportEmail, int analysisReset, int replaySpeed)
        {
            // Any failure, including the update itself, is traced and rethrown to the caller,
            // and the cached properties keep their old values.
            try
            {
                // The update has no WHERE clause, so every row of misc gets these values, while
                // the constructor and GetSecurityInfo read only the first row.
                string QUERY = "update misc set TechEmail=@TechEmail, AnalysisReset=@AnalysisReset, ReplaySpeed=@ReplaySpeed";
                DbParameter[] parameters = {
                   SqliteDatabase.CreateParameter("@TechEmail", techSupportEmail),
                    SqliteDatabase.CreateParameter("@AnalysisReset", analysisReset),
                    SqliteDatabase.CreateParameter("@ReplaySpeed", replaySpeed),
                };
                SqliteDatabase.ExecuteNonQuery(CommandType.Text, QUERY, parameters);
                // The properties have private setters that are otherwise set only by the
                // constructor, so this keeps the instance in step with the table without reading
                // misc again.
                this.TechSupportEmail = techSupportEmail;
                this.AnalysisReset = analysisReset;
                this.ReplaySpeed = replaySpeed;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("UpdateMisc: " + ex.Message);
                throw;
            }
        }

        public void UpdateSecurityInfo(string strUsername)
        {
            // As in UpdateMisc, there is no WHERE clause, so the username is written into every
            // misc row.
            string QUERY = "update misc set SecurityFileUsername=@UserName";
            DbParameter[] parameters = {
                SqliteDatabase.CreateParameter("@UserName", strUsername)
            };

            int iRow = SqliteDatabase.ExecuteNonQuery(CommandType.Text, QUERY, parameters);
        }

        public string GetSecurityInfo()
        {
            // The result stays empty when there is no dataset, no table, no row, or a NULL column;
            // only the first row is read.
            string strUsername = string.Empty;

            string QUERY = "select SecurityFileUsername from misc";
            var ds = SqliteDatabase.ExecuteDataset(QUERY);
            if (ds != null)
            {
                if (ds.Tables.Count > 0)
                {
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        if (!ds.Tables[0].Rows[0].IsNull(0))
                        {
                            strUsername = Convert.ToString(ds.Tables[0].Rows[0][0]);
                        }
                    }
                }
            }

            return strUsername;
        }

        /// <summary>
        /// Replaces the whole user list: all rows are deleted first, so an empty list clears Users,
        /// and a failure partway through rolls back to the old list.
        /// </summary>
        public void UpdateUserList(List<Tuple<int, string, int, string, string>> users)
        {
            // The delete and all inserts run on the connection the transaction was begun on, and
            // none of them is committed until Commit is reached.
            using (var transaction = SqliteDatabase.BeginTransaction())
            {
                // delete all
                string QUERY = "delete from Users";
                Int32 rowsAffected = SqliteDatabase.ExecuteNonQuery(QUERY);

                // Each user is a separate insert inside the one transaction; the order of the list
                // is not kept, since readers sort on their own.
                foreach (var item in users)
                {
                    // Tuple items map in order to LevelValue, UserName, LevelID, AddedBy and
                    // DateAdded. This shape differs from the tuple GetUserList returns, so a list
                    // read back cannot be passed straight in.
                    QUERY = "insert into Users (LevelValue, UserName, LevelID, AddedBy, DateAdded) values(@LevelValue, @UserName, @LevelID, @AddedBy, @DateAdded)";
                    DbParameter[] parameters = {
                        SqliteDatabase.CreateParameter("@LevelValue", item.Item1),
                        SqliteDatabase.CreateParameter("@UserName", item.Item2),
                        SqliteDatabase.CreateParameter("@LevelID", item.Item3),
                        SqliteDatabase.CreateParameter("@AddedBy", item.Item4),
                        SqliteDatabase.CreateParameter("@DateAdded", item.Item5)
                    };

                    int iRow = SqliteDatabase.ExecuteNonQuery(CommandType.Text, QUERY, parameters);
                }

                transaction.Commit();
            }
        }

        public List<Tuple<int, string, string, string, string, int>> GetUserList()
        {
            List<Tuple<int, string, string, string, string, int>> results = new List<Tuple<int, string, string, string, string, int>>();

            string QUERY = "SELECT keyid, Username, Level, DateAdded, AddedBy, LevelValue FROM Users order by DateAdded desc";
            var ds = SqliteDatabase.ExecuteDataset(QUERY);
            if (ds != null)
            {
                if (ds.Tables.Count > 0)
                {
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        // Unlike the text columns, keyid and LevelValue are converted without a
                        // null check, so a NULL in either makes Convert.ToInt32 throw and the
                        // whole read fails.
                        int id = Convert.ToInt32(row[0]);
                        string username = string.Empty;
                        string level = string.Empty;
                        string dateadded = string.Empty;
                        string addedby = string.Empty;
                        int levelvalue = Convert.ToInt32(row[5]);

                        // Each NULL text column becomes an empty string, so the tuple never holds
                        // a null string.
                        if (!row.IsNull(1))
                        {
                            username = Convert.ToString(row[1]);
                        }
                        if (!row.IsNull(2))
                        {
                            level = Convert.ToString(row[2]);
                        }
                        if (!row.IsNull(3))
                        {
                            dateadded = Convert.ToString(row[3]);
                        }
                        if (!row.IsNull(4))
                        {
                            addedby = Convert.ToString(row[4]);
                        }

                        // Items are keyid, Username, Level, DateAdded, AddedBy, LevelValue,
                        // matching the column order of the SELECT.
                        Tuple<int, string, string, string, string, int> user = Tuple.Create(id, username, level, dateadded, addedby, levelvalue);
                        results.Add(user);
                    }
                }
            }

            // The list is empty when the query gives no dataset or no table.
            return results;
        }
    }
}
