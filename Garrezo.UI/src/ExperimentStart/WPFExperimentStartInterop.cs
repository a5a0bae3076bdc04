/*
 * Static entry points that show the experiment start dialogs modally over a native window given by
 * handle. Each method builds a window and its view model, sets the handle as owner through
 * WindowInteropHelper, shows the dialog and turns the view model's state into return values.
 */
using System;
using System.Windows.Interop;
using IntPtr = System.IntPtr;

namespace Garrezo.UI.ExperimentStart
{
    public class WPFExperimentStartInterop
    {
        /// <summary>
        /// Returns the command the user picked, or null when the window closed without one, since
        /// only the commands close it with true.
        /// </summary>
        public static ExperimentGatewayResult? DisplayExperimentGatewayDialog(IntPtr managedHwnd,bool isReviewOnly)
        {
            ExperimentGatewayWindow dialog = new ExperimentGatewayWindow();
            ExperimentGatewayViewModel viewModel = new ExperimentGatewayViewModel();
            viewModel.IsExperimentCreationAllowed = !isReviewOnly;
            dialog.DataContext = viewModel;

            WindowInteropHelper helper = new WindowInteropHelper(dialog);
            helper.Owner = managedHwnd;

            bool? dialogResult = dialog.ShowDialog();
            if (dialogResult ?? false)
            {
                return viewModel.Result;
            }
            return null;
        }

        public static bool? DisplayChooseExperimentPathDialog(IntPtr managedHwnd,string windowTitle,string currentExperimentPath,DialogMode mode,out string chosenExperimentPath) 
        {
            // Same dialog, with the waveform-files flag discarded.
            return DisplayChooseExperimentPathDialog(managedHwnd, windowTitle, currentExperimentPath, mode, out chosenExperimentPath,
                out bool isCreationFromWaveFormFiles);
        }

        public static bool? DisplayChooseExperimentPathDialog(IntPtr managedHwnd, string windowTitle,
            string currentExperimentPath, DialogMode mode, out string chosenExperimentPath,
            out bool isCreationFromWaveFormFiles)
        {
            CreateExperimentWindow dialog = new CreateExperimentWindow();
            CreateExperimentViewModel viewModel = new CreateExperimentViewModel(mode);
            // A preset path goes through the view model's validation, so a missing or unwritable
            // folder shows its message before the dialog opens and is then ignored; a valid one
            // also proposes a name.
            if (string.IsNullOrEmpty(currentExperimentPath) == false)
            {
                viewModel.ExperimentPath = currentExperimentPath;
            }

            WindowInteropHelper helper = new WindowInteropHelper(dialog);
            helper.Owner = managedHwnd;

            dialog.DataContext = viewModel;
            if (!string.IsNullOrEmpty(windowTitle))
            {
                dialog.Title = windowTitle;
            }

            bool? dialogResult = dialog.ShowDialog();
            // Outputs are filled even after cancel, so callers must check the returned result; in
            // waveform-file mode the bare folder is returned instead of folder plus name.
            chosenExperimentPath = viewModel.IsCreationFromWaveformFiles
                ? viewModel.ExperimentPath
                : viewModel.ChosenExperimentPath;
            isCreationFromWaveFormFiles = viewModel.IsCreationFromWaveformFiles;
            return dialogResult;
        }
    }
}
