/*
 * Keeps named bin sets and their bins in the SQLite database, and holds the constant tables used
 * with it. Each data method builds a parameterised SQL statement and hands it to SqliteDatabase,
 * which runs it and throws on failure. Bins point to their set through BinSetID, so methods that
 * take a set name turn it into that ID, either with a subquery or with a separate scalar lookup
 * first. BinSet is an in-memory list of bins for one species, named from the species' position in
 * a fixed name array. SPECIES and CFG hold integer slot indices and the exact text keys of species
 * and configuration values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using Garrezo.Logger;

namespace Garrezo.Objects
{
	public partial class GarrezoDatabase
	{
		/// <summary>
		/// Values run from 0 upward with no gaps, so each species value doubles as an index into
		/// BinSet.skastrSpecies.
		/// </summary>
		protected enum eSpecies
		{
			eDogSpecies = 0,
			eMouseSpecies,
			eRatSpecies,
			eMonkeySpecies,
			/// <summary>
			/// Equals the number of real species (4), which is also the length of skastrSpecies;
			/// using it as a species indexes past the end of that array and throws.
			/// </summary>
			eCountSpecies
		};

		// Species used to be in an enucumerate. Now in the Database.
		protected class SPECIES
		{
			/// <summary>
			/// Slot indices for per-species values, 0 through 20 with no gaps or repeats.
			/// </summary>
			public const int MIN_HR = 0;
			public const int MAX_HR = 1;
			public const int MIN_GDT = 2;
			public const int FILTER = 3;
			public const int SEARCH_WINDOW_ECG_P = 4;
			public const int SEARCH_WINDOW_ECG_QRS = 5;
			public const int SEARCH_WINDOW_ECG_T = 6;
			public const int ECG_T_OUTSIDE_MIN = 7;
			public const int ECG_T_OUTSIDE_MAX = 8;
			public const int AVERAGE_HR = 9;
			public const int ECG_TPE_VAR = 10;
			public const int ECG_P_WIDTH_VAR = 11;
			public const int ECG_T_PEAK_VAR = 12;
			public const int ECG_S_START_VAR = 13;

			public const int DUMMY1 = 14;
			public const int DUMMY2 = 15;
			public const int DUMMY3 = 16;
			public const int DUMMY4 = 17;
			public const int DUMMY5 = 18;
			public const int DUMMY6 = 19;
			public const int DUMMY7 = 20;

			/// <summary>
			/// One more than the last slot index, so an array of length NUM has a place for every
			/// slot from 0 to 20.
			/// </summary>
			public const int NUM = 21;

			/// <summary>
			/// Text keys for species values; they must match the stored key text exactly, including
			/// case and dots.
			/// </summary>
			public const string ECG_TEMPLATE_MIN_HR = "ECG.Template.MinHR";
			public const string ECG_TEMPLATE_MAX_HR = "ECG.Template.MaxHR";
			public const string ECG_TEMPLATE_MIN_GDT = "ECG.Template.MinGoodDataTime";
			public const string ECG_TEMPLATE_FILTER = "ECG.Template.Filter";
			public const string ECG_TEMPLATE_SEARCH_WINDOW_P = "ECG.Template.SearchWindowP";
			public const string ECG_TEMPLATE_SEARCH_WINDOW_QRS = "ECG.Template.SearchWindowQRS";
			public const string ECG_TEMPLATE_SEARCH_WINDOW_T = "ECG.Template.SearchWindowT";
			public const string ECG_TEMPLATE_T_OUTSIDE_MIN = "ECG.Template.OutsideMinT";
			public const string ECG_TEMPLATE_T_OUTSIDE_MAX = "ECG.Template.OutsideMaxT";
			public const string ECG_TEMPLATE_AVERAGE_HR = "ECG.Template.AverageHR";
			public const string ECG_TEMPLATE_TPE_VARIABILITY = "ECG.Template.TpeVariability";
			public const string ECG_TEMPLATE_P_WIDTH_VARIABILITY = "ECG.Template.PWidthVariability";
			public const string ECG_TEMPLATE_P_PEAK_VARIABILITY = "ECG.Template.TPeakVariability";
			public const string ECG_TEMPLATE_S_START_VARIABILITY = "ECG.Template.SStartVariability";

			public const string ECG_TSA_P_WAVE_MIN_MATCH = "ECG.TSA.PWave.Default.MinMatch";
			public const string ECG_TSA_P_WAVE_MAX_MATCH = "ECG.TSA.PWave.Default.MaxMatch";
			public const string ECG_TSA_P_WAVE_SEARCH_WINDOW = "ECG.TSA.PWave.Default.SearchWindow";
			public const string ECG_TSA_P_WAVE_PERC_INSIDE = "ECG.TSA.PWave.Default.PercInside";
			public const string ECG_TSA_P_WAVE_PERC_OUTSIDE = "ECG.TSA.PWave.Default.PercOutside";
			public const string ECG_TSA_P_WAVE_NORM_LIMIT = "ECG.TSA.PWave.Default.NormalizationLimit";
			public const string ECG_TSA_P_WAVE_OFFSET = "ECG.TSA.PWave.Default.Offset";
			public const string ECG_TSA_P_WAVE_OFFSET_LIMIT_EQUATION_COEFF_A0 = "ECG.TSA.PWave.OffsetEquation.Coeff.A0";
			public const string ECG_TSA_P_WAVE_OFFSET_LIMIT_EQUATION_COEFF_A1 = "ECG.TSA.PWave.OffsetEquation.Coeff.A1";
			public const string ECG_TSA_P_WAVE_OFFSET_LIMIT_EQUATION_COEFF_A2 = "ECG.TSA.PWave.OffsetEquation.Coeff.A2";
			public const string ECG_TSA_P_WAVE_OFFSET_LIMIT_EQUATION_COEFF_A3 = "ECG.TSA.PWave.OffsetEquation.Coeff.A3";
			public const string ECG_TSA_P_WAVE_OFFSET_LIMIT_EQUATION_COEFF_A4 = "ECG.TSA.PWave.OffsetEquation.Coeff.A4";

			public const string PAF_MIN_FLOW = "PAF.Defalut.MinFlow";
			public const string PAF_MGDT = "PAF.Defalut.MGDT";
			public const string PAF_MAX_BPM = "PAF.Defalut.MaxBPM";
			public const string PAF_MIN_INSP_TIME = "PAF.Defalut.MinInspTime";
			public const string ECG_DERIV2 = "ECG.Defalut.Deriv2";
			public const string PAF_SGFILTER = "PAF.Defalut.SGFilterPoint";

			public const string BP_SVT_LOW = "BP.Default.SVT_Low";
			public const string BP_SVT_HIGH = "BP.Default.SVT_High";
			public const string BP_NDT = "BP.Default.NDT";
			public const string BP_MIN_HEART_RATE = "BP.Default.MIN_HEARTRATE";
			public const string BP_MAX_HEART_RATE = "BP.Default.MAX_HEARTRATE";
			public const string BP_MGDT = "BP.Default.MGDT";

			public const string ECG_QTCK_HR = "ECG.Default.QTck.HR";

			public const string ECG_MIN_HEART_RATE = "ECG.Default.MIN_HEARTRATE";
			public const string ECG_MAX_HEART_RATE = "ECG.Default.MAX_HEARTRATE";
			public const string ECG_QRS_SMOOTHING_FILTER = "ECG.Default.QRS_SMOOTHING_FILTER";
			public const string ECG_QRS_SEGMENT_LENGTH = "ECG.Default.QRS_SEGMENT_LENGTH";
			public const string ECG_QRS_WIDTH = "ECG.Default.QRS_WIDTH";
			public const string ECG_PEAK_BASELINE_WINDOW = "ECG.Default.PEAK_BASELINE_WINDOW";
			public const string ECG_PEAK_WIDTH_SIMILARITY = "ECG.Default.PEAK_WIDTH_SIMILARITY";
			public const string ECG_R_WIDTH_MIN = "ECG.Default.R_WIDTH_MIN";
			public const string ECG_R_WIDTH_MAX = "ECG.Default.R_WIDTH_MAX";
			public const string ECG_AVERAGE_HEART_RATE = "ECG.Default.AVERAGE_HEARTRATE";

			public const string PVO_MIN_VOLUME = "PVO.Defalut.MinVolume";
			public const string PVO_MAX_IT_ET = "PVO.Defalut.MaxITET";
			public const string PVO_MAX_TIDAL_VOLUME = "PVO.Defalut.MaxTidalVolume";

			public const string BPR_MIN_BREATH_RATE = "BPR.Default.MIN_BREATHRATE";
			public const string BPR_MAX_BREATH_RATE = "BPR.Default.MAX_BREATHRATE";
			public const string BPR_SMOOTHINGFILTER = "BPR.Default.SMOOTHINGFILTER";
			public const string BPR_MIN_PULSE_HEIGHT = "BPR.Default.MIN_PULSEHEIGHT";
			public const string BPR_PRESSUREDROP = "BPR.Default.PRESSURE_DROP";
		}

		/// <summary>
		/// Renames a set. Every BinSet row whose Name equals strOriginalBinSetName gets the new
		/// name. If no row matches, nothing changes and no error is raised, so callers can't tell a
		/// missing set from a rename that worked. Bins stay linked because they refer to the set by
		/// ID, not by name.
		/// </summary>
		public void UpdateBinSet(string strBinSetName, string strOriginalBinSetName)
		{
			string strQuery = "UPDATE BinSet SET Name=@name WHERE Name=@original";
			DbParameter[] parameterArray = new DbParameter[] {
					SqliteDatabase.CreateParameter ("@name", strBinSetName),
					SqliteDatabase.CreateParameter ("@original", strOriginalBinSetName),
					};
			SqliteDatabase.ExecuteNonQuery (CommandType.Text, strQuery, parameterArray);
			// If SqliteDatabase.ExecuteNoneQuery doesn't thrown an exception then success.
		}

		/// <summary>
		/// Empties both tables. Bin rows go first, so no bin is left pointing at a removed set
		/// between the two statements. The statements run as separate calls, so if the second one
		/// throws, the Bin rows are already gone.
		/// </summary>
		public void RemoveAll()
		{
			string strQuery = "DELETE FROM Bin";
			SqliteDatabase.ExecuteNonQuery (CommandType.Text, strQuery, null);
			strQuery = "DELETE FROM BinSet";
		    SqliteDatabase.ExecuteNonQuery(CommandType.Text, strQuery, null);
		}

		/// <summary>
		/// Looks up the set's ID first, then deletes every bin carrying that ID.
		/// </summary>
		public void RemoveBinSet(string strBinSetName)
		{
			string strQuery = "SELECT ID FROM BinSet WHERE Name=@name";
			DbParameter[] parameterArray = new DbParameter[] {
					SqliteDatabase.CreateParameter ("@name", strBinSetName),
					};

			// ExecuteScalar gives null when no set has this name and DBNull when the ID column is
			// NULL. Both cases skip the delete, so an unknown name does nothing. With duplicate
			// names, only the first row returned is used.
			var ID = SqliteDatabase.ExecuteScalar (CommandType.Text, strQuery, parameterArray);
			if (ID != null && ID != DBNull.Value)
			{
				strQuery = "DELETE FROM Bin WHERE BinSetID=@id";
				parameterArray = new DbParameter[] {
						SqliteDatabase.CreateParameter ("@id", Convert.ToInt32(ID)),
						};
				SqliteDatabase.ExecuteNonQuery (CommandType.Text, strQuery, parameterArray);
			}
		}

		/// <summary>
		/// Matches the bin by its old name inside the named set, then writes every column at once,
		/// so callers must pass current values for the fields they are not changing. The subquery
		/// gives NULL when the set name is unknown. BinSetID=NULL is never true in SQL, so no row
		/// is updated and no error is raised.
		/// </summary>
		public void UpdateBin(string strBinSetName, string strBinName, float lowerLimit, float upperLimit, int color, string strOriginalBinName)
		{
			// The WHERE clause is appended separately; the leading space keeps it from running
			// into the Color parameter.
			string strQuery = "UPDATE Bin SET Name=@name, LowerLimit=@lower, UpperLimit=@upper, Color=@color";
			strQuery += " WHERE Name=@original AND BinSetID=(SELECT ID FROM BinSet WHERE Name=@binName)";
			DbParameter[] parameterArray = new DbParameter[] {
					SqliteDatabase.CreateParameter ("@name", strBinName),
					SqliteDatabase.CreateParameter ("@lower", lowerLimit),
					SqliteDatabase.CreateParameter ("@upper", upperLimit),
					SqliteDatabase.CreateParameter ("@color", color),
					SqliteDatabase.CreateParameter ("@original", strOriginalBinName),
					SqliteDatabase.CreateParameter ("@binName", strBinSetName),
					};
			SqliteDatabase.ExecuteNonQuery (CommandType.Text, strQuery, parameterArray);
		}

		/// <summary>
		/// Deletes only the bin with this name in the named set. A bin with the same name in
		/// another set is left alone. An unknown set name makes the subquery NULL, so nothing is
		/// deleted.
		/// </summary>
		public void RemoveBin(string strBinSetName, string strBinName)
		{
			string strQuery = "DELETE FROM Bin WHERE BinSetID=(SELECT ID FROM BinSet WHERE Name=@binName) AND Name=@name";
			DbParameter[] parameterArray = new DbParameter[] {
					SqliteDatabase.CreateParameter ("@binName", strBinSetName),
					SqliteDatabase.CreateParameter ("@name", strBinName),
					};
			SqliteDatabase.ExecuteNonQuery (CommandType.Text, strQuery, parameterArray);
		}

		/// <summary>
		/// Returns true only when the database holds a table whose name equals fullPath exactly.
		/// </summary>
		static private bool IsBeingRunAsAcquire(string fullPath)
		{
			try
			{
				// The path is inserted into the SQL text instead of a parameter, so each single
				// quote is doubled to stay inside the literal. For example, a'b becomes a''b.
				string strQuery = "SELECT name FROM sqlite_master WHERE type='table' AND name='" + fullPath.Replace("'", "''") + "'";
				DataSet ds = SqliteDatabase.ExecuteDataset(strQuery);
				// The lookup counts as a hit only if at least one row came back. A null dataset or
				// an empty table gives false.
				if ((ds != null) && (ds.Tables.Count > 0) && (ds.Tables[0].Rows.Count > 0))
				{
					return true;
				}
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// An iterator, so the SELECT runs only when enumeration starts, not when the method is
		/// called. It runs again on each new enumeration. A null or table-less dataset yields an
		/// empty sequence rather than null.
		/// </summary>
		static IEnumerable<DataRow> GetSpeciesConsts()
		{
			string strQuery = "SELECT * FROM Species";
			DataSet ds = SqliteDatabase.ExecuteDataset(strQuery);
			if ((ds != null) && (ds.Tables.Count > 0))
				foreach (DataRow row in ds.Tables[0].Rows)
					yield return row;
		}

		/// <summary>
		/// In-memory bin list for one species, built in the order AddBin is called. Nothing here
		/// reads from or writes to the database.
		/// </summary>
		protected class BinSet
		{
			/// <summary>
			/// A value type, so each Bin read from Bins is a copy; changing its fields does not
			/// change the stored list entry.
			/// </summary>
			public struct Bin
			{
				public string Name;
				public float Lower;
				public float Upper;
				public int Color;
				public int Frequency;
			};
			/// <summary>
			/// Indexed by eSpecies. Its order must stay matched to that enum, and its four entries
			/// give the name used in each base set name.
			/// </summary>
			public static string[] skastrSpecies = { "Dog", "ClassicMouse", "Rat", "Monkey" };
			public GarrezoDatabase.eSpecies Species { get; private set; }
			public string BinSetName { get; private set; }
			public string SpeciesName { get; private set; }
			private List<Bin> _bins { get; set; }

			/// <summary>
			/// Exposes the list read-only by type, in the order the bins were added. It is never
			/// null, because the constructor always creates the list.
			/// </summary>
			public IEnumerable<Bin> Bins
			{
				get { return _bins; }
			}

			/// <summary>
			/// Derives both names from the species index. For example, eRatSpecies is 2, so
			/// SpeciesName is "Rat" and BinSetName is "Rat_BaseSet". eCountSpecies or any value
			/// outside 0–3 throws IndexOutOfRangeException here.
			/// </summary>
			public BinSet(GarrezoDatabase.eSpecies iSpecies)
			{
				Species = iSpecies;
				BinSetName = GetBinSetNameSpecies(Species);
				SpeciesName = skastrSpecies[(int)Species];

				_bins = new List<Bin>();
			}

			/// <summary>
			/// Static so a set name can be made without building a BinSet; eMouseSpecies (1) gives
			/// "ClassicMouse_BaseSet". It throws for the same out-of-range values as the
			/// constructor.
			/// </summary>
			public static string GetBinSetNameSpecies(GarrezoDatabase.eSpecies iSpecies)
			{
				return skastrSpecies[(int)iSpecies] + "_BaseSet";
			}

			/// <summary>
			/// Appends without checks: duplicate names are kept, and a lower limit above the upper
			/// one is accepted as given.
			/// </summary>
			public void AddBin(string name, float lower, float upper, int color, int freq)
			{
				Bin bin = new Bin { Name = name, Lower = lower, Upper = upper, Color = color, Frequency = freq };
				_bins.Add(bin);				
			}
		}

		//
		// Database Value Types
		//
		protected enum DBVT_TYPE
		{
			/// <summary>
			/// The values are explicit and not contiguous (4, 8, 9), so a cast from any other
			/// integer gives a value that matches none of these members.
			/// </summary>
			DBVT_LONG = 4,
			DBVT_STRING = 8,
			DBVT_BINARY = 9,
		}

		/// <summary>
		/// Text keys for configuration values, compared as exact strings. Some keys include spaces
		/// and bracketed units, and those are part of the key.
		/// </summary>
		public static class CFG
		{
			public const string REVIEW_CONFIGONSHIFT = "Review.ConfigOnShift";
			public const string GRAPHS_RESCALEDOUBLECLICK = "Review.Graphs.RescaleDoubleClick";
			public const string GRAPHS_REMOVESCATTERMETHOD = "Review.Graphs.RemoveScatterPointsMethod";
			public const string ADCONFIG_TYPE = "ADConfig.Type";
			public const string ADCONFIG_PORT = "ADConfig.Port";
			public const string ADCONFIG_PORTWIDTH = "ADConfig.PortWidth";
			public const string ADCONFIG_MODE = "ADConfig.Mode";
			public const string ADCONFIG_USEIRQ = "ADConfig.UseIRQ";
			public const string ADCONFIG_MAXAGGREGATE = "ADConfig.MaxAggregate";
			public const string ADCONFIG_MAXSAMPLERATE = "ADConfig.MaxSampleRate";
			public const string ODBC_SERVER = "ODBCInterface.Server";
			public const string ODBC_DATABASENAME = "ODBCInterface.DatabaseName";
			public const string ODBC_DATABASETYPE = "ODBCInterface.DatabaseType";
			public const string JET_USBDONGLE = "JET.USBDongle";
			public const string JET_NUMEADEVS = "JET.NumEADevices";
			public const string JET_NUM3ETADEVS = "JET.Num3ETADevices";
			public const string JET_NUM6ETADEVS = "JET.Num6ETADevices";
			public const string STUDYSETUP_POS_LEFT = "StudySetup.Pos.Left";
			public const string STUDYSETUP_POS_TOP = "StudySetup.Pos.Top";
			public const string STUDYSETUP_POS_RIGHT = "StudySetup.Pos.Right";
			public const string STUDYSETUP_POS_BOTTOM = "StudySetup.Pos.Bottom";
			public const string STUDYSETUP_POS_SEPARATOR = "StudySetup.Pos.Separator";
			public const string STUDYSETUP_CURRENT_STUDY = "StudySetup.CurrentStudy";
			public const string STUDY_WORKSTATION_AUTOSEARCH = "Study.WorkstationAutosearch";
			public const string _7700_SHOW_ONLINE_CAL = "7700.ShowOnlineCal";
			public const string DEFAULT_SPECIES = "DefaultSpecies";
			public const string DIRECTORIES_RAW = "Directories.RawPath";
			public const string DIRECTORIES_DERIVED = "Directories.DerivedPath";
			public const string JET_RIP_PRIMARYFILTER = "JET.RIP.PrimaryFilter";
			public const string JET_SYNC_TOLERACE = "JET.Sync.Tolerance";
			public const string JET_OPENART_SYNC_TOLERACE = "JET.OpenART.Sync.Tolerance";
			public const string OPENART_REGKEY = "OpenART.RegKey";
			public const string SYSMON_PROCESS_LEVEL = "SystemMonitor.Processes.Level";
			public const string DIRECTORIES_CVD = "Directories.CalValueDatabase";
			public const string DEFAULT_BARO_PRESSURE = "DefaultBarometricPressure";
			public const string BDM_PERCENTAGE = "BadDataMarks.Percentage";
			public const string REVIEW_ENABLE_DIFFMARK = "Review.EnableDiffCalc";
			public const string REVIEW_UPDATE_HASH = "Review.UpdateRawHash";
			public const string JET_ACTIVITY_SCALING = "JET.Activity.ScalingPercentage";
			public const string REVIEW_ENABLE_VIDEO_SYNC = "Review.EnableVideoSync";
			public const string SEARCH_PATH_LOG = "Study.Search.Path.Log";
			public const string BINSET_DB_VERSION = "BinSet.DBVer";
			public const string JET_DISABLE_OPTIMIZATION_CHECK = "JET.DisableOptimizationCheck";
			public const string WAVEFORM_FILE_ACQUIRE = "WaveformFile.Acquire";
			public const string WAVEFORM_FILE_REVIEW = "WaveformFile.Review";
			public const string WAVEFORM_FILE_REPLAY = "WaveformFile.Replay";
			public const string DIRECTORIES_EXPERIMENT = "Directories.ExperimentPath";
			public const string EXPERIMENT_WAVE_SIZE_LIMIT = "Experiment.Waveform.SizeLimit";
			public const string EXPERIMENT_WAVE_TIME_LIMIT = "Experiment.Waveform.TimeLimit";
			public const string EXPERIMENT_VIDEO_SIZE_LIMIT = "Experiment.Video.SizeLimit";
			public const string REVIEW_DATA_LOAD_LIMIT = "Review.Data.LoadLimit";
			public const string REVIEW_HIGHSCALE1 = "Review.Graphs.High.Scale1";
			public const string REVIEW_LOWSCALE1 = "Review.Graphs.Low.Scale1";
			public const string REVIEW_HIGHSCALE2 = "Review.Graphs.High.Scale2";
			public const string REVIEW_LOWSCALE2 = "Review.Graphs.Low.Scale2";
			public const string REVIEW_HIGHSCALE3 = "Review.Graphs.High.Scale3";
			public const string REVIEW_LOWSCALE3 = "Review.Graphs.Low.Scale3";
			public const string REVIEW_HIGHSCALE4 = "Review.Graphs.High.Scale4";
			public const string REVIEW_LOWSCALE4 = "Review.Graphs.Low.Scale4";
			public const string REVIEW_TIME1 = "Review.Graphs.Time1";
			public const string REVIEW_TIME2 = "Review.Graphs.Time2";
			public const string REVIEW_TIME3 = "Review.Graphs.Time3";
			public const string REVIEW_TIME4 = "Review.Graphs.Time4";
			public const string REVIEW_TIME5 = "Review.Graphs.Time5";
			/// <summary>
			/// The text in brackets is part of the key, so any lookup must include it exactly,
			/// spaces and all.
			/// </summary>
			public const string GLUCOSE_MULTICAL_GROUP_HOURS = "Glucose.MultiCalGroupRange (in Hours)";
			public const string GLUCOSE_SINGLECAL_MIN_DIFF = "Glucose.SingleCal Minimum Difference (in Hours)";
			public const string GLUCOSE_SAMEPOINTCAL_DIFF = "Glucose.SamePoint Cal Difference (in Seconds)";
			public const string BPR_SOFT_SAMPLERATE = "BPR.Acquisition.Soft SampleRate (in Hz)";
			public const string ASCII_OUTPUT_TIME_COLUMN_FLAG = "ASCIIoutput.IncludeTime";
			public const string ASCII_OUTPUT_MAX_FILLGAP = "ASCIIoutput.MaxGapFill (in minutes)";
			public const string EMAILALERT_SERVER = "EmailAlerts.ServerName";
			public const string EMAILALERT_USERNAME = "EmailAlerts.UserName";
			public const string EMAILALERT_PASSWORD = "EmailAlerts.Password";
			public const string EMAILALERT_PORT = "EmailAlerts.Port";
			public const string EMAILALERT_ALARMS = "EmailAlerts.Alarms";
			public const string EMAILALERT_ALARM_DELAY = "EmailAlerts.AlarmDelay";
			public const string EMAILALERT_FAULTS = "EmailAlerts.Faults";
			public const string EMAILALERT_FAULT_DELAY = "EmailAlerts.FaultDelay";
			public const string EMAILALERT_FROM_ADDRESS = "EmailAlerts.FromAddress";
			public const string EMAILALERT_ALARMS_ADDRESS = "EmailAlerts.AlarmsAddress";
			public const string EMAILALERT_FAULT_ADDRESS = "EmailAlerts.FaultAddress";
			public const string EMAILALERT_ENABLE_SSL = "EmailAlerts.EnableSSL";
			public const string EXPERIMENT_CREATEFROMWAVEFORMFILESOPTION = "Experiment.CreateFromWaveformFilesOption";
			/// <summary>
			/// Unlike the template keys in SPECIES, this key starts with "Template." and has no
			/// "ECG." prefix, so the two sets of keys are not interchangeable.
			/// </summary>
			public const string TEMPLATE_P_WAVE_MAX_PREV_CYCLES_FOR_MIN_RR = "Template.PWave.OffsetLimit.MaxPrevCycles";
		}
	}
}
