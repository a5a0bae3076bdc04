using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Data;
using Garrezo.Objects;
using Garrezo.Objects.Experiments;

namespace Garrezo.UI.SubjectConfig
{
    /// <summary>
    /// One subject of the subject configuration dialog: its name and species, and the view models
    /// of its channels, grouped by source so that a whole source can be dragged to another subject.
    /// </summary>
    public class SubjectViewModel : NotifyPropertyChangedViewModel
    {
        private readonly Subject _subject;
        private readonly IParentSubjectConfigViewModel _parentViewModel;
        private readonly Action<SubjectChannel> _displayAttributesDialog;
        private readonly Action<SubjectChannel> _verifySoftChannelValidity;
        private readonly IUserInterface _userInterface;
        private readonly IAlgorithmDependentData _algorithmDependentData;
        private readonly IDerivedParameterFactory _derivedParameterFactory;
        private readonly IMainUIState _mainUIState;
        private readonly ObservableCollection<ChannelViewModel> _channelViewModels = new ObservableCollection<ChannelViewModel>();
        private bool _isSelected;
        private bool _isExpanded;
        private bool _isPreviewingDrop;
        private string _nameError;

        public SubjectViewModel(Subject subject, IParentSubjectConfigViewModel parentViewModel, Action<SubjectChannel> displayAttributesDialog, Action<SubjectChannel> verifySoftChannelValidity,
                                IUserInterface userInterface, IAlgorithmDependentData algorithmDependentData, IDerivedParameterFactory derivedParameterFactory, IMainUIState mainUIState)
        {
            _subject = subject;
            _parentViewModel = parentViewModel;
            _displayAttributesDialog = displayAttributesDialog;
            _verifySoftChannelValidity = verifySoftChannelValidity;
            _userInterface = userInterface;
            _algorithmDependentData = algorithmDependentData;
            _derivedParameterFactory = derivedParameterFactory;
            _mainUIState = mainUIState;
            // A new subject starts with an empty name, which keeps the dialog invalid until named.
            _nameError = string.IsNullOrWhiteSpace(subject.Name) ? "Name is required" : null;

            Channels = new ListCollectionView(_channelViewModels);
            Channels.GroupDescriptions.Add(new PropertyGroupDescription("SourceDescription"));
            RefreshChannels();
        }

        public long Id { get { return _subject.SubjectId; } }

        public bool CanEditName { get { return !_mainUIState.InReviewMode && !_mainUIState.InAcquireMode && !_mainUIState.InReviewOnlyMode; } }

        /// <summary>
        /// Validated like a channel label (the name goes into file names), and unique among the
        /// subjects, since the saved UI state is keyed by name. A refused value leaves the subject
        /// unchanged and sets NameError.
        /// </summary>
        public string Name
        {
            get { return _subject.Name; }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    NameError = "Name is required";
                    return;
                }
                List<char> badCharacters = value.Intersect(Path.GetInvalidFileNameChars()).ToList();
                if (badCharacters.Any())
                {
                    NameError = string.Format("Name must not contain {0}", string.Join(", ", badCharacters.Select(c => "\"" + c + "\"").ToArray()));
                    return;
                }
                if (_parentViewModel.SubjectViewModels.Any(s => s != this && s.Name == value))
                {
                    NameError = "Name is already used by another subject";
                    return;
                }

                NameError = null;
                if (_subject.Name != value)
                {
                    _subject.Name = value;
                    OnPropertyChanged(() => Name);
                }
            }
        }

        public string NameError
        {
            get { return _nameError; }
            set
            {
                if (_nameError != value)
                {
                    _nameError = value;
                    OnPropertyChanged(() => NameError);
                    OnIsValidChanged();
                }
            }
        }

        public string Species
        {
            get { return _subject.Species; }
            set
            {
                if (_subject.Species != value)
                {
                    _subject.Species = value;
                    OnPropertyChanged(() => Species);
                }
            }
        }

        public bool IsEnabled { get { return _subject.IsEnabled(); } }

        public bool IsValid { get { return string.IsNullOrEmpty(NameError) && _channelViewModels.All(c => c.IsValid); } }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(() => IsSelected);
                }
            }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    OnPropertyChanged(() => IsExpanded);
                }
            }
        }

        public bool IsPreviewingDrop
        {
            get { return _isPreviewingDrop; }
            set
            {
                if (_isPreviewingDrop != value)
                {
                    _isPreviewingDrop = value;
                    OnPropertyChanged(() => IsPreviewingDrop);
                }
            }
        }

        /// <summary>
        /// The channels grouped by ChannelViewModel.SourceDescription; the group header is the
        /// drag handle of a source.
        /// </summary>
        public ListCollectionView Channels { get; private set; }

        public IEnumerable<ChannelViewModel> ChannelViewModels { get { return _channelViewModels; } }

        public event EventHandler IsValidChanged;

        private void OnIsValidChanged()
        {
            if (IsValidChanged != null)
            {
                IsValidChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// A subject that has acquired data on any channel can be neither deleted nor have its
        /// sources moved.
        /// </summary>
        public bool HasReviewData()
        {
            return _subject.Channels.Any(c => c.HasAcquiredData);
        }

        /// <summary>
        /// Moves the channels of one source to the target subject. Throws InvalidOperationException
        /// when the move would exceed the experiment's channel limit.
        /// </summary>
        public void CopySourceTo(SubjectViewModel target, string sourceDescription)
        {
            new ExperimentSourceMover(_parentViewModel.Experiment, _derivedParameterFactory).MoveSource(sourceDescription, _subject, target._subject);
            RefreshChannels();
            target.RefreshChannels();
            target.IsExpanded = true;
        }

        /// <summary>
        /// Rebuilds the channel view models from the subject's channels; offline waveform channels
        /// go after all others, the rest keep the subject's channel order.
        /// </summary>
        private void RefreshChannels()
        {
            _channelViewModels.Clear();
            var channelViewModels = _subject.Channels.Select(c => new ChannelViewModel(c, _parentViewModel, _parentViewModel.CurrentMode, _displayAttributesDialog, _verifySoftChannelValidity,
                                                                                       _userInterface, _algorithmDependentData, _derivedParameterFactory, _mainUIState));
            foreach (var channelViewModel in channelViewModels.OrderBy(c => c.ZalsavioTypeSortOrder))
            {
                channelViewModel.IsValidChanged += (sender, args) => OnIsValidChanged();
                _channelViewModels.Add(channelViewModel);
            }
            OnPropertyChanged(() => IsEnabled);
            OnIsValidChanged();
        }
    }
}
