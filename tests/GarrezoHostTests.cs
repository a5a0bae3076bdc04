using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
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
            using (var reader = new WaveformDatasetReader())
            {
                reader.OpenDataset(folder);
                reader.ScanForAvailableData();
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
            using (var marks = new MarksDatabase(experiment, null))
            {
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
    }
}
