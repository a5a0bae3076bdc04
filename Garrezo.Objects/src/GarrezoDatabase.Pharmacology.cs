/*
 * Looks up the pharm_species table by species name. GetSpeciesInfo returns every PotMinG/PotMaxG
 * pair for a name that parses as integers. GetSpeciesInfoByName picks one of the two columns with
 * a SQL CASE on the setting name and returns -1 when nothing usable comes back. GetSpeciesList
 * gives the names that these lookups accept.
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
        /// Get species info
        /// </summary>
        /// <param name="speciesName">species name</param>
        /// <returns>int[][]</returns>
        public int[][] GetSpeciesInfo(string speciesName)
        {
            // One entry per matching row, each a two-item array of minimum then maximum; the
            // result is an empty array when no row matches.
            var result = new List<int[]>();
            string QUERY = "select PotMinG, PotMaxG from pharm_species where SpeciesName = @SpeciesName";
            DbParameter[] parameters = {
                SqliteDatabase.CreateParameter("@SpeciesName", speciesName)
            };
            var ds = SqliteDatabase.ExecuteDataset(QUERY, parameters);
            if (ds != null)
            {
                if (ds.Tables.Count > 0)
                {
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        if (!row.IsNull(0))
                        {
                            if (!row.IsNull(1))
                            {
                                int i;
                                // Both values go through a string and int.TryParse, so a row is
                                // dropped when either column is NULL or not a whole number; for
                                // example, 12.5 fails to parse and the pair is skipped.
                                if (int.TryParse(Convert.ToString(row[0]), out i))
                                {
                                    int j;
                                    if (int.TryParse(Convert.ToString(row[1]), out j))
                                    {
                                        result.Add(new[] { i, j });
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Get from analyze tool -> EEG/EMG/Potential -> "New..." -> pharmacology settings -> species name dropdown
        /// </summary>
        /// <param name="speciesName">species name selected on the dropdown</param>
        /// <param name="settingName">PotMinG or PotMaxG - the low limit and high limit on the UI</param>
        /// <returns>low/high - depending on PotMinG or PotMaxG</returns>
        public int GetSpeciesInfoByName(string speciesName, string settingName)
        {
            // Any setting name other than PotMinG or PotMaxG makes the CASE yield NULL.
            // ExecuteScalar takes only the first column of the first row, so for a duplicated
            // species name the first row returned wins.
            string QUERY = "select case @SettingName when 'PotMinG' then PotMinG when 'PotMaxG' then PotMaxG end from pharm_species where SpeciesName = @SpeciesName";
            DbParameter[] parameters = {
                SqliteDatabase.CreateParameter("@SpeciesName", speciesName),
                SqliteDatabase.CreateParameter("@SettingName", settingName),
            };
            object val = SqliteDatabase.ExecuteScalar(CommandType.Text, QUERY, parameters);
            // An integer value may arrive as any of these types. A missing row (null), a NULL
            // (DBNull), or a real or text value falls through to -1. A stored -1 cannot be told
            // apart from not found.
            if (val is int || val is long || val is uint || val is ulong)
            {
                return Convert.ToInt32(val);
            }
            return -1;
        }

        /// <summary>
        /// GetSpeciesList (for dropdown on analyze tool -> EEG/EMG/Potential -> "New..." -> pharmacology settings)
        /// </summary>
        /// <returns>list of species name</returns>
        public List<string> GetSpeciesList()
        {
            var userInfo = new List<string>();
            string QUERY = "select SpeciesName from pharm_species";
            var ds = SqliteDatabase.ExecuteDataset(QUERY);
            if (ds != null)
            {
                if (ds.Tables.Count > 0)
                {
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        if (!row.IsNull(0))
                        {
                            // NULL and empty names are skipped. With no DISTINCT or ORDER BY, a
                            // duplicated name is listed as often as it is stored, in whatever
                            // order SQLite returns.
                            if (!string.IsNullOrEmpty(Convert.ToString(row[0])))
                            {
                                userInfo.Add(Convert.ToString(row[0]));
                            }
                        }
                    }
                }
            }

            return userInfo;
        }
    }
}
