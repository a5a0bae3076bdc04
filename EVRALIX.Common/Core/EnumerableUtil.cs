using System;
using System.Collections;
using System.Collections.Generic;

namespace EVRALIX.Common
{
    public static class EnumerableUtil
    {
        /// <summary>
        /// The first item that matches, or the default.
        /// </summary>
        public static T Find<T>(IEnumerable<T> items, Predicate<T> match)
        {
            foreach (T item in items)
            {
                if (match(item))
                {
                    return item;
                }
            }
            return default(T);
        }

        /// <summary>
        /// The first item of type T that matches, or the default; other items are skipped.
        /// </summary>
        public static T Find<T>(IEnumerable items, Predicate<T> match)
        {
            foreach (object item in items)
            {
                if (item is T && match((T)item))
                {
                    return (T)item;
                }
            }
            return default(T);
        }

        public static List<T> FindAll<T>(IEnumerable<T> items, Predicate<T> match)
        {
            var result = new List<T>();
            foreach (T item in items)
            {
                if (match(item))
                {
                    result.Add(item);
                }
            }
            return result;
        }

        public static int Count<T>(IEnumerable<T> items, Predicate<T> match)
        {
            int count = 0;
            foreach (T item in items)
            {
                if (match(item))
                {
                    count++;
                }
            }
            return count;
        }
    }
}
