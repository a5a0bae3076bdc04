namespace Garrezo.Objects
{
    #region Using Directives

    using System;
    using System.Data.SQLite;
    using System.IO;
    using System.Reflection;

    #endregion

    /// <summary>
    /// The p 3 plus database.
    /// This is the interface to access data in the p3plus database.
    /// </summary>
    public partial class GarrezoDatabase
    {
        #region Constants

        /// <summary>
        /// The Sqlite database object.
        /// </summary>
        protected static SQLiteConnection SqliteDatabase;

        /// <summary>
        /// The current db version.
        /// </summary>
        protected const int CURRENT_DB_VERSION = 38;

        /// <summary>
        /// The ds contact info string.
        /// </summary>
        protected const string EVRALIXContactInfoString = "\r\nU.S. and Canada\r\n    Phone:                  1-800-555-0100 \r\n    Email:                    service@vendor.example\r\nEurope:\r\n    Phone:                  +31 00 0000000\r\n    Email:                   europe-service@vendor.example\r\nAll Other Countries:        \r\n    Phone:                  +1-555-555-0100 \r\n    Email:                    service@vendor.example\r\n\r\nAdditional contact information may be found at www.vendor.example/contact ";
        
        /// <summary>
        /// The c n_ str.
        /// </summary>
        protected const string CN_STR = "Data Source={0}";

        /// <summary>
        /// The default value.
        /// </summary>
        private const int DefaultValue = 1;

        /// <summary>
        /// The acquisition type of the demo acquisition interface.
        /// </summary>
        protected const int ACQ_TYPE_DASTAR_DEMO = 4096;

        #endregion

        #region Type Initialization

        /// <summary>
        /// Initializes static members of the <see cref="GarrezoDatabase"/> class.
        /// </summary>
        static GarrezoDatabase()
        {
            // The file name comes from the assembly's major and minor version, so each release
            // line gets its own database file and never opens an older one.
            string fileName = GetCurrentP3PlusDbName() + ".db";
            if (!File.Exists(fileName))
            {
                // Only a missing file triggers creation; an existing file is opened as is.
                CreateDb(fileName);
            }

            // One static connection is opened once per process and shared by every instance and
            // every call.
            SqliteDatabase = new SQLiteConnection(string.Format(CN_STR, fileName));
            SqliteDatabase.Open();

            // New settings are added before validation so that validation sees the complete set.
            AddNewSettings();

            ValidateSettings();
        }


        #endregion

        /// <summary>
        /// GarrezoDatabase
        /// </summary>
        public GarrezoDatabase()
        {
            // Loads the cached values from the first misc row; if misc is empty every property
            // keeps its default.
            var ds = SqliteDatabase.ExecuteDataset("SELECT * from misc");

            if (ds != null)
            {
                if (ds.Tables.Count > 0)
                {
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        var row = ds.Tables[0].Rows[0];
                        // TechEmail and CollectionSystemId are read without null checks; a null
                        // becomes an empty string.
                        this.TechSupportEmail = row["TechEmail"].ToString();
                        if (!row.IsNull("SystemType"))
                        {
                            this.SystemType = Convert.ToInt32(row["SystemType"]);
                        }

                        if (!row.IsNull("AnalysisReset"))
                        {
                            this.AnalysisReset = Convert.ToInt32(row["AnalysisReset"]);
                        }

                        if (!row.IsNull("DbVersion"))
                        {
                            this.DbVersion = Convert.ToInt32(row["DbVersion"]);
                        }

                        if (!row.IsNull("ReplaySpeed"))
                        {
                            this.ReplaySpeed = Convert.ToInt32(row["ReplaySpeed"]);
                        }

                        this.EVRALIXContactInfo = row["CollectionSystemId"].ToString();
                    }
                }
            }
        }
        #region Properties

        /// <summary>
        /// Gets or sets the ds contact info.
        /// </summary>
        public string EVRALIXContactInfo { get; private set; }

        /// <summary>
        /// Gets or sets the tech support email.
        /// </summary>
        public string TechSupportEmail { get; private set; }

        /// <summary>
        /// Gets or sets the system type.
        /// </summary>
        public int SystemType { get; private set; }

        /// <summary>
        /// Gets or sets the analysis reset.
        /// </summary>
        public int AnalysisReset { get; private set; }

        /// <summary>
        /// Gets or sets the replay speed.
        /// </summary>
        public int ReplaySpeed { get; private set; }

        /// <summary>
        /// Gets or sets the db version.
        /// </summary>
        public int DbVersion { get; private set; }
        #endregion

        protected static string GetCurrentP3PlusDbName()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            // Example: version 5.3.x.x gives "p3plus5.3", opened as "p3plus5.3.db" relative to the
            // current directory.
            return string.Format("p3plus{0}.{1}", version.Major, version.Minor);
        }
    }
}
