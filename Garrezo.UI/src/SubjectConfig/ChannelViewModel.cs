/*
 * Wraps one SubjectChannel for the subject configuration screen and exposes its label, units,
 * trigger flag, algorithm and derived parameters for binding, writing edits straight back to the
 * channel. Most reads and writes pick between the acquisition-side fields and the review-side
 * fields, depending on whether the main UI state is in review mode. A new algorithm choice is
 * first held as a pending id. It is confirmed after the next repaint against algorithm-dependent
 * data and then applied to both algorithm infos. The tri-state enable-all and
 * standard-deviation-all flags are recomputed from the derived parameters after each bulk change.
 * Apply-to-similar copies derived parameter settings to other channels that use the same
 * algorithm, after checking digital display and alarm totals.
 */
using Garrezo.Objects;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace Garrezo.UI.SubjectConfig
{
    /// <summary>
    /// The parent view model supplies the experiment and the subject view models that this class
    /// reads when it lists algorithms and applies settings to other channels.
    /// </summary>
    public class ChannelViewModel : NotifyPropertyChangedViewModel
    {
        #region Constants

        /// <summary>
        /// Caps how many affected channels the Apply-to-similar confirmation lists one per line;
        /// with 20 matches, 15 are listed and an ellipsis line follows.
        /// </summary>
        public const int DialogLineLimit = 15;

        /// <summary>
        /// This indicates a channel has been removed but retained, but it can be restored.
        /// </summary>
        public const string RemovedSourceInfo = "(Removed)";

        #endregion

        #region Fields

        private readonly SubjectChannel _channel;
        private readonly IParentSubjectConfigViewModel _parentViewModel;
        private readonly Mode _currentMode;
        private readonly IUserInterface _userInterface;
        private readonly IAlgorithmDependentData _algorithmDependentData;
        private readonly IDerivedParameterFactory _derivedParameterFactory;
        private readonly IMainUIState _mainUIState;
        /// <summary>
        /// ConfirmAlgorithmChange calls this after every confirmation attempt, whether the change
        /// was accepted or cancelled.
        /// </summary>
        private Action<SubjectChannel> _verifySoftChannelValidity;
        /// <summary>
        /// Null means the derived parameters disagree, and true or false means they all agree;
        /// EnableChanged and SdChanged keep these two flags current.
        /// </summary>
        private bool? _isEnableAll;
        private bool? _isSdAll;
        private bool _isSelected;
        /// <summary>
        /// Null or empty means the current label is acceptable; IsValid reads only this field.
        /// </summary>
        private string _labelError;
        /// <summary>
        /// Holds the chosen algorithm id while confirmation is outstanding; AlgorithmId returns it
        /// ahead of the stored value, and ConfirmAlgorithmChange resets it to null when it
        /// finishes.
        /// </summary>
        private int? _pendingAlgorithmId;
        /// <summary>
        /// Once one change has gone through, later changes on this instance skip the dependent-data
        /// check and its prompt.
        /// </summary>
        private bool _hasUserConfirmedAlgorithmChange;

        #endregion

        #region Constructors

        public ChannelViewModel(SubjectChannel channel, IParentSubjectConfigViewModel parentViewModel, Mode currentMode, Action<SubjectChannel> displayAttributesDialog, Action<SubjectChannel> verifySoftChannelValidity, IUserInterface userInterface, IAlgorithmDependentData algorithmDependentData, IDerivedParameterFactory derivedParameterFactory, IMainUIState mainUiState)
        {
            _channel = channel;
            _parentViewModel = parentViewModel;
            _currentMode = currentMode;
            _userInterface = userInterface;
            _algorithmDependentData = algorithmDependentData;
            _derivedParameterFactory = derivedParameterFactory;
            _mainUIState = mainUiState;
            // IsEnabled has a private setter and is assigned only here, so the removed status
            // shown by SourceDescription reflects the channel at construction.
            IsEnabled = channel.IsEnabled;
            // GetDefaultView returns the single view WPF keeps for that collection, so the sort
            // added next applies wherever that view is bound.
            AvailableAlgorithms = (ListCollectionView)CollectionViewSource.GetDefaultView(_parentViewModel.Experiment.Algorithms);
            AvailableAlgorithms.SortDescriptions.Add(new SortDescription("Abbreviation", ListSortDirection.Ascending));
            // The attributes dialog is available only while AlgorithmId is non-zero; 0 is what the
            // getter returns when the relevant algorithm info is null.
            DisplayAttributesCommand = new DelegateCommand(_ => displayAttributesDialog(_channel), _ => AlgorithmId != 0);
            _verifySoftChannelValidity = verifySoftChannelValidity;
            // The three bulk commands share one guard, and each is unavailable in acquire mode and
            // in both review-only modes.
            ApplyToSimilarChannelsCommand = new DelegateCommand(ApplyToSimilarChannels, () => !InAcquire && !_mainUIState.InReviewOnlyIdleMode && !_mainUIState.InReviewOnlyMode);
            EnableAllCommand = new DelegateCommand(EnableAll, () => !InAcquire && !_mainUIState.InReviewOnlyIdleMode && !_mainUIState.InReviewOnlyMode);
            SdAllCommand = new DelegateCommand(SdAll, () => !InAcquire && !_mainUIState.InReviewOnlyIdleMode && !_mainUIState.InReviewOnlyMode);
            // Builds the derived parameter view models and then sets the tri-state flags, so the
            // bound check boxes start consistent with the channel.
            RefreshDerivedParameters();
            EnableChanged();
            SdChanged();
        }

        #endregion

        #region Properties

        public KnownZalsavioSignalFamily SignalFamily { get { return _channel.SignalFamily; } }

        public long Id { get { return _channel.SubjectChannelId; } }
        public bool? IsEnableAll
        {
            get { return _isEnableAll; }
            set
            {
                if (_isEnableAll != value)
                {
                    _isEnableAll = value;
                    OnPropertyChanged(() => IsEnableAll);
                }
            }
        }

        public bool? IsSdAll
        {
            get { return _isSdAll; }
            set
            {
                if (_isSdAll != value)
                {
                    _isSdAll = value;
                    OnPropertyChanged(() => IsSdAll);
                }
            }
        }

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

        public ICommand ApplyToSimilarChannelsCommand { get; private set; }
        public ICommand EnableAllCommand { get; private set; }
        public ICommand SdAllCommand { get; private set; }
        /// <summary>
        /// True in review, acquire or review-only mode; label and units editing is blocked in each
        /// of these.
        /// </summary>
        private bool InReviewOrAcquire
        {
            get
            {
                return _mainUIState.InReviewMode || _mainUIState.InAcquireMode || _mainUIState.InReviewOnlyMode;
            }
        }

        private bool InAcquire
        {
            get
            {
                return _mainUIState.InAcquireMode;
            }
        }

        /// <summary>
        /// This is not identical to InReviewOrReview even without sticky mode availability, because in review-only mode, we want to be able to edit all the settings that aren't disallowed for <i>legitimate</i> reasons, i.e. I/O.
        /// </summary>
        private bool InReview
        {
            get
            {
                return _mainUIState.InReviewMode;
            }
        }

        public bool CanEditLabel { get { return !InReviewOrAcquire; } }
        public string Label
        {
            get { return _channel.Label; }
            set
            {
                //validate
                if (string.IsNullOrWhiteSpace(value))
                {
                    // A rejected value is never written to the channel, so the getter keeps
                    // returning the old label while LabelError carries the message.
                    LabelError = "Label is required";
                    return;
                }

                // Intersect yields each invalid character once, in the order of its first
                // appearance in the value, so "a//b" reports "/" a single time.
                List<char> badCharacters = value.Intersect(Path.GetInvalidFileNameChars()).ToList();
                if (badCharacters.Any())
                {
                    if (badCharacters.Count == 1)
                    {
                        LabelError = string.Format("Label must not contain \"{0}\"", badCharacters.Single());
                    }
                    else
                    {
                        // All characters except the last are quoted and joined by commas, and the
                        // last is added after "or"; "/", ":" and "*" give: Label must not contain
                        // "/", ":" or "*".
                        LabelError = string.Format("Label must not contain {0} or \"{1}\"", string.Join(", ", badCharacters.Take(badCharacters.Count - 1).Select(c => "\"" + c + "\"").ToArray()), badCharacters.Last());
                    }
                    return;
                }

                // The error is cleared before the equality check, so re-entering the current label
                // still clears an earlier error.
                LabelError = null;
                if (_channel.Label != value)
                {
                    _channel.Label = value;
                    OnPropertyChanged(() => Label);
                }
            }
        }

        public string LabelError
        {
            get { return _labelError; }
            set
            {
                if (_labelError != value)
                {
                    _labelError = value;
                    OnPropertyChanged(() => LabelError);
                    // Any change to the message may flip IsValid, so listeners are told each time
                    // the message changes.
                    OnIsValidChanged();
                }
            }
        }

        public int AlgorithmId
        {
            get
            {
                // Precedence is the pending id first, then the review or acquisition info for the
                // current mode, then 0 when that info is null.
                if (_pendingAlgorithmId != null)
                    return (int)_pendingAlgorithmId;

                if (!InReview)
                {
                    if (_channel.AlgorithmInfo != null)
                    {
                        return _channel.AlgorithmInfo.AlgorithmId;
                    }
                    return 0;
                }
                if (_channel.AlgorithmInfoReview != null)
                {
                    return _channel.AlgorithmInfoReview.AlgorithmId;
                }
                return 0;
            }
            set
            {
                // The setter ignores the value when the active info is null or already has that
                // id. Otherwise it records the id as pending and defers confirmation through
                // InvokeAfterRepaint instead of running it inside the setter.
                var info = InReview ? _channel.AlgorithmInfoReview : _channel.AlgorithmInfo;
                if (info == null || info.AlgorithmId == value)
                {
                    return;
                }

                SetPendingAlgorithmChange(value);
                _userInterface.InvokeAfterRepaint(ConfirmAlgorithmChange);
            }
        }

        private AlgorithmInfo CurrentAlgorithmInfo
        {
            // ApplyToSimilarChannels and CopyDerivedParameterSettings use this to work on the info
            // for the current mode.
            get { return InReview ? _channel.AlgorithmInfoReview : _channel.AlgorithmInfo; }
        }

        private void SetPendingAlgorithmChange(int? value)
        {
            _pendingAlgorithmId = value;
            OnPropertyChanged(() => AlgorithmId);

            // The attributes command's CanExecute depends on AlgorithmId, which changes whenever
            // the pending id is set or cleared.
            DisplayAttributesCommand.FireCanExecuteChanged();
        }

        private void ConfirmAlgorithmChange()
        {
            bool cancel = false;
            long[] oneChannelForEventArgs = new long[] { _channel.SubjectChannelId };
            if (!_hasUserConfirmedAlgorithmChange)
            {
                // The check covers this channel only. An empty message means no prompt is shown
                // and the change proceeds.
                string dependenciesListMessage = _algorithmDependentData.CheckForAlgorithmDependentData(oneChannelForEventArgs).GetUserMessage();
                if (!string.IsNullOrEmpty(dependenciesListMessage))
                {
                    if (_userInterface.ConfirmAction(dependenciesListMessage, "Change Analysis Type"))
                    {
                        // The same single-channel array is passed on once the user accepts.
                        _algorithmDependentData.AlgorithmChangeConfirmed(oneChannelForEventArgs);
                    }
                    else
                    {
                        cancel = true;
                    }
                }
            }

            if (!cancel)
            {
                // The flag is set even when no prompt was needed, so later changes on this
                // instance are never checked.
                _hasUserConfirmedAlgorithmChange = true;
                // Both infos are reset to the new id, with empty attributes and new derived
                // parameters, whichever mode the page is showing; the factory is called once for
                // each info.
                _channel.AlgorithmInfo.SetAlgorithm((int)_pendingAlgorithmId, string.Empty, _derivedParameterFactory.CreateDerivedParameters((int)_pendingAlgorithmId));
                _channel.AlgorithmInfoReview.SetAlgorithm((int)_pendingAlgorithmId, string.Empty, _derivedParameterFactory.CreateDerivedParameters((int)_pendingAlgorithmId));
                // The derived parameters were replaced, so the view model list and both tri-state
                // flags are rebuilt from them.
                RefreshDerivedParameters();
                EnableChanged();
                SdChanged();
            }

            // This runs on both acceptance and cancel. Clearing the pending id last makes
            // AlgorithmId fall back to the stored id, which is the old one after a cancel and the
            // new one after acceptance.
            _verifySoftChannelValidity(_channel);
            SetPendingAlgorithmChange(null);
        }

        /// <summary>
        /// The algorithm can be changed only in idle mode, and never in review-only idle mode.
        /// </summary>
        public bool IsAlgorithmChangeAllowed { get { return _currentMode == Mode.IdleMode && !_mainUIState.InReviewOnlyIdleMode; } }
        public bool IsAlgorithmConfigAllowed { get { return !_mainUIState.InReviewMode && !_mainUIState.InReviewOnlyIdleMode; } }
        public ListCollectionView AvailableAlgorithms { get; private set; }

        public DelegateCommand DisplayAttributesCommand { get; private set; }

        public bool CanEditUnits { get { return !InReviewOrAcquire; } }
        public string Units
        {
            get { return _channel.Units; }
            set
            {
                if (_channel.Units != value)
                {
                    _channel.Units = value;
                    OnPropertyChanged(() => Units);
                }
            }
        }

        public bool IsTrigger
        {
            // In review mode the getter and the setter both use the review flag, leaving the
            // acquisition trigger untouched.
            get { return InReview ? _channel.IsTriggerReview : _channel.IsTrigger; }
            set
            {
                if (InReview)
                {
                    if (_channel.IsTriggerReview != value)
                    {
                        _channel.IsTriggerReview = value;
                        OnPropertyChanged(() => IsTrigger);
                    }
                }
                else
                {
                    if (_channel.IsTrigger != value)
                    {
                        _channel.IsTrigger = value;
                        OnPropertyChanged(() => IsTrigger);
                    }
                }
            }
        }

        public bool CanChangeTrigger { get { return !InAcquire; } }

        public bool IsEnabled { get; private set; }

        /// <summary>
        /// Offline waveform channels get 1 and all others get 0, so an ascending sort places
        /// offline channels last.
        /// </summary>
        public int ZalsavioTypeSortOrder
        {
            get
            {
                if (_channel.SourceDeviceType == ZalsavioDeviceType.OfflineWaveform)
                {
                    return 1;
                }
                return 0;
            }
        }

        public string SourceDescription
        {
            get
            {
                // The removed check comes first, so a removed soft channel shows "(Removed)"
                // rather than "Soft Channels".
                if (!IsEnabled)
                {
                    return RemovedSourceInfo;
                }
                if (!IsSoftChannel)
                {
                    return _channel.SourceDescription;
                }
                return "Soft Channels";
            }
        }

        public int HardwareIndex
        {
            get { return _channel.HardwareChannelIdentifier.ZalsavioChannelIndex; }
        }

        public bool IsSoftChannel { get { return _channel.IsSoftChannel; } }

        /// <summary>
        /// Only label validation feeds validity.
        /// </summary>
        public bool IsValid { get { return string.IsNullOrEmpty(LabelError); } }

        public IList<DerivedParameterViewModel> DerivedParameters { get; private set; }

        /// <summary>
        /// Each call replaces the whole list with new view models over the same DerivedParameter
        /// objects from the info for the current mode, then announces the new list.
        /// </summary>
        private void RefreshDerivedParameters()
        {
            var algorithmInfo = InReview ? _channel.AlgorithmInfoReview : _channel.AlgorithmInfo;
            DerivedParameters = algorithmInfo.DerivedParameters.Select(d => new DerivedParameterViewModel(d, this, _parentViewModel.Experiment, _currentMode, _userInterface, _mainUIState)).ToList();
            OnPropertyChanged(() => DerivedParameters);
        }
        #endregion

        #region Events

        /// <summary>
        /// Raised only from the LabelError setter, whenever the message actually changes.
        /// </summary>
        public event EventHandler IsValidChanged;
        private void OnIsValidChanged()
        {
            if (IsValidChanged != null)
            {
                IsValidChanged(this, EventArgs.Empty);
            }
        }
        #endregion

        #region MethodsPublic
        /// <summary>
        /// Copies the other channel's algorithm setup, label, units and trigger. The info for the
        /// current mode is copied first, and the other info is copied only if the two ids then
        /// differ. For example, in review mode with this channel's acquisition id at 3 and the
        /// other's review id at 5, both infos are copied.
        /// </summary>
        public void CopySettingsFrom(ChannelViewModel otherViewModel)
        {
            SubjectChannel otherChannel = otherViewModel._channel;

            if (InReview)
            {
                _channel.AlgorithmInfoReview.SetAlgorithm(otherChannel.AlgorithmInfoReview.AlgorithmId, otherChannel.AlgorithmInfoReview.AlgorithmAttributes, otherChannel.AlgorithmInfoReview.CloneDerivedParameters());

                //Historically, we didn't need to separately store algorithm in review and algorithmInReview because they were always the same. Now they're necessarily the same bcz both exist as sticky settings, and in the diagnostic.DLL, sticky settings are a 1:1 representation of SubjectChannel objects. So, when copy to apply, we need to ensure they have header fields in sync.
                if (_channel.AlgorithmInfo.AlgorithmId != _channel.AlgorithmInfoReview.AlgorithmId)
                {
                    _channel.AlgorithmInfo.SetAlgorithm(otherChannel.AlgorithmInfo.AlgorithmId, otherChannel.AlgorithmInfo.AlgorithmAttributes, otherChannel.AlgorithmInfo.CloneDerivedParameters());
                }
            }
            else
            {
                _channel.AlgorithmInfo.SetAlgorithm(otherChannel.AlgorithmInfo.AlgorithmId, otherChannel.AlgorithmInfo.AlgorithmAttributes, otherChannel.AlgorithmInfo.CloneDerivedParameters());
                if (_channel.AlgorithmInfo.AlgorithmId != _channel.AlgorithmInfoReview.AlgorithmId)
                {
                    // If this Channel Settings Page is in Acquire mode but the Subject Settings Page is in Review mode, then we need to set Review for this channel settings page only, thus updating algorithmId, algorithmAttribute, and DerivedParameter.
                    _channel.AlgorithmInfoReview.SetAlgorithm(otherChannel.AlgorithmInfoReview.AlgorithmId, otherChannel.AlgorithmInfoReview.AlgorithmAttributes, otherChannel.AlgorithmInfoReview.CloneDerivedParameters());
                }
            }
            // Label and units are assigned to the channel directly, bypassing the Label setter's
            // validation and LabelError.
            _channel.Label = otherChannel.Label;
            _channel.Units = otherChannel.Units;

            // In review mode the trigger comes from otherViewModel.IsTrigger, which in that mode
            // returns the other channel's review trigger.
            if (InReview)
            {
                //SetAlgorithm() seems to do the job for algorithm specific properties.
                _channel.IsTriggerReview = otherViewModel.IsTrigger;
            }
            else
            {
                //SetAlgorithm() seems to do the job for algorithm specific properties.
                _channel.IsTrigger = otherChannel.IsTrigger;
            }
            // A null property name tells bindings that every property may have changed.
            OnPropertyChanged((string)null);
            RefreshDerivedParameters();
            EnableChanged();
            SdChanged();
        }
        #endregion

        #region MethodsPrivate
        /// <summary>
        /// Parameters are matched on both Index and Name, and unmatched ones on either side are
        /// skipped. In review mode only the enabled and standard deviation flags are copied;
        /// otherwise CopySettings is used.
        /// </summary>
        internal void CopyDerivedParameterSettings(ChannelViewModel source)
        {
            foreach (DerivedParameter masterParameter in source.CurrentAlgorithmInfo.DerivedParameters)
            {
                DerivedParameter dp = CurrentAlgorithmInfo.DerivedParameters.FirstOrDefault(p => p.Index == masterParameter.Index && p.Name == masterParameter.Name);
                if (dp != null)
                {
                    if (InReview)
                    {
                        dp.IsEnabled = masterParameter.IsEnabled;
                        dp.IsStandardDeviationEnabled = masterParameter.IsStandardDeviationEnabled;
                    }
                    else
                    {
                        dp.CopySettings(masterParameter);
                    }
                }
            }
            // The tri-state flags are recomputed, but the derived parameter view model list is not
            // rebuilt here.
            EnableChanged();
            SdChanged();
        }

        private void ApplyToSimilarChannels()
        {
            //Confirmation message, limited to 15 lines to avoid overflowing the dialog.
            string affectedMessage = string.Empty;
            int affectedChannels = 0;
            int irregularDerived = 0;
            int irregularAlarm = 0;
            // The first pass walks every channel of every subject in the experiment. Channels that
            // share this channel's algorithm id, excluding this channel itself, are counted and
            // listed. Channels with a different id have their enabled digital displays and alarms
            // summed, because they keep those settings.
            foreach (var s in _parentViewModel.Experiment.Subjects)
            {
                foreach (var c in s.Channels)
                {
                    var info = InReview ? _channel.AlgorithmInfoReview : _channel.AlgorithmInfo;
                    var cInfo = InReview ? c.AlgorithmInfoReview : c.AlgorithmInfo;
                    if (cInfo.AlgorithmId == info.AlgorithmId && c != _channel)
                    {
                        if (affectedChannels < DialogLineLimit)
                        {
                            // Every entry begins with a newline, so the list starts below the
                            // header line.
                            affectedMessage += string.Format("{0}Channel {1} on subject {2}", Environment.NewLine, c.Label, s.Name);
                        }
                        affectedChannels++;
                    }
                    else if (cInfo.AlgorithmId != info.AlgorithmId)
                    {
                        irregularDerived += cInfo.DerivedParameters.Count(d => d.IsDigitalDisplayEnabled);
                        irregularAlarm += cInfo.DerivedParameters.Count(d => d.IsAlarmEnabled);
                    }
                }
            }
            // The ellipsis is added only above the limit; exactly 15 matches are all listed with
            // no ellipsis.
            if (affectedChannels > DialogLineLimit)
            {
                affectedMessage += string.Format("{0}...{0}", Environment.NewLine);
            }
            if (InReview)
            {
                affectedMessage = "Settings from this channel will be applied to the listed channels. " + string.Format("(In review mode, only the derived parameter and standard deviation selections will be applied.){0}Are you sure you want to continue?{0}{0}{1} Affected channels:", Environment.NewLine, affectedChannels) + affectedMessage;
            }
            else
            {
                affectedMessage = string.Format("Settings from this channel will be applied to the listed channels. This includes derived parameters and standard deviation selections.{0}Are you sure you want to continue?{0}{0}{1} Affected Channels:", Environment.NewLine, affectedChannels) + affectedMessage;
            }
            // With zero matches only a notice is shown and nothing is applied.
            if (affectedChannels > 0)
            {
                if (MessageBoxResult.Cancel == MessageBox.Show(affectedMessage, "Are You Sure?", MessageBoxButton.OKCancel, MessageBoxImage.Question))
                {
                    return;
                }
            }
            else
            {
                MessageBox.Show("No matching inputs", "Notice");
                return;
            }

            //Digital Display Limitations check
            int totalDerived = CurrentAlgorithmInfo.DerivedParameters.Count(d => d.IsDigitalDisplayEnabled) * (affectedChannels + 1) + irregularDerived;
            // The total assumes this channel's enabled digital display count is applied to itself
            // and to each affected channel. For example, 4 enabled across 7 affected channels
            // gives 4 × 8 = 32, and a timer condition adds 1 for 33, which still passes.
            if (_parentViewModel.Experiment.DigitalDisplayParameters.TimerCondition != TimerCondition.None)
            {
                totalDerived++;
            }
            // Over the limit, the user is notified and nothing has yet been copied to any channel.
            if (totalDerived > 33)
            {
                _userInterface.Notify(string.Format("A maximum of {0} digital displays can be enabled.", 33), "Error");
                return;
            }

            //Alarm Limitations check
            int totalAlarm = CurrentAlgorithmInfo.DerivedParameters.Count(d => d.IsAlarmEnabled) * (affectedChannels + 1) + irregularAlarm;
            // Built the same way as the display total; for example, 3 alarms across 10 affected
            // channels gives 3 × 11 = 33, which is rejected.
            if (totalAlarm > 32)
            {
                _userInterface.Notify(string.Format("A maximum of {0} alarms can be enabled.", 32), "Error");
                return;
            }

            //Apply to similar channels
            foreach (var s in _parentViewModel.SubjectViewModels)
            {
                // The second pass walks the subject view models and matches on each view model's
                // AlgorithmId, which reflects any pending id, and skips this instance by
                // reference.
                foreach (var c in s.ChannelViewModels)
                {
                    if (c.AlgorithmId == AlgorithmId && c != this)
                    {
                        c.CopyDerivedParameterSettings(this);
                    }
                }
            }
        }

        private void EnableAll()
        {
            // A mixed (null) state is treated as false, so clicking a mixed check box disables
            // every derived parameter of the info for the current mode.
            if (IsEnableAll == null)
            {
                IsEnableAll = false;
            }
            foreach (var d in InReview ? _channel.AlgorithmInfoReview.DerivedParameters : _channel.AlgorithmInfo.DerivedParameters)
            {
                d.IsEnabled = (bool)IsEnableAll;
            }
            RefreshDerivedParameters();
        }

        /// <summary>
        /// Counts enabled and disabled parameters in the info for the current mode: 2 enabled and 1
        /// disabled gives null, none disabled gives true, and otherwise false. An empty list has no
        /// disabled parameters, so it gives true.
        /// </summary>
        internal void EnableChanged()
        {
            int enabled = 0;
            int disabled = 0;
            foreach (var d in InReview ? _channel.AlgorithmInfoReview.DerivedParameters : _channel.AlgorithmInfo.DerivedParameters)
            {
                if (d.IsEnabled)
                {
                    enabled++;
                }
                else
                {
                    disabled++;
                }
            }
            if (disabled != 0 && enabled != 0)
            {
                IsEnableAll = null;
                return;
            }
            if (disabled == 0)
            {
                IsEnableAll = true;
                return;
            }

            IsEnableAll = false;
        }

        private void SdAll()
        {
            // Mirrors EnableAll for the standard deviation flag, turning a mixed state into false
            // before applying it to every parameter.
            if (IsSdAll == null)
            {
                IsSdAll = false;
            }
            foreach (var d in InReview ? _channel.AlgorithmInfoReview.DerivedParameters : _channel.AlgorithmInfo.DerivedParameters)
            {
                d.IsStandardDeviationEnabled = (bool)IsSdAll;
            }
            RefreshDerivedParameters();
        }

        /// <summary>
        /// Same counting as EnableChanged, applied to the standard deviation flag; an empty list
        /// also yields true.
        /// </summary>
        internal void SdChanged()
        {
            int enabled = 0;
            int disabled = 0;
            foreach (var d in InReview ? _channel.AlgorithmInfoReview.DerivedParameters : _channel.AlgorithmInfo.DerivedParameters)
            {
                if (d.IsStandardDeviationEnabled)
                {
                    enabled++;
                }
                else
                {
                    disabled++;
                }
            }
            if (disabled != 0 && enabled != 0)
            {
                IsSdAll = null;
                return;
            }
            if (disabled == 0)
            {
                IsSdAll = true;
                return;
            }

            IsSdAll = false;
        }
        #endregion

        #region ReviewSpikeCountWaveform
        /// <summary>
        /// Digital display properties are hidden in both review mode and review-only mode.
        /// </summary>
        public bool CanShowDigitalDisplayProperties { get { return !_mainUIState.InReviewMode && !_mainUIState.InReviewOnlyMode; } }

        /// <summary>
        /// Channels can be reassigned only in pure idle mode.
        /// </summary>
        public bool CanBeReassigned { get { return _mainUIState.InPureIdleMode; } }
        #endregion
    }
}
