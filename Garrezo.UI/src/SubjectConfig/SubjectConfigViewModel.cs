/*
 * Drives a dialog for editing an experiment's subjects. The constructor snapshots the experiment's
 * subject configuration and wraps each subject in a SubjectViewModel inside a name-sorted
 * ListCollectionView; in review mode only subjects that are part of the review are wrapped. It
 * then restores saved expand states and picks an initial selection. The add and delete commands
 * change the view-model list and the experiment's Subjects together, so the two stay in step. Ok
 * stores each subject's expansion by name and closes with true, while Cancel restores the snapshot
 * and closes with false.
 */
using Garrezo.Objects;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;

using System.Linq;
using System.ComponentModel;
using System.Windows.Data;

namespace Garrezo.UI.SubjectConfig
{
    public partial class SubjectConfigViewModel : NotifyPropertyChangedViewModel, IRequestClose, IParentSubjectConfigViewModel
    {
        #region Fields

        private readonly Experiment _experiment;
        private readonly Action<SubjectChannel> _displayAttributesDialog;
        private readonly Action<SubjectChannel> _verifySoftChannelValidity;
        private readonly IUserInterface _userInterface;
        private readonly IAlgorithmDependentData _algorithmDependentData;
        private readonly IDerivedParameterFactory _derivedParameterFactory;
        /// <summary>
        /// Snapshot taken before any edit; Cancel hands it back to the experiment to undo what the
        /// dialog changed.
        /// </summary>
        private readonly Object _initialExperimentState;
        private IMainUIState _mainUIState;

        #endregion // Fields

        #region Constructor

        public SubjectConfigViewModel(Experiment experiment, Mode currentMode, Action<SubjectChannel> displayAttributesDialog, Action<SubjectChannel> verifySoftChannelValidity,
                                         IUserInterface userInterface, IAlgorithmDependentData algorithmDependentData, IDerivedParameterFactory derivedParameterFactory, IMainUIState mainUIState,
                                         long initialSubjectID)
        {
            _mainUIState = mainUIState;
            _experiment = experiment;
            CurrentMode = currentMode;
            _displayAttributesDialog = displayAttributesDialog;
            _verifySoftChannelValidity = verifySoftChannelValidity;
            _userInterface = userInterface;
            _algorithmDependentData = algorithmDependentData;
            _derivedParameterFactory = derivedParameterFactory;

            // Taken first, before any command exists, so it holds the configuration exactly as it
            // was when the dialog opened.
            _initialExperimentState = experiment.SaveSubjectConfigState();

            AddNewSubjectCommand = new DelegateCommand(AddNewSubject, () => !InReviewOrAcquire);
            DeleteSelectedSubjectCommand = new DelegateCommand(DeletedSelectedSubject, CanDeletedSelectedSubject);
            ExpandAllCommand = new DelegateCommand(ExpandAll, CanExpandOrCollapseAll);
            CollapseAllCommand = new DelegateCommand(CollapseAll, CanExpandOrCollapseAll);
            OkCommand = new DelegateCommand(Ok);
            CancelCommand = new DelegateCommand(Cancel);
            // The view wraps a fresh ObservableCollection, and SubjectViewModels reads it back
            // through SourceCollection, so that one collection is what both the view and the
            // commands change.
            Subjects = (ListCollectionView)CollectionViewSource.GetDefaultView(new ObservableCollection<SubjectViewModel>());
            // Because of this sort, the order of Subjects differs from SubjectViewModels, and
            // index 0 below is the alphabetically first subject.
            Subjects.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            
            foreach (Subject subject in _experiment.Subjects)
            {
                // Subjects outside the review stay in the experiment but get no view model, so
                // they are neither shown nor editable here.
                if (_mainUIState.InReviewMode)
                {
                    if (_mainUIState.IsSubjectPartOfReview(subject.SubjectId))
                    {
                        AddViewModelForSubject(subject);
                    }
                }
                else
                {
                    AddViewModelForSubject(subject);
                }
            }

            // Keys are subject names as written by SaveUiState; a name missing from the dictionary
            // keeps its default, and a value of any other type is ignored.
            var savedUiState = _experiment.SubjectUiState as Dictionary<string, bool>;
            if (savedUiState != null)
            {
                foreach (var subjectVm in SubjectViewModels)
                {
                    bool isExpanded;
                    if (savedUiState.TryGetValue(subjectVm.Name, out isExpanded))
                    {
                        subjectVm.IsExpanded = isExpanded;
                    }
                }
            }

            // Selects the alphabetically first subject; a requested ID below then selects that
            // subject as well and collapses all the others.
            if (Subjects.Count > 0)
            {
                ((SubjectViewModel)Subjects.GetItemAt(0)).IsSelected = true;
            }

            // -1 means the caller asked for no particular subject.
            if (initialSubjectID != -1)
            {
                SelectSubjectById(initialSubjectID);
            }
        }

