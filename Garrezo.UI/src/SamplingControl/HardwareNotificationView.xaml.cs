/*
 * Code-behind for the hardware notification view; once loaded, it sorts the notification grid's
 * default collection view by Subject, ascending.
 */
using System.ComponentModel;
using System.Windows;

namespace Garrezo.UI.SamplingControl
{
    public partial class HardwareNotificationView
    {
        public HardwareNotificationView()
        {
            InitializeComponent();
        }

        private void HardwareNotificationView_OnLoaded( object sender, RoutedEventArgs e )
        {
            // Sorting the default view affects every control bound to the same source.
            var view = System.Windows.Data.CollectionViewSource.GetDefaultView( NotificationDataGrid.ItemsSource );
            view.SortDescriptions.Add( new SortDescription( "Subject", ListSortDirection.Ascending ) );
        }
    }
}
