using System;
using System.Configuration;
using System.Globalization;

namespace EVRALIX.Common
{
    /// <summary>
    /// The system's settings, read from the application's configuration file (appSettings). Each Get* reads the
    /// setting of its name and returns whether it was found and could be read.
    /// </summary>
    public static class DacssConfigurationManager
    {
        public static Boolean GetString(String key, out String value)
        {
            try
            {
                value = ConfigurationManager.AppSettings[key];
            }
            catch (ConfigurationErrorsException)
            {
                value = null;
            }
            return value != null;
        }

        public static Boolean GetBoolean(String key, out Boolean value)
        {
            value = false;
            String text;
            if (!GetString(key, out text))
            {
                return false;
            }
            text = text.Trim();
            Int32 number;
            if (Int32.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                value = number != 0;
                return true;
            }
            return Boolean.TryParse(text, out value);
        }

        public static Boolean GetInt32(String key, out Int32 value)
        {
            value = 0;
            String text;
            return GetString(key, out text) && Int32.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        public static Boolean GetAllowPrimaryAndSecondaryFrequencies(out Boolean value)
        {
            return GetBoolean("AllowPrimaryAndSecondaryFrequencies", out value);
        }

        public static Boolean GetDumpZalsavioData(out Int32 value)
        {
            return GetInt32("DumpZalsavioData", out value);
        }

        public static Boolean GetEnableTelemetryAssessment(out Boolean value)
        {
            return GetBoolean("EnableTelemetryAssessment", out value);
        }

        public static Boolean GetGenerateDropOutReport(out Boolean value)
        {
            return GetBoolean("GenerateDropOutReport", out value);
        }

        public static Boolean GetLogAllRejectedPackets(out Boolean value)
        {
            return GetBoolean("LogAllRejectedPackets", out value);
        }

        public static Boolean GetMaxSampleAgeSeconds(out Int32 value)
        {
            return GetInt32("MaxSampleAgeSeconds", out value);
        }

        public static Boolean GetUseMx2InHouseDatabase(out Boolean value)
        {
            return GetBoolean("UseMx2InHouseDatabase", out value);
        }

        public static Boolean GetIsP3PSystem(out Boolean value)
        {
            return GetBoolean("IsP3PSystem", out value);
        }

        #region Help files and keywords

        private static String Setting(String key)
        {
            String value;
            return GetString(key, out value) ? value : String.Empty;
        }

        public static String PtdConfigurationHelpFile { get { return Setting("PtdConfigurationHelpFile"); } }
        public static String PtdHwConfigPageKeyword { get { return Setting("PtdHwConfigPageKeyword"); } }
        public static String PtdWizardMainPageKeyword { get { return Setting("PtdWizardMainPageKeyword"); } }
        public static String PtdWizardPage1Keyword { get { return Setting("PtdWizardPage1Keyword"); } }
        public static String PtdWizardPage2Keyword { get { return Setting("PtdWizardPage2Keyword"); } }
        public static String PtdWizardPage3Keyword { get { return Setting("PtdWizardPage3Keyword"); } }
        public static String PtdWizardPage4Keyword { get { return Setting("PtdWizardPage4Keyword"); } }
        public static String PtdWizardPage5Keyword { get { return Setting("PtdWizardPage5Keyword"); } }
        public static String PtdWizardPage6Keyword { get { return Setting("PtdWizardPage6Keyword"); } }
        public static String PtdWizardPage7Keyword { get { return Setting("PtdWizardPage7Keyword"); } }
        public static String PtdDiagnosticsHelpFile { get { return Setting("PtdDiagnosticsHelpFile"); } }
        public static String PtdDiagnosticsMainPageKeyword { get { return Setting("PtdDiagnosticsMainPageKeyword"); } }

        #endregion
    }
}
