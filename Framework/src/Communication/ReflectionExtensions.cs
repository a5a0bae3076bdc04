using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace EVRALIX.Common
{
    /// <summary>
    /// Reflection helpers MxMessage calls in extension form, over EVRALIX.Common's ReflectionUtil.
    /// </summary>
    internal static class FrameworkReflectionExtensions
    {
        private const BindingFlags AllInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// True when type is baseType or derives from it (or implements it).
        /// </summary>
        public static bool IsDerivativeOf(this Type type, Type baseType)
        {
            return baseType.IsAssignableFrom(type);
        }

        public static T GetAttribute<T>(this Type type) where T : Attribute
        {
            return (T)type.GetCustomAttributes(typeof(T), true).FirstOrDefault();
        }

        public static object FindValue(this object obj, string name)
        {
            return ReflectionUtil.FindValue(obj, name);
        }

        /// <summary>
        /// The value of the object's public property of the name; null when it has none.
        /// </summary>
        public static object TryGetPropertyValue(this object obj, string propertyName)
        {
            return ReflectionUtil.GetPropertyValue(obj, propertyName);
        }

        /// <summary>
        /// "Type: name=value, ..." over the instance fields, base class first; the formatter gives
        /// the name (called with no type) and the value.
        /// </summary>
        public static string ToStringDisplayFields(this object obj, Func<FieldInfo, Type, object, string> formatter)
        {
            var sb = new StringBuilder(obj.GetType().Name).Append(':');
            var types = new System.Collections.Generic.List<Type>();
            for (Type t = obj.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                types.Insert(0, t);
            }
            bool first = true;
            foreach (FieldInfo field in types.SelectMany(t => t.GetFields(AllInstance | BindingFlags.DeclaredOnly)))
            {
                object value = field.GetValue(obj);
                sb.Append(first ? " " : ", ").Append(formatter(field, null, null)).Append('=')
                  .Append(value == null ? "null" : formatter(field, field.FieldType, value));
                first = false;
            }
            return sb.ToString();
        }
    }
}
