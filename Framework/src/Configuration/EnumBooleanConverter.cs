/*
 * Lets an enum-valued property drive a true/false control such as a radio button, with the enum
 * member's name passed as the converter parameter. Convert yields true only when the bound value
 * equals that member. It yields UnsetValue when the parameter is missing or the value is not a
 * defined member.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration {
    public class EnumBooleanConverter : IValueConverter {
        #region Implementation of IValueConverter

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            string enumParam = parameter as string;
            if (enumParam == null) return DependencyProperty.UnsetValue;

            if (Enum.IsDefined(value.GetType(), value) == false) return DependencyProperty.UnsetValue;

            // The parameter is parsed into the value's own enum type, so value Color.Red with
            // parameter "Red" gives true.
            var parameterValue = Enum.Parse(value.GetType(), enumParam);
            return parameterValue.Equals(value);
        }

        /// <summary>
        /// Returns the parameter's enum value when the button is checked; an unchecked button leaves
        /// the source as it is.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            if (!true.Equals(value)) return Binding.DoNothing;
            string enumParam = parameter as string;
            return enumParam == null ? DependencyProperty.UnsetValue : Enum.Parse(targetType, enumParam);
        }

        #endregion
    }
}
