// Stand-in for Ookii.Dialogs.Wpf (package not served): VistaSaveFileDialog and VistaFolderBrowserDialog, called
// members only. Plain stand-in: they hand on to the framework's own save-file dialog (WPF) and folder browser
// (WinForms) instead of the Vista common item dialogs.
using System;

namespace Ookii.Dialogs.Wpf
{
    public class VistaSaveFileDialog
    {
        public string DefaultExt { get; set; }
        public string Filter { get; set; }
        public string FileName { get; set; }

        public bool? ShowDialog()
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { DefaultExt = DefaultExt, Filter = Filter, FileName = FileName };
            var result = dialog.ShowDialog();
            if (result == true)
            {
                FileName = dialog.FileName;
            }
            return result;
        }
    }

    public class VistaFolderBrowserDialog
    {
        public bool ShowNewFolderButton { get; set; }
        public string SelectedPath { get; set; }

        public bool? ShowDialog()
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { ShowNewFolderButton = ShowNewFolderButton, SelectedPath = SelectedPath ?? string.Empty })
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return false;
                }
                SelectedPath = dialog.SelectedPath;
                return true;
            }
        }
    }
}
