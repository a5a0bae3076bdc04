using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Garrezo.UI.Variability.Converters
{
   /// <summary>
   /// Returns whether a nullable Boolean matches the Boolean given as the parameter.
   /// </summary>
   public class EnumMatchToBooleanConverter : IValueConverter
   {
      /// <summary>
      /// The parameter must be the string "True" or "False" in any letter case; anything else makes
      /// bool.Parse throw. A null value equals neither, so it yields false.
      /// </summary>
      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {
         bool? isItChecked = (bool?)value;
         bool validHeader = bool.Parse((string)parameter);
         return isItChecked == validHeader;
      }

      /// <summary>
      /// A checked button gives the bound property the parameter's Boolean; an unchecked one leaves
      /// it as it is.
      /// </summary>
      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
         if (!true.Equals(value))
            return Binding.DoNothing;
         return bool.Parse((string)parameter);
      }
   }

   #region Converters
   /// <summary>
   /// IsEvenConverter - Is a Converter that can be used to determine the background color of a grid row based on its index.
   /// </summary>
   public class IsEvenConverter : IValueConverter
   {
      /// <summary>
      /// The value must be a boxed int. Example: index 0 gives true and index 3 gives false. A null
      /// value is treated as odd.
      /// </summary>
      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {
         if (value == null)
            return false;
         int val = (int)value;
         return val % 2 == 0;
      }

      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
         throw new NotImplementedException();
      }
   }

   /// <summary>
   /// Converts a given Enum into an equivalent list of Values.  Unlike <see cref="Garrezo.Common.Extensions.Internationalization.InternationalValueConverter"/>,
   /// which will convert a single value based on a language mapping, this will convert the entire enumerable value into a list of tuples.
   /// Code sourced here: https://msdn.microsoft.com/en-us/library/system.enum(v=vs.110).aspx
   /// </summary>
   class EnumToListConverter : IValueConverter
   {
      #region IValueConverter Members
      /// <summary>
      /// The parameter is a ';'-separated list of member names to leave out, for example "A;B".
      /// Empty entries are dropped, and names are matched case-sensitively.
      /// </summary>
      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {
         if (!(value is Enum))
            return null;         
         
         string[] removalLiteralList = parameter == null ? new string[] {} : parameter.ToString().Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
         var removalList = new List<string>(removalLiteralList);
                            
         var type = value.GetType();
         // This returns a lazy sequence, so it is evaluated each time the target enumerates it.
         var enumValues = Enum.GetValues(type).Cast<object>().Where(enumVal => !removalList.Contains(Enum.GetName(type, enumVal)));
         return enumValues;
      }

      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
         throw new NotImplementedException();
      }

      #endregion

   }

   public class EnumDescriptionConverter : IValueConverter
   {
      #region IValueConverter Members
      /// <summary>
      /// When the target type is the enum itself, the first member by underlying value is returned.
      /// Otherwise every member's description is returned, in value order.
      /// </summary>
      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {
         if (!(value is Enum))
            return null;

         var enumValues = Enum.GetValues(value.GetType());
         var resList = new List<string>();
         foreach (var enumVal in enumValues)
         {
            if (enumVal == null)
               return targetType == typeof(string) ? String.Empty : null;
            if (enumVal.GetType() == targetType)
               return enumVal;
            resList.Add(ToString(enumVal as Enum));
         }
         return resList;
      }

      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
         throw new NotImplementedException();
      }

      #endregion

      /// <summary>
      /// The Description attribute text is used when present; otherwise the member name is used.
      /// </summary>
      public static string ToString(Enum value)
      {
         Type enumType = value.GetType();
         return ToString(value, enumType);
      }

      private static string ToString(Enum value, Type type)
      {
         // Values with no defined member, such as combined flags, have no name and give null.
         string name = Enum.GetName(type, value);
         if (name == null)
            return null;

         var field = type.GetField(name);
         var attr = Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) as DescriptionAttribute;
         return attr != null ? attr.Description : value.ToString(); // if enum member does not have a description then return Enum member itself (e.g. Enum.ToString())
      }
   }
   #endregion
}
