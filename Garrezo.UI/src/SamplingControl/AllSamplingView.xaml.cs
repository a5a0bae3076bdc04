using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Garrezo.UI.SamplingControl
{
    /// <summary>
    /// Interaction logic for AllSamplingView.xaml
    /// </summary>
    public partial class AllSamplingView : UserControl
    {
        private bool _toggleButtonDoubleClicked;

        public AllSamplingView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Double-clicking any row opens that subject's setup. The row's DataContext must be a
        /// SubjectSamplingViewModel, or the cast throws.
        /// </summary>
        private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
           if (_toggleButtonDoubleClicked)
           {
               _toggleButtonDoubleClicked = false;
               return;
           }
           ((SubjectSamplingViewModel)(((ListViewItem)sender).DataContext)).LaunchSubjectSetupCommand.Execute(null);
        }

        /// <summary>
        /// The preview also records the double-click so that the row's handler, which would open
        /// the subject setup, ignores it.
        /// </summary>
        private void ToggleContinuousButton_OnPreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Intercept the double-click of the button so it doesn't subsequently select all subjects.
            e.Handled = true;
            _toggleButtonDoubleClicked = true;
        }
    }
}
