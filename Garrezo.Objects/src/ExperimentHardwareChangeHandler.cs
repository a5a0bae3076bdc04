/*
 * Reconciles an experiment's subjects and their channels with the hardware slots now present.
 * UpdateSubjects drives the work in order: it removes or disables channels whose hardware
 * vanished, checks a name limit, rebinds groups of disabled channels to matching new slots, and
 * checks a channel limit. It then creates or re-enables channels for the remaining slots and runs
 * every subject through ReconcileAmbient and ReconcileBpr, which share a running channel count.
 * ReconcileMonitored runs last. Everything mutates the Experiment given to the constructor in
 * place, so a limit result returned midway leaves the earlier changes applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garrezo.Logger;

namespace Garrezo.Objects
{
    /// <summary>
    /// Holds only the experiment and the factory that builds derived parameters for each algorithm
    /// it assigns, so each UpdateSubjects call rebuilds its working sets from the experiment.
    /// </summary>
    public class ExperimentHardwareChangeHandler
    {
        /// <summary>
        /// Outcome of UpdateSubjects. Either limit result stops the update where it is.
        /// AmbientWarning is returned only after a full run, when some subject has an enabled
        /// Pressure channel but no enabled Ambient-family channel.
        /// </summary>
        public enum UpdateSubjectsResult
        {
            Success,
            SubjectLimitExceeded,
            ChannelLimitExceeded,
            AmbientWarning,
        }

        private readonly Experiment _experiment;
        private readonly IDerivedParameterFactory _derivedParameterFactory;

        public ExperimentHardwareChangeHandler(Experiment experiment, IDerivedParameterFactory derivedParameterFactory)
        {
            _experiment = experiment;
            _derivedParameterFactory = derivedParameterFactory;
        }

        public UpdateSubjectsResult UpdateSubjects()
        {
            // Despite the variable name, this keeps every slot whose device type is not
            // AmbientPressure. ToList makes a local copy, so the slots that
            // ReassignDisabledChannelsToSlots removes vanish only from this list and stay in the
            // experiment.
            var ambientSlot = _experiment.Slots.Where(slot => slot.DeviceType != ZalsavioDeviceType.AmbientPressure).ToList();

            // Captured before stale channels are removed, so it still holds ids that
            // RemoveDisabledSubjectChannelsWithNoSignals may drop below.
            var existingChannelIds = new HashSet<HardwareChannelIdInfo>(
                _experiment.Subjects.SelectMany(subject => subject.Channels).Select(subj => subj.HardwareChannelIdentifier));

            // ToDictionary throws ArgumentException if two of these hardware channels share an
            // Identifier.
            var existingChannels = ambientSlot.SelectMany(slot => slot.Channels).ToDictionary(channel => channel.Identifier);

            RemoveDisabledSubjectChannelsWithNoSignals();

            // Hardware channels that no subject uses yet. The slot loop below creates subject
            // channels for ids still in this set, and reassignment removes the ids it rebinds.
            var existingChannelIdsToDelete = new HashSet<HardwareChannelIdInfo>(existingChannels.Keys.Except(existingChannelIds));

            var subjectNames = _experiment.Subjects.Where(subject => subject.IsEnabled()).Select(subject => subject.Name).ToList();
            var ambientSlotNames = ambientSlot.Select(slot => SlotName(slot)).Distinct().ToList();

            var subjectAndSlotNames = subjectNames.Union(ambientSlotNames).ToList();
            // Union removes duplicates. For example, 120 enabled subject names plus 10 slot names,
            // 3 of which match subjects, give 127 and pass; 9 unmatched slot names would give 129
            // and stop here, after stale channels were already removed.
            if (subjectAndSlotNames.Count > 128) return UpdateSubjectsResult.SubjectLimitExceeded;

            // Subject names must be unique, or ToDictionary throws. Disabled subjects are
            // included, so a slot can be matched to one of them by name.
            var subjectsByName = _experiment.Subjects.ToDictionary(subject => subject.Name);

            // Must run before the slot loop: rebound slots leave the local list and their ids
            // leave the set, so the loop neither adds them again nor re-enables them twice.
            ReassignDisabledChannelsToSlots(ambientSlot, subjectsByName, existingChannelIdsToDelete);

            var ambientSlotToBeDeleted = false;
            var foundAmbientSlot = _experiment.Slots.FirstOrDefault(slot => slot.DeviceType == ZalsavioDeviceType.AmbientPressure);
            if ( foundAmbientSlot != null )
                ambientSlotToBeDeleted = true;

            // Estimated total after the update: every current subject channel plus each new
            // hardware id. For example, 10 subject channels and 4 new ids give 14, which the
            // branches below adjust before the 512 check.
            var existingChannelIdDeleteCount = _experiment.Subjects.SelectMany(subject => subject.Channels).Count() + existingChannelIdsToDelete.Count;

            var channelsToDeleteCount = existingChannelIdDeleteCount;
            if (!ambientSlotToBeDeleted)
            {
                // With no ambient pressure slot, ReconcileAmbient will drop Ambient channels
                // without acquired data from subjects with a Pressure channel. Those are taken off
                // the estimate, e.g. 14 minus 2 gives 12.
                var deleteCount = _experiment.Subjects.Where(subject => subject.Channels.Count(channel => channel.SignalFamily == KnownZalsavioSignalFamily.Pressure) > 0).Sum(subject => subject.Channels.Count(channel => channel.SignalFamily == KnownZalsavioSignalFamily.Ambient && !channel.HasAcquiredData));

                if (deleteCount > 0)
                    channelsToDeleteCount -= deleteCount;
            }
            else
            {
                // With an ambient slot, each slot that has a Pressure channel is expected to need
                // an ambient channel. Only the surplus over already enabled Ambient channels is
                // added: 3 slots and 1 enabled channel add 2, giving 16 from 14.
                var ambientChannelCount = _experiment.Slots.Count(slot => slot.Channels.Count(channel => channel.SignalFamily == KnownZalsavioSignalFamily.Pressure) > 0);
                var disabledChannelCount = _experiment.Subjects.SelectMany(subject => subject.Channels).Count(channel => channel.SignalFamily == KnownZalsavioSignalFamily.Ambient && channel.IsEnabled);

                var ambientChannelCountDelta = ambientChannelCount - disabledChannelCount;
                if ( ambientChannelCountDelta > 0 )
                    channelsToDeleteCount = existingChannelIdDeleteCount + ambientChannelCountDelta;
            }

            // Returns after reassignment has already changed channels and the local slot list.
            if (channelsToDeleteCount > 512) return UpdateSubjectsResult.ChannelLimitExceeded;

            // A hardware default algorithm is kept only if the experiment knows that id.
            var algorithmIds = new HashSet<int>(_experiment.Algorithms.Select(algorithm => algorithm.Id));

            foreach (var ambientSlotToAdd in ambientSlot)
            {
                var ambientSlotName = SlotName(ambientSlotToAdd);
                Subject subject = null;
                var firstHardwareChannel = ambientSlotToAdd.Channels.FirstOrDefault();
                if (firstHardwareChannel != null)
                {
                    var firstIdentifier = firstHardwareChannel.Identifier;
                    // Matches an existing subject on SourceId and ZalsavioId only, so a subject that
                    // already holds any channel from this source receives the new channels. The
                    // slot name is only used when no subject matches.
                    subject = _experiment.Subjects.FirstOrDefault(subj => subj.Channels.Any(channel => channel.HardwareChannelIdentifier.SourceId == firstIdentifier.SourceId && channel.HardwareChannelIdentifier.ZalsavioId == firstIdentifier.ZalsavioId));
                }
                if (subject == null)
                    subjectsByName.TryGetValue(ambientSlotName, out subject);
                // Groups this slot's channels by signal type name, so unnamed channels of a
                // repeated type can be numbered.
                var hardwareNameById = ambientSlotToAdd.Channels.ToLookup(channel => channel.SignalTypeName);

                foreach (var hardwareChannel in ambientSlotToAdd.Channels)
                {
                    if (existingChannelIdsToDelete.Contains(hardwareChannel.Identifier))
                    {
                        // A subject is created only when this slot contributes at least one new
                        // channel. It is registered by name so later slots with the same name join
                        // it.
                        if (subject == null)
                        {
                            subject = new Subject()
                            {
                                Name = ambientSlotName,
                                Gender = null,
                                Species = "",
                                SamplingState = SamplingStateEnum.Error
                            };
                            _experiment.Subjects.Add(subject);
                            subjectsByName[ambientSlotName] = subject;
                        }

                        var channelName = hardwareChannel.Name;
                        if (string.IsNullOrEmpty(channelName))
                        {
                            // One channel of its type takes the bare type name. If there are two
                            // unnamed channels of type Temp, they get 1-based positions in the
                            // group: Temp 1 and Temp 2.
                            var hardwareNameChannels = hardwareNameById[hardwareChannel.SignalTypeName].ToList();
                            if (hardwareNameChannels.Count == 1)
                                channelName = hardwareChannel.SignalTypeName;
                            else
                                channelName = $"{hardwareChannel.SignalTypeName} {hardwareNameChannels.IndexOf(hardwareChannel) + 1}";
                        }

                        var defaultAlgorithmId = hardwareChannel.DefaultAlgorithmId;
                        if (!algorithmIds.Contains(defaultAlgorithmId))
                            defaultAlgorithmId = 12;

                        // IsTrigger is true only for the first channel a subject receives, because
                        // it is evaluated before the Add below.
                        var channel = new SubjectChannel()
                        {
                            Label = channelName,
                            SourceDescription = ambientSlotToAdd.Description,
                            SourceLocation = ambientSlotToAdd.Location,
                            SourceDeviceType = ambientSlotToAdd.DeviceType,
                            SourceBatteryVoltageWarningThreshold = ambientSlotToAdd.BatteryVoltageWarningThreshold,
                            SourceBatteryOnTimeWarningThreshold = ambientSlotToAdd.BatteryOnTimeWarningThreshold,
                            HardwareChannelIdentifier = hardwareChannel.Identifier,
                            IsTrigger = !subject.Channels.Any(),
                            SignalFamily = hardwareChannel.SignalFamily,
                            SignalTypeId = hardwareChannel.SignalTypeId,
                            Units = hardwareChannel.DefaultUnits,
                            IsEnabled = true,
                        };
                        // The live and review algorithm info each get their own derived-parameter
                        // set from a separate factory call.
                        channel.AlgorithmInfo.SetAlgorithm(defaultAlgorithmId, string.Empty, _derivedParameterFactory.CreateDerivedParameters(defaultAlgorithmId));
                        channel.AlgorithmInfoReview.SetAlgorithm(defaultAlgorithmId, string.Empty, _derivedParameterFactory.CreateDerivedParameters(defaultAlgorithmId));

                        subject.Channels.Add(channel);

                        GarrezoLogger.InfoFormat("Added {0} channel to {1}", channel.Label, subject.Name);
                    }
                    else if (subject != null)
                    {
                        // Only a non-soft channel bound to this exact hardware id is refreshed.
                        // SingleOrDefault throws if two such channels exist on the subject.
                        var subjectChannel = subject.Channels.SingleOrDefault(channel => channel.HardwareChannelIdentifier == hardwareChannel.Identifier && !channel.IsSoftChannel);
                        if (subjectChannel != null)
                        {
                            subjectChannel.IsEnabled = true;
                            subjectChannel.SourceDescription = ambientSlotToAdd.Description;
                            subjectChannel.SourceLocation = ambientSlotToAdd.Location;
                            subjectChannel.SourceBatteryVoltageWarningThreshold = ambientSlotToAdd.BatteryVoltageWarningThreshold;
                            subjectChannel.SourceBatteryOnTimeWarningThreshold = ambientSlotToAdd.BatteryOnTimeWarningThreshold;

                            GarrezoLogger.InfoFormat("Enabled existing {0} channel on {1}", subjectChannel.Label, subject.Name);
                        }
                    }
                }
            }

            // Despite its name, this flag is set when a subject with an enabled Pressure channel
            // is still left without an enabled Ambient channel after ReconcileAmbient. It alone
            // triggers AmbientWarning.
            var someSubjectHasAmbientChannels = false;
            // Counts subjects that have a Bpr-device channel but no algorithm-1 channel at all.
            // These are subtracted from the estimate before ReconcileBpr adjusts it further.
            var pressureSubjectsWithoutAmbientChannels = 0;
            foreach (var subject in _experiment.Subjects)
            {
                ReconcileAmbient(subject, foundAmbientSlot, _derivedParameterFactory);

                if (subject.Channels.Count(channel => channel.SignalFamily == KnownZalsavioSignalFamily.Pressure && channel.IsEnabled) > 0)
                {
                    if (subject.Channels.Count(channel => channel.SignalFamily == KnownZalsavioSignalFamily.Ambient && channel.IsEnabled) == 0)
                        someSubjectHasAmbientChannels = true;
                }
                if (subject.Channels.Count(channel => channel.SourceDeviceType == ZalsavioDeviceType.Bpr) > 0)
                {
                    if (subject.Channels.Count(channel => channel.AlgorithmInfo.AlgorithmId == 1) == 0)
                        pressureSubjectsWithoutAmbientChannels++;
                }
            }

            channelsToDeleteCount -= pressureSubjectsWithoutAmbientChannels;

            // The count is threaded through each subject. ReconcileBpr adds one for every soft
            // channel it tries to create.
            foreach (var subject in _experiment.Subjects)
                channelsToDeleteCount = ReconcileBpr(subject, channelsToDeleteCount, _derivedParameterFactory);

            if (channelsToDeleteCount > 512) return UpdateSubjectsResult.ChannelLimitExceeded;

            ReconcileMonitored();

            if (someSubjectHasAmbientChannels)
                return UpdateSubjectsResult.AmbientWarning;
            return UpdateSubjectsResult.Success;
        }

        /// <summary>
        /// For a subject with an enabled Pressure channel, ensures it has an enabled channel from
        /// the ambient slot. For any other subject, it removes or disables that subject's
        /// Ambient-family channels.
        /// </summary>
        public static void ReconcileAmbient(Subject subject, HardwareSlot ambientSlot, IDerivedParameterFactory derivedParameterFactory)
        {
            if (subject.Channels.Count(channel => channel.SignalFamily == KnownZalsavioSignalFamily.Pressure && channel.IsEnabled) > 0)
            {
                // With no ambient slot present, pressure subjects are left exactly as they are.
                if (ambientSlot == null) return;

                if (subject.Channels.Count(channel => channel.SourceDeviceType == ZalsavioDeviceType.AmbientPressure && channel.IsEnabled) <= 0)
                {
                    // Only the ambient slot's first channel is ever attached. Its name defaults to
                    // BPC, and it uses algorithm id 34 for both live and review.
                    var hardwareChannel = ambientSlot.Channels.FirstOrDefault();
                    if (hardwareChannel != null)
                    {
                        var channelName = hardwareChannel.Name;
                        if (string.IsNullOrEmpty(channelName))
                            channelName = "BPC";

                        var channel = new SubjectChannel()
                        {
                            Label = channelName,
                            SourceDescription = ambientSlot.Description,
                            SourceLocation = ambientSlot.Location,
                            SourceDeviceType = ambientSlot.DeviceType,
                            SourceBatteryVoltageWarningThreshold = ambientSlot.BatteryVoltageWarningThreshold,
                            SourceBatteryOnTimeWarningThreshold = ambientSlot.BatteryOnTimeWarningThreshold,
                            HardwareChannelIdentifier = hardwareChannel.Identifier,
                            IsTrigger = !subject.Channels.Any(),
                            SignalFamily = hardwareChannel.SignalFamily,
                            SignalTypeId = hardwareChannel.SignalTypeId,
                            Units = hardwareChannel.DefaultUnits,
                            IsEnabled = true,
                        };
                        channel.AlgorithmInfo.SetAlgorithm(34, string.Empty, derivedParameterFactory.CreateDerivedParameters(34));
                        channel.AlgorithmInfoReview.SetAlgorithm(34, string.Empty, derivedParameterFactory.CreateDerivedParameters(34));

                        // Add returns false when the collection refuses the channel. An equal
                        // channel is then found through CompareTo and re-enabled if it is
                        // disabled; otherwise an error is logged.
                        if (!subject.Channels.Add(channel))
                        {
                            var existingSubjectChannel = subject.Channels.FirstOrDefault(c => c.CompareTo(channel) == 0);
                            if (existingSubjectChannel != null && !existingSubjectChannel.IsEnabled)
                            {
                                existingSubjectChannel.IsEnabled = true;
                                GarrezoLogger.InfoFormat("Enabled existing pre-hardware change {0} channel on {1}", existingSubjectChannel.Label, subject.Name);
                            }
                            else
                            {
                                GarrezoLogger.ErrorFormat("Unable to add {0} channel to {1}", channel.Label, subject.Name);
                            }
                        }
                        else
                        {
                            GarrezoLogger.InfoFormat("Added {0} channel to {1}", channel.Label, subject.Name);
                        }
                    }
                }
            }
            else
            {
                // ToList snapshots the matches before Remove changes the collection. Channels with
                // acquired data survive this pass and are disabled by the next loop.
                foreach (var channel in subject.Channels.Where(channel => channel.SignalFamily == KnownZalsavioSignalFamily.Ambient && !channel.HasAcquiredData).ToList())
                {
                    subject.Channels.Remove(channel);
                    GarrezoLogger.InfoFormat("Removed unused {0} channel from {1}", channel.Label, subject.Name);
                }

                // This loop iterates the live collection, which works because it only changes
                // IsEnabled.
                foreach (var channel in subject.Channels.Where(channel => channel.SignalFamily == KnownZalsavioSignalFamily.Ambient && channel.IsEnabled))
                {
                    channel.IsEnabled = false;
                    GarrezoLogger.InfoFormat("Disabled unused {0} channel from {1}", channel.Label, subject.Name);
                }
            }
        }

        /// <summary>
        /// Keeps a subject's soft BPR channel in step with its algorithm-1 channel. It returns the
        /// input count plus one for each soft channel it attempts.
        /// </summary>
        public static int ReconcileBpr(Subject subject, int channelCount, IDerivedParameterFactory derivedParameterFactory)
        {
            var newChannelCount = channelCount;

            var subjectChannelsToAdd = new List<SubjectChannel>();
            var subjectChannelsToDelete = new List<SubjectChannel>();

            // A subject with a Bpr channel but no enabled algorithm-1 channel queues its first Bpr
            // channel for deletion. A subject with no Bpr channel but some algorithm-1 channel
            // queues that channel as the source of a new soft channel.
            if (subject.Channels.Count(channel => channel.SourceDeviceType == ZalsavioDeviceType.Bpr) > 0)
            {
                if (subject.Channels.Count(channel => channel.AlgorithmInfo.AlgorithmId == 1 && channel.IsEnabled) <= 0)
                    subjectChannelsToDelete.Add(subject.Channels.FirstOrDefault(channel => channel.SourceDeviceType == ZalsavioDeviceType.Bpr));
            }
            else if (subject.Channels.Count(channel => channel.AlgorithmInfo.AlgorithmId == 1) > 0)
            {
                subjectChannelsToAdd.Add(subject.Channels.FirstOrDefault(channel => channel.AlgorithmInfo.AlgorithmId == 1));
            }

            foreach (var subjectChannel in subjectChannelsToAdd)
            {
                if (subjectChannel == null) continue;

                // The count rises before the derived-parameter check, so it grows even when the
                // channel below is not added. Once it passes 512, the loop stops.
                newChannelCount++;
                if (newChannelCount > 512) break;

                // The soft id uses an empty Guid, zero, and the subject's current channel count,
                // so it depends on how many channels exist at this moment.
                var softChannelId = new HardwareChannelIdInfo(Guid.Empty, 0, subject.Channels.Count());

                var channel = new SubjectChannel()
                {
                    Label = "BPR",
                    SourceDescription = subjectChannel.SourceDescription,
                    SourceLocation = subjectChannel.SourceLocation,
                    SourceDeviceType = ZalsavioDeviceType.Bpr,
                    SourceBatteryVoltageWarningThreshold = subjectChannel.SourceBatteryVoltageWarningThreshold,
                    SourceBatteryOnTimeWarningThreshold = subjectChannel.SourceBatteryOnTimeWarningThreshold,
                    HardwareChannelIdentifier = softChannelId,
                    IsTrigger = !subject.Channels.Any(),
                    SignalFamily = KnownZalsavioSignalFamily.Soft,
                    SignalTypeId = subjectChannel.SignalTypeId,
                    Units = subjectChannel.Units,
                    IsEnabled = subjectChannel.IsEnabled,
                    IsSoftChannel = true,
                    IsHidden = false,
                    DependantChannelId = subjectChannel.SubjectChannelId,
                };
                channel.AlgorithmInfo.SetAlgorithm(35, string.Empty, derivedParameterFactory.CreateDerivedParameters(35));
                channel.AlgorithmInfoReview.SetAlgorithm(35, string.Empty, derivedParameterFactory.CreateDerivedParameters(35));
                if (newChannelCount > 512 || !AtLeastOneDerivedParameter(channel))
                    channel.IsEnabled = false;

                // A soft channel whose algorithm 35 yields no derived parameters is never added.
                if (AtLeastOneDerivedParameter(channel))
                {
                    if (!subject.Channels.Add(channel))
                    {
                        var existingSubjectChannel = subject.Channels.FirstOrDefault(c => c.CompareTo(channel ) == 0);
                        if (existingSubjectChannel != null && !existingSubjectChannel.IsEnabled)
                        {
                            existingSubjectChannel.IsEnabled = true;
                            GarrezoLogger.InfoFormat("Enabled {0} channel on {1}", existingSubjectChannel.Label, subject.Name);
                        }
                        else
                        {
                            GarrezoLogger.ErrorFormat("Unable to add {0} channel to {1}", channel.Label, subject.Name);
                        }
                    }
                    else
                    {
                        GarrezoLogger.InfoFormat("Added {0} channel to {1}", channel.Label, subject.Name);
                    }
                }
            }
            // A queued Bpr channel without acquired data is removed. One with data is removed only
            // if the subject has no algorithm-1 channel at all; otherwise it is disabled.
            foreach (var subjectChannel in subjectChannelsToDelete)
            {
                if (!subjectChannel.HasAcquiredData)
                {
                    subject.Channels.Remove(subjectChannel);

                    GarrezoLogger.InfoFormat("Removed {0} channel from {1}", subjectChannel.Label, subject.Name);
                }
                else if (subject.Channels.FirstOrDefault(channel => channel.AlgorithmInfo.AlgorithmId == 1) == null)
                {
                    subject.Channels.Remove(subjectChannel);

                    GarrezoLogger.InfoFormat("Removed {0} channel from {1}", subjectChannel.Label, subject.Name);
                }
                else
                {
                    subjectChannel.IsEnabled = false;
                }
            }

            // If an enabled algorithm-1 channel exists, the first disabled Bpr channel is switched
            // back on. This covers a source that was disabled earlier and has since been
            // re-enabled.
            if (subject.Channels.Count(channel => channel.IsEnabled && channel.AlgorithmInfo.AlgorithmId == 1) > 0)
            {
                var diSubjectChannel = subject.Channels.FirstOrDefault(channel => channel.SourceDeviceType == ZalsavioDeviceType.Bpr && !channel.IsEnabled);
                if ( diSubjectChannel !=null )
                    diSubjectChannel.IsEnabled = true;
            }

            return newChannelCount;
        }

        /// <summary>
        /// Subjects that are not enabled go back to continuous sampling and priority index 0.
        /// </summary>
        private void ReconcileMonitored()
        {
            foreach (var subject in _experiment.Subjects)
            {
                if (!subject.IsEnabled())
                {
                    subject.SamplingId = SamplingTypeID.Continuous;
                    subject.PriorityIndex = 0;
                }
            }
        }

        /// <summary>
        /// Rebinds a new slot to a subject with the same slot name, when that subject has a fully
        /// disabled channel group of matching signal types. Iterates backwards so RemoveAt keeps
        /// the indexes still to be visited valid.
        /// </summary>
        private static void ReassignDisabledChannelsToSlots(List<HardwareSlot> slots, Dictionary<string, Subject> subjectsByName, HashSet<HardwareChannelIdInfo> existingNonContinuousChannelIdsToDelete)
        {
            for (int i = slots.Count - 1; i >= 0; i--)
            {
                var slot = slots[i];

                var key = SlotName(slot);
                Subject subject;
                subjectsByName.TryGetValue(key, out subject);

                if (subject != null)
                {
                    var subjectChannels = SubjectChannels(subject, slot, existingNonContinuousChannelIdsToDelete);

                    if (subjectChannels != null)
                    {
                        // Index j pairs hardware channel and subject channel by position.
                        // SequenceEqual in SubjectChannels guarantees both lists have the same
                        // length and signal-type order.
                        for (int j = 0; j < subjectChannels.Count; ++j)
                        {
                            var hardwareChannel = slot.Channels[j];
                            var subjectChannel = subjectChannels[j];

                            subjectChannel.IsEnabled = true;
                            subjectChannel.HardwareChannelIdentifier = hardwareChannel.Identifier;
                            subjectChannel.SourceDescription = slot.Description;
                            subjectChannel.SourceLocation = slot.Location;
                            subjectChannel.SourceDeviceType = slot.DeviceType;
                            subjectChannel.SourceBatteryVoltageWarningThreshold = slot.BatteryVoltageWarningThreshold;
                            subjectChannel.SourceBatteryOnTimeWarningThreshold = slot.BatteryOnTimeWarningThreshold;

                            existingNonContinuousChannelIdsToDelete.Remove(hardwareChannel.Identifier);
                        }
                        slots.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Only a slot whose channels are all new qualifies. The result is the first group of
        /// subject channels, grouped by SourceDescription, that is entirely disabled and matches
        /// the slot's signal type ids in order; otherwise null.
        /// </summary>
        private static IList<SubjectChannel> SubjectChannels(Subject subject, HardwareSlot slot, HashSet<HardwareChannelIdInfo> existingNonContinuousChannelIdsToDelete)
        {
            if (slot.Channels.All(c => existingNonContinuousChannelIdsToDelete.Contains(c.Identifier)))
            {
                var signalTypeIds = slot.Channels.Select(c => c.SignalTypeId);

                var disabledSubjectChannelGroup = subject.Channels.GroupBy(c => c.SourceDescription).FirstOrDefault(
                    g => g.All(c => !c.IsEnabled) && g.Select(c => c.SignalTypeId).SequenceEqual(signalTypeIds));

                if (disabledSubjectChannelGroup != null)
                    return disabledSubjectChannelGroup.ToList();
            }
            return null;
        }

        /// <summary>
        /// An empty or null SlotName falls back to Description, and this name keys subject lookup
        /// and creation.
        /// </summary>
        private static string SlotName(HardwareSlot slot)
        {
            if (string.IsNullOrEmpty(slot.SlotName))
                return slot.Description;
            return slot.SlotName;
        }

        /// <summary>
        /// Finds non-soft subject channels whose hardware id is in no slot, ambient slots included.
        /// Those with acquired data are disabled and the others removed. Removals are collected
        /// first because the collection cannot change while it is enumerated.
        /// </summary>
        private void RemoveDisabledSubjectChannelsWithNoSignals()
        {
            var subjectHardwareIds = new HashSet<HardwareChannelIdInfo>(_experiment.Subjects.SelectMany(subject => subject.Channels).Select(subj => subj.HardwareChannelIdentifier));
            // ToDictionary throws if any two channels across all slots share an Identifier.
            var hardwareChannelIdMap = _experiment.Slots.SelectMany(slot => slot.Channels).ToDictionary(channel => channel.Identifier);
            var hardwareIdsNotUsedAnymore = subjectHardwareIds.Except(hardwareChannelIdMap.Keys);

            var unavailableHardwareIdsToHide = new List<HardwareChannelIdInfo>( hardwareIdsNotUsedAnymore );

            foreach (var subject in _experiment.Subjects)
            {
                var subChannelsToHide = new List<SubjectChannel>();
                foreach (var subjectChannel in subject.Channels)
                {
                    if (subjectChannel.IsSoftChannel == false)
                    {
                        if (unavailableHardwareIdsToHide.Contains(subjectChannel.HardwareChannelIdentifier))
                        {
                            if (subjectChannel.HasAcquiredData)
                            {
                                subjectChannel.IsEnabled = false;
                                GarrezoLogger.InfoFormat("Setting {0} channel on {1} as Not Enabled", subjectChannel.Label, subject.Name);
                            }
                            else
                            {
                                subChannelsToHide.Add(subjectChannel);
                            }
                        }
                    }
                }

                foreach (var subjectChannel in subChannelsToHide)
                {
                    subject.Channels.Remove(subjectChannel);
                    GarrezoLogger.InfoFormat("Removed {0} channel from {1}", subjectChannel.Label, subject.Name);
                }
            }

            // Runs after the removals, so subjects emptied by this pass are dropped in the same
            // call.
            RemoveEmptySubjects();
        }

        private void RemoveEmptySubjects()
        {
            var subjects = new List<Subject>();
            foreach (var subject in _experiment.Subjects)
            {
                // A subject is removed only if it has no channel outside the Ambient and Soft
                // families and no channel with acquired data. Ambient or soft channels alone do
                // not keep it.
                if (subject.Channels.Count(channel => channel.SignalFamily != KnownZalsavioSignalFamily.Ambient && channel.SignalFamily != KnownZalsavioSignalFamily.Soft) == 0)
                {
                    if (subject.Channels.Count(channel => channel.HasAcquiredData) == 0)
                    {
                        subjects.Add(subject);
                    }
                }
            }

            foreach (var subject in subjects)
            {
                _experiment.Subjects.Remove(subject);

                GarrezoLogger.InfoFormat("Removing subject {0} from {1} because they have no channels.", subject.Name, _experiment.ExperimentName);
            }
        }

        /// <summary>
        /// Checks only the live AlgorithmInfo. The review copy is built from the same algorithm id
        /// but is not consulted.
        /// </summary>
        private static bool AtLeastOneDerivedParameter(SubjectChannel dependantOnChannel)
        {
            if (dependantOnChannel.AlgorithmInfo.DerivedParameters.Count > 0)
                return true;

            return false;
        }
    }
}
