/*
 * Presents one scheduled sampling as bindable state: its interval, duration and group size, plus
 * the subjects split into groups by their SamplingMethod and PriorityIndex. Each group, and the
 * unassigned list, is a live-filtered ListCollectionView over the same shared subject list.
 * Assigning or unassigning a subject only changes those two properties, and the views then move it
 * between lists. Timing limits rest on the longest pre- and post-sample times fetched for the
 * subjects on this schedule, so UpdateLongestPrePost must run after any change in membership. The
 * schedule is started and stopped through the sampling manager, whose interval event updates the
 * next-start display.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using Garrezo.Logger;
using Garrezo.Objects;
using Garrezo.SamplingManager;

namespace Garrezo.UI.SamplingControl
{
    public class ScheduledSamplingViewModel : NotifyPropertyChangedViewModel
    {
        /// <summary>
        /// Model object that the Interval, Duration, GroupSize and IsRunning properties read from
        /// and write to.
        /// </summary>
        private readonly Garrezo.Objects.Sampling _sampling;
        /// <summary>
        /// Shared list of all subjects; every group view and the unassigned view filter this same
        /// list.
        /// </summary>
        private readonly List<SubjectSamplingViewModel> _subjects;
        private readonly SamplingManagerInstance _samplingManager;
        private readonly IUserInterface _userInterface;
        /// <summary>
        /// Longest pre- and post-sample times, in seconds, for the subjects currently on this
        /// schedule; both feed MinimumInterval and MaximumDuration.
        /// </summary>
        private long _longestPresample;
        private long _longestPostsample;
        /// <summary>
        /// Count of continuously sampled subjects, as last passed to UpdateMaxGroupSize.
        /// </summary>
        private int _continuousSamplingCount;
        /// <summary>
        /// Sum of the other schedules' group sizes, so MaxGroupSize can leave room for them.
        /// </summary>
        private int _otherGroupSize;

        /// <summary>
        /// DateTime.MaxValue means no next interval is known, and NextIntervalString shows an empty
        /// string for it.
        /// </summary>
        private DateTime _nextIntervalTime = DateTime.MaxValue;

        public class DropTarget : NotifyPropertyChangedViewModel
        {
            private bool _isPreviewingDrop;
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
        }

        /// <summary>
        /// Group whose view holds the subjects with this schedule's sampling type and this group's
        /// zero-based priority index.
        /// </summary>
        public class SamplingGroup : DropTarget
        {
            public SamplingGroup(SamplingTypeID samplingId, short priorityIndex, List<SubjectSamplingViewModel> subjects)
            {
                OneBasedGroupIndex = priorityIndex + 1;

                AssignedSubjects = new ListCollectionView(subjects);
                AssignedSubjects.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));

                // Because live filtering watches these properties, setting a subject's
                // SamplingMethod or PriorityIndex moves it in or out of this view with no explicit
                // add or remove.
                AssignedSubjects.Filter = s => ((SubjectSamplingViewModel)s).SamplingMethod == samplingId && ((SubjectSamplingViewModel)s).PriorityIndex == priorityIndex;
                AssignedSubjects.IsLiveFiltering = true;
                AssignedSubjects.LiveFilteringProperties.Add("SamplingMethod");
                AssignedSubjects.LiveFilteringProperties.Add("PriorityIndex");
                AssignedSubjects.LiveFilteringProperties.Add("SamplingState");

                // Starts empty, so the first SetMaxSize call with a nonzero size always rebuilds
                // it and raises a change.
                ReservedSlots = new string[0];
            }

            public int OneBasedGroupIndex { get; private set; }
            public ListCollectionView AssignedSubjects { get; private set; }
            public string[] ReservedSlots { get; private set; }
            /// <summary>
            /// Holds one empty string per slot, so the array length equals the group's capacity; it
            /// is rebuilt only when the size differs.
            /// </summary>
            public void SetMaxSize(int maxSize)
            {
                if (maxSize != ReservedSlots.Length)
                {
                    ReservedSlots = Enumerable.Repeat(string.Empty, maxSize).ToArray();
                    OnPropertyChanged(() => ReservedSlots);
                }
            }

            private bool _isRunning;
            public bool IsRunning
            {
                get { return _isRunning; }
                private set
                {
                    if (_isRunning == value)
                        return;

                    _isRunning = value;
                    OnPropertyChanged(() => IsRunning);
                }
            }

            /// <summary>
            /// The group counts as running while any of its subjects is InProgress or Producing.
            /// </summary>
            public void UpdateIsRunning()
            {
                IsRunning = AssignedSubjects.Cast<SubjectSamplingViewModel>().Any(s => s.SamplingState == SamplingStateEnum.InProgress ||
                                                                                       s.SamplingState == SamplingStateEnum.Producing);
            }
        }
        /// <summary>
        /// Target for subjects that are dropped back out of every group.
        /// </summary>
        public class UnassignedSubjectsGroup : DropTarget
        {
            public ListCollectionView Subjects { get; set; }
        }

        public ScheduledSamplingViewModel(Garrezo.Objects.Sampling sampling, List<SubjectSamplingViewModel> subjects, SamplingManagerInstance samplingManager, IUserInterface userInterface)
        {
            _sampling = sampling;
            _subjects = subjects;
            _samplingManager = samplingManager;
            _userInterface = userInterface;
            Groups = new ObservableCollection<SamplingGroup>();
            _samplingManager.NextScheduleIntervalsChanged += RefreshNextScheduledIntervalStart;
            // Both this command and UnassignAllSubjectsCommand must exist before RefreshGroups
            // runs, because OnGroupsChanged raises CanExecuteChanged on both.
            ToggleScheduleSamplingCommand = new DelegateCommand(ToggleScheduleSampling, AreAnySubjectsAssigned);

            ListCollectionView clv = new ListCollectionView(subjects);
            clv.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            // Shows enabled subjects that are on continuous sampling, which is the state Unassign
            // puts a subject into.
            clv.Filter = s => ((SubjectSamplingViewModel)s).SamplingMethod == SamplingTypeID.Continuous && ((SubjectSamplingViewModel)s).IsEnabled;
            clv.IsLiveFiltering = true;
            clv.LiveFilteringProperties.Add("SamplingMethod");
            clv.LiveFilteringProperties.Add("State");
            UnassignedSubjects = new UnassignedSubjectsGroup { Subjects = clv };

            AutoAssignSubjectsByNameCommand = new DelegateCommand(() => AutoAssignSubjects(s => s.Name));
            AutoAssignSubjectsByHardwareLocationCommand = new DelegateCommand(() => AutoAssignSubjects(s => s.HardwareLocationForGrouping));
            UnassignAllSubjectsCommand = new DelegateCommand(UnassignAllSubjects, AreAnySubjectsAssigned);
            RefreshGroups();
            // Runs after the groups are built; it may raise Interval, which rebuilds the groups
            // again.
            UpdateLongestPrePost();
        }

        /// <summary>
        /// Handles the manager's NextScheduleIntervalsChanged event and asks the manager for this
        /// schedule's next start time.
        /// </summary>
        private void RefreshNextScheduledIntervalStart(object sender, EventArgs eventArgs)
        {
            NextIntervalTime = _samplingManager.GetNextScheduledIntervalStartTime(SamplingType);
        }

        public SamplingTypeID SamplingType
        {
            get { return _sampling.SamplingId; }
        }

        public bool IsRunning
        {
            get { return _sampling.State; }
        }

        public void UpdateIsRunning()
        {
            foreach (var group in Groups)
            {
                group.UpdateIsRunning();
            }
            OnPropertyChanged(() => IsRunning);
            OnPropertyChanged(() => CanSwitchSampling);
        }

        public bool CanRun
        {
            get { return _samplingManager.ExperimentPathValid(); }
        }

        public bool CanSwitchSampling
        {
            // While the schedule is stopped, switching is allowed only if every assigned subject
            // is NotSampling.
            get { return IsRunning
                    ? true
                    : (!IsRunning && Groups.All(g => g.AssignedSubjects.Cast<SubjectSamplingViewModel>().All(s => s.SamplingState == SamplingStateEnum.NotSampling)));
            }
        }

        public void UpdateCanRun()
        {
            OnPropertyChanged(() => CanRun);
        }

        public DelegateCommand ToggleScheduleSamplingCommand { get; private set; }

        /// <summary>
        /// Both branches only ask the manager to change state; IsRunning reads the model's State
        /// and is re-announced through UpdateIsRunning.
        /// </summary>
        private void ToggleScheduleSampling()
        {
            if (IsRunning)
            {
                _samplingManager.StopSchedule(SamplingType);
            }
            else
            {
                _samplingManager.StartSchedule(SamplingType);
            }
        }

        public bool AreAnySubjectsAssigned()
        {
            return Groups.Any(g => g.AssignedSubjects.Cast<SubjectSamplingViewModel>().Any());
        }

        public TimeSpan Interval
        {
            get
            {
                return TimeSpan.FromSeconds(_sampling.Interval);
            }
            // A value equal to MinimumInterval is accepted. Fractional seconds are dropped when
            // stored, and a change rebuilds the groups because the group count depends on
            // Interval.
            set
            {
                if (value < MinimumInterval)
                {
                    _userInterface.Notify("Interval must be at least 10 seconds more than the Duration", "Error");
                    return;
                }
                long seconds = (long)value.TotalSeconds;
                if (_sampling.Interval != seconds)
                {
                    _sampling.Interval = seconds;
                    OnPropertyChanged(() => Interval);
                    OnPropertyChanged(() => MaximumDuration);
                    RefreshGroups();
                }
            }
        }

        public TimeSpan MinimumInterval
        {
            // Example: a Duration of 60 s, a longest presample of 20 s and a postsample of 10 s
            // give 60 + 20 + 10 + 5 = 95 s.
            get { return Duration + TimeSpan.FromSeconds(_longestPresample + _longestPostsample + 5) ; }
        }

        public TimeSpan Duration
        {
            get
            {
                return TimeSpan.FromSeconds(_sampling.Duration);
            }
            set
            {
                // The upper bound is checked before the 10-second floor, so a value that breaks
                // both rules reports only the first message.
                if (value > MaximumDuration)
                {
                    _userInterface.Notify("Duration must be at least 10 seconds less than the Interval.", "Error");
                    return;
                }
                if (value.TotalSeconds < 10)
                {
                    _userInterface.Notify("Duration must be 10 or more", "Error");
                    return;
                }
                long seconds = (long)value.TotalSeconds;
                if (_sampling.Duration != seconds)
                {
                    _sampling.Duration = seconds;
                    OnPropertyChanged(() => Duration);
                    OnPropertyChanged(() => MinimumInterval);
                    RefreshGroups();
                }
            }
        }
        public TimeSpan MaximumDuration
        {
            get
            {
                // The mirror of MinimumInterval. Example: an Interval of 300 s with 20 s presample
                // and 10 s postsample allows at most 300 − 35 = 265 s.
                return Interval - TimeSpan.FromSeconds(_longestPresample + _longestPostsample + 5);
            }
        }

        public int GroupSize
        {
            get { return _sampling.MaxNumSubjects; }
            set
            {
                if (value > MaxGroupSize)
                {
                    var message = string.Format("A maximum of {0} subjects can be sampled at once.", _samplingManager.SystemSubjectLimit);
                    _userInterface.Notify(message, "Error");
                    return;
                }
                if (_sampling.MaxNumSubjects != value)
                {
                    _sampling.MaxNumSubjects = value;
                    OnPropertyChanged(() => GroupSize);
                    // When the size shrinks, each group keeps its first GroupSize subjects in the
                    // view's Name order, and later ones are unassigned. Example: with a new size
                    // of 2, a group holding Ann, Ben and Cal loses Cal.
                    foreach (var group in Groups)
                    {
                        foreach (var subject in group.AssignedSubjects.Cast<SubjectSamplingViewModel>().Skip(GroupSize).ToList())
                        {
                            Unassign(subject);
                        }
                    }
                    RefreshGroups();
                }
            }
        }

        public int MaxGroupSize
        {
            // The continuous count is capped at the system limit, so it alone cannot push the
            // result below zero. Example: a limit of 16, 5 continuous subjects and 6 in other
            // schedules leave 16 − 5 − 6 = 5.
            get { return _samplingManager.SystemSubjectLimit - Math.Min(_continuousSamplingCount, _samplingManager.SystemSubjectLimit) - _otherGroupSize; }
        }

        internal void UpdateMaxGroupSize(int continuousSamplingCount, params int[] scheduleGroupSizes)
        {
            _continuousSamplingCount = continuousSamplingCount;
            // scheduleGroupSizes includes this schedule's own size, which is subtracted here.
            // Example: sizes {4, 3} with an own GroupSize of 4 give 3.
            _otherGroupSize = scheduleGroupSizes.Sum() - GroupSize;
            OnPropertyChanged(() => MaxGroupSize);
        }

        public ObservableCollection<SamplingGroup> Groups { get; private set; }

        /// <summary>
        /// Keeps the number of groups in step with how many durations fit in one interval, and with
        /// each group's capacity.
        /// </summary>
        private void RefreshGroups()
        {
            if (GroupSize == 0)
            {
                Groups.Clear();
                return;
            }

            // Example: a 600 s interval and a 100 s duration fit 6 groups, but with only 4
            // subjects the count is 4.
            int numGroups = Math.Min(_subjects.Count, (int)(Interval.TotalSeconds / Duration.TotalSeconds));

            // Groups are removed from the end, and their subjects are unassigned first so none are
            // left with a priority index that has no group.
            while (Groups.Count > numGroups)
            {
                foreach (var subject in Groups[numGroups].AssignedSubjects.Cast<SubjectSamplingViewModel>().ToList())
                {
                    Unassign(subject);
                }
                Groups.RemoveAt(numGroups);
            }

            // New groups take the next zero-based priority indexes, so existing groups keep
            // theirs.
            for (short i = (short)Groups.Count; i < numGroups; i++)
            {
                var group = new SamplingGroup(_sampling.SamplingId, i, _subjects);
                ((System.Collections.Specialized.INotifyCollectionChanged)group.AssignedSubjects).CollectionChanged += ScheduledSamplingViewModel_CollectionChanged;
                Groups.Add(group);
            }
            
            foreach (var group in Groups)
            {
                group.SetMaxSize(GroupSize);
            }
            OnGroupsChanged();
        }

        public bool AreAnyGroupsEmpty { get; private set; }

        /// <summary>
        /// Recomputes derived state after the groups or their members change; the commands are
        /// always re-queried, but AreAnyGroupsEmpty is raised only when it flips.
        /// </summary>
        private void OnGroupsChanged()
        {
            bool groupsEmpty = Groups.Any(g => g.AssignedSubjects.Count == 0);
            if (AreAnyGroupsEmpty != groupsEmpty)
            {
                AreAnyGroupsEmpty = groupsEmpty;
                OnPropertyChanged(() => AreAnyGroupsEmpty);
            }

            ToggleScheduleSamplingCommand.FireCanExecuteChanged();
            UnassignAllSubjectsCommand.FireCanExecuteChanged();
            OnPropertyChanged(() => CanSwitchSampling);
        }

        private void ScheduledSamplingViewModel_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnGroupsChanged();
        }

        public UnassignedSubjectsGroup UnassignedSubjects { get; private set; }

        public DelegateCommand AutoAssignSubjectsByNameCommand { get; private set; }

        public DelegateCommand AutoAssignSubjectsByHardwareLocationCommand { get; private set; }

        /// <summary>
        /// Clears every group and then refills the groups in order of the given key, each up to
        /// GroupSize, stopping once every group is full.
        /// </summary>
        private void AutoAssignSubjects<T>(Func<SubjectSamplingViewModel, T> sort) where T : IComparable<T>
        {
            foreach (var subject in Groups.SelectMany(g => g.AssignedSubjects.Cast<SubjectSamplingViewModel>()).ToList())
            {
                Unassign(subject);
            }
            short priority = 0;
            int count = 0;
            // The subjects were unassigned above, which set them back to Continuous, so they
            // become candidates again here unless their state makes them unmovable.
            foreach (var subject in _subjects.OrderBy(sort).Where(subject => subject.SamplingMethod == SamplingTypeID.Continuous && Moveable(subject)))
            {
                subject.PriorityIndex = priority;
                subject.SamplingMethod = SamplingType;

                count++;
                // Example: with a GroupSize of 3, two groups and 7 candidates, the first 3 go to
                // index 0 and the next 3 to index 1. The loop then breaks, and the seventh subject
                // stays on continuous sampling.
                if (count >= GroupSize)
                {
                    count = 0;
                    priority++;

                    if (priority >= Groups.Count)
                    {
                        break;
                    }
                }

            }
            UpdateLongestPrePost();
        }
        /// <summary>
        /// Subjects that are InProgress or Producing stay where they are during auto-assignment.
        /// </summary>
        public Boolean Moveable(SubjectSamplingViewModel subject)
        {
            Boolean result = true;
            if ((subject.SamplingState == SamplingStateEnum.InProgress) ||
                (subject.SamplingState == SamplingStateEnum.InProgress) ||
                (subject.SamplingState == SamplingStateEnum.Producing))
            {
                result = false;
            }
            return result;
        }

        public DelegateCommand UnassignAllSubjectsCommand { get; set; }

        private void UnassignAllSubjects()
        {
            if (!_userInterface.ConfirmAction("Are you sure you want to unassign all subjects?", "Unassign All Subjects"))
                return;

            foreach (var subject in Groups.SelectMany(g => g.AssignedSubjects.Cast<SubjectSamplingViewModel>()).ToList())
            {
                Unassign(subject);
            }
        }

        /// <summary>
        /// Sets the subject back to continuous sampling, so live filtering drops it from its group
        /// and shows it in the unassigned list if it is enabled.
        /// </summary>
        private void Unassign(SubjectSamplingViewModel subject)
        {
            subject.SamplingMethod = SamplingTypeID.Continuous;
            subject.PriorityIndex = 0;
        }

        /// <summary>
        /// A null target unassigns all of the given subjects. Otherwise only as many as fit in the
        /// group's free slots are moved, in list order.
        /// </summary>
        public void AssignToGroup(IList<SubjectSamplingViewModel> subjects, SamplingGroup targetGroup)
        {
            IEnumerable<SubjectSamplingViewModel> subjectsToGroup;
            if (targetGroup != null)
            {
                // Example: with a GroupSize of 4 and 3 subjects already in the group, only the
                // first subject passed in is moved; a full group takes none.
                subjectsToGroup = subjects.Take(GroupSize - targetGroup.AssignedSubjects.Count);
            }
            else
            {
                subjectsToGroup = subjects;
            }
            foreach (var subject in subjectsToGroup)
            {
                if (targetGroup == null)
                {
                    Unassign(subject);
                }
                else
                {
                    subject.SamplingMethod = SamplingType;
                    subject.PriorityIndex = (short)(targetGroup.OneBasedGroupIndex - 1);
                }
            }

            UpdateLongestPrePost();
        }

        /// <summary>
        /// Fetches the longest pre- and post-sample times for this schedule's subjects and raises
        /// Interval when the new minimum exceeds it.
        /// </summary>
        public void UpdateLongestPrePost()
        {
            IList<long> subjectIds = _subjects
                .Where(subject => subject.SamplingMethod == SamplingType)
                .Select(subject => subject.Subject.SubjectId).ToList();
            _longestPresample = _samplingManager.GetScheduleLongestPresample(subjectIds);
            _longestPostsample = _samplingManager.GetScheduleLongestPostsample(subjectIds);
            OnPropertyChanged(() => MaximumDuration);
            OnPropertyChanged(() => MinimumInterval);
            if (Interval < MinimumInterval)
            {
                // This goes through the Interval setter, which also rebuilds the groups; that
                // setter's minimum check always passes here.
                Interval = MinimumInterval;
            }
            GarrezoLogger.InfoFormat("ScheduledSamplingViewModel.UpdateLongestPrePost: Schedule={0} _longestPresample={1} _longestPostsample={2}",
                SamplingType, _longestPresample, _longestPostsample);
        }
        
        public DateTime NextIntervalTime
        {
            get { return _nextIntervalTime; }
            // Only NextIntervalString is raised, because that formatted text is the value that
            // changes for display.
            private set
            {
                if (value == _nextIntervalTime)
                    return;

                _nextIntervalTime = value;
                OnPropertyChanged(() => NextIntervalString);
            }
        }

        public string NextIntervalString
        {
            get
            {
                if (NextIntervalTime == DateTime.MaxValue)
                    return "";

                // The stored time is converted to local time and shown as the current culture's
                // long time pattern followed by its short date pattern.
                DateTime localTime = NextIntervalTime.ToLocalTime();
                return String.Format("{0}  {1}",
                    localTime.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern),
                    localTime.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern));
            }
        }
    }
}
