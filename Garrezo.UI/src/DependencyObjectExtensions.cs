/*
 * Extension methods that walk the WPF visual tree through VisualTreeHelper: two climb from an
 * element through its parents, and one searches downward through its descendants, yielding lazily.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Garrezo.UI
{
    public static class DependencyObjectExtensions
    {
        public static T FindInVisualHierarchy<T>(this DependencyObject obj) where T : class
        {
            // The element itself is tested first; climbing past the root gives null, so null comes
            // back when no ancestor is a T.
            while (!(obj is T) && obj != null)
                obj = VisualTreeHelper.GetParent(obj);

            return obj as T;
        }

        public static IEnumerable<DependencyObject> GetVisualHierarchy(this DependencyObject obj)
        {
            while (obj != null)
            {
                yield return obj;
                obj = VisualTreeHelper.GetParent(obj);
            }
        }

        public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject obj) where T : DependencyObject
        {
            // The search is depth-first, but recursion stops at a match: descendants of a T are
            // never searched, so nested Ts under it are skipped.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child is T)
                {
                    yield return (T)child;
                }
                else
                {
                    foreach (T c in FindVisualChildren<T>(child))
                    {
                        yield return c;
                    }
                }
            }
        }
    }
}
