/*
 * Two-way converters for WPF bindings between a bool and a pair of configured values of any type
 * T. The sealed subclasses fix that pair to Visible/Collapsed or to 1/0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration
{
    public class BooleanConverter<T> : IValueConverter
    {
        private T trueValue;
        private T falseValue;
        public BooleanConverter(T trueValue, T falseValue)
        {
            this.True = trueValue;
            this.False = falseValue;
        }
        public T True
        {
            get { return trueValue; }
            set { trueValue = value; }
        }
        public T False
        {
            get { return falseValue; }
            set { falseValue = value; }
        }

        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed true gives True. False, null or any non-bool value gives False.
            return value is bool && (bool)value ? this.True : this.False;
        }

        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a T equal to True maps back to true. Anything else, including False or an int
            // such as 2 in the int variant, maps to false.
            return value is T && EqualityComparer<T>.Default.Equals((T)value, True);
        }
    }

    public sealed class ConfigurableBooleanToVisibilityConverter : BooleanConverter<Visibility>
    {
        public ConfigurableBooleanToVisibilityConverter() : base(Visibility.Visible, Visibility.Collapsed) { }
    }
    public sealed class ConfigurableBooleanToIntConverter : BooleanConverter<int>
    {
        public ConfigurableBooleanToIntConverter() : base(1,0) { }
    }
}
