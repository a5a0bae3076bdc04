using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using System.IO;
using System.Threading;
using Garrezo.WaveformFile;
using Garrezo.Logger;

namespace Garrezo.Objects
{
    /// <summary>
    /// This class implements the functionality for splitting a single experiment into one or more smaller experiments.
    /// </summary>
    public class ExperimentSplitter
    {
        #region private variables
        private readonly string _experimentPath;
        private readonly string _experimentName;
        private readonly List<Subject> _subjects;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="ExperimentSplitter"/> class.
        /// </summary>
        /// <param name="experimentPath">The path to the directory where the new experiment directory will be created.</param>
        /// <param name="experimentName">Name of the new experiment.</param>
        /// <param name="subjects">The subjects to split into their own experiment.</param>
        public ExperimentSplitter(string experimentPath, string experimentName, List<Subject> subjects)
        {
            if (string.IsNullOrEmpty(experimentPath))
            {
                throw new Exception("ExperimentPath is not a valid string.");
            }
            if (string.IsNullOrEmpty(experimentName))
            {
                throw new Exception("ExperimentName is not a valid string.");
            }
            // A null list throws here before any check runs, and an empty list is rejected because
            // there would be nothing to split.
            if (!subjects.Any())
            {
                throw new Exception("Must provide at least one subject to extract from the experiment.");
            }
            _experimentPath = experimentPath;
            _experimentName = experimentName;
            _subjects = subjects;
        }
        /// <summary>
        /// Gets the error message of the last failed split.
        /// </summary>
        /// <value>The error message.</value>
        public string ErrorMessage { get; private set; }
        /// <summary>
        /// Splits The experiment asynchronous.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token for this operation.</param>
        /// <param name="progress">The progress mechanism.</param>
        /// <returns>Task.</returns>
        public Task SplitExperimentAsync(CancellationToken cancellationToken, IProgress<ExportStatus> progress)
        {
            // Kick off a task that copies the selected subjects' data into the new experiment.
            return Task.Run(() => ExportExperiment(cancellationToken, progress), cancellationToken);
        }

