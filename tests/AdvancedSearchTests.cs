using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Garrezo.AdvancedSearch;
using Garrezo.AdvancedSearch.Interfaces;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Models.DataAccess;
using Garrezo.AdvancedSearch.Models.DomainModel;
using Garrezo.AdvancedSearch.Models.Engine;
using Xunit;

namespace Garrezo.Tests
{
    /// <summary>
    /// 019 Advanced Search: the plug-in run as its host runs it, over a review the test hands in.
    /// </summary>
    [Collection("AdvancedSearch")]
    public class AdvancedSearchTests
    {
        private const long ChannelId = 1;
        private const long SubjectId = 10;
        private const int EcgAlgorithm = 7;
        private const long Second = 1000000000L;

        // Heart rate of each cycle; a search for HR > 400 finds cycles 2, 4, 5 and 8.
        private static readonly float[] HeartRates = { 300, 320, 450, 310, 460, 470, 305, 300, 455, 300 };

        private static void WithSearch(Action<AdvancedSearchManager, Search> job)
        {
            var manager = (AdvancedSearchManager)AdvancedSearchManager.GetInstance(new TestReview(HeartRates));
            try
            {
                manager.SetConfiguration(null);
                var subject = manager.ReviewConfig.LoadedSubjectsDictionary[SubjectId];
                var channel = subject.Channels[0];
                var hr = new ClauseLhsInput(EcgAlgorithm, 0, 0, ERange.ECycle, 0);
                var definition = new SearchDefinition("High HR", new List<SearchClause>
                {
                    new SearchClause(0, EBoolAction.ESearchNa, new ClauseLhs(EFunction.EValue, hr, hr), EOperator.EGreaterThan, 400f)
                }, ESpecies.Rat);
                manager.SearchConfig.AddSearchDefinition(definition);
                var search = new Search(definition, channel, subject, subject.Channels);
                manager.SearchConfig.AddSearch(search);

                manager.SearchService.AddSearch(search, manager.SearchConfig);
                var deadline = DateTime.Now.AddSeconds(30);
                while (search.Status != SearchStatus.Completed && DateTime.Now < deadline)
                {
                    Thread.Sleep(20);
                }
                Assert.Equal(SearchStatus.Completed, search.Status);
                job(manager, search);
            }
            finally
            {
                manager.Shutdown();
                AdvancedSearchManager.DestroyInstance();
            }
        }

        [Fact]
        public void EngineStoresMatchesOfTheReviewAndRejectsARange()
        {
            WithSearch((manager, search) =>
            {
                var defId = search.SearchDefinition.Id;
                Assert.Equal(4, manager.GetMatchResultsCount(ChannelId, defId, MatchResultType.Accepted));
                var starts = manager.GetSearchResults(ChannelId, defId, -1, -1).Select(s => s.StartTime).OrderBy(t => t).ToList();
                Assert.Equal(new[] { 2 * Second, 4 * Second, 5 * Second, 8 * Second }, starts);
                Assert.True(manager.HaveResultsChanged());

                // The host rejects the matches from 3.9 s to 5.5 s: cycles 4 and 5.
                manager.RejectSearchResults(ChannelId, defId, RejectRangeType.Multi, 3900000000L, 5500000000L);
                Assert.Equal(2, manager.GetMatchResultsCount(ChannelId, defId, MatchResultType.Accepted));
                Assert.Equal(2, manager.GetMatchResultsCount(ChannelId, defId, MatchResultType.Rejected));
                Assert.Equal(new[] { 2 * Second, 8 * Second },
                    manager.GetSearchResults(ChannelId, defId, -1, -1).Select(s => s.StartTime).OrderBy(t => t).ToArray());
                var rejected = manager.GetMatchSegments(ChannelId, MatchResultType.Rejected)[defId].Select(s => s.StartTime).OrderBy(t => t);
                Assert.Equal(new[] { 4 * Second, 5 * Second }, rejected);

                // Single rejects the one match that starts at the given time.
                manager.RejectSearchResults(ChannelId, defId, RejectRangeType.Single, 8 * Second, -1);
                Assert.Equal(1, manager.GetMatchResultsCount(ChannelId, defId, MatchResultType.Accepted));

                manager.ResultsSaved();
                Assert.False(manager.HaveResultsChanged());
            });
        }

