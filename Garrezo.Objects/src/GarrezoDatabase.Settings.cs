/*
 * Keeps named settings and bin-set definitions in a SQLite database, using the shared static
 * SqliteDatabase helper for every query and command. Integer and string settings are stored as
 * text with a type code. Blob settings get a row first and then have their bytes written through a
 * parameter. AddNewSettings seeds defaults by checking the type code that GetSettingType reports
 * for each name. CreateBinSetTables uses a version setting so that the bin-set tables and the
 * default rat and mouse sets are created only once; the version is written after creation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using System.Text;
using Garrezo.Logger;
using Garrezo.Objects.Variability;

namespace Garrezo.Objects
{
    public partial class GarrezoDatabase
    {
        #region Protected Methods

        /// <summary>
        /// Seeds default settings. Checks against 0 add a value only when the setting is absent, so
        /// a user's value survives. Checks against DBVT_LONG or DBVT_STRING also rewrite the setting whenever its
        /// stored type differs, replacing any existing value with the default.
        /// </summary>
        protected static void AddNewSettings()
        {
            // GetSettingType returns 0 when the lookup yields no row, so each == 0 test below
            // fires only for a setting that is absent or whose stored type code is 0.
            if (GetSettingType(CED7CB5A2194.CE6C2DC9F) == 0)
            {
                AddSetting(CED7CB5A2194.CE6C2DC9F, 6);
            }
            if (GetSettingType(CED7CB5A2194.CB6AC3D19) == 0)
            {
                AddSetting(CED7CB5A2194.CB6AC3D19, 3);
            }
            if (GetSettingType(CED7CB5A2194.C947BFD50) == 0)
            {
                AddSetting(CED7CB5A2194.C947BFD50, 2);
            }
            if (GetSettingType(CED7CB5A2194.CC06336DD) == 0)
            {
                AddSetting(CED7CB5A2194.CC06336DD, 1);
            }
            // Any type other than DBVT_LONG triggers this, including a present setting of another type.
            // AddSetting(int) writes DBVT_LONG, so the stored type becomes whatever that enum
            // value is.
            if (GetSettingType(CED7CB5A2194.CAB2EDA19) != (int)DBVT_TYPE.DBVT_LONG)
            {
                // For example, if this setting is stored with a string type code, the test passes
                // and AddSetting(name, 6000) runs. That writes the text "6000" through the update
                // branch of the three-argument AddSetting, because the row already exists.
                AddSetting(CED7CB5A2194.CAB2EDA19, 6000);
            }
            if (GetSettingType(CED7CB5A2194.CB5E8ACF7) != (int)DBVT_TYPE.DBVT_LONG)
            {
                AddSetting(CED7CB5A2194.CB5E8ACF7, 100);
            }
            if (GetSettingType(CED7CB5A2194.CA16E3CF1) == 0)
            {
                AddSetting(CED7CB5A2194.CA16E3CF1, 100);
            }
            if (GetSettingType(CED7CB5A2194.CD7C860C6) == 0)
            {
                AddSetting(CED7CB5A2194.CD7C860C6, 0);
            }
            if (GetSettingType(CED7CB5A2194.C0751E8F0) == 0)
            {
                AddSetting(CED7CB5A2194.C0751E8F0, 3);
            }
            if (GetSettingType(CED7CB5A2194.C0E80F625) == 0)
            {
                AddSetting(CED7CB5A2194.C0E80F625, 2);
            }
            if (GetSettingType(CED7CB5A2194.C69FBE571) == 0)
            {
                AddSetting(CED7CB5A2194.C69FBE571, 1);
            }
            if (GetSettingType(CED7CB5A2194.C6B519337) != (int)DBVT_TYPE.DBVT_LONG)
            {
                AddSetting(CED7CB5A2194.C6B519337, 0);
            }
            // DBVT_STRING is tested here and the string overload of AddSetting is used, so a mismatched
            // stored type is replaced by the string default.
            if (GetSettingType(CED7CB5A2194.C28097247) != (int)DBVT_TYPE.DBVT_STRING)
            {
                AddSetting(CED7CB5A2194.C28097247, CED7CB5A2194.C78178F31);
            }
            if (GetSettingType(CED7CB5A2194.C84C83FF7) != (int)DBVT_TYPE.DBVT_LONG)
            {
                AddSetting(CED7CB5A2194.C84C83FF7, 1);
            }
            if (GetSettingType(CED7CB5A2194.C275CE44E) != (int)DBVT_TYPE.DBVT_LONG)
            {
                AddSetting(CED7CB5A2194.C275CE44E, 760);
            }
            if (GetSettingType(CED7CB5A2194.C8AD6FCE9) != (int)DBVT_TYPE.DBVT_LONG)
            {
                AddSetting(CED7CB5A2194.C8AD6FCE9, 0);
            }
            if (GetSettingType(CED7CB5A2194.C92F3E559) != (int)DBVT_TYPE.DBVT_STRING)
            {
                AddSetting(CED7CB5A2194.C92F3E559, CED7CB5A2194.C629D914D);
            }
            if (GetSettingType(CED7CB5A2194.CB1194D81) != (int)DBVT_TYPE.DBVT_STRING)
            {
                AddSetting(CED7CB5A2194.CB1194D81, CED7CB5A2194.C71D18635);
            }
            if (GetSettingType(CED7CB5A2194.C8704EC9E) != (int)DBVT_TYPE.DBVT_STRING)
            {
                AddSetting(CED7CB5A2194.C8704EC9E, CED7CB5A2194.C958A32EB);
            }
            if (GetSettingType(CED7CB5A2194.CD25BFE3E) != (int)DBVT_TYPE.DBVT_STRING)
            {
                AddSetting(CED7CB5A2194.CD25BFE3E, CED7CB5A2194.CCBCBAB30);
            }
            if (GetSettingType(CED7CB5A2194.C9C309B64) != (int)DBVT_TYPE.DBVT_STRING)
            {
                AddSetting(CED7CB5A2194.C9C309B64, CED7CB5A2194.CB7DD0624);
            }
            if (GetSettingType(CED7CB5A2194.C9A6D6029) != (int)DBVT_TYPE.DBVT_STRING)
            {
                AddSetting(CED7CB5A2194.C9A6D6029, CED7CB5A2194.C6EBC8A24);
            }
            if (GetSettingType(CED7CB5A2194.C73FC35C7) != (int)DBVT_TYPE.DBVT_STRING)
            {
                AddSetting(CED7CB5A2194.C73FC35C7, CED7CB5A2194.C43E8C19A);
            }
            if (GetSettingType(CED7CB5A2194.CB327367E) != (int)DBVT_TYPE.DBVT_STRING)
            {
                AddSetting(CED7CB5A2194.CB327367E, CED7CB5A2194.CBA97A1CF);
            }
            if (GetSettingType(CED7CB5A2194.C3392E785) != (int)DBVT_TYPE.DBVT_STRING)
            {
                AddSetting(CED7CB5A2194.C3392E785, CED7CB5A2194.C1A1E98A2);
            }
            if (GetSettingType(CED7CB5A2194.C76E61307) != (int)DBVT_TYPE.DBVT_LONG)
            {
                AddSetting(CED7CB5A2194.C76E61307, 15);
            }
            if (GetSettingType(CED7CB5A2194.C4D381C55) != (int)DBVT_TYPE.DBVT_LONG)
            {
                AddSetting(CED7CB5A2194.C4D381C55, 1);
            }
            if (GetSettingType(CED7CB5A2194.C6132EFD1) != (int)DBVT_TYPE.DBVT_LONG)
            {
                AddSetting(CED7CB5A2194.C6132EFD1, 5);
            }
            if (GetSettingType(CED7CB5A2194.C4FDA857B) != (int)DBVT_TYPE.DBVT_LONG)
            {
                AddSetting(CED7CB5A2194.C4FDA857B, 30);
            }
            if (GetSettingType(CED7CB5A2194.C953DB1ED) != (int)DBVT_TYPE.DBVT_LONG)
            {
                AddSetting(CED7CB5A2194.C953DB1ED, 60);
            }
            if (GetSettingType(CED7CB5A2194.C7067044B) != (int)DBVT_TYPE.DBVT_LONG)
            {
                AddSetting(CED7CB5A2194.C7067044B, 100);
            }
            if (GetSettingType(CED7CB5A2194.C2E9C1D1F) != (int)DBVT_TYPE.DBVT_LONG)
            {
                AddSetting(CED7CB5A2194.C2E9C1D1F, 24);
            }
            if (GetSettingType(CED7CB5A2194.C0EBC6409) != (int)DBVT_TYPE.DBVT_LONG)
            {
                AddSetting(CED7CB5A2194.C0EBC6409, 500);
            }
            if (GetSettingType(CED7CB5A2194.C1DB845AE) != (int)DBVT_TYPE.DBVT_LONG)
            {
                AddSetting(CED7CB5A2194.C1DB845AE, 0);
            }
            if (GetSettingType(CED7CB5A2194.C7BCC3E3D) != (int)DBVT_TYPE.DBVT_LONG)
            {
                AddSetting(CED7CB5A2194.C7BCC3E3D, 3072);
            }
            if (GetSettingType(CED7CB5A2194.C9F61B9EE) != (int)DBVT_TYPE.DBVT_LONG)
            {
                AddSetting(CED7CB5A2194.C9F61B9EE, 5);
            }
        }

        protected static void ValidateSettings()
        {
            // DeleteSetting removes this one name only when exactly one matching row exists;
            // otherwise the call changes nothing.
            DeleteSetting(CED7CB5A2194.C8A94A0A4);
        }

        #endregion Protected Methods

        #region Public Methods

        /// <summary>
        /// The number is stored as its string form, so 6000 is written as "6000". DBVT_LONG reaches
        /// the SQL only when a new row is inserted.
        /// </summary>
        public static void AddSetting(string settingName, int settingValue)
        {
            AddSetting(settingName, settingValue.ToString(), DBVT_TYPE.DBVT_LONG);
        }

        public static void AddSetting(string settingName, string settingValue)
        {
            AddSetting(settingName, settingValue, DBVT_TYPE.DBVT_STRING);
        }

        protected static void AddSetting(string settingName, string settingValue, DBVT_TYPE dataType)
        {
            // The name and value both get this Replace before being formatted into SQL text. Every
            // other name lookup here applies the same Replace, so writes and reads use the same
            // form of the name.
            settingName = settingName.Replace(CED7CB5A2194.CED22D656, CED7CB5A2194.C0D184045);
            settingValue = settingValue.Replace(CED7CB5A2194.CED22D656, CED7CB5A2194.C0D184045);
            string query;
            object count = SqliteDatabase.ExecuteScalar(string.Format(CED7CB5A2194.C87CB5903, settingName));
            // A null or zero count means no row exists for the name, so the insert branch is
            // taken. Any positive count takes the update branch.
            if (count != null && Convert.ToInt64(count) > 0L)
            {
                // dataType is not among the format arguments here, so it reaches the SQL only on
                // the insert branch.
                query = string.Format(CED7CB5A2194.C8E57C2C3, settingValue, settingName);
            }
            else
            {
                // The format arguments are the name, the numeric type code and the value, in that
                // order.
                query = string.Format(CED7CB5A2194.C00E28494, settingName, (int)dataType, settingValue);
            }
            SqliteDatabase.ExecuteNonQuery(query);
        }

        /// <summary>
        /// Blob settings are written in two steps. A row with type DBVT_BINARY is created first if none
        /// exists, then the bytes are always written through a binary parameter, since raw bytes
        /// cannot be formatted into the SQL text.
        /// </summary>
        public static void AddSetting(string settingName, byte[] value)
        {
            settingName = settingName.Replace(CED7CB5A2194.CED22D656, CED7CB5A2194.C0D184045);

            // If setting does not exist, add it!.
            object count = SqliteDatabase.ExecuteScalar(string.Format(CED7CB5A2194.C694FBDC2, settingName));
            // The inserted row carries only the name and the DBVT_BINARY code. The bytes are
            // written by the parameterized update below, which runs whether or not the row was
            // just created.
            if (count == null || Convert.ToInt64(count) == 0L)
            {
                string query = string.Format(CED7CB5A2194.C1EA00C69, settingName, (int)DBVT_TYPE.DBVT_BINARY);
                SqliteDatabase.ExecuteNonQuery(query);
            }

            // Update setting.
            using (SQLiteCommand cmd = SqliteDatabase.CreateCommand())
            {
                cmd.CommandText = CED7CB5A2194.CC6E96D7C;
                cmd.Parameters.Add(new SQLiteParameter(CED7CB5A2194.C866C7496, settingName));
                cmd.Parameters.Add(new SQLiteParameter(CED7CB5A2194.C4E6E6A07, DbType.Binary)
                {
                    Value = value
                });
                cmd.ExecuteNonQuery();
            }
        }

        protected static void DeleteSetting(string settingName)
        {
            // This one parameter object is passed to both the count query and the delete command.
            var settingsNameParam = SqliteDatabase.CreateParameter(CED7CB5A2194.C02BA4669, settingName);

            object count = SqliteDatabase.ExecuteScalar(CommandType.Text, CED7CB5A2194.C82A94324, settingsNameParam);

            if (count != null)
            {
                // Deletion happens only for a count of exactly 1. With no match, or with two rows
                // matching, nothing is removed.
                if (Convert.ToInt64(count) == 1L)
                {
                    SqliteDatabase.ExecuteNonQuery(CommandType.Text, CED7CB5A2194.CD1A5BCCC, settingsNameParam);
                }
            }
        }

        public static string GetSettingString(string settingName)
        {
            // A missing setting yields an empty string.
            return GetSettingString(settingName, string.Empty);
        }

        public static string GetSettingString(string settingName, string defaultValue)
        {
            settingName = settingName.Replace(CED7CB5A2194.CED22D656, CED7CB5A2194.C0D184045);

            string query = string.Format(CED7CB5A2194.C8F95EC94, settingName);
            DataSet dataSet = SqliteDatabase.ExecuteDataset(query);
            if (dataSet != null)
            {
                if (dataSet.Tables.Count > 0)
                {
                    if (dataSet.Tables[0].Rows.Count > 0)
                    {
                        // Only the first column of the first row is returned and any further rows
                        // are ignored. A null DataSet, no table or no row all fall through to
                        // defaultValue.
                        return Convert.ToString(dataSet.Tables[0].Rows[0][0]);
                    }
                }
            }
            return defaultValue;
        }

        public static int GetSettingInt(string settingName)
        {
            // A missing setting returns 0, which callers cannot tell apart from a stored 0.
            return GetSettingInt(settingName, 0);
        }

        public static int GetSettingInt(string settingName, int defaultValue)
        {
            settingName = settingName.Replace(CED7CB5A2194.CED22D656, CED7CB5A2194.C0D184045);

            string query = string.Format(CED7CB5A2194.CDF781A0C, settingName);
            DataSet dataSet = SqliteDatabase.ExecuteDataset(query);
            if (dataSet != null)
            {
                if (dataSet.Tables.Count > 0)
                {
                    if (dataSet.Tables[0].Rows.Count > 0)
                    {
                        // Convert.ToInt32 accepts the column value as either a number or numeric
                        // text, so the text "6000" written by AddSetting(name, 6000) is read back
                        // as 6000.
                        return Convert.ToInt32(dataSet.Tables[0].Rows[0][0]);
                    }
                }
            }
            return defaultValue;
        }

        public static byte[] GetSettingBlob(string settingName)
        {
            // Stays null when the query returns no row, so callers get null for a missing blob.
            byte[] blob = null;
            settingName = settingName.Replace(CED7CB5A2194.CED22D656, CED7CB5A2194.C0D184045);

            using (SQLiteCommand cmd = SqliteDatabase.CreateCommand())
            {
                cmd.CommandText = string.Format(CED7CB5A2194.C161E3BAF, settingName);
                var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    // GetBytes with a null buffer returns the field's length. The array is sized
                    // from that, and the second call copies that many bytes from offset 0. For a
                    // 16-byte blob, the first call returns 16 and the second fills all 16 bytes.
                    blob = new byte[reader.GetBytes(0, 0, null, 0, 0)];
                    reader.GetBytes(0, 0L, blob, 0, blob.Length);
                }

                // The reader is closed explicitly before the command's using block disposes the
                // command.
                reader.Close();
            }

            return blob;
        }

        public static string[] GetSettingsList()
        {
            string query = CED7CB5A2194.C596D6603;
            DataSet dataSet = SqliteDatabase.ExecuteDataset(query);
            if (dataSet != null)
            {
                if (dataSet.Tables.Count > 0)
                {
                    // One name is taken from the first column of each row. A table with no rows
                    // gives an empty array, the same result as no table at all.
                    List<string> names = new List<string>();
                    foreach (DataRow row in dataSet.Tables[0].Rows)
                    {
                        names.Add(row[0].ToString());
                    }
                    return names.ToArray();
                }
            }
            return new string[0];
        }

        public static int GetSettingType(string settingName)
        {
            settingName = settingName.Replace(CED7CB5A2194.CED22D656, CED7CB5A2194.C0D184045);

            string query = string.Format(CED7CB5A2194.CB66F9C27, settingName);
            object settingType = SqliteDatabase.ExecuteScalar(query);
            // A null scalar means no row matched. The 0 returned in that case is what
            // AddNewSettings reads as absent.
            if (settingType != null)
            {
                return (int)settingType;
            }
            return 0;
        }

        public void CreateBinSetTables()
        {
            // The version setting defaults to 0 when absent, so a database without it takes the
            // creation path.
            int db_version = GetSettingInt(CED7CB5A2194.C4EDFA687, 0);

            // Versions 1 and above return at once, so creation runs at most once. A negative value
            // such as -1 passes both checks but skips the == 0 block, so it is only overwritten
            // with 1.
            if (db_version == 1)
                return;

            if (db_version > 1)
                return;

            string strCreateBinSet = CED7CB5A2194.C202CB962;
            string strCreateBins = CED7CB5A2194.C23F4E521;

            // The version is written only after this block. If any statement in it throws, the
            // version stays 0 and the next call repeats the creation.
            if (db_version == 0)
            {
                // When this table already exists, two further statements run before the bin-set
                // tables are created.
                if (IsTableInDatabase(CED7CB5A2194.CFFA9CF65))
                {
                    SqliteDatabase.ExecuteNonQuery(CED7CB5A2194.CAC32E22D);
                    SqliteDatabase.ExecuteNonQuery(CED7CB5A2194.C536A45A1);
                }

                // The tables must exist before CreateDefaultBinSets, because that method inserts
                // rows through AddBinSet and AddBin.
                SqliteDatabase.ExecuteNonQuery(strCreateBinSet);
                SqliteDatabase.ExecuteNonQuery(strCreateBins);
                CreateDefaultBinSets();
            }

            // Set Database version to appropriate number
            AddSetting(CED7CB5A2194.C4EDFA687, 1);
        }

        private static bool IsTableInDatabase(string tableName)
        {
            var tableNameParam = SqliteDatabase.CreateParameter("tableName", tableName);
            // Counts sqlite_master entries of type 'table' with the given name, passed as a
            // parameter. Any count above zero means the table exists.
            return Convert.ToInt64(SqliteDatabase.ExecuteScalar(CommandType.Text, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @tableName", tableNameParam)) > 0;
        }

        private void CreateDefaultBinSets()
        {
            // Two sets are built with three bins each, using component names at indexes 1 to 3,
            // and only the rat set is flagged as default. Each bin's upper limit equals the next
            // bin's lower limit, so the rat ranges 0.05–0.25, 0.25–1 and 1–3 are contiguous.
            BinSet rat_binset = new BinSet(eSpecies.eRatSpecies);
            // ColorTranslator.ToWin32 puts red in the low byte. Blue (0, 0, 255) becomes 0xFF0000
            // (16711680), green becomes 65280, and red becomes 255.
            rat_binset.AddBin(VariabilityConstants.FeqComponentNames[1], 0.05f, 0.25f, ColorTranslator.ToWin32(Color.FromArgb(0, 0, 255)), -1);
            rat_binset.AddBin(VariabilityConstants.FeqComponentNames[2], 0.25f, 1f, ColorTranslator.ToWin32(Color.FromArgb(0, 255, 0)), -1);
            rat_binset.AddBin(VariabilityConstants.FeqComponentNames[3], 1f, 3f, ColorTranslator.ToWin32(Color.FromArgb(255, 0, 0)), -1);
            CreateDefaultBinSet(rat_binset, true);

            BinSet mouse_binset = new BinSet(eSpecies.eMouseSpecies);
            // The mouse bins use 0.015–0.4, 0.4–1.5 and 1.5–4, with the same shared-boundary
            // pattern and the same three colors.
            mouse_binset.AddBin(VariabilityConstants.FeqComponentNames[1], 0.015f, 0.4f, ColorTranslator.ToWin32(Color.FromArgb(0, 0, 255)), -1);
            mouse_binset.AddBin(VariabilityConstants.FeqComponentNames[2], 0.4f, 1.5f, ColorTranslator.ToWin32(Color.FromArgb(0, 255, 0)), -1);
            mouse_binset.AddBin(VariabilityConstants.FeqComponentNames[3], 1.5f, 4f, ColorTranslator.ToWin32(Color.FromArgb(255, 0, 0)), -1);
            CreateDefaultBinSet(mouse_binset, false);
        }

        private void CreateDefaultBinSet(BinSet binset, bool is_default)
        {
            // The set row is written first. Each bin is then linked to it by passing the set name
            // to AddBin, and bin.Frequency is passed as the freqComponent argument.
            AddBinSet(binset.BinSetName, binset.SpeciesName, is_default);
            foreach (BinSet.Bin bin in binset.Bins)
            {
                AddBin(binset.BinSetName, bin.Name, bin.Lower, bin.Upper, bin.Color, bin.Frequency);
            }
        }

        public void AddBinSet(string binSetName, string speciesName, bool isDefault)
        {
            // The flag is turned into 1 or 0 because it is formatted into the SQL text with the
            // names.
            int is_default = isDefault ? 1 : 0;
            // The set and species names are formatted into the SQL text with the same substitution
            // used for setting names.
            binSetName = binSetName.Replace(CED7CB5A2194.CED22D656, CED7CB5A2194.C0D184045);
            speciesName = speciesName.Replace(CED7CB5A2194.CED22D656, CED7CB5A2194.C0D184045);
            string query = string.Format(CED7CB5A2194.C3E446579, binSetName, speciesName, is_default);
            SqliteDatabase.ExecuteNonQuery(query);
        }

        public void AddBin(string binSetName, string binName, float lowerLimit, float upperLimit, int color, int freqComponent)
        {
            // The query text is joined from three constant pieces. All six values go through
            // parameters, so unlike AddBinSet, the names here are not passed through the Replace
            // substitution.
            string query = CED7CB5A2194.C44878A5E;
            query += CED7CB5A2194.C06F599FE;
            query += CED7CB5A2194.CD6DE5C8C;
            var paramBinName = SqliteDatabase.CreateParameter(CED7CB5A2194.C7FBB1A31, binName);
            var paramLower = SqliteDatabase.CreateParameter(CED7CB5A2194.C25ADCE42, lowerLimit);
            var paramUpper = SqliteDatabase.CreateParameter(CED7CB5A2194.C99C5B7CB, upperLimit);
            var paramColor = SqliteDatabase.CreateParameter(CED7CB5A2194.C618AD717, color);
            var paramFreqComponent = SqliteDatabase.CreateParameter(CED7CB5A2194.C5E12D57F, freqComponent);
            var paramBinSetName = SqliteDatabase.CreateParameter(CED7CB5A2194.C57530EF2, binSetName);

            SqliteDatabase.ExecuteNonQuery(System.Data.CommandType.Text,
                query,
                paramBinName, paramLower, paramUpper, paramColor, paramFreqComponent, paramBinSetName);
        }

        public IEnumerable<DataRow> GetBinSets()
        {
            DataTable table;
            // As an iterator, this method runs no query until enumeration starts, and each new
            // enumeration runs the query again.
            string query = string.Format(CED7CB5A2194.CA40AD7DD);
            using (DataSet dataSet = SqliteDatabase.ExecuteDataset(query))
            {
                // The table reference is kept after the DataSet's using block ends, and its rows
                // are enumerated afterwards.
                table = dataSet.Tables[0];
            }

            foreach (DataRow row in table.Rows)
            {
                yield return row;
            }
        }

        public void BinSetUpdateDefaultFlag(string strDefaultBinSet)
        {
            string query = CED7CB5A2194.CF41019CA;
            // The set name is passed unchanged as the query's only parameter.
            var paramBinSetName = SqliteDatabase.CreateParameter(CED7CB5A2194.C02F703CF, strDefaultBinSet);

            SqliteDatabase.ExecuteNonQuery(System.Data.CommandType.Text, query, paramBinSetName);
        }

        #endregion Public Methods
    }
}
