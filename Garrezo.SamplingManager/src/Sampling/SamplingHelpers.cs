using System;
using System.Collections.Generic;
using System.Linq;

using Garrezo.Logger;

using Garrezo.Objects;
using Garrezo.SamplingManager;

using EVRALIX.ZalsavioEngine;

using EVRALIX.Common.Zalsavio;

namespace Sampling
{
    /// <summary>
    /// Sampling Utilities.
    /// </summary>
    internal class SamplingHelpers
    {
        public static EventHandler<SamplingManagerEventArgs> SamplingStatusChanged;

        /// <summary>
        /// Find the earliest time that's an interval multiple and at least "preSampleSeconds" away from the past.
        /// </summary>
        /// <param name="interval">interval in seconds.</param>
        /// <param name="preSampleSeconds">preSampleSeconds in seconds.</param>
        public static DateTime GetAlignedStartTime(long interval, long preSampleSeconds)
        {
            var nowUtc = DateTime.UtcNow;
            // Truncating to the whole minute in UTC gives every caller the same grid to align to,
            // however far into the minute it is called.
            var startTime = new DateTime(nowUtc.Year, nowUtc.Month, nowUtc.Day, nowUtc.Hour, nowUtc.Minute, 0);
            // For intervals longer than a minute the grid is moved back to the top of the hour, so
            // start times fall on hour-relative multiples of the interval.
            if (interval > 60) startTime = startTime.AddMinutes(-startTime.Minute);
            // The interval is capped at one hour, so the result is at most about an hour past now
            // no matter how large the requested interval is.
            if (interval > 3600) interval = 3600;
            // Shifting the grid back by the pre-sample time means the returned time is an interval
            // boundary minus preSampleSeconds. Example: interval 300, pre-sample 10, now 12:07:30
            // gives a grid 12:00:00, then 11:59:50, then steps to 12:09:50.
            startTime = startTime.AddSeconds(-preSampleSeconds);
            // The loop keeps going while the candidate is earlier than now, so the result is never
            // in the past. It can equal now exactly. An interval of zero or less never advances
            // and never ends.
            while (startTime.CompareTo(nowUtc) < 0)
            {
                startTime = startTime.AddSeconds(interval);
            }
            return startTime;
        }

        /// <summary>
        /// Returns the number of devices that will be sampled.
        /// </summary>
        /// <param name="experiment">Experiment object</param>
        /// <param name="subjectIdList">list of subjects for sampling</param>
        /// <returns>number of devices. returns zero for failure or no devices</returns>
        public static uint CountZalsavioChannels(Experiment experiment, IList<long> subjectIdList)
        {
            // A subject counts once if any of its channels has the NotchumPrimary device type,
            // whatever its other channels are. Subjects not in the experiment add nothing.
            uint numDevices = 0;
            foreach (var subject in experiment.Subjects)
            {
                if (subjectIdList.Contains(subject.SubjectId))
                {
                    if (subject.Channels.Any(chan => chan.SourceDeviceType == ZalsavioDeviceType.NotchumPrimary)) numDevices++;
                }
            }
            return numDevices;
        }

