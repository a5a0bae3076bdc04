using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using EVRALIX.Common.Zalsavio;
using EVRALIX.ZALSAVIO.TruSense.ProductDef;
using EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol;
using EVRALIX.ZALSAVIO.TruSense.ZalsavioTransformer;
using MatrixHub;
using Xunit;

namespace Garrezo.Tests
{
    [Collection("MatrixHub")]
    public class ZalsavioTransformerTests
    {
        /// <summary>Up to <paramref name="count"/> packets that the transformer reads within 10 s.</summary>
        internal static List<DataPacket> ReadPackets(ZalsavioTransformer transformer, int count)
        {
            var packets = new List<DataPacket>();
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (packets.Count < count && DateTime.UtcNow < deadline)
            {
                DataPacket packet;
                transformer.ReadDataPacket(out packet);
                if (packet == null) { Thread.Sleep(50); continue; }
                packets.Add(packet);
            }
            return packets;
        }

        internal static Stream OneImplantBag(uint clcSerial, uint implantSerial)
        {
            var implant = (ConfigImplant)ProductDefinitionResource.Resource.FindImplantTemplate(0).Clone();
            implant.Model = 1;
            implant.Serial = implantSerial;
            implant.OutputDataFormat = OutputDataFormats.Enum_16bit;
            implant.Name = "Rat1";
            foreach (var soft in implant.SoftChannels) soft.Description = "Signal";
            var clc = new ConfigClc { Model = 1, Serial = clcSerial, Name = "Bench", Frequency = ProductDefinitionResource.Resource.Frequencies.First() };
            clc.Implants.Add(implant);
            var bag = new ConfigBag();
            bag.Clcs.Add(clc);
            Assert.True(bag.Validate(), bag.ErrorsAndWarningsListText());
            var stream = new MemoryStream();
            bag.Save(stream);
            stream.Position = 0;
            return stream;
        }

        [Fact]
        public void OneSecondOfHubSensorDataBecomesTenDataPacketsOnceSamplingStarts()
        {
            var transformer = new ZalsavioTransformer();
            using (var hub = new Hub(new HubSettings { Serial = 4711, Model = 1 }))
            {
                hub.Start();
                var dataEvent = new ManualResetEvent(false);
                var events = new List<string>();
                Assert.Null(transformer.SetConfiguration(OneImplantBag(4711, 42)));
                Assert.True(transformer.Init(dataEvent, (s, e) => { lock (events) events.Add(e.ToString()); }));
                transformer.StartTransformer("TruSense", false);

                // Nothing arrives before sampling starts; then the hub streams once a second.
                Thread.Sleep(3000);
                DataPacket early;
                transformer.ReadDataPacket(out early);
                Assert.Null(early);
                transformer.SetSampling(42, PowerMode.Sampling, null, null);
                Assert.True(dataEvent.WaitOne(30000), "no sensor data reached the transformer");

                List<DataPacket> packets = ReadPackets(transformer, 10);

                Assert.Equal(10, packets.Count);
                lock (events) Assert.DoesNotContain(events, e => e.Contains("Incorrect data format"));
                Assert.All(packets, p => Assert.Equal(42, p.DataSourceId));
                // 100 samples a second: 10 per packet, 0.1 s apart.
                Assert.Equal(10, packets[0].ChannelPackets.First(c => c.ChannelId == 1).ChannelData.Length);
                Assert.Equal(TimeSpan.FromSeconds(0.1), packets[1].Timestamp - packets[0].Timestamp);
                Assert.Equal(new float[] { 10, 11, 12, 13, 14, 15, 16, 17, 18, 19 },
                             packets[1].ChannelPackets.First(c => c.ChannelId == 1).ChannelData);
                // Stopped as the controller stops it: Dispose alone, while holding hardware control,
                // releases the control lock twice and throws (original Dispose order).
                transformer.StopTransformer();
                transformer.Dispose();
            }
        }
    }
}
