using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Garrezo.Objects;
using Garrezo.SamplingManager;

namespace Garrezo.UI.SamplingControl
{
    /// <summary>
    /// One subject in the sampling panel and the export dialog: its sampling method and priority
    /// (written through to the subject), its sampling state as the sampling manager last set it,
    /// selection, and the battery and alarm readings of its channels. The export dialog passes no
    /// sampling manager, launcher or limits, so the start/stop and setup commands do nothing there.
    /// </summary>
    public class SubjectSamplingViewModel : NotifyPropertyChangedViewModel
    {
        private readonly SamplingManagerInstance _samplingManager;
        private readonly ISubjectSetupLauncher _subjectSetupLauncher;
        private readonly ISamplingCountRestrictions _samplingCountRestrictions;
        private readonly Dictionary<SubjectChannel, float> _batteryVoltages = new Dictionary<SubjectChannel, float>();
        private readonly Dictionary<SubjectChannel, float> _batteryOnTimes = new Dictionary<SubjectChannel, float>();
        private readonly Dictionary<SubjectChannel, AlarmValue> _alarms = new Dictionary<SubjectChannel, AlarmValue>();
        private bool _isSelected;
        private SamplingStateEnum _samplingState;

        public SubjectSamplingViewModel(Subject subject, SamplingManagerInstance samplingManager,
            ISubjectSetupLauncher subjectSetupLauncher, ISamplingCountRestrictions samplingCountRestrictions)
        {
            Subject = subject;
            _samplingManager = samplingManager;
            _subjectSetupLauncher = subjectSetupLauncher;
            _samplingCountRestrictions = samplingCountRestrictions;
            _samplingState = subject.SamplingState;
            LaunchSubjectSetupCommand = new DelegateCommand(LaunchSubjectSetup, () => _subjectSetupLauncher != null);
            ToggleContinuousCommand = new DelegateCommand(ToggleContinuous, CanToggleContinuous);
        }

        public Subject Subject { get; private set; }

        public long Id
        {
            get { return Subject.SubjectId; }
        }

        public string Name
        {
            get { return Subject.Name; }
        }

        /// <summary>
        /// A subject can sample only with at least one enabled channel.
        /// </summary>
        public bool IsEnabled
        {
            get { return Subject.IsEnabled(); }
        }

        /// <summary>
        /// Where the subject's hardware sits (its first enabled channel's source location), the
        /// key of the schedule's auto-assign by location.
        /// </summary>
        public string HardwareLocationForGrouping
        {
            get
            {
                var channel = Subject.Channels.FirstOrDefault(c => c.IsEnabled);
                return channel == null || channel.SourceLocation == null ? string.Empty : channel.SourceLocation;
            }
        }

        public SamplingTypeID SamplingMethod
        {
            get { return Subject.SamplingId; }
            set
            {
                if (Subject.SamplingId == value)
                    return;
                Subject.SamplingId = value;
                OnPropertyChanged();
            }
        }

        public short PriorityIndex
        {
            get { return Subject.PriorityIndex; }
            set
            {
                if (Subject.PriorityIndex == value)
                    return;
                Subject.PriorityIndex = value;
                OnPropertyChanged();
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected == value)
                    return;
                _isSelected = value;
                OnPropertyChanged();
            }
        }

        public SamplingStateEnum SamplingState
        {
            get { return _samplingState; }
        }

        /// <summary>
        /// The state as shown (the sort key "State" of the sampling list).
        /// </summary>
        public string State
        {
            get { return _samplingState.ToString(); }
        }

        /// <summary>
        /// Takes the state the sampling manager has set on the subject.
        /// </summary>
        public void UpdateSamplingState()
        {
            if (_samplingState == Subject.SamplingState)
                return;
            _samplingState = Subject.SamplingState;
            OnPropertyChanged(() => SamplingState);
            OnPropertyChanged(() => State);
            OnPropertyChanged(() => IsSampling);
            ((DelegateCommand)ToggleContinuousCommand).FireCanExecuteChanged();
        }

        public bool IsSampling
        {
            get { return _samplingState == SamplingStateEnum.Producing || _samplingState == SamplingStateEnum.InProgress; }
        }

        public ICommand LaunchSubjectSetupCommand { get; private set; }

        /// <summary>
        /// Starts a stopped continuous subject, or stops a sampling one.
        /// </summary>
        public ICommand ToggleContinuousCommand { get; private set; }

        private void LaunchSubjectSetup()
        {
            if (_subjectSetupLauncher != null)
                _subjectSetupLauncher.LaunchSubjectSetup(Id);
        }

        private bool CanToggleContinuous()
        {
            return _samplingManager != null && IsEnabled && SamplingMethod == SamplingTypeID.Continuous &&
                   _samplingState != SamplingStateEnum.Unable;
        }

        private void ToggleContinuous()
        {
            if (!CanToggleContinuous())
                return;
            var ids = new List<long> { Id };
            if (IsSampling || _samplingState == SamplingStateEnum.Discovering || _samplingState == SamplingStateEnum.Ready)
            {
                _samplingManager.StopSubjects(ids);
            }
            else if (_samplingCountRestrictions == null || !_samplingCountRestrictions.AlertToSubjectLimitExceeded(1))
            {
                _samplingManager.StartSubjects(ids);
            }
        }

        #region Battery and alarms
        public void SetBatteryVoltage(SubjectChannel channel, float value)
        {
            _batteryVoltages[channel] = value;
            OnPropertyChanged(() => BatteryText);
        }

        public void SetBatteryOnTime(SubjectChannel channel, float value)
        {
            _batteryOnTimes[channel] = value;
            OnPropertyChanged(() => BatteryText);
        }

        /// <summary>
        /// One "channel: volts V, hours h" part per channel that reported, joined by "; ".
        /// </summary>
        public string BatteryText
        {
            get
            {
                return string.Join("; ", Subject.Channels
                    .Where(c => _batteryVoltages.ContainsKey(c) || _batteryOnTimes.ContainsKey(c))
                    .Select(c =>
                    {
                        var parts = new List<string>();
                        float v;
                        if (_batteryVoltages.TryGetValue(c, out v)) parts.Add(v.ToString("0.00") + " V");
                        if (_batteryOnTimes.TryGetValue(c, out v)) parts.Add(v.ToString("0.#") + " h");
                        return c.Label + ": " + string.Join(", ", parts);
                    }));
            }
        }

        public void ClearAlarms()
        {
            if (_alarms.Count == 0)
                return;
            _alarms.Clear();
            OnPropertyChanged(() => HasAlarm);
            OnPropertyChanged(() => AlarmText);
        }

        public void SetAlarm(SubjectChannel channel, AlarmValue value)
        {
            _alarms[channel] = value;
            OnPropertyChanged(() => HasAlarm);
            OnPropertyChanged(() => AlarmText);
        }

        /// <summary>
        /// True while any of the subject's enabled alarms is set.
        /// </summary>
        public bool HasAlarm
        {
            get { return _alarms.Values.Any(a => a.Set); }
        }

        public string AlarmText
        {
            get
            {
                return string.Join("; ", _alarms.Where(a => a.Value.Set)
                    .Select(a => string.Format("{0} {1} {2}", a.Key.Label, a.Value.ParameterName, a.Value.Cond)));
            }
        }
        #endregion
    }
}