        /// <summary>
        /// Gets the unique ZALSAVIO:SET:Source/Channel Id IDs from a list of subject ids.
        /// </summary>
        /// <param name="experiment">experiment</param>
        /// <param name="subjectIdList">list of subject Ids</param>
        /// <returns>dictionary of uniqueFAHIIDs(key) and source/channel Ids (value)</returns>
        public static Dictionary<Guid, IList<long>> BuildZalsavioSourceMap(Experiment experiment, IList<long> subjectIdList)
        {
            // The result is keyed by ZALSAVIO id. Each value holds distinct source ids, so two
            // subjects sharing a source produce one entry, not two.
            var dataSourceIds = new Dictionary<Guid, IList<long>>();

            if (experiment == null)
            {
                GarrezoLogger.Error(Resources.NoExperiment);
                return null;
            }

            if (subjectIdList == null)
            {
                GarrezoLogger.Error(Resources.NoSubjectList);
                return null;
            }

            foreach (long id in subjectIdList)
            {
                long  uniqueSubjectId = id;
                var subject = experiment.Subjects.FirstOrDefault(sub => uniqueSubjectId == sub.SubjectId);
                if (subject == null)
                {
                    var err = new SamplingManagerEventArgs(DateTime.UtcNow, SamplingManagerEventType.General, SamplingManagerSeverity.Error, Resources.SubjectNotFound, id);
                    // An unknown subject id is reported asynchronously on a thread-pool thread,
                    // and the build continues with the remaining ids. Handlers must not assume
                    // they run on the caller's thread.
                    var statusHandlers = SamplingStatusChanged;
                    if (statusHandlers != null)
                    {
                        foreach (EventHandler<SamplingManagerEventArgs> handler in statusHandlers.GetInvocationList())
                        {
                            handler.BeginInvoke(null, err, null, null);
                        }
                    }
                    continue;
                }
                foreach (var chan in subject.Channels)
                {
                    // Disabled channels are left out entirely. A subject whose channels are all
                    // disabled adds no key to the map.
                    if (!chan.IsEnabled) continue;
                    var fskInfo = chan.HardwareChannelIdentifier;
                    if (dataSourceIds.ContainsKey(fskInfo.ZalsavioId))
                    {
                        //dics id already added
                        if (!dataSourceIds[fskInfo.ZalsavioId].Contains(fskInfo.SourceId))
                        {
                            dataSourceIds[fskInfo.ZalsavioId].Add(fskInfo.SourceId);
                        }
                    }
                    else
                    {
                        //dics id doesnt exist. create a new entry 
                        var sources = new List<long> { fskInfo.SourceId };
                        dataSourceIds.Add(fskInfo.ZalsavioId, sources);
                    }
                }
            }

            return dataSourceIds;
        }

        /// <summary>
        /// Gets the unique ZALSAVIO:SET:Data Source Id Guid IDs from a dictionary with unique ZALSAVIO ids and source ids
        /// </summary>
        /// <param name="zalsavioEngine">instance of zalsavio engine</param>
        /// <param name="uniqueZalsavioIdToDataSourceIds">dictionary with unique zalsavio ids and source ids</param>
        /// <returns>dictionary of zalsavio ids and data source ids</returns>
        public static Dictionary<Guid, IList<long>> FilterZalsavioSourceMap(IZalsavioEngine zalsavioEngine, Dictionary<Guid, IList<long>> uniqueZalsavioIdToDataSourceIds)
        {
            // Only sources that are configured on the engine and are of Channel type survive. A
            // ZALSAVIO whose sources all fail this test is absent from the result rather than mapped
            // to an empty list.
            Dictionary<Guid, IList<long>> zalsavioIdToDataSourceIds = new Dictionary<Guid, IList<long>>();
            var fullDataSrcList = zalsavioEngine.Configuration.GetAllConfiguredDataSources();

            foreach (var kvPair in uniqueZalsavioIdToDataSourceIds)
            {
                Guid id = kvPair.Key;
                if (fullDataSrcList.ContainsKey(id))
                {
                    IList<ZalsavioDataSource> listDataSource = fullDataSrcList[id];
                    foreach (long srcToSampleId in kvPair.Value)
                    {
                        long uniqueSource = srcToSampleId;
                        ZalsavioDataSource theSource = listDataSource.FirstOrDefault(src => src.Id == uniqueSource);
                        if (theSource != null && theSource.SourceType == ZalsavioDataSourceType.Channel)
                        {
                            if (!zalsavioIdToDataSourceIds.ContainsKey(id))
                            {
                                zalsavioIdToDataSourceIds.Add(id, new List<long>());
                            }
                            zalsavioIdToDataSourceIds[id].Add(theSource.Id);
                        }
                    }
                }
            }
            return zalsavioIdToDataSourceIds;
        }

