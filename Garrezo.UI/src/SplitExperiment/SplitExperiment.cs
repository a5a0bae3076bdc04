/*
 * Shows the split-experiment dialog and backs it with a view model that validates the target
 * folder and the new experiment name. WPFSplitExperimentInterop builds the window and view model,
 * owns the window to a native handle, shows it modally and reads ExperimentPath back afterwards.
 * The view model exposes the split and browse commands, whose handlers expect the view model as
 * their parameter. Any change to the name, path or selected subjects raises CanExecuteChanged, so
 * bound buttons re-query CanExecuteSplit. The same validity tests supply the IDataErrorInfo field
 * messages, and DoRequestClose lets the split command close the dialog when it is done.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Linq;
using System.IO;
using Garrezo.Objects;
using Garrezo.UI.SubjectTreeControl;
using Garrezo.Log;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Runtime.CompilerServices;

namespace Garrezo.UI.SplitExperiment
{
    /// <summary>
    /// Interaction logic for SplitExperimentWindow.xaml
    /// </summary>
    public partial class SplitExperimentWindow : Window
    {
        public SplitExperimentWindow()
        {
            this.InitializeComponent();
        }
    }

    public class WPFSplitExperimentInterop
    {
        /// <summary>
        /// Display the Split Experiment Dialog.
        /// </summary>
        public static bool? DisplaySplitExperimentDialog(System.IntPtr managedHwnd, string windowTitle, string currentExperimentPath, out string chosenExperimentPath)
        {
            SplitExperimentWindow dialogWindow = new SplitExperimentWindow();
            SplitExperimentViewModel viewModel = new SplitExperimentViewModel(currentExperimentPath, dialogWindow);
            dialogWindow.DataContext = viewModel;
            // Setting Owner from the native handle ties the modal WPF dialog to the host window.
            WindowInteropHelper helper = new WindowInteropHelper(dialogWindow);
            helper.Owner = managedHwnd;
            dialogWindow.DataContext = viewModel;
            if (!String.IsNullOrEmpty(windowTitle))
            {
                dialogWindow.Title = windowTitle;
            }
            bool? dialogResult = dialogWindow.ShowDialog();

            // set the chosen experiment path
            chosenExperimentPath = viewModel.ExperimentPath;

            return dialogResult;
        }
    }

    /// <summary>
    /// View model for the split experiment dialog.
    /// </summary>
    partial class SplitExperimentViewModel : INotifyPropertyChanged, IDataErrorInfo
    {
        /// <summary>
        /// Holds the system's invalid path characters plus one extra character that experiments
        /// reject; it is filled once in the constructor and used by both testers.
        /// </summary>
        private readonly char[] _invalidPathCharacters;
        private readonly char[] _invalidFileNameCharacters;
        private readonly Window _parentWindow;
        private string _experimentName;
        private string _experimentPath;

        // UI command intances
        private DelegateCommand _doSplitCommand = new DelegateCommand(new Action<object>(DoSplit.Execute), new Func<object, bool>(DoSplit.CanExecute));
        /// <summary>
        /// Both commands call static handlers, and their CanExecute is re-queried only when this
        /// class calls FireCanExecuteChanged.
        /// </summary>
        private DelegateCommand _doBrowseCommand = new DelegateCommand(new Action<object>(DoBrowse.Execute), new Func<object, bool>(DoBrowse.CanExecute));

        #region Constructors

        /// <param name="experimentPath">Where to put the default path.  Likely experimentPath containing all experiments. Exported subject will be a subdirectory of this path.</param>
        /// <param name="parentWindow">The window to be closed after the split is complete.</param>
        public SplitExperimentViewModel(string experimentPath, Window parentWindow)
        {
            _parentWindow = parentWindow;
            var invalidPathCharacters = Path.GetInvalidPathChars().ToList();
            // add some invalid characters that are legal for directories but not experiments.
            invalidPathCharacters.Add((char)0x3F);
            _invalidPathCharacters = invalidPathCharacters.ToArray();
            _invalidFileNameCharacters = Path.GetInvalidFileNameChars();
            // The path must be set before CreateDefaultExperimentName runs, because that method
            // reads it through ExperimentPath.
            _experimentPath = experimentPath;

            // come up with something descriptive, but not already in use.
            _experimentName = CreateDefaultExperimentName();

            // Initialize the subjects view model to track changes to the selected subjects.
            SubjectsViewModel = new SubjectTreeControlViewModel();
            SubjectsViewModel.SelectedSubjectsChanged += SubjectsViewModel_SelectedSubjectsChanged;
        }

        /// <summary>
        /// Builds "&lt;current experiment name&gt;_Split_&lt;n&gt;", where n is one more than the
        /// largest numeric suffix among subdirectories of ExperimentPath with that prefix. For
        /// example, folders ending _Split_1 and _Split_3 give 4, and no matching folder gives 1. It
        /// returns empty when no path is set or the directory cannot be listed, which leaves the
        /// name invalid until the user types one.
        /// </summary>
        private string CreateDefaultExperimentName()
        {
            if (String.IsNullOrEmpty(_experimentPath))
            {
                return String.Empty;
            }

            string originalExperimentName = Experiment.CurrExperiment.ExperimentName + "_Split_";
            int max = Int32.MinValue;
            try
            {
                foreach (var directory in Directory.GetDirectories(ExperimentPath))
                {
                    string leafName = Path.GetFileName(directory);
                    int value;
                    // Folders whose remaining suffix is not an integer, such as one ending
                    // _Split_old, are ignored.
                    if (leafName != null &&
                        leafName.StartsWith(originalExperimentName) &&
                        int.TryParse(leafName.Substring(originalExperimentName.Length), out value) &&  // the rest of the leaf name is an int.
                        value>max)
                    {
                        max = value;
                    }
                }
            }
            catch
            {
                return String.Empty;
            }
            // Int32.MinValue still being set means no matching folder was found.
            if (max == Int32.MinValue)
            {
                max = 1;
            }
            else
            {
                max++;
            }
            return String.Format("{0}{1}", originalExperimentName, max);
        }


        #endregion Constructors

        #region Property change event handlers

        private void SubjectsViewModel_SelectedSubjectsChanged(object sender, EventArgs e)
        {
            _doSplitCommand.FireCanExecuteChanged();
        }

        #endregion

        #region Testers

        /// <summary>
        /// A name is invalid when it is empty, when name length plus path length reaches 250 (for
        /// example 20 + 230), or when it contains any invalid path or file-name character.
        /// </summary>
        private bool InvalidExperimentName(string stringToTest)
        {
            if (String.IsNullOrEmpty(stringToTest))
            {
                return true;
            }
            // 250 over all, without invalid characters.   There is only one directory in this path, basically.
            if (stringToTest.Length + ExperimentPath.Length >= 250)
            {
                return true;
            }
            if (stringToTest.IndexOfAny(_invalidPathCharacters)>=0)
            {
                return true;
            }
            return stringToTest.IndexOfAny(_invalidFileNameCharacters) >= 0;

        }

        /// <summary>
        /// A path is invalid when it is empty, when it reaches 250 characters together with the
        /// name, or when it contains an invalid path character. Separators are still allowed here
        /// because file-name characters are not checked.
        /// </summary>
        private bool InvalidExperimentPath(string stringToTest)
        {
            if (String.IsNullOrEmpty(stringToTest))
            {
                return true;
            }
            // 250 over all, without invalid characters.   There is only one directory in this path, basically.
            if (stringToTest.Length + ExperimentName.Length >= 250)
            {
                return true;
            }
            return stringToTest.IndexOfAny(_invalidPathCharacters) >= 0;
        }

        #endregion // testers


        #region View model property for data binding.
        public string ExperimentName {
            get
            {
                return _experimentName;
            }
            set
            {
                // Notifications fire only on a real change, and each change re-queries the split
                // command because split validity depends on the name.
                if (value != _experimentName)
                {
                    _experimentName = value;
                    OnPropertyChanged("ExperimentName");

                    // notify split that can determine can execute differently
                    _doSplitCommand.FireCanExecuteChanged();
                }
            }
        }

        public string ExperimentPath
        {
            get
            {
                return _experimentPath;
            }
            set
            {
                if (value != _experimentPath)
                {
                    _experimentPath = value;
                    // The path affects both commands, so both are re-queried.
                    OnPropertyChanged("ExperimentPath");

                    // notify commands that can determine can execute differently.
                    _doBrowseCommand.FireCanExecuteChanged();
                    _doSplitCommand.FireCanExecuteChanged();
                }
            }
        }

        #endregion

        #region View model properties for internal control.

        public SubjectTreeControlViewModel SubjectsViewModel { get; set; }


        #endregion //  View model properties for internal control.
    }

    partial class SplitExperimentViewModel : INotifyPropertyChanged, IDataErrorInfo
    {
        #region ICommand Members

        /// <summary>
        /// Determines if a split is valid based on split options.  In particular the directory and selected subjects.
        /// </summary>
        /// <returns>True if split options are valid.</returns>
        public bool CanExecuteSplit()
        {
            // The empty checks come first, which guarantees both strings are non-null before the
            // testers read their lengths.
            if (String.IsNullOrEmpty(ExperimentPath) ||
                String.IsNullOrEmpty(ExperimentName))
            {
                return false;
            }
            // At least one subject must be selected in the subject tree.
            if (!SubjectsViewModel.SelectedSubjects.Any())
            {
                return false;
            }
            if (InvalidExperimentName(_experimentName))
            {
                return false;
            }
            return !InvalidExperimentPath(_experimentPath);
        }

        #endregion // ICommand Members

        public ICommand DoSplitCommand
        {
            get
            {
                return _doSplitCommand;
            }
        }

        public ICommand DoBrowseCommand
        {
            get
            {
                return _doBrowseCommand;
            }
        }
    }

    partial class SplitExperimentViewModel : INotifyPropertyChanged, IDataErrorInfo
    {
        #region IDataErrorInfo Members

        /// <summary>
        /// WPF validation asks for each bound property by name. A null result means valid, and
        /// names other than the two fields always count as valid.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                string result = null;

                if (String.CompareOrdinal(columnName, "ExperimentName") == 0)
                {
                    if (InvalidExperimentName(_experimentName))
                    {
                        result = @"Experiment name can't be empty, or contain invalid characters.";
                    }
                }
                else if (String.CompareOrdinal(columnName, "ExperimentPath") == 0)
                {
                    if (InvalidExperimentPath(_experimentPath))
                    {
                        result = "Experiment path can't be empty, or contain invalid characters.";
                    }
                }
                return result;
            }
        }

        public string Error
        {
            get
            {
                // No object-level error is reported; all messages come from the per-property
                // indexer.
                return null;
            }
        }

        #endregion // IDataErrorInfo Members

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;


        /// <summary>
        /// The setters pass the property name explicitly; CallerMemberName fills it in only when
        /// the method is called without an argument.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        #endregion
    }

    partial class SplitExperimentViewModel
    {
        /// <summary>
        /// Closes the window passed in at construction. The split command calls this after its
        /// progress window has closed.
        /// </summary>
        public void DoRequestClose()
        {
            _parentWindow?.Close();
        }
    }
}
