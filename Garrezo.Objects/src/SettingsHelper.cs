/*
 * Wraps the GarrezoDatabase settings calls so that a failure never reaches the caller. Each method
 * catches any exception, logs its message, shows a modal error box and then returns a fallback
 * value: an empty string, the default int, null, an empty array or -1. The write methods return
 * nothing on failure. As a result, a caller cannot tell a failed read from a stored value that
 * happens to equal the fallback. The message box blocks until the user clicks OK, so the calls are
 * meant to run where a WPF dialog can be shown.
 */
using System;
using System.Windows;
using Garrezo.Logger;

namespace Garrezo.Objects
{
    public static class SettingsHelper
    {
        /// <summary>
        /// Names of the settings read by the e-mail alerts: GarrezoDatabase.CFG's keys.
        /// </summary>
        public static class Key
        {
            public const string SMTPMailHost = GarrezoDatabase.CFG.EMAILALERT_SERVER;
            public const string SMTPMailPort = GarrezoDatabase.CFG.EMAILALERT_PORT;
            public const string SMTPUsername = GarrezoDatabase.CFG.EMAILALERT_USERNAME;
            public const string SMTPPassword = GarrezoDatabase.CFG.EMAILALERT_PASSWORD;
            public const string SMTPUseSSL = GarrezoDatabase.CFG.EMAILALERT_ENABLE_SSL;
            public const string EmailFromAddress = GarrezoDatabase.CFG.EMAILALERT_FROM_ADDRESS;
            public const string EmailRecipientsFault = GarrezoDatabase.CFG.EMAILALERT_FAULT_ADDRESS;
            public const string EmailRecipientsAlarm = GarrezoDatabase.CFG.EMAILALERT_ALARMS_ADDRESS;
            public const string SendEmailAlarm = GarrezoDatabase.CFG.EMAILALERT_ALARMS;
            public const string SendEmailFault = GarrezoDatabase.CFG.EMAILALERT_FAULTS;
        }
        /// <summary>
        /// Reads a text setting; on any failure it returns string.Empty after the error has been
        /// reported.
        /// </summary>
        public static string GetString(string settingName)
        {
            try
            {
                return GarrezoDatabase.GetSettingString(settingName);
            }
            catch (Exception ex)
            {
                GarrezoLogger.Error(ex.Message);
                // The result of the dialog is not used; showing it only pauses the caller until
                // the user clicks OK.
                MessageBoxResult messageBoxResult = MessageBox.Show(ex.Message, "Error Message", MessageBoxButton.OK, MessageBoxImage.Hand);
                return string.Empty;
            }
        }
        /// <summary>
        /// Uses 0 as the default.
        /// </summary>
        public static int GetInt(string settingName) => GetInt(settingName, 0);
        /// <summary>
        /// The default is passed to the database, which uses it by its own rules, and it is also
        /// what this method returns if the call throws.
        /// </summary>
        public static int GetInt(string settingName, int defaultValue)
        {
            try
            {
                return GarrezoDatabase.GetSettingInt(settingName, defaultValue);
            }
            catch (Exception ex)
            {
                GarrezoLogger.Error(ex.Message);
                MessageBox.Show(ex.Message, "Error Message", MessageBoxButton.OK, MessageBoxImage.Hand);
                return defaultValue;
            }
        }
        /// <summary>
        /// Returns null on failure, so callers must check for null before using the array.
        /// </summary>
        public static byte[] GetBlob(string settingName)
        {
            try
            {
                return GarrezoDatabase.GetSettingBlob(settingName);
            }
            catch (Exception ex)
            {
                GarrezoLogger.Error(ex.Message);
                MessageBoxResult messageBoxResult = MessageBox.Show(ex.Message, "Error Message", MessageBoxButton.OK, MessageBoxImage.Hand);
                return null;
            }
        }
        /// <summary>
        /// The three AddSetting overloads differ only in the value type (int, string or byte[]); a
        /// failed write is reported to the user but not to the caller.
        /// </summary>
        public static void AddSetting(string settingName, int value)
        {
            try
            {
                GarrezoDatabase.AddSetting(settingName, value);
            }
            catch (Exception ex)
            {
                GarrezoLogger.Error(ex.Message);
                MessageBox.Show(ex.Message, "Error Message", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public static void AddSetting(string settingName, string value)
        {
            try
            {
                GarrezoDatabase.AddSetting(settingName, value);
            }
            catch (Exception ex)
            {
                GarrezoLogger.Error(ex.Message);
                MessageBox.Show(ex.Message, "Error Message", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public static void AddSetting(string settingName, byte[] value)
        {
            try
            {
                GarrezoDatabase.AddSetting(settingName, value);
            }
            catch (Exception ex)
            {
                GarrezoLogger.Error(ex.Message);
                MessageBoxResult messageBoxResult = MessageBox.Show(ex.Message, "Error Message", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        /// <summary>
        /// On failure it returns an empty array rather than null, so callers can loop over the
        /// result without a null check.
        /// </summary>
        public static string[] GetSettingsList()
        {
            try
            {
                return GarrezoDatabase.GetSettingsList();
            }
            catch (Exception ex)
            {
                GarrezoLogger.Error(ex.Message);
                MessageBoxResult messageBoxResult = MessageBox.Show(ex.Message, "Error Message", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            return new string[0];
        }
        /// <summary>
        /// Returns -1 when the lookup throws.
        /// </summary>
        public static int GetSettingType(string settingName)
        {
            try
            {
                return GarrezoDatabase.GetSettingType(settingName);
            }
            catch (Exception ex)
            {
                GarrezoLogger.Error(ex.Message);
                MessageBox.Show(ex.Message, "Error Message", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            return -1;
        }

        /// <summary>
        /// Reads the fixed key "DefaultPath" directly rather than through the Key constants.
        /// </summary>
        public static string GetDefaultExperimentPath()
        {
            try
            {
                return GarrezoDatabase.GetSettingString("DefaultPath");
            }
            catch (Exception ex)
            {
                GarrezoLogger.Error(ex.Message);
                MessageBoxResult messageBoxResult = MessageBox.Show(ex.Message, "Error Message", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            return string.Empty;
        }
        /// <summary>
        /// The key is "GarrezoLast" followed by the number, so 3 reads "GarrezoLast3".
        /// </summary>
        public static string GetExperimentLast(int iExperiment)
        {
            try
            {
                // The number is not checked, so any int, including a negative one, produces a key.
                return GarrezoDatabase.GetSettingString("GarrezoLast" + iExperiment.ToString());
            }
            catch (Exception ex)
            {
                GarrezoLogger.Error(ex.Message);
                MessageBox.Show(ex.Message, "Error Message", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            return string.Empty;
        }
    }
}
