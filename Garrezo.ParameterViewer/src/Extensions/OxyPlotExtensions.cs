using System;

namespace Garrezo.ParameterViewer.Extensions
{
    /// <summary>
    /// Formats shared by the plots: the date-time axis labels follow the width of the range in view.
    /// </summary>
    public static class OxyPlotExtensions
    {
        /// <summary>
        /// Over two days in view: date only; over two hours: date and minutes; else time to the second.
        /// </summary>
        public static string XAxisStringFormat(DateTime start, DateTime end)
        {
            var span = end - start;
            if (span > TimeSpan.FromDays(2))
            {
                return "yyyy-MM-dd";
            }
            if (span > TimeSpan.FromHours(2))
            {
                return "MM-dd HH:mm";
            }
            return "HH:mm:ss";
        }

        /// <summary>
        /// Tracker text of a date-time series: series title, the point's date and time, its value.
        /// </summary>
        public static string TrackerDateTimeFormatString()
        {
            return "{0}\n{2:yyyy-MM-dd HH:mm:ss.fff}\n{4:0.###}";
        }
    }
}
