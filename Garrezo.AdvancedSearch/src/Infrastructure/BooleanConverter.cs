/*
 * Maps booleans onto a pair of values of any type for WPF bindings, with the pair fixed by the
 * subclass constructor. Convert returns True only for a boxed true, and returns False for false,
 * null or any non-bool value.
 */
using System;
using System.Windows.Data;
using System.Collections.Generic;

namespace Garrezo.AdvancedSearch.Infrastructure
{
    public abstract class BooleanConverter<T> : IValueConverter
    {
        protected BooleanConverter(T trueValue, T falseValue)
        {
            True = trueValue;
            False = falseValue;
        }

        public T True { get; set; }
        public T False { get; set; }

        public virtual object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value is bool && (bool) value ? True : False;
        }

        public virtual object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only a T equal to True converts back to true; False, values equal to neither and
            // non-T inputs all become false.
            return value is T && EqualityComparer<T>.Default.Equals((T) value, True);
        }
    }
}
