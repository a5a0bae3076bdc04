/*
 * Backs the dialog in which a user picks a parent folder and a name for a new experiment folder.
 * Setting ExperimentPath, or picking a folder through ChooseFolderCommand, runs
 * UpdateForSelectedPath. That method rejects missing or inaccessible folders, stores the path and
 * proposes the next free Experiment_N name. ChosenExperimentPath joins folder and name, and
 * OKCommand will not close the dialog while that folder already exists. The commands expect the
 * window, as IFireRequestCloseWithResult, as their parameter and close it with true or false.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Ookii.Dialogs.Wpf;
using Garrezo.Objects;

namespace Garrezo.UI.ExperimentStart
{
    class CreateExperimentViewModel : NotifyPropertyChangedViewModel
    {
        private string _experimentName;
        private string _experimentPath;
        /// <summary>
        /// Becomes true on the first assignment to ExperimentName and is never reset, so later
        /// folder changes keep the typed name unless it clashes with an existing folder.
        /// </summary>
        private bool _userChosenName = false;


        /// <summary>
        /// Falls back to the bare folder when either part is null; for example folder D:\Data with
        /// name Experiment_2 gives D:\Data\Experiment_2.
        /// </summary>
        public string ChosenExperimentPath => _experimentPath == null | _experimentName == null 
            ? _experimentPath
            : Path.Combine(this.ExperimentPath, this.ExperimentName);

        public string ExperimentName
        {
            get => _experimentName;
            set
            {
                _experimentName = value;
                _userChosenName = true;
            }
        }
        public string ExperimentPath
        {
            get => _experimentPath;
            // Assignments are validated like a folder chosen in the browser; a missing or
            // unreadable folder shows a message and leaves the stored path unchanged.
            set => UpdateForSelectedPath(value);
        }
        public bool IsCreateFromWaveformFileOptionAllowed { get; private set; }
        public bool IsCreationFromWaveformFiles { get; set; }
        public DialogMode Mode { get; private set; }

        public bool? DialogResult { get; set; }
        public ICommand OKCommand
        {
            get
            {
                return new DelegateCommand((o) =>
                {
                    if (o is IFireRequestCloseWithResult)
                    {
                        // Only a folder that does not yet exist is accepted, so the dialog stays
                        // open until the name is unique within the chosen folder.
                        if (Directory.Exists(this.ChosenExperimentPath))
                        {
                            MessageBox.Show(
                                $"Experiment folder '{ChosenExperimentPath}' already exists.  Experiment Name must be unique in the folder.","Folder exists", MessageBoxButton.OK, MessageBoxImage.Stop);
                        }
                        else
                        {
                            (o as IFireRequestCloseWithResult).DoRequestCloseWithResult(true);
                        }

                    }
                });
            }
        }
        public ICommand CancelCommand
        {
            get
            {
                return new DelegateCommand((o) =>
                {
                    if (o is IFireRequestCloseWithResult)
                    {
                        (o as IFireRequestCloseWithResult).DoRequestCloseWithResult(false);
                    }
                });
            }
        }

        /// <summary>
        /// Treats being allowed to read the folder's access control list as write access. Only
        /// UnauthorizedAccessException maps to false; other exceptions reach the caller.
        /// </summary>
        private static bool HasWriteAccessToFolder(string folderPath)
        {
            try
            {
                // Attempt to get a list of security permissions from the folder. 
                // This will raise an exception if the path is read only or do not have access to view the permissions. 
                Directory.GetAccessControl(folderPath);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        public ICommand ChooseFolderCommand
        {
            get
            {
                return new DelegateCommand((o) =>
                {
                    VistaFolderBrowserDialog dialog = new VistaFolderBrowserDialog();
                    dialog.ShowNewFolderButton = true;
                    if (string.IsNullOrEmpty(this.ExperimentPath) == false)
                    {
                        dialog.SelectedPath = this.ExperimentPath;
                    }
                    // ShowDialog returns a nullable bool; null is treated like cancel, leaving the
                    // current path unchanged.
                    if (dialog.ShowDialog() ?? false)
                    {
                        this.UpdateForSelectedPath(dialog.SelectedPath);
                    }
                });
            }
        }

        private void UpdateForSelectedPath(string selectedPath)
        {
            if (Directory.Exists(selectedPath) == false)
            {
                MessageBox.Show("Selected path doesn't exist");
                return;
            }
            if (HasWriteAccessToFolder(selectedPath) == false)
            {
                MessageBox.Show("Unable to write to selected path");
                return;
            }
            // Stored before the scan because the loop and ChosenExperimentPath below read it back
            // through ExperimentPath.
            _experimentPath = selectedPath;

            const string nameBase = "Experiment_";
            int maximumNameIndex = int.MinValue;
            // Finds the highest number among subfolders named Experiment_<number>; for example
            // Experiment_3, Experiment_7 and Notes give 7, so the proposal becomes Experiment_8,
            // while a folder with no such subfolders gives Experiment_1.
            foreach (string directoryName in Directory.GetDirectories(this.ExperimentPath))
            {
                string fileName = Path.GetFileName(directoryName);
                if (fileName != null && fileName.StartsWith(nameBase) &&
                    int.TryParse(fileName.Substring(nameBase.Length), out int subNameValue))
                {
                    if (subNameValue > maximumNameIndex)
                    {
                        maximumNameIndex = subNameValue;
                    }
                }
            }
            if (maximumNameIndex == int.MinValue)
            {
                maximumNameIndex = 1;
            }
            else
            {
                maximumNameIndex++;
            }
            // A generated name replaces the current one when the user never set a name, or when
            // folder plus name already exists; with no name yet ChosenExperimentPath is the folder
            // itself, which exists, so a name is always generated in that case.
            if ((_userChosenName == false) || (Directory.Exists(this.ChosenExperimentPath)))
            {
                // Written to the field directly so _userChosenName keeps its value.
                _experimentName = $"{nameBase}{maximumNameIndex}";
            }

            // Both notifications are raised because name and path change together and neither was
            // assigned through a notifying setter.
            this.OnPropertyChanged(() => this.ExperimentName);
            this.OnPropertyChanged(() => this.ExperimentPath);
        }

        public CreateExperimentViewModel(DialogMode mode)
        {
            this.Mode = mode;
            // Only create mode can offer creation from waveform files, and only when the stored
            // setting, read with fallback 0, is nonzero.
            if (mode == DialogMode.CreateMode)
            {
                if (GarrezoDatabase.GetSettingInt("Experiment.CreateFromWaveformFilesOption", 0) != 0)
                {
                    this.IsCreateFromWaveformFileOptionAllowed = true;
                }
            }
        }
    }
}
