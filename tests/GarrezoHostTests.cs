using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Garrezo.Objects;
using Garrezo.WaveformFile;
using Xunit;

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
    }
}