        [Fact]
        public void ReportIsWrittenAndOpensBack()
        {
            WithSearch((manager, search) =>
            {
                var file = Path.Combine(Path.GetTempPath(), "AdvancedSearchReport_" + Guid.NewGuid() + ".xlsx");
                try
                {
                    // As the report dialog does: the default layout, then the chosen file.
                    manager.SearchConfig.ReportConfig = ReportConfig.GetDefaultReportConfig(manager.SearchConfig, manager.ReviewConfig);
                    manager.SearchConfig.ReportConfig.File = file;
                    var status = manager.SearchService.GenerateReport(manager.SearchConfig);
                    Assert.Equal(ReportGenerationStatusType.Sucess, status.Status);

                    using (var document = SpreadsheetDocument.Open(file, false))
                    {
                        var workbookPart = document.WorkbookPart;
                        var sheetNames = workbookPart.Workbook.Descendants<Sheet>().Select(s => s.Name.Value).ToList();
                        Assert.Equal(2, sheetNames.Count);
                        Assert.Contains("Rat1", sheetNames);
                        var strings = workbookPart.SharedStringTablePart.SharedStringTable.Elements<SharedStringItem>().Select(i => i.InnerText).ToList();
                        Assert.Contains("High HR", strings);
                    }
                }
                finally
                {
                    File.Delete(file);
                }
            });
        }

        [Fact]
        public void GroupedFirstClausesBeforeAnUngroupedClauseAreEvaluated()
        {
            // (HR > 400 AND HR < 460) OR HR < 305
            var hr = new ClauseLhsInput(EcgAlgorithm, 0, 0, ERange.ECycle, 0);
            var lhs = new ClauseLhs(EFunction.EValue, hr, hr);
            var definition = new SearchDefinition("Grouped", new List<SearchClause>
            {
                new SearchClause(1, EBoolAction.ESearchNa, lhs, EOperator.EGreaterThan, 400f),
                new SearchClause(1, EBoolAction.ESearchAnd, lhs, EOperator.ELessThan, 460f),
                new SearchClause(0, EBoolAction.ESearchOr, lhs, EOperator.ELessThan, 305f)
            }, ESpecies.Rat);
            var subject = new Subject(SubjectId, "Rat 1", ESpecies.Rat);
            subject.Channels.Add(new Channel(ChannelId, "ECG", EcgAlgorithm, 1000));
            var search = new Search(definition, subject.Channels[0], subject, subject.Channels);

            var matches = new List<bool>();
            var evaluation = Task.Run(() =>
            {
                foreach (var heartRate in new[] { 450f, 470f, 300f, 320f })
                {
                    var input = new SearchInput(EcgAlgorithm, 0, ChannelId);
                    input.BeatDataDict[0] = new[] { heartRate };
                    var inputs = new Dictionary<int, IDictionary<int, SearchInput>> { { EcgAlgorithm, new Dictionary<int, SearchInput> { { 0, input } } } };
                    IList<float> values;
                    matches.Add(SearchHelper.CheckIfSearchConditionIsSatisfied(search, inputs, null, out values));
                }
            });
            Assert.True(evaluation.Wait(TimeSpan.FromSeconds(10)), "evaluation did not finish");
            Assert.Equal(new[] { true, false, true, false }, matches);
        }

        private static SearchDefinition HighHrDefinition()
        {
            var hr = new ClauseLhsInput(EcgAlgorithm, 0, 0, ERange.ECycle, 0);
            return new SearchDefinition("High HR", new List<SearchClause>
            {
                new SearchClause(0, EBoolAction.ESearchNa, new ClauseLhs(EFunction.EValue, hr, hr), EOperator.EGreaterThan, 400f)
            }, ESpecies.Rat);
        }

