/*
 * Comparer for ListCollectionView.CustomSort that orders ParameterTypeInfo items by Name using
 * string.CompareTo, which is culture-sensitive. It throws ArgumentException when either item is
 * null or of another type.
 */
using System;
using System.Collections;

using Garrezo.ParameterViewer.ViewModels;


namespace Garrezo.ParameterViewer
{
    public class SortParametersByName : IComparer
    {
        public int Compare(object left, object right)
        {
            var l = left as ParameterTypeInfo;
            var r = right as ParameterTypeInfo;
            if (l == null || r == null)
            {
                throw new ArgumentException("SortParametersByName can only sort ParameterTypeInfo objects.");
            }
            return l.Name.CompareTo(r.Name);
        }
    }
}
