/*
 * Reports whether a bound integer is even; null counts as not even, and ConvertBack throws.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace welreNex.Converters
{
    public class IsEvenConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return false;

            // The value must be a boxed int; -3 % 2 is -1, so negative odd numbers also return
            // false.
            return ((int)value % 2) == 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
