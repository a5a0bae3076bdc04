using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using EVRALIX.Common.Zalsavio;
using EVRALIX.ZalsavioEngine;
using Garrezo.Logger;
using Garrezo.Objects;
using Sampling;

namespace Garrezo.SamplingManager
{
    /// <summary>
    /// The process-wide sampling manager: drives the Zalsavio engine for the subjects of the
    /// current experiment, continuous (StartSubjects) and scheduled (StartSchedule, one
    /// SamplingScheduler per schedule), and hands the data on as ExperimentPackets per subject.
    /// The host acquires while anything samples and goes idle when nothing does.
    /// </summary>
    public class SamplingManagerInstance : ISamplingManager
    {
        /// <summary>The engine hands data out on a 100 ms grid: ten packets per second.</summary>
        private const long PacketsPerSecond = 10;

        /// <summary>The scheduler expects a Tick at most five seconds apart.</summary>
        private const int TickMilliseconds = 1000;

        private static readonly object InstanceLock = new object();
        private static SamplingManagerInstance _samplingManager;

        private readonly object _sync = new object();
        private readonly Dictionary<SamplingTypeID, SamplingScheduler> _schedulers = new Dictionary<SamplingTypeID, SamplingScheduler>();
        private readonly Dictionary<SamplingTypeID, DateTime> _nextScheduledIntervalStartTimes = new Dictionary<SamplingTypeID, DateTime>();
        private readonly List<long> _continuousSubjects = new List<long>();
        private readonly HashSet<long> _activeWindowSubjects = new HashSet<long>();
        private readonly HashSet<Tuple<Guid, long>> _disconnectedSources = new HashSet<Tuple<Guid, long>>();
        private readonly Queue<ExperimentPacket> _packets = new Queue<ExperimentPacket>();
        private readonly Queue<ZalsavioEngineEventArgs> _zalsavioEvents = new Queue<ZalsavioEngineEventArgs>();
        private readonly Queue<SamplingManagerEventArgs> _events = new Queue<SamplingManagerEventArgs>();

        private IZalsavioEngine _zalsavioEngine;
        private Experiment _experiment;
        private IDravadexAcquire _dravadexAcquire;
        private Timer _tickTimer;
        private bool _acquiring;
        private bool _videoStarted;

        public event EventHandler<SamplingStateEventArgs> SamplingStateEventHandler;

        public event EventHandler<SamplingManagerEventArgs> ZalsavioEngineEventHandler;

        public event EventHandler<BindableAlarmInfoEventArgs> AlarmInfoChanged;

        /// <summary>Raised whenever a schedule's next interval start time changes.</summary>
        public event EventHandler NextScheduleIntervalsChanged;

        /// <summary>The single sampling manager, created on first use.</summary>
        public static SamplingManagerInstance SamplingManager
        {
            get
            {
                lock (InstanceLock)
                {
                    if (_samplingManager == null)
                        _samplingManager = new SamplingManagerInstance();
                    return _samplingManager;
                }
            }
        }

        /// <summary>Terminates the single sampling manager; the next use creates a new one.</summary>
        public static void DestroySamplingManager()
        {
            lock (InstanceLock)
            {
                if (_samplingManager != null)
                    _samplingManager.Dispose();
                _samplingManager = null;
            }
        }

        public int SystemSubjectLimit { get; private set; }

        public IntPtr WindowHandle { get; private set; }

        public ISelectedSubjectProvider SelectedSubjectProvider { get; set; }

        public ISamplingControlStateRetriever SamplingControlStateRetriever { get; set; }

        public long AggRate
        {
            get { return PacketsPerSecond; }
        }

        public bool GlobalVideoSave { get; set; }

