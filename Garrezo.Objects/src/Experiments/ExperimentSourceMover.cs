/*
 * Moves the non-soft channels of one named source from one subject to another inside an
 * Experiment. MoveSource first looks on the target for a disabled channel group with the same
 * signal types; if one exists, that group takes over the source's hardware and source settings.
 * Otherwise, channels without acquired data are transferred as objects, and channels with data are
 * copied. Channels with data stay disabled on the current subject in both cases. Before the
 * channel loop it enforces a 512-channel ceiling. Afterwards it reconciles Bpr and
 * ambient-pressure channels on both subjects through ExperimentHardwareChangeHandler and makes
 * sure each non-empty subject has a trigger channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garrezo.Logger;

namespace Garrezo.Objects.Experiments
{
    public class ExperimentSourceMover
    {
        /// <summary>
        /// Supplies the subject list used for channel counting, ids for new channels and the slot
        /// list searched for the ambient-pressure device.
        /// </summary>
        private readonly Experiment _experiment;
        /// <summary>
        /// Passed through to the Bpr and ambient reconciliation calls; this class does not call it
        /// itself.
        /// </summary>
        private readonly IDerivedParameterFactory derivedParameterFactory;

        public ExperimentSourceMover(Experiment experiment, IDerivedParameterFactory derivedParameterFactory)
        {
            _experiment = experiment;
            this.derivedParameterFactory = derivedParameterFactory;
        }

        public void MoveSource(string sourceDescription, Subject currentSubject, Subject targetSubject)
        {
            // Snapshot of the source's channels in Channels order; that order matters for the
            // SignalTypeId sequence comparison and the index pairing below.
            var currentSourceChannelsBeingMoved = currentSubject.Channels.Where(x => x.SourceDescription == sourceDescription).ToList();

            // A coupled group is a target source group whose channels are all disabled and whose
            // SignalTypeId sequence equals the moving channels' sequence in order. Example: moving
            // types [A, B] match a disabled target group [A, B] but not [B, A] or [A].
            // FirstOrDefault yields null when no group matches.
            var coupleWithinTarget = targetSubject.Channels.GroupBy(x => x.SourceDescription).FirstOrDefault(x => x.All(y => !y.IsEnabled) && x.Select(z => z.SignalTypeId).SequenceEqual(
                    currentSourceChannelsBeingMoved.Select(y => y.SignalTypeId)));

            var isCoupled = coupleWithinTarget != null;

            if (isCoupled)
            {
                // SequenceEqual guarantees both lists have the same count, so index i is valid in
                // each. Each target channel takes the enabled flag, hardware identifier and source
                // fields of its partner, including the source description.
                var couplingSources = coupleWithinTarget.ToList();
                for (var i = 0; i < couplingSources.Count; i++)
                {
                    var currentCoupleSource = currentSourceChannelsBeingMoved[i];
                    var targetCoupleSource = couplingSources[i];
                    targetCoupleSource.IsEnabled = currentCoupleSource.IsEnabled;
                    targetCoupleSource.HardwareChannelIdentifier = currentCoupleSource.HardwareChannelIdentifier;
                    targetCoupleSource.SourceDescription = currentCoupleSource.SourceDescription;
                    targetCoupleSource.SourceLocation = currentCoupleSource.SourceLocation;
                    targetCoupleSource.SourceDeviceType = currentCoupleSource.SourceDeviceType;
                    targetCoupleSource.SourceBatteryVoltageWarningThreshold = currentCoupleSource.SourceBatteryVoltageWarningThreshold;
                    targetCoupleSource.SourceBatteryOnTimeWarningThreshold = currentCoupleSource.SourceBatteryOnTimeWarningThreshold;
                }
            }

            // The projected total is the current total plus the channels that will be duplicated
            // (acquired-data channels of this source, zero when coupled) plus one. Example: 500
            // channels with 11 acquired gives 512 and passes; with 12 acquired it gives 513 and
            // throws.
            var currentChannelCountTotal = _experiment.Subjects.SelectMany(x => x.Channels).Count();
            var currentGroupChannelCount = isCoupled ? 0 : currentSubject.Channels.Count(x => x.HasAcquiredData && x.SourceDescription == sourceDescription);
            if (currentChannelCountTotal + currentGroupChannelCount + 1 > 512)
            {
                throw new InvalidOperationException($"Cannot move source because Garrezo does not currently support more than {512} channels. This operation would result in too many channels across all subjects.");
            }

            // Read once before the loop, so channels added to the target during the loop do not
            // change it.
            var isTargetSubjectAlreadyHasTrigger = targetSubject.Channels.Any(x => x.IsTrigger);
            // Removal is deferred until after the loop so that currentSubject.Channels is not
            // modified while the foreach enumerates it.
            var channelsToRemoveFromCurrentSubject = new List<SubjectChannel>();

            foreach (var currentChannel in currentSubject.Channels)
            {
                if (currentChannel.SourceDescription != sourceDescription)
                {
                    continue;
                }

                // Soft channels are neither moved nor removed; they remain on the current subject.
                if (currentChannel.IsSoftChannel)
                {
                    continue;
                }

                // A channel with acquired data stays on the current subject, disabled, so its data
                // remains attached there; only a fresh copy without data goes to the target.
                if (currentChannel.HasAcquiredData)
                {
                    if (!isCoupled)
                    {
                        // The copy gets a new experiment id, HasAcquiredData false and clones of
                        // both AlgorithmInfo objects, so later edits to one channel do not reach
                        // the other. It is a trigger only if the original was one and the target
                        // had none.
                        var targetChannel = new SubjectChannel
                        {
                            SubjectChannelId = _experiment.GenerateId(),
                            HasAcquiredData = false,
                            IsTrigger = !isTargetSubjectAlreadyHasTrigger && currentChannel.IsTrigger,
                            HardwareChannelIdentifier = currentChannel.HardwareChannelIdentifier,
                            IsEnabled = currentChannel.IsEnabled,
                            Label = currentChannel.Label,
                            SignalFamily = currentChannel.SignalFamily,
                            SignalTypeId = currentChannel.SignalTypeId,
                            SourceDescription = currentChannel.SourceDescription,
                            SourceLocation = currentChannel.SourceLocation,
                            SourceDeviceType = currentChannel.SourceDeviceType,
                            SourceBatteryVoltageWarningThreshold = currentChannel.SourceBatteryVoltageWarningThreshold,
                            SourceBatteryOnTimeWarningThreshold = currentChannel.SourceBatteryOnTimeWarningThreshold,
                            Units = currentChannel.Units,
                            AlgorithmInfo = (AlgorithmInfo)currentChannel.AlgorithmInfo.Clone(),
                            AlgorithmInfoReview = (AlgorithmInfo)currentChannel.AlgorithmInfoReview.Clone()
                        };
                        var _ = targetSubject.Channels.Add(targetChannel);
                        GarrezoLogger.InfoFormat("Adding  channel {0} to subject {1} because the source has acquired data.", targetChannel.Label, targetSubject.Name);
                    }

                    currentChannel.IsEnabled = false;

                    foreach (var parameter in currentChannel.AlgorithmInfo.DerivedParameters)
                    {
                        parameter.IsDigitalDisplayEnabled = false;
                        parameter.IsAlarmEnabled = false;
                    }
                }
                else
                {
                    // Without acquired data, the channel object itself moves to the target. When
                    // coupled, the target's existing channel already stands in for it, so it is
                    // only removed.
                    if (!isCoupled)
                    {
                        // Clearing the flag keeps the target's existing trigger as its only one
                        // from this move.
                        if (isTargetSubjectAlreadyHasTrigger)
                        {
                            currentChannel.IsTrigger = false;
                        }

                        var _ = targetSubject.Channels.Add(currentChannel);
                        GarrezoLogger.InfoFormat("Moving channel {0} to subject {1}.", currentChannel.Label, targetSubject.Name);
                    }

                    channelsToRemoveFromCurrentSubject.Add(currentChannel);
                }
            }

            foreach (var channel in channelsToRemoveFromCurrentSubject)
            {
                currentSubject.Channels.Remove(channel);
                GarrezoLogger.InfoFormat("Removing channel {0} from subject {1}.", channel.Label, currentSubject.Name);
            }

            // Both subjects are reconciled because each has just gained or lost channels. The
            // channel total passed in is recomputed after the additions and removals.
            var movedCount = ExperimentHardwareChangeHandler.ReconcileBpr(targetSubject, _experiment.Subjects.Sum(x => x.Channels.Count), derivedParameterFactory);
            ExperimentHardwareChangeHandler.ReconcileBpr(currentSubject, _experiment.Subjects.Sum(x => x.Channels.Count), derivedParameterFactory);

            // FirstOrDefault yields null when the experiment has no ambient-pressure slot; that
            // value is passed on as it is.
            var ambientSlot = _experiment.Slots.FirstOrDefault(x => x.DeviceType == ZalsavioDeviceType.AmbientPressure);
            ExperimentHardwareChangeHandler.ReconcileAmbient(targetSubject, ambientSlot, derivedParameterFactory);
            ExperimentHardwareChangeHandler.ReconcileAmbient(currentSubject, ambientSlot, derivedParameterFactory);


            // Runs last, so it sees both subjects after reconciliation.
            SetChannelWithLowestNumberToIstrigger(currentSubject);
            SetChannelWithLowestNumberToIstrigger(targetSubject);
        }


        /// <summary>
        /// When a subject has channels but none is marked as trigger, makes the first channel in
        /// Channels enumeration order the trigger. An empty subject, or one that already has a
        /// trigger, is left unchanged.
        /// </summary>
        private static void SetChannelWithLowestNumberToIstrigger(Subject subject)
        {
            if (!subject.Channels.Any())
            {
                return;
            }

            var atLeastOneTriggerChannelIsPresent = subject.Channels.Any(x => x.IsTrigger);
            if (!atLeastOneTriggerChannelIsPresent)
            {
                subject.Channels.First().IsTrigger = true;
            }
        }
    }
}
