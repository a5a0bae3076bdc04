/*
 * Decodes one sensor-data message into per-channel float values and their averages. Setting Data
 * or NgMsg stores the message and empties every channel cache. ChannelData, CopyChannelData and
 * ChannelAverage then decode a channel on first use through FillChannelData. FillChannelData finds
 * the channel by adding up the sizes of the channels before it, then converts the samples
 * according to the message's OutputMode. The cached vectors and the scratch buffer are instance
 * state shared by all these calls, and a message must be set before any channel is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;

namespace EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol
{
    public class ImplantSensorDataAnalysis
    {
        public const int NumChannels = 12;
        NgDtaImplantSensorDataVector _ngMsg = null;
        /// <summary>
        /// One growable float vector per channel, indexed 0 to 11. An empty vector means the
        /// channel has not been decoded yet for the current message.
        /// </summary>
        private readonly Vector<float>[] _channelValues = new Vector<float>[NumChannels];

        /// <summary>
        /// Pooled scratch buffer reused for every Packed12Bit decode, so one instance must not be
        /// used from several threads at once.
        /// </summary>
        private readonly ByteVector _threeByteData = PoolableObject<ByteVector>.Factory();

        public ImplantSensorDataAnalysis()
        {
            for (int i = 0; i < NumChannels; i++)
                _channelValues[i] = new Vector<float>(128, VectorResizeModes.Dynamic);
        }

        /// <summary>
        /// Empties every cached channel and drops the message, so a later channel read throws
        /// inside FillChannelData until a new message is set.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < NumChannels; i++)
                _channelValues[i].Clear();

            _ngMsg = null;
        }

        /// <summary>
        /// The returned list is the cached vector itself, so it holds the values decoded here, and
        /// its contents are cleared when a new message is set.
        /// </summary>
        public IList<float> ChannelData(int channel)
        {
            IList<float> ret = _channelValues[channel];
            if (_channelValues[channel].Count == 0)
                FillChannelData(channel);

            return ret;
        }

        /// <summary>
        /// Copies count decoded values of one channel, starting at sourceStartIndex, into
        /// destination at destStartIndex. A count of zero copies nothing and does not decode the
        /// channel.
        /// </summary>
        public void CopyChannelData(int channel, int sourceStartIndex, float[] destination, int destStartIndex, int count)
        {
            var chData = _channelValues[channel];
            if (chData.Count == 0)
                if (count > 0)
                    FillChannelData(channel);

            // This check runs after the fill, so it uses the decoded length. For example, a
            // channel of 10 values rejects sourceStartIndex 8 with count 3.
            if (sourceStartIndex + count > chData.Count )
                throw new DacssExceptionInvalidParameter("sourceStartIndex", "out of range");

            if (destination == null)
                throw new DacssExceptionNullValue(nameof(destination));

            if (destStartIndex + count > destination.Length)
                throw new DacssExceptionInvalidParameter("destination", "out of range");

            while (count > 0)
            {
                destination[destStartIndex] = chData[sourceStartIndex];
                --count;
                ++sourceStartIndex;
                ++destStartIndex;
            }
        }

        public NgDtaImplantSensorDataVector NgMsg
        {
            get { return _ngMsg; }
            // The setter clears the cached channels first, so values decoded from an earlier
            // message are never returned for this one.
            set
            {
                Clear();
                _ngMsg = value;
            }
        }

        public ByteVector Data
        {
            // Accepts a raw message buffer, rewinds it to the start, and checks that its command
            // id is the sensor-data command before parsing it into NgMsg.
            set
            {
                if (value == null)
                    throw new DacssExceptionNullValue(nameof(value));

                value.Cursor = 0;
                uint msgId = MxMessage.CommandIdOf(value);
                if (msgId != NgDtaImplantSensorData.COMMAND_CODE)
                    throw new DacssExceptionInvalidValue(nameof(value), "invalid MsgId");

                NgMsg = new NgDtaImplantSensorDataVector(value);
            }
        }


        /// <summary>
        /// The channel is left empty for an unknown OutputMode or a zero item count, so the Count
        /// checks in the callers see no values and try again on the next call.
        /// </summary>
        private void FillChannelData(int channel)
        {
            DacssExceptionNullValue.ThrowIfNull(NgMsg, "NgMsg");
            NgDtaImplantSensorDataVector msg = NgMsg;
            byte format = msg.OutputMode;

            Vector<float> channelValue = _channelValues[channel];
            channelValue.Clear();

            int itemIndex= 0;
            // Sums the sizes of all earlier channels to find where this channel starts in the data
            // block, in bytes for Packed12Bit and in items otherwise.
            for (int i = 0; i < channel; i++)
            {
                var count = msg.ChannelItemCount(i);
                switch (format)
                {
                    case 0:  // OutputDataFormats.Packed12Bit
                        // Packed12Bit packs two 12-bit samples into 3 bytes, and an odd last sample
                        // takes 2 bytes; for example, 5 samples take 5/2*3 + 1*2 = 8 bytes.
                        itemIndex += (count / 2 * 3 + count % 2 * 2);
                        break;
                    default:
                        itemIndex += count;
                        break;
                }
            }

            int itemCount = msg.ChannelItemCount(channel);
            if (itemCount > 0)
            {
                switch (format)
                {
                    case 0:  // OutputDataFormats.Packed12Bit
                        int count = itemIndex + itemCount / 2 * 3 + itemCount % 2 * 2;
                        _threeByteData.Clear();
                        // The bytes are copied from data offset 0 up to the end of this channel,
                        // so itemIndex, the offset of this channel, is applied within the copy.
                        _threeByteData.ReplaceBytes(msg.DataAsBytes(0, count), 0, count);
                        // Each pass decodes two samples from three bytes. The first sample is byte
                        // 0 followed by the high nibble of byte 1, and the second is the low
                        // nibble of byte 1 followed by byte 2. For example, bytes 0xAB 0xCD 0xEF
                        // give 0xABC and 0xDEF. The inner ++i stops after the first sample when
                        // the count is odd.
                        for (int i = 0; i < itemCount; i++)
                        {
                            int iVal = _threeByteData[itemIndex];
                            iVal = (iVal << 4) + (_threeByteData[itemIndex + 1] >> 4);
                            channelValue.Add(iVal);
                            if (++i == itemCount) break;
                            iVal = (_threeByteData[itemIndex + 1] & 0xf);
                            iVal = (iVal << 8) + _threeByteData[itemIndex + 2];
                            channelValue.Add(iVal);
                            itemIndex += 3;
                        }
                        break;

                    case 1:  // OutputDataFormats.Unpacked16Bit
                        // The foreach converts each value to short before it is added as a float,
                        // so stored values lie in -32768..32767.
                        foreach (short val in msg.DataAsInts(itemIndex, itemCount))
                            channelValue.Add(val);
                        break;

                    // Both float formats copy the stored floats unchanged; no conversion is
                    // applied for LogFloat here.
                    case 2:  // OutputDataFormats.Floats
                    case 3:  // OutputDataFormats.LogFloat
                        channelValue.AddRange(msg.DataAsFloats(itemIndex, itemCount));
                        break;
                    default:
                        return;

                }
            }
        }


        /// <summary>
        /// Sets the message from a raw buffer, which clears the cached channels, then fills
        /// channelAverages for that message.
        /// </summary>
        public void ChannelAverage(ByteVector data, Double[] channelAverages)
        {
            Data = data;
            ChannelAverage(channelAverages);
        }

        /// <summary>
        /// Fills channelAverages[0..11] with per-channel means. Channels with no items get NaN, and
        /// Packed12Bit messages leave the array untouched.
        /// </summary>
        public void ChannelAverage(Double[] channelAverages)
        {
            if (channelAverages == null)
                throw new DacssExceptionNullValue(nameof(channelAverages));

            var data = NgMsg;
            DacssExceptionNullValue.ThrowIfNull(data, "data");
            DacssExceptionNullValue.ThrowIfNull(channelAverages, "channelAverages");

            if (channelAverages.Length < NumChannels)
                throw new DacssExceptionInvalidValue("channelAverages", "not enough elements in array");

            // This return comes before the NaN fill, so for Packed12Bit data the caller's array keeps
            // its previous values.
            if (data.OutputMode == 0)   // OutputDataFormats.Packed12Bit
                return;
           
            for (int i = 0; i < NumChannels; i++)
                channelAverages[i] = double.NaN;

            // Only channels with a nonzero item count are averaged; the others keep the NaN set
            // above.
            for ( int i =0; i < NumChannels; ++i )
            {
                if ( data.ChannelItemCount(i) > 0 )
                    channelAverages[i] = ChannelAverage(i);
            }
        }


        /// <summary>
        /// Returns the arithmetic mean of one channel, decoding it first if needed, and 0.0 when
        /// the channel has no values. For example, the values 1, 2 and 6 give 3.0.
        /// </summary>
        public double ChannelAverage(int channel)
        {
            double ret = 0.0;
            var chValue = _channelValues[channel];
            if (chValue.Count == 0)
                FillChannelData(channel);

            if (chValue.Count > 0)
            {
                foreach (float f in chValue)
                    ret += f;

                ret /= chValue.Count;
            }
            return ret;
        }
    }
}
