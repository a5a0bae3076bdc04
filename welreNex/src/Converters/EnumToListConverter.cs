/*
 * Lists every value of the given enum's type, minus the names given in the semicolon-separated
 * parameter. ConvertBack throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using System.Globalization;

namespace welreNex.Converters
{
    class EnumToListConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is Enum))
                return null;

            // A parameter of "None;;All" drops the empty entry and excludes None and All. Matching
            // is exact and case-sensitive, and the result is a lazy sequence of boxed values.
            String[] exclusions = parameter == null ? new string[0] : parameter.ToString().Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);

            List<String> removalList = new List<string>(exclusions);
            Type enumType = value.GetType();
            return Enum.GetValues(enumType).Cast<object>().Where(enumVal => !removalList.Contains(Enum.GetName(enumType, enumVal)));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