        private static MatchResult Match(long logTime, long startTime, params float[] values)
        {
            return new MatchResult(new MatchResultSegment(logTime, startTime, startTime + 1, MatchResultMode.System, MatchResultType.Accepted), values.ToList());
        }

        [Fact]
        public void ResultsStoreRebuiltForAnAddedClauseKeepsBothClauseValues()
        {
            var definition = HighHrDefinition();
            using (var store = new SearchResultsDatabase(definition, Path.GetTempPath()))
            {
                definition.SearchClauses.Add(new SearchClause(0, EBoolAction.ESearchAnd, definition.SearchClauses[0].ClauseLhs, EOperator.ELessThan, 460f));
                store.InvalidateMatchResults();
                Assert.True(store.InsertResult(Match(100, 100, 450f, 455f)));
                Assert.Equal(new[] { 450f, 455f }, store.GetMatchResults(MatchResultType.Accepted).Single().Values);
            }
        }

        [Fact]
        public void NextMatchInStartTimeOrderBreaksTiesByLogTime()
        {
            using (var store = new SearchResultsDatabase(HighHrDefinition(), Path.GetTempPath()))
            {
                store.InsertResult(Match(100, 30, 450f));
                store.InsertResult(Match(200, 10, 450f));
                store.InsertResult(Match(300, 20, 450f));
                // The reference is no longer stored, as after it was rejected.
                var reference = Match(250, 20, 450f);
                Assert.Equal(300, store.GetNextMatchResult(MatchResultType.Accepted, "StartTime", ListSortDirection.Ascending, reference).MatchSegment.LogTime);
                Assert.Equal(200, store.GetNextMatchResult(MatchResultType.Accepted, "StartTime", ListSortDirection.Descending, reference).MatchSegment.LogTime);
            }
        }

        [Fact]
        public void NextMatchFromANegativeClauseValueKeepsItsTies()
        {
            using (var store = new SearchResultsDatabase(HighHrDefinition(), Path.GetTempPath()))
            {
                store.InsertResult(Match(100, 100, -10f));
                store.InsertResult(Match(200, 200, -10f));
                store.InsertResult(Match(300, 300, -5f));
                store.InsertResult(Match(400, 400, -20f));
                var reference = Match(150, 150, -10f);
                Assert.Equal(200, store.GetNextMatchResult(MatchResultType.Accepted, "Clause0", ListSortDirection.Ascending, reference).MatchSegment.LogTime);
                Assert.Equal(100, store.GetNextMatchResult(MatchResultType.Accepted, "Clause0", ListSortDirection.Descending, reference).MatchSegment.LogTime);
            }
        }

        [Fact]
        public void ClosingAnAlgoIndexGapShiftsTheSecondInputWhenTheFirstIsBelowIt()
        {
            // Fields 0 and 2 of one algorithm: the editor closes the gap above index 1 by one.
            var lhs = new ClauseLhs(EFunction.EChange, new ClauseLhsInput(EcgAlgorithm, 0), new ClauseLhsInput(EcgAlgorithm, 2));
            var definition = new SearchDefinition("HR change", new List<SearchClause>
            {
                new SearchClause(0, EBoolAction.ESearchNa, lhs, EOperator.EGreaterThan, 10f)
            }, ESpecies.Rat);
            definition.AdjustAlgoIndices(EcgAlgorithm, 1, 1);
            Assert.Equal(0, lhs.Input1.AlgoIndex);
            Assert.Equal(1, lhs.Input2.AlgoIndex);
        }

        [Fact]
        public void ResultsStoreInAMissingFolderThrowsInsteadOfRetryingForever()
        {
            var missingFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var construction = Task.Run(() => new SearchResultsDatabase(HighHrDefinition(), missingFolder));
            var error = Assert.Throws<AggregateException>(() => construction.Wait(10000));
            Assert.IsType<DirectoryNotFoundException>(error.InnerException);
        }

