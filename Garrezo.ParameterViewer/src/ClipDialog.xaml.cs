/*
 * Modal dialog that binds its edit boxes to its own UpperLimit and LowerLimit. OK sets
 * DialogResult to true, which closes the window, only when the lower limit does not exceed the
 * upper. Equal limits are accepted.
 */
using System.Windows;
using System.Windows.Controls;


namespace Garrezo.ParameterViewer
{
    public partial class ClipDialog : Window
    {
        public ClipDialog()
        {
            InitializeComponent();

            DataContext = this;
            // Selecting all once the dialog is loaded lets the user type over the first value
            // straight away.
            Loaded += (a, e) =>
            {
                FirstEditBox.SelectAll();
            };
        }

        public double UpperLimit { get; set; }

        public double LowerLimit { get; set; }

        private void ButtonOK_OnClick(object sender, RoutedEventArgs e)
        {
            if (LowerLimit > UpperLimit)
            {
                MessageBox.Show(this, "Upper clipping limit must be greater than the lower limit.");
                return;
            }
            DialogResult = true;
        }

        private void ButtonCancel_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
