/*
 * Formats a byte count as a readable size using binary units of 1024.
 */
using System;
using System.Globalization;

namespace Garrezo.UI.DataSelectionControl
{
    internal class ReviewDataFormatter
    {
        public static string FormatDataSize(long byteCount)
        {
            var suffix = new[] { "B", "KB", "MB", "GB", "TB", "PB", "EB" }; //Longs run out around EB

            if (byteCount == 0)
            {
                return "0 " + suffix[0];
            }
            // The floor of the base-1024 logarithm picks the unit, e.g. 1536 gives place 1, which
            // prints as "1.5 KB".
            var place = Convert.ToInt32(Math.Floor(Math.Log(byteCount, 1024)));
            var scaledCount = Math.Round(byteCount / Math.Pow(1024, place), 2);
            return (Math.Sign(byteCount) * scaledCount).ToString(CultureInfo.InvariantCulture) + " " + suffix[place];
        }
    }
}
