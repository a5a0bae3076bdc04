using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Models.DomainModel;
using Garrezo.Objects;
using Garrezo.WaveformFile;
using Xunit;
using ReviewChannel = Garrezo.AdvancedSearch.Models.DomainModel.Channel;
using ReviewSubject = Garrezo.AdvancedSearch.Models.DomainModel.Subject;
using Subject = Garrezo.Objects.Subject;

namespace Garrezo.Tests
{
    /// <summary>The host program starts the hub stand-in on its fixed ports.</summary>
    [Collection("MatrixHub")]
    public class GarrezoHostTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "GarrezoHostTests_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Experiment.CurrExperiment?.UnloadExperiment();
            Experiment.CurrExperiment = null;
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        /// <summary>
        /// Runs the built host from its own folder (where the engine finds the plug-ins), again while
        /// other programs on this machine hold the hub's fixed ports.
        /// </summary>
        private static int RunHost(string args, out string output)
        {
            int exitCode = -1;
            output = null;
            for (int attempt = 0; attempt < 10 && (output == null || output.Contains("Address already in use")); attempt++)
            {
                if (output != null)
                    Thread.Sleep(15000);
                exitCode = RunHostOnce(args, out output);
            }
            return exitCode;
        }

        private static int RunHostOnce(string args, out string output)
        {
            string bin = Path.GetDirectoryName(typeof(GarrezoHostTests).Assembly.Location);
            string exe = Path.GetFullPath(Path.Combine(bin, "..", "..", "..", "stubs", "GarrezoHost", "bin", Path.GetFileName(bin), "GarrezoHost.exe"));
            bool mono = Type.GetType("Mono.Runtime") != null;
            var info = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(exe)
            };
            using (var process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                var standardOutput = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(180000))
                {
                    process.Kill();
                    process.WaitForExit();
                }
                output = standardOutput.Result + error.Result;
                return process.ExitCode;
            }
        }

        [Fact]
        public void HostSamplesTheInstrumentIntoTheExperimentsWaveformMarksAndResultsFiles()
        {
            string folder = Path.Combine(_root, "Demo");
            Directory.CreateDirectory(_root);
            string output;
            int exitCode = RunHost("\"" + folder + "\" Seconds=3", out output);

            Assert.True(exitCode == 0, output);
            Assert.Contains("Created experiment", output);
            Assert.Single(Directory.GetFiles(folder, "*.DravadexWav"));

            // the instrument stand-in's level (40 dB) came through the engine into each file
            string zone;
            using (var reader = new WaveformDatasetReader())
            {
                reader.OpenDataset(folder);
                reader.ScanForAvailableData();
                zone = reader.GetTimeZoneIds().Single();
                long channelId = reader.GetChannelIds(reader.GetSubjectIds().Single()).Single();
                var segment = reader.GetChannelTimeSegments(channelId).First();
                var samples = new float[100];
                int count = reader.GetSamples(channelId, segment.Start, samples, samples.Length);
                Assert.InRange(count, 3, 100);
                Assert.All(samples.Take(count), v => Assert.InRange(v, 39.9f, 40.1f));
            }

            var experiment = new Experiment();
            Experiment.CurrExperiment = experiment;
            Assert.True(experiment.LoadExperiment(Path.Combine(folder, "Demo.DravadexExp"), false, false, () => true));
            var subject = experiment.Subjects.Single();
            // the new experiment was saved with the zone its waveform files were written in
            Assert.Equal(zone, experiment.GlobalSettings.ExperimentTimeZoneID);
            using (var marks = new MarksDatabase(experiment, null))
            {
                // the host configured its channel in the marks database
                Assert.Equal(0, marks.GetChannelAlgorithmMarksVersion(subject.Channels.Single().SubjectChannelId, 0));
                Assert.Equal(new[] { 1, 2 }, marks.ReadEvents(subject.SubjectId, DateTime.MinValue, DateTime.MaxValue).Select(e => e.Index));
            }
            using (var results = new ResultsDatabase(experiment))
            {
                var averages = results.ReadEnumerableAverageData(subject).ToList();
                Assert.True(averages.Count >= 3, output);
                Assert.All(averages, a => Assert.Equal(40.0, Convert.ToDouble(a.Value), 1));
            }
        }

        /// <summary>
        /// Samples one implant of the hub stand-in, which streams on channel 1 the value i as sample
        /// i of each second (100 a second): each value follows from its time stamp.
        /// </summary>
        [Fact]
        public void HostSamplesAnImplantOfTheHubsTruSenseClc()
        {
            var samples = SampledValues("TruSense");
            // (the waveform file keeps 16 bits of the channel's range 0 to 4095)
            Assert.All(samples, s => Assert.Equal(s.Key.Ticks % TimeSpan.TicksPerSecond / TimeSpan.FromMilliseconds(10).Ticks, s.Value, 0.1));
        }

        /// <summary>
        /// Every 100 ms the hub stand-in's eDEM sends frames of pulses 1 ms and 0.9 ms apart: the
        /// pressure channel reads 1 / 0.9 ms = 1111.1 Hz, on the definition's default calibration line
        /// through (100 Hz, 0) and (1100 Hz, 100 mmHg): 101.11 mmHg.
        /// </summary>
        [Fact]
        public void HostSamplesAnImplantOfTheHubsEdem()
        {
            Assert.All(SampledValues("eDEM"), s => Assert.Equal(101.11, s.Value, 0.01));
        }

        /// <summary>
        /// Runs the host for the device kind and returns the channel's samples that came from the
        /// device, by time stamp: at least one second of them, the first stamped from the whole second
        /// in which sampling started on, once the hub's device is found, connected and configured.
        /// </summary>
        private List<KeyValuePair<DateTime, float>> SampledValues(string device)
        {
            string folder = Path.Combine(_root, device);
            Directory.CreateDirectory(_root);
            string output;
            Assert.True(RunHost("\"" + folder + "\" Device=" + device, out output) == 0, output);
            Assert.DoesNotContain("not loaded", output);
            string from = output.Split('\n').Single(l => l.StartsWith("Sampling from ")).Substring(14).Trim();
            DateTime started = DateTime.Parse(from, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);

            var samples = new List<KeyValuePair<DateTime, float>>();
            using (var reader = new WaveformDatasetReader())
            {
                reader.OpenDataset(folder);
                reader.ScanForAvailableData();
                long channelId = reader.GetChannelIds(reader.GetSubjectIds().Single()).Single();
                var segment = reader.GetChannelTimeSegments(channelId).Single();
                var buffer = new float[100000];
                int count = reader.GetSamples(channelId, segment.Start, buffer, buffer.Length);
                long span = (segment.End - segment.Start).Ticks / count;
                for (int i = 0; i < count; i++)
                {
                    if (!float.IsNaN(buffer[i]))
                        samples.Add(new KeyValuePair<DateTime, float>(segment.Start.AddTicks(i * span), buffer[i]));
                }
            }
            Assert.True(samples.Count >= 100, output);
            Assert.InRange(samples[0].Key, started.AddSeconds(-1), started.AddSeconds(15));
            return samples;
        }

        /// <summary>The report file the host names in its output, opened: its sheet names and strings.</summary>
        private static List<string> ReadReport(string output)
        {
            string file = Regex.Match(output, "^Report (.+\\.xlsx): Sucess", RegexOptions.Multiline).Groups[1].Value;
            using (var document = SpreadsheetDocument.Open(file, false))
            {
                var workbookPart = document.WorkbookPart;
                var texts = workbookPart.Workbook.Descendants<Sheet>().Select(s => s.Name.Value).ToList();
                if (workbookPart.SharedStringTablePart != null)
                    texts.AddRange(workbookPart.SharedStringTablePart.SharedStringTable.Elements<SharedStringItem>().Select(i => i.InnerText));
                return texts;
            }
        }

        [Fact]
        public void ReviewRunsTheExperimentsSearchesOverItsAveragedResults()
        {
            string folder = Path.Combine(_root, "Demo");
            Directory.CreateDirectory(_root);
            string output;
            Assert.True(RunHost("\"" + folder + "\" Seconds=3", out output) == 0, output);

            // no search stored: none runs, and the report still opens
            Assert.True(RunHost("\"" + folder + "\" Review", out output) == 0, output);
            Assert.Contains("Searches: 0, hits: 0", output);
            Assert.DoesNotContain("Hit ", output);
            Assert.NotEmpty(ReadReport(output));

            // the search window's part, through 019's own classes: two searches on the subject's channel,
            // one whose clause every averaged line meets (the stand-in's 40 dB) and one none meets
            string file = Path.Combine(folder, "Demo.DravadexExp");
            var experiment = new Experiment();
            Experiment.CurrExperiment = experiment;
            Assert.True(experiment.LoadExperiment(file, false, false, () => true));
            Subject subject = experiment.Subjects.Single();
            SubjectChannel channel = subject.Channels.Single();
            var reviewSubject = new ReviewSubject(subject.SubjectId, subject.Name, ESpecies.Rat);
            reviewSubject.Channels.Add(new ReviewChannel(channel.SubjectChannelId, channel.Label, channel.AlgorithmInfo.AlgorithmId, 1));
            var config = new SearchConfig();
            foreach (float threshold in new[] { 30f, 50f })
            {
                var mean = new ClauseLhsInput(channel.AlgorithmInfo.AlgorithmId, 0, 0, ERange.ELogLineAvg, 0);
                var definition = new SearchDefinition("Mean above " + threshold, new List<SearchClause>
                {
                    new SearchClause(0, EBoolAction.ESearchNa, new ClauseLhs(EFunction.EValue, mean, mean), EOperator.EGreaterThan, threshold)
                }, ESpecies.Rat);
                config.AddSearchDefinition(definition);
                config.AddSearch(new Search(definition, reviewSubject.Channels[0], reviewSubject, reviewSubject.Channels));
            }
            config.Initialize(GarrezoVersion.Garrezo6X, null);
            experiment.AdvancedSearchConfiguration = config.GetConfiguration();
            experiment.SaveExperiment(false);
            List<string> expected;
            using (var results = new ResultsDatabase(experiment))
            {
                expected = results.ReadEnumerableAverageData(subject).Where(a => !(a.Value is DBNull) && Convert.ToDouble(a.Value) > 30)
                    .OrderBy(a => a.StartTime).Select(a => string.Format("Hit 'Mean above 30' subject 'Subject1' at {0:O}", a.StartTime)).ToList();
            }
            experiment.UnloadExperiment();
            Assert.True(expected.Count >= 3);

            Assert.True(RunHost("\"" + folder + "\" Review", out output) == 0, output);
            Assert.Equal(expected, output.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("Hit ")).ToList());
            Assert.Contains("Searches: 2, hits: " + expected.Count, output);
            List<string> report = ReadReport(output);
            Assert.Contains("Subject1", report);
            Assert.Contains("Mean above 30", report);

            // the configuration went back into the experiment, with the report's file
            Assert.True(experiment.LoadExperiment(file, false, false, () => true));
            Assert.Contains(Path.GetFileName(Regex.Match(output, "^Report (.+): ", RegexOptions.Multiline).Groups[1].Value), experiment.AdvancedSearchConfiguration);
            Assert.Contains("Mean above 50", experiment.AdvancedSearchConfiguration);
        }
    }
}