        public bool Init(int maxSystemSubjectLimit, Experiment experiment, IntPtr handle, IDravadexAcquire dravadexAcquire)
        {
            lock (_sync)
            {
                try
                {
                    SystemSubjectLimit = maxSystemSubjectLimit;
                    _experiment = experiment;
                    WindowHandle = handle;
                    _dravadexAcquire = dravadexAcquire;
                    if (_zalsavioEngine == null)
                        _zalsavioEngine = new ZalsavioEngine(OnZalsavioEngineEvent);

                    SubjectRegistry.Instance.Initialize(_zalsavioEngine);
                    _schedulers.Clear();
                    foreach (var type in new[] { SamplingTypeID.Schedule1, SamplingTypeID.Schedule2 })
                    {
                        _schedulers[type] = new SamplingScheduler(experiment, _zalsavioEngine, type, OnSchedulerEvent);
                        _nextScheduledIntervalStartTimes[type] = DateTime.MaxValue;
                    }

                    if (_tickTimer != null)
                        _tickTimer.Dispose();
                    _tickTimer = new Timer(OnTick, null, TickMilliseconds, TickMilliseconds);
                    if (experiment != null)
                        SamplingHelpers.SetSubjectsSamplingState(experiment, experiment.Subjects.Select(s => s.SubjectId).ToList(), SamplingStateEnum.NotSampling, _zalsavioEngine);
                    return true;
                }
                catch (Exception e)
                {
                    GarrezoLogger.ErrorFormat("SamplingManager.Init: {0}", e);
                    return false;
                }
            }
        }

        public void Term()
        {
            lock (_sync)
            {
                if (_tickTimer != null)
                {
                    _tickTimer.Dispose();
                    _tickTimer = null;
                }

                if (_zalsavioEngine != null)
                {
                    StopAll();
                    // Cleared first: the events of devices that disconnect while their plug-ins are
                    // disposed find no engine here, so they do not create the units anew.
                    var engine = _zalsavioEngine;
                    _zalsavioEngine = null;
                    engine.Dispose();
                }

                _schedulers.Clear();
                _packets.Clear();
                _experiment = null;
                _dravadexAcquire = null;
            }
        }

        public void Dispose()
        {
            Term();
        }

        /// <summary>
        /// Puts each schedule's interval, duration and subject limit back to the experiment's
        /// defaults, except a schedule that has subjects assigned (the sampling control says so).
        /// </summary>
        public void SetDefaultConfiguration()
        {
            lock (_sync)
            {
                if (_experiment == null)
                    return;

                var defaults = new SamplingConfigSection();
                defaults.LoadDefaults();
                foreach (var sampling in defaults.Samplings)
                {
                    if (AreAnySubjectsAssigned(sampling.SamplingId))
                        continue;

                    var current = _experiment.Samplings.FirstOrDefault(s => s.SamplingId == sampling.SamplingId);
                    if (current == null)
                    {
                        _experiment.Samplings.Add(sampling);
                        continue;
                    }

                    current.Interval = sampling.Interval;
                    current.Duration = sampling.Duration;
                    current.MaxNumSubjects = sampling.MaxNumSubjects;
                }
            }
        }

        public void GetZalsavioConfigurationReport(Guid zalsavioId, Stream report)
        {
            _zalsavioEngine.Configuration.ExportConfiguration(zalsavioId, report);
        }

        public void StopAll()
        {
            lock (_sync)
            {
                foreach (var type in _schedulers.Keys.ToList())
                    StopSchedule(type);
                if (_continuousSubjects.Count > 0)
                    StopSubjects(_continuousSubjects.ToList());
                if (_zalsavioEngine != null)
                    _zalsavioEngine.SamplingEngine.StopAll();
                GoIdleIfNothingSamples();
            }
        }

        public bool ExperimentPathValid()
        {
            return _experiment != null && !string.IsNullOrEmpty(_experiment.ExperimentFilePath)
                   && Directory.Exists(_experiment.ExperimentFolder)
                   && Experiment.IsExperimentFolderValid(_experiment.ExperimentFilePath, true) == 0;
        }

        public bool StartSubjects(IList<long> subjects)
        {
            lock (_sync)
            {
                var toStart = subjects.Where(id => !_continuousSubjects.Contains(id)).ToList();
                if (toStart.Count == 0)
                    return true;

                if (WillSubjectLimitBeExeeded(toStart.Count))
                {
                    RaiseEvent(new SamplingManagerEventArgs(DateTime.UtcNow, SamplingManagerEventType.General, SamplingManagerSeverity.Error,
                        string.Format("A maximum of {0} subjects can be sampled at once.", SystemSubjectLimit)));
                    return false;
                }

                if (!TransitionToAcquire())
                    return false;

                if (!SamplingHelpers.StartExperimentSampling(_experiment, _zalsavioEngine, toStart, null))
                {
                    GoIdleIfNothingSamples();
                    return false;
                }

                _continuousSubjects.AddRange(toStart);
                if (_dravadexAcquire != null)
                    _dravadexAcquire.UpdateGroupData(toStart, true);
                return true;
            }
        }

