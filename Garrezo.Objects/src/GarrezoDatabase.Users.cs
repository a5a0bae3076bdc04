namespace Garrezo.Objects
{
    using System;

    public partial class GarrezoDatabase
    {
        /// <summary>
        /// Get next past user info (for login)
        /// </summary>
        /// <param name="rowNumber">row number (NOTE: zero-based index)</param>
        /// <returns>string:  "{LevelValue} {UserName}"</returns>
        public string GetNextPastUser(int rowNumber)
        {
            // The list is sorted case-insensitively by name and re-read on every call, so stepping
            // rowNumber from 0 walks the users in a stable order as long as Users does not change.
            var ds = SqliteDatabase.ExecuteDataset("SELECT LevelValue, UserName FROM Users order by upper(Username)");
            if (ds != null)
            {
                if (ds.Tables.Count > 0)
                {
                    // A negative rowNumber passes this check and throws on the row lookup.
                    if (ds.Tables[0].Rows.Count > rowNumber)
                    {
                        var row = ds.Tables[0].Rows[rowNumber];
                        // Example: LevelValue 3 and UserName "abc" give "3 abc"; past the end the
                        // result is empty.
                        return string.Format("{0} {1}", Convert.ToInt32(row[0]), Convert.ToString(row[1]));
                    }
                }
            }

            return string.Empty;
        }
    }
}
