using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Discovery;
using EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef;
using EVRALIX.ZALSAVIO.TruSense.ProductDef;
using EVRALIX.ZalsavioEngine;
using Xunit;

namespace Garrezo.Tests
{
    [Collection("EApr")]
    public class ZalsavioEngineTests
    {
        [Fact]
        public void EngineSamplesTheEAprSourceInBatchesOnTheTenthSecondGrid()
        {
            using (EAprTests.StartDevice(815, 61.25f))
            using (var engine = new ZalsavioEngine(null))
            {
                Assert.Contains(engine.EnumerateAvailableFahis(), d => d.ZalsavioId == DiscoveryConfig.ServiceId);
                // every device plug-in of the folder is loaded: TruSense, EApr, eDEM
                Assert.Equal(new[] { TruSenseConstants.ZalsavioId, DiscoveryConfig.ServiceId, EdemConstants.ZalsavioId },
                    ZalsavioUnitRegistry.Instance.GetUnits().Select(u => u.ZalsavioId));
                Assert.Contains(engine.AvailableSignalTypes, t => t.Family == EVRALIX.Common.Zalsavio.SignalFamily.SoundIntensity);

                var unit = ZalsavioUnitRegistry.Instance.FindById(DiscoveryConfig.ServiceId);
                Assert.True(unit.SetConfiguration(EAprTests.Configuration(new FusionImplementor(), 815), true));
                Assert.Single(engine.Configuration.EnumerateConfiguredDataSources(DiscoveryConfig.ServiceId));

                Assert.True(engine.SamplingEngine.StartAll());
                var batches = new List<IAcqApplicationPacket>();
                var deadline = DateTime.UtcNow.AddSeconds(25);
                while (DateTime.UtcNow < deadline && !batches.Any(b => Value(b) == 61.25f))
                {
                    Thread.Sleep(200);
                    var data = engine.SamplingEngine.GetData();
                    if (data != null)
                        batches.AddRange(data);
                }
                engine.SamplingEngine.StopAll();

                Assert.Contains(batches, b => Value(b) == 61.25f);
                Assert.All(batches, b => Assert.Equal(0, b.TimeStamp.Ticks % TimeSpan.FromMilliseconds(100).Ticks));
                Assert.All(batches, b => Assert.Equal(EAprTests.SourceId(815), b.Sources.Single().DataSourceIndex));
                // Later batches are later on the grid.
                Assert.True(batches.Zip(batches.Skip(1), (a, b) => a.TimeStamp < b.TimeStamp).All(x => x));
            }
        }

        [Fact]
        public void StoppingASourceWithoutAStopTimeKeepsTheTimeAlreadySampledActive()
        {
            using (EAprTests.StartDevice(816, 40f))
            using (new ZalsavioEngine(null))
            {
                var unit = ZalsavioUnitRegistry.Instance.FindById(DiscoveryConfig.ServiceId);
                Assert.True(unit.SetConfiguration(EAprTests.Configuration(new FusionImplementor(), 816), true));
                var source = EAprTests.SourceId(816);
                var now = DateTime.UtcNow;
                var start = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc).AddSeconds(-5);

                unit.StartSampling(source, start);
                unit.StopSampling(source);

                // Packets of the seconds sampled before the stop are still taken; later ones are not.
                Assert.Equal(new[] { source }, unit.ActiveDataSources(start.AddSeconds(2)));
                Assert.Empty(unit.ActiveDataSources(now.AddSeconds(2)));
            }
        }

        [Fact]
        public void DropOutReportFolderOfAStartIsOneFolderNamedByTheDate()
        {
            var folder = Path.Combine(Path.GetTempPath(), "dropout-tests-" + Guid.NewGuid().ToString("N"));
            var type = typeof(ZalsavioEngine).Assembly.GetType("Acquisition.DropOutReportWriter", true);
            var writer = Activator.CreateInstance(type);
            type.GetField("enabled", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(writer, true);
            type.GetField("_reportFolder", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(writer, folder);
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                type.GetMethod("Start").Invoke(writer, new object[] { DateTime.UtcNow });
                type.GetMethod("Stop").Invoke(writer, null);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            var made = Assert.Single(Directory.GetDirectories(folder));
            Assert.EndsWith("_DropOutReports", Path.GetFileName(made));
            Assert.Empty(Directory.GetDirectories(made));
            Directory.Delete(folder, true);
        }

        private static float Value(IAcqApplicationPacket batch)
        {
            return batch.Sources.Single().Channels.Single().ChannelData[0];
        }

        [Fact]
        public void DropOutThatCannotBeWrittenLeavesTheLaterDropOutsWritten()
        {
            var start = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Local);
            var lines = WriteDropOutReport(start,
                DropOut(0, 999, 0, start.AddSeconds(1), "no rate"),
                DropOut(0, 999, 1000, start.AddMilliseconds(2500), "gap"),
                DropOut(0, 2999999, 1000, start.AddMinutes(10), "long gap"));

            Assert.Equal(new[] { "00:00:02:500\t2024-01-02 03:04:07:500\t1000\t0\tgap",
                "00:10:00:000\t2024-01-02 03:14:05:000\t3000000\t0\tlong gap" }, lines);
        }

        private static object DropOut(int startIndex, int endIndex, uint sampleRate, DateTime timeStamp, string reason)
        {
            var info = Activator.CreateInstance(typeof(ZalsavioEngine).Assembly.GetType("EVRALIX.ZalsavioEngine.DropOutInfo", true));
            info.GetType().GetProperty("StartIndex").SetValue(info, startIndex);
            info.GetType().GetProperty("EndIndex").SetValue(info, endIndex);
            info.GetType().GetProperty("SampleRate").SetValue(info, sampleRate);
            info.GetType().GetProperty("TimeStamp").SetValue(info, timeStamp);
            info.GetType().GetProperty("Reason").SetValue(info, reason);
            return info;
        }

        // Runs a dropout report writer from start over the dropouts and returns the lines it wrote.
        private static string[] WriteDropOutReport(DateTime start, params object[] dropOuts)
        {
            var folder = Path.Combine(Path.GetTempPath(), "dropout-tests-" + Guid.NewGuid().ToString("N"));
            var type = typeof(ZalsavioEngine).Assembly.GetType("Acquisition.DropOutReportWriter", true);
            var writer = Activator.CreateInstance(type);
            type.GetField("enabled", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(writer, true);
            type.GetField("_reportFolder", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(writer, folder);
            type.GetMethod("Start").Invoke(writer, new object[] { start });
            foreach (var dropOut in dropOuts)
                type.GetMethod("QueueDropOut").Invoke(writer, new[] { dropOut });
            type.GetMethod("Stop").Invoke(writer, null);

            var lines = Directory.GetFiles(Assert.Single(Directory.GetDirectories(folder))).SelectMany(File.ReadAllLines).ToArray();
            Directory.Delete(folder, true);
            return lines;
        }
    }
}