        /// <summary>
        /// True in review, acquire or review-only mode; it disables adding and deleting subjects
        /// and the digital display properties.
        /// </summary>
        private bool InReviewOrAcquire
        {
            get { return _mainUIState.InReviewMode || _mainUIState.InAcquireMode || _mainUIState.InReviewOnlyMode; }
        }
        #endregion // Constructor

        private SubjectViewModel AddViewModelForSubject(Subject subject)
        {
            var vm = new SubjectViewModel(subject, this, _displayAttributesDialog, _verifySoftChannelValidity, _userInterface, _algorithmDependentData, _derivedParameterFactory, _mainUIState);
            // A child's validity change is re-raised as a change of the aggregate IsValid.
            vm.IsValidChanged += (sender, args) => OnPropertyChanged(() => IsValid);
            vm.PropertyChanged += (sender, args) =>
            {
                // The delete command needs some subject selected, so every selection change
                // re-queries its CanExecute.
                if (args.PropertyName == "IsSelected")
                    DeleteSelectedSubjectCommand.FireCanExecuteChanged();
            };
            SubjectViewModels.Add(vm);
            return vm;
        }

        #region Properties

        public Experiment Experiment
        {
            get { return _experiment; }
        }

        public Mode CurrentMode { get; private set; }

        public ListCollectionView Subjects { get; private set; }

        public ObservableCollection<SubjectViewModel> SubjectViewModels
        {
            get { return (ObservableCollection<SubjectViewModel>)Subjects.SourceCollection; }
        }

        public bool IsValid
        {
            // True for an empty list, since All over no items is true.
            get { return SubjectViewModels.All(s => s.IsValid); }
        }

        #endregion // Properties

        #region Commands

        #region AddNewSubjectCommand

        public ICommand AddNewSubjectCommand
        {
            get;
            private set;
        }

        private void AddNewSubject()
        {
            var newSubject = new Subject
            {
                Name = string.Empty,
                SubjectId = _experiment.GenerateId()
            };
            // The new subject copies the species of the selected subject, if there is one;
            // SingleOrDefault throws if more than one view model is selected.
            var selectedViewModel = SubjectViewModels.SingleOrDefault(s => s.IsSelected);
            if (selectedViewModel != null)
            {
                var selectedSubject = _experiment.Subjects.Single(s => s.SubjectId == selectedViewModel.Id);
                newSubject.Species = selectedSubject.Species;
            }
            _experiment.Subjects.Add(newSubject);
            // Added to both the experiment and the view list, then selected; the sorted view
            // places it by its empty name.
            AddViewModelForSubject(newSubject).IsSelected = true;
            OnPropertyChanged(() => IsValid);
            DeleteSelectedSubjectCommand.FireCanExecuteChanged();
        }

        #endregion // AddNewSubjectCommand

        #region DeleteSelecedSubjectCommand

        public DelegateCommand DeleteSelectedSubjectCommand
        {
            get;
            private set;
        }

        private void DeletedSelectedSubject()
        {
            // Single requires exactly one selected view model.
            var selectedViewModel = SubjectViewModels.Single(s => s.IsSelected);
            // Subjects with acquired data are always refused; enabled subjects with channels are
            // refused too, while a disabled subject with channels can still be deleted.
            if (selectedViewModel.HasReviewData())
            {
                _userInterface.Notify("Subject cannot be deleted since it has already acquired data.", "Error");
                return;
            }
            else if (selectedViewModel.IsEnabled && selectedViewModel.Channels.Count > 0)
            {
                _userInterface.Notify("Subjects with channels cannot be deleted.", "Error");
                return;
            }

            SubjectViewModels.Remove(selectedViewModel);
            // Removal by ID mirrors the view-model removal, so both lists stay aligned.
            _experiment.Subjects.RemoveAll(s => s.SubjectId == selectedViewModel.Id);
            OnPropertyChanged(() => IsValid);
            DeleteSelectedSubjectCommand.FireCanExecuteChanged();
        }

