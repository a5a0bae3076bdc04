using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garrezo.Objects;
using Garrezo.ParameterViewer;
using Garrezo.ParameterViewer.ViewModels;
using OxyPlot;
using OxyPlot.Series;
using Xunit;
using static Garrezo.ParameterViewer.P6DatabaseExtractor;

namespace Garrezo.Tests
{
    /// <summary>
    /// 023 Parameter Viewer: the extractor reads an experiment that 022 wrote (subjects, results,
    /// marks), and the moving-average, clip and gap engines run on the values it reads.
    /// </summary>
    public class ParameterViewerTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "ParameterViewerTests_" + Guid.NewGuid().ToString("N"));
        private static readonly DateTime T0 = new DateTime(2024, 1, 2, 3, 0, 0, DateTimeKind.Utc);

        public ParameterViewerTests()
        {
            Directory.CreateDirectory(_root);
        }

        public void Dispose()
        {
            Experiment.CurrExperiment?.UnloadExperiment();
            Experiment.CurrExperiment = null;
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        /// <summary>
        /// One subject, one channel, one parameter: values 1..10 a minute apart, then 30 minutes
        /// of nothing, then 11..13; one event and one note.
        /// </summary>
        private string WriteExperiment()
        {
            var experiment = new Experiment();
            Experiment.CurrExperiment = experiment;
            experiment.CreateExperiment(Path.Combine(_root, "Exp"), false);
            var subject = new Subject { Name = "RatA", Species = "Rat" };
            var channel = new SubjectChannel { IsEnabled = true, Label = "BP", SignalFamily = KnownZalsavioSignalFamily.Pressure,
                HardwareChannelIdentifier = new HardwareChannelIdInfo(Guid.NewGuid(), 7, 1) };
            subject.Channels.Add(channel);
            experiment.Subjects.Add(subject);
            experiment.SaveExperiment(false);

            using (var results = new ResultsDatabase(experiment))
            {
                results.ConfigureChannel(channel, 0, "BP", "Bp");
                results.InsertParameter(channel, 0, "Systolic", "mmHg");
                var times = Enumerable.Range(0, 10).Select(i => T0.AddMinutes(i))
                    .Concat(Enumerable.Range(0, 3).Select(i => T0.AddMinutes(40 + i))).ToList();
                for (int i = 0; i < times.Count; i++)
                {
                    results.InsertAveragedResult(channel, 0, times[i], times[i].AddMinutes(1), i + 1);
                }
            }

            using (var writer = new BufferedMarksDatabaseWriter(experiment, null, null))
            {
                writer.ConfigureChannel(channel.SubjectChannelId, 10000, 1, 1, 0);
                writer.AddEvent(subject.SubjectId, 2, "Dose", T0.AddMinutes(5));
                writer.FlushAndWait(true).Wait();
                writer.InsertNote(channel.SubjectChannelId, T0.AddMinutes(7), "Moved", true, false, "tech", "2024-01-02 03:07");
            }

            var file = experiment.ExperimentFilePath;
            experiment.UnloadExperiment();
            Experiment.CurrExperiment = null;
            return file;
        }

        [Fact]
        public void ExtractorReadsTheSubjectsParametersValuesEventsAndNotesOfAnExperiment()
        {
            var file = WriteExperiment();

            var info = GetImportExperimentInfo(file);
            Assert.Equal("", info.TimeZone);
            var subject = Assert.Single(GetImportSubjects(file));
            Assert.Equal("RatA", subject.Name);
            Assert.Equal("BP", Assert.Single(subject.Channels).Label);

            // the viewer's subject joins the subject's results and marks files beside the experiment
            var viewModel = new SubjectViewModel(file, subject, TimeZoneInfo.Utc);
            var parameter = Assert.Single(viewModel.Parameters);
            Assert.Equal("BP.Systolic", parameter.LongName);
            Assert.Equal("mmHg", parameter.TypeInfo.Units);
            var ev = Assert.Single(viewModel.Events);
            Assert.Equal(new object[] { 'c', "Dose", T0.AddMinutes(5) }, new object[] { ev.EventLetter, ev.EventName, ev.EventTime });
            Assert.Equal("Moved", Assert.Single(viewModel.Notes).NoteText);

            var resultsPath = GetResultsDatabasePath(Path.GetDirectoryName(file), subject);
            var parameterInfo = GetAlgorithmParametersDictionary(resultsPath).Values.SelectMany(v => v).Single();
            Assert.Equal(13, GetCountOfParameterValues(resultsPath, parameterInfo.ChannelParameterId));
            var values = GetParameterValues(resultsPath, parameterInfo.ChannelParameterId, TimeZoneInfo.Utc, DateTime.MinValue, DateTime.MaxValue);
            Assert.Equal(Enumerable.Range(1, 13).Select(v => (float)v), values.Select(v => v.Value));
            Assert.Equal(T0.AddMinutes(1), values[0].Time.End);
        }

        private static List<GarrezoParameterValue> Values(params (int minute, float value)[] points)
        {
            return points.Select(p => new GarrezoParameterValue
            {
                Time = new DataSegmentTime(T0.AddMinutes(p.minute - 1), T0.AddMinutes(p.minute)),
                Value = p.value
            }).ToList();
        }

        [Fact]
        public void MovingAverageAveragesAlignedWindowsAndSkipsEmptyOnes()
        {
            // 03:01..03:05 fall in 03:00-03:05 (except 03:05), the NaN adds nothing, 03:41 starts 03:40.
            var values = Values((1, 1), (2, 2), (3, float.NaN), (4, 3), (5, 10), (41, 7));
            var result = new MovingAverageEngine(TimeSpan.FromMinutes(5), true, TimeSpan.Zero).ComputeResult(values);

            Assert.Equal(new[] { 2f, 10f, 7f }, result.Select(r => r.Value));
            Assert.Equal(new[] { T0, T0.AddMinutes(5), T0.AddMinutes(40) }, result.Select(r => r.Time.Start));
            Assert.Null(new MovingAverageEngine(TimeSpan.Zero, true, TimeSpan.Zero).ComputeResult(values));
        }

        [Fact]
        public void ClipKeepsValuesWithinInclusiveLimitsAndGivesNullWhenNoneRemain()
        {
            var values = Values((1, 1), (2, 5), (3, 9), (4, 10));
            Assert.Equal(new[] { 5f, 9f }, new ClipEngine(9, 5).ComputeResult(values).Select(v => v.Value));
            Assert.Null(new ClipEngine(0, -1).ComputeResult(values));
        }

        [Fact]
        public void GapDetectorBreaksTheLineOnlyAtSpacingChangesOverTenSeconds()
        {
            var detector = new GapDetector();
            Assert.Null(detector.GetSeries());
            foreach (var value in Values((1, 1), (2, 2), (3, float.NaN), (4, 4), (40, 5), (41, 6)))
            {
                detector.AddPoint(value);
            }
            var points = ((DataPointSeries)detector.GetSeries()).Points;
            // the NaN at 03:03 makes 03:02-03:04 a new spacing over ten seconds, a break; so do 03:04-03:40 and 03:40-03:41
            Assert.Equal(new[] { 1.0, 2.0, double.NaN, 4.0, double.NaN, 5.0, double.NaN, 6.0 }, points.Select(p => p.Y));
            Assert.Throws<Exception>(() => detector.AddPoint(T0, 1f));
        }
    }
}
