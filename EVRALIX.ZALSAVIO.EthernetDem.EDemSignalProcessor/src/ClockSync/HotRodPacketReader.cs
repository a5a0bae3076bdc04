using EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor;

namespace ClockSync
{
    /// <summary>
    /// PacketHandler for EEPROM data.
    /// AKA EX format, or HotRod, or PhysioHD
    /// </summary> 
    internal class HotRodPacketReader
    {
        private readonly HDRawPacket mEe;

        /// <summary>
        /// Generate a packet from a raw EDEM packet.
        /// </summary>
        /// <param name="inPh"></param>
        public HotRodPacketReader(HDRawPacket inPh)
        {
            // HDRawPackets are not immutable, so we need to clone.
            mEe = inPh.Clone();
        }

        /// <summary>
        /// 70 bits is the short status packet. Its fields are read MSB-first: serial 0..26, counter
        /// 27..38, battery 39..50, temperature 51..59, odometer 60..69.
        /// </summary>
        public bool IsShortFormat()
        {
            return (mEe.BitCount == 70);
        }

        public uint ReadSerialNumber()
        {
            uint uRet = 0;
            if (IsShortFormat())
            {
                // All the fields of a 70-bit packet add up to exactly 27+12+12+9+10 = 70 bits.
                uRet = BitRange(0, 27);
            }
            return uRet;
        }

        public uint ReadCounterField()
        {
            uint uRet = 0;
            if (IsShortFormat())
            {
                uRet = BitRange(27, 12);
            }
            return uRet;
        }

        public uint ReadBatteryLevel()
        {
            uint uRet = 0;
            if (mEe.BitCount == 70)
            {
                uRet = BitRange(39, 12);
            }
            return uRet;
        }

        public uint ReadTemperatureCode()
        {
            uint uRet = 0;
            if (mEe.BitCount == 70)
            {
                uRet = BitRange(51, 9);
            }
            return uRet;
        }

        public uint ReadOdometerCount()
        {
            uint uRet = 0;
            if (mEe.BitCount == 70)
            {
                uRet = BitRange(60, 10);
            }
            return uRet;
        }

        public bool IsLongFormat()
        {
            return (mEe.BitCount == 288);
        }
        /// <summary>
        /// Fill the eeprom data with meaningful data.
        /// Checks the CRC check.
        /// <param name="outHot">EEPROM data.</param>
        /// </summary>
        /// <returns>PhysioTelError.ERR_CALIBRATION_CRC if bad</returns>
        public PhysioTelError ParseEeprom(HotRodEEPROM outHot)
        {
            var retError = PhysioTelError.None;
            if (PassHDCRC())
            {
                outHot.SerialNumber = BitRangeLE(0, 27);
                outHot.ModelNumber = BitRangeLE(51, 11);
                for (uint i = 0; i < outHot.Channels.Length; i++)
                    ConvertHotRodChannel(outHot.Channels[i]);
            }
            else
                retError = PhysioTelError.ERR_CALIBRATION_CRC;

            return retError;
        }

        /// <summary>
        /// Read up to 32 bits, take the LSB of the byte first approach.
        /// </summary>
        /// <param name="bitBegin"></param>
        /// <param name="bitCount"></param>
        /// <returns></returns>
        private uint BitRangeLE(uint bitBegin, uint bitCount)
        {
            uint uRet = 0;
            for (uint newBit = 0; newBit < bitCount; ++newBit)
            {
                
                uint dataBitOffset = bitBegin + newBit;
                // Bit n sits in word n/32 at bit position n%32; bit 40, for example, is word 1,
                // bit 8.
                uint idx = dataBitOffset / 32;
                uint shift = dataBitOffset % 32;
                uint shiftMask = (uint)(1 << (int)shift);
                // Reads past the data stop early and leave the upper result bits at zero.
                if (idx >= mEe.Data.Length)
                    break;
                if ((mEe.Data[idx] & shiftMask) != 0)
                {
                    uRet |= (uint)(1 << (int)newBit);
                }
            }
            return uRet;
        }

        /// <summary>
        /// Read up to 32-bits, from the MSB to the LSB.
        /// </summary>
        /// <param name="bitBegin"></param>
        /// <param name="bitCount"></param>
        /// <returns></returns>
        private uint BitRange(uint bitBegin, uint bitCount)
        {
            uint uRet = 0;
            uint doBits = bitCount;

            while (doBits > 0)
            {
                uint dataBitOffset = bitBegin + bitCount - doBits;
                uint idx = dataBitOffset / 32;
                // MSB-first: bit offset 0 is bit 31 of word 0. There is no bounds check, so a
                // range past Data throws.
                uint shift = 31 - dataBitOffset % 32;
                uint shiftMask = (uint)(1 << (int)shift);
                uint bitValue = mEe.Data[idx] & shiftMask;
                uRet <<= 1;
                if (bitValue != 0)
                    uRet |= 1;
                --doBits;
            }
            return uRet;

        }
        /// <summary>
        /// Checks against CRC code.
        /// </summary>
        /// <returns></returns>
        private bool PassHDCRC()
        {
            bool bRet = false;

            // Only the 288-bit (9 x 32) long format is checked; any other length fails.
            if (mEe.BitCount == 9 * 32)
            {
                //  Polynomial is 1 + X + X^2 + X^8

                byte bCrc = 0x0;
                const int bitsInChunk = 32;
                var countChunk = 288 / bitsInChunk;
                int idxU = countChunk;
                // Go from top
                do
                {
                    --idxU;

                    int nMax = bitsInChunk;
                    if (idxU == countChunk - 1)
                    {
                        // Last data only 24 bits. It has 8 bits CRC from MS bits of last data.
                        nMax -= 8;
                    }


                    for (int iByte = 0; iByte < nMax; ++iByte)
                    {
                        byte crcLast = bCrc;
                        bCrc = (byte)(bCrc << 1);

                        uint shift = (uint)(1 << (nMax - iByte - 1));
                        uint c = mEe.Data[idxU] & shift;

                        bCrc |= (byte)((c == 0) ? 0 : 1);


                        if ((crcLast & 0x80) != 0)
                            bCrc ^= 0x07;
                    }
                } while (idxU > 2);

                // Finish off last few bits
                for (int iByte = 0; iByte < 8; ++iByte)
                {
                    byte crcLast = bCrc;
                    bCrc = (byte)(bCrc << 1);
                    if ((crcLast & 0x80) != 0)
                        bCrc ^= 0x07;
                }


                // Get 8 bits of CRC
                var bVerify = (byte)(mEe.Data[countChunk - 1] >> (bitsInChunk - 8));
                if (bCrc == bVerify)
                    bRet = true;
            }
            return bRet;
        }

        /// <summary>
        /// Parse packet channel information, including scaling constants.
        /// Assumes that any necessary PassHDCRC() has been taken care-of.
        /// </summary>
        /// <param name="channel"></param>
        private void ConvertHotRodChannel(HotRodChannelInfo channel)
        {
            // A zero FieldLength marks an unused slot among the 10.
            for (int i = 0; i < 10; i++)
            {
                if (channel.FieldLength[i] != 0)
                {
                    uint raw = BitRangeLE(channel.FieldOffset[i], channel.FieldLength[i]);
                    // Subtraction is unsigned then cast to int, so a raw value below CalOffset
                    // comes out negative, as long as the difference stays under 2^31.
                    channel.UnitConvertVariable[i] = (int)(raw - channel.CalOffset[i]) * channel.CalScale[i];
                }
            }
        }
    }
}