        private bool CanDeletedSelectedSubject()
        {
            return !InReviewOrAcquire && SubjectViewModels.Any(s => s.IsSelected);
        }
        #endregion // DeleteSelecedSubjectCommand

        #region ExpandAllCommand

        public DelegateCommand ExpandAllCommand
        {
            get;
            private set;
        }

        public void ExpandAll()
        {
            // Walks the unsorted source collection, which reaches every view model regardless of
            // the view's sort.
            foreach (var subjectModel in Subjects.SourceCollection.Cast<SubjectViewModel>())
            {
                subjectModel.IsExpanded = true;
            }
        }

        public bool CanExpandOrCollapseAll()
        {
            // Enabled only when at least one subject in the experiment has a channel, counting
            // subjects hidden in review mode.
            return _experiment.Subjects.SelectMany(s => s.Channels).Any();
        }

        #endregion // ExpandAllCommand

        #region CollapseAllCommand

        public DelegateCommand CollapseAllCommand
        {
            get;
            private set;
        }

        public void CollapseAll()
        {
            foreach (var subjectModel in SubjectViewModels)
            {
                subjectModel.IsExpanded = false;
            }
        }

        #endregion // CollapseAllCommand

        #region OkCommand

        public DelegateCommand OkCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Keeps the edits (Cancel is what rolls them back) and the subjects' expansion state.
        /// </summary>
        private void Ok()
        {
            SaveUiState();
            OnRequestClose(true);
        }

        #endregion // OkCommand

        #region CancelCommand

        public ICommand CancelCommand
        {
            get;
            private set;
        }

        public void Cancel()
        {
            // In acquire mode a separate restore method is applied to the same snapshot.
            if (_mainUIState.InAcquireMode)
            {
                _experiment.RestoreSubjectConfigStateForAcquireMode(_initialExperimentState);
            }
            else
            {
                _experiment.RestoreSubjectConfigState(_initialExperimentState);
            }
            OnRequestClose(false);
        }

        #endregion // CancelCommand

        #endregion

        public void SelectSubjectById(long subjectId)
        {
            // An unknown ID changes nothing.
            var subjectVm = SubjectViewModels.SingleOrDefault(s => s.Id == subjectId);
            if (subjectVm != null)
            {
                subjectVm.IsSelected = true;
                // Collapses every subject first so that only the chosen one ends up expanded.
                foreach (var subject in SubjectViewModels)
                {
                    subject.IsExpanded = false;
                }
                subjectVm.IsExpanded = true;
            }
        }

        public SubjectViewModel GetSubjectByChannel(ChannelViewModel channel)
        {
            // Searches each subject's channel source collection; returns null when no subject
            // holds the channel.
            return SubjectViewModels.FirstOrDefault(s => s.Channels.SourceCollection.Cast<ChannelViewModel>().Contains(channel));
        }

        private void SaveUiState()
        {
            // Keys are subject names, matching the lookup in the constructor; ToDictionary
            // requires them to be distinct.
            _experiment.SubjectUiState = SubjectViewModels.ToDictionary(s => s.Name, s => s.IsExpanded);
        }

        #region Request-Close-Dialog

        public event EventHandler<RequestCloseEventArgs> RequestClose;

        private void OnRequestClose(Nullable<bool> result)
        {
            // With no listener attached, nothing closes the dialog.
            if (RequestClose != null)
            {
                RequestClose(this, new RequestCloseEventArgs { DialogResult = result });
            }
        }
        #endregion // Request-Close-Dialog

        /// <summary>
        /// A bit of a bodge, but this is used to determine who can add/edit/remove digital displays in the context menu
        /// </summary>
        public bool CanShowDigitalDisplayProperties
        {
            get { return !InReviewOrAcquire; }
        }
    }
}
