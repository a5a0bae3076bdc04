/*
 * Handlers for the split dialog's Browse command, which expect the split view model as their
 * parameter. CanExecute only checks the parameter's type. Execute opens a Windows Forms folder
 * browser at the view model's ExperimentPath and writes the chosen folder back.
 */
using System.Diagnostics;

namespace Garrezo.UI.SplitExperiment
{
    class DoBrowse
    {
        #region ICommand Members

        public static bool CanExecute(object parameter)
        {
            // Debug builds assert on a wrong parameter; release builds disable the command
            // instead.
            Debug.Assert(parameter is SplitExperimentViewModel,
                "This command is to be called with a SplitExperimentViewModel parameter.");
            
            SplitExperimentViewModel viewModel = parameter as SplitExperimentViewModel;
            if (viewModel == null)
                return false;

            return true;
        }

        public static void Execute(object parameter)
        {
            Debug.Assert(parameter is SplitExperimentViewModel,
                "This command is to be called with a SplitExperimentViewModel parameter.");

            SplitExperimentViewModel viewModel = parameter as SplitExperimentViewModel;
            if (viewModel == null)
                return;

            // open a folder browser dialog starting at the current experiment path.
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            // Seeding SelectedPath makes the browser open at the folder already entered.
            folderBrowserDialog.SelectedPath = viewModel.ExperimentPath;
            System.Windows.Forms.DialogResult result = folderBrowserDialog.ShowDialog();
            // Cancel leaves ExperimentPath unchanged. OK assigns through the property, so change
            // notification and command re-query run.
            if (System.Windows.Forms.DialogResult.OK == result)
            {
                viewModel.ExperimentPath = folderBrowserDialog.SelectedPath;
            }
            // else they hit cancel.  Nothing to do.
        }

        #endregion // ICommand Members
    }
}
