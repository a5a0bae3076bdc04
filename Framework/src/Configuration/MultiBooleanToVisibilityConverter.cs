/*
 * Multi-binding converter that ANDs booleans and Visible states into Visible or Hidden.
 */
using System;
using System.Windows;
using System.Windows.Data;
using EVRALIX.Common;

namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration
{
    //Converts multiple booleans or visibilities into a Visibility with AND operator
    public sealed class MultiBooleanToVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var result = true;
            // An empty array gives Visible. Collapsed and Hidden both count as false.
            foreach (var value in values)
            {
                if (value is bool)
                {
                    result = result && ((bool)value);
                }
                else
                {
                    if (value is Visibility)
                    {
                        result = result && ((Visibility)value == Visibility.Visible);
                    }
                    else
                    {
                        // Any other input throws, including null and
                        // DependencyProperty.UnsetValue.
                        throw new DacssExceptionInvalidValue("Incoming data", "Binded property was not a Boolean or Visibility");
                    }
                }

            }
            // Hidden is returned rather than Collapsed, so a hidden element keeps its layout
            // space.
            return result ? Visibility.Visible : Visibility.Hidden;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }

    }
}
