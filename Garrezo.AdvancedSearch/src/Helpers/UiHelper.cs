/*
 * Tree-walking helpers for WPF elements: finding the nearest ancestor of a type, stepping one
 * level up across content and visual elements, refreshing binding sources through a subtree, and
 * resolving the element under a point. TryFindFromPoint builds on TryFindParent, which climbs
 * through GetParentObject one level at a time.
 */
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Garrezo.AdvancedSearch.Helpers
{
    public static class UiHelper
    {
        /// <summary>
        /// Recurses one parent at a time and returns the first ancestor of type T, never child
        /// itself, or null at the top of the tree.
        /// </summary>
        public static T TryFindParent<T>(DependencyObject child) where T : DependencyObject
        {
            //get parent item
            var parentObject = GetParentObject(child);

            //we've reached the end of the tree
            if (parentObject == null) return null;

            //check if the parent matches the type we're looking for
            var parent = parentObject as T ?? TryFindParent<T>(parentObject);
            return parent;
        }

        /// <summary>
        /// Content elements are not in the visual tree, so their parent comes from
        /// ContentOperations and, failing that, from a FrameworkContentElement's logical Parent;
        /// everything else uses the visual parent.
        /// </summary>
        public static DependencyObject GetParentObject(DependencyObject child)
        {
            if (child == null) return null;

            //handle content elements separately
            var contentElement = child as ContentElement;
            if (contentElement != null)
            {
                var contentParent = ContentOperations.GetParent(contentElement);
                if (contentParent != null) return contentParent;

                var fce = contentElement as FrameworkContentElement;
                return fce != null ? fce.Parent : null;
            }

            //if it's not a ContentElement, rely on VisualTreeHelper
            return VisualTreeHelper.GetParent(child);
        }


        /// <summary>
        /// Pushes the current target value back to the source for each listed property bound on
        /// obj, then repeats depth-first through every visual descendant; properties without a
        /// binding are skipped.
        /// </summary>
        public static void UpdateBindingSources(DependencyObject obj, params DependencyProperty[] properties)
        {
            foreach (var property in properties)
            {
                var expr = BindingOperations.GetBindingExpression(obj, property);
                expr?.UpdateSource();
            }

            int count = VisualTreeHelper.GetChildrenCount(obj);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                UpdateBindingSources(child, properties);
            }
        }


        /// <summary>
        /// Hit-tests at point in reference's coordinates and returns the hit element itself if it
        /// is a T, otherwise its nearest T ancestor, or null when nothing is hit.
        /// </summary>
        public static T TryFindFromPoint<T>(UIElement reference, Point point) where T : DependencyObject
        {
            DependencyObject element = reference.InputHitTest(point) as DependencyObject;
            if (element == null) return null;
            if (element is T) return (T)element;
            return TryFindParent<T>(element);
        }
    }
}