        /// <summary>
        /// Gets the max pre-sample time for all selected devices in the experiment/subject list.
        /// </summary>
        /// <param name="experiment">Experiment object</param>
        /// <param name="zalsavioEngine">ZalsavioEngine object</param>
        /// <param name="subjectIdList">List of Subject Ids in the experiment</param>
        /// <returns>pre-sample time in seconds</returns>
        public static long GetMaxPreSampleSeconds(Experiment experiment, IZalsavioEngine zalsavioEngine, IList<long> subjectIdList)
        {
            long maxPreSample = 0;
            // If the experiment or subject list is null, BuildZalsavioSourceMap returns null and the
            // ContainsKey call below throws.
            var idMap = BuildZalsavioSourceMap(experiment, subjectIdList);
            // Only FAHIs the engine currently reports as available count. Sources on unavailable
            // units do not raise the maximum. With nothing matching, the result is 0.
            foreach (var desc in zalsavioEngine.EnumerateAvailableFahis())
            {
                if (idMap.ContainsKey(desc.ZalsavioId))
                {
                    IList<long> idsToSample = idMap[desc.ZalsavioId];
                    foreach (var source in zalsavioEngine.Configuration.EnumerateConfiguredDataSources(desc.ZalsavioId))
                    {
                        if (!idsToSample.Contains(source.Id)) continue;
                        var preSample = source.PreSampleSeconds;
                        if (preSample > maxPreSample)
                        {
                            maxPreSample = preSample;
                        }
                    }
                }
            }

            return maxPreSample;
        }

        /// <summary>
        /// Gets the max post-sample time for all selected devices in the experiment/subject list.
        /// </summary>
        /// <param name="experiment">Experiment object</param>
        /// <param name="zalsavioEngine">ZalsavioEngine object</param>
        /// <param name="subjectIdList">List of Subject Ids in the experiment</param>
        /// <returns>post-sample time in seconds</returns>
        public static long GetMaxPostSampleSeconds(Experiment experiment, IZalsavioEngine zalsavioEngine, IList<long> subjectIdList)
        {
            long maxPostSample = 0;
            // This mirrors GetMaxPreSampleSeconds, with the same null-map and empty-result
            // behaviour, but reads PostSampleSeconds.
            var idMap = BuildZalsavioSourceMap(experiment, subjectIdList);
            foreach (var ser in zalsavioEngine.EnumerateAvailableFahis())
            {
                if (idMap.ContainsKey(ser.ZalsavioId))
                {
                    IList<long> idsToSample = idMap[ser.ZalsavioId];
                    foreach (var source in zalsavioEngine.Configuration.EnumerateConfiguredDataSources(ser.ZalsavioId))
                    {
                        if (!idsToSample.Contains(source.Id)) continue;
                        var postSample = source.PostSampleSeconds;
                        if (postSample > maxPostSample)
                        {
                            maxPostSample = postSample;
                        }
                    }
                }
            }

            return maxPostSample;
        }

