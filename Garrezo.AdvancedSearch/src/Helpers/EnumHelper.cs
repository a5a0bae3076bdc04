/*
 * Reflection helpers for an enum type T: listing its members and names, parsing names, and mapping
 * members to and from the Name and ShortName of their DisplayAttribute. Every call re-reads the
 * public static fields, so the reverse lookups are linear scans over all members.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace Garrezo.AdvancedSearch.Helpers
{
    public static class EnumHelper<T>
    {
        /// <summary>
        /// An enum's public static fields are its named members; each field name is parsed back to
        /// its value, case-sensitively.
        /// </summary>
        public static List<T> GetValues()
        {
            var values = new List<T>();
            var type = typeof(T);
            foreach (var fi in type.GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                values.Add((T) Enum.Parse(type, fi.Name, false));
            }
            return values;
        }

        /// <summary>
        /// Matching ignores case; an unknown name makes Enum.Parse throw.
        /// </summary>
        public static T Parse(string value)
        {
            return (T)Enum.Parse(typeof(T), value, true);
        }

        public static List<string> GetNames()
        {
            return typeof(T).GetFields(BindingFlags.Static | BindingFlags.Public).Select(fi => fi.Name).ToList(); 
        }

        /// <summary>
        /// A member without DisplayAttribute falls back to its ToString name, and an attribute with
        /// no Name gives null. A value with no single named field, such as an undefined number,
        /// finds no field and the chained call throws.
        /// </summary>
        public static string GetDisplayName(T value)
        {
            var attributes = value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(DisplayAttribute), false) as DisplayAttribute[];

            if (attributes == null)
            {
                return string.Empty;
            }

            return attributes.Length > 0 ? attributes[0].Name : value.ToString();
        }

        /// <summary>
        /// Maps each name through Parse, so the list keeps the same order as GetNames.
        /// </summary>
        public static List<string> GetDisplayNames()
        {
            return GetNames().Select(obj => GetDisplayName(Parse(obj))).ToList();
        }

        public static string GetDisplayShortName(T value)
        {
            var attributes = value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof (DisplayAttribute), false) as DisplayAttribute[];

            if (attributes == null)
            {
                return string.Empty;
            }

            return attributes.Length > 0 ? attributes[0].ShortName : value.ToString();
        }

        public static List<string> GetDisplayShortNames()
        {
            return GetNames().Select(obj => GetDisplayShortName(Parse(obj))).ToList();
        }

        /// <summary>
        /// The first member whose display name equals displayName wins, so duplicate names resolve
        /// to the first found; with no match, value is default(T) and the result is false.
        /// </summary>
        public static bool GetValueFromDisplayName(string displayName, out T value)
        {
            foreach (var item in GetValues())
            {
                if (GetDisplayName(item) == displayName)
                {
                    value = item;
                    return true;
                }
            }
            value = default(T);
            return false;
        }

        public static bool GetValueFromDisplayShortName(string displayShortName, out T value)
        {
            foreach (var item in GetValues())
            {
                if (GetDisplayShortName(item) == displayShortName)
                {
                    value = item;
                    return true;
                }
            }
            value = default(T);
            return false;
        }
    }
}