        /// <summary>
        /// The host's review: one rat with one ECG channel of ten one-second cycles, each with its heart rate.
        /// </summary>
        private class TestReview : IGarrezoReview
        {
            private readonly float[] _heartRates;
            private static readonly DateTime Start = new DateTime(2024, 1, 1, 8, 0, 0);

            public TestReview(float[] heartRates)
            {
                _heartRates = heartRates;
            }

            private long End => _heartRates.Length * Second;

            public void LoadReviewConfig(IReviewConfig reviewConfig)
            {
                var ecg = new AlgorithmInfo(EcgAlgorithm, "Electrocardiogram", "ECG");
                ecg.ParameterDictionary[0] = new AlgorithmParameter(0, "Heart Rate", "HR");
                reviewConfig.LoadedAlgorithmInfosDictionary[EcgAlgorithm] = ecg;
                var subject = new Subject(SubjectId, "Rat 1", ESpecies.Rat);
                subject.Channels.Add(new Channel(ChannelId, "ECG", EcgAlgorithm, 1000));
                reviewConfig.LoadedSubjectsDictionary[SubjectId] = subject;
                reviewConfig.P3Version = GarrezoVersion.Garrezo6X;
                reviewConfig.TempDirectory = Path.GetTempPath();
                reviewConfig.ExperimentFolderPath = Path.GetTempPath();
                reviewConfig.ExperimentName = "Experiment";
                reviewConfig.UserName = "tester";
            }

            public bool TlsSetThreadIndexValue() { return true; }
            public void SyncData(long channelId, long i64CursorTime, long i64StartTime, long i64EndTime) { }
            public void RedrawChannel(long channelId) { }
            public string GetLoggingRate() { return "1 s"; }

            public long GetSampleData(long channelId, int iPresentation, long lStartTime, long lEndTime, float[] afSampleData) { return 0; }
            public DateTime GetRealTimeFromElapsedTime(long elapsedTime) { return Start.AddTicks(elapsedTime / 100); }

            public void GetElapsedTimeString(double dElapsed, out string managedTime, out string managedMSec, int iPrecision)
            {
                var span = TimeSpan.FromTicks((long)(dElapsed / 100));
                managedTime = span.ToString(@"hh\:mm\:ss");
                managedMSec = span.Milliseconds.ToString("000");
            }

            public long GetLinearTimeFromElapsedTime(long channelId, long elapsedRime) { return elapsedRime; }
            public bool GetMarkOffsetsByCycle(long channelId, int begCycle, int endCycle, uint[] alMarkOffsets, int iNumMarks) { return false; }
            public long GetCycleFromLogMarkOffset(long channelId, long lLogMarkOffset) { return lLogMarkOffset; }
            public long GetLogMarkOffsetFromCycle(long channelId, long lCycleId) { return lCycleId; }
            public int GetAlgoMarksInfo(long channelId, int algoType, MarkLabel[] labels, out bool showCycleNum) { showCycleNum = false; return 0; }
            public uint GetGraphPageBackgroundColor() { return 0xFFFFFF; }
            public int GetDisplayCycleNum(long channelId, long lCycleId) { return (int)lCycleId + 1; }
            public long GetCyclesCount(long channelId) { return _heartRates.Length; }
            public long GetCycleFromLogMarkTime(long channelId, long lLogMarkTime) { return lLogMarkTime / Second; }
            public long GetLogMarkTimeFromCycle(long channelId, long lCycleId) { return lCycleId * Second + Second / 10; }

            public bool GetPreviousCycle(long channelId, long refTime, out long cycleId)
            {
                cycleId = refTime / Second - 1;
                return cycleId >= 0;
            }

