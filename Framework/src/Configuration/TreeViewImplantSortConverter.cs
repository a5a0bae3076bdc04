using System.Windows.Data;
using System.ComponentModel;
using System.Globalization;
using System.Collections;
using System;

namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration
{
    public class TreeViewImplantSortConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {

            //We need to wrap the UnitTypeList from the nested type in the DataContextViewModel with a ListCollectionView so we can preform ordering operations
            return new ListCollectionView((IList)value) // need to populate the datacontext with the specific collection
            {
                // sorting by implantid_tier -- supports configuring depth levels
                SortDescriptions = { new SortDescription("ImplantIdTier", ListSortDirection.Ascending), }
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returns the underlying list, not the sorted view.
            return ((CollectionView)value).SourceCollection;
        }
    }
}
