using System.Linq;
using System.Windows.Input;
using Garrezo.Objects;

namespace Garrezo.UI.SubjectConfig
{
    /// <summary>
    /// View model for one derived parameter of a channel. Setters write straight to the
    /// DerivedParameter and raise a change notification only when the value really differs.
    /// </summary>
    public class DerivedParameterViewModel : NotifyPropertyChangedViewModel
    {
        private readonly DerivedParameter _parameter;
        private readonly Experiment _parentExperiment;
        private readonly Mode _currentMode;
        private readonly IUserInterface _userInterface;
        private readonly IMainUIState _mainUIState;
        private readonly ChannelViewModel _parentViewModel;

        /// <summary>
        ///     Use Command to allow DerivedParameterViewModels to reference this method and use it twice,
        ///     once when the IsEnable flag in this derived parameter changes and once when the IsEnable
        ///     flag for the parent Channel changes.
        /// </summary>
        public ICommand EnableChangedCommand { get; private set; }
        /// <summary>
        ///     Use Command to allow DerivedParameterViewModels to reference this method and use it twice,
        ///     once when the SD flag in this derived parameter changes and once when the SdEnable flag for
        ///     the parent Channel changes.
        /// </summary>
        public ICommand SdChangedCommand { get; private set; }

        /// <summary>
        /// parentViewModel may be null. The enable and SD commands then do nothing.
        /// </summary>
        public DerivedParameterViewModel(DerivedParameter parameter, ChannelViewModel parentViewModel, Experiment parentExperiment, Mode currentMode, IUserInterface userInterface, IMainUIState mainUIState)
        {
            _parameter = parameter;
            _parentExperiment = parentExperiment;
            _currentMode = currentMode;
            _userInterface = userInterface;
            _mainUIState = mainUIState;
            _parentViewModel = parentViewModel;
            EnableChangedCommand = new DelegateCommand(EnableChanged);
            SdChangedCommand = new DelegateCommand(SdChanged);
        }

        /// <summary>
        ///     Call this method on successful IsEnable change for this derived parameter and one time for the parent
        ///     Channel's IsEnable change.
        /// 
        /// </summary>
        private void EnableChanged()
        {
            // With no parent channel view model there is nothing to forward to, so the command is
            // a no-op.
            if (_parentViewModel != null)
            {
                _parentViewModel.EnableChanged();
            }
        }
        /// <summary>
        ///     Call this method on successful IsStandardDeviation change for this derived parameter and one time for the
        ///     parent Channel's IsStandardDeviation change.
        /// 
        /// </summary>
        private void SdChanged()
        {
            if (_parentViewModel != null)
            {
                _parentViewModel.SdChanged();
            }
        }

        public string Name
        {
            get { return _parameter.Name; }
        }

        /// <summary>
        ///     For Derived parameters, only a small number of properties can be modified 
        ///     without a subject stop.  
        /// </summary>
        public bool IsAllowedToChangeEnabledOrStandardDeviationEnabled
        {
            // Enable and SD flags are locked in Baseline and Pause modes and in both review-only
            // states. Every other mode allows the change.
            get { return _currentMode != Mode.Baseline && _currentMode != Mode.Pause && !_mainUIState.InReviewOnlyIdleMode && !_mainUIState.InReviewOnlyMode; }
        }

        public bool IsEnabled
        {
            get { return _parameter.IsEnabled; }
            set
            {
                if (_parameter.IsEnabled != value)
                {
                    _parameter.IsEnabled = value;
                    OnPropertyChanged( () => IsEnabled );
                }
            }
        }

        public bool IsStandardDeviationEnabled
        {
            get { return _parameter.IsStandardDeviationEnabled; }
            set
            {
                if (_parameter.IsStandardDeviationEnabled != value)
                {
                    _parameter.IsStandardDeviationEnabled = value;
                    OnPropertyChanged( () => IsStandardDeviationEnabled );
                }
            }
        }

        public bool CanChangeDigitalDisplay
        {
            // Unlike the enable rule above, this checks InReviewMode rather than
            // InReviewOnlyIdleMode.
            get { return !_mainUIState.InReviewMode && !_mainUIState.InReviewOnlyMode; }
        }

        public bool IsDigitalDisplayEnabled
        {
            get { return _parameter.IsDigitalDisplayEnabled; }
            set
            {
                if (_parameter.IsDigitalDisplayEnabled != value)
                {
                    // The cap is checked only when enabling. Disabling always goes through.
                    if (value)
                    {
                        // Limit is 32 alarms now back to 33 Channel Digital Displays.
                        int digitalDisplayCount = _parentExperiment.Subjects.Sum(s => s.GetDigitalDisplayCount());
                        // An active timer takes one display slot. For example, 31 parameter
                        // displays plus a timer count as 32, so one more is allowed. 32 plus a
                        // timer count as 33, which is refused.
                        if (_parentExperiment.DigitalDisplayParameters.TimerCondition != TimerCondition.None)
                        {
                            ++digitalDisplayCount;
                        }

                        // On refusal the model stays unchanged and no notification is raised.
                        if (digitalDisplayCount >= 33)
                        {
                            _userInterface.Notify(string.Format("A maximum of {0} digital displays can be enabled", 33), "Error");
                            return;
                        }
                    }
                    // Both properties are raised because IsDigitalDisplayEnabledAndEditable is
                    // derived from this flag.
                    _parameter.IsDigitalDisplayEnabled = value;
                    OnPropertyChanged(() => IsDigitalDisplayEnabled);
                    OnPropertyChanged(() => IsDigitalDisplayEnabledAndEditable);

                }
            }
        }