            public bool GetNextCycle(long channelId, long refTime, out long cycleId)
            {
                cycleId = refTime / Second + 1;
                return cycleId < _heartRates.Length;
            }

            public bool GetCycleTimes(long channelId, long cycleId, out long logTime, out long startTime, out long endTime)
            {
                logTime = cycleId * Second + Second / 10;
                startTime = cycleId * Second;
                endTime = cycleId * Second + Second * 8 / 10;
                return cycleId >= 0 && cycleId < _heartRates.Length;
            }

            public long GetMatchingCycle(long origChannelId, long cycleId, long matchChannelId) { return cycleId; }
            public void DeleteCycles(long channelId, IList<SegmentTime> segments) { }
            public void AddBadDataMarks(long channelId, IList<SegmentTime> segments) { }
            public string GetMarksSectionName() { return "Marks"; }

            public bool GetBeatData(long channelId, long lCycleId, float[] afBeatData)
            {
                afBeatData[0] = _heartRates[lCycleId];
                return true;
            }

            public bool GetAvgData(long channelId, long lLogLine, float[] afAvgData) { return false; }
            public bool GetStdDevData(long channelId, long lLogLine, float[] afSdData) { return false; }
            public bool GetAvgAndStdDevData(long channelId, long lLogLine, float[] afAvgData, float[] afSdData) { return false; }
            public long GetAvgResultsCount(long subjectId) { return 0; }
            public bool GetLogTimeFromLogLine(long subjectId, long logLine, out long logTime) { logTime = 0; return false; }
            public bool GetLogLineFromLogTime(long subjectId, long logMarkTime, out long logLine) { logLine = 0; return false; }
            public bool GetPreviousLogLine(long subjectId, long refTime, out long logLine) { logLine = 0; return false; }
            public bool GetNextLogLine(long subjectId, long refTime, out long logLine) { logLine = 0; return false; }

            public bool GetLogLineTimes(long subjectId, long logLineIndex, out long logTime, out long startTime, out long endTime)
            {
                logTime = startTime = endTime = 0;
                return false;
            }

            public bool AreParameterCalculationsInProgress() { return false; }
            public bool AreBothTimesInSameAnalysisSegment(long channelId, long time1, long time2) { return true; }
            public bool AreBothTimesInSameSegment(long channelId, long time1, long time2) { return true; }
            public IChannelSegments GetDataSegments(long channelId) { return new Segments(End); }
            public IChannelSegments GetAnalysisSegments(long channelId) { return new Segments(End); }

            public bool GetAnalysisSegmentThatHasTime(long channelId, long time, out SegmentTime seg)
            {
                seg = new SegmentTime(0, End);
                return true;
            }

            public bool GetDataSegmentThatHasTime(long channelId, long time, out SegmentTime seg)
            {
                seg = new SegmentTime(0, End);
                return true;
            }

            public long GetChannelDataLength(long channelId) { return End; }
            public long GetChannelGoodDataLength(long channelId) { return End; }
            public long GetSubjectDataLength(long subjectId) { return End; }
            public long GetDataLength() { return End; }
            public long GetDataStartTime() { return 0; }
            public long GetDataEndTime() { return End; }
            public bool IsReviewParserSegmentsOnly() { return false; }
            public bool IsCycleTagged(long channelId, int iCycle, Guid netGuid) { return false; }
            public string GetTemplateLibraryName(long channelId) { return string.Empty; }
            public long GetFeatureMask(EControlledFeatures featureMask) { return 0; }
            public bool SecurityImpersonate() { return true; }
            public void SecurityRevertToSelf() { }
            public bool SecurityCreateSigFile(string filename) { return true; }
        }

        private class Segments : IChannelSegments
        {
            private readonly long _end;
            public Segments(long end) { _end = end; }
            public long GetNumSegments() { return 1; }
            public SegmentTime GetSegmentAt(long index) { return index == 0 ? new SegmentTime(0, _end) : SegmentTime.Invalid; }
        }
    }
}
