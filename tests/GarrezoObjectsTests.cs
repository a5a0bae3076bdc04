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
    }
}
