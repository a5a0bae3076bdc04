using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace EVRALIX.Common
{
    /// <summary>
    /// Reflection helpers: finding types in assemblies, creating objects, reading and copying members.
    /// </summary>
    public static class ReflectionUtil
    {
        private const BindingFlags AllInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// The concrete classes of the assemblies in the folder whose file names match one of the patterns
        /// (regular expressions, whole name, case ignored) that derive from or implement baseType (any class when
        /// null). Files that can't be loaded are skipped.
        /// </summary>
        public static IList<Type> GetAssemblyTypes(String folder, Type baseType, String[] fileNamePatterns)
        {
            var result = new List<Type>();
            if (String.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return result;
            }
            Regex[] patterns = (fileNamePatterns ?? new String[0]).Select(p => new Regex("^(?:" + p + ")$", RegexOptions.IgnoreCase)).ToArray();
            foreach (String file in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                String name = Path.GetFileName(file);
                if (!patterns.Any(p => p.IsMatch(name)))
                {
                    continue;
                }
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(file).GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }
                catch (Exception ex)
                {
                    Logging.SystemLogger.Instance.LogWarning("Assembly {0} could not be loaded: {1}", file, ex.Message);
                    continue;
                }
                result.AddRange(types.Where(t => (t.IsClass || t.IsEnum) && !t.IsAbstract && (baseType == null || IsImplementationOf(t, baseType))));
            }
            return result;
        }

        /// <summary>
        /// True when the type is, derives from or implements the other (generic definitions included).
        /// </summary>
        public static Boolean IsImplementationOf(Type type, Type baseType)
        {
            if (type == null || baseType == null)
            {
                return false;
            }
            if (baseType.IsAssignableFrom(type))
            {
                return true;
            }
            if (baseType.IsGenericTypeDefinition)
            {
                for (Type t = type; t != null; t = t.BaseType)
                {
                    if (t.IsGenericType && t.GetGenericTypeDefinition() == baseType)
                    {
                        return true;
                    }
                }
                return type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == baseType);
            }
            return false;
        }

        /// <summary>
        /// The parameterless constructor of the type, public or not; null when it has none.
        /// </summary>
        public static ConstructorInfo GetPrivateDefaultConstructor(Type type)
        {
            return type.GetConstructor(AllInstance, null, Type.EmptyTypes, null);
        }

        /// <summary>
        /// A new object of the type through its parameterless constructor, even a non-public one.
        /// </summary>
        public static Object CreateForceful(Type type)
        {
            ConstructorInfo ctor = GetPrivateDefaultConstructor(type);
            if (ctor == null)
            {
                if (type.IsValueType)
                {
                    return Activator.CreateInstance(type);
                }
                throw new DacssExceptionInvalidCondition("{0} has no parameterless constructor", type.FullName);
            }
            return ctor.Invoke(null);
        }

        /// <summary>
        /// The type of the name (assembly-qualified, or full name searched in the loaded assemblies). A name
        /// followed by " (module)" is taken without it. Null when not found and throwOnError is false.
        /// </summary>
        public static Type CreateType(String typeName, Boolean throwOnError)
        {
            if (String.IsNullOrWhiteSpace(typeName))
            {
                if (throwOnError)
                {
                    throw new DacssExceptionNullValue("typeName");
                }
                return null;
            }
            String name = typeName.Trim();
            int paren = name.IndexOf(" (", StringComparison.Ordinal);
            if (paren > 0)
            {
                name = name.Substring(0, paren);
            }
            Type type = Type.GetType(name, false);
            if (type == null)
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    type = assembly.GetType(name, false);
                    if (type != null)
                    {
                        break;
                    }
                }
            }
            if (type == null && throwOnError)
            {
                throw new DacssExceptionRequestedItemNotFound("Type", typeName);
            }
            return type;
        }

        private static FieldInfo FindField(Type type, String name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, AllInstance | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    return field;
                }
            }
            return null;
        }

        private static PropertyInfo FindProperty(Type type, String name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo property = t.GetProperty(name, AllInstance | BindingFlags.DeclaredOnly);
                if (property != null && property.GetIndexParameters().Length == 0)
                {
                    return property;
                }
            }
            return null;
        }

        /// <summary>
        /// The value of the object's property or field of the name (also "_name" fields), public or not; null
        /// when it has none.
        /// </summary>
        public static Object FindValue(Object obj, String name)
        {
            if (obj == null || String.IsNullOrEmpty(name))
            {
                return null;
            }
            PropertyInfo property = FindProperty(obj.GetType(), name);
            if (property != null && property.CanRead)
            {
                return property.GetValue(obj, null);
            }
            FieldInfo field = FindField(obj.GetType(), name) ?? FindField(obj.GetType(), "_" + Char.ToLowerInvariant(name[0]) + name.Substring(1));
            return field != null ? field.GetValue(obj) : null;
        }

        /// <summary>
        /// The value of the object's public property of the name; null when it has none.
        /// </summary>
        public static Object GetPropertyValue(Object obj, String propertyName)
        {
            if (obj == null)
            {
                return null;
            }
            PropertyInfo property = obj.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
            return property != null && property.CanRead ? property.GetValue(obj, null) : null;
        }

        /// <summary>
        /// True when both are null, or are of one type with equal instance fields (public or not).
        /// </summary>
        public static Boolean IsIdentical(this Object a, Object b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            if (a == null || b == null || a.GetType() != b.GetType())
            {
                return false;
            }
            for (Type t = a.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(AllInstance | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Delegate).IsAssignableFrom(field.FieldType))
                    {
                        continue;
                    }
                    Object va = field.GetValue(a);
                    Object vb = field.GetValue(b);
                    if (va is IEnumerable && vb is IEnumerable && !(va is String))
                    {
                        if (!((IEnumerable)va).Cast<Object>().SequenceEqual(((IEnumerable)vb).Cast<Object>()))
                        {
                            return false;
                        }
                    }
                    else if (!Equals(va, vb))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Copies every instance field (public or not) of source into destination, which is of source's type or
        /// derives from it.
        /// </summary>
        public static void MemberwiseCopy(Object destination, Object source)
        {
            if (destination == null)
            {
                throw new DacssExceptionNullValue("destination");
            }
            if (source == null)
            {
                throw new DacssExceptionNullValue("source");
            }
            if (!source.GetType().IsInstanceOfType(destination))
            {
                throw new DacssExceptionInvalidParameter("destination", "{0} is not a {1}", destination.GetType().Name, source.GetType().Name);
            }
            for (Type t = source.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(AllInstance | BindingFlags.DeclaredOnly))
                {
                    if (!field.IsInitOnly && !field.IsLiteral)
                    {
                        field.SetValue(destination, field.GetValue(source));
                    }
                }
            }
        }

        /// <summary>
        /// The plain display of a field's value: arrays as their items, primitives as decimal and hex.
        /// </summary>
        public static String ReflectionFormatFieldValueDefault(FieldInfo field, Type valType, Object value)
        {
            if (value == null)
            {
                return "null";
            }
            Array array = value as Array;
            if (array != null)
            {
                var items = new List<String>();
                foreach (Object item in array)
                {
                    items.Add(Convert.ToString(item, CultureInfo.InvariantCulture));
                }
                return "[" + String.Join(", ", items) + "]";
            }
            Type type = valType ?? value.GetType();
            if (type.IsEnum)
            {
                return String.Format(CultureInfo.InvariantCulture, "{0} {1}", Convert.ToInt64(value, CultureInfo.InvariantCulture), value);
            }
            if (type.IsPrimitive && type != typeof(Boolean) && type != typeof(Char) && type != typeof(Single) && type != typeof(Double))
            {
                return String.Format(CultureInfo.InvariantCulture, "{0} (0x{0:X})", value);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "Type: Name=value, ..." over the object's public readable properties.
        /// </summary>
        public static String ToStringDisplayProperties(Object obj)
        {
            if (obj == null)
            {
                return "null";
            }
            var sb = new StringBuilder(obj.GetType().Name).Append(':');
            Boolean first = true;
            foreach (PropertyInfo property in obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!property.CanRead || property.GetIndexParameters().Length != 0)
                {
                    continue;
                }
                Object value;
                try
                {
                    value = property.GetValue(obj, null);
                }
                catch (TargetInvocationException ex)
                {
                    value = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                }
                sb.Append(first ? " " : ", ").Append(property.Name).Append('=').Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                first = false;
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Type helpers used with formatting attributes.
    /// </summary>
    public static class TypeExtensions
    {
        /// <summary>True when the type implements (or is) the interface.</summary>
        public static Boolean IsInterfaceOf(this Type type, Type interfaceType)
        {
            return type != null && interfaceType != null && interfaceType.IsAssignableFrom(type);
        }

        /// <summary>A new object of the type through its parameterless constructor, even a non-public one.</summary>
        public static Object Create(this Type type)
        {
            return ReflectionUtil.CreateForceful(type);
        }
    }
}
