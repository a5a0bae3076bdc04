namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration
{
    /// <summary>
    /// Names of the settings the framework reads.
    /// </summary>
    public static class ConfigurationKeys
    {
        /// <summary>
        /// Largest acceptable Matrix-to-host NTP offset (ms), read by NtpStatusWatchdog.
        /// </summary>
        public const string SettingsKeyTimeSyncOffsetThreshold = "TimeSyncOffsetThreshold";
    }
}
