using System;
using System.IO;
using System.Linq;
using Garrezo.Objects;
using Xunit;

namespace Garrezo.Tests
{
    public class GarrezoObjectsTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "GarrezoObjectsTests_" + Guid.NewGuid().ToString("N"));

        public GarrezoObjectsTests()
        {
            Directory.CreateDirectory(_root);
        }

        public void Dispose()
        {
            Experiment.CurrExperiment?.UnloadExperiment();
            Experiment.CurrExperiment = null;
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        private Experiment CreateExperimentWithOneSubject(string name)
        {
            var experiment = new Experiment();
            Experiment.CurrExperiment = experiment;
            experiment.CreateExperiment(Path.Combine(_root, name), false);
            var subject = new Subject { Name = "RatA", Species = "Rat" };
            var channel = new SubjectChannel { IsEnabled = true, Label = "BP", SignalFamily = KnownZalsavioSignalFamily.Pressure };
            subject.Channels.Add(channel);
            experiment.Subjects.Add(subject);
            experiment.SaveExperiment(false);
            return experiment;
        }

        [Fact]
        public void ExperimentCreatedSavedAndReloadedKeepsItsSubjectsAndLock()
        {
            var created = CreateExperimentWithOneSubject("Exp1");
            string file = created.ExperimentFilePath;
            Assert.Equal(Path.Combine(_root, "Exp1", "Exp1.DravadexExp"), file);
            long subjectId = created.Subjects[0].SubjectId;
            Assert.True(subjectId > 0);
            Assert.True(File.Exists(Path.Combine(_root, "Exp1", "~TempExpLockFile.tmp")));

            // A second instance finds the edit lock held and opens the experiment review-only.
            var second = new Experiment();
            Experiment.CurrExperiment = second;
            Assert.True(second.LoadExperiment(file, false, false, () => true));
            Assert.True(second.IsReviewOnlyMode());
            second.UnloadExperiment();

            created.UnloadExperiment();
            var reloaded = new Experiment();
            Experiment.CurrExperiment = reloaded;
            Assert.True(reloaded.LoadExperiment(file, false, false, () => true));
            Assert.False(reloaded.IsReviewOnlyMode());
            var subject = Assert.Single(reloaded.Subjects);
            Assert.Equal(subjectId, subject.SubjectId);
            Assert.Equal("RatA", subject.Name);
            Assert.Equal("BP", subject.Channels.Single().Label);
            Assert.Equal(SamplingStateEnum.Error, subject.SamplingState);
            Assert.Equal(3, reloaded.Samplings.Count);
        }

        [Fact]
        public void SecondReviewInstanceWithoutTheReviewLockChecksInUseAndKeepsTheLockFile()
        {
            var created = CreateExperimentWithOneSubject("ExpReview");
            string file = created.ExperimentFilePath;
            created.UnloadExperiment();
            var first = new Experiment();
            Experiment.CurrExperiment = first;
            Assert.True(first.LoadExperiment(file, true, true, () => true));

            // the first review instance holds the review lock file, so this one opens without it
            var second = new Experiment();
            Experiment.CurrExperiment = second;
            Assert.True(second.LoadExperiment(file, true, true, () => true));
            // Windows keeps the held file and reports it in use; Mono deletes it and the check reopens it
            second.IsExperimentInUseByAnyGarrezoInstance();
            Assert.True(File.Exists(Path.Combine(_root, "ExpReview", "~TempRvwLockFile.tmp")));
            second.UnloadExperiment();
            first.UnloadExperiment();
        }

        [Fact]
        public void ExperimentSavedAsIsLoadedFromTheNewPlace()
        {
            var created = CreateExperimentWithOneSubject("Exp6");
            created.Subjects.Add(new Subject { Name = "NoChannels" });
            string newFolder = Path.Combine(_root, "Exp6Copy");
            created.SaveExperiment(newFolder, false);
            Assert.Equal(Path.Combine(newFolder, "Exp6Copy.DravadexExp"), created.ExperimentFilePath);

            var reloaded = new Experiment();
            Experiment.CurrExperiment = reloaded;
            Assert.True(reloaded.LoadExperiment(created.ExperimentFilePath, false, false, () => true));
            // the subject without channels is left out of the copy
            var subject = Assert.Single(reloaded.Subjects);
            Assert.Equal("RatA", subject.Name);
            Assert.Equal("BP", subject.Channels.Single().Label);
        }

        [Fact]
        public async System.Threading.Tasks.Task SplitOfOneSubjectOpensInTheNewFolderWithItsWaveformMarksAndResults()
        {
            var experiment = CreateExperimentWithOneSubject("Exp7");
            var other = new Subject { Name = "RatB", Species = "Rat" };
            other.Channels.Add(new SubjectChannel { IsEnabled = true, Label = "HR", SignalFamily = KnownZalsavioSignalFamily.Pressure });
            experiment.Subjects.Add(other);
            experiment.SaveExperiment(false);
            var t0 = new DateTime(2024, 1, 2, 3, 0, 0, DateTimeKind.Utc);
            using (var waveform = new Garrezo.WaveformFile.WaveformDatasetWriter())
            using (var results = new ResultsDatabase(experiment))
            using (var marks = new MarksDatabase(experiment, null))
            {
                waveform.OpenDataset(experiment.ExperimentFolder, experiment.ExperimentName, "UTC");
                foreach (var subject in experiment.Subjects)
                {
                    var channel = subject.Channels.Single();
                    waveform.CreateSubject(subject.SubjectId, subject.Name);
                    waveform.CreateChannel(subject.SubjectId, channel.SubjectChannelId);
                    waveform.SetChannelTicksPerSample(subject.SubjectId, channel.SubjectChannelId, TimeSpan.FromMilliseconds(1));
                    waveform.SetChannelScalingInfo(subject.SubjectId, channel.SubjectChannelId, -100f, 100f);
                    waveform.SetCurrentTime(t0);
                    waveform.PutFloats(subject.SubjectId, channel.SubjectChannelId, Enumerable.Repeat((float)subject.SubjectId, 1000).ToArray());
                    results.ConfigureChannel(channel, 0, channel.Label, "Mean");
                    results.InsertParameter(channel, 0, "Mean", "");
                    results.InsertAveragedResult(channel, 0, t0, t0.AddSeconds(1), 10f * subject.SubjectId);
                    marks.AddEvent(subject.SubjectId, 1, "Dose " + subject.Name, t0);
                }
                waveform.CloseDataset();
            }

            string newFolder = Path.Combine(_root, "Split");
            var splitter = new ExperimentSplitter(newFolder, "Split", new System.Collections.Generic.List<Subject> { other });
            await splitter.SplitExperimentAsync(System.Threading.CancellationToken.None, null);
            Assert.Null(splitter.ErrorMessage);

            var split = new Experiment();
            Experiment.CurrExperiment = split;
            Assert.True(split.LoadExperiment(Path.Combine(newFolder, "Split.DravadexExp"), false, false, () => true));
            var subjectB = split.Subjects.Single(s => s.SubjectId == other.SubjectId);
            using (var reader = new Garrezo.WaveformFile.WaveformDatasetReader())
            {
                reader.OpenDataset(split.ExperimentFolder);
                reader.ScanForAvailableData();
                Assert.Equal(new[] { other.SubjectId }, reader.GetSubjectIds());
                var buffer = new float[1000];
                Assert.Equal(1000, reader.GetSamples(subjectB.Channels.Single().SubjectChannelId, t0, buffer, 1000));
                Assert.Equal(other.SubjectId, buffer[999], 1);
            }
            using (var marks = new MarksDatabase(split, null))
                Assert.Equal("Dose RatB", Assert.Single(marks.ReadEvents(other.SubjectId, DateTime.MinValue, DateTime.MaxValue)).Name);
            using (var results = new ResultsDatabase(split))
                Assert.Equal(10.0 * other.SubjectId, Convert.ToDouble(Assert.Single(results.ReadEnumerableAverageData(subjectB).ToList()).Value), 3);
        }

        [Fact]
        public void ResultsWrittenToASubjectShardAreReadBack()
        {
            var experiment = CreateExperimentWithOneSubject("Exp2");
            var subject = experiment.Subjects[0];
            var channel = subject.Channels.Single();
            var start = new DateTime(2024, 1, 2, 3, 0, 0, DateTimeKind.Utc);

            using (var results = new ResultsDatabase(experiment))
            {
                results.ConfigureChannel(channel, 0, "BP", "Bp");
                results.InsertParameter(channel, 0, "Systolic", "mmHg");
                results.InsertAveragedResult(channel, 0, start, start.AddMinutes(1), 120.5f);
                // a second insert for the same parameter and interval replaces the value
                results.InsertAveragedResult(channel, 0, start, start.AddMinutes(1), 121.5f);
                results.InsertReductionStatistic(subject, 2, "Mean");
                results.InsertReductionResult(channel, 0, 2, start, start.AddHours(1), "Hour 1", 99.0);
            }

            Assert.True(File.Exists(Path.Combine(_root, "Exp2", "Exp2." + subject.SubjectId + ".RatA.DravadexResults")));
            using (var results = new ResultsDatabase(experiment))
            {
                var averages = results.ReadEnumerableAverageData(subject).ToList();
                var average = Assert.Single(averages);
                Assert.Equal(121.5, Convert.ToDouble(average.Value), 3);
                Assert.Equal(start, average.StartTime);
                Assert.Equal(channel.SubjectChannelId, average.SubjectChannelID);

                var reduction = Assert.Single(results.ReadEnumerableReductionData(subject).ToList());
                Assert.Equal("mean", reduction.StatName);
                Assert.Equal(99.0, Convert.ToDouble(reduction.Value), 3);
                Assert.Equal("Hour1", reduction.IntervalLabel);
                Assert.Equal("mmHg", results.GetParameterUnits(channel.SubjectChannelId, 0)[0]);
            }
        }

        [Fact]
        public void ResultsWrittenThroughTheBufferedDatabaseAreReadBack()
        {
            var experiment = CreateExperimentWithOneSubject("Exp5");
            var subject = experiment.Subjects[0];
            var channel = subject.Channels.Single();
            var start = new DateTime(2024, 1, 2, 3, 0, 0, DateTimeKind.Utc);
            using (var results = new ResultsDatabase(experiment))
            {
                results.ConfigureChannel(channel, 0, "BP", "Bp");
                results.InsertParameter(channel, 0, "Systolic", "mmHg");
            }

            // built as 028's InitBufferedResultsDatabase builds it: its shards find the channel in the file;
            // the insert is queued and Dispose flushes it
            using (var buffered = new BufferedResultsDatabase(new ResultsDatabase(experiment)))
            {
                buffered.InsertAveragedResult(channel.SubjectChannelId, 0, start, start.AddMinutes(1), 120.5f);
            }

            using (var results = new ResultsDatabase(experiment))
            {
                var average = Assert.Single(results.ReadEnumerableAverageData(subject).ToList());
                Assert.Equal(120.5, Convert.ToDouble(average.Value), 3);
                Assert.Equal(channel.SubjectChannelId, average.SubjectChannelID);
            }
        }

        [Fact]
        public void SearchContextsEqualButForTheirVersionAreOneSetEntry()
        {
            var channel = new ChannelContextInfo(7, 10000, 1, 1, 0);
            var searchId = Guid.NewGuid();
            var set = new System.Collections.Generic.HashSet<SearchDefinitionContextInfo>
            {
                new SearchDefinitionContextInfo(searchId, channel, 1),
                new SearchDefinitionContextInfo(searchId, channel, 2)
            };
            Assert.Single(set);
        }

            [Fact]
        public async System.Threading.Tasks.Task MarksWrittenThroughTheBufferedWriterAndTheDatabaseAreReadBack()
        {
            var experiment = CreateExperimentWithOneSubject("Exp3");
            var subject = experiment.Subjects[0];
            var channelId = subject.Channels.Single().SubjectChannelId;
            var t0 = new DateTime(2024, 1, 2, 3, 0, 0, DateTimeKind.Utc);

            using (var writer = new BufferedMarksDatabaseWriter(experiment, null, null))
            {
                writer.ConfigureChannel(channelId, 10000, 1, 1, 0);
                writer.AddCycle(channelId, new long[] { 100, 150, 220 });
                writer.AddEvent(subject.SubjectId, 2, "Dose", t0);
                writer.AddBadDataMark(channelId, t0.AddSeconds(10), t0.AddSeconds(20));
                Assert.Equal(2, await writer.FlushAndWait(true));
                writer.InsertNote(channelId, t0.AddSeconds(5), "Moved", true, false, "tech", "2024-01-02 03:00");
            }

            Assert.True(File.Exists(Path.Combine(_root, "Exp3", "Exp3 (" + subject.SubjectId + " RatA).DravadexMarks")));
            using (var marks = new MarksDatabase(experiment, null))
            {
                Assert.Equal(new long[] { 1000000, 1500000, 2200000 }, Assert.Single(marks.ReadMarks(channelId, DateTime.MinValue, DateTime.MaxValue)));
                var ev = Assert.Single(marks.ReadEvents(subject.SubjectId, DateTime.MinValue, DateTime.MaxValue));
                Assert.Equal(new object[] { 2, "Dose", t0 }, new object[] { ev.Index, ev.Name, ev.Time });
                var bdm = Assert.Single(marks.ReadBadDataMarks(channelId, t0.AddSeconds(15), t0.AddSeconds(30)));
                Assert.Equal(t0.AddSeconds(10).Ticks, bdm.StartTime.Ticks);
                Assert.True(marks.IsAnyPartialBadMarks(channelId, t0.AddSeconds(15), t0.AddSeconds(30)));
                var note = Assert.Single(marks.GetNotes(channelId, DateTime.MinValue, DateTime.MaxValue));
                Assert.Equal(new object[] { "Moved", true, false, "tech" }, new object[] { note.Text, note.IsNewNote, note.IsChangeNote, note.UserName });
                Assert.True(marks.MarksDataExists());
                marks.DeleteBadDataMarks(channelId, t0);
                Assert.Empty(marks.ReadBadDataMarks(DateTime.MinValue, DateTime.MaxValue));
            }
        }

        [Fact]
        public void CycleAnchoredOnItsLastMarkIsReadBackWithTheAnchor()
        {
            var experiment = CreateExperimentWithOneSubject("Exp8");
            var channelId = experiment.Subjects[0].Channels.Single().SubjectChannelId;
            using (var marks = new MarksDatabase(experiment, null))
            {
                marks.ConfigureChannel(channelId, 10000, 1, 2, 0);
                marks.AddCycle(channelId, new long[] { 100, 150, 220 });
                Assert.Equal(new long[] { 1000000, 1500000, 2200000 }, Assert.Single(marks.ReadMarks(channelId, DateTime.MinValue, DateTime.MaxValue)));
            }
        }

        [Fact]
        public void MarksFileReplacedForAnUnreadableSearchContextKeepsCyclesOfTheChannelConfiguredAgain()
        {
            var experiment = CreateExperimentWithOneSubject("Exp9");
            var subject = experiment.Subjects[0];
            var channelId = subject.Channels.Single().SubjectChannelId;
            using (var marks = new MarksDatabase(experiment, null))
                marks.ConfigureChannel(channelId, 10000, 1, 1, 0);
            // a search context row naming a channel context the file does not hold fails the open's check
            var file = MarksDatabase.DatabaseFilePath(MarksDatabase.GetMarksBaseString(experiment), subject);
            using (var conn = new System.Data.SQLite.SQLiteConnection("Data Source=" + file))
            using (var cmd = conn.CreateCommand())
            {
                conn.Open();
                cmd.CommandText = "INSERT INTO searchContext (channelContextId, searchDefId, dataInsightVersion) VALUES (99, @searchDefId, 1)";
                cmd.Parameters.AddWithValue("@searchDefId", Guid.NewGuid());
                cmd.ExecuteNonQuery();
            }

            using (var marks = new MarksDatabase(experiment, null))
            {
                marks.ConfigureChannel(channelId, 10000, 1, 1, 0);
                marks.AddCycle(channelId, new long[] { 100, 150, 220 });
                Assert.Equal(new long[] { 1000000, 1500000, 2200000 }, Assert.Single(marks.ReadMarks(channelId, DateTime.MinValue, DateTime.MaxValue)));
            }
        }

        [Fact]
        public void CsvReaderSplitsQuotedAndEmptyQuotedFieldsAndEndsWithNull()
        {
            var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes("a,\"\",\"b,c\"\r\n\"say \"\"hi\"\"\",x\r\n"));
            using (var reader = new CsvReader(stream))
            {
                Assert.Equal(new[] { "a", "", "b,c" }, reader.ReadRecord());
                Assert.Equal(new[] { "say \"hi\"", "x" }, reader.ReadRecord());
                Assert.Null(reader.ReadRecord());
            }
        }

            [Fact]
        public void DerivedDataExportWritesAnXlsxThatOpenXmlReadsBack()
        {
            var file = Path.Combine(_root, "derived.xlsx");
            var day = new DateTime(2024, 1, 2, 12, 0, 0);
            var export = new DerivedDataExport(file);
            export.AddSheet("Derived");
            export.AddRow("Derived", "RatA", 1.5, new DerivedDateTime(day, false));
            export.AddSheet("Scratch");
            export.AddRow("Scratch", "x");
            // the finished sheet's old part and then the whole sheet are deleted from the package
            export.DeleteSheet("Scratch");
            export.Close();

            using (var doc = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(file, false))
            {
                var sheet = doc.WorkbookPart.Workbook.Descendants<DocumentFormat.OpenXml.Spreadsheet.Sheet>().Single();
                Assert.Equal("Derived", sheet.Name.Value);
                var part = (DocumentFormat.OpenXml.Packaging.WorksheetPart)doc.WorkbookPart.GetPartById(sheet.Id);
                var row = part.Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Row>().Single();
                Assert.Equal(new[] { "RatA", "1.5", day.ToOADate().ToString(System.Globalization.CultureInfo.InvariantCulture) },
                    row.Descendants<DocumentFormat.OpenXml.Spreadsheet.Cell>().Select(c => c.InnerText).ToArray());
            }
        }

        private class ExportOptions : IExportOptionsRetriever
        {
            public bool ExportEntireExperiment => true;
            public bool ExportOnlyDefinition => false;
            public bool ExportDateTimeFilter => false;
            public DateTime StartDateTime => DateTime.MinValue;
            public DateTime EndDateTime => DateTime.MaxValue;
            public bool IncludeExperimentLog => false;
            public System.Collections.Generic.IEnumerable<Subject> SubjectsToExport { get; set; }
            public bool AggregateExport { get; set; }
            public bool PivotCompatibleSheets => false;
            public bool SubjectSheets => true;
        }

        /// <summary>The workbook's worksheets by sheet name.</summary>
        private static System.Collections.Generic.Dictionary<string, DocumentFormat.OpenXml.Spreadsheet.Worksheet> Sheets(DocumentFormat.OpenXml.Packaging.SpreadsheetDocument doc)
        {
            return doc.WorkbookPart.Workbook.Descendants<DocumentFormat.OpenXml.Spreadsheet.Sheet>()
                .ToDictionary(sh => sh.Name.Value, sh => ((DocumentFormat.OpenXml.Packaging.WorksheetPart)doc.WorkbookPart.GetPartById(sh.Id)).Worksheet);
        }

        /// <summary>The worksheet's rows as the texts of their cells.</summary>
        private static string[][] Rows(DocumentFormat.OpenXml.Spreadsheet.Worksheet sheet)
        {
            return sheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Row>()
                .Select(r => r.Descendants<DocumentFormat.OpenXml.Spreadsheet.Cell>().Select(c => c.InnerText).ToArray()).ToArray();
        }

        [Fact]
        public void ResultsExporterWritesSubjectReductionAndAverageSheetsThatOpenXmlReadsBack()
        {
            var experiment = CreateExperimentWithOneSubject("Exp4");
            var subject = experiment.Subjects[0];
            var channel = subject.Channels.Single();
            channel.AlgorithmInfo.SetAlgorithm(1, "", new[] { new DerivedParameter { Index = 0, IsEnabled = true, Name = "Systolic" } });
            var start = new DateTime(2024, 1, 2, 3, 0, 0, DateTimeKind.Utc);
            using (var results = new ResultsDatabase(experiment))
            {
                results.ConfigureChannel(channel, 1, "BP", "Bp");
                results.InsertParameter(channel, 0, "Systolic", "mmHg");
                results.InsertAveragedResult(channel, 0, start, start.AddMinutes(1), 121.5f);
                results.InsertReductionStatistic(subject, 2, "Mean");
                results.InsertReductionResult(channel, 0, 2, start, start.AddHours(1), "Hour 1", 99.0);
            }

            var file = Path.Combine(_root, "results.xlsx");
            using (var exporter = new ResultsExporterUsingOpenXml(file))
            {
                exporter.OpenDatabase(experiment, "UTC");
                exporter.ExportData(new ExportOptions { SubjectsToExport = new[] { subject } });
                Assert.Null(exporter.ErrorMessage);
            }

            using (var doc = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(file, false))
            {
                var sheets = Sheets(doc);
                Func<string, string[][]> rows = name => Rows(sheets[name]);

                // sheet names are hidden strings: their placeholders are the string ids
                Assert.Equal(new[] { "RatA", "Rat", "SUBJECT_GENDER_UNKNOWN" }, rows("56042")[1]);

                var reduction = rows("56029");
                Assert.Equal(new[] { "RatA" }, reduction[0].Where(c => c != "").ToArray());
                Assert.Equal("Systolic", reduction[2][6]);
                Assert.Equal(new[] { "mean", "Hour1" }, reduction[3].Take(2).ToArray());
                Assert.Equal(99.0, double.Parse(reduction[3][6], System.Globalization.CultureInfo.InvariantCulture), 3);
                // the subject's name spans its one parameter column, G
                Assert.Equal("G1:G1", sheets["56029"].Descendants<DocumentFormat.OpenXml.Spreadsheet.MergeCell>().First().Reference.Value);

                var average = rows("56000");
                Assert.Equal(121.5, double.Parse(average.Last().Last(), System.Globalization.CultureInfo.InvariantCulture), 3);
                Assert.Equal(start.ToOADate(), double.Parse(average.Last()[0], System.Globalization.CultureInfo.InvariantCulture), 6);
                // the second header row names the value's parameter and channel above it
                Assert.Equal(average.Last().Length, average[1].Length);
                Assert.Equal("Systolic" + Environment.NewLine + "BP", average[1].Last());
            }

            // all subjects on one sheet: the second subject's value column follows its event column
            var second = new Subject { Name = "RatB", Species = "Rat" };
            var heartRate = new SubjectChannel { IsEnabled = true, Label = "HR", SignalFamily = KnownZalsavioSignalFamily.Pressure };
            second.Channels.Add(heartRate);
            experiment.Subjects.Add(second);
            experiment.SaveExperiment(false);
            heartRate.AlgorithmInfo.SetAlgorithm(1, "", new[] { new DerivedParameter { Index = 0, IsEnabled = true, Name = "Rate" } });
            using (var results = new ResultsDatabase(experiment))
            {
                results.ConfigureChannel(heartRate, 1, "HR", "Hr");
                results.InsertParameter(heartRate, 0, "Rate", "bpm");
                results.InsertAveragedResult(heartRate, 0, start, start.AddMinutes(1), 300f);
            }
            file = Path.Combine(_root, "aggregate.xlsx");
            using (var exporter = new ResultsExporterUsingOpenXml(file))
            {
                exporter.OpenDatabase(experiment, "UTC");
                exporter.ExportData(new ExportOptions { SubjectsToExport = new[] { subject, second }, AggregateExport = true });
                Assert.Null(exporter.ErrorMessage);
            }
            using (var doc = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(file, false))
            {
                var average = Rows(Sheets(doc)["Average Data"]);
                var values = average.Last();
                var headers = new[] { "121.5", "300" }.Select(v => average[1][Array.IndexOf(values, v)]).ToArray();
                Assert.Equal(new[] { "Systolic" + Environment.NewLine + "BP", "Rate" + Environment.NewLine + "HR" }, headers);
            }
        }

        [Fact]
        public void ChannelAndSubjectAddedAfterTheMarksDatabaseOpenedWriteToTheirSubjectsOneShard()
        {
            var experiment = CreateExperimentWithOneSubject("Exp10");
            var subject = experiment.Subjects[0];
            using (var marks = new MarksDatabase(experiment, null))
            {
                var added = new SubjectChannel { IsEnabled = true, Label = "HR", SourceDescription = "HR", SignalFamily = KnownZalsavioSignalFamily.Pressure };
                subject.Channels.Add(added);
                experiment.SaveExperiment(false);
                marks.ConfigureChannel(added.SubjectChannelId, 10000, 1, 1, 0);
                marks.AddCycle(added.SubjectChannelId, new long[] { 100, 150, 220 });
                // the subject's file is counted once, through its one shard
                Assert.Equal(1, marks.ReadNumOfCycles());

                var second = new Subject { Name = "RatB", Species = "Rat" };
                var other = new SubjectChannel { IsEnabled = true, Label = "BP", SignalFamily = KnownZalsavioSignalFamily.Pressure };
                second.Channels.Add(other);
                experiment.Subjects.Add(second);
                experiment.SaveExperiment(false);
                marks.ConfigureChannel(other.SubjectChannelId, 10000, 1, 1, 0);
                marks.AddCycle(other.SubjectChannelId, new long[] { 300, 350 });
                Assert.Equal(new[] { subject.SubjectId, second.SubjectId }, marks.GetAllShards().Keys.OrderBy(k => k).ToArray());
                Assert.Equal(new long[] { 3000000, 3500000 }, Assert.Single(marks.ReadMarks(other.SubjectChannelId, DateTime.MinValue, DateTime.MaxValue)));
                Assert.Equal(1, marks.ReadNumOfCycles(second.SubjectId));
            }
        }

        [Fact]
        public void ChannelWithoutASearchYetHasSearchVersionZeroAndNoMatchesForAnUnsearchedDefinition()
        {
            var experiment = CreateExperimentWithOneSubject("Exp11");
            var channelId = experiment.Subjects[0].Channels.Single().SubjectChannelId;
            using (var marks = new MarksDatabase(experiment, null))
            {
                marks.ConfigureChannel(channelId, 10000, 1, 1, 0);
                Assert.Equal(0, marks.GetSearchVersion(channelId));

                var searched = Guid.NewGuid();
                marks.AddMatchSegment(channelId, marks.ConfigureSearch(channelId, searched, 3), 90, 100, 200);
                Assert.Equal(3, marks.GetSearchVersion(channelId));
                var match = Assert.Single(marks.ReadMatchSegments(channelId, searched, 0, 1000));
                Assert.Equal(new long[] { 90, 100, 200 }, new[] { match.LogTime, match.StartTime, match.EndTime });
                Assert.Empty(marks.ReadMatchSegments(channelId, Guid.NewGuid(), 0, 1000));
            }
        }
    }
}
