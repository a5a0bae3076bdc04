/*
 * Returns one of two configured objects, ValueWhenEqual or ValueWhenUnequal, depending on whether
 * the bound value matches the converter parameter; converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Garrezo.UI.Converters
{
    public class EqualityToObjectConverter : IValueConverter
    {
        public object ValueWhenEqual { get; set; }
        public object ValueWhenUnequal { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!FuzzyEqual(value, parameter, culture))
            {
                return ValueWhenUnequal;
            }
            return ValueWhenEqual;
        }

        /// <summary>
        /// Plain equality is tried first, so two nulls count as equal, and otherwise a null on
        /// either side is unequal. The parameter is coerced only when the types differ: a string
        /// against an enum value is parsed as an enum name, and any IConvertible parameter is
        /// converted to the value's type, so "5" matches int 5. A failed parse or conversion throws
        /// instead of returning false.
        /// </summary>
        private bool FuzzyEqual(object value, object parameter, CultureInfo culture)
        {
            if (Equals(value, parameter))
            {
                return true;
            }
            if (parameter == null || value == null)
            {
                return false;
            }
            if (parameter.GetType() != value.GetType())
            {
                if (value is Enum && parameter is string)
                {
                    return Equals(value, Enum.Parse(value.GetType(), (string)parameter));
                }
                var convertible = parameter as IConvertible;
                if (convertible != null)
                {
                    object convertedParameter = convertible.ToType(value.GetType(), culture);
                    return Equals(value, convertedParameter);
                }
            }
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