        public bool StopSubjects(IList<long> subjects)
        {
            lock (_sync)
            {
                var toStop = subjects.Where(id => _continuousSubjects.Contains(id)).ToList();
                if (toStop.Count == 0)
                    return true;

                bool stopped = SamplingHelpers.StopExperimentSampling(_experiment, _zalsavioEngine, toStop);
                _continuousSubjects.RemoveAll(toStop.Contains);
                if (_dravadexAcquire != null)
                    _dravadexAcquire.UpdateGroupData(toStop, false);
                GoIdleIfNothingSamples();
                return stopped;
            }
        }

        public bool StartSchedule(SamplingTypeID scheduleType)
        {
            lock (_sync)
            {
                SamplingScheduler scheduler;
                if (!_schedulers.TryGetValue(scheduleType, out scheduler))
                    return false;
                if (scheduler.IsRunning())
                    return true;

                if (!TransitionToAcquire())
                    return false;

                if (!scheduler.TryBuildGroups())
                {
                    GoIdleIfNothingSamples();
                    return false;
                }

                RaiseSamplingStateEvent(new SamplingStateEventArgs
                {
                    Type = scheduleType == SamplingTypeID.Schedule1 ? SamplingStateEventArgs.SamplingStateEventType.Schedule1On : SamplingStateEventArgs.SamplingStateEventType.Schedule2On
                });
                TickSchedules();
                return true;
            }
        }

        public void StopSchedule(SamplingTypeID scheduleType)
        {
            lock (_sync)
            {
                SamplingScheduler scheduler;
                if (!_schedulers.TryGetValue(scheduleType, out scheduler) || !scheduler.IsRunning())
                    return;

                var subjectIds = scheduler.GetSubjectIds();
                scheduler.Stop();
                var endedWindows = subjectIds.Where(_activeWindowSubjects.Contains).ToList();
                _activeWindowSubjects.ExceptWith(endedWindows);
                if (endedWindows.Count > 0 && _dravadexAcquire != null)
                    _dravadexAcquire.UpdateGroupData(endedWindows, false);

                RaiseSamplingStateEvent(new SamplingStateEventArgs
                {
                    Type = scheduleType == SamplingTypeID.Schedule1 ? SamplingStateEventArgs.SamplingStateEventType.Schedule1Off : SamplingStateEventArgs.SamplingStateEventType.Schedule2Off
                });
                GoIdleIfNothingSamples();
            }
        }

        public bool IsScheduleSamplingInProgress(SamplingTypeID scheduleType)
        {
            SamplingScheduler scheduler;
            return _schedulers.TryGetValue(scheduleType, out scheduler) && scheduler.IsRunning();
        }

        /// <summary>
        /// Whether the schedule has subjects: the sampling control answers when it is shown, else
        /// the experiment's subjects do.
        /// </summary>
        public bool AreAnySubjectsAssigned(SamplingTypeID scheduleType)
        {
            if (SamplingControlStateRetriever != null)
                return SamplingControlStateRetriever.AreAnySubjectsAssigned(scheduleType);
            return _experiment != null && _experiment.Subjects.Any(s => s.SamplingId == scheduleType);
        }

        public DateTime GetNextScheduledIntervalStartTime(SamplingTypeID scheduleType)
        {
            DateTime time;
            return _nextScheduledIntervalStartTimes.TryGetValue(scheduleType, out time) ? time : DateTime.MaxValue;
        }

