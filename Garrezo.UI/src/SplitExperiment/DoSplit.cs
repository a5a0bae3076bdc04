using System.Diagnostics;
using System.Threading.Tasks;
using Garrezo.Log;
using Garrezo.Objects;
using Garrezo.UI.SubjectTreeControl;
using System.Windows;
using System.Threading;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Garrezo.UI.SplitExperiment
{
    class DoSplit
    {
        #region ICommand Members

        public static bool CanExecute(object parameter)
        {
            Debug.Assert(parameter is SplitExperimentViewModel,
                "This command is to be called with a SplitExperimentViewModel parameter.");

            SplitExperimentViewModel viewModel = parameter as SplitExperimentViewModel;
            if (viewModel == null)
                return false;

            // experiment path and name must not be blank or invalid
            // must select at least one subject.

            return viewModel.CanExecuteSplit();
        }

        /// <summary>
        /// Splits experiment by subject.
        /// </summary>
        /// <param name="parameter"></param>
        public static async void Execute(object parameter)
        {
            // Open up a progress bar so it "looks like" something is done.  Even if it doesn't
            // really mean anything other than 'please wait while stuff that could take a while happens'

            SplitExperimentViewModel viewModel = parameter as SplitExperimentViewModel;
            // When the parameter is not the view model, nothing is shown, and the null-conditional
            // call at the end does nothing.
            if (viewModel != null)
            {

                // Create one to open the progress window.  We want to spawn the progress window and then return.
                // This is the only way to make it 'shown' modally.
                CancellationTokenSource cts = new CancellationTokenSource();
                ProgressWindow progressWindow = new ProgressWindow();
                WPFExportOptionsInterop.SetOwner(progressWindow);
                // Until the split finishes, the dismiss button cancels the token that the split is
                // watching.
                var progressWindowViewModel = new ProgressViewModel
                {
                    DismissButtonText = "Cancel",
                    DismissAction = () => cts.Cancel()
                };
                // Give the progress window the progress view model data context.
                progressWindow.DataContext = progressWindowViewModel;
                progressWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                // Split returns an ExportStatus which gives a percentage and a status description.
                // Set-up to Progress<ExportStatus> to provide the updates
                Progress<ExportStatus> progress = new Progress<ExportStatus>((ExportStatus splitStatus) =>
                {
                    // Since we have the view model and not the control we can't connect up the updates.
                    if (splitStatus.Percentage >= 0)
                    {
                        progressWindowViewModel.Percentage = splitStatus.Percentage;
                    }
                    if (splitStatus.StatusText != null)
                    {
                        progressWindowViewModel.Text = splitStatus.StatusText;
                    }
                });

                // Register to be notified once the progress window is loaded.
                var dialogReadyTcs = new TaskCompletionSource<object>();
                // TrySetResult because Loaded can fire more than once, and a second completion
                // must not throw.
                progressWindow.Loaded += delegate {
                    dialogReadyTcs.TrySetResult(true);
                };

                //
                // open the window completely asynchronously
                // capture the dialog result when it's closed
                // this is like ShowDialolog but asynchronous
                //
                // This lets me call split without awaiting and lets me know when the dialog
                //     is closed by awaiting.
                Task<bool?> dialogTask =
                    Task.Factory.StartNew<bool?>(
                        () => progressWindow.ShowDialog(),
                        cts.Token,
                        TaskCreationOptions.None,
                        TaskScheduler.FromCurrentSynchronizationContext());

                // Wait until the progress window is loaded before starting the split.
                await dialogReadyTcs.Task;


                //
                // do the actual work
                //
                string outputPath = viewModel.ExperimentPath + @"\" + viewModel.ExperimentName;
                // Takes a snapshot so that selection changes during the split do not affect which
                // subjects are copied.
                List<Subject> selectedSubjects = viewModel.SubjectsViewModel.SelectedSubjects.ToList();
                bool cancelled = false;
                string errorMessage = String.Empty;

                try
                {
                    ExperimentLog expLog = ExperimentLogInstanceTracker.CurrentAppLevelExperimentLog;

                    // Helps if there is a problem.  The starting location is helpful.
                    if (expLog != null)
                    {
                        ExperimentLogEntry logEntry = new ExperimentLogEntry() {
                            Description = string.Format("Creating split of experiment into {0}.", viewModel.ExperimentName)
                        };
                        expLog.WriteEntry(logEntry);
                    }
                    // This instance of splitter does all the work to split the experiment.
                    ExperimentSplitter splitter = new ExperimentSplitter(outputPath, viewModel.ExperimentName, selectedSubjects);
                    await splitter.SplitExperimentAsync(cts.Token, progress);
                    // The split can finish without throwing and still report a problem here. An
                    // empty message means success.
                    errorMessage = splitter.ErrorMessage;

                    if (expLog != null)
                    {
                        ExperimentLogEntry logEntry = new ExperimentLogEntry() {
                            Description ="Split operation complete.  "
                        };
                        if (!String.IsNullOrEmpty(errorMessage))
                        {
                            logEntry.Description += errorMessage;
                        }
                        expLog.WriteEntry(logEntry);
                    }
                }
                catch (Exception e)
                {

                    // Unwraps nested AggregateExceptions to reach the cause. If an aggregate has
                    // no inner exception, e becomes null and nothing is shown.
                    while (e is AggregateException)
                    {
                        // Skip over those to just get to the 'reason'

                        e = e.InnerException;
                    }
                    // Cancelling is not treated as an error. It is reported in the progress window
                    // instead of a message box.
                    if (e is OperationCanceledException)
                    {
                        cancelled = true;
                    }
                    else if (e != null)
                    {
                        MessageBox.Show(e.Message, "Split error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                //
                // finishing
                //
                progressWindowViewModel.DismissAction = progressWindow.Close;
                progressWindowViewModel.DismissButtonText = "OK";

                if (cancelled)
                {
                    // Report the fact that they did cancel.
                    progressWindowViewModel.Text = "Split operation cancelled";
                    progressWindowViewModel.Percentage = 100;
                }
                else
                {

                    // if there was an error, report it.
                    if (!String.IsNullOrEmpty(errorMessage))
                    {
                        progressWindowViewModel.Text = @"Error while spitting experiment:";
                        progressWindowViewModel.Text += Environment.NewLine + errorMessage;
                    }
                    else
                    {
                        progressWindowViewModel.Text = string.Format(@"Your new experiment is in {0}", outputPath);
                    }
                    progressWindowViewModel.Percentage = 100;
                }
                // Returns only after the user closes the progress window.
                await dialogTask;
            }      
            // close the outer dialog
            viewModel?.DoRequestClose();
        }
        #endregion // ICommand Members
    }
}