        /// <summary>
        /// Starts sampling for the dictionary of Guid/value pairs.
        /// </summary>
        /// <param name="zalsavioEngine">ZalsavioEngine object</param>
        /// <param name="uniqueZalsavioIdToDataSourceIds">ZALSAVIO Id/Source Ids Dictionary</param>
        /// <param name="numInstruments">number of instruments to sample</param>
        /// <param name="startTime">time to sample, null for immediate start</param>
        /// <param name="startTimeout">timeout for ZALSAVIO engine to start sampling</param>
        /// <param name="stopTime">time to stop sampling (a window's end), null for no set end</param>
        /// <returns>true if sampling start correctly</returns>
        public static bool StartZalsavioSampling(IZalsavioEngine zalsavioEngine, Dictionary<Guid, IList<long>> uniqueZalsavioIdToDataSourceIds, uint numInstruments, DateTime? startTime, DateTime? startTimeout = null, DateTime? stopTime = null)
        {
            if (uniqueZalsavioIdToDataSourceIds == null)
            {
                return false;
            }

            // This records only the FAHIs whose Start call succeeded, so a rollback releases
            // exactly what was reserved and started.
            var startedSources = new Dictionary<Guid, IList<long>>();
            DateTime syncStart;
            if (startTime != null)
            {
                syncStart = (DateTime)startTime;
            }
            else
            {
                var now = DateTime.UtcNow;
                // An immediate start is truncated to the whole second in UTC, so every ZALSAVIO in
                // this call gets the same sync time.
                syncStart = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
            }

            bool started = false;
            foreach (var kvPair in uniqueZalsavioIdToDataSourceIds)
            {
                var idsToSample = kvPair.Value;
                // Empty source lists and the empty Guid are skipped before reserving, so no
                // registry reservation is made for them.
                if (idsToSample.Count == 0) continue;
                if (IsNullZalsavio(kvPair.Key)) continue;

                // The registry can hand back fewer sources than were requested. Only those
                // returned are started and recorded.
                var sources = SubjectRegistry.Instance.ReserveSubjects(kvPair.Key, idsToSample, numInstruments);
                if (sources.Count > 0)
                {
                    started = zalsavioEngine.SamplingEngine.Start(kvPair.Key, sources, syncStart, stopTime);
                    // A start that returns after the timeout counts as failed and is rolled back.
                    if (started && startTimeout != null && DateTime.UtcNow > startTimeout.Value)
                    {
                        started = false;
                        startedSources.Add(kvPair.Key, sources.ToArray());
                    }
                    if (!started)
                    {
                        GarrezoLogger.ErrorFormat(Resources.FailedZalsavioSourceStart, kvPair.Key);
                        SubjectRegistry.Instance.ReleaseSubjects(kvPair.Key, sources.ToList(), numInstruments);
                        // After the first failed start, no further FAHIs are attempted. The
                        // sources already started are stopped below.
                        break;
                    }

                    //save actual sources we are sampling from
                    long[] sampledSources = new long[sources.Count];
                    sources.CopyTo(sampledSources, 0);
                    startedSources.Add(kvPair.Key, sampledSources);
                }
                else
                {
                    //this can happen if ZALSAVIO components don't agree if there are enough devices to support sampling.
                    GarrezoLogger.ErrorFormat(Resources.EmptySourcesZalsavioSource, kvPair.Key);
                    // A ZALSAVIO with nothing to reserve is logged but does not fail the overall
                    // start.
                    started = true;
                }
            }

            // The result reflects the last ZALSAVIO processed. If every entry was skipped before
            // reserving, or the dictionary was empty, this stays false and the rollback runs over
            // an empty set.
            if (!started)
            {
                StopZalsavioSampling(zalsavioEngine, startedSources, numInstruments, null);
            }

            return started;
        }

        /// <summary>
        /// Stops sampling on all Units with a list of unique ids and source ids.
        /// </summary>
        /// <param name="zalsavioEngine">ZalsavioEngine object</param>
        /// <param name="uniqueZalsavioIdToDataSourceIds">ZALSAVIO Id/Source Ids Dictionary</param>
        /// <param name="numDevices">number of devices being sampled</param>
        /// <param name="stopTime">time to stop sampling, null for immediate stop</param>
        public static void StopZalsavioSampling(IZalsavioEngine zalsavioEngine, Dictionary<Guid, IList<long>> uniqueZalsavioIdToDataSourceIds, uint numDevices, DateTime? stopTime = null)
        {
            foreach (var kvPair in uniqueZalsavioIdToDataSourceIds)
            {
                // Subjects are released in the registry even for the empty Guid, and that entry is
                // never sent to the engine. Engine Stop is only called for the sources the
                // registry reports as released.
                IList<long> sourceIds = SubjectRegistry.Instance.ReleaseSubjects(kvPair.Key, kvPair.Value, numDevices);
                if (sourceIds.Count > 0)
                {
                    if (IsNullZalsavio(kvPair.Key)) continue;
                    zalsavioEngine.SamplingEngine.Stop(kvPair.Key, sourceIds, stopTime);
                }
            }
        }

        /// <summary>
        /// Starts sampling for a specified experiment and list of subjects
        /// </summary>
        /// <param name="experiment">the experiment/pwcs file we are running</param>
        /// <param name="zalsavioEngine">initialized zalsavio engine</param>
        /// <param name="subjectIdList">list of subject to sample</param>
        /// <param name="startTime">sampling start time, null for immediate start</param>
        /// <param name="startTimeout">timeout for ZALSAVIO engine to start sampling</param>
        /// <returns>true if sampling is started</returns>
        public static bool StartExperimentSampling(Experiment experiment, IZalsavioEngine zalsavioEngine, IList<long> subjectIdList, DateTime? startTime, DateTime? startTimeout = null)
        {
            var idMap = BuildZalsavioSourceMap(experiment, subjectIdList);
            if (idMap == null)
            {
                return false;
            }

            // The same count is passed on start and on stop, so reservation and release in the
            // registry are made with matching numbers.
            uint numInstruments = CountZalsavioChannels(experiment, subjectIdList);

            bool started = StartZalsavioSampling(zalsavioEngine, idMap, numInstruments, startTime, startTimeout);
            if (started)
            {
                //set state and notify others
                SetSubjectsSamplingState(experiment, subjectIdList, SamplingStateEnum.Producing, zalsavioEngine);
            }
            return started;
        }

