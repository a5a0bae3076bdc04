// Stand-in for the review part of the lost native main program, the part that handed the advanced
// search plug-in (019) its IGarrezoReview. ExperimentReview offers the experiment's subjects and
// channels, and its averaged results (read through 022's ResultsDatabase) as review's log lines:
// line n of a subject is its n-th averaging interval, its log time the interval's start. Elapsed
// times are nanoseconds from the first result's start; the results' times are taken as stored.
// The review has no waveform, cycles, marks or templates, and no screen: those members answer
// nothing, and redraw, sync and the editing calls of the search window do nothing.
//
//   mono GarrezoHost.exe <experiment folder> Review
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Garrezo.AdvancedSearch;
using Garrezo.AdvancedSearch.Interfaces;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Models.DomainModel;
using Garrezo.AdvancedSearch.Models.Engine;
using Garrezo.Objects;
using AlgorithmInfo = Garrezo.AdvancedSearch.Models.DomainModel.AlgorithmInfo;
using ExperimentSubject = Garrezo.Objects.Subject;
using ReviewChannel = Garrezo.AdvancedSearch.Models.DomainModel.Channel;
using ReviewSubject = Garrezo.AdvancedSearch.Models.DomainModel.Subject;

namespace GarrezoHost
{
    public class ExperimentReview : IGarrezoReview
    {
        /// <summary>One averaging interval of a subject: elapsed start and end, and each channel's parameter values.</summary>
        private class LogLine
        {
            public long Start;
            public long End;
            public readonly Dictionary<long, Dictionary<int, float>> Values = new Dictionary<long, Dictionary<int, float>>();
        }

        private class Segments : IChannelSegments
        {
            private readonly SegmentTime _segment;
            public Segments(SegmentTime segment) { _segment = segment; }
            public long GetNumSegments() { return _segment.EndTime < 0 ? 0 : 1; }
            public SegmentTime GetSegmentAt(long index) { return index == 0 ? _segment : SegmentTime.Invalid; }
        }

        private readonly Experiment _experiment;
        private readonly DateTime _origin;
        private readonly Dictionary<long, ReviewSubject> _subjects = new Dictionary<long, ReviewSubject>();
        private readonly Dictionary<int, AlgorithmInfo> _algorithms = new Dictionary<int, AlgorithmInfo>();
        private readonly Dictionary<long, long> _channelSubject = new Dictionary<long, long>();
        private readonly Dictionary<long, List<LogLine>> _lines = new Dictionary<long, List<LogLine>>();

        /// <summary>
        /// Reads the subjects (those of a species the search knows), their channels, the parameters
        /// each channel's algorithm has in the results, and all averaged results.
        /// </summary>
        public ExperimentReview(Experiment experiment)
        {
            _experiment = experiment;
            var averages = new Dictionary<long, List<AverageData>>();
            using (var results = new ResultsDatabase(experiment))
            {
                foreach (ExperimentSubject subject in experiment.Subjects)
                {
                    ESpecies species;
                    if (!Enum.TryParse(subject.Species, true, out species))
                    {
                        continue;
                    }
                    var reviewSubject = new ReviewSubject(subject.SubjectId, subject.Name, species);
                    foreach (SubjectChannel channel in subject.Channels)
                    {
                        int algorithmId = channel.AlgorithmInfo.AlgorithmId;
                        List<ChannelParameterLabel> labels = results.ReadIndividualChannelParameterLabelsForExport(channel).ToList();
                        AlgorithmInfo algorithm;
                        if (!_algorithms.TryGetValue(algorithmId, out algorithm))
                        {
                            string name = labels.Count > 0 ? labels[0].AlgorithmLabel : algorithmId.ToString(CultureInfo.InvariantCulture);
                            _algorithms[algorithmId] = algorithm = new AlgorithmInfo(algorithmId, name, name);
                        }
                        foreach (ChannelParameterLabel label in labels)
                        {
                            algorithm.ParameterDictionary[(int)label.ParameterId] = new AlgorithmParameter((int)label.ParameterId, label.ParameterName, label.ParameterName);
                        }
                        // the review has no waveform: the channel's rate is that of its results
                        reviewSubject.Channels.Add(new ReviewChannel(channel.SubjectChannelId, channel.Label, algorithmId, 1));
                        _channelSubject[channel.SubjectChannelId] = subject.SubjectId;
                    }
                    _subjects[subject.SubjectId] = reviewSubject;
                    averages[subject.SubjectId] = results.ReadEnumerableAverageData(subject).ToList();
                }
            }
            List<AverageData> all = averages.Values.SelectMany(a => a).ToList();
            _origin = all.Count > 0 ? all.Min(a => a.StartTime) : DateTime.MinValue;
            foreach (var subject in averages)
            {
                var lines = new List<LogLine>();
                foreach (var interval in subject.Value.GroupBy(a => a.StartTime).OrderBy(g => g.Key))
                {
                    var line = new LogLine { Start = Elapsed(interval.Key), End = interval.Max(a => Elapsed(a.EndTime)) };
                    foreach (AverageData average in interval.Where(a => a.Value != null && !(a.Value is DBNull)))
                    {
                        Dictionary<int, float> values;
                        if (!line.Values.TryGetValue(average.SubjectChannelID, out values))
                        {
                            line.Values[average.SubjectChannelID] = values = new Dictionary<int, float>();
                        }
                        values[(int)average.ParameterID] = Convert.ToSingle(average.Value, CultureInfo.InvariantCulture);
                    }
                    lines.Add(line);
                }
                _lines[subject.Key] = lines;
            }
        }

