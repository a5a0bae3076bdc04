/*
 * Multi-binding converter that ANDs boolean inputs and has no conversion back.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration
{
    //Converts multiple booleans into a boolean with AND operator
    public sealed class MultiValueBooleanConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The first UnsetValue or false found decides the result. An empty array gives true.
            foreach (var value in values)
            {
                if (value == DependencyProperty.UnsetValue)
                    return DependencyProperty.UnsetValue;

                // A non-null value that is not a bool throws InvalidCastException at the cast.
                if (value == null || !(bool)value)
                    return false;
            }
            return true;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }

    }
}
