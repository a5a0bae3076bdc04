using System;
using System.Linq;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol;
using Xunit;

namespace Garrezo.Tests
{
    public class TruSenseProtocolTests
    {
        [Fact]
        public void CommandWithPayloadEncodesAndDecodes()
        {
            var cmd = new NgCmdSetImplantMode(0x11223344, (byte)ImplantModes.Active, 1000, 5);
            ByteVector bv = cmd.ToByteVector();

            // Header (len, cmd, seq) then id, mode, start time, sleep duration.
            Assert.Equal(12 + 4 + 1 + 4 + 4, bv.Length);
            Assert.Equal((uint)Trumsg.SetImplantMode, BitConverter.ToUInt32(bv.Buffer, 4));
            Assert.Equal(0x11223344u, BitConverter.ToUInt32(bv.Buffer, 12));
            Assert.Equal((byte)ImplantModes.Active, bv.Buffer[16]);

            var decoded = Assert.IsType<NgCmdSetImplantMode>(MxMessage.Factory(bv));
            Assert.Equal(0x11223344u, decoded.ImplantId);
            Assert.Equal((byte)ImplantModes.Active, decoded.ImplantMode);
            Assert.Equal(1000u, decoded.StartTime);
            Assert.Equal(5u, decoded.AsyncSleepDuration);
        }

        private static NgDtaImplantSensorData SensorData(byte outputMode, ushort[] counts, byte[] data)
        {
            var trx = new[] { new NgDtaTrxData(1, 2), new NgDtaTrxData(3, 4), new NgDtaTrxData(5, 6) };
            return new NgDtaImplantSensorData(77, 1500000000, 9, 200, trx, 0, 0, 0, 0, 0, outputMode, 0, counts, data);
        }

        [Fact]
        public void SensorDataKeepsBeaconIdBeforeRssi()
        {
            var counts = new ushort[12];
            counts[0] = 1;
            ByteVector bv = SensorData((byte)OutputDataFormats.Floats, counts, BitConverter.GetBytes(2.5f)).ToByteVector();

            // The vector reader's offsets: beacon id at 22, rssi at 23.
            Assert.Equal(9, bv.Buffer[22]);
            Assert.Equal(200, bv.Buffer[23]);
            var vector = new NgDtaImplantSensorDataVector(bv);
            Assert.Equal(9, vector.TrxBeaconId);
            Assert.Equal(200, vector.ImplantRssi);
            Assert.Equal(3, vector.Trx(1).TrxData);

            var decoded = Assert.IsType<NgDtaImplantSensorData>(MxMessage.Factory(bv));
            Assert.Equal(9, decoded.TrxBeaconId);
            Assert.Equal(200, decoded.ImplantRssi);
            Assert.Equal(77u, decoded.ImplantId);
            Assert.Equal(2.5f, BitConverter.ToSingle(decoded.Data, 0));
        }

        [Fact]
        public void TwelveBitSamplesOfTwoChannels()
        {
            var counts = new ushort[12];
            counts[0] = 2;   // 0xABC, 0xDEF in 3 bytes
            counts[1] = 3;   // 0x123, 0x456 in 3 bytes, then 0x789 in 2 bytes
            byte[] data = { 0xAB, 0xCD, 0xEF, 0x12, 0x34, 0x56, 0x78, 0x90 };
            var analysis = new ImplantSensorDataAnalysis();
            analysis.Data = SensorData((byte)OutputDataFormats.Packed12Bit, counts, data).ToByteVector();

            Assert.Equal(new float[] { 0xABC, 0xDEF }, analysis.ChannelData(0).ToArray());
            Assert.Equal(new float[] { 0x123, 0x456, 0x789 }, analysis.ChannelData(1).ToArray());
            Assert.Empty(analysis.ChannelData(2));
        }

        [Fact]
        public void TwelveBitSamplesOfAnOddCountAsTheTransformerReadsThem()
        {
            // 0x123, 0x456 in 3 bytes, then 0x789 in the last 2 bytes; a 1 Hz channel: 0xABC in 2 bytes
            byte[] data = { 0x12, 0x34, 0x56, 0x78, 0x90, 0xAB, 0xC0 };
            Assert.Equal(new float[] { 0x123, 0x456, 0x789 }, NgDtaImplantSensorDataVector.Data12BitAsFloats(data, 0, 3).ToArray());
            Assert.Equal(new float[] { 0xABC }, NgDtaImplantSensorDataVector.Data12BitAsFloats(data, 5, 1).ToArray());
        }

        [Fact]
        public void FloatChannelAverages()
        {
            var counts = new ushort[12];
            counts[0] = 2;
            counts[2] = 1;
            byte[] data = new[] { 1f, 3f, 10f }.SelectMany(BitConverter.GetBytes).ToArray();
            var averages = new double[12];
            new ImplantSensorDataAnalysis().ChannelAverage(SensorData((byte)OutputDataFormats.Floats, counts, data).ToByteVector(), averages);

            Assert.Equal(2.0, averages[0]);
            Assert.True(double.IsNaN(averages[1]));
            Assert.Equal(10.0, averages[2]);
        }

        [Fact]
        public void ImplantSelfTestCodesAreClassified()
        {
            Assert.Equal(ImplantPostCodeClassifications.Error, NgDefUtil.ImplantPostCodeClsification((ushort)ImplantPostErrorCodes.PostErrorFlashPasswordViolation));
            Assert.Equal(ImplantPostCodeClassifications.Info, NgDefUtil.ImplantPostCodeClsification((ushort)ImplantPostErrorCodes.PostInfoBrownout));
            Assert.Equal(ImplantPostCodeClassifications.Fatal, NgDefUtil.ImplantPostCodeClsification((ushort)ImplantPostErrorCodes.PostFatalReserved1));
            Assert.Equal(ImplantPostCodeClassifications.Unknown, NgDefUtil.ImplantPostCodeClsification((ushort)3));
        }
    }
}
