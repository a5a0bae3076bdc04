/*
 * Reports whether a value is null, counting an empty string as null too. ConvertBack is not
 * supported and throws.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace welreNex.Converters
{
    class IsNullConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // So "" and null both give true, while "0" or 0 give false.
            if (value is string)
                return string.IsNullOrEmpty(value as string);

            return value == null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new InvalidOperationException("Not supported");
        }

        #endregion
    }
}
