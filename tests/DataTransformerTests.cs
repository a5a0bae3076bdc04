using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.TruSense.DataTransformer;
using EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol;
using Xunit;

namespace Garrezo.Tests
{
    public class DataTransformerTests
    {
        [Fact]
        public void SensorDataWrittenToChannelCsvAndSummary()
        {
            string name = "DataTransformerTest_" + Guid.NewGuid().ToString("N");
            string folder = Path.Combine(SystemUtil.GetSystemRootDataFolder(), "Test.Tru-Sense", name);
            var transformer = new ChannelDataTransformer();
            // The settings the dialog (Show) would hand over: both logs on, into a named folder.
            typeof(ChannelDataTransformer).GetField("_config", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(transformer, new DataTransformerConfig(true, true, 0, name));
            typeof(ChannelDataTransformer).GetMethod("UpdateDataFolder", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(transformer, null);
            try
            {
                transformer.StartTransformer("data", false);
                var counts = new ushort[12];
                counts[1] = 2;
                byte[] data = new[] { 1.5f, 2.5f }.SelectMany(BitConverter.GetBytes).ToArray();
                var trx = new[] { new NgDtaTrxData(1, 2), new NgDtaTrxData(3, 4), new NgDtaTrxData(5, 6) };
                var msg = new NgDtaImplantSensorData(7, 1500043200, 9, 200, trx, 0, 0, 0, 0, 0, (byte)OutputDataFormats.Floats, 0, counts, data);
                transformer.IncomingMessage(new DateTime(2024, 3, 5, 15, 4, 5), null, msg, msg.ToByteVector());

                string csv = Path.Combine(folder, "ddsb-7-part-1.csv");
                string summary = Path.Combine(folder, "DataSummaries_7.txt");
                for (int i = 0; i < 100 && !(File.Exists(csv) && File.Exists(summary)); i++)
                    Thread.Sleep(50);
                transformer.StopTransformer();
                Thread.Sleep(100);

                Assert.Equal(new[] { "1.5", "2.5" }, File.ReadAllLines(csv));
                string[] lines = File.ReadAllLines(summary);
                Assert.Equal(2, lines.Length);
                string[] fields = lines[1].Split('\t');
                Assert.Equal("2024-03-05 15:04:05.0000", fields[0]);
                Assert.Equal("7", fields[1]);
                Assert.Equal("2017-07-14 14:40:00.0000", fields[2]);
                Assert.Equal("9", fields[3]);
                Assert.Equal("2", fields[18]);   // channel 1's average
            }
            finally
            {
                try { Directory.Delete(folder, true); } catch (IOException) { }
            }
        }
    }
}
