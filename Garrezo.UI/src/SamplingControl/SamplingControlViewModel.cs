/*
 * Coordinates the sampling control screen. SyncWithCurrentExperiment builds one
 * SubjectSamplingViewModel per subject of the current experiment, plus the All, Schedule1,
 * Schedule2 and hardware notification view models that share that list. Sampling state events from
 * the sampling manager are marshalled onto the dispatcher captured during the sync and refresh
 * every child model. Property changes in the children mark the experiment as changed and refresh
 * their siblings. The two schedules' maximum group sizes are recomputed from the continuous
 * sampling count and both group sizes, and battery and alarm updates are routed to the matching
 * subject.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using Garrezo.Objects;
using Garrezo.SamplingManager;
using System.Linq;

namespace Garrezo.UI.SamplingControl
{
    public class SamplingControlViewModel : NotifyPropertyChangedViewModel, IRequestClose, ISamplingCountRestrictions
    {
        public event EventHandler<RequestCloseEventArgs> RequestClose;

        private readonly ISubjectSetupLauncher _subjectSetupLauncher;
        private Dispatcher _dispatcher;

        private List<SubjectSamplingViewModel> _subjectViewModels;


        /// <summary>
        /// Registers the handlers on the shared sampling manager and installs this instance as its
        /// state retriever, so the manager's readiness queries are answered from this view model's
        /// children.
        /// </summary>
        public SamplingControlViewModel( ISubjectSetupLauncher subjectSetupLauncher )
        {
            _subjectSetupLauncher = subjectSetupLauncher;
            ISamplingManager samplingManager = SamplingManagerInstance.SamplingManager;
            samplingManager.SamplingStateEventHandler += SamplingManagerOnSamplingStateEventHandler;
            SamplingControlUIStateRetriever stateRetriever = new SamplingControlUIStateRetriever( this );
            samplingManager.SamplingControlStateRetriever = stateRetriever;
            // Runs on the thread that raised the event, with no dispatch. It is ignored until the
            // subject models exist.
            samplingManager.AlarmInfoChanged += (sender, args) => UpdateAllAlarms(args.AlarmInfo);
        }

        /// <summary>
        /// State events are ignored until a sync with samplings has captured a dispatcher. Events
        /// from another thread are queued with BeginInvoke, so the raising thread does not wait for
        /// the UI refresh.
        /// </summary>
        private void SamplingManagerOnSamplingStateEventHandler(object sender, SamplingStateEventArgs samplingStateEventArgs)
        {
            if (_dispatcher == null)
            {
                return;
            }

            if (_dispatcher.CheckAccess())
            {
                UpdateSubjects();
            }
            else
            {
                _dispatcher.BeginInvoke(new Action(UpdateSubjects));
            }
        }

        /// <summary>
        /// Refreshes each subject's state first, then the schedule limits, the schedules' running
        /// and can-run flags, and finally the All view's continuous count, so later steps see the
        /// updated subject states.
        /// </summary>
        private void UpdateSubjects()
        {
            if (_subjectViewModels != null)
            {
                foreach (SubjectSamplingViewModel viewModel in _subjectViewModels)
                {
                    viewModel.UpdateSamplingState();
                }

                // Relies on Schedule1 and Schedule2 being set whenever _subjectViewModels is,
                // which SyncWithCurrentExperiment does in one pass.
                ApplySubjectSamplingLimits();
            }

            if (Schedule1 != null)
            {
                Schedule1.UpdateIsRunning();
                Schedule1.UpdateCanRun();
            }
            if (Schedule2 != null)
            {
                Schedule2.UpdateIsRunning();
                Schedule2.UpdateCanRun();
            }
            if (All != null)
            {
                int currentContinuousSamplingCount = GetContinuousSamplingCount();
                All.CurrentContinuousSamplingCount = currentContinuousSamplingCount;
                All.UpdateAllSamplingInformation();
            }

        }

        /// <summary>
        /// With no experiment or no samplings, every child model is dropped. Otherwise all of them
        /// are rebuilt, and a new HardwareNotificationViewModel starts with an empty list. Both
        /// branches end with a sampling manager refresh and a change notification.
        /// </summary>
        public void SyncWithCurrentExperiment()
        {
            if (Experiment.CurrExperiment == null || 
                Experiment.CurrExperiment.Samplings.Count == 0)
            {
                _subjectViewModels = null;
                All = null;
                Schedule1 = null;
                Schedule2 = null;
                HardwareNotification = null;
                IsExperimentEmpty = false;
            }
            else
            {
                // CurrentDispatcher belongs to the calling thread, so this method must run on the
                // UI thread for later BeginInvoke calls to reach the UI.
                _dispatcher = Dispatcher.CurrentDispatcher;

                // ToList runs the whole projection before the assignment, so each lambda still
                // sees the previous list and can copy selection from it.
                _subjectViewModels =
                    Experiment.CurrExperiment.Subjects.Select(o => CreateSubjectSamplingViewModel(o, _subjectViewModels))
                        .ToList();

                All = new AllSamplingViewModel(_subjectViewModels, SamplingManagerInstance.SamplingManager, this);

                Schedule1 = CreateScheduledSamplingViewModel(SamplingTypeID.Schedule1);

                Schedule2 = CreateScheduledSamplingViewModel(SamplingTypeID.Schedule2);

                HardwareNotification = new HardwareNotificationViewModel(SamplingManagerInstance.SamplingManager);
                // The experiment counts as empty when none of its subjects is enabled, even if it
                // has subjects.
                IsExperimentEmpty = Experiment.CurrExperiment.Subjects.Count(s => s.IsEnabled()) == 0;
                ApplySubjectSamplingLimits();
            }

            SamplingManagerInstance.SamplingManager.Refresh();
            OnPropertyChanged();
        }

        /// <summary>
        /// Single requires exactly one sampling with this id in the current experiment.
        /// </summary>
        private ScheduledSamplingViewModel CreateScheduledSamplingViewModel( SamplingTypeID samplingTypeID )
        {
            var model = new ScheduledSamplingViewModel(
                Experiment.CurrExperiment.Samplings.Single(s => s.SamplingId == samplingTypeID),
                _subjectViewModels,
                SamplingManagerInstance.SamplingManager,
                new WpfUserInterface());

            // A group size change can alter the other schedule's limit, so both limits are
            // recomputed and the experiment is marked as changed.
            model.PropertyChanged += (sender, args) =>
                {
                    if (args.PropertyName == "GroupSize")
                    {
                        Experiment.CurrExperiment.HasChanges = true;
                        ApplySubjectSamplingLimits();
                    }
                };

            return model;
        }

        /// <summary>
        /// Both schedules receive the same three inputs: the number of continuous subjects
        /// currently sampling and each schedule's group size.
        /// </summary>
        private void ApplySubjectSamplingLimits()
        {
            var countOfContinuousSampling = GetContinuousSamplingCount();
            Schedule1.UpdateMaxGroupSize(countOfContinuousSampling, Schedule1.GroupSize, Schedule2.GroupSize);
            Schedule2.UpdateMaxGroupSize(countOfContinuousSampling, Schedule1.GroupSize, Schedule2.GroupSize);
        }

        public bool AreAnySubjectsContinuous()
        {
            return CanStartContinuousSamplingCount() > 0;
        }

        /// <summary>
        /// Counts continuous subjects that are not sampling, meaning those that could still be
        /// started.
        /// </summary>
        private int CanStartContinuousSamplingCount()
        {
            return _subjectViewModels.Count(s => s.SamplingMethod == SamplingTypeID.Continuous && s.SamplingState == SamplingStateEnum.NotSampling);
        }

        /// <summary>
        /// Counts enabled continuous subjects in any state other than NotSampling or Unable.
        /// Example: three enabled continuous subjects, in NotSampling, Unable and one other state,
        /// give 1.
        /// </summary>
        private int GetContinuousSamplingCount()
        {
            if (_subjectViewModels == null)
            {
                return 0;
            }
            return
                _subjectViewModels.Count(s => s.SamplingMethod == SamplingTypeID.Continuous &&
                                              (s.SamplingState != SamplingStateEnum.NotSampling && 
                                              s.SamplingState != SamplingStateEnum.Unable)
                                              && s.Subject.IsEnabled());
        }

        /// <summary>
        /// Shows an error and returns true when starting this many more subjects would pass the
        /// system limit; a false result means the start may go ahead.
        /// </summary>
        public bool AlertToSubjectLimitExceeded(int additionalSubjectsToStartSampling)
        {
            if (SamplingManagerInstance.SamplingManager.WillSubjectLimitBeExeeded(additionalSubjectsToStartSampling))
            {
                MessageBox.Show(String.Format("A maximum of {0} subjects can be sampled at once.", SamplingManagerInstance.SamplingManager.SystemSubjectLimit), "Error");
                return true;
            }
            return false;
        }
        /// <summary>
        /// A fresh model is made on every sync. Only IsSelected is carried over, from the old model
        /// with the same SubjectId; a subject without an earlier model starts with the default.
        /// </summary>
        private SubjectSamplingViewModel CreateSubjectSamplingViewModel( Subject s, IEnumerable<SubjectSamplingViewModel> previousSubjectViewModels )
        {
            var model = new SubjectSamplingViewModel( s, SamplingManagerInstance.SamplingManager, _subjectSetupLauncher, this );

            var previousModel = previousSubjectViewModels == null ? null : previousSubjectViewModels.FirstOrDefault( o => o.Subject.SubjectId == s.SubjectId );
            if ( previousModel != null )
            {
                model.IsSelected = previousModel.IsSelected;
            }

            // A change of SamplingMethod or PriorityIndex marks the experiment as changed and
            // refreshes the All summary and both schedules' running flags; group size limits are
            // not recomputed here.
            model.PropertyChanged += ( sender, args ) =>
            {
                if ( args.PropertyName == "SamplingMethod" || args.PropertyName == "PriorityIndex" )
                {
                    Experiment.CurrExperiment.HasChanges = true;
                    if ( All != null )
                    {
                        All.UpdateAllSamplingInformation();
                    }
                    if ( Schedule1 != null )
                    {
                        Schedule1.UpdateIsRunning();
                    }
                    if ( Schedule2 != null )
                    {
                        Schedule2.UpdateIsRunning();
                    }
                }
            };

            return model;
        }

        public bool IsExperimentEmpty { get; private set; }

        public int SelectedTabIndex { get; set; }
        public AllSamplingViewModel All { get; private set; }
        public ScheduledSamplingViewModel Schedule1 { get; private set; }
        public ScheduledSamplingViewModel Schedule2 { get; private set; }
        public HardwareNotificationViewModel HardwareNotification { get; private set; }

        /// <summary>
        /// Raises RequestClose with the given dialog result and does nothing when no one is
        /// subscribed.
        /// </summary>
        public void DoRequestClose(bool? result)
        {
            if (RequestClose != null)
            {
                RequestClose(this, new RequestCloseEventArgs { DialogResult = result });
            }
        }

        public void UpdateBatteryVoltage(Subject subject, SubjectChannel channel, float value)
        {
            //find subject with ID
            SubjectSamplingViewModel subjectWithID = _subjectViewModels.Find(s => s.Id == subject.SubjectId);

            // update it...
            subjectWithID.SetBatteryVoltage(channel, value);
        }

        public void UpdateBatteryOnTime(Subject subject, SubjectChannel channel, float value)
        {
            //find subject with ID
            SubjectSamplingViewModel subjectWithID = _subjectViewModels.Find(s => s.Id == subject.SubjectId);

            //update batteryOnTime
            subjectWithID.SetBatteryOnTime(channel, value);
        }

        /// <summary>
        /// Every subject's alarms are cleared first, so any alarm not in the new info ends up
        /// cleared.
        /// </summary>
        private void UpdateAllAlarms(BindableAlarmInfo alarmInfo)
        {
            if (_subjectViewModels == null)
            {
                return;
            }

            foreach (SubjectSamplingViewModel viewModel in _subjectViewModels)
            {
                viewModel.ClearAlarms();
            }

            // Flattens all channels in subject order and then channel order, and value.Channel
            // indexes this sequence. Example: with subjects of 2 and 3 channels, index 3 is the
            // second subject's second channel. The query is deferred, so each ElementAt enumerates
            // it again.
            var enabledSubjectChannels = Experiment.CurrExperiment.Subjects.SelectMany(
                subject => subject.Channels,
                (subject, channel) => new { subject, channel });

            foreach (AlarmValue value in alarmInfo.AlarmValues)
            {
                if (value.Enabled)
                {
                    var subjectChannel = enabledSubjectChannels.ElementAt(value.Channel);
                    UpdateAlarm(subjectChannel.subject, subjectChannel.channel, value);
                }
            }
        }

        /// <summary>
        /// Matches the view model by Id against the subject's SubjectId, in the same way as the
        /// battery updates.
        /// </summary>
        public void UpdateAlarm(Subject subject, SubjectChannel channel, AlarmValue value)
        {
            //find subject with ID
            SubjectSamplingViewModel subjectWithID = _subjectViewModels.Find(s => s.Id == subject.SubjectId);

            subjectWithID.SetAlarm(channel, value);
        }
    }
    
}
