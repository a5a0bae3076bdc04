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
           ((SubjectSamplingViewModel)(((ListViewItem)sender).DataContext)).LaunchSubjectSetupCommand.Execute(null);
        }

        /// <summary>
        /// Handling the preview also stops the double-click from reaching the row, whose handler
        /// would open the subject setup.
        /// </summary>
        private void ToggleContinuousButton_OnPreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Intercept the double-click of the button so it doesn't subsequently select all subjects.
            e.Handled = true;
        }
    }
}