        /// <summary>
        /// Opens the experiment without sampling, runs each search its advanced search configuration
        /// holds, prints each hit, writes the report into the experiment folder and stores the
        /// configuration back.
        /// </summary>
        public static int Run(string folder)
        {
            string file = Path.Combine(folder, Path.GetFileName(folder) + ".DravadexExp");
            if (!File.Exists(file))
            {
                Console.Error.WriteLine("No experiment {0}", file);
                return 1;
            }
            Experiment experiment = new Experiment();
            Experiment.CurrExperiment = experiment;
            try
            {
                if (!experiment.LoadExperiment(file, true, false, () => true))
                {
                    throw new InvalidOperationException("Experiment could not be opened: " + file);
                }
                Console.WriteLine("Reviewing experiment {0}", experiment.ExperimentFilePath);
                var review = new ExperimentReview(experiment);
                var manager = (AdvancedSearchManager)AdvancedSearchManager.GetInstance(review);
                try
                {
                    manager.SetConfiguration(experiment.AdvancedSearchConfiguration);
                    IList<Search> searches = StartSearches(manager);
                    int hits = 0;
                    foreach (Search search in searches)
                    {
                        while (search.Status != SearchStatus.Completed && search.Status != SearchStatus.Stopped)
                        {
                            Thread.Sleep(20);
                        }
                        foreach (MatchResultSegment hit in manager.GetSearchResults(search.PrimaryChannel.Id, search.SearchDefinition.Id, -1, -1).OrderBy(s => s.LogTime))
                        {
                            Console.WriteLine("Hit '{0}' subject '{1}' at {2:O}", search.SearchDefinition.Name, search.Subject.Name, review.GetRealTimeFromElapsedTime(hit.LogTime));
                            hits++;
                        }
                    }
                    Console.WriteLine("Searches: {0}, hits: {1}", searches.Count, hits);

                    // as the report dialog does: the stored layout or the default one, then the file
                    if (manager.SearchConfig.ReportConfig == null)
                    {
                        manager.SearchConfig.ReportConfig = ReportConfig.GetDefaultReportConfig(manager.SearchConfig, manager.ReviewConfig);
                    }
                    manager.SearchConfig.ReportConfig.File = Path.Combine(experiment.ExperimentFolder,
                        string.Format("{0} Advanced Search {1:yyyy-MM-dd_HH-mm-ss}.xlsx", experiment.ExperimentName, DateTime.Now));
                    ReportGenerationStatus status = manager.SearchService.GenerateReport(manager.SearchConfig);
                    Console.WriteLine("Report {0}: {1}", manager.SearchConfig.ReportConfig.File, status.Status);

                    experiment.AdvancedSearchConfiguration = manager.GetConfiguration();
                    Module1.SaveExperiment();
                    manager.ConfigurationSaved();
                    return 0;
                }
                finally
                {
                    manager.Shutdown();
                    AdvancedSearchManager.DestroyInstance();
                }
            }
            finally
            {
                Module1.UnloadExperiment();
            }
        }

