using System;
using System.Collections.Generic;
using System.Diagnostics;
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

        /// <summary>Runs the built host from its own folder (where the engine finds the plug-ins).</summary>
        private static int RunHost(string args, out string output)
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
            int exitCode = -1;
            string output = null;
            // other programs on this machine may hold the hub's fixed ports for a while
            for (int attempt = 0; attempt < 10 && (output == null || output.Contains("Address already in use")); attempt++)
            {
                if (output != null)
                    Thread.Sleep(15000);
                exitCode = RunHost("\"" + folder + "\" Seconds=3", out output);
            }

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
            int exitCode = -1;
            string output = null;
            for (int attempt = 0; attempt < 10 && (output == null || output.Contains("Address already in use")); attempt++)
            {
                if (output != null)
                    Thread.Sleep(15000);
                exitCode = RunHost("\"" + folder + "\" Seconds=3", out output);
            }
            Assert.True(exitCode == 0, output);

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
