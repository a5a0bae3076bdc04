/*
 * Formats DateTime values as text for WPF bindings and parses text back into dates. Convert shows
 * null or an empty string as an empty string and rejects any other non-DateTime value with
 * DependencyProperty.UnsetValue. It picks a pattern from the converter parameter: five
 * case-insensitive keywords map to the current culture's short or long date and time patterns, and
 * any other non-empty string is used as a custom format. ConvertBack parses with the current
 * culture and yields null for empty or unparsable text. Both directions use
 * CultureInfo.CurrentCulture, not the culture argument.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace welreNex.Converters
{
    class DateTimeToStringConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Targets of type string or object pass this check; a target that cannot hold a string
            // gets UnsetValue, which tells the binding no value was produced.
            if (!targetType.IsAssignableFrom(typeof(string)))
                return DependencyProperty.UnsetValue;

            if (value == null)
                return string.Empty;

            // Only null and empty strings show as blank; a non-empty string falls through to the
            // DateTime check and returns UnsetValue.
            if (value is string)
            {
                if (string.IsNullOrEmpty(value as string))
                    return string.Empty;
            }

            if (!(value is DateTime))
                return DependencyProperty.UnsetValue;

            var df = CultureInfo.CurrentCulture.DateTimeFormat;
            // This is the default when the parameter is absent, empty or not a string.
            string strPattern = df.ShortDatePattern;

            DateTime dt = (DateTime)value;

            if (parameter is string)
            {
                string strParam = (string)parameter;
                if (!string.IsNullOrEmpty(strParam))
                {
                    if (strParam.Equals("ShortDate", StringComparison.OrdinalIgnoreCase))
                    {
                        strPattern = df.ShortDatePattern;
                    }
                    else if (strParam.Equals("ShortTime", StringComparison.OrdinalIgnoreCase))
                    {
                        strPattern = df.ShortTimePattern;
                    }
                    else if (strParam.Equals("LongTime", StringComparison.OrdinalIgnoreCase))
                    {
                        strPattern = df.LongTimePattern;
                    }
                    else if (strParam.Equals("ShortDateShortTime", StringComparison.OrdinalIgnoreCase))
                    {
                        strPattern = df.ShortDatePattern + " " + df.ShortTimePattern;
                    }
                    else if (strParam.Equals("ShortDateLongTime", StringComparison.OrdinalIgnoreCase))
                    {
                        strPattern = df.ShortDatePattern + " " + df.LongTimePattern;
                    }
                    else
                    {
                        // An unrecognised parameter is used as a custom format, e.g. "HH:mm" turns
                        // a time of 14:05 into "14:05".
                        strPattern = (string)parameter;
                    }
                }
            }
                                
            return dt.ToString(strPattern, CultureInfo.CurrentCulture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!targetType.IsAssignableFrom(typeof(DateTime)))
                return DependencyProperty.UnsetValue;

            string str = value as string;
            // Empty text yields null rather than UnsetValue, and so does text that fails to parse.
            if (string.IsNullOrEmpty(str))
                return null;

            DateTime dt;
            if (DateTime.TryParse(str, CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out dt))
                return dt;

            return null;
        }

        #endregion
    }
}
