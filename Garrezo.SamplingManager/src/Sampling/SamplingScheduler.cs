/*
 * Runs a repeating sampling cycle for one sampling type of an experiment. TryBuildGroups gathers
 * that type's subjects into windows keyed by PriorityIndex and starts the engine once for the
 * sources that FilterZalsavioSourceMap returns. The first Tick then lays the windows end to end
 * after a shared lead time. Each later Tick starts the next window when its start is near and
 * moves any finished window one Interval later. TryBuildGroups, Tick and Stop share one lock and
 * the SchedulerState field, which goes from Stopped to Scheduled to Active and back to Stopped.
 */
using EVRALIX.Common;
using EVRALIX.ZalsavioEngine;
using Garrezo.Log;
using Garrezo.Logger;
using Garrezo.Objects;
using Garrezo.SamplingManager;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Sampling
{
  class SamplingScheduler
  {
    private readonly SamplingTypeID _samplingTypeId;
    /// <summary>
    /// Starts as Stopped, the enum's zero value, so a new scheduler does not count as running until
    /// TryBuildGroups succeeds.
    /// </summary>
    private SchedulerState state;
    /// <summary>
    /// DateTime.MaxValue means no interval is scheduled; it holds before the first Tick and after
    /// CancelAllSchedules.
    /// </summary>
    private DateTime _nextScheduledIntervalStartTime;
    private readonly Experiment _experiment;
    private readonly IZalsavioEngine _zalsavioEngine;
    /// <summary>
    /// Lead time in seconds, fixed when intervals are laid out; each window is started up to this
    /// many seconds, plus a small margin, before its StartTime.
    /// </summary>
    private long _preSampleSec;
    /// <summary>
    /// Windows keyed by subject PriorityIndex; the ascending key order sets the order in which
    /// windows follow one another in each interval. Null until TryBuildGroups succeeds, and again
    /// after Stop or a failed build.
    /// </summary>
    private SortedDictionary<short, SampleWindow> _scheduledGroups;
    /// <summary>
    /// Points at the window to start next; after the last window it wraps back to the first key, so
    /// windows cycle in priority order.
    /// </summary>
    private SortedDictionary<short, SampleWindow>.Enumerator _scheduledGroupsEnum;
    private readonly EventHandler<SamplingManagerEventArgs> _SamplingManagerEvent = null;
    /// <summary>
    /// Engine source Guid mapped to subject IDs that are started once, with mode 1 and no times,
    /// instead of inside the per-group windows; Stop stops and empties them.
    /// </summary>
    private Dictionary<Guid, IList<long>> _pendingLastSampleRequests = new Dictionary<Guid, IList<long>>();
    /// <summary>
    /// Guards TryBuildGroups, Stop and Tick so their runs never interleave.
    /// </summary>
    private readonly Object _lock = new Object();


    public SamplingScheduler(Experiment experiment, IZalsavioEngine zalsavioEngine, SamplingTypeID samplingTypeID,
      EventHandler<SamplingManagerEventArgs> SamplingManagerEvent)
    {
      _experiment = experiment;
      _zalsavioEngine = zalsavioEngine;
      _samplingTypeId = samplingTypeID;
      _SamplingManagerEvent = SamplingManagerEvent;
      // Assigned to the field rather than the property, so construction does not notify the
      // SamplingManager.
      _nextScheduledIntervalStartTime = DateTime.MaxValue;
    }
    /// <summary>
    /// Lead time needed by one window's subjects, worked out by SamplingHelpers from the experiment
    /// and the engine.
    /// </summary>
    private long GetMaxPreSampleSeconds(SampleWindow scheduledGroup)
    {
      return SamplingHelpers.GetMaxPreSampleSeconds(_experiment, _zalsavioEngine, scheduledGroup.PendingIds);
    }
    /// <summary>
    /// Runs from the first Tick after a successful build and moves the state to Active. Windows are
    /// placed back to back: with a lead of 10 s, aligned start T and Duration 60, the first window
    /// starts at T+10, the second at T+70 and the third at T+130. EndTime stays MaxValue, which
    /// CheckDequeueSchedule reads as not yet started.
    /// </summary>
    private void ScheduleIntervalsPerSubjectGroup()
    {
      long interval = _experiment.Samplings[(int)_samplingTypeId].Interval;

      // The lead time is the largest one needed by any group and is used as the
      // pre-sample margin for every group.
      _preSampleSec = _scheduledGroups.Values.Max(g => GetMaxPreSampleSeconds(g));

      // Calculate and store starting interval
      DateTime scheduledStart_UTC = SamplingHelpers.GetAlignedStartTime(interval, _preSampleSec);
      DateTime SamplingTime = scheduledStart_UTC.AddSeconds(_preSampleSec);
      // Publishing the first window's start tells the SamplingManager when this type's interval
      // begins.
      NextScheduledIntervalStartTime = SamplingTime;
      foreach (KeyValuePair<short, SampleWindow> kvp in _scheduledGroups)
      {
        SampleWindow scheduledGroup = kvp.Value;
        scheduledGroup.StartTime = SamplingTime;
        SamplingTime = SamplingTime.AddSeconds(_experiment.Samplings[(int)_samplingTypeId].Duration);
        scheduledGroup.EndTime = DateTime.MaxValue;
      }

      state = SchedulerState.Active;
      _scheduledGroupsEnum = _scheduledGroups.GetEnumerator();
      // A new enumerator sits before the first item, so MoveNext is needed to point it at the
      // lowest-key window.
      _scheduledGroupsEnum.MoveNext();
    }
    /// <summary>
    /// Called on each Tick while Active. It starts at most one window per call, the one under the
    /// enumerator, and then re-arms every window whose end has passed.
    /// </summary>
    private void CheckDequeueSchedule()
    {
      try
      {
        // Check if SID is ready for enqueuing
        TimeSpan enqueueDelay = _scheduledGroupsEnum.Current.Value.StartTime.Subtract(DateTime.UtcNow);
        // Fires once the start is within the lead time plus 5 s, or already past: with a lead of
        // 10 s, a window due in 15 s or less qualifies.
        if (enqueueDelay.TotalSeconds <= _preSampleSec + 5) // Our checking cycle time
        {
          // An EndTime of MaxValue marks a window not yet started, so each window is started only
          // once per interval even though later ticks still pass the time test.
          if (DateTime.MaxValue == _scheduledGroupsEnum.Current.Value.EndTime )
          {
            // The end is StartTime plus Duration; a start of T+10 with Duration 60 ends at T+70.
            _scheduledGroupsEnum.Current.Value.EndTime = 
              _scheduledGroupsEnum.Current.Value.StartTime.AddSeconds(_experiment.Samplings[(int)_samplingTypeId].Duration);

            GarrezoLogger.InfoFormat("({0}, {1})",
                _scheduledGroupsEnum.Current.Value.StartTime, _scheduledGroupsEnum.Current.Value.EndTime);

            // Sends the window's sources with mode 0 and its start and stop times. On success the
            // window's subjects are marked InProgress; on failure only an error is logged, and the
            // schedule still advances.
            if (SamplingHelpers.StartZalsavioSampling(_zalsavioEngine, _scheduledGroupsEnum.Current.Value.ChannelSamples, 0,
              _scheduledGroupsEnum.Current.Value.StartTime, stopTime: _scheduledGroupsEnum.Current.Value.EndTime))
            {
              SamplingHelpers.SetSubjectsSamplingState(_experiment, _scheduledGroupsEnum.Current.Value.PendingIds, SamplingStateEnum.InProgress, _zalsavioEngine);
            }
            else
            {
              GarrezoLogger.ErrorFormat("{0}: SetLastSampleRemainElapseTime() returned false for SIDs: {1}.", _samplingTypeId,
                _scheduledGroupsEnum.Current.Value.ChannelSamples.Count);
            }


            // Only the lowest-key window moves the published next-interval start, to its own start
            // plus Interval.
            if (_scheduledGroupsEnum.Current.Key == _scheduledGroups.First().Key)
            {
              NextScheduledIntervalStartTime = _scheduledGroupsEnum.Current.Value.StartTime.AddSeconds(
                _experiment.Samplings[(int)_samplingTypeId].Interval);
            }

            // IsSubjectActiveAt reads these times; they keep their values after the window is
            // re-armed, until it next starts.
            _scheduledGroupsEnum.Current.Value.FirstSampleTime = _scheduledGroupsEnum.Current.Value.StartTime;
            _scheduledGroupsEnum.Current.Value.LastSampleTime = _scheduledGroupsEnum.Current.Value.EndTime;

            // After the last window, a new enumerator on the first window takes over, so the next
            // interval begins with the lowest key again.
            if (!_scheduledGroupsEnum.MoveNext())
            {
              _scheduledGroupsEnum.Dispose();
              _scheduledGroupsEnum = _scheduledGroups.GetEnumerator();
              _scheduledGroupsEnum.MoveNext();
            }
          }
        }

        // Check if subject should be dequeued
        foreach (SampleWindow scheduledGroup in _scheduledGroups.Select(x => x.Value))
        {
          // A window not yet started has EndTime MaxValue, so this delay is very large and the
          // window is skipped.
          enqueueDelay = scheduledGroup.EndTime.Subtract(DateTime.UtcNow);
          if (enqueueDelay.TotalSeconds <= 0)
          {
            GarrezoLogger.InfoFormat("PostProcess(): Stopping sampling for SID: {0}.", scheduledGroup.PendingIds);
            // Re-arms a finished window one Interval later: a start of T+10 with Interval 300
            // becomes T+310, and EndTime MaxValue lets the starting step pick it up again.
            scheduledGroup.StartTime = scheduledGroup.StartTime.AddSeconds(
              _experiment.Samplings[(int)_samplingTypeId].Interval);
            scheduledGroup.EndTime = DateTime.MaxValue;
          }
        }
      }
      catch (Exception ex)
      {
        GarrezoLogger.ErrorFormat("The dequeue schedule checker timer threw an exception: {0}", ex);
        // The exception is logged and rethrown to the caller of Tick; the lock is released as Tick
        // exits.
        throw;
      }
    }
    /// <summary>
    /// Only windows with a set EndTime are running in the engine and need stopping; every window's
    /// subjects are marked Completed either way.
    /// </summary>
    private void CancelAllSchedules()
    {
      foreach (KeyValuePair<short, SampleWindow> kvp in _scheduledGroups)
      {
        SampleWindow scheduledGroup = kvp.Value;
        if (DateTime.MaxValue != scheduledGroup.EndTime)
        {
          GarrezoLogger.InfoFormat("CancelSamplingSchedule(): Canceling sampling/dequeue schedule for SID: {0}.", scheduledGroup.PendingIds);
          SamplingHelpers.StopZalsavioSampling(_zalsavioEngine, scheduledGroup.ChannelSamples, 0, null);
        }
        SamplingHelpers.SetSubjectsSamplingState(_experiment, scheduledGroup.PendingIds, SamplingStateEnum.Completed, _zalsavioEngine);
      }
      NextScheduledIntervalStartTime = DateTime.MaxValue;

    }

    /// <summary>
    /// The setter notifies the SamplingManager singleton on every assignment, so each change made
    /// through the property reaches it.
    /// </summary>
    public DateTime NextScheduledIntervalStartTime
    {
      get
      {
        return _nextScheduledIntervalStartTime;
      }
      private set
      {
        _nextScheduledIntervalStartTime = value;
        SamplingManagerInstance.SamplingManager.SetNextScheduledIntervalStartTime(_samplingTypeId, _nextScheduledIntervalStartTime);
      }

    }
    /// <summary>
    /// Builds the windows and moves the state to Scheduled; the next Tick lays out the intervals.
    /// On failure it returns false, leaves _scheduledGroups null and, for some failures, raises the
    /// event asynchronously through BeginInvoke.
    /// </summary>
    public bool TryBuildGroups()
    {
      lock (_lock)
      {
        if (_experiment.Samplings.Count == 0)
        {
          GarrezoLogger.Error("EnableSampling(): No assigned sampling.");

          SamplingManagerEventArgs arg = new SamplingManagerEventArgs(DateTime.UtcNow,
            SamplingManagerEventType.General, SamplingManagerSeverity.Error,
            "EnableSampling(): No assigned sampling.");

          if (_SamplingManagerEvent != null)
            _SamplingManagerEvent.BeginInvoke(this, arg, null, null);

          return false;
        }

        _scheduledGroups = new SortedDictionary<short, SampleWindow>();
        Int64 sampleSize = 0;
        // Sort subject groups by PriorityIndex
        foreach (Subject subject in _experiment.Subjects)
        {
          if (_samplingTypeId == subject.SamplingId)
          {
            // Subjects with the same PriorityIndex share a window; a window may hold at most
            // MaxNumSubjects subjects, and one more aborts the whole build.
            if (_scheduledGroups.ContainsKey(subject.PriorityIndex))
            {
              _scheduledGroups[subject.PriorityIndex].PendingIds.Add(subject.SubjectId);
              if (_scheduledGroups[subject.PriorityIndex].PendingIds.Count >
                _experiment.Samplings[(int)_samplingTypeId].MaxNumSubjects)
              {
                GarrezoLogger.Error("EnableSampling(): More subjects then settings allow in the same scheduled group");
                _scheduledGroups.Clear();
                _scheduledGroups = null;
                return false;
              }

            }
            else
            {
              // Each new window adds one Duration. With Duration 60 and Interval 300, five windows
              // fit because 300 is not over 300, and a sixth (360) fails.
              sampleSize += _experiment.Samplings[(int)_samplingTypeId].Duration;
              if (sampleSize > _experiment.Samplings[(int)_samplingTypeId].Interval)
              {
                _scheduledGroups.Clear();
                _scheduledGroups = null;

                SamplingManagerEventArgs arg = new SamplingManagerEventArgs(DateTime.UtcNow,
                  SamplingManagerEventType.General, SamplingManagerSeverity.Error,
                  "EnableSampling(): The summation of all sampling durations does not fit into the configured interval");

                if (_SamplingManagerEvent != null)
                  _SamplingManagerEvent.BeginInvoke(this, arg, null, null);

                GarrezoLogger.Error("EnableSampling(): The summation of all sampling durations does not fit into the configured interval");
                return false;
              }
              SampleWindow scheduledGroup = new SampleWindow();
              scheduledGroup.PendingIds.Add(subject.SubjectId);
              // MaxValue start and end mark the window as not yet laid out or started.
              scheduledGroup.StartTime = DateTime.MaxValue;
              scheduledGroup.EndTime = DateTime.MaxValue;
              _scheduledGroups.Add(subject.PriorityIndex, scheduledGroup);
            }
          }
        }

        if (_scheduledGroups.Count == 0)
        {
          GarrezoLogger.Error("EnableSampling(): No assigned subject.");
          _scheduledGroups = null;
          return false;
        }
        else
        {
          // Set remain elapse time
          foreach (KeyValuePair<short, SampleWindow> keyValue in _scheduledGroups)
          {
            // Source map for the window's subjects, keyed by source Guid; the filtering below
            // edits its lists.
            keyValue.Value.ChannelSamples = SamplingHelpers.BuildZalsavioSourceMap(_experiment, keyValue.Value.PendingIds);
            // Sources and subjects returned by FilterZalsavioSourceMap are collected once, with no
            // duplicates, in _pendingLastSampleRequests. They are also removed from the group's
            // ChannelSamples, so the group windows do not start them.
            foreach (KeyValuePair<Guid, IList<long>> keyValue2 in SamplingHelpers.FilterZalsavioSourceMap(_zalsavioEngine, keyValue.Value.ChannelSamples))
            {
              if (!_pendingLastSampleRequests.ContainsKey(keyValue2.Key))
              {
                _pendingLastSampleRequests.Add(keyValue2.Key, new List<long>());
              }
              foreach (long subject in keyValue2.Value)
              {
                if (!_pendingLastSampleRequests[keyValue2.Key].Contains(subject))
                {
                  _pendingLastSampleRequests[keyValue2.Key].Add(subject);
                }
                keyValue.Value.ChannelSamples[keyValue2.Key].Remove(subject);
              }
            }
          }

          if (_pendingLastSampleRequests.Count > 0)
          {
            // These sources are started once with mode 1 and no start or stop time. If that fails
            // the build is undone and, unlike the other failures, the caller waits for the event
            // through EndInvoke before returning.
            if (!SamplingHelpers.StartZalsavioSampling(_zalsavioEngine, _pendingLastSampleRequests, 1, null, null))
            {
              _scheduledGroups.Clear();
              _scheduledGroups = null;
              SamplingManagerEventArgs arg = new SamplingManagerEventArgs(DateTime.UtcNow,
                SamplingManagerEventType.General, SamplingManagerSeverity.Error,
                "EnableSampling(): Cannot clear Zalsavio last sample remain elapse time.");

              if (_SamplingManagerEvent != null)
              {
                IAsyncResult ar = _SamplingManagerEvent.BeginInvoke(this, arg, null, null);
                _SamplingManagerEvent.EndInvoke(ar);
              }

              GarrezoLogger.Error("EnableSampling(): Cannot clear Zalsavio last sample remain elapse time.");
              return false;
            }
          }

          // Start sampling
          foreach (Garrezo.Objects.Sampling sampling in _experiment.Samplings.Where(Sampling => _samplingTypeId == Sampling.SamplingId))
          {
            // Marks every Sampling entry of this type as enabled; Stop sets it back to false.
            sampling.State = true;
          }
          state = SchedulerState.Scheduled;
        }
      }
      return true;
    }
    /// <summary>
    /// True in both Scheduled and Active, so a built scheduler that has not yet ticked counts as
    /// running.
    /// </summary>
    public bool IsRunning()
    {
      return SchedulerState.Stopped != state;
    }
    public void Stop()
    {
      lock (_lock)
      {
        // Remove all remain elapse time
        SamplingHelpers.StopZalsavioSampling(_zalsavioEngine, _pendingLastSampleRequests, 1, null);
        _pendingLastSampleRequests.Clear();
        if (SchedulerState.Stopped == state)
        {
          // do nothing when sampling is not in process
          return;
        }
        // Stop sampling
        foreach (Garrezo.Objects.Sampling sampling in _experiment.Samplings)
        {
          if (_samplingTypeId == sampling.SamplingId)
          {
            sampling.State = false;
          }
        }
        // CancelAllSchedules reads _scheduledGroups, so it must run before the groups are cleared
        // and set to null.
        CancelAllSchedules();

        _scheduledGroups.Clear();
        _scheduledGroups = null;
        _scheduledGroupsEnum.Dispose();

        state = SchedulerState.Stopped;
      }
    }
    /// <summary>
    /// The first call after a build lays out the intervals and checks them in the same call; later
    /// calls only check. Does nothing while Stopped.
    /// </summary>
    public void Tick()
    {
      lock (_lock)// prevent updating scheduleIntervals and SetNextScheduledIntervalStartTime simultaneously
      {
        switch (state)
        {
          case SchedulerState.Scheduled:
            {
              ScheduleIntervalsPerSubjectGroup();
              CheckDequeueSchedule();
              break;
            }
          case SchedulerState.Active:
            {
              CheckDequeueSchedule();
              break;
            }
          case SchedulerState.Stopped:
            {
              break;
            }
          default:
            {
              break;
            }
        }
      }
    }
    /// <summary>
    /// Joins the subject IDs of all windows in key order. Needs _scheduledGroups to be non-null,
    /// that is, a successful TryBuildGroups with no Stop since.
    /// </summary>
    public List<long> GetSubjectIds()
    {
      List<long> l = new List<long>();
      foreach (KeyValuePair<short, SampleWindow> sc in this._scheduledGroups)
      {
        l.AddRange(sc.Value.PendingIds);
      }
      return l;
    }
    /// <summary>
    /// True when the time lies in [FirstSampleTime, LastSampleTime) of the subject's last started
    /// window: a window from T+10 to T+70 gives true at T+10 and false at T+70. If the subject is
    /// in more than one window, the last match in key order decides.
    /// </summary>
    public bool IsSubjectActiveAt(long subjectId, DateTime currentTimeUTC)
    {
      bool SIDBelongsToTheCurrentInterval = false;

      // Stopped is also the state in which _scheduledGroups is null after construction or Stop, so
      // the early return keeps the query off it.
      if (state == SchedulerState.Stopped)
      {
        return false;
      }

      foreach (KeyValuePair<short, SampleWindow> nameValuePair in from scheduledGroup in this._scheduledGroups
                                                                  from subject in scheduledGroup.Value.PendingIds
                                                                  where subjectId == subject
                                                                  select scheduledGroup)
      {
        SIDBelongsToTheCurrentInterval = currentTimeUTC >= nameValuePair.Value.FirstSampleTime &&
                                         currentTimeUTC < nameValuePair.Value.LastSampleTime;
      }
      return SIDBelongsToTheCurrentInterval;
    }
    /// <summary>
    /// Define the various internal states of the scheduler
    ///   Stopped    - This is the default state, also set by Stop
    ///   Scheduled  - Set by TryBuildGroups once the groups are built
    ///   Active     - Set by Tick once the intervals have been scheduled
    /// </summary>
    private enum SchedulerState
    {
      Stopped = 0,
      Scheduled = 1,
      Active = 2
    };
  }
}
