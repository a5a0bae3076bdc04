/*
 * Validates, formats and parses time-of-day strings such as 9:05:00 or 23:59:59, converting them
 * to and from a number of seconds held as a float.
 */
using System;
using System.Text.RegularExpressions;

namespace Garrezo.AdvancedSearch.Helpers
{
    class TimeHelper
    {
        public static bool IsTimeOfDayFormatValid(string timeOfDay)
        {
            if (string.IsNullOrEmpty(timeOfDay)) return false;

            // The hour is 0-23, written with one or two digits; minutes and seconds are two digits
            // each from 00 to 59.
            Regex regex = new Regex(@"^(20|21|22|23|[01]\d|\d)(([:][0-5]\d){2})$");
            return regex.IsMatch(timeOfDay);
        }

        public static string GetRealTimeStringFromFloat(float value)
        {
            // Values outside one day become 0:00:00, and fractions are dropped; for example,
            // 3725.9 gives 1 hour, 2 minutes and 5 seconds, so "1:02:05".
            if (value >= 3600 * 24 || value < 0)
                value = 0;

            var hours = (int)(value / 3600);
            var minutes = (int)((value - hours * 3600) / 60);
            var seconds = (int)(value - hours * 3600 - minutes * 60);

            return $"{hours}:{minutes.ToString("00")}:{seconds.ToString("00")}";
        }

        public static float GetFloatFromRealTimeString(string realTime)
        {
            // Needs at least three colon-separated integer fields; "1:02:05" gives 3725, while
            // fewer fields or non-numeric ones make the indexing or int.Parse throw.
            var split = realTime.Split(':');
            return (int.Parse(split[0]) * 3600) + (int.Parse(split[1]) * 60) + (int.Parse(split[2]));
        }
    }
}
