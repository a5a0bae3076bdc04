/*
 * Holds the fields of the implant sensor-data response and reads them from a message buffer.
 * ToObject reads the header, then each field in declaration order, and the trailing data block
 * takes every byte left in the buffer. ChannelItemCounts tells how many items of that block belong
 * to each of the 12 channels, and OutputMode tells how the block is encoded. DumpFields reuses the
 * base dump but, for the two float modes, rewrites its data part as per-channel float lists.
 */
using System;
using System.Collections.Generic;
using System.Text;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;

namespace EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol
{
    /// <summary>
    /// CLCCMD_IMPLANT_SENSOR_DATA - data
    /// ID:    33556993 (0x2000A01)
    /// </summary>
    [MxMessageDescription(MxMessageTypes.Response, MxMessageSets.Cu, 33556993, "CLCCMD_IMPLANT_SENSOR_DATA - data", 0)]
    public class NgDtaImplantSensorData : MxResponseMessage
    {
        /// <summary>
        /// Command id carried by this message. The analysis class compares incoming buffers against
        /// it before parsing.
        /// </summary>
        public const uint COMMAND_CODE = 33556993;

        private uint implantId;

        [MxMessageValueDisplayFormatting(typeof(TimeT))]
        private uint time;

        /// <summary>
        /// Stored under this name but read and written through the TrxBeaconId property.
        /// </summary>
        private byte unused2 = 0xFF;   // TrxBeaconId

        private byte implantRssi;

        private NgDtaTrxData[] trx = new NgDtaTrxData[3];

        /// <summary>
        /// This field and the four on-time fields start as all ones, and they keep that value when
        /// the message is built with the parameterless constructor and not otherwise set.
        /// </summary>
        private ushort retryCounts = 0xFFFF;

        private uint txOnTime = 0xFFFFFFFF;

        private uint rxOnTime = 0xFFFFFFFF;

        private uint activeOnTime = 0xFFFFFFFF;

        private uint standbyOnTime = 0xFFFFFFFF;

        [MxMessageValueDisplayFormatting(typeof(OutputDataFormats))]
        private byte outputMode = 3;  // OutputDataFormats.LogFloat;

        private byte unused = 0;

        /// <summary>
        /// One item count per channel, in channel order, which gives 12 entries to match the
        /// analysis class's channel count.
        /// </summary>
        private ushort[] channelItemCounts = new ushort[12];

        private byte[] data = new byte[0];

        public NgDtaImplantSensorData()
            : base(COMMAND_CODE)
        {
        }

        /// <summary>
        /// The arrays are cloned, so later changes to the caller's arrays do not alter this
        /// message. A clone copies the array but not any objects its elements refer to.
        /// </summary>
        public NgDtaImplantSensorData(uint implantId, uint time, byte trxBeaconId, byte implantRssi, NgDtaTrxData[] trx, ushort retryCounts, uint txOnTime, uint rxOnTime, uint activeOnTime, uint standbyOnTime, byte outputMode, byte unused, ushort[] channelItemCounts, byte[] data)
            : this()
        {
            this.implantId = implantId;
            this.time = time;
            this.unused2 = trxBeaconId;
            this.implantRssi = implantRssi;
            this.trx = (NgDtaTrxData[])trx.Clone();
            this.retryCounts = retryCounts;
            this.txOnTime = txOnTime;
            this.rxOnTime = rxOnTime;
            this.activeOnTime = activeOnTime;
            this.standbyOnTime = standbyOnTime;
            this.outputMode = outputMode;
            this.unused = unused;
            this.channelItemCounts = (ushort[])channelItemCounts.Clone();
            this.data = (byte[])data.Clone();
        }


        public override string DumpFields()
        {
            string ret = base.DumpFields();
            if (OutputMode == (byte)OutputDataFormats.Floats || OutputMode == (byte)OutputDataFormats.LogFloat)
            {
                // LastIndexOf picks the final "Data: " label, so the dump is cut only at the data
                // field.
                int index = ret.LastIndexOf("Data: ", StringComparison.Ordinal);
                if (index >= 0)
                {
                    ret = ret.Substring(0, index+ "Data: ".Length);
                    StringBuilder dataString = new StringBuilder(Data.Length*2);
                    // The data block is read as 4-byte floats, and any trailing partial float is
                    // ignored.
                    var floats = new List<float>(ByteConverter.ToFloats(Data, 0, Data.Length / 4));
                    int fltIndex = 0;
                    // Floats are consumed in channel order by each channel's item count. For
                    // example, counts 2, 0, 1 with floats a, b, c give "0: a, b, 2: c, ".
                    for ( int i=0; i < ChannelItemCounts.Length; ++i)
                    {
                        var itemCnt = ChannelItemCounts[i];
                        if (itemCnt > 0)
                        {
                            dataString.AppendFormat("{0}: ", i);
                            while (itemCnt-- > 0)
                                dataString.AppendFormat("{0}, ", floats[fltIndex++]);
                        }
                    }
                    ret += dataString.ToString();
                }
            }
            return ret;
        }



        public override void ToObject(ByteVector bv, ref int startIndex)
        {
            bv.Cursor = startIndex;
            ReadHeader(bv, ref startIndex);

            bv.Read(ref implantId);
            bv.Read(ref time);
            bv.Read(ref unused2);
            bv.Read(ref implantRssi);
            bv.Read(ref trx);
            bv.Read(ref retryCounts);
            bv.Read(ref txOnTime);
            bv.Read(ref rxOnTime);
            bv.Read(ref activeOnTime);
            bv.Read(ref standbyOnTime);
            bv.Read(ref outputMode);
            bv.Read(ref unused);
            bv.Read(ref channelItemCounts);
            // The data array is sized to all bytes left after the channel counts, because the
            // block has no length field of its own. For example, 40 remaining bytes give a 40-byte
            // array.
            data = new byte[(bv.Length - bv.Cursor) / sizeof(byte)];
            bv.Read(ref data);
            // Moves startIndex past the whole message, so the caller continues after it.
            startIndex = bv.Cursor;
        }

        public uint ImplantId
        {
            get { return implantId; }
            set { implantId = value; }
        }

        [MxMessageValueDisplayFormatting(typeof(TimeT))]
        public uint Time
        {
            get { return time; }
            set { time = value; }
        }

        public byte TrxBeaconId
        {
            get { return unused2; }
            set { unused2 = value; }
        }

        public byte ImplantRssi
        {
            get { return implantRssi; }
            set { implantRssi = value; }
        }

        public NgDtaTrxData[] Trx
        {
            get { return trx; }
            set { trx = value; }
        }

        public ushort RetryCounts
        {
            get { return retryCounts; }
            set { retryCounts = value; }
        }

        public uint TxOnTime
        {
            get { return txOnTime; }
            set { txOnTime = value; }
        }

        public uint RxOnTime
        {
            get { return rxOnTime; }
            set { rxOnTime = value; }
        }

        public uint ActiveOnTime
        {
            get { return activeOnTime; }
            set { activeOnTime = value; }
        }

        public uint StandbyOnTime
        {
            get { return standbyOnTime; }
            set { standbyOnTime = value; }
        }

        [MxMessageValueDisplayFormatting(typeof(OutputDataFormats))]
        public byte OutputMode
        {
            get { return outputMode; }
            set { outputMode = value; }
        }

        public byte Unused
        {
            get { return unused; }
            set { unused = value; }
        }

        public ushort[] ChannelItemCounts
        {
            get { return channelItemCounts; }
            set { channelItemCounts = value; }
        }

        public byte[] Data
        {
            get { return data; }
            set { data = value; }
        }
    }
}