        /// <summary>
        /// Stops sampling for a specified experiment and list of subjects
        /// </summary>
        /// <param name="experiment">the experiment/pwcs file we are running</param>
        /// <param name="zalsavioEngine">initialized zalsavio engine</param>
        /// <param name="subjectIdList">list of subject to sample</param>
        /// <param name="stopTime">sampling stop time, null for immediate stop</param>
        /// <returns>true is sampling is stopped</returns>
        public static bool StopExperimentSampling(Experiment experiment, IZalsavioEngine zalsavioEngine, IList<long> subjectIdList, DateTime? stopTime = null)
        {
            var idMap = BuildZalsavioSourceMap(experiment, subjectIdList);
            if (idMap == null) 
            {
                return false;
            }

            uint numInstruments = CountZalsavioChannels(experiment, subjectIdList);

            // Stop does not report failure. Subjects are always marked NotSampling, and true is
            // returned once the map can be built.
            StopZalsavioSampling(zalsavioEngine, idMap, numInstruments, stopTime);

            //set state and notify others
            SetSubjectsSamplingState(experiment, subjectIdList, SamplingStateEnum.NotSampling, zalsavioEngine);
            return true;
        }

        /// <summary>
        /// Raises sampling state event when a subject has changed sample state
        /// </summary>
        /// <param name="experiment">Experiment object</param>
        /// <param name="subjectIdList">list of subject for sampling</param>
        /// <param name="updatedState">state to update to</param>
        /// <param name="zalsavioEngine">instance of instantiated ZalsavioEngine</param>
        public static void SetSubjectsSamplingState(Experiment experiment, IList<long> subjectIdList, SamplingStateEnum updatedState, IZalsavioEngine zalsavioEngine)
        {
            foreach (var id in subjectIdList)
            {
                long uniqueSubjectId = id;
                var subject = experiment.Subjects.FirstOrDefault(sub => sub.SubjectId == uniqueSubjectId);
                if (subject != null)
                {
                    // The requested state is only a proposal. ComputeSamplingState can replace it
                    // based on the channels, configuration and hardware.
                    subject.SamplingState = ComputeSamplingState(subject, updatedState, zalsavioEngine);
                }
            }
            var samplingArgs = new SamplingStateEventArgs()
            {
                Type = SamplingStateEventArgs.SamplingStateEventType.SubjectStateChange,
            };
            
            // A single change event is raised for the whole batch, even if no listed subject was
            // found.
            SamplingManagerInstance.SamplingManager.RaiseSamplingStateEvent(samplingArgs);
        }

        /// <summary>
        /// Revalidates the sampling state of a subject
        /// </summary>
        /// <param name="subject">the subject</param>
        /// <param name="zalsavioEngine">instance of instantiated ZalsavioEngine</param>
        public static void RefreshSubjectSamplingState(Subject subject, IZalsavioEngine zalsavioEngine)
        {
            subject.SamplingState = ComputeSamplingState(subject, subject.SamplingState, zalsavioEngine);
        }

