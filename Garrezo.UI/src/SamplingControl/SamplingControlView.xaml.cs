/*
 * Code-behind for the sampling control view; pressing the hardware notification tab clears the
 * notification flag on the bound view model.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace Garrezo.UI.SamplingControl
{
    public partial class SamplingControlView : UserControl
    {
        public SamplingControlView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs before the tab handles the click. It does nothing if the DataContext is not a
        /// SamplingControlViewModel or no experiment with samplings has been synced.
        /// </summary>
        private void HardwareNotificationTab_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var vm = DataContext as SamplingControlViewModel;
            if ( vm != null && vm.HardwareNotification != null)
            {
                vm.HardwareNotification.NotificationCondition = false;
            }
        }
     }
}