        /// <summary>
        /// What the search window does when it opens, without the window: a search for each valid
        /// search definition associated with each channel, started base searches first.
        /// </summary>
        private static IList<Search> StartSearches(AdvancedSearchManager manager)
        {
            ISearchConfig config = manager.SearchConfig;
            foreach (ReviewSubject subject in manager.ReviewConfig.LoadedSubjectsDictionary.Values)
            {
                foreach (ReviewChannel channel in subject.Channels)
                {
                    foreach (Guid id in config.GetValidChannelAssociatedSearchDefinitions(channel.Id, manager.ReviewConfig) ?? new List<Guid>())
                    {
                        SearchDefinition definition = config.GetSearchDefinition(id);
                        config.AddSearch(new Search(definition, channel, subject, SearchHelper.GetAssociatedChannels(channel, subject, definition, config)));
                    }
                }
            }
            IList<Search> searches = config.OrganizeSearches(config.GetSearches(), true) ?? new List<Search>();
            foreach (Search search in searches)
            {
                manager.SearchService.AddSearch(search, config);
            }
            return searches;
        }

        private long Elapsed(DateTime time)
        {
            return (time.Ticks - _origin.Ticks) * 100;
        }

        private List<LogLine> Lines(long subjectId)
        {
            List<LogLine> lines;
            return _lines.TryGetValue(subjectId, out lines) ? lines : new List<LogLine>();
        }

        private LogLine Line(long subjectId, long index)
        {
            List<LogLine> lines = Lines(subjectId);
            return index >= 0 && index < lines.Count ? lines[(int)index] : null;
        }

        /// <summary>The index of the first line whose log time is at or after the time (the count if none).</summary>
        private static int FirstAtOrAfter(List<LogLine> lines, long time)
        {
            int index = lines.FindIndex(l => l.Start >= time);
            return index < 0 ? lines.Count : index;
        }

        /// <summary>A channel's data: its subject's results from the first start to the last end.</summary>
        private SegmentTime Span(long channelId)
        {
            long subjectId;
            List<LogLine> lines = _channelSubject.TryGetValue(channelId, out subjectId) ? Lines(subjectId) : new List<LogLine>();
            return lines.Count == 0 ? SegmentTime.Invalid : new SegmentTime(lines[0].Start, lines.Max(l => l.End));
        }

        /// <summary>Fills the values the channel has on the line; the others are unknown.</summary>
        private bool FillLine(long channelId, long logLine, float[] values, bool averages)
        {
            long subjectId;
            LogLine line = _channelSubject.TryGetValue(channelId, out subjectId) ? Line(subjectId, logLine) : null;
            if (line == null)
            {
                return false;
            }
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = SearchHelper.UnknownValue;
            }
            Dictionary<int, float> channelValues;
            if (averages && line.Values.TryGetValue(channelId, out channelValues))
            {
                foreach (var value in channelValues.Where(v => v.Key >= 0 && v.Key < values.Length))
                {
                    values[value.Key] = value.Value;
                }
            }
            return true;
        }

        public void LoadReviewConfig(IReviewConfig reviewConfig)
        {
            foreach (var algorithm in _algorithms)
            {
                reviewConfig.LoadedAlgorithmInfosDictionary[algorithm.Key] = algorithm.Value;
            }
            foreach (var subject in _subjects)
            {
                reviewConfig.LoadedSubjectsDictionary[subject.Key] = subject.Value;
            }
            reviewConfig.P3Version = GarrezoVersion.Garrezo6X;
            reviewConfig.TempDirectory = Path.GetTempPath();
            reviewConfig.ReviewFilePath = _experiment.ExperimentFilePath;
            reviewConfig.RawFilePath = _experiment.ExperimentFolder;
            reviewConfig.ExperimentFolderPath = _experiment.ExperimentFolder;
            reviewConfig.ExperimentName = _experiment.ExperimentName;
            reviewConfig.UserName = Environment.UserName;
        }