        /// <summary>
        /// Validates subject sampling, and returns state
        /// </summary>
        /// <param name="subj">the subject</param>
        /// <param name="updatedState">the new state</param>
        /// <param name="zalsavioEngine">instance of instantiated ZalsavioEngine</param>
        /// <returns>the new state for the subject</returns>
        public static SamplingStateEnum ComputeSamplingState(Subject subj, SamplingStateEnum updatedState, IZalsavioEngine zalsavioEngine)
        {
            if (subj.Channels.Count == 0) //can't sample if it has no channels
            {
                return SamplingStateEnum.Unable;
            }

            //WxPsw 29914:  test if all channels are disabled, unable to sample since we are removing header channel
            if (subj.Channels.All(chan => chan.IsEnabled == false))
            {
                return SamplingStateEnum.Unable;
            }

            // Each ZALSAVIO's configuration is checked once per subject, however many enabled channels
            // point at it.
            var checkedZalsavio = new List<Guid>();
            foreach (var chan in subj.Channels)
            {
                if (!chan.IsEnabled) continue; //ignore disabled channels

                var zalsavioId = chan.HardwareChannelIdentifier.ZalsavioId;
                // Channels with no hardware assigned (empty ZALSAVIO id) are not checked against the
                // configuration.
                if (zalsavioId == Guid.Empty) continue;
                if (checkedZalsavio.Contains(zalsavioId)) continue;

                var message = zalsavioEngine.Configuration.CheckCurrentConfiguration(zalsavioId);
                // A null result and an empty list both mean the configuration is acceptable. Any
                // message at all makes the subject Unable.
                if (message != null)
                {
                    if (message.Count > 0)
                    {
                        return SamplingStateEnum.Unable;
                    }
                }
                checkedZalsavio.Add(zalsavioId);
            }

            // These transitions depend on both the current and the requested state. Ready to
            // Unable becomes Discovering, and Discovering to NotSampling becomes Unable. They take
            // effect before the hardware disconnect check.
            if (subj.SamplingState == SamplingStateEnum.Ready && updatedState == SamplingStateEnum.Unable)
            {
                return SamplingStateEnum.Discovering;
            }
            else if(subj.SamplingState == SamplingStateEnum.Discovering && updatedState == SamplingStateEnum.NotSampling)
            { 
                return SamplingStateEnum.Unable;
            }
            else if (SamplingManagerInstance.SamplingManager.IsSubjectHardwareDisconnected(subj))
            {
                return SamplingStateEnum.Unable;
            }

            return updatedState;
        }

        /// <summary>
        /// Enumerates the ids of subjects that are not sampling and have no sampling type.
        /// </summary>
        /// <param name="experiment">Experiment object</param>
        /// <param name="subjectIdList">list of subjects</param>
        /// <returns></returns>
        public static IEnumerable<long> EnumerateIdleSubjectIds(Experiment experiment, IList<long> subjectIdList)
        {
            // This is a lazy iterator. It runs only when enumerated, and a subject id not in the
            // experiment throws a NullReferenceException on access.
            foreach (var id in subjectIdList)
            {
                long uniqueSubjectId = id;
                var subject = experiment.Subjects.FirstOrDefault(sub => sub.SubjectId == uniqueSubjectId);
                // A subject is idle only when its state is none of Ready, Discovering, Producing
                // and Unable, and its SamplingId is 0.
                if (subject.SamplingState != SamplingStateEnum.Ready && 
                    subject.SamplingState != SamplingStateEnum.Discovering && 
                    subject.SamplingState != SamplingStateEnum.Producing && 
                    subject.SamplingState != SamplingStateEnum.Unable)
                    {
                    if (subject.SamplingId == 0)
                    {
                        yield return subject.SubjectId;
                    }
                }
            }
        }

        /// <summary>
        /// Enumerates the ids of subjects that have no sampling type.
        /// </summary>
        /// <param name="experiment">Experiment object</param>
        /// <param name="subjectIdList">list of subjects</param>
        /// <returns></returns>
        public static IEnumerable<long> EnumerateUnassignedSubjectIds(Experiment experiment, IList<long> subjectIdList)
        {
            foreach (var id in subjectIdList)
            {
                long uniqueSubjectId = id;
                // An id with no matching subject yields null here and throws when enumerated.
                var subject = experiment.Subjects.FirstOrDefault(sub => sub.SubjectId == uniqueSubjectId);
                if (subject.SamplingId == 0)
                {
                    yield return subject.SubjectId;
                }
            }
        }

		private static bool IsNullZalsavio(Guid guid)
		{
			if(guid == Guid.Empty)
			{
				return true;
			}
			return false;
		}
    }
}
