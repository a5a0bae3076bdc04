/*
 * Drives the sampling control panel. It wraps the supplied subject view models in a filtered,
 * sorted and grouped ListCollectionView, and exposes commands that start and stop continuous
 * subjects, selected subjects and the two schedules through the sampling manager. Each CanExecute
 * check reads subject state from the unfiltered source list. Command state and property
 * notifications are refreshed after each action, and also when UpdateAllSamplingInformation is
 * called or CurrentContinuousSamplingCount is set. Events from the manager feed alarm info and
 * next-interval times back into bindable properties. The constructor also registers this instance
 * as the manager's selected-subject provider, so selection queries and SelectedSubjectsChanged
 * come from here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Garrezo.License;
using Garrezo.Objects;
using Garrezo.SamplingManager;

namespace Garrezo.UI.SamplingControl
{
    public class AllSamplingViewModel : NotifyPropertyChangedViewModel, ISelectedSubjectProvider
    {
        /// <summary>
        /// The instance passed in is used for starting, stopping and schedule queries, while alarm,
        /// video-save and selector wiring go through the static
        /// SamplingManagerInstance.SamplingManager.
        /// </summary>
        private readonly SamplingManagerInstance _samplingManager;
        private readonly ISamplingCountRestrictions _samplingCountRestrictions;
        /// <summary>
        /// Backing value for CurrentContinuousSamplingCount; nothing in this class changes it
        /// except that property's setter, and AreAnyContinuousSourcesSampling is derived from it.
        /// </summary>
        private int _currentContinuousSamplingCount;
        /// <summary>
        /// Records which sort order is active so that exactly one of the two sort commands is
        /// enabled; it starts true to match the SortByName call in the constructor.
        /// </summary>
        private bool _isSortedByName = true;


        public AllSamplingViewModel(List<SubjectSamplingViewModel> subjects,
            SamplingManagerInstance samplingManager,
            ISamplingCountRestrictions samplingCountRestrictions)
        {
            _samplingManager = samplingManager;
            _samplingCountRestrictions = samplingCountRestrictions;

            // Recomputes both next-interval start times whenever the manager reports a schedule
            // change.
            _samplingManager.NextScheduleIntervalsChanged += RefreshNextScheduledIntervalStart;
            // Alarm updates come from the static manager, not the injected instance, and each one
            // replaces the cached alarm info as a whole.
            SamplingManagerInstance.SamplingManager.AlarmInfoChanged += (sender, args) => CacheAllAlarmInfo(args.AlarmInfo);

            // Make this view model available for SamplingManager to use when a subject selector needs to show up during start up.
            SamplingManagerInstance.SamplingManager.SelectedSubjectProvider = this;
            
            // The commands must exist before SortByName runs below, because it calls
            // FireCanExecuteChanged on both sort commands and would otherwise hit null properties.
            SortByNameCommand = new DelegateCommand(SortByName, CanSortByName);
            SortByStateCommand = new DelegateCommand(SortByState, CanSortByState);
            ShowAlarmsCommand = new DelegateCommand(ToggleShowAlarmsData, HasAlarmsData);

            StartSamplingAllContinuousSubjectsCommand = 
                new DelegateCommand(
                    StartSamplingAllContinuousSubjects, 
                    CanStartSamplingAllSubjects);
            
            StopSamplingAllContinuousSubjectsCommand =
                new DelegateCommand(
                    StopSamplingAllContinuousSubjects, 
                    CanStopSamplingAllSubjects);
            
            StartSamplingSelectedSubjectsCommand =
                new DelegateCommand(
                    StartSamplingSelectedSubjects, 
                    CanStartSamplingSelectedSubjects);
            
            StopSamplingSelectedSubjectsCommand =
                new DelegateCommand(
                    StopSamplingSelectedSubjects, 
                    CanStopSamplingSelectedSubjects);
            
            StartSamplingSchedule1Command =
                new DelegateCommand(
                    StartSamplingSchedule1,
                    CanStartSamplingSchedule1);

            StopSamplingSchedule1Command =
                new DelegateCommand(
                    StopSamplingSchedule1, 
                    CanStopSamplingSchedule1);
            
            StartSamplingSchedule2Command =
                new DelegateCommand(
                    StartSamplingSchedule2, 
                    CanStartSamplingSchedule2);
            
            StopSamplingSchedule2Command =
                new DelegateCommand(
                    StopSamplingSchedule2,
                    CanStopSamplingSchedule2);

            foreach (SubjectSamplingViewModel item in subjects)
            {
                // Each supplied item forwards a change of IsSelected as SelectedSubjectsChanged
                // with a null sender; changes to other properties are ignored.
                item.PropertyChanged += delegate (object sender, PropertyChangedEventArgs args)
                {
                    if (args.PropertyName == "IsSelected" && SelectedSubjectsChanged != null)
                    {
                        SelectedSubjectsChanged(null, EventArgs.Empty);
                    }
                };
            }
            
            // The view wraps this same list, so SourceCollection later yields these items in their
            // original order, unaffected by the filter and sorting.
            Subjects = new ListCollectionView(subjects);
            // A subject is shown only if at least one of its channels is enabled; e.g. channels
            // [disabled, disabled] hide it, while [disabled, enabled] shows it.
            Subjects.Filter = s => ((SubjectSamplingViewModel)s).Subject.Channels.Any(c => c.IsEnabled); // only enabled subjects
            SortByName();

            // Live sorting re-sorts rows when these properties change on an item, matching the
            // keys used by SortByName and SortByState.
            Subjects.IsLiveSorting = true;
            Subjects.LiveSortingProperties.Add("SamplingMethod");
            Subjects.LiveSortingProperties.Add("Name");
            Subjects.LiveSortingProperties.Add("State");

            Subjects.IsLiveGrouping = true; // Note: This doesn't appear to work through a XAML binding anywhere that we use it.
            Subjects.LiveGroupingProperties.Add("SamplingMethod");

            // Do our own grouping since live grouping just doesn't always work.
            if (Subjects.GroupDescriptions != null)
            {
                // The fixed GroupNames make the three sampling-method groups appear in this order
                // even when a group has no subjects.
                var groupByConstant = new PropertyGroupDescription("SamplingMethod")
                {
                    GroupNames =
                    {
                        SamplingTypeID.Continuous,
                        SamplingTypeID.Schedule1,
                        SamplingTypeID.Schedule2
                    }
                };

                Subjects.GroupDescriptions.Add(groupByConstant);
            }
        }


        #region Alarm Info
        /// <summary>
        /// Holds the last alarm info received; it stays null until the first AlarmInfoChanged,
        /// which keeps ShowAlarmsCommand disabled.
        /// </summary>
        public BindableAlarmInfo AlarmInfo { get; private set; }
        public IEnumerable<AlarmValue> AlarmValues { get; private set; }

        private void CacheAllAlarmInfo( BindableAlarmInfo alarmInfo )
        {
            AlarmInfo = alarmInfo;
            // Where is deferred, so the Enabled filter is re-evaluated each time AlarmValues is
            // enumerated.
            AlarmValues = alarmInfo.AlarmValues.Where(x => x.Enabled); // only show enabled alarms!
            // Re-queries the show-alarms command, since HasAlarmsData depends on AlarmInfo, which
            // has just been set.
            ShowAlarmsCommand.FireCanExecuteChanged();

            OnPropertyChanged( () => AlarmInfo );
            OnPropertyChanged( () => AlarmValues );
        }
        #endregion


        #region Show Alarms

        public DelegateCommand ShowAlarmsCommand { get; private set; }

        private bool HasAlarmsData( object commandParameter )
        {
            return AlarmInfo != null;
        }

        private void ToggleShowAlarmsData( object commandParameter )
        {
            // The auto-property raises no notification itself, so the toggle raises it explicitly;
            // assigning ShowAlarmData directly would not update bindings.
            ShowAlarmData = !ShowAlarmData;
            OnPropertyChanged( () => ShowAlarmData );
        }

        public bool ShowAlarmData { get; set; }
        #endregion

        // View Model Properties:

        public ListCollectionView Subjects { get; private set; }

        /// <summary>
        /// Reads the unfiltered source list, so the commands below also see subjects hidden by the
        /// enabled-channel filter.
        /// </summary>
        private IEnumerable<SubjectSamplingViewModel> SubjectViewModels
        {
            get { return Subjects.SourceCollection.Cast<SubjectSamplingViewModel>(); }
        }

        /// <summary>
        /// Public refresh point. Only the Start commands are re-queried, because the CanExecute
        /// methods of the Stop commands return a constant.
        /// </summary>
        public void UpdateAllSamplingInformation()
        {
            // these only change on user action.
            OnPropertyChanged(() => AreAnyContinuousSourcesSampling);
            OnPropertyChanged(() => IsSchedule1Running);
            OnPropertyChanged(() => IsSchedule2Running);

            // enabled state can still change depending on hardware state, so fire its can execute as well.
            StartSamplingAllContinuousSubjectsCommand.FireCanExecuteChanged();
            StartSamplingSelectedSubjectsCommand.FireCanExecuteChanged();
            StartSamplingSchedule1Command.FireCanExecuteChanged();
            StartSamplingSchedule2Command.FireCanExecuteChanged();
        }

        public int CurrentContinuousSamplingCount
        {
            get { return _currentContinuousSamplingCount; }
            set
            {
                // Notifies only on a real change. AreAnyContinuousSourcesSampling is raised too
                // because it is computed from this count; e.g. going from 0 to 3 flips it to true.
                if (_currentContinuousSamplingCount != value)
                {
                    _currentContinuousSamplingCount = value;
                    OnPropertyChanged( () => CurrentContinuousSamplingCount );
                    OnPropertyChanged( () => AreAnyContinuousSourcesSampling );
                }
            }
        }

        public bool AreAnyContinuousSourcesSampling
        {
            get { return CurrentContinuousSamplingCount > 0; }
        }

        public bool IsSchedule1Running
        {
            // Nothing is cached: the manager is queried on every read, so bindings refresh only
            // when IsSchedule1Running is raised.
            get { return _samplingManager.IsScheduleSamplingInProgress( SamplingTypeID.Schedule1 ); }
        }

        public bool IsSchedule2Running
        {
            get { return _samplingManager.IsScheduleSamplingInProgress( SamplingTypeID.Schedule2 ); }
        }

        public Visibility VideoFeatureVisibility
        {
            get
            {
                // The license is re-read from the system on every get. A read exception and an
                // unloaded license both lead to Collapsed.
                var license = new LicenseFile();
                try
                {
                    license.ReadLicenseFromSystem();
                    if (!license.IsLicenseLoaded)
                        license = null;
                }
                catch
                {
                    license = null;
                }
                if (license == null)
                {
                    //We don't want to take any chance that we don't show this stuff
                    return System.Windows.Visibility.Collapsed;
                }

                bool isVideoAllowed = license.IsOptionEnabled(LicenseOption.Video);
                
                return isVideoAllowed ? System.Windows.Visibility.Visible: System.Windows.Visibility.Collapsed;
            }
        }

        public bool GlobalVideoSave
        {
            // Passes straight through to the static manager; the setter raises the change even
            // when the value is unchanged.
            get { return SamplingManagerInstance.SamplingManager.GlobalVideoSave; }
            set 
            { 
                SamplingManagerInstance.SamplingManager.GlobalVideoSave = value;
                OnPropertyChanged(() => GlobalVideoSave);
            }
        }

        public DelegateCommand SortByNameCommand { get; private set; }

        /// <summary>
        /// SamplingMethod stays the first key in both sort orders, so rows follow the grouping;
        /// only the order of Name and State differs between the two sorts.
        /// </summary>
        private void SortByName()
        {
            Subjects.SortDescriptions.Clear();
            Subjects.SortDescriptions.Add( new SortDescription( "SamplingMethod", ListSortDirection.Ascending ) );
            Subjects.SortDescriptions.Add( new SortDescription( "Name", ListSortDirection.Ascending ) );
            Subjects.SortDescriptions.Add( new SortDescription( "State", ListSortDirection.Ascending ) );
            _isSortedByName = true;

            // Both commands are refreshed because setting _isSortedByName enables one and disables
            // the other.
            SortByNameCommand.FireCanExecuteChanged();
            SortByStateCommand.FireCanExecuteChanged();
        }

        private bool CanSortByName()
        {
            return ! _isSortedByName;
        }


        public DelegateCommand SortByStateCommand { get; private set; }

        private void SortByState()
        {
            Subjects.SortDescriptions.Clear();
            Subjects.SortDescriptions.Add( new SortDescription( "SamplingMethod", ListSortDirection.Ascending ) );
            Subjects.SortDescriptions.Add( new SortDescription( "State", ListSortDirection.Ascending ) );
            Subjects.SortDescriptions.Add( new SortDescription( "Name", ListSortDirection.Ascending ) );
            _isSortedByName = false;

            SortByNameCommand.FireCanExecuteChanged();
            SortByStateCommand.FireCanExecuteChanged();
        }

        private bool CanSortByState()
        {
            return _isSortedByName;
        }

        public DelegateCommand StartSamplingAllContinuousSubjectsCommand { get; private set; }

        private void StartSamplingAllContinuousSubjects()
        {
            // Eligible means enabled and continuous, taken from the whole source list; that count
            // is checked against the restriction before anything starts.
            var eligibleSubjectIDs = SubjectViewModels
                .Where(s => s.IsEnabled && s.SamplingMethod == SamplingTypeID.Continuous)
                .Select(s => s.Id).ToList();

            // A true result aborts the whole start; no subset of the subjects is started instead.
            if (_samplingCountRestrictions.AlertToSubjectLimitExceeded(eligibleSubjectIDs.Count))
            {
                // Don't accidentally start too many subjects.
                return;
            }


            _samplingManager.StartSubjects(eligibleSubjectIDs); // this command is only enabled when some are able to be started...
        }

        private bool CanStartSamplingAllSubjects()
        {
            // All returns true on an empty sequence, so with no enabled continuous subjects the
            // command stays enabled. A single Unable subject disables it; e.g. three eligible
            // subjects with one Unable give false.
            var subjectsStateList = SubjectViewModels.Where(s => s.IsEnabled && s.SamplingMethod == SamplingTypeID.Continuous);

            return (subjectsStateList.All(x => x.SamplingState != SamplingStateEnum.Unable));
        }

        public DelegateCommand StopSamplingAllContinuousSubjectsCommand { get; private set; }

        private void StopSamplingAllContinuousSubjects()
        {
            // Stops every enabled continuous subject regardless of its current state; the manager
            // receives the full list.
            var continuousSamplingSubjectIDs = SubjectViewModels
                .Where(s => s.IsEnabled && s.SamplingMethod == SamplingTypeID.Continuous)
                .Select(s => s.Id).ToList();

            _samplingManager.StopSubjects( continuousSamplingSubjectIDs );// this command is only enabled when some are able to be stopped...
        }

        private bool CanStopSamplingAllSubjects()
        {
            return true;
        }


        public DelegateCommand StartSamplingSelectedSubjectsCommand { get; private set; }

        private void StartSamplingSelectedSubjects()
        {
            // Selection is read from the source list, so a selected subject hidden by the filter
            // is still included.
            List<long> selectedSubjectIDs = SubjectViewModels.Where(s => s.IsSelected).Select(s => s.Id).ToList();

            // With nothing selected, every subject in the source list is started, whatever its
            // sampling method, and that full count is what the restriction checks.
            if ( selectedSubjectIDs.Count == 0 )
            {
                // in case the user was lazy:
                selectedSubjectIDs = SubjectViewModels.Select( s => s.Id ).ToList();
            }

            if (_samplingCountRestrictions.AlertToSubjectLimitExceeded(selectedSubjectIDs.Count))
            {
                // Don't accidentally start zillions of subjects.
                return;
            }

            _samplingManager.StartSubjects(selectedSubjectIDs);
        }

        private bool CanStartSamplingSelectedSubjects()
        {
            // This check looks only at selected, enabled continuous subjects, unlike the start
            // itself. With nothing selected the sequence is empty and All yields true.
            var subjectsStateList = SubjectViewModels.Where(s => s.IsSelected && s.IsEnabled && s.SamplingMethod == SamplingTypeID.Continuous);
            return (subjectsStateList.All(x => x.SamplingState != SamplingStateEnum.Unable));
        }

        public DelegateCommand StopSamplingSelectedSubjectsCommand { get; private set; }

        private void StopSamplingSelectedSubjects()
        {
            List<long> subjectIDsToStop = SubjectViewModels.Where( s => s.IsSelected ).Select( s => s.Id ).ToList();

            // Same fallback as for starting: an empty selection stops every subject in the source
            // list.
            if ( subjectIDsToStop.Count == 0 )
            {
                // in case the user was lazy:
                subjectIDsToStop = SubjectViewModels.Select( s => s.Id ).ToList();
            }

            _samplingManager.StopSubjects( subjectIDsToStop );
        }

        private bool CanStopSamplingSelectedSubjects()
        {
            return true;
        }

        public DelegateCommand StartSamplingSchedule1Command { get; private set; }
        public DelegateCommand StopSamplingSchedule1Command { get; private set; }

        private void StartSamplingSchedule1()
        {
            // CanStartSamplingSchedule1 does not check whether the schedule is running, so this
            // guard is what prevents a second start.
            if( _samplingManager.IsScheduleSamplingInProgress( SamplingTypeID.Schedule1 ) )
            {
                return;
            }

            _samplingManager.StartSchedule( SamplingTypeID.Schedule1 );
            
            // Both schedule 1 commands and the running flag are refreshed so that bound controls
            // reflect the new state.
            StartSamplingSchedule1Command.FireCanExecuteChanged();
            StopSamplingSchedule1Command.FireCanExecuteChanged();
            OnPropertyChanged( () => IsSchedule1Running );
        }

        private void StopSamplingSchedule1()
        {
            _samplingManager.StopSchedule( SamplingTypeID.Schedule1 );
            
            StartSamplingSchedule1Command.FireCanExecuteChanged();
            StopSamplingSchedule1Command.FireCanExecuteChanged();
            OnPropertyChanged( () => IsSchedule1Running );
        }

        private bool CanStartSamplingSchedule1()
        {
            // Any disabled schedule 1 subject blocks the start outright; e.g. three schedule 1
            // subjects with one disabled return false before any sampling state is examined.
            var disabledSchedule1Subjects = SubjectViewModels.Where(s => s.SamplingMethod == SamplingTypeID.Schedule1 && !s.IsEnabled);
            if (disabledSchedule1Subjects.Any()) // force stop because all sources in the schedule should be enabled to start the schedule.
                return false;

            // Otherwise every enabled schedule 1 subject must be out of the Unable state; with no
            // schedule 1 subjects at all the result is true.
            var subjectsStateList = SubjectViewModels.Where(s => s.IsEnabled && s.SamplingMethod == SamplingTypeID.Schedule1);
            return (subjectsStateList.All(x => x.SamplingState != SamplingStateEnum.Unable));
        }

        private bool CanStopSamplingSchedule1()
        {
            return true;
        }

        public DelegateCommand StartSamplingSchedule2Command { get; private set; }
        public DelegateCommand StopSamplingSchedule2Command { get; private set; }

        private void StartSamplingSchedule2()
        {
            // As with schedule 1, this guard stops a schedule already in progress from being
            // started again.
            if( _samplingManager.IsScheduleSamplingInProgress( SamplingTypeID.Schedule2 ) )
            {
                return;
            }

            _samplingManager.StartSchedule( SamplingTypeID.Schedule2 );
            
            StartSamplingSchedule2Command.FireCanExecuteChanged();
            StopSamplingSchedule2Command.FireCanExecuteChanged();
            OnPropertyChanged( () => IsSchedule2Running );
        }

        private void StopSamplingSchedule2()
        {
            _samplingManager.StopSchedule( SamplingTypeID.Schedule2 );
            
            StartSamplingSchedule2Command.FireCanExecuteChanged();
            StopSamplingSchedule2Command.FireCanExecuteChanged();
            OnPropertyChanged( () => IsSchedule2Running );
        }

        private bool CanStartSamplingSchedule2()
        {
            // Same rule as schedule 1, applied to schedule 2 subjects: one disabled subject, or
            // one enabled subject that is Unable, makes this false.
            var disabledSchedule2Subjects = SubjectViewModels.Where(s => s.SamplingMethod == SamplingTypeID.Schedule2 && !s.IsEnabled);
            if (disabledSchedule2Subjects.Any()) // force stop because all sources in the schedule should be enabled to start the schedule.
                return false;

            var subjectsStateList = SubjectViewModels.Where(s => s.IsEnabled && s.SamplingMethod == SamplingTypeID.Schedule2);
            return (subjectsStateList.All(x => x.SamplingState != SamplingStateEnum.Unable));
        }

        private bool CanStopSamplingSchedule2()
        {
            return true;
        }

        /// <summary>
        /// Both times are re-queried on each event; the setters ignore unchanged values, so only a
        /// time that actually moved raises a notification.
        /// </summary>
        private void RefreshNextScheduledIntervalStart(object sender, EventArgs eventArgs)
        {
            NextSchedule1IntervalTime = _samplingManager.GetNextScheduledIntervalStartTime( SamplingTypeID.Schedule1 );
            NextSchedule2IntervalTime = _samplingManager.GetNextScheduledIntervalStartTime( SamplingTypeID.Schedule2 );
        }

        /// <summary>
        /// DateTime.MaxValue means no interval time is known, and it is rendered as an empty
        /// string.
        /// </summary>
        private DateTime _nextSchedule1IntervalTime = DateTime.MaxValue;

        public DateTime NextSchedule1IntervalTime
        {
            get { return _nextSchedule1IntervalTime; }
            private set
            {
                if( value == _nextSchedule1IntervalTime )
                {
                    return;
                }

                _nextSchedule1IntervalTime = value;
                // Only the formatted string property is raised; bindings to
                // NextSchedule1IntervalTime itself receive no notification.
                OnPropertyChanged( () => NextSchedule1IntervalString );
            }
        }

        private DateTime _nextSchedule2IntervalTime = DateTime.MaxValue;

        public DateTime NextSchedule2IntervalTime
        {
            get { return _nextSchedule2IntervalTime; }
            private set
            {
                if( value == _nextSchedule2IntervalTime )
                {
                    return;
                }

                _nextSchedule2IntervalTime = value;
                OnPropertyChanged( () => NextSchedule2IntervalString );
            }
        }

        public string NextSchedule1IntervalString
        {
            get
            {
                // The MaxValue sentinel yields an empty string when no interval is known.
                if( NextSchedule1IntervalTime == DateTime.MaxValue )
                {
                    return "";
                }

                var time = NextSchedule1IntervalTime.ToLocalTime();
                // Formats the time, then two spaces, then the date, using the current culture's
                // long-time and short-date patterns.
                return string.Format( "{0}  {1}",
                    time.ToString( System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern ),
                    time.ToString( System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern ) );
            }
        }

        public string NextSchedule2IntervalString
        {
            get
            {
                if( NextSchedule2IntervalTime == DateTime.MaxValue )
                {
                    return "";
                }

                // Same formatting as schedule 1.
                var time = NextSchedule2IntervalTime.ToLocalTime();
                return string.Format( "{0}  {1}",
                    time.ToString( System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern ),
                    time.ToString( System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern ) );
            }
        }

        /// <summary>
        /// Serves the provider role registered in the constructor and returns the SubjectId of each
        /// selected subject, in source-list order.
        /// </summary>
        public IList<long> GetSelectedSubjectIDs()
        {
            return SubjectViewModels
                .Where( subjectViewModel => subjectViewModel.IsSelected )
                .Select( subjectViewModel => subjectViewModel.Subject.SubjectId )
                .ToList();
        }

        public IList<int> GetSelectedSubjectIndices()
        {
            var selectedSubjectIDs = SubjectViewModels
                .Where( subjectViewModel => subjectViewModel.IsSelected )
                .Select( subjectViewModel => subjectViewModel.Id )
                .ToList();

            // Maps the selected IDs to 1-based positions in Experiment.CurrExperiment.Subjects,
            // ordered by that list; e.g. experiment subjects [A, B, C] with C and A selected give
            // [1, 3].
            return Experiment.CurrExperiment.Subjects
                .Select( ( s, i ) => new { Subject = s, Index = i } )
                .Where( x => selectedSubjectIDs.Contains( x.Subject.SubjectId ) )
                .Select( x => x.Index + 1 ) // 1-based index
                .ToList();
        }

        /// <summary>
        /// Raised with a null sender and EventArgs.Empty whenever any subject's IsSelected changes.
        /// </summary>
        public event EventHandler SelectedSubjectsChanged;
    }
}
