/*
 * Wraps a received byte vector as a response message and reads each field on demand from fixed
 * byte offsets instead of parsing it up front. The constructor reads the header and throws unless
 * the command code matches, ToByteVector writes the stored bytes back unchanged, and ToObject is
 * not supported. A fixed block ending at OffsetData (74) is followed by a sample payload that can
 * be read as 16-bit integers, floats, bytes or packed 12-bit values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.Common;

namespace EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol
{
    public class NgDtaImplantSensorDataVector : MxResponseMessage
    {
        private const int ChannelCountSize = 2;
        private const int Int16Size = 2;
        private const int OffsetImplantID = 14;
        private const int OffsetTime = 18;
        private const int OffsetBeaconId = 22;
        private const int OffsetRssiLevel = 23;
        private const int OffsetTrxData = 24;
        private const int OffsetTrxRetryCount = 30;
        private const int OffsetTrxTxOnTime = 32;
        private const int OffsetTrxRxOnTime = 36;
        private const int OffsetTrxActiveOnTime = 40;
        private const int OffsetTrxStandbyOnTime = 44;
        private const int OffsetTrxOutputMode = 48;
        private const int OffsetTrxReserved = 49;
        /// <summary>
        /// Twelve 16-bit counts start here and end exactly at OffsetData: 50 + 12 * 2 = 74.
        /// </summary>
        private const int OffsetChannelCounts = 50;
        private const int OffsetData = 74;

        private ByteVector m_Data;
        private NgDtaTrxData[] m_Trx;

        public NgDtaImplantSensorDataVector(ByteVector bv) : base(0)
        {
            Set(bv);
        }

        private void Set(ByteVector vc)
        {
            m_Data = vc;
            int cur = 0;
            ReadHeader(m_Data, ref cur);
            // The header is read from offset 0, and the cursor is then left at the first body
            // field.
            m_Data.Cursor = OffsetImplantID;

            // Clearing the cache means a later Trx call decodes from the bytes now held.
            m_Trx = null;

            // The header is parsed before this check, so a wrong command code throws only after
            // m_Data has been replaced.
            if (Header.Cmd != 0x02000A01u)
                throw new DacssExceptionInvalidParameter("Invalid Header", "Invalid Header.");
        }

        #region MxMessageBase Members

        public override void ToObject(ByteVector bv, ref int startIndex)
        {
            throw new DacssExceptionNotImplemented();
        }

        #endregion
        #region IMessage Members

        public override int ToByteVector(ByteVector bv)
        {
            bv.Append(m_Data);
            return m_Data.Length;
        }
        #endregion
        public uint ImplantId => m_Data.PeekUInt32(OffsetImplantID);
        public uint Time => m_Data.PeekUInt32(OffsetTime);
        public byte TrxBeaconId => m_Data.PeekByte(OffsetBeaconId);
        public byte ImplantRssi => m_Data.PeekByte(OffsetRssiLevel);
        public NgDtaTrxData Trx(int index)
        {

            DacssExceptionInvalidParameter.ThrowIf(index < 0 || index >= 3, "Invalid Parameter", "indexParameterOutOfRange");

            // The three entries are decoded from OffsetTrxData on the first call, and later calls
            // reuse the cached array.
            if (m_Trx == null)
            {
                m_Trx = new NgDtaTrxData[3];
                m_Data.PeekObject(OffsetTrxData, m_Trx.GetType(), m_Trx);
            }

            return m_Trx[index];
        }
        public ushort RetryCounts => m_Data.PeekUInt16(OffsetTrxRetryCount);
        public uint TxOnTime => m_Data.PeekUInt32(OffsetTrxTxOnTime);
        public uint RxOnTime => m_Data.PeekUInt32(OffsetTrxRxOnTime);
        public uint ActiveOnTime => m_Data.PeekUInt32(OffsetTrxActiveOnTime);
        public uint StandbyOnTime => m_Data.PeekUInt32(OffsetTrxStandbyOnTime);
        public byte OutputMode => m_Data.PeekByte(OffsetTrxOutputMode);
        public ushort ChannelItemCount(int index)
        {
            DacssExceptionInvalidParameter.ThrowIf(index < 0 || index >= 12, "Invalid Parameter", "indexParameterOutOfRange");

            // For example, index 11 reads offset 50 + 22 = 72, which is the last count before the
            // payload.
            return m_Data.PeekUInt16(OffsetChannelCounts + index * 2);

        }

        public short DataAsInt(int index)
        {
            // Here index counts 16-bit values, so index 3 reads bytes 80 and 81. BitConverter uses
            // the machine's byte order.
            int offset = OffsetData + index * 2;
            if (offset + 2 > m_Data.Length)
                throw new DacssExceptionInvalidParameter("Invalid Parameter", "Not enough bytes");

            return BitConverter.ToInt16(m_Data.Buffer, offset);

        }

        public IEnumerable<short> DataAsInts(int index, int count)
        {
            int offset = OffsetData + index * 2;

            return m_Data.EnumerateInt16(offset, count);
        }


        public float DataAsFloat(int index)
        {
            // Here index counts 4-byte values, so index 2 reads bytes 82 to 85.
            int offset = OffsetData + index * 4;
            if (offset + 4 > m_Data.Length)
                throw new DacssExceptionInvalidParameter("Invalid Parameter", "Not enough bytes");

            return BitConverter.ToSingle(m_Data.Buffer, offset);
        }

        public IEnumerable<float> DataAsFloats(int index, int count)
        {
            int offset = OffsetData + index * 4;

            return m_Data.EnumerateFloats(offset, count);
        }

        /// <summary>
        /// Unlike the other accessors, byteOffset is a byte count measured from the start of the
        /// payload, not an element index.
        /// </summary>
        public IEnumerable<float> Data12BitAsFloats(int byteOffset, int count)
        {
            byteOffset += OffsetData;
            return Data12BitAsFloats(m_Data.Buffer, byteOffset, count);
        }

        /// <summary>
        /// Two 12-bit values are packed into every 3 bytes, and each value is returned unscaled in
        /// the range 0 to 4095. Because this is an iterator, the bounds check runs only when
        /// enumeration starts.
        /// </summary>
        public static IEnumerable<float> Data12BitAsFloats(byte[] data, int byteOffset, int count)
        {
            // This is the number of bytes needed, rounded up; for example, count 3 gives (9 + 1) /
            // 2 = 5.
            int packedInts = (count * 3 + 1) / 2;

            if (byteOffset < 0 || byteOffset > data.Length ||
                byteOffset + packedInts > data.Length)
                throw new DacssExceptionInvalidParameter("Invalid parameter", "Not enough bytes");
            bool first = false;
            for (int i = 0, n = 0; n < count; n++)
            {
                ushort firstByte = data[byteOffset + i];
                ushort secondByte = data[byteOffset + i + 1];
                float num;
                if (first)
                {
                    num = ((firstByte & 0x0F) << 8) | secondByte;
                    i += 2;
                }
                else
                {
                    // Even-numbered values take the whole current byte as the high 8 bits and the
                    // next byte's high nibble as the low 4 bits. For example, the bytes AB CD EF
                    // yield 0xABC here and then 0xDEF in the other branch.
                    num = (firstByte << 4) | ((secondByte >> 4) & 0x0F);
                    i++;
                }
                first = !first;
                yield return num;
            }
        }

        public byte DataAsByte(int index)
        {
            // Here index counts single bytes, so it is added to OffsetData with no scaling.
            int offset = OffsetData + index;
            if (offset + 1 > m_Data.Length)
                throw new DacssExceptionInvalidParameter("Invalid Parameter", "Not enough bytes");

            return m_Data.Buffer[offset];
        }

        public IEnumerable<byte> DataAsBytes(int index, int count)
        {
            return m_Data.EnumerateBytes(index + OffsetData, count);
        }
    }
}
