using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EVRALIX.Common;
using EVRALIX.Common.Zalsavio;
using EVRALIX.ZALSAVIO.EthernetDem.EDemProtocol;
using EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor;
using Xunit;

namespace Garrezo.Tests
{
    public class EDemSignalProcessorTests
    {
        /// <summary>
        /// One 100 ms packet (2,500,000 ticks of 25 MHz) of 50 frames: a 0.1 ms sync, then the two data
        /// pulses of the shipped implant (1 ms and 0.9 ms).
        /// </summary>
        internal static EDemImplantDataPacket PulsePacket(ulong implantId, uint time, byte subSec)
        {
            var words = new List<ushort>();
            for (int frame = 0; frame < 50; frame++)
            {
                words.Add(2500);
                words.Add(25000);
                words.Add(22500);
            }
            return new EDemImplantDataPacket(implantId, time, subSec, 1, 0, 0, (uint)words.Count, words.ToArray());
        }

        internal static List<DataPacket> Drain(DataQueue queue, ManualResetEvent dataEvent, int milliseconds)
        {
            var packets = new List<DataPacket>();
            var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (DateTime.UtcNow < until)
            {
                dataEvent.WaitOne(100);
                DataPacket packet;
                queue.GetItem(out packet);
                while (packet != null)
                {
                    packets.Add(packet);
                    queue.GetItem(out packet);
                }
            }
            return packets;
        }

        private static float Calibrated(EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef.ConfigChannel channel, float hz)
        {
            var converter = EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion.UnitConvert.GetConverter(
                EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef.EDemProductDefinitionResource.Resource.GetSignalTypeByTypeId(channel.SigTypeId).XtcUnitType);
            converter.PreProcess(channel.Calibrations);
            converter.Convert(ref hz);
            return hz;
        }

        [Fact]
        public void PulsePacketsBecomeCalibratedSamplesAndGapsAreFilled()
        {
            var implant = EdemDataFolder.Implant(4242);
            var dataEvent = new ManualResetEvent(false);
            var queue = new DataQueue();
            queue.Init(dataEvent);
            var start = DateTime.UtcNow.AddSeconds(-20);
            uint time = DateTimeUtil.ToTimeT(start);

            var processor = new SignalProcessor();
            Assert.Equal(0u, processor.Init(implant, queue, false, start.AddSeconds(-1), null, null, null));
            for (int i = 0; i < 80; i++)
            {
                if (i >= 20 && i < 25) continue; // half a second lost on the way
                Assert.Equal(0, processor.PutPacket(PulsePacket(implant.AggregateImplantId, time + (uint)(i / 10), (byte)(i % 10))));
            }
            var packets = Drain(queue, dataEvent, 3000);
            processor.StopAt(DateTime.UtcNow);
            processor.Dispose();
            DataPacket late;
            do { queue.GetItem(out late); } while (late != null); // made before the stop
            Thread.Sleep(500);
            queue.GetItem(out late);
            Assert.Null(late);

            // one DataPacket per 100 ms, the lost packets filled in
            Assert.True(packets.Count >= 80, packets.Count.ToString());
            var first = packets[0].Timestamp;
            for (int i = 0; i < 80; i++)
            {
                Assert.Equal(first.AddMilliseconds(100 * i), packets[i].Timestamp);
                Assert.Equal((long)implant.AggregateImplantId, packets[i].DataSourceId);
            }

            // channel 1 (type 1) is the second data pulse (0.9 ms), channel 2 (type 2) the first (1 ms), calibrated
            float pressure = Calibrated(implant.Channels[0], 1 / 0.0009f);
            float temperature = Calibrated(implant.Channels[1], 1 / 0.001f);
            var sample = packets[5];
            Assert.Equal(10, sample.ChannelPackets.Single(c => c.ChannelId == 1).ChannelData.Length);
            Assert.All(sample.ChannelPackets.Single(c => c.ChannelId == 1).ChannelData, v => Assert.Equal(pressure, v, 2));
            Assert.Equal(temperature, sample.ChannelPackets.Single(c => c.ChannelId == 2).ChannelData.Single(), 2);
            Assert.All(packets[22].ChannelPackets.SelectMany(c => c.ChannelData), v => Assert.True(float.IsNaN(v)));
        }

        [Fact]
        public void ACircleFilledBeforeAnyReadCountsAllItsItems()
        {
            using (var circ = new EvralixCirc<int>(2, 4))
            {
                for (int i = 0; i < 4; i++)
                    Assert.Equal(PhysioTelError.None, circ.Write(i));

                Assert.False(circ.IsEmpty);
                Assert.Equal(4u, circ.Count);

                for (int i = 0; i < 4; i++)
                {
                    int item;
                    Assert.Equal(PhysioTelError.None, circ.Read(out item));
                    Assert.Equal(i, item);
                }
                Assert.True(circ.IsEmpty);
                Assert.Equal(0u, circ.Count);
            }
        }
    }
}