        public void SetNextScheduledIntervalStartTime(SamplingTypeID scheduleType, DateTime startTime)
        {
            _nextScheduledIntervalStartTimes[scheduleType] = startTime;
            var handler = NextScheduleIntervalsChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public long GetScheduleLongestPresample(IList<long> subjectIds)
        {
            return SamplingHelpers.GetMaxPreSampleSeconds(_experiment, _zalsavioEngine, subjectIds);
        }

        public long GetScheduleLongestPostsample(IList<long> subjectIds)
        {
            return SamplingHelpers.GetMaxPostSampleSeconds(_experiment, _zalsavioEngine, subjectIds);
        }

        public bool WillSubjectLimitBeExeeded(int additionalSubjectsToStartSampling)
        {
            int sampling = _continuousSubjects.Count
                           + _schedulers.Values.Where(s => s.IsRunning()).Sum(s => s.GetSubjectIds().Count);
            return sampling + additionalSubjectsToStartSampling > SystemSubjectLimit;
        }

        /// <summary>
        /// The next packet of subject data: one timestamp of the engine's data, with the channels
        /// of every subject that samples at that time (continuous, or inside its schedule window).
        /// Null when there is none.
        /// </summary>
        public ExperimentPacket GetData()
        {
            lock (_sync)
            {
                if (_packets.Count == 0 && _zalsavioEngine != null && _experiment != null)
                {
                    var batch = _zalsavioEngine.SamplingEngine.GetData();
                    if (batch != null)
                    {
                        var channelMap = BuildChannelMap();
                        foreach (var applicationPacket in batch)
                        {
                            var packet = ToExperimentPacket(applicationPacket, channelMap);
                            if (packet.ExperimentSubjectPackets.Count > 0)
                                _packets.Enqueue(packet);
                        }
                    }
                }

                return _packets.Count > 0 ? _packets.Dequeue() : null;
            }
        }

        public void FlushZalsavioEngineQueue()
        {
            lock (_sync)
            {
                _packets.Clear();
                if (_zalsavioEngine != null)
                    _zalsavioEngine.SamplingEngine.GetData();
            }
        }

        public ZalsavioEngineEventArgs GetZalsavioEvent()
        {
            lock (_zalsavioEvents)
                return _zalsavioEvents.Count > 0 ? _zalsavioEvents.Dequeue() : null;
        }

        public SamplingManagerEventArgs GetEvent()
        {
            lock (_events)
                return _events.Count > 0 ? _events.Dequeue() : null;
        }

        public bool OpenConfig(Guid zalsavioId)
        {
            bool changed = _zalsavioEngine.Configuration.OpenUi(zalsavioId);
            Refresh();
            return changed;
        }

        public bool OpenDiagnosticsUI(Guid zalsavioId)
        {
            _zalsavioEngine.Configuration.OpenDiagnosticsUi(zalsavioId);
            return true;
        }

        public IEnumerable<IZalsavioDescriptor> EnumerateAvailableFahis()
        {
            return _zalsavioEngine.EnumerateAvailableFahis();
        }

        public IEnumerable<ZalsavioDataSource> EnumerateConfiguredDataSources(Guid zalsavioId)
        {
            return _zalsavioEngine.Configuration.EnumerateConfiguredDataSources(zalsavioId);
        }

        public IList<IZalsavioSignalType> AvailableSignalTypes()
        {
            return _zalsavioEngine.AvailableSignalTypes;
        }

        /// <summary>Reads the engine's sources again and revalidates every subject's state.</summary>
        public void Refresh()
        {
            lock (_sync)
            {
                if (_zalsavioEngine == null || _experiment == null)
                    return;

                if (!_acquiring)
                    SubjectRegistry.Instance.Initialize(_zalsavioEngine);
                foreach (var subject in _experiment.Subjects)
                    SamplingHelpers.RefreshSubjectSamplingState(subject, _zalsavioEngine);
            }

            RaiseSamplingStateEvent(new SamplingStateEventArgs { Type = SamplingStateEventArgs.SamplingStateEventType.SubjectStateChange });
        }

        public void RaiseSamplingStateEvent(SamplingStateEventArgs args)
        {
            var handler = SamplingStateEventHandler;
            if (handler != null)
                handler(this, args);
        }

        /// <summary>
        /// A subject's hardware is disconnected when one of its enabled channels is on a Zalsavio
        /// the engine no longer lists, or on a source the engine reported disconnected.
        /// </summary>
        public bool IsSubjectHardwareDisconnected(Subject subject)
        {
            if (_zalsavioEngine == null)
                return true;

            var available = _zalsavioEngine.EnumerateAvailableFahis().Select(d => d.ZalsavioId).ToList();
            foreach (var channel in subject.Channels.Where(c => c.IsEnabled && c.HardwareChannelIdentifier != null))
            {
                var id = channel.HardwareChannelIdentifier;
                if (id.ZalsavioId == Guid.Empty)
                    continue;
                if (!available.Contains(id.ZalsavioId))
                    return true;
                lock (_disconnectedSources)
                {
                    if (_disconnectedSources.Contains(Tuple.Create(id.ZalsavioId, id.SourceId)))
                        return true;
                }
            }

            return false;
        }

        private bool TransitionToAcquire()
        {
            if (_acquiring)
                return true;
            if (_zalsavioEngine == null || _experiment == null)
                return false;
            if (_dravadexAcquire != null && !_dravadexAcquire.TransitionToAcquire())
                return false;

            _acquiring = true;
            if (GlobalVideoSave && _dravadexAcquire != null && _dravadexAcquire.VerifyVideoConfiguration())
            {
                _dravadexAcquire.StartVideo();
                _videoStarted = true;
            }
            return true;
        }

        /// <summary>
        /// When no subject samples and no schedule runs, the engine stops, the reservations start
        /// again from zero and the host goes idle.
        /// </summary>
        private void GoIdleIfNothingSamples()
        {
            if (!_acquiring || _continuousSubjects.Count > 0 || _schedulers.Values.Any(s => s.IsRunning()))
                return;

            _acquiring = false;
            if (_zalsavioEngine != null)
            {
                _zalsavioEngine.SamplingEngine.StopAll();
                SubjectRegistry.Instance.Initialize(_zalsavioEngine);
            }

            if (_dravadexAcquire != null)
            {
                if (_videoStarted)
                    _dravadexAcquire.StopVideo();
                _dravadexAcquire.TransitionToIdle();
            }
            _videoStarted = false;
        }

        private void OnTick(object state)
        {
            try
            {
                lock (_sync)
                {
                    if (_tickTimer != null)
                        TickSchedules();
                }
            }
            catch (Exception e)
            {
                GarrezoLogger.ErrorFormat("SamplingManager tick: {0}", e);
            }
        }

        /// <summary>
        /// Lets each running schedule start its windows, and follows its subjects into and out of
        /// their windows: the host is told which group starts or stops, and their states change.
        /// </summary>
        private void TickSchedules()
        {
            var now = DateTime.UtcNow;
            foreach (var scheduler in _schedulers.Values.Where(s => s.IsRunning()))
            {
                scheduler.Tick();
                if (_dravadexAcquire != null)
                    _dravadexAcquire.CheckForOverdueScheduledLoggingIntervals();

                var subjectIds = scheduler.GetSubjectIds();
                var started = subjectIds.Where(id => scheduler.IsSubjectActiveAt(id, now) && !_activeWindowSubjects.Contains(id)).ToList();
                var ended = subjectIds.Where(id => !scheduler.IsSubjectActiveAt(id, now) && _activeWindowSubjects.Contains(id)).ToList();
                if (started.Count > 0)
                {
                    _activeWindowSubjects.UnionWith(started);
                    if (_dravadexAcquire != null)
                        _dravadexAcquire.UpdateGroupData(started, true);
                    SamplingHelpers.SetSubjectsSamplingState(_experiment, started, SamplingStateEnum.InProgress, _zalsavioEngine);
                }

                if (ended.Count > 0)
                {
                    _activeWindowSubjects.ExceptWith(ended);
                    if (_dravadexAcquire != null)
                        _dravadexAcquire.UpdateGroupData(ended, false);
                    SamplingHelpers.SetSubjectsSamplingState(_experiment, ended, SamplingStateEnum.NotSampling, _zalsavioEngine);
                }
            }
        }

        /// <summary>Hardware channel (Zalsavio, source, channel index) to subject and subject channel.</summary>
        private Dictionary<HardwareChannelIdInfo, Tuple<Subject, long>> BuildChannelMap()
        {
            var map = new Dictionary<HardwareChannelIdInfo, Tuple<Subject, long>>();
            foreach (var subject in _experiment.Subjects)
            {
                foreach (var channel in subject.Channels.Where(c => c.IsEnabled && c.HardwareChannelIdentifier != null))
                    map[channel.HardwareChannelIdentifier] = Tuple.Create(subject, channel.SubjectChannelId);
            }
            return map;
        }

        private bool IsSubjectSamplingAt(Subject subject, DateTime time)
        {
            if (_continuousSubjects.Contains(subject.SubjectId))
                return true;

            SamplingScheduler scheduler;
            return _schedulers.TryGetValue(subject.SamplingId, out scheduler) && scheduler.IsRunning()
                   && scheduler.IsSubjectActiveAt(subject.SubjectId, time);
        }

        private ExperimentPacket ToExperimentPacket(IAcqApplicationPacket applicationPacket, Dictionary<HardwareChannelIdInfo, Tuple<Subject, long>> channelMap)
        {
            var packet = new ExperimentPacket(applicationPacket.TimeStamp);
            var subjectPackets = new Dictionary<long, ExperimentSubjectPacket>();
            foreach (var source in applicationPacket.Sources)
            {
                foreach (var channel in source.Channels)
                {
                    Tuple<Subject, long> target;
                    if (!channelMap.TryGetValue(new HardwareChannelIdInfo(source.ZalsavioId, source.DataSourceIndex, channel.ChannelIndex), out target))
                        continue;
                    if (!IsSubjectSamplingAt(target.Item1, applicationPacket.TimeStamp))
                        continue;

                    ExperimentSubjectPacket subjectPacket;
                    if (!subjectPackets.TryGetValue(target.Item1.SubjectId, out subjectPacket))
                    {
                        subjectPacket = new ExperimentSubjectPacket(target.Item1.SubjectId);
                        subjectPackets.Add(target.Item1.SubjectId, subjectPacket);
                        packet.ExperimentSubjectPackets.Add(subjectPacket);
                    }
                    subjectPacket.ExperimentChannelPackets.Add(new ExperimentChannelPacket(target.Item2, channel.ChannelData));
                }
            }
            return packet;
        }

        private void OnSchedulerEvent(object sender, SamplingManagerEventArgs args)
        {
            RaiseEvent(args);
        }

        private void RaiseEvent(SamplingManagerEventArgs args)
        {
            lock (_events)
                _events.Enqueue(args);
            var handler = ZalsavioEngineEventHandler;
            if (handler != null)
                handler(this, args);
        }

        /// <summary>
        /// Engine events are queued for GetZalsavioEvent, passed on as sampling manager events for
        /// the subject of their source, and a source's disconnect or return updates the states.
        /// </summary>
        private void OnZalsavioEngineEvent(object sender, ZalsavioEngineEventArgs args)
        {
            lock (_zalsavioEvents)
                _zalsavioEvents.Enqueue(args);

            var experiment = _experiment;
            Subject subject = null;
            if (experiment != null && args.ZalsavioId.HasValue && args.SourceId.HasValue)
            {
                subject = experiment.Subjects.FirstOrDefault(s => s.Channels.Any(c => c.HardwareChannelIdentifier != null
                    && c.HardwareChannelIdentifier.ZalsavioId == args.ZalsavioId.Value && c.HardwareChannelIdentifier.SourceId == args.SourceId.Value));
            }

            var stateContext = args.Context as ZalsavioEngineEventSourceStateContext;
            if (stateContext != null && args.ZalsavioId.HasValue && args.SourceId.HasValue)
            {
                var source = Tuple.Create(args.ZalsavioId.Value, args.SourceId.Value);
                lock (_disconnectedSources)
                {
                    if (stateContext.SourceSamplingState == ZalsavioEngineEventSourceStateContext.SourceSamplingStateEnum.Disconnected)
                        _disconnectedSources.Add(source);
                    else
                        _disconnectedSources.Remove(source);
                }

                var engine = _zalsavioEngine;
                if (subject != null && engine != null)
                {
                    SamplingHelpers.RefreshSubjectSamplingState(subject, engine);
                    RaiseSamplingStateEvent(new SamplingStateEventArgs { Type = SamplingStateEventArgs.SamplingStateEventType.SubjectStateChange });
                }
            }

            if (!string.IsNullOrEmpty(args.Message))
            {
                RaiseEvent(new SamplingManagerEventArgs(args.Time, SamplingManagerEventType.General, (SamplingManagerSeverity)(int)args.Severity,
                    args.Message, subject != null ? subject.SubjectId : (long?)null, args.ZalsavioId));
            }
        }
    }
}
