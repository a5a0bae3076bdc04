using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Discovery;
using EVRALIX.ZalsavioEngine;
using Garrezo.Objects;
using Garrezo.SamplingManager;
using Xunit;

namespace Garrezo.Tests
{
    [Collection("EApr")]
    public class SamplingManagerTests
    {
        /// <summary>The host's side of acquiring: records the group changes it is told of.</summary>
        private class RecordingAcquire : IDravadexAcquire
        {
            public readonly List<Tuple<bool, long[], DateTime>> GroupChanges = new List<Tuple<bool, long[], DateTime>>();
            public bool Idle;

            public bool TransitionToAcquire() { Idle = false; return true; }
            public void TransitionToIdle() { Idle = true; }

            public void UpdateGroupData(IList<long> subjectIds, bool isStart)
            {
                lock (GroupChanges)
                    GroupChanges.Add(Tuple.Create(isStart, subjectIds.ToArray(),
                        SamplingManagerInstance.SamplingManager.GetNextScheduledIntervalStartTime(SamplingTypeID.Schedule1)));
            }

            public void CheckForOverdueScheduledLoggingIntervals() { }
            public bool VerifyVideoConfiguration() { return false; }
            public void StartVideo() { }
            public void StopVideo() { }
        }

        [Fact]
        public void ScheduledWindowStartsAndStopsTheSubjectsData()
        {
            const uint serial = 2024;
            const long interval = 30, duration = 3;
            var experiment = new Experiment();
            var acquire = new RecordingAcquire();
            using (EAprTests.StartDevice(serial, 7.5f))
            {
                var manager = SamplingManagerInstance.SamplingManager;
                try
                {
                    Assert.True(manager.Init(4, experiment, IntPtr.Zero, acquire));
                    manager.SetDefaultConfiguration();
                    experiment.Samplings[(int)SamplingTypeID.Schedule1].Interval = interval;
                    experiment.Samplings[(int)SamplingTypeID.Schedule1].Duration = duration;
                    experiment.Samplings[(int)SamplingTypeID.Schedule1].MaxNumSubjects = 1;

                    var subject = new Subject { SubjectId = 1, SamplingId = SamplingTypeID.Schedule1, PriorityIndex = 0 };
                    subject.Channels.Add(new SubjectChannel
                    {
                        SubjectChannelId = 11,
                        IsEnabled = true,
                        HardwareChannelIdentifier = new HardwareChannelIdInfo(DiscoveryConfig.ServiceId, EAprTests.SourceId(serial), 0)
                    });
                    experiment.Subjects.Add(subject);

                    Assert.True(ZalsavioUnitRegistry.Instance.FindById(DiscoveryConfig.ServiceId)
                        .SetConfiguration(EAprTests.Configuration(new FusionImplementor(), serial), true));
                    manager.Refresh();

                    Assert.True(manager.StartSchedule(SamplingTypeID.Schedule1));
                    Assert.True(manager.IsScheduleSamplingInProgress(SamplingTypeID.Schedule1));

                    var packets = new List<ExperimentPacket>();
                    // The engine holds data back about ten seconds to order it, so polling goes on
                    // until data from well after the window's end has had time to come through
                    // (and the interval is long enough for that to end before the next window).
                    var deadline = DateTime.UtcNow.AddSeconds(60);
                    DateTime? pollUntil = null;
                    while (DateTime.UtcNow < deadline && (pollUntil == null || DateTime.UtcNow < pollUntil.Value))
                    {
                        Thread.Sleep(100);
                        ExperimentPacket packet;
                        while ((packet = manager.GetData()) != null)
                            packets.Add(packet);
                        lock (acquire.GroupChanges)
                        {
                            if (pollUntil == null && acquire.GroupChanges.Any(c => !c.Item1))
                                pollUntil = DateTime.UtcNow.AddSeconds(14);
                        }
                    }

                    // The host was told the group started and then stopped.
                    Assert.Equal(new[] { true, false }, acquire.GroupChanges.Take(2).Select(c => c.Item1));
                    Assert.All(acquire.GroupChanges, c => Assert.Equal(new long[] { 1 }, c.Item2));

                    // The window is the first interval of the schedule: the next one begins an interval later.
                    DateTime windowStart = acquire.GroupChanges[0].Item3.AddSeconds(-interval);
                    DateTime windowEnd = windowStart.AddSeconds(duration);
                    Assert.Equal(0, windowStart.Ticks % TimeSpan.FromSeconds(interval).Ticks);
                    Assert.True(packets.Count >= 2, "packets: " + packets.Count);
                    // Nothing before the window, nothing between its end and the next interval's window.
                    packets.RemoveAll(p => p.TimeStamp >= windowStart.AddSeconds(interval));
                    Assert.All(packets, p =>
                    {
                        Assert.InRange(p.TimeStamp, windowStart, windowEnd.AddTicks(-1));
                        var channel = p.ExperimentSubjectPackets.Single(s => s.SubjectId == 1).ExperimentChannelPackets.Single();
                        Assert.Equal(11, channel.SubjectChannelId);
                    });
                    Assert.Contains(packets, p => p.ExperimentSubjectPackets[0].ExperimentChannelPackets[0].ChannelData[0] == 7.5f);

                    manager.StopSchedule(SamplingTypeID.Schedule1);
                    Assert.False(manager.IsScheduleSamplingInProgress(SamplingTypeID.Schedule1));
                    Assert.True(acquire.Idle);
                }
                finally
                {
                    SamplingManagerInstance.DestroySamplingManager();
                }
            }
        }
    }
}
