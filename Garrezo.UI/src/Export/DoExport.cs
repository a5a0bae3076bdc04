/*
 * Runs an Excel export of the chosen subjects while a modal progress window shows its status and
 * offers cancellation. Execute shows the window and waits until it has loaded. It then drives
 * ResultsExporterUsingOpenXml with a shared cancellation token and a progress reporter. Afterwards
 * the same window becomes the result dialog, and once the user dismisses it the caller is asked to
 * close. CanExecute enables the command only for an options object with at least one subject to
 * export.
 */
using Garrezo.Objects;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Garrezo.UI.Export {
    class DoExport {
        public static bool CanExecute(object parameter) {
            var options = parameter as IExportOptionsRetriever;
            return options != null && options.SubjectsToExport.Any();
        }

        public static async void Execute(object parameter) {
            var optionsRetriever = parameter as Garrezo.Objects.IExportOptionsRetriever;
            if (optionsRetriever != null) {
                // One token source is shared by the Cancel button, the dialog task and the
                // exporter, so pressing Cancel reaches the running export through the token.
                var cts = new CancellationTokenSource();
                var progressWindow = new ProgressWindow();
                WPFExportOptionsInterop.SetOwner(progressWindow);
                var progressWindowViewModel = new ProgressViewModel();
                progressWindowViewModel.DismissButtonText = "Cancel";
                progressWindowViewModel.DismissAction = () => cts.Cancel();
                progressWindow.DataContext = progressWindowViewModel;
                progressWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                // Progress captures the UI synchronization context here, so reports from the
                // exporter update the view model on the UI thread. A negative percentage or a null
                // text leaves that field unchanged, so a report can update just one of them.
                var progress = new Progress<ExportStatus>(exportStatus => {
                    if (exportStatus.Percentage >= 0) {
                        progressWindowViewModel.Percentage = exportStatus.Percentage;
                    }
                    if (exportStatus.StatusText != null) {
                        progressWindowViewModel.Text = exportStatus.StatusText;
                    }
                });
                // ShowDialog blocks until the window closes, so it is queued on the UI scheduler
                // instead of being called directly. The export waits for Loaded, so the window is
                // on screen before any progress arrives.
                var dialogReadyTcs = new TaskCompletionSource<object>();
                progressWindow.Loaded += (_s, _e) => dialogReadyTcs.TrySetResult(true);
                var dialogTask = Task.Factory.StartNew(() => progressWindow.ShowDialog(), cts.Token, TaskCreationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
                await dialogReadyTcs.Task;

                // The file goes in the experiment folder and is named
                // ExperimentName_yyyyMMdd_HHmmss.xlsx, using the local time of the export.
                var outputPath = Experiment.CurrExperiment.ExperimentFolder + "\\" + Experiment.CurrExperiment.ExperimentName + "_" + DateTime.Now.ToString("yyyyMMdd") + "_" + DateTime.Now.ToString("HHmmss") + ".xlsx";
                var cancelled = false;
                var errorMessage = string.Empty;
                try {
                    using (var resultsExporter = new ResultsExporterUsingOpenXml(outputPath)) {
                        resultsExporter.OpenDatabase(Experiment.CurrExperiment, Experiment.CurrExperiment.GlobalSettings.ExperimentTimeZoneID);
                        await resultsExporter.ExportDataAsync(optionsRetriever, cts.Token, progress);
                        errorMessage = resultsExporter.ErrorMessage;
                    }
                } catch (Exception ex) {
                    // Task code can wrap the real error in one or more AggregateException layers.
                    // Unwrapping to the innermost one lets cancellation be told apart from other
                    // failures.
                    while (ex is AggregateException) {
                        ex = ex.InnerException;
                    }
                    if (ex is OperationCanceledException) {
                        cancelled = true;
                    } else {
                        MessageBox.Show(ex.Message, "Export error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }

                // From here the Cancel button becomes an OK button that closes the window.
                progressWindowViewModel.DismissAction = progressWindow.Close;
                progressWindowViewModel.DismissButtonText = "OK";

                if (cancelled) {
                    progressWindowViewModel.Text = "Export operation cancelled";
                    progressWindowViewModel.Percentage = 100;
                } else {
                    progressWindowViewModel.Text = string.Format("Your Excel export is at {0}", outputPath);
                    if (!string.IsNullOrEmpty(errorMessage)) {
                        progressWindowViewModel.Text += Environment.NewLine + errorMessage;
                    }
                    progressWindowViewModel.Percentage = 100;
                    // Clicking the label opens Explorer with the exported file selected.
                    progressWindowViewModel.ClickLabelAction = () => new Process {
                        StartInfo = {
                            FileName = "explorer.exe",
                            Arguments = "/select,\"" + outputPath + "\""
                        }
                    }.Start();
                }
                // Completes when the user closes the progress window, so the close request below
                // comes after that.
                await dialogTask;
            }

            // Also runs when the parameter was not an options retriever.
            var fireRequestWindow = parameter as IFireRequestClose;
            if (fireRequestWindow != null) {
                fireRequestWindow.DoRequestClose();
            }
        }
    }
}
