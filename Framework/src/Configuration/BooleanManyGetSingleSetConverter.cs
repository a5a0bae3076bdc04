/*
 * Multi-binding converter that ANDs boolean inputs. Converting back hands the single value back
 * unchanged.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration
{
    //Converts multiple booleans into a boolean with AND operator
    public class BooleanManyGetSingleSetConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The first UnsetValue or false found decides the result. So [false, UnsetValue] gives
            // false, and [UnsetValue, false] gives UnsetValue. An empty array gives true.
            foreach (var value in values)
            {
                if (value == DependencyProperty.UnsetValue)
                    return DependencyProperty.UnsetValue;

                // The cast throws InvalidCastException for a non-null value that is not a bool.
                if (value == null || !(bool)value)
                    return false;
            }
            return true;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // The result always holds exactly one element, whatever the length of targetTypes.
            return new object[]{ value };
        }

    }
}
