/*
 * Dialog that asks for a date range and an .xlsx filename. Setting MinimumDate and MaximumDate
 * puts the earliest date in the start picker and the latest in the end picker, and bounds both
 * pickers to that range. OK sets DialogResult to true only when a filename is present; Cancel
 * closes without it.
 */
using System;
using System.Windows;

using Microsoft.Win32;

namespace Garrezo.UI.ApplicationLog
{
    /// <summary>
    /// Interaction logic for ExportDateRangeWindow.xaml
    /// </summary>
    public partial class ExportDateRangeWindow : Window
    {
        public ExportDateRangeWindow()
        {
            InitializeComponent();
        }

        public DateTime MinimumDate
        {
            // Reports the start picker's lower bound, not the date currently picked.
            get => dtpStart.Minimum;
            set
            {
                dtpStart.Value = value;
                dtpStart.Minimum = value;
                // The end picker shares the lower bound, so it cannot be set before the range
                // start.
                dtpEnd.Minimum = value;
            }
        }

        public DateTime MaximumDate
        {
            get => dtpStart.Maximum;
            set
            {
                dtpEnd.Value = value;
                dtpStart.Maximum = value;
                dtpEnd.Maximum = value;
            }
        }

        public string Filename => txtFilename.Text;

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg=new SaveFileDialog();
            dlg.Filter = "XLSX files|*.xlsx|All files|*.*";
            // ShowDialog returns bool?; only an explicit true keeps the chosen path, so cancelling
            // leaves the text as it was.
            if (dlg.ShowDialog(this) == true)
            {
                txtFilename.Text = dlg.FileName;
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txtFilename.Text))
            {
                MessageBox.Show("Please select a filename.","Export",MessageBoxButton.OK,MessageBoxImage.Exclamation);
                return;
            }
            // The caller's ShowDialog then returns true.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult stays unset, so the caller's ShowDialog returns false.
            Close();
        }
    }
}
