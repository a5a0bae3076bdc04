using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using EVRALIX.Common;
using EVRALIX.Common.Zalsavio;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.Interfaces;
using EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef;
using EVRALIX.ZALSAVIO.EthernetDem.EDemZalsavioTransformer;
using MatrixHub;
using Xunit;

namespace Garrezo.Tests
{
    [Collection("MatrixHub")]
    public class EDemZalsavioTransformerTests
    {
        internal static EdemConfigBag Bag(uint edemSerial, ConfigImplant implant)
        {
            var bag = new EdemConfigBag();
            var edem = new ConfigEdem { Name = "eDEM " + edemSerial, Model = 2, Serial = edemSerial };
            edem.Implants.Add(implant);
            bag.Edems.Add(edem);
            return bag;
        }

        [Fact]
        public void HardwareControlEventsOfOtherTransformersAreFilteredOut()
        {
            using (var transformer = new EDemZalsavioTransformer())
            {
                // a general message code is a short on the wire, its enum an int: no exception
                transformer.IncomingMessage(DateTime.UtcNow, null, MxDefUtil.CreateReleaseHwControlEvent(MxMessageSets.EDem), null);
            }
        }

        [Fact]
        public void ConfiguredTransformerSamplesAnImplantOfTheHubIntoDataPackets()
        {
            var implant = EdemDataFolder.Implant(5151);
            implant.Channels[0].Calibrations[0] = 5; // an ordinary two-point calibration of the pressure
            implant.Channels[0].Calibrations[1] = 205;
            var stream = new MemoryStream();
            Bag(4714, implant).Save(stream);

            var events = new List<ZalsavioEventArgs>();
            var dataEvent = new ManualResetEvent(false);
            using (var hub = new Hub(new HubSettings { Serial = 4714, Model = 2 }))
            {
                hub.Start();
                EdemCommonTests.AwaitNoController();
                var transformer = new EDemZalsavioTransformer();
                try
                {
                    Assert.True(transformer.Init(dataEvent, (s, e) => { lock (events) events.Add(e); }));
                    Assert.Null(transformer.SetConfiguration(stream));
                    EdemCommonTests.AwaitStarted(transformer);
                    transformer.SetSampling((long)implant.AggregateImplantId, PowerMode.Sampling, null, null);

                    // the eDEM is found, connected and configured; the queued mode starts the hub's datasets
                    var packets = new List<DataPacket>();
                    var readAt = new List<DateTime>();
                    for (int i = 0; i < 300 && packets.Count(p => !float.IsNaN(p.ChannelPackets[0].ChannelData[0])) < 10; i++)
                    {
                        dataEvent.WaitOne(100);
                        DataPacket packet;
                        transformer.ReadDataPacket(out packet);
                        while (packet != null)
                        {
                            packets.Add(packet);
                            readAt.Add(DateTime.UtcNow);
                            transformer.ReadDataPacket(out packet);
                        }
                    }

                    var sample = packets.FirstOrDefault(p => !float.IsNaN(p.ChannelPackets[0].ChannelData[0]));
                    Assert.True(sample != null, string.Join("\n", events.Select(e => e.ToString())) + " packets " + packets.Count);
                    Assert.Equal((long)implant.AggregateImplantId, sample.DataSourceId);
                    Assert.Equal(new[] { 1, 2 }, sample.ChannelPackets.Select(c => c.ChannelId));
                    // Every frame of the hub's pulses: 0.1 ms sync, 1 ms, 0.9 ms. Channel 1 (type 1, the last
                    // data pulse) reads 1 / 0.9 ms = 1111.1 Hz, on the line through (100, 5) and (1100, 205):
                    // 5 + (1111.1 - 100) * 200 / 1000 = 207.22 mmHg, 10 samples per 100 ms; channel 2 (type 2,
                    // the first) 1 / 1 ms = 1000 Hz, through the default (100, 30) and (1100, 40): 39 C.
                    for (int i = packets.IndexOf(sample); i < packets.Count; i++)
                    {
                        Assert.All(packets[i].ChannelPackets[0].ChannelData, v => Assert.Equal(207.22, v, 2));
                        Assert.Equal(39.0, packets[i].ChannelPackets[1].ChannelData.Single(), 2);
                        Assert.InRange((readAt[i] - packets[i].Timestamp).TotalSeconds, -1.0, 1.0);
                    }
                    var sent = hub.Module<EDemModule>().Implants;
                    Assert.Equal(new[] { implant.AggregateImplantId }, sent.Keys);
                    lock (events)
                    {
                        Assert.Contains(events, e => e.EventAction == ZalsavioEventType.PowerModeChanged);
                    }
                }
                finally
                {
                    transformer.StopTransformer();
                    transformer.Dispose();
                    EdemCommonTests.AwaitNoController();
                }
            }
        }
        [Fact]
        public void ConfiguredImplantIsEnumeratedWithTheEnginesSignalTypes()
        {
            var stream = new MemoryStream();
            Bag(4719, EdemDataFolder.Implant(5152)).Save(stream);
            stream.Position = 0;
            using (var cfg = new EDemZalsavioCfg { Application = new EVRALIX.ZalsavioEngine.FusionImplementor() })
            {
                cfg.Init();
                Assert.Null(cfg.SetConfiguration(stream, true));

                var channels = cfg.EnumerateDataSources(ChannelsToBeReturnedType.All).Single().Channels;
                // the engine's Pressure and Temperature, at the channels' 100 Hz and 10 Hz
                Assert.Equal(new[] { new Guid("935c98d0-6db9-41d6-b340-c64ec6765ee1"), new Guid("f37f7450-a3b7-4325-88a8-2998e5a10939") },
                    channels.Select(c => c.SignalTypeId));
                Assert.Equal(new[] { 100000L, 1000000L }, channels.Select(c => c.TicksPerSample));
            }
        }
    }
}