        /// <summary>
        /// Throws if cancellation has been requested.
        /// </summary>
        /// <param name="cancellationToken"> The cancellation token for this operation.</param>
        private static void ReportCanceled(CancellationToken cancellationToken)
        {
            // The token is only checked when one was supplied, so passing None turns off
            // cancellation checks.
            if (cancellationToken != CancellationToken.None)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }            
        }
        /// <summary>
        /// Reports the specified progress state.       
        /// </summary>
        /// <param name="progressReporter"> The progress reporting device.</param>
        /// <param name="statusMessage"> The status message to sent to the progress reporting device.</param>
        /// <param name="percentComplete"> The current percent complete as a percentage.</param>
        private static void ReportStatus(IProgress<ExportStatus> progressReporter, string statusMessage, int percentComplete)
        {
            // Progress reporting is optional; a null reporter silently skips every status update.
            if (progressReporter != null)
            {
                progressReporter.Report(new ExportStatus { StatusText = statusMessage, Percentage = percentComplete });
            }
        }
        /// <summary>
        /// Copies the files of the selected subjects into the new experiment directory.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="progress">The progress.</param>
        private void ExportExperiment(CancellationToken cancellationToken, IProgress<ExportStatus> progress)
        {
            // If the new experiment directory was not created there is nothing to clean up
            bool destinationExperimentDirectoryCreated = false;
            // Holds each file copied so far, so a failed split can delete exactly those files
            // before removing the directory.
            List<string> pathToFilesCreated = new List<string>();

            try
            {
                var pathsToCopy = new List<string>();
                // An existing target is refused so the cleanup path never deletes a directory this
                // split did not create.
                if (Directory.Exists(_experimentPath))
                {
                    throw new Exception("The experiment directory you specified already exists. Please enter a new experiment name.");
                }
                string currentOriginalPath = Experiment.CurrExperiment.ExperimentFilePath;
                var ntIFOFileInfo = new FileInfo(currentOriginalPath);
                // Running total of bytes to copy, compared against free space before any copying
                // starts.
                var ntIFOFileSize = ntIFOFileInfo.Length;
                pathsToCopy.Add(currentOriginalPath);

                using (var waveformReader = new WaveformDatasetReader())
                {
                    ReportStatus(progress, "Scanning existing data.", 0);
                    // open and scan the waveform dataset for available subjects and their channels
                    waveformReader.OpenDataset(Experiment.CurrExperiment.ExperimentFolder);
                    waveformReader.ScanForAvailableData();
                    // for each data file, keep the ones that belong to a subject being extracted
                    foreach (var filePathToDriveToIdPair in waveformReader.GetFilePathToSubjectIdDictionary())
                    {
                        ReportStatus(progress, $"Reading {filePathToDriveToIdPair}", 0);

                        foreach (var subject in _subjects)
                        {
                            // Each data file is added at most once, even when several chosen
                            // subjects could match it.
                            if (filePathToDriveToIdPair.Value == subject.SubjectId)
                            {
                                currentOriginalPath = filePathToDriveToIdPair.Key;

                                var fileInfo = new FileInfo(currentOriginalPath);
                                ntIFOFileSize += fileInfo.Length;
                                pathsToCopy.Add(currentOriginalPath);
                                break;
                            }
                        }
                        ReportCanceled(cancellationToken);
                    }
                }
                foreach (var sm in _subjects)
                {
                    ReportStatus(progress,$"Reading {sm.Name}",0);
                    // The subject's results and marks files are named from the experiment name, subject id
                    // and subject name, so a renamed file gives FileInfo.Length a FileNotFoundException and
                    // the split fails.
                    currentOriginalPath = ResultsDatabaseShard.DatabaseFilePath(ResultsDatabase.GetResultsBaseString(Experiment.CurrExperiment), sm);

                    var fileInfo = new FileInfo(currentOriginalPath);
                    ntIFOFileSize += fileInfo.Length;
                    pathsToCopy.Add(currentOriginalPath);

                    currentOriginalPath = MarksDatabase.DatabaseFilePath(MarksDatabase.GetMarksBaseString(Experiment.CurrExperiment), sm);
                    var sm1 = new FileInfo(currentOriginalPath);
                    ntIFOFileSize += sm1.Length;
                    pathsToCopy.Add(currentOriginalPath);
                    ReportCanceled(cancellationToken);
                }
                var drives = DriveInfo.GetDrives();
                var rootDrive = Path.GetPathRoot(_experimentPath);
                var destinationFolderHasSpace = false;
                foreach (var drive in drives)
                {
                    // Only the drive whose root matches the target path is checked; if none
                    // matches, the flag stays false and the split is refused.
                    if (drive.RootDirectory.ToString() == rootDrive)
                    {
                        // Free space must be strictly greater than the total size, so an exact fit
                        // is still refused.
                        destinationFolderHasSpace = drive.AvailableFreeSpace > ntIFOFileSize;
                        break;
                    }
                    ReportCanceled(cancellationToken);
                }
                if (!destinationFolderHasSpace)
                {
                    throw new Exception("There is not enough free disk space on this drive to complete this operation.");
                }

                var dir = Directory.CreateDirectory(_experimentPath);
                // Set right after creation so cleanup still runs when the first copy fails.
                destinationExperimentDirectoryCreated = true;
                string newFile = null;

                // Calculate percent complete per file
                var totalFiles = (float)pathsToCopy.Count;
                float filesCopied = 0;

                foreach (var creFilePath in pathsToCopy)
                {
                    var parentFolderPath = _experimentPath;
                    var extension = Path.GetExtension(creFilePath);
                    string newFilePath;
                    // The experiment file, and the results and marks files that the new experiment looks
                    // up under its own name, are renamed to the new experiment name; the waveform files keep
                    // their names.
                    if (string.Compare(Experiment.ExperimentDatabaseExtension, extension, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        newFilePath = $"{parentFolderPath}\\{_experimentName}{extension}";
                        newFile = newFilePath;
                    }
                    else if (string.Compare("." + ResultsDatabase.ResultsDatabaseSuffix, extension, StringComparison.OrdinalIgnoreCase) == 0
                        || string.Compare("." + MarksDatabase.MarksDatabaseSuffix, extension, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        newFilePath = $"{parentFolderPath}\\{_experimentName}{Path.GetFileName(creFilePath).Substring(Experiment.CurrExperiment.ExperimentName.Length)}";
                    }
                    else
                    {
                        var fileName = Path.GetFileName(creFilePath);
                        newFilePath = $"{parentFolderPath}\\{fileName}";
                    }
                    filesCopied++;
                    // The percentage counts the current file as done before it is copied; for
                    // example, with 8 files the first report is 12.5, cast to 12.
                    var finalPercent = filesCopied / totalFiles * 100;

                    ReportStatus(progress, $"Copying {creFilePath}", (int)finalPercent);
                    // File.Copy without overwrite throws if the target already exists, which sends
                    // control to cleanup.
                    File.Copy(creFilePath, newFilePath);
                    // The path is recorded only after a successful copy, so cleanup never deletes
                    // a file this split did not write.
                    pathToFilesCreated.Add(newFilePath);
                    ReportCanceled(cancellationToken);
                }
                // Without an experiment file in the copy list, the new experiment would be
                // unusable, so the split is treated as failed.
                if (string.IsNullOrEmpty(newFile))
                {
                    throw new Exception("Could not copy experiment.");
                }
            }
            catch (Exception e)
            {
                GarrezoLogger.ErrorFormat("Error exporting experiment to '{0}'. Failed Due to: {1}.", _experimentPath, e.Message);
                if (destinationExperimentDirectoryCreated)
                {
                    foreach (var pathToFile in pathToFilesCreated)
                    {
                        File.Delete(pathToFile);
                    }
                    // Directory.Delete without recursion throws if the folder still holds files
                    // this split did not record.
                    Directory.Delete(_experimentPath);
                }
                ErrorMessage = e.Message;
                ReportStatus(progress, "Canceled", 100);
                // Only cancellation reaches the awaiting caller; any other failure is swallowed
                // and shows up through ErrorMessage alone.
                if (e is OperationCanceledException)
                {
                    throw;
                }
            }
        }
    }
}
