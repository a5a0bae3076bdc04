/*
 * Supplies the time-segment data behind data selection. It scans an experiment's waveform dataset
 * into ChannelSegment records, derives time bounds and data sizes from them, and checks chosen
 * segments for sample rate changes. Validation groups segments by channel, orders them by start
 * and reports each point where the inter-sample span differs from the previous one, converting
 * every reported time into the experiment's time zone for a user message. All members are static
 * and keep no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Garrezo.Objects;

namespace Garrezo.UI.DataSelectionControl
{
    internal static class SegmentDataProvider
    {
        /// <summary>
        /// Only segments whose channel is in channelIDs count; if none match, the result is the
        /// inverted pair (DateTime.MaxValue, DateTime.MinValue).
        /// </summary>
        public static Tuple<DateTime, DateTime> GetSelectedMinMax(IEnumerable<ChannelSegment> chosenSegments, IEnumerable<long> channelIDs)
        {
            var minStart = DateTime.MaxValue;
            var maxEnd = DateTime.MinValue;
            foreach (var segment in chosenSegments.Where(s => channelIDs.Contains(s.ChannelId)))
            {
                minStart = segment.Start < minStart ? segment.Start : minStart;
                maxEnd = segment.End > maxEnd ? segment.End : maxEnd;
            }
            return Tuple.Create(minStart, maxEnd);
        }

        /// <summary>
        /// RealTime and RealDuration definitions get the given real bounds, and every other
        /// definition type gets the full DateTime range. The channel and timeZero arguments do not
        /// affect the result.
        /// </summary>
        public static Tuple<DateTime, DateTime> GetChannelTimes(long channel, DateTime timeZero, DateTime realStart, DateTime realEnd, SegmentDefinitionType definitionType)
        {
            if (definitionType == SegmentDefinitionType.RealTime || definitionType == SegmentDefinitionType.RealDuration)
            {
                return Tuple.Create(realStart, realEnd);
            }
            return Tuple.Create(DateTime.MinValue, DateTime.MaxValue);
        }

        /// <summary>
        /// Validates against the time zone of the current experiment. It returns true with an empty
        /// message when no rate change is found; otherwise the message asks for a smaller selection
        /// and lists each change on its own line.
        /// </summary>
        public static bool ValidateSegments(out string message, IEnumerable<ChannelSegment> selectedDataSegments)
        {
            var stringBuilder = new StringBuilder();
            var valid = ValidateSegments(selectedDataSegments, stringBuilder, Experiment.CurrExperiment);

            if (!valid)
            {
                message = $"The selected data segments have sample rate changes.\nPlease load a subset of this data so that sample rate changes are not included.\n\n{stringBuilder}";
            }
            else
            {
                message = string.Empty;
            }

            return valid;
        }

        /// <summary>
        /// Same as the overload above, but for segments already grouped by channel key.
        /// </summary>
        public static bool ValidateSegments(out string message, Dictionary<int, List<ChannelSegment>> channelSelectedDataSegments)
        {
            var stringBuilder = new StringBuilder();
            var valid = ValidateSegments(channelSelectedDataSegments, stringBuilder, Experiment.CurrExperiment);

            if (!valid)
            {
                message = $"The selected data segments have sample rate changes.\nPlease load a subset of this data so that sample rate changes are not included.\n\n{stringBuilder}";
            }
            else
            {
                message = string.Empty;
            }

            return valid;
        }


        /// <summary>
        /// As a lazy iterator, it opens the dataset reader only on first enumeration and disposes
        /// it when enumeration ends or the enumerator is disposed. Segments come only from channels
        /// known to the experiment whose review algorithm info is set with a nonzero id.
        /// </summary>
        public static IEnumerable<ChannelSegment> ScanWaveformData(Experiment experiment)
        {
            using (var reader = new WaveformFile.WaveformDatasetReader())
            {
                reader.OpenDataset(experiment.ExperimentFolder);
                reader.ScanForAvailableData();

                foreach (var channelId in reader.GetChannelIds())
                {
                    SubjectChannel channel = experiment.GetChannelById(channelId); 

                    if (channel != null)
                    {
                        if (channel.AlgorithmInfoReview != null && channel.AlgorithmInfoReview.AlgorithmId != 0)
                        {
                            // Collects every channel, in any subject, that depends on this channel
                            // and also has a nonzero review algorithm; all subjects are rescanned
                            // for each channel.
                            List<long> softchannelIdsforthishardchannel = new List<long>();
                            foreach (Subject subj in experiment.Subjects)
                            {
                                foreach (SubjectChannel ch in subj.Channels)
                                {
                                    if (ch.DependantChannelId == channelId && ch.AlgorithmInfoReview != null && ch.AlgorithmInfoReview.AlgorithmId != 0)
                                    {
                                        softchannelIdsforthishardchannel.Add(ch.SubjectChannelId);
                                    }
                                }
                            }
                            var subjectId = experiment.SubjectChannelToSubjectMap[channelId];
                            // A subject id missing from the subject list gives an empty subject
                            // name.
                            var subject = experiment.Subjects.FirstOrDefault(s => s.SubjectId == subjectId);
                            string subjectName = subject == null ? "" : subject.Name;
                            // For each time segment, the channel's own record comes first,
                            // followed by one record per dependent channel that shares its times,
                            // sample span, subject and signal type id.
                            foreach (var segment in reader.GetChannelTimeSegments(channelId))
                            {
                                // The sample span is read at the segment's start, so each segment
                                // carries a single rate.
                                var ticks = reader.GetTicksPerSample(channelId, segment.Start);
                                yield return new ChannelSegment
                                {
                                    ChannelId = channelId,
                                    Label = FormatChannelLabel(channelId, experiment),
                                    Start = segment.Start,
                                    End = segment.End,
                                    InterSampleSpan = ticks,
                                    SubjectChannelID = channel.SubjectChannelId,
                                    SubjectId = subjectId,
                                    SubjectName = subjectName,
                                    SignalTypeId = channel.SignalTypeId
                                };
                                foreach (long  chan in softchannelIdsforthishardchannel)
                                {
                                    yield return new ChannelSegment
                                    {
                                        ChannelId = chan,
                                        Label = FormatChannelLabel(chan, experiment),
                                        Start = segment.Start,
                                        End = segment.End,
                                        InterSampleSpan = ticks,
                                        SubjectChannelID = chan,
                                        SubjectId = subjectId,
                                        SubjectName = subjectName,
                                        SignalTypeId = channel.SignalTypeId
                                    };
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Throws InvalidOperationException on an empty sequence, and GetMaxTime behaves the same
        /// way.
        /// </summary>
        public static DateTime GetMinTime(IEnumerable<ChannelSegment> availableSegments)
        {
            return availableSegments.Min(s => s.Start);
        }

        public static DateTime GetMaxTime(IEnumerable<ChannelSegment> availableSegments)
        {
            return availableSegments.Max(s => s.End);
        }
        /// <summary>
        /// Counts the whole samples in the span and multiplies by 2. For example, 10 s at a 1 ms
        /// span is 100,000,000 / 10,000 = 10,000 samples, giving 20,000. A zero span throws
        /// DivideByZeroException.
        /// </summary>
        public static long CalculateDataSize(DateTime start, DateTime end, TimeSpan interSampleSpan)
        {
            return ((end - start).Ticks / interSampleSpan.Ticks) * 2 ;

        }

        /// <summary>
        /// Appends one line per rate change to builder and returns false if there is any. Change
        /// times are treated as UTC and converted to the experiment's time zone, unless its id is
        /// empty, in which case they are printed unconverted.
        /// </summary>
        public static bool ValidateSegments(IEnumerable<ChannelSegment> selectedSegments, StringBuilder builder, Experiment experiment)
        {
            var allTimesOfSampleRateChanges = CheckForSampleRateChanges(selectedSegments);
            bool retVal = true;

            foreach (Tuple<string, DateTime> item in allTimesOfSampleRateChanges)
            {
                //Convert TIme To Experiment's Time Zone
                DateTime convertedTime = item.Item2;
                if (experiment.GlobalSettings.ExperimentTimeZoneID != "")
                {
                    var experimentTimeZone = TimeZoneInfo.FindSystemTimeZoneById(experiment.GlobalSettings.ExperimentTimeZoneID);
                    convertedTime = TimeZoneInfo.ConvertTimeFromUtc(item.Item2, experimentTimeZone);
                }

                builder.Append($"{item.Item1} at time {convertedTime}\n");
                retVal = false;
            }
            return retVal;
        }

        public static bool ValidateSegments(Dictionary<int, List<ChannelSegment>> channelSelectedDataSegments, StringBuilder builder, Experiment experiment)
        {
            var allTimesOfSampleRateChanges = CheckForSampleRateChanges(channelSelectedDataSegments);
            bool retVal = true;

            foreach (Tuple<string, DateTime> item in allTimesOfSampleRateChanges)
            {
                //Convert TIme To Experiment's Time Zone
                DateTime convertedTime = item.Item2;
                if (experiment.GlobalSettings.ExperimentTimeZoneID != "")
                {
                    var experimentTimeZone = TimeZoneInfo.FindSystemTimeZoneById(experiment.GlobalSettings.ExperimentTimeZoneID);
                    convertedTime = TimeZoneInfo.ConvertTimeFromUtc(item.Item2, experimentTimeZone);
                }

                builder.Append($"{item.Item1} at time {convertedTime}\n");
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Returns "Subject - Channel" for the first channel in any subject whose id matches,
        /// otherwise a placeholder such as "Unknown (ID = 42)".
        /// </summary>
        private static string FormatChannelLabel(long channelId, Experiment experiment)
        {
            foreach (var subject in experiment.Subjects)
            {
                foreach (var channel in subject.Channels)
                {
                    if (channelId == channel.SubjectChannelId)
                    {
                        return subject.Name + " - " + channel.Label;
                    }
                }
            }
            return "Unknown (ID = " + channelId + ")";
        }

        /// <summary>
        /// Each channel's first segment sets the baseline span, and every segment whose span
        /// differs from the last one seen is reported with its label and start. For example, spans
        /// of 1 ms, 1 ms, 2 ms and 1 ms report the third and fourth segments.
        /// </summary>
        public static List<Tuple<string, DateTime>> CheckForSampleRateChanges(IEnumerable<ChannelSegment> selectedSegments)
        {
            var result = new List<Tuple<string, DateTime>>();
            var selectedSegmentsSplitAcrossLists = SplitSegmentsIntoChannelLists(selectedSegments);

            if (selectedSegmentsSplitAcrossLists.Count == 0)
            {
                return result;
            }

            foreach (var channelId in selectedSegmentsSplitAcrossLists.Keys)
            {
                var channelSegments = selectedSegmentsSplitAcrossLists[channelId].OrderBy(s => s.Start);
                // First cannot fail here, because SplitSegmentsIntoChannelLists creates a list
                // only when it is adding a segment to it.
                var lastTickValue = channelSegments.First().InterSampleSpan;
                foreach (var currentSegment in channelSegments)
                {
                    if (currentSegment.InterSampleSpan != lastTickValue)
                    {
                        result.Add(new Tuple<string, DateTime>(currentSegment.Label, currentSegment.Start));
                        lastTickValue = currentSegment.InterSampleSpan;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// In this grouped variant, TimeSpan.MinValue marks that no baseline is set yet, so an
        /// empty channel list is simply skipped rather than failing on First.
        /// </summary>
        private static List<Tuple<string, DateTime>> CheckForSampleRateChanges(Dictionary<int, List<ChannelSegment>> channelSelectedDataSegments)
        {
            var result = new List<Tuple<string, DateTime>>();

            if (channelSelectedDataSegments.Count == 0)
            {
                return result;
            }

            foreach (var channelId in channelSelectedDataSegments.Keys)
            {
                var channelSegments = channelSelectedDataSegments[channelId].OrderBy(s => s.Start);
                TimeSpan lastTickValue = TimeSpan.MinValue;
                foreach (var currentSegment in channelSegments)
                {
                    if (lastTickValue == TimeSpan.MinValue) lastTickValue = currentSegment.InterSampleSpan;
                    if (currentSegment.InterSampleSpan != lastTickValue)
                    {
                        result.Add(new Tuple<string, DateTime>(currentSegment.Label, currentSegment.Start));
                        lastTickValue = currentSegment.InterSampleSpan;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Groups segments by ChannelId; sorting first leaves each list ordered by start, and no
        /// list is ever empty.
        /// </summary>
        private static Dictionary<long, List<ChannelSegment>> SplitSegmentsIntoChannelLists(IEnumerable<ChannelSegment> selectedSegments)
        {
            var result = new Dictionary<long, List<ChannelSegment>>();

            foreach (var selectedSegment in selectedSegments.OrderBy(s => s.Start))
            {
                if (!result.ContainsKey(selectedSegment.ChannelId))
                {
                    result[selectedSegment.ChannelId] = new List<ChannelSegment>();
                }
                result[selectedSegment.ChannelId].Add(selectedSegment);
            }

            return result;
        }
    }
}