        public bool TlsSetThreadIndexValue() { return true; }

        // review's screen: nothing to sync or redraw
        public void SyncData(long channelId, long i64CursorTime, long i64StartTime, long i64EndTime) { }
        public void RedrawChannel(long channelId) { }
        public uint GetGraphPageBackgroundColor() { return 0xFFFFFF; }
        public int GetAlgoMarksInfo(long channelId, int algoType, MarkLabel[] labels, out bool showCycleNum) { showCycleNum = false; return 0; }

        // editing calls of the search window, which does not run here
        public void DeleteCycles(long channelId, IList<SegmentTime> segments) { }
        public void AddBadDataMarks(long channelId, IList<SegmentTime> segments) { }

        public string GetLoggingRate()
        {
            LogLine line = _lines.Values.SelectMany(l => l).FirstOrDefault();
            return line == null ? string.Empty : TimeSpan.FromTicks((line.End - line.Start) / 100).ToString();
        }

        public long GetSampleData(long channelId, int iPresentation, long lStartTime, long lEndTime, float[] afSampleData) { return 0; }

        public DateTime GetRealTimeFromElapsedTime(long elapsedTime)
        {
            return new DateTime(_origin.Ticks + elapsedTime / 100, _origin.Kind);
        }

        public void GetElapsedTimeString(double dElapsed, out string managedTime, out string managedMSec, int iPrecision)
        {
            TimeSpan span = TimeSpan.FromTicks((long)(dElapsed / 100));
            managedTime = string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}", (long)span.TotalHours, span.Minutes, span.Seconds);
            managedMSec = span.Milliseconds.ToString("000", CultureInfo.InvariantCulture);
        }

        // no pauses: linear time is elapsed time
        public long GetLinearTimeFromElapsedTime(long channelId, long elapsedRime) { return elapsedRime; }

        // no cycles (beats): the review holds averaged results only
        public bool GetMarkOffsetsByCycle(long channelId, int begCycle, int endCycle, uint[] alMarkOffsets, int iNumMarks) { return false; }
        public long GetCycleFromLogMarkOffset(long channelId, long lLogMarkOffset) { return -1; }
        public long GetLogMarkOffsetFromCycle(long channelId, long lCycleId) { return -1; }
        public int GetDisplayCycleNum(long channelId, long lCycleId) { return -1; }
        public long GetCyclesCount(long channelId) { return 0; }
        public long GetCycleFromLogMarkTime(long channelId, long lLogMarkTime) { return -1; }
        public long GetLogMarkTimeFromCycle(long channelId, long lCycleId) { return -1; }
        public bool GetPreviousCycle(long channelId, long refTime, out long cycleId) { cycleId = -1; return false; }
        public bool GetNextCycle(long channelId, long refTime, out long cycleId) { cycleId = -1; return false; }

        public bool GetCycleTimes(long channelId, long cycleId, out long logTime, out long startTime, out long endTime)
        {
            logTime = startTime = endTime = 0;
            return false;
        }

        public long GetMatchingCycle(long origChannelId, long cycleId, long matchChannelId) { return -1; }
        public string GetMarksSectionName() { return string.Empty; }
        public bool GetBeatData(long channelId, long lCycleId, float[] afBeatData) { return false; }

        public bool GetAvgData(long channelId, long lLogLine, float[] afAvgData)
        {
            return FillLine(channelId, lLogLine, afAvgData, true);
        }

        // the results hold no standard deviations: they are unknown
        public bool GetStdDevData(long channelId, long lLogLine, float[] afSdData)
        {
            return FillLine(channelId, lLogLine, afSdData, false);
        }

        public bool GetAvgAndStdDevData(long channelId, long lLogLine, float[] afAvgData, float[] afSdData)
        {
            return FillLine(channelId, lLogLine, afAvgData, true) && FillLine(channelId, lLogLine, afSdData, false);
        }

        public long GetAvgResultsCount(long subjectId) { return Lines(subjectId).Count; }

        public bool GetLogTimeFromLogLine(long subjectId, long logLine, out long logTime)
        {
            LogLine line = Line(subjectId, logLine);
            logTime = line == null ? 0 : line.Start;
            return line != null;
        }

        /// <summary>The line in effect at the time: the last one whose log time is at or before it.</summary>
        public bool GetLogLineFromLogTime(long subjectId, long logMarkTime, out long logLine)
        {
            logLine = FirstAtOrAfter(Lines(subjectId), logMarkTime + 1) - 1;
            return logLine >= 0;
        }

        public bool GetPreviousLogLine(long subjectId, long refTime, out long logLine)
        {
            logLine = FirstAtOrAfter(Lines(subjectId), refTime) - 1;
            return logLine >= 0;
        }

        public bool GetNextLogLine(long subjectId, long refTime, out long logLine)
        {
            List<LogLine> lines = Lines(subjectId);
            logLine = FirstAtOrAfter(lines, refTime);
            return logLine < lines.Count;
        }

        public bool GetLogLineTimes(long subjectId, long logLineIndex, out long logTime, out long startTime, out long endTime)
        {
            LogLine line = Line(subjectId, logLineIndex);
            logTime = startTime = line == null ? 0 : line.Start;
            endTime = line == null ? 0 : line.End;
            return line != null;
        }

        public bool AreParameterCalculationsInProgress() { return false; }

        public bool AreBothTimesInSameAnalysisSegment(long channelId, long time1, long time2)
        {
            return AreBothTimesInSameSegment(channelId, time1, time2);
        }

        public bool AreBothTimesInSameSegment(long channelId, long time1, long time2)
        {
            SegmentTime segment;
            return GetDataSegmentThatHasTime(channelId, time1, out segment) && time2 >= segment.StartTime && time2 <= segment.EndTime;
        }

        public IChannelSegments GetDataSegments(long channelId) { return new Segments(Span(channelId)); }
        public IChannelSegments GetAnalysisSegments(long channelId) { return new Segments(Span(channelId)); }

        public bool GetAnalysisSegmentThatHasTime(long channelId, long time, out SegmentTime seg)
        {
            return GetDataSegmentThatHasTime(channelId, time, out seg);
        }

        public bool GetDataSegmentThatHasTime(long channelId, long time, out SegmentTime seg)
        {
            seg = Span(channelId);
            bool has = seg.EndTime >= 0 && time >= seg.StartTime && time <= seg.EndTime;
            seg = has ? seg : SegmentTime.Invalid;
            return has;
        }

        public long GetChannelDataLength(long channelId)
        {
            SegmentTime span = Span(channelId);
            return span.EndTime < 0 ? 0 : span.EndTime - span.StartTime;
        }

        // no bad data marks are read: all data is good
        public long GetChannelGoodDataLength(long channelId) { return GetChannelDataLength(channelId); }

        public long GetSubjectDataLength(long subjectId)
        {
            List<LogLine> lines = Lines(subjectId);
            return lines.Count == 0 ? 0 : lines.Max(l => l.End) - lines[0].Start;
        }

        public long GetDataLength() { return GetDataEndTime() - GetDataStartTime(); }
        public long GetDataStartTime() { return 0; }
        public long GetDataEndTime() { return _lines.Values.SelectMany(l => l).Select(l => l.End).DefaultIfEmpty(0).Max(); }
        public bool IsReviewParserSegmentsOnly() { return false; }
        public bool IsCycleTagged(long channelId, int iCycle, Guid netGuid) { return false; }
        public string GetTemplateLibraryName(long channelId) { return string.Empty; }

        // no access card: no feature is permitted, no impersonation, no signature file
        public long GetFeatureMask(EControlledFeatures featureMask) { return 0; }
        public bool SecurityImpersonate() { return false; }
        public void SecurityRevertToSelf() { }
        public bool SecurityCreateSigFile(string filename) { return false; }
    }
}
