/*
 * XAML markup extension that supplies every value of a given enum type, with the type validated
 * once at construction.
 */
using System;
using System.Windows.Markup;

namespace welreNex
{
    class EnumValuesExtension : MarkupExtension
    {
        private readonly Type _enumType;

        public EnumValuesExtension(Type enumType)
        {
            if (enumType == null)
                throw new ArgumentNullException("enumType");
            if (!enumType.IsEnum)
                throw new ArgumentException("Argument enumType must be an enum.", "enumType");
            _enumType = enumType;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Enum.GetValues returns a new array of the enum's values sorted by their underlying
            // values.
            return Enum.GetValues(_enumType);
        }
    }
}