        public bool IsDigitalDisplayEnabledAndEditable
        {
            get
            {
                return IsDigitalDisplayEnabled && CanChangeDigitalDisplay;
            }
        }

        public string DigitalDisplayLabel
        {
            get { return _parameter.DigitalDisplayLabel; }
            set
            {
                if (_parameter.DigitalDisplayLabel != value)
                {
                    _parameter.DigitalDisplayLabel = value;
                    OnPropertyChanged( () => DigitalDisplayLabel );
                }
            }
        }

        public int DigitalDisplayTextColor
        {
            get { return _parameter.DigitalDisplayTextColor; }
            set
            {
                if ( _parameter.DigitalDisplayTextColor != value )
                {
                    _parameter.DigitalDisplayTextColor = value;
                    OnPropertyChanged( () => DigitalDisplayTextColor );
                }
            }
        }

        public int DigitalDisplayBackgroundColor
        {
            get { return _parameter.DigitalDisplayBackgroundColor; }
            set
            {
                if ( _parameter.DigitalDisplayBackgroundColor != value )
                {
                    _parameter.DigitalDisplayBackgroundColor = value;
                    OnPropertyChanged( () => DigitalDisplayBackgroundColor );
                }
            }
        }

        public bool CanChangeAlarms
        {
            get { return !_mainUIState.InReviewMode && !_mainUIState.InReviewOnlyMode; }
        }

        public bool IsAlarmEnabled
        {
            get { return _parameter.IsAlarmEnabled; }
            set
            {
                if (_parameter.IsAlarmEnabled != value)
                {
                    // As with displays, only enabling is checked against the cap.
                    if (value)
                    {
                        // Limit is now back to 32
                        int alarmCount = _parentExperiment.Subjects.Sum(s => s.GetAlarmCount());
                        // Alarms are counted across all subjects, so with 32 already enabled
                        // anywhere the 33rd is refused.
                        if (alarmCount >= 32)
                        {
                            _userInterface.Notify(string.Format("A maximum of {0} alarms can be enabled", 32), "Error");
                            return;
                        }
                    }
                    _parameter.IsAlarmEnabled = value;
                    OnPropertyChanged(() => IsAlarmEnabled);
                    OnPropertyChanged(() => IsAlarmEnabledAndEditable);

                }
            }
        }

        public bool IsAlarmEnabledAndEditable
        {
            get
            {
                return IsAlarmEnabled && CanChangeAlarms;
            }
        }

        public string AlarmLowValue
        {
            // Shown with two decimals, so a stored 1.234 appears as "1.23" while the float keeps
            // full precision.
            get { return _parameter.AlarmLowValue.ToString( "F2" ); }
            set
            {
                float val;
                // Parsing uses the current culture. On text that does not parse, the model is left
                // unchanged and the notification is raised after the repaint, so the box shows the
                // last valid value again.
                if (float.TryParse(value, out val))
                {
                    // A parsed value equal to the stored one raises nothing.
                    if ( _parameter.AlarmLowValue != val )
                    {
                        _parameter.AlarmLowValue = val;
                        OnPropertyChanged( () => AlarmLowValue );
                    }
                }
                else
                {
                    // Removing one level of indentation causes "Windows (R) Code Analysis" checking
                    // to fail due to reaching too far "UP" meaning nested lambdas are bad.
                    _userInterface.InvokeAfterRepaint( () =>
                    {
                        OnPropertyChanged( () => AlarmLowValue );
                    } );
                }
            }
        }

        public string AlarmHighValue
        {
            get { return _parameter.AlarmHighValue.ToString( "F2" ); }
            set
            {
                float val;
                // Same rule as AlarmLowValue: unparseable text leaves the model alone, and the box
                // is refreshed after the repaint.
                if ( float.TryParse( value, out val ) )
                {
                    if ( _parameter.AlarmHighValue != val )
                    {
                        _parameter.AlarmHighValue = val;
                        OnPropertyChanged( () => AlarmHighValue );
                    }
                }
                else
                {
                    // Removing one level of indentation causes "Windows (R) Code Analysis" checking
                    // to fail due to reaching too far "UP" meaning nested lambdas are bad.
                    _userInterface.InvokeAfterRepaint( () =>
                    {
                        OnPropertyChanged( () => AlarmHighValue );
                    } );
                }
            }
        }
    }
}
