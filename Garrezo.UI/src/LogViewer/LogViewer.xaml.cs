using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Garrezo.UI.LogViewer
{
    /// <summary>
    /// The experiment log list; its DataContext is a LogViewerViewModel.
    /// </summary>
    public partial class LogViewer : UserControl
    {
        public LogViewer()
        {
            InitializeComponent();
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog { Filter = "Excel Workbook (*.xlsx)|*.xlsx", FileName = "ExperimentLog.xlsx" };
            if (dlg.ShowDialog(Window.GetWindow(this)) == true)
                ((LogViewerViewModel)DataContext).Export(dlg.FileName);
        }
    }
}
