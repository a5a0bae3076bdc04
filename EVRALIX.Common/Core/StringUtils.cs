namespace EVRALIX.Common
{
    public static class StringUtils
    {
        /// <summary>
        /// Timestamps in logs and messages: date, time and milliseconds.
        /// </summary>
        public const string DateTimeFormatString = "yyyy-MM-dd HH:mm:ss.fff";
    }
}
