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
                    for (int i = 0; i < 300 && packets.Count(p => !float.IsNaN(p.ChannelPackets[0].ChannelData[0])) < 3; i++)
                    {
                        dataEvent.WaitOne(100);
                        DataPacket packet;
                        transformer.ReadDataPacket(out packet);
                        while (packet != null)
                        {
                            packets.Add(packet);
                            transformer.ReadDataPacket(out packet);
                        }
                    }

                    var sample = packets.FirstOrDefault(p => !float.IsNaN(p.ChannelPackets[0].ChannelData[0]));
                    Assert.True(sample != null, string.Join("\n", events.Select(e => e.ToString())) + " packets " + packets.Count);
                    Assert.Equal((long)implant.AggregateImplantId, sample.DataSourceId);
                    Assert.Equal(new[] { 1, 2 }, sample.ChannelPackets.Select(c => c.ChannelId));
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
    }
}
