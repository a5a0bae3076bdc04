using System;
using System.Linq;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.EthernetDem.EDemProtocol;
using Xunit;

namespace Garrezo.Tests
{
    public class EDemProtocolTests
    {
        private static T RoundTrip<T>(MxMessage message) where T : MxMessage
        {
            ByteVector bv = message.ToByteVector();
            var bytes = bv.PeekBytes();
            return Assert.IsType<T>(MxMessage.Factory(ByteVector.Factory(bytes)));
        }

        [Fact]
        public void ImplantDatasetsAreEncodedAndParsed()
        {
            var first = new EDemImplantDataPacket((100ul << 32) + 7, 1700000000, 3, 1, 0, 42, 3, new ushort[] { 1000, 1100, 1200 });
            var second = new EDemImplantDataPacket((100ul << 32) + 8, 1700000001, 0, 2, 1, 0, 1, new ushort[] { 65535 });
            var message = new EDemDtaImplantDatasets(2, new[] { first, second });

            var bytes = message.ToByteVector().PeekBytes();
            // header 12, error code 2, count 4, then each packet: id 8, time 4, sub 1, rx count 1, rx 4, activity 4, count 4, data
            Assert.Equal(12 + 2 + 4 + (26 + 6) + (26 + 2), bytes.Length);
            Assert.Equal(0x02000e10u, BitConverter.ToUInt32(bytes, 4));

            var parsed = RoundTrip<EDemDtaImplantDatasets>(message);
            Assert.Equal(2u, parsed.Count);
            Assert.Equal((100ul << 32) + 7, parsed.DataPackets[0].ImplantId);
            Assert.Equal(new ushort[] { 1000, 1100, 1200 }, parsed.DataPackets[0].ImplantData);
            Assert.Equal((byte)3, parsed.DataPackets[0].TimeSubSec);
            Assert.Equal(42u, parsed.DataPackets[0].Activity);
            Assert.Equal(new ushort[] { 65535 }, parsed.DataPackets[1].ImplantData);
            Assert.Equal((byte)2, parsed.DataPackets[1].RxCount);
        }

        [Fact]
        public void ImplantConfigurationsCommandCarriesEightFixedSlots()
        {
            var command = new EDemCmdImplantConfigurations();
            command.ImplantConfigList[0].ImplantId = (100ul << 32) + 7;
            command.ImplantConfigList[0].Receivers[0] = (10ul << 32) + 77;
            command.ImplantConfigList[0].RefractorySetting = 4;
            command.ImplantConfigList[0].UwNumZones = 1;
            command.ImplantConfigList[0].AuwBoundary[0] = 100;

            var parsed = RoundTrip<EDemCmdImplantConfigurations>(command);
            Assert.Equal(0xe02u, BitConverter.ToUInt32(command.ToByteVector().PeekBytes(), 4));
            Assert.Equal(8, parsed.ImplantConfigList.Length);
            Assert.Equal((100ul << 32) + 7, parsed.ImplantConfigList[0].ImplantId);
            Assert.Equal((10ul << 32) + 77, parsed.ImplantConfigList[0].Receivers[0]);
            Assert.Equal((byte)4, parsed.ImplantConfigList[0].RefractorySetting);
            Assert.Equal((ushort)100, parsed.ImplantConfigList[0].AuwBoundary[0]);
            Assert.Equal(0ul, parsed.ImplantConfigList[7].ImplantId);
        }

        [Fact]
        public void SamplingModeCommandAndItsResponseRoundTrip()
        {
            var command = new EDemCmdSetSamplingmode((100ul << 32) + 7, 1, 1700000000, 60);
            var parsed = RoundTrip<EDemCmdSetSamplingmode>(command);
            Assert.Equal((100ul << 32) + 7, parsed.ImplantId);
            Assert.Equal((byte)1, parsed.Mode);
            Assert.Equal(1700000000u, parsed.StartTime);
            Assert.Equal(60u, parsed.SamplingDuration);
            Assert.Equal(0x01000e03u, MxMessage.ResponseIdOf((uint)EDemCommands.CMD_SET_SAMPLING_MODE));
            Assert.IsType<EDemRspSetSamplingmode>(MxMessage.Factory(0x01000e03u));
        }
    }
}
