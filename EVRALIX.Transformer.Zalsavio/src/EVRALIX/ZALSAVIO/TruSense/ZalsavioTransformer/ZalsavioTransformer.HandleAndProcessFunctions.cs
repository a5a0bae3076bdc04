/*
 * Turns queued controller messages into acquisition data packets and application events, and keeps
 * the per-implant and per-CLC state up to date along the way. ProcessItem sends each message to a
 * handler chosen by its command code. Sensor data goes through HandleImplantSensorData, which
 * checks timestamps under the implant's SynchRoot lock, and then through HandleDataPacket. That
 * method validates the message, decodes its bytes into ImplantStatus.FloatArray, refreshes
 * TrxRssiStrength, and cuts the result into ten DataPackets for the acquisition queue. General,
 * response, status and connection messages are classified, may update shared flags such as
 * SourceConnected, ImplantInRange and CurrentPowerMode, and are reported through HandleEvent or
 * HandleErrorEvent.
 */
#region using ...
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

using AssemblyMetadata;
using EVRALIX.Common;
using EVRALIX.Common.Zalsavio;
using EVRALIX.Common.Logging;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.Configuration;
using EVRALIX.ZALSAVIO.Common.Framework.Interfaces;
using EVRALIX.ZALSAVIO.Common.Framework.UPnP;
using EVRALIX.ZALSAVIO.TruSense.ProductDef;
using EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol;
using EVRALIX.ZALSAVIO.Common.Framework;
using System.Linq;
#endregion using ...

namespace EVRALIX.ZALSAVIO.TruSense.ZalsavioTransformer
{
    partial class ZalsavioTransformer
    {
        /// <summary>
        /// This function is working from the DataMsg definition that has been programmed MAXIMALLY FLEXIBLE for
        /// future data types.  It converts the raw channel data of the message into the float arrays of the
        /// implant status.
        /// </summary>
        /// <param name="dataMsg"></param>
        /// <param name="implantStatus"></param>
        private static void ConvertDataMsgToFloatArrays(NgDtaImplantSensorData dataMsg, ImplantStatus implantStatus)
        {
            // The channels sit back to back in dataMsg.Data in configuration order. Any exception
            // is logged and rethrown, so HandleDataPacket stops before anything is enqueued.
            try
            {
                // Byte offset into dataMsg.Data where the current channel's values start. It moves
                // forward by each channel's full byte count, including items that were dropped
                // because the destination array was full.
                int index = 0;
                // Loops over the configured channels and indexes ChannelItemCounts with the same
                // index. ValidateDataPacket has already rejected messages whose count array length
                // differs from the channel count.
                for (int chansProcessed = 0; chansProcessed < implantStatus.Implant.Channels.Count; chansProcessed++)
                {
                    int writeIndex = 0;
                    // A channel that sent nothing has a count of 0. Its byte count is then 0, and
                    // its whole destination array is filled with NaN below.
                    int numItems = dataMsg.ChannelItemCounts[chansProcessed];
                    // The preallocated per-channel buffer. Its length caps how many items are
                    // kept, and PacketizeFloatArrays later slices it by this same length.
                    float[] dest = implantStatus.FloatArray[chansProcessed];

                    // The output mode belongs to the message, so every channel in one message is
                    // decoded the same way. ValidateDataPacket has already checked that it matches
                    // the configured format.
                    OutputDataFormats dataFormat = (OutputDataFormats)dataMsg.OutputMode;
                    int byteCount;
                    switch (dataFormat)
                    {
                        // Two 12-bit items are packed into three bytes.
                        case OutputDataFormats.Enum_12bit:
                            // This creates the number of bytes, pre-converted, that we have to wade through
                            byteCount = (int)(numItems * 3 / 2.0 + 0.5);

                            // For channels that have their own slower clock speed, we aren't retreiving as much data as we can shove into the array; thus we'd rather
                            // iterate across the data we have than along the array of floats.
                            foreach (var item in NgDtaImplantSensorDataVector.Data12BitAsFloats(dataMsg.Data, index, numItems))
                            {
                                // When the message carries more items than the buffer holds, the
                                // extras are dropped. The byte offset still advances past all of
                                // them, so the next channel stays aligned.
                                if (writeIndex >= dest.Length)
                                {
                                    break;
                                }

                                // writeIndex counts only stored items. After the loop it equals
                                // min(numItems, dest.Length).
                                dest[writeIndex++] = item;
                            }
                                            
                            break;

                        // Each item is a signed 16-bit integer, read by BitConverter in the host's
                        // byte order. It is stored as a float without any scaling.
                        case OutputDataFormats.Enum_16bit:
                            // Two bytes per item. For example, 10 items take 20 bytes, starting at
                            // the current channel offset.
                            byteCount = numItems*2;
                            for (var i = 0; i < byteCount; i += 2)
                            {
                                if (writeIndex >= dest.Length)
                                {
                                    break;
                                }
                                // The item at loop position i starts at byte index + i. For
                                // example, the third item of a channel at offset 40 is read from
                                // bytes 44 and 45.
                                dest[writeIndex++] = BitConverter.ToInt16( dataMsg.Data, index + i );
                            }
                            break;

                        // Each item is a four-byte single-precision float, read in the host's byte
                        // order.
                        case OutputDataFormats.Enum_32bitFloat:
                            byteCount = numItems*4;
                            for (var i = 0; i < byteCount; i += 4)
                            {
                                if (writeIndex >= dest.Length)
                                {
                                    break;
                                }
                                dest[writeIndex++] = BitConverter.ToSingle( dataMsg.Data, index + i );
                            }
                            break;

                        // The Enum_Reserved format is decoded exactly like Enum_32bitFloat, at
                        // four bytes per item. Its stricter per-channel count rule is enforced in
                        // ValidateDataPacket.
                        case OutputDataFormats.Enum_Reserved:
                            byteCount = numItems * 4;
                            for (var i = 0; i < byteCount; i += 4)
                            {
                                if (writeIndex >= dest.Length)
                                {
                                    break;
                                }
                                dest[writeIndex++] = BitConverter.ToSingle( dataMsg.Data, index + i );
                            }
                            break;

                        // An output mode outside the four known formats aborts the whole message.
                        // The throw is caught below, logged and rethrown.
                        default:
                            throw new DacssExceptionInvalidParameter( ResourceStrings.ConvertDataMsgToFloatArrays_UnknownPacketType,
                                "Channel specification had illegal Output format: " + (OutputDataFormats)dataMsg.OutputMode );
                    }
                    // Index needs to consistenly index for utilized data, even for shorter channel data.
                    index += byteCount;

                    // Set the NaN values for the remaining unutilized space in the float array (the implant's channel 
                    // might have a larger sampling rate than it was being told to send).
                    for (int i = numItems; i < dest.Length; ++i)
                    {
                        // Slots from numItems onward mark samples that did not arrive. If numItems
                        // is 10 and the buffer holds 100, slots 10 to 99 become NaN. If numItems
                        // is larger than the buffer, the loop does not run.
                        dest[i] = float.NaN;
                    }
                }
            }
            catch (Exception err)
            {
                // Rethrowing with "throw;" keeps the original stack trace. The exception ends up
                // in ProcessItem, which logs it and drops the message.
                SystemLogger.Instance.LogError( err );
                throw;
            }
        }

        /// <summary>
        /// This command packetizes the raw float arrays property into appropriately sized arrays.
        /// </summary>
        /// <param name="dataMsg"></param>
        /// <param name="implantStatus"></param>
        /// <param name="packetList"></param>
        private static void PacketizeFloatArrays(NgDtaImplantSensorData dataMsg, ImplantStatus implantStatus, List<DataPacket> packetList)
        {
            // Each message is split into ten packets, so every channel buffer must divide into ten
            // equal slices. The timestamp of packet i is dataMsg.Time plus 0.1 × i.
            const int packetDivisionNumberSmall = 10;
            try
            {
                // Every pass adds one packet to packetList, even if no channel contributes to it,
                // so a message that completes adds exactly ten packets.
                for (var i = 0; i < packetDivisionNumberSmall; i++)
                {
                    //Some channels have their own sample rate, so they will have 10 times smaller values. In
                    //that case, we only want to extract the first set of 10 data points.
                    var packet = new DataPacket()
                    {
                        DataSourceId = (int)dataMsg.ImplantId,
                        Timestamp = DateTimeUtil.ToDateTime( dataMsg.Time + 0.1 * i )
                    };

                    // Hardware channels go first, in configuration order. Each one contributes a
                    // slice of its float buffer to the current packet.
                    for (int channelId = 0; channelId < implantStatus.Implant.Channels.Count; channelId++)
                    {
                        var channel = implantStatus.Implant.Channels[channelId];
                        // Channels that sent no items in this message are left out of every
                        // packet, rather than sent as all-NaN slices.
                        if (dataMsg.ChannelItemCounts[channelId] <= 0)
                        {
                            continue;
                        }

                        // Disabled channels are left out even when they carried data.
                        // ValidateDataPacket allows that for certain sensor types.
                        if (!channel.EnableChannel) {
                            continue;
                        }

                        // The slice size comes from the buffer length, not from the item count.
                        // Unfilled slots therefore travel as the NaN values written during
                        // conversion.
                        int zeroEle = implantStatus.FloatArray[channelId].Length;
                        // A buffer shorter than ten values cannot be split ten ways. Only a
                        // single-value buffer is accepted, and it goes into the first packet
                        // alone; lengths 0 and 2 to 9 throw.
                        if (zeroEle < packetDivisionNumberSmall)
                        {
                            if (zeroEle == 1)
                            {
                                // For a one-value channel, packets 1 to 9 carry no entry, so
                                // consumers see it at one tenth of the packet rate.
                                if (i == 0)
                                {
                                    var newChannel = new ChannelPacket
                                    {
                                        ChannelId = (int)channel.ChannelId,
                                        ChannelData = new float[1]
                                    };
                                    // The index i is always 0 here, so this copies the channel's
                                    // only value.
                                    newChannel.ChannelData[0] = implantStatus.FloatArray[channelId][i];

                                    packet.ChannelPackets.Add( newChannel );
                                }
                            }
                            else
                            {
                                // The throw is caught below, logged and rethrown, so none of the
                                // message's packets are enqueued.
                                throw new DacssExceptionInvalidValue( channel.ToString(),
                                    "Channel had irregular data dimensions (so could not be sorted into packets)" );
                            }
                        }
                        else
                        {
                            // A buffer of ten or more values must be an exact multiple of ten, so
                            // that every packet gets the same number of samples. For example, 95
                            // throws and 100 passes.
                            if ((zeroEle % 10) != 0)
                            {
                                throw new DacssExceptionInvalidValue( channel.ToString(),
                                    "Channel had irregular data dimensions (so could not be sorted into packets)" );
                            }

                            // Samples per packet. A 100-value buffer gives 10, so packet i takes
                            // elements i*10 through i*10+9 and packet 3 takes elements 30 to 39.
                            uint outputIndices = (uint)zeroEle / 10u;

                            var newChannel = new ChannelPacket
                            {
                                ChannelId = (int)channel.ChannelId,
                                ChannelData = new float[(int)outputIndices]
                            };
                            // The uint arguments pick Array.Copy's 64-bit-length overload, which
                            // copies outputIndices floats starting at i * outputIndices.
                            Array.Copy( implantStatus.FloatArray[channelId], i * outputIndices,
                                newChannel.ChannelData,
                                0, outputIndices );

                            // Channel packets are added in channel order, and soft channels follow
                            // them in the first packet.
                            packet.ChannelPackets.Add( newChannel );
                        }
                    }

                    // Soft channels only appear in the first packet (visted by i==0)
                    if ( i == 0 )
                    {
                        // Create Soft channel data values
                        foreach ( var softChannel in implantStatus.Implant.SoftChannels )
                        {
                            // Disabled soft channels produce no value at all, not a NaN entry.
                            if ( !softChannel.EnableChannel )
                            {
                                continue;
                            }

                            // A soft channel yields exactly one value per message, so its
                            // configured user sample rate must be 1. Any other rate aborts the
                            // message.
                            if ( softChannel.SampRateUser != 1 )
                            {
                                throw new DacssExceptionInvalidValue( softChannel.ToString(),
                                    "Soft channel had irregular sample rate" );
                            }

                            // Each soft channel is evaluated once per message. This matters for
                            // Activity, which reads and updates the implant's activity history in
                            // ImplantStatus.
                            var chanPacket = CreateSoftChannelChannelPacket
                                ( 
                                    dataMsg, 
                                    implantStatus,
                                    softChannel 
                                );
                            // Soft channel values follow the first packet's hardware channel
                            // slices.
                            packet.ChannelPackets.Add( chanPacket );
                        }
                    }

                    // Packets are added in time order, from offset 0.0 to offset 0.9.
                    packetList.Add( packet );
                }
            }

            // Catch and redirect errors.
            catch (Exception err)
            {
                // Packets already added stay in packetList, but HandleDataPacket does not enqueue
                // any of them once the exception leaves this method.
                SystemLogger.Instance.LogError( err );
                throw;
            }
        }

        /// <summary>
        /// Builds the one-value channel packet for a single soft channel. The value comes from
        /// message fields, product algorithms, or per-implant state filled in earlier in the same
        /// message.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Long but readable case statement triggers complexity warning, looks OK to me :-)")]
        private static ChannelPacket CreateSoftChannelChannelPacket
            ( 
                NgDtaImplantSensorData dataMsg, 
                ImplantStatus implantStatus,
                ConfigSoftChannel channelConfig 
            )
        {
            // Product implant info is checked up front for every soft channel. Only the battery
            // and Activity cases read it.
            ImplantInfo info = implantStatus.ProductImplantInfo;
            if ( info == null )
            {
                // Throws before any value is computed, which aborts the packetizing of the whole
                // message.
                throw new DacssExceptionNullValue( ResourceStrings.CreateSoftChannelChannelPacket_NullInfo );
            }

            // The channel id is the soft channel source enum value cast to int, not an index into
            // the implant's channel list.
            var chan = new ChannelPacket
            {
                ChannelId = (int)channelConfig.SoftChannelSource,
                ChannelData = new float[1]
            };

            // Each case fills the packet's only value. Several raw fields have a reserved value
            // that is reported as NaN instead of a number.
            switch ( channelConfig.SoftChannelSource )
            {
            case SoftChannelSources.TrxBeaconId:
                // A TrxBeaconId of 255 is reported as NaN; any other value is converted to float.
                chan.ChannelData[0] = ( dataMsg.TrxBeaconId == 255 ) ? float.NaN : dataMsg.TrxBeaconId;
                break;

            case SoftChannelSources.SignalStrength:
                // The strength is derived from the message by ProductAlgorithms and is not read
                // from a single field.
                chan.ChannelData[0] = ProductAlgorithms.CalculateSignalStrength( dataMsg );
                break;

            case SoftChannelSources.ImplantRssi:
                // An ImplantRssi of 0 is reported as NaN.
                chan.ChannelData[0] = ( dataMsg.ImplantRssi == 0 ) ? float.NaN : dataMsg.ImplantRssi;
                break;

            case SoftChannelSources.RetryCounts:
                // A RetryCounts of 65535, the largest 16-bit unsigned value, is reported as NaN.
                chan.ChannelData[0] = ( dataMsg.RetryCounts == 65535 ) ? float.NaN : dataMsg.RetryCounts;
                break;

            case SoftChannelSources.BatteryLifeRemaining:
                // The battery estimates need both the message and the product implant info checked
                // above.
                chan.ChannelData[0] = ProductAlgorithms.BatteryLifeRemaining( dataMsg, info );
                break;

            case SoftChannelSources.BatteryDaysRemaining:
                chan.ChannelData[0] = ProductAlgorithms.BatteryDaysRemaining( dataMsg, info );
                break;

            case SoftChannelSources.Activity:
                // This call also moves the implant's activity history forward, which is why soft
                // channels are evaluated only for the first packet.
                chan.ChannelData[0] = CalculateImplantActivityIndex( dataMsg, implantStatus );
                break;

            case SoftChannelSources.TxOnTime:
                // The on-time counters are converted to float as they are, with no scaling.
                chan.ChannelData[0] = (float)dataMsg.TxOnTime;
                break;

            case SoftChannelSources.RxOnTime:
                chan.ChannelData[0] = (float)dataMsg.RxOnTime;
                break;

            case SoftChannelSources.ActiveOnTime:
                chan.ChannelData[0] = (float)dataMsg.ActiveOnTime;
                break;

            case SoftChannelSources.StandbyOnTime:
                chan.ChannelData[0] = (float)dataMsg.StandbyOnTime;
                break;

            case SoftChannelSources.Rssi1:
                // TrxRssiStrength was reset and refilled by PerformCalculations just before
                // packetizing. A transceiver slot that did not appear in this message therefore
                // reads NaN.
                chan.ChannelData[0] = implantStatus.TrxRssiStrength[0];
                break;

            case SoftChannelSources.Rssi2:
                // The Rssi1 to Rssi8 sources map to slots 0 to 7. An array shorter than the slot
                // being read throws IndexOutOfRangeException.
                chan.ChannelData[0] = implantStatus.TrxRssiStrength[1];
                break;

            case SoftChannelSources.Rssi3:
                chan.ChannelData[0] = implantStatus.TrxRssiStrength[2];
                break;

            case SoftChannelSources.Rssi4:
                chan.ChannelData[0] = implantStatus.TrxRssiStrength[3];
                break;

            case SoftChannelSources.Rssi5:
                chan.ChannelData[0] = implantStatus.TrxRssiStrength[4];
                break;

            case SoftChannelSources.Rssi6:
                chan.ChannelData[0] = implantStatus.TrxRssiStrength[5];
                break;

            case SoftChannelSources.Rssi7:
                chan.ChannelData[0] = implantStatus.TrxRssiStrength[6];
                break;

            case SoftChannelSources.Rssi8:
                chan.ChannelData[0] = implantStatus.TrxRssiStrength[7];
                break;

            case SoftChannelSources.TBD_0x04BD:
                // These two sources always report 0.
                chan.ChannelData[0] = 0;
                break;

            case SoftChannelSources.TBD_0x04BE:
                chan.ChannelData[0] = 0;
                break;

            default:
                // An unknown soft channel source throws. PacketizeFloatArrays catches the
                // exception, logs it and rethrows it.
                throw new DacssExceptionInvalidParameter(ResourceStrings.CreateSoftChannelChannelPacket_InvalidChannel, 
                                                         String.Format( ResourceStrings.CreateSoftChannelChannelPacket_SoftChannelError, 
                                                                        channelConfig.SoftChannelSource ) );
            }
            return chan;
        }

        /// <summary>
        /// Computes the Activity Jet given the current state of the implant, as it is calculated across packets.
        /// </summary>
        /// <param name="dataMsg">The current packet of data (not yet pushed into the ImplantStatus object.</param>
        /// <returns>The resulting value of the Activity Jet</returns>
        private static float CalculateImplantActivityIndex( NgDtaImplantSensorData dataMsg, ImplantStatus implantStatus )
        {
            // The activity multiplier comes from the product implant info, so a missing info
            // object throws here.
            ImplantInfo info = implantStatus.ProductImplantInfo;
            if ( info == null )
            {
                throw new DacssExceptionNullValue( ResourceStrings.CreateSoftChannelChannelPacket_NullInfo );
            }

            // The accelerometer axes are channel indices into FloatArray and ChannelItemCounts, so
            // all three arrays are read in step.
            int xAxis = implantStatus.AccelerometerXIndex;
            int yAxis = implantStatus.AccelerometerYIndex;
            int zAxis = implantStatus.AccelerometerZIndex;
            // The X buffer's length bounds the sample loop for all three axes.
            int arrayLength = implantStatus.FloatArray[xAxis].Length;
            // This count also serves as sampleCount below, which scales the average step.
            int numberOfItems = dataMsg.ChannelItemCounts[xAxis];

            // With no X samples, no value is produced and the activity timestamp is left
            // unchanged. The next message therefore checks continuity against the older timestamp.
            if (numberOfItems < 1)
            {
                return float.NaN;
            }

            // Sanity checks on the indicies
            if ( dataMsg.ChannelItemCounts[yAxis] != numberOfItems ) { return float.NaN; }
            // All three axes must report the same number of samples, so that index i refers to the
            // same instant on each axis.
            if ( dataMsg.ChannelItemCounts[zAxis] != numberOfItems ) { return float.NaN; }

            // The previous packet's last sample is only usable if this packet directly follows it.
            bool discontinuousTime = !( implantStatus.LastActivityPacketTimestamp + 1u == dataMsg.Time );
            // The timestamp is stored before the loop. For example, after 100, a message at 101 is
            // continuous and keeps the difference from the last stored sample; a message at 103 is
            // not, so its first valid sample only seeds LastX, LastY and LastZ.
            implantStatus.LastActivityPacketTimestamp = dataMsg.Time;

            // Activity Jet = multiplier * sampleCount * average of sqrt((X[n] - X[n-1])^2 + (Y[n] - Y[n-1])^2 + (Z[n] - Z[n-1])^2)
            float sampleCount = numberOfItems;
            // Sum of the Euclidean step lengths between consecutive valid samples.
            float accumulator = 0;
            // Number of steps summed. The first sample after a break does not count, because it
            // has nothing to be compared with.
            int addCount = 0;

            // Each sensor will still have the previously recored output in its history (last X last Y last Z).
            for ( int i = 0; i < numberOfItems && i < arrayLength; i++ ) 
            {
                // The samples come from FloatArray, which ConvertDataMsgToFloatArrays has just
                // refilled for this message.
                float x = implantStatus.FloatArray[xAxis][i];
                float y = implantStatus.FloatArray[yAxis][i];
                float z = implantStatus.FloatArray[zAxis][i];

                // float.NaN!
                if ( float.IsNaN( x ) ||
                     float.IsNaN( y ) ||
                     float.IsNaN( z ) )
                {
                    // A NaN on any axis breaks the chain, so the next valid sample seeds the
                    // history instead of being compared with a sample from before the gap.
                    discontinuousTime = true;
                    continue;
                }

                // The first valid sample after a break only clears the flag and is stored below as
                // the new reference.
                if ( discontinuousTime )
                {
                    discontinuousTime = false;
                }
                else
                {
                    var xDiff = x - implantStatus.LastX;
                    var yDiff = y - implantStatus.LastY;
                    var zDiff = z - implantStatus.LastZ;
                    // Distance moved between the previous and current sample. A step of (3, 4, 0)
                    // adds 5.
                    accumulator += (float)Math.Sqrt( xDiff * xDiff + yDiff * yDiff + zDiff * zDiff );
                    ++addCount;
                }

                // Update the Last states of the sensors for the next packet to have the information it needs.
                implantStatus.LastX = x;
                implantStatus.LastY = y;
                implantStatus.LastZ = z;
            }
            
            // The flag is still set if the last sample was NaN or if no valid sample was found.
            if ( discontinuousTime )
            {
                // Back up, so next packet gets discontinuous too.
                implantStatus.LastActivityPacketTimestamp--;
            }

            // Without at least one step there is no average, so NaN is returned.
            if (addCount <= 0)
            {
                return float.NaN;
            }
            else
            {
                // Average step times sampleCount times the multiplier. With 10 samples, 9 steps
                // adding up to 45, and multiplier m, the result is m × 10 × 5 = 50m.
                return ( info.ActivityJetMultiplierConstant * sampleCount ) * accumulator / addCount;
            }
        }

        /// <summary>
        /// This function performs a range and state check on the Implant data packet,
        /// and reports what has happened through an error message.
        /// </summary>
        /// <param name="dataMsg">The data msg to resolve.</param>
        /// <param name="implantStatus">The implant status object associated with this dataMsg.</param>
        /// <param name="message">An error message containing the status, if any occurred.</param>
        /// <returns>True (on no errors) or False</returns>
        private static bool ValidateDataPacket( NgDtaImplantSensorData dataMsg, 
                                                ImplantStatus implantStatus, 
                                                out string message )
        {
            // The data format is not what is specified in the XML configuration
            // by the DataFormat tag.
            if ( dataMsg.OutputMode != (byte)implantStatus.Implant.OutputDataFormat )
            {
                // Returns false with a formatted message instead of throwing. HandleDataPacket
                // then sends NaN packets for this time slot.
                message = String.Format( ResourceStrings.ValidateDataPacket_IncorrectDataFormat, 
                                         implantStatus.Implant.Serial, 
                                         dataMsg.OutputMode, 
                                         (byte)implantStatus.Implant.OutputDataFormat );
                // Checking the format first means the length checks below can rely on the
                // configured format.
                return false;
            }

            // Mismatch In Implant Channel Lengths
            // 
            // The number of channels in the data packet disagrees with the number
            // of channels in the Implant configuration specified by the XML
            // configuration file.
            if ( dataMsg.ChannelItemCounts.Length != implantStatus.Implant.Channels.Count )
            {
                // A count mismatch would misalign channel indices in ConvertDataMsgToFloatArrays
                // and PacketizeFloatArrays, so it fails validation here.
                message = String.Format( ResourceStrings.ValidateDataPacket_MismatchedChannels, 
                                         implantStatus.Implant.Serial, 
                                         dataMsg.ChannelItemCounts.Length, 
                                         implantStatus.Implant.Channels.Count );
                return false;
            }

            // Sum of the positive item counts over all channels. Disabled channels count too, when
            // they are allowed to carry data.
            int totalItems = 0;
            for ( int index = 0; index < dataMsg.ChannelItemCounts.Length; ++index )
            {
                // Data On Disabled Channels
                if ( !implantStatus.Implant.Channels[index].EnableChannel )
                {
                    // A disabled channel with no data is acceptable.
                    if ( dataMsg.ChannelItemCounts[index] == 0 ) continue;
                    // Disabled Accelerometer, BioimpedanceSensor and NerveImpulseSensor channels
                    // may still carry data without failing. Data on a disabled channel of any
                    // other type rejects the message.
                    if ( implantStatus.Implant.Channels[index].DataType != ChannelDataTypes.Accelerometer  &&
                         implantStatus.Implant.Channels[index].DataType != ChannelDataTypes.BioimpedanceSensor  &&
                         implantStatus.Implant.Channels[index].DataType != ChannelDataTypes.NerveImpulseSensor )
                    {
                        message = 
                            String.Format( 
                                ResourceStrings.ValidateDataPacket_DataOnDisabledChan, index, implantStatus.Implant.Serial, 
                                dataMsg.ChannelItemCounts[index]);
                        return false;
                    }
                }

               // Only positive counts are added, so zero and negative counts do not change the
               // total.
               if ( dataMsg.ChannelItemCounts[index] > 0 )
               {
                    totalItems += dataMsg.ChannelItemCounts[index];
               }
            }

            // No data items are coming in from the Implant.
            if ( totalItems == 0 )
            {
                // A message with no items on any channel is rejected, even if its byte buffer is
                // empty and would pass the length checks.
                message = String.Format( ResourceStrings.ValidateDataPacket_NoDataItems,implantStatus.Implant.Serial);
                return false;
            }

            // The switch uses the configured format, which by now equals the message's output
            // mode.
            switch ( implantStatus.Implant.OutputDataFormat )
            {
                // This validates that the number of data items for 12 bit data compared 
                // with the data buffer size obeys the expected format (12 bit output
                // data format).
                case OutputDataFormats.Enum_12bit:
                    var estDataLen = 0;
                    for ( uint ui = 0; ui < dataMsg.ChannelItemCounts.Length; ++ui )
                    {
                        if ( dataMsg.ChannelItemCounts[ui] != 0 )
                        {
                            // The size is rounded per channel, the same way as during conversion.
                            // Counts of 5 and 3 give 8 + 5 = 13 bytes, not the 12 that rounding
                            // the total of 8 items would give.
                            estDataLen += (int)( dataMsg.ChannelItemCounts[ui] * 1.5 + .5 );
                        }
                    }
                    // The buffer must match exactly; extra trailing bytes are rejected as well.
                    if ( estDataLen != dataMsg.Data.Length )
                    {
                        message = String.Format( ResourceStrings.ValidateDataPacket_ErroneousArrayLength, 
                                                 implantStatus.Implant.Serial,
                                                 estDataLen, dataMsg.Data.Length );
                        return false;
                    }
                    break;

                // This validates that the number of data items for 16 bit data compared 
                // with the data buffer size obeys the expected format (16 bit output
                // data format).
                case OutputDataFormats.Enum_16bit:
                    // Two bytes per item. For example, 30 items require a buffer of exactly 60
                    // bytes.
                    if ((totalItems * 2) != dataMsg.Data.Length)
                    {
                        message = String.Format( ResourceStrings.ValidateDataPacket_ErroneousArrayLength, 
                                                 implantStatus.Implant.Serial,
                                                 totalItems * 2, 
                                                 dataMsg.Data.Length );
                        return false;
                    }
                    break;
                
                // This validates that the number of data items for 32 bit data compared 
                // with the data buffer size obeys the expected format (32 bit output
                // data format).
                case OutputDataFormats.Enum_32bitFloat:
                    // Four bytes per item. For example, 30 items require exactly 120 bytes.
                    if ((totalItems * 4) != dataMsg.Data.Length)
                    {
                        message = String.Format( ResourceStrings.ValidateDataPacket_ErroneousArrayLength, 
                                                 implantStatus.Implant.Serial,
                                                 totalItems * 4, 
                                                 dataMsg.Data.Length );
                        return false;
                    }
                    break;

                // 32 bit data buffer size, where each enabled channel must also deliver
                // exactly its configured number of items.
                case OutputDataFormats.Enum_Reserved:
                    // The total length is checked first, as for the 32-bit float format.
                    if ((totalItems * 4) != dataMsg.Data.Length)
                    {
                        message = String.Format( ResourceStrings.ValidateDataPacket_ErroneousArrayLength, 
                                                 implantStatus.Implant.Serial,
                                                 totalItems * 4, 
                                                 dataMsg.Data.Length );
                        return false;
                    }

                    for ( uint ui = 0; ui < dataMsg.ChannelItemCounts.Length; ++ui )
                    {
                        if ( implantStatus.Implant.Channels[(int)ui].EnableChannel )
                        {
                            // For this format, each enabled channel must send exactly its
                            // configured user sample rate in items. A channel set to 100 that
                            // sends 99 fails validation.
                            if ( dataMsg.ChannelItemCounts[ui] != implantStatus.Implant.Channels[(int)ui].SampRateUser )
                            {
                                message = 
                                    String.Format( 
                                        ResourceStrings.ValidateDataPacket_InvalidNumItems,
                                        implantStatus.Implant.Serial, ui, dataMsg.ChannelItemCounts[ui],
                                        implantStatus.Implant.Channels[(int)ui].SampRateUser );
                                return false;
                            }
                        }
                    }

                    break;
                default:
                    // An unknown configured format throws instead of returning false, so
                    // ProcessItem logs it and no NaN packets are produced.
                    throw new DacssExceptionInvalidValue
                                ( 
                                    ResourceStrings.ValidateDataPacket_UnknownMessage, 
                                    string.Format( ResourceStrings.ValidateDataPacket_UnknownDataFormat,
                                                   implantStatus.Implant.Serial,
                                                   implantStatus.Implant.OutputDataFormat ) 
                                );
            }

            // On success the message is the generic no-error text, which HandleDataPacket does not
            // use.
            message = ResourceStrings.GenericReturnNoError;
            return true;
        }

        /// <summary>
        /// Evaluate the Transceivers from the dataMsg and fill the RSSI data structures in the implantStatus.
        /// </summary>
        /// <param name="dataMsg"></param>
        /// <param name="implantStatus"></param>
        protected static void PerformCalculations( NgDtaImplantSensorData dataMsg, ImplantStatus implantStatus)
        {
            // Clear Transceivers RSSI.
            for (int i = 0; i < implantStatus.TrxRssiStrength.Length; i++)
            {
                // Clearing first means a transceiver missing from this message reads NaN instead
                // of keeping its last value.
                implantStatus.TrxRssiStrength[i] = float.NaN;
            }

            // TrxData is used directly as the slot index. Entries whose index falls outside the
            // array are ignored.
            foreach ( var trx in dataMsg.Trx )
            {
                if ( trx.TrxData < implantStatus.TrxRssiStrength.Length )
                {
                    // For example, TrxData 2 fills slot 2, which the Rssi3 soft channel reads.
                    implantStatus.TrxRssiStrength[(int)trx.TrxData] = trx.TrxRssi;
                }
            }
        }

        #region Data Msg Handling

        /// <summary>
        /// The entry to data packet processing. This is responsible for the following:
        /// - Validates data packet in terms of data format and number of channels.
        /// - Converts bytearray data into float array for further processing.
        /// - Packetizes Individaully sampled channels into separate channel packets.
        /// - Processes Sampled Soft Channels (CLC Trasmitter RSSIs, Implant RSSI, Battery Life indicators, and Activity)
        /// - Enqueues all valid packets in to the acquisition queue for further handling.
        /// </summary>
        /// <param name="dataMsg"></param>
        protected void HandleDataPacket(NgDtaImplantSensorData dataMsg)
        {
            // Filled only on the failure path; on success it is reassigned below.
            string message;            
            // Collects either the NaN packets or the ten converted packets before they are
            // enqueued.
            var dataPacketsList = new List<DataPacket>();

            // HandleImplantSensorData has already checked that this lookup finds an implant, and
            // it holds that implant's SynchRoot lock during this call.
            ImplantStatus implantStatus = m_dacssStatus.FindImplant(dataMsg.ImplantId);
    
            // Validation runs before conversion, so a rejected message never touches FloatArray or
            // the activity history.
            if (!ValidateDataPacket(dataMsg, implantStatus, out message ))                
            {
                // Event id 0 makes HandleEvent send a null event id.
                HandleEvent
                    (
                        0,
                        ZalsavioEventType.NoEvent,
                        SeverityLevel.Warning,
                        message,
                        null,
                        (int)dataMsg.ImplantId,
                        null,
                        null
                    );
                
                //generate a NaN data packet to cover up last data packet
                if ( implantStatus.LastPacketTimestamp == null )
                {
                    // NaN packets need a time base. HandleImplantSensorData seeds
                    // LastPacketTimestamp before calling, so this throws only if it is cleared in
                    // the meantime.
                    throw new DacssExceptionNullValue( ResourceStrings.HandleDataPacket_NullValue );
                }

                // The timestamp moves one step past the last good packet. After this returns,
                // HandleImplantSensorData overwrites it with dataMsg.Time, so a gap from 100 to
                // 105 fills slot 101 with NaN and then records 105.
                implantStatus.LastPacketTimestamp += 1;
                // The NaN packets stand in for the rejected message in the acquisition stream.
                dataPacketsList = implantStatus.GetNaNDataPackets(DateTimeUtil.ToDateTime( implantStatus.LastPacketTimestamp.Value ) );
                // Add these packets to the acquisition queue
                foreach (var item in dataPacketsList)
                {
                    var dataPacket = item;
                    // Packets are enqueued in list order.
                    m_acqQueue.AddItem(dataPacket);
                }
                // Conversion is skipped, so FloatArray keeps the previous message's contents.
                return;
            }

            // Order matters. Conversion fills FloatArray, PerformCalculations then refreshes
            // TrxRssiStrength, and only after both does packetizing read them for the hardware
            // slices and the soft channel values.
            ConvertDataMsgToFloatArrays(dataMsg, implantStatus);

            // Some post-processing 
            PerformCalculations(dataMsg, implantStatus );

            // Exceptions from conversion or packetizing propagate up to ProcessItem, so nothing
            // from this message is enqueued.
            PacketizeFloatArrays(dataMsg, implantStatus, dataPacketsList);
        
            // When no packet was produced, a warning is logged and nothing is enqueued.
            if (dataPacketsList.Count == 0)
            {
                message = string.Format( ResourceStrings.HandleDataPacket_ZeroPackets, implantStatus.Implant.Serial );

                SystemLogger.Instance.LogWarning(message);
                return;
            }
            // Add these packets to the acquisition queue
            foreach (var item in dataPacketsList)
            {
                var dataPacket = item;
                // The packets are enqueued one by one in time order.
                m_acqQueue.AddItem(dataPacket);
            }

            if (dataPacketsList.Count > 0)
            {
                // Only the first packet's source and timestamp are logged, together with the
                // number of packets.
                if (SystemLogger.Instance.IsLoggingVerbose)
                {
                    DataPacket dataPacket = dataPacketsList[0];
                    SystemLogger.Instance.LogVerbose(ResourceStrings.HandleDataPacket_VerboseMsg, dataPacket.DataSourceId, dataPacket.Timestamp, dataPacketsList.Count);
                }
            }
        }

        /// <summary>
        /// Process an item off the processing queue.
        /// </summary>
        /// <param name="msgToProcess">Message to process</param>
        /// <returns>Whether or not it succeeded</returns>
        protected override bool ProcessItem(Pair<MxMessage, DateTime> msgToProcess)
        {
            // The queue length is read before this item is handled.
            int currentCount = ProcessingQueue.Count;

            // Let's report on anamolous elevated queue counts
            if (currentCount > 10)
            {
                // Every item handled while more than ten are waiting logs a warning, so a backlog
                // produces one warning per item.
                SystemLogger.Instance.LogWarning(ResourceStrings.ProcessItem_Count, currentCount);
            }

            MxMessage mxMsg = msgToProcess.First;
            // The arrival timestamp from IncomingMessage is dropped at this point; handlers use
            // only the message.
            return ProcessItem(mxMsg);
        }

        /// <summary>
        /// This is the routine that sorts each type of incoming message
        /// and passes it to the appropriate handler.
        /// </summary>
        /// <param name="message">Incoming MxMessage</param>
        /// <returns>Whether or not it succeeded.</returns>
        protected virtual bool ProcessItem(MxMessage message)
        {
            // Every exception from the handlers is caught below and logged, so one bad message
            // does not stop the processing thread.
            try
            {
                // recall this function is used for both matrix AND implant messages

                //Nothing to do while matrix is not controlled locally
                if ( !HaveHwControl ) return true;

                // A null message throws. The catch below logs it, and the method still returns
                // true.
                if ( message == null ) throw new DacssExceptionNullValue( nameof(message) );

                // Have the device management subsystem pass this message if it needs to deal with
                // it.
                var connid = message.ConnectionId;
                // The CLC is looked up by the connection the message arrived on. It may be null,
                // and each handler that receives it allows for that.
                ClcStatus clcStatus = m_dacssStatus.FindClcStatusByLastKnownConnectionId( connid );
                // Every message from a known CLC is passed to its device configuration before
                // dispatch.
                clcStatus?.MyDeviceConfig.MessageTick( message );

                // Look for ResponseMsg failures here so duplicate code isn't needed.
                if (message as MxResponseMessage != null)
                {
                    // Response errors are handled here, before the command switch, so individual
                    // handlers do not repeat the check.
                    MxResponseMessage resp = (MxResponseMessage)message;
                    if (resp.ErrorCode != 0)
                    {
                        // The raw code is logged before it is remapped.
                        SystemLogger.Instance.LogError(ResourceStrings.ProcessItem_ClcMessageResponseError, resp.ErrorCode, message);

                        // Map the Comm error code, so it is a known entity.
                        resp.ErrorCode = (short)TruSenseError.Instance.MapClcRspCode(resp.ErrorCode);
                        // ErrorCode has been overwritten with the mapped value by the time the
                        // error handler and the command-specific handler see the message.
                        ErrorResponseMessageHandler(resp, clcStatus);
                    }
                }

                // Each "as" cast gives null when the message type does not match the code. Each
                // handler then either throws or returns early.
                switch ( message.Header.Cmd )
                {
                    case NgMessageCodes.Msg_ImplantSensorData:
                        HandleImplantSensorData(message as NgDtaImplantSensorData);
                        break;

                    case NgMessageCodes.Msg_MatrixGeneralMessage:
                        HandleGeneralMessage(message as NgEvtMatrixGeneralMessage, clcStatus);
                        break;

                    case NgMessageCodes.Msg_GetMatrixDynamicStatus:
                        HandleMatrixDynamicStatus(message as NgRspGetMatrixDynamicStatus);
                        break;

                    case NgMessageCodes.Msg_GetTrxInformation:
                        HandleTransmitterInformation(message as NgRspGetTrxInformation);
                        break;

                    case NgMessageCodes.Msg_GetImplantInformation:
                        HandleImplantInformation(message as NgRspGetImplantInformation);
                        break;

                    case DacssDefUtil.Msg_DacssDisconnect:
                        HandleDacssDisconnect(message as DacssRspDisconnect, clcStatus);
                        break;

                    case DacssDefUtil.Msg_DacssConnect:
                        HandleDacssConnect(message as DacssRspConnect, clcStatus);
                        break;

                    case DacssDefUtil.Msg_DacssCommunicationsStatus:
                        HandleDacssCommsStatus(message as DacssCommunicationsStatusMessage);
                        break;

                    case DacssDefUtil.Msg_DacssEvtGeneralMessage:
                        HandleDacssGeneralMessage(message as DacssEvtGeneralMessage);
                        break;

                    case NgMessageCodes.Msg_GetTrxRssiStatus:
                        // The type is checked, but the RSSI data itself is only logged as not
                        // handled.
                        if ( !( message is NgDtaTrxRssi ) )
                        {
                            throw new DacssExceptionNullValue( ResourceStrings.ProcessItem_InvalidConversion );
                        }

                        SystemLogger.Instance.LogWarning( ResourceStrings.ClcMsg_RssiSignalStrengthChangeNotImplemented);
                        break;

                    // We don't need to parse these messages, because they don't contain data about
                    // the implant.

                    case NgMessageCodes.Msg_SetImplantMode:
                    // These command responses carry no implant data and are ignored on purpose.
                    case NgMessageCodes.Msg_GetImplantStatus:
                    case NgMessageCodes.Msg_SetImplantLeakageMode:
                        break;

                    default:
                        // Unknown command codes are logged at verbose level only.
                        SystemLogger.Instance.LogVerbose(ResourceStrings.ProcessItem_UnhandledMessage, message.GetType().Name);
                        break;
                }
            }
            catch ( Exception err )
            {
                // The exception is logged and not rethrown.
                SystemLogger.Instance.LogError( ResourceStrings.ProcessItem_Exception, err );
            }

            // The result is always true, whether the message was handled, ignored or failed with
            // an exception.
            return true;
        }

        /// <summary>
        /// Reports every connected, in range implant of the CLC as being out of range.
        /// </summary>
        /// <param name="clcStatus">The CLC we should care about.</param>
        /// <param name="message">Format of the message, {0} is the implant name.</param>
        /// <param name="userMessage">Optional user message.</param>
        private void SignalImplantAssociatedWithTrxIsOutOfRange(ClcStatus clcStatus, string message, string userMessage = null)
        {
            // A null CLC produces no events.
            if ( clcStatus == null )
            {
                return;
            }

            foreach ( ImplantStatus implant in clcStatus.Implants )
            {
                // Only implants that are both connected and marked in range are reported.
                if ( !implant.SourceConnected )
                {
                    continue;
                }

                if ( !implant.ImplantInRange )
                {
                    continue;
                }

                // The message is a format string whose {0} becomes the implant name.
                var logMsg = string.Format( message, implant.Implant.Name );

                // Only an event is raised; ImplantInRange and SourceConnected are not changed
                // here.
                HandleEvent
                    (
                        0,
                        ZalsavioEventType.AcquisitionStatus,
                        SeverityLevel.Information,
                        logMsg,
                        userMessage,
                        implant.Implant.Serial,
                        new PowerModeAuxArg( implant.CurrentPowerMode ),
                        null
                    );
            }
        }

        /// <summary>
        /// Reports every connected, in range implant of the CLC as being in range.
        /// </summary>
        /// <param name="clcStatus">The CLC we should care about.</param>
        /// <param name="message">Format of the message, {0} is the implant name.</param>
        private void SignalImplantAssociatedWithTrxIsInRange( ClcStatus clcStatus, string message )
        {
            // A null CLC produces no events.
            if ( clcStatus == null )
            {
                return;
            }

            foreach ( ImplantStatus implant in clcStatus.Implants )
            {
                if ( !implant.SourceConnected )
                {
                    continue;
                }

                // Implants already marked in range are the ones reported, and the flag itself is
                // not changed.
                if ( implant.ImplantInRange )
                {
                    var logMsg = string.Format( message, implant.Implant.Name );

                    // Raised as a connectivity event with the implant's current power mode
                    // attached.
                    HandleEvent
                        (
                            0,
                            ZalsavioEventType.ConnectivityToRfSystem,
                            SeverityLevel.Information,
                            logMsg,
                            null,
                            implant.Implant.Serial,
                            new PowerModeAuxArg( implant.CurrentPowerMode ),
                            null
                       );
                }
            }
        }

        /// <summary>
        /// Something has gone wrong with this message--it carries an error code.  This method maps
        /// the ErrorCode into the response message band and reports it as an error event.
        /// </summary>
        /// <param name="respMessage">The message which is the negative response.</param>
        /// <param name="clcStatus">The Matrix Status</param>
        private void ErrorResponseMessageHandler(MxResponseMessage respMessage, ClcStatus clcStatus)
        {
            // A null message throws, and ProcessItem's catch logs it.
            if (respMessage == null)
            {
                throw new DacssExceptionNullValue( ResourceStrings.ErrorResponseMessageHandler_MessageNull );
            }

            // Ignore this message if it isn't in the response message band.
            if ( !TruSenseError.Instance.IsInRange( ResourceStrings.ResponseMsgBand, respMessage.ErrorCode ) )
            {
                // By this point ProcessItem has replaced ErrorCode with its mapped value. Codes
                // outside the response band produce no event here.
                return;
            }

            // The code is made relative to the response band so it can be compared with the
            // NgResponseMsgErrorCodes values below.
            short resp = (short)TruSenseError.Instance.MapToRange( ResourceStrings.ResponseMsgBand, respMessage.ErrorCode );

            // User visible "Network Name"
            string matrixName = ResourceStrings.ClcMsg_Unknown;
            // Without a known CLC, the controller's connection table supplies the device's
            // friendly name. If that fails too, the unknown placeholder stays.
            if (clcStatus == null)
            {
                if (m_transformController != null)
                {
                    DeviceDescription deviceDesc = null;
                    if (m_transformController.ConnectionIdDict.TryGetValue(respMessage.ConnectionId, out deviceDesc))
                    {
                        if (deviceDesc != null)
                        {
                            matrixName = deviceDesc.FriendlyName;
                        }
                    }
                }
            }
            else
            {
                // A known CLC uses its configured name.
                matrixName = clcStatus.Clc.Name;
            }

            // Handle the message type specific error.
            switch ( resp )
            {
            case (short)NgResponseMsgErrorCodes.ImplantDoesNotRespondToCommands:
                {
                    NgResponseMsgErrorCodes respCode = (NgResponseMsgErrorCodes)resp;
                    // When the client puts messages out on the network, it may send messages
                    // to implants that are off-line and will time out waiting for a response.
                    string message = string.Format( ResourceStrings.UnavailableImplantMsg, matrixName, resp );
                    string debugMessage = string.Format( ResourceStrings.UnavailableImplantDebugMsg, respCode, respMessage.GetType().Name, matrixName, resp );
                    // Reported with no implant id, since this case does not extract one from the
                    // message.
                    HandleErrorEvent
                    (
                        respMessage.ErrorCode,
                        message,
                        szDebugExceptionDual( debugMessage, respMessage.DumpFields() )
                    );
                }
                break;

            // This is the region of CLC and Implant error codes.
            case (short)NgResponseMsgErrorCodes.RespMsgRfComError:
            // These codes share formatting, and an implant id is added when the message carries
            // one.
            case (short)NgResponseMsgErrorCodes.RespMsgCantStartTimedInterval:
            case (short)NgResponseMsgErrorCodes.RespMsgMemoryAllocationFailure:
            case (short)NgResponseMsgErrorCodes.RespMsgMessageBufferOverflow:
            case (short)NgResponseMsgErrorCodes.RespMsgInvalidMessageLength:
            case (short)NgResponseMsgErrorCodes.RespMsgInvalidMessageType:
            case (short)NgResponseMsgErrorCodes.RespMsgUnexpectedLeakageTestParameters:
            case (short)NgResponseMsgErrorCodes.RespMsgImplantForceJoinFailed:
            case (short)NgResponseMsgErrorCodes.CommandUnavailableImplantActive:
            case (short)NgResponseMsgErrorCodes.ImplantOutOfRange:
                {
                    NgResponseMsgErrorCodes respCode = (NgResponseMsgErrorCodes)resp;
                    string message = string.Format( ResourceStrings.ClcResponseErrMsg, matrixName, resp);
                    string debugMsg = string.Format( ResourceStrings.ClcResponseDebugErrMsg, respCode, respMessage.GetType().Name, matrixName, resp );

                    // An implant id of 0 means the message names no implant, so the event carries
                    // no data source.
                    uint implantId = respMessage.GetImplantId_TruSenseOnly();
                    if ( implantId != 0 )
                    {
                        message = message + string.Format( ResourceStrings.ClcMsg_ImplantInfo, implantId );
                        debugMsg = debugMsg + string.Format( ResourceStrings.ClcMsg_ImplantInfo, implantId );

                        HandleErrorEvent
                        (
                            respMessage.ErrorCode,
                            message,
                            szDebugExceptionDual( debugMsg, respMessage.DumpFields() ),
                            implantId
                        );
                    }
                    else
                    {
                        HandleErrorEvent
                        (
                            respMessage.ErrorCode,
                            message,
                            szDebugExceptionDual( debugMsg, respMessage.DumpFields() )
                        );
                    }

                    // Command NotAllowedInCurrentState probably means that a CLC is stuck,
                    // so let's get it unstuck using the force join messages.
                    if ( resp == (short)NgResponseMsgErrorCodes.CommandUnavailableImplantActive )
                    {
                        // A command refused because the implant is active leads to a force-join
                        // sequence, sent only when the CLC's device configuration exists.
                        if ( clcStatus != null )
                        {
                            if ( clcStatus.MyDeviceConfig != null )
                            {
                                var implantId2Target = respMessage.GetImplantId_TruSenseOnly();
                                if ( implantId2Target != 0 )
                                {
                                    // The force join targets the implant named in the response.
                                    var msg = new NgCmdImplantForceJoinSequence( implantId2Target );
                                    // Don't care about the return value, just the message be delivered.
                                    IAsyncResult complete = clcStatus.MyDeviceConfig.AsyncProcessSendDispatch( msg, 0, null, null );

                                    // The recovery attempt is logged at error level, together with
                                    // the command's fields.
                                    SystemLogger.Instance.LogError( ResourceStrings.ClcMsg_HandleCLCErrorForceJoin,
                                                                    msg.GetType().Name, 
                                                                    matrixName, 
                                                                    msg.DumpFields() );
                                }
                                else
                                {
                                    SystemLogger.Instance.LogError( ResourceStrings.ClcMsg_NoImplantID, respMessage.GetType().Name);
                                }
                            }
                        }
                    }
                    else if ( resp == (short)NgResponseMsgErrorCodes.ImplantOutOfRange )
                    {
                        // An out-of-range response clears ImplantInRange for the implant it names.
                        var implantStatus = m_dacssStatus.FindImplant( respMessage.GetImplantId_TruSenseOnly() );
                        if ( implantStatus != null )
                        {
                            implantStatus.ImplantInRange = false;
                        }
                        else
                        {
                            SystemLogger.Instance.LogError( ResourceStrings.ClcMsg_CouldNotResolveImplantSerial, respMessage.GetType().Name);
                        }
                    }
                }
                break;

            default:
                {
                    // Generic Error Message
                    string message = string.Format( ResourceStrings.ClcResponseErrMsg, matrixName, resp);
                    // The unmapped-type case passes the band-relative code twice, once as the code
                    // name and once as its value.
                    string debugMsg = string.Format( ResourceStrings.ClcResponseDebugErrMsg, resp, respMessage.GetType().Name, matrixName, resp );

                    uint implantId = respMessage.GetImplantId_TruSenseOnly();
                    if ( implantId != 0 )
                    {
                        message = message + string.Format( ResourceStrings.ClcMsg_ImplantInfo, implantId );
                        debugMsg = debugMsg + string.Format( ResourceStrings.ClcMsg_ImplantInfo, implantId );

                        HandleErrorEvent
                        (
                            respMessage.ErrorCode,
                            message,
                            szDebugExceptionDual( debugMsg, respMessage.DumpFields() ),
                            implantId
                        );

                        // Besides the event, the generic case also writes an error log entry with
                        // the message's field dump.
                        SystemLogger.Instance.LogError( ResourceStrings.ClcMsg_GeneralClcError, 
                                                        resp, 
                                                        respMessage.GetType().Name, 
                                                        matrixName, 
                                                        respMessage.DumpFields() ,
                                                        implantId );
                    }
                    else
                    {
                        HandleErrorEvent
                        (
                            respMessage.ErrorCode,
                            message,
                            szDebugExceptionDual( debugMsg, respMessage.DumpFields() )
                        );

                        SystemLogger.Instance.LogError( ResourceStrings.ClcMsg_GeneralClcError2,
                                                        resp,
                                                        respMessage.GetType().Name,
                                                        matrixName,
                                                        respMessage.DumpFields() );
                    }
                }

                break;

            }
        }

        /// <summary>
        /// Handle an acquisition message from an Implant
        /// </summary>
        /// <param name="dataMsg">The acquisition message itself</param>
        private void HandleImplantSensorData( NgDtaImplantSensorData dataMsg )
        {
            // A mismatched cast in ProcessItem arrives here as null and throws.
            if ( dataMsg == null )
            {
                throw new DacssExceptionNullValue(ResourceStrings.ProcessItem_NoDTcast );
            }

            var implantStatus = m_dacssStatus.FindImplant( dataMsg.ImplantId );
            // Data for an unknown implant is dropped quietly only when no CLCs or no implants are
            // configured. Otherwise the unknown id throws, and ProcessItem logs it.
            if ( implantStatus == null )
            {
                if (m_dacssStatus.Clcs.Count == 0 || m_dacssStatus.Implants.Count == 0)
                {
                    SystemLogger.Instance.LogInfo(ResourceStrings.ProcessItem_ThrowAwayNoImplant, dataMsg.ImplantId);

                    return;
                }

                throw new DacssExceptionNullValue( string.Format( ResourceStrings.ProcessItem_NoImplantStatus, dataMsg.ImplantId ) );
            }

            // Verify the timing of the new and last time stamps; expired packets are thrown away.
            lock ( implantStatus.SynchRoot )
            {
                // If no time has ever been recorded, the packet is taken as the expected one.
                if (implantStatus.LastPacketTimestamp == null)
                {
                    // The first message after SetSampling clears the timestamp is logged and
                    // treated as the expected packet.
                    SystemLogger.Instance.LogInfo(ResourceStrings.ProcessItem_FirstPacket, dataMsg.Time, dataMsg.ImplantId);
                    // Setting the timestamp to Time - 1 makes the expected time below equal this
                    // message's time.
                    implantStatus.LastPacketTimestamp = dataMsg.Time - 1;
                }

                // Each message is expected exactly one time unit after the last one processed.
                var expectedTime = implantStatus.LastPacketTimestamp.Value + 1;

                // Old or repeated messages are dropped. With a last timestamp of 100, a message at
                // 100 or earlier is thrown away.
                if (dataMsg.Time < expectedTime)
                {
                    SystemLogger.Instance.LogWarning(ResourceStrings.ProcessItem_ThrowAwayExpiredTime, dataMsg.Time, expectedTime, dataMsg.ImplantId);
                    return;
                }
                // Messages that skip ahead are still processed after a warning. With a last
                // timestamp of 100, a message at 104 warns because 104 - 101 = 3.
                if ((dataMsg.Time - expectedTime) > 0)
                {
                    SystemLogger.Instance.LogWarning(ResourceStrings.ProcessItem_FutureTime, dataMsg.Time, expectedTime, dataMsg.ImplantId);
                }
            
                // This runs inside the lock, so validation, conversion and activity history
                // updates do not overlap with HandleDacssCommsStatus for the same implant. If it
                // throws, the timestamp below is not updated.
                HandleDataPacket(dataMsg);

                // Update the LastPacketTimestamp only after the entire packet has been processed.
                implantStatus.LastPacketTimestamp = dataMsg.Time;
            }
        }

        /// <summary>
        /// A general message is one that comes from the Matrix about an implant, a transceiver or the CLC.
        /// These are "warnings or informative" messages.
        /// </summary>
        /// <param name="message">The General message to analyze.</param>
        /// <param name="clcStatus">The CLC that is the source of this message.</param>
        private void HandleGeneralMessage(NgEvtMatrixGeneralMessage message, ClcStatus clcStatus)
        {
            // A null message throws, and ProcessItem's catch logs it.
            if (message == null)
            {
                throw new DacssExceptionNullValue( ResourceStrings.HandleGeneralMessage_NullMessage );
            }

            // An id of 0 becomes a null event id in HandleEvent.
            int id = 0;
            ZalsavioEventType type = ZalsavioEventType.NoEvent;
            SeverityLevel level;
            string strErrMessage;
            uint? implantId = null;
            ZalsavioEventAuxArg aux = null;
            long? matrixId = null;

            // The upper nibble of the message code classifies the source of the event.
            int classification = message.MessageCode & 0xF000;
            // For example, a code of 0x1A05 masks to 0x1000 and is handled as an implant event.
            switch ( classification )
            {
            case 0x1000: // Implant
                PowerMode? modeCompatTempHold;
                // The implant handler may also update the implant's connection, range and power
                // state.
                type = HandleImplantGeneralMessage(message, out level, out strErrMessage, out modeCompatTempHold);
                // Implant events are tied to the implant through DeviceId as the data source id.
                implantId = message.DeviceId;
                var implant = m_dacssStatus.FindImplant( message.DeviceId );
                // A power mode argument is attached only when the implant is known and the handler
                // reported a mode.
                if (implant != null && modeCompatTempHold != null)
                {
                    aux = new PowerModeAuxArg(modeCompatTempHold.Value);
                }
                id = TruSenseError.Instance.MapImplantEventCode((int)message.MessageCode);
                break;

            case 0x2000: // Transceiver
                // Transceiver and CLC events report DeviceId as the matrix id.
                type = HandleTrxGeneralMessage(message, clcStatus, out level, out strErrMessage);
                matrixId = message.DeviceId;
                id = TruSenseError.Instance.MapTrxEventCode((int)message.MessageCode);
                break;

            case 0x3000: // CLC
                type = HandleClcGeneralMessage(message, clcStatus, out level, out strErrMessage);
                matrixId = message.DeviceId;
                id = TruSenseError.Instance.MapClcEventCode((int)message.MessageCode);
                break;

            // An unknown classification keeps the NoEvent type and id 0, and is logged at warning
            // level.
            default:
                level = SeverityLevel.Warning;
                strErrMessage = string.Format(ResourceStrings.UnhandledClcMsg, message.MessageCode, message.Message);
                break;
            }

            // The full log line combines the raw code, device, error code and text with the
            // handler's message.
            string fullMessage = string.Format
                (
                    ResourceStrings.HandleGeneralMessage_FullMessage,
                    message.MessageCode,
                    message.DeviceId,
                    message.ErrorCode,
                    message.Message,
                    strErrMessage
                );

            // Every general message is logged at its severity, whether or not an event follows.
            SystemLogger.Instance.LogWithSeverity( fullMessage, level );
            
            // A NoEvent message is still raised when its level ranks above Verbose in the
            // SeverityLevel enum.
            if ( ( type != ZalsavioEventType.NoEvent ) || ( level > SeverityLevel.Verbose ) )
            {
                HandleEvent
                (
                    id,
                    type,
                    level,
                    strErrMessage,
                    szDebugExceptionDual( strErrMessage, message.Message ),
                    implantId,
                    aux,
                    matrixId
                );
            }
        }

        /// <summary>
        /// Handle a General Message generated from the CLC.
        /// </summary>
        /// <param name="message">The generic event message itself.</param>
        /// <param name="clcStatus">Our *apriori* knowledge about the state of the CLC send the message.</param>
        /// <param name="level">The Severity Level of the incoming message.</param>
        /// <param name="strErrMessage">The string associated with the incoming message.</param>
        /// <returns>The ZalsavioEvent type associated with the message.</returns>
        private ZalsavioEventType HandleClcGeneralMessage( NgEvtMatrixGeneralMessage message, ClcStatus clcStatus, out SeverityLevel level, out string strErrMessage)
        {
            // A null message throws.
            if ( message == null )
            {
                throw new DacssExceptionNullValue( ResourceStrings.HandleGeneralMessage_NullMessage );
            }
            // The serial reported by the message is used in every text below, even when it
            // disagrees with the configured CLC.
            uint receivedSerial = message.DeviceId;
            // A missing or mismatched CLC is only logged; the message is still classified below.
            if (clcStatus == null)
            {
                SystemLogger.Instance.LogError(ResourceStrings.HandleClcError_UnableResolveStatus, receivedSerial);
            }
            else if (clcStatus.Clc == null)
            {
                SystemLogger.Instance.LogError(ResourceStrings.HandleClcError_UnresolveClc, receivedSerial);
            }
            else if (receivedSerial != clcStatus.Clc.Serial)
            {
                SystemLogger.Instance.LogError(ResourceStrings.HandleClcError_UnmatchingSerials, receivedSerial, clcStatus.Clc.Serial);
            }

            //Default Values:
            level = SeverityLevel.Information;

            switch ( message.MessageCode )
            {
            // A CLC reset is reported at warning level, and every connected, in-range implant of
            // that CLC is reported as out of range.
            case NgEventCodes.Event_ClcReset:
                strErrMessage = string.Format(ResourceStrings.ClcMsg_ClcReset, receivedSerial);
                level = SeverityLevel.Warning;

                // The composed reset text is passed as the user message of each implant event.
                SignalImplantAssociatedWithTrxIsOutOfRange( clcStatus, 
                                                            ResourceStrings.Implant_DisconnectBecauseOfClcReset,
                                                            szDebugExceptionDual( strErrMessage, message.Message ) );
                break;

            // Only an error-level message is produced; no state changes.
            case NgEventCodes.Event_ClcError:
                level = SeverityLevel.Error;
                strErrMessage = string.Format(ResourceStrings.ClcMsg_ClcError, receivedSerial);
                break;

            case NgEventCodes.Event_ClcRfModeRevertToDisabled:
                strErrMessage = string.Format(ResourceStrings.ClcMsg_ClcRfModeRevertToDisabled, receivedSerial);
                break;

            case NgEventCodes.Event_ClcRfLbtFrameBeaconDropped:
                strErrMessage = string.Format(ResourceStrings.ClcMsg_ClcRfLbtFrameBeaconDropped, receivedSerial);
                break;

            case NgEventCodes.Event_ClcRfLbtInterferenceDetected:
                strErrMessage = string.Format(ResourceStrings.ClcMsg_ClcRfLbtInterferenceDetected, receivedSerial);
                break;

            case NgEventCodes.Event_ClcDspIncomingDataQueueFull:
                strErrMessage = string.Format(ResourceStrings.ClcMsg_ClcDspIncomingDataQueueFull, receivedSerial);
                level = SeverityLevel.Warning;
                break;
  
            case NgEventCodes.Event_ClcDspOutgoingDataQueueFull:
                strErrMessage = string.Format(ResourceStrings.ClcMsg_ClcDspOutgoingDataQueueFull, receivedSerial);
                level = SeverityLevel.Warning;
                break;

            case NgEventCodes.Event_ClcDspFpgaCommunicationError:
                strErrMessage = string.Format(ResourceStrings.ClcMsg_ClcDspFpgaCommunicationError, receivedSerial);
                // Set to Information explicitly, which is the same as the default.
                level = SeverityLevel.Information;
                break;

            case NgEventCodes.Event_ClcArmDspCommunicationError:
                strErrMessage = string.Format(ResourceStrings.ClcMsg_ClcArmDspCommunicationError, receivedSerial);
                break;

            case NgEventCodes.Event_ClcFpgaDspMemoryCrcError:
                strErrMessage = string.Format(ResourceStrings.ClcMsg_ClcFpgaDspMemoryCrcError, receivedSerial);
                break;

            // An unknown CLC event code becomes a warning that includes the raw code and text.
            default:
                level = SeverityLevel.Warning;
                strErrMessage = string.Format(ResourceStrings.ClcMsg_UnknownMessage, message.MessageCode, receivedSerial, message.Message);
                break;
            }
            
            // The result is always NoEvent, so HandleGeneralMessage raises the event only because
            // of its level.
            return ZalsavioEventType.NoEvent;
        }

        /// <summary>
        /// Revert a 0-indexed device id (the jack of the TrxInformation message) into an encoded Serial Number.
        /// </summary>
        /// <param name="msg">NgEvtMatrixGeneralMessage with the encoded jack (DeviceId).</param>
        /// <param name="clcStatus">The last dynamic status of the CLC.</param>
        /// <param name="useConfiguredSerial">Whether the configured serial of the jack is used when the CLC reports none.</param>
        /// <returns></returns>
        private static string DecodeSerialNumberfromJackNumber(NgEvtMatrixGeneralMessage msg, ClcStatus clcStatus, bool useConfiguredSerial = false)
        {
            // Returned whenever no serial can be found for the jack.
            string UnknownDevice = ResourceStrings.UnknownTrxSn;

            // Without a stored dynamic status there is no transceiver table to look up.
            if ( clcStatus == null || clcStatus.LastNgRspGetClcDynamicStatus == null )
            {
                return UnknownDevice;
            }

            // Device ids 0 to 7 index the transceiver table; any larger value throws.
            if ( msg.DeviceId >= 8u )
            {
                throw new DacssExceptionInvalidValue( "Jack Number was larger than the maximum allowed JackNumber",
                                                      "Jack Numbers range from 0 to 8, and Device IDs 1 less (range 0-7). The Trx Information message had: " +
                                                      msg.DeviceId + " as its JackNumber listed.");
            }

            // The dynamic status lists one serial per jack, with the device id as the index.
            uint sn = clcStatus.LastNgRspGetClcDynamicStatus.Trxs[(int)msg.DeviceId];
            // A serial of 0 means no transceiver is reported on that jack, the same rule that
            // CountNumberOfProperTrxsInDwellingTrx uses.
            if ( sn == 0 )
            {
                if ( !useConfiguredSerial )
                {
                    return UnknownDevice;
                }

                // Has the user configured this Trx?
                var config = clcStatus.Clc.Trxs.FirstOrDefault( t => t.JackNumber == msg.DeviceId + 1 );

                if ( config == null ) return UnknownDevice;
                // A configured serial of 0 is treated as not configured.
                if ( config.Serial == 0 )
                {
                    return UnknownDevice;
                }
                sn = config.Serial;
            }

            // Known serials are formatted with the transceiver serial template.
            return string.Format(ResourceStrings.TrxWithSn , sn);
        }

        /// <summary>
        /// Requests the dynamic status of the CLC and waits for the response.
        /// </summary>
        private void QueryClcTransmitters( ClcStatus cs )
        {
            // Stays null when there is no CLC or device configuration, and then the wait below is
            // skipped.
            IAsyncResult compResult = null;
            if (cs != null) 
            {
                if (cs.MyDeviceConfig != null) 
                {
                    // Requests the CLC's dynamic status, which includes its transceiver serials.
                    MxCommandMessage msg = new NgCmdGetMatrixDynamicStatus( (byte)0 );

                    // The CLC travels with the request so the response callback can raise in-range
                    // events for it.
                    var callbackState =
                        new ClcStatusHolder { MyClcStatus = cs };

                    // DynamicStatusTrxCountingHandler is given as the response callback. It stores
                    // the response as the CLC's last dynamic status.
                    compResult = cs.MyDeviceConfig.AsyncProcessSendDispatch
                        (
                            msg,
                            0,
                            new MxResponseCallback( DynamicStatusTrxCountingHandler ),
                            callbackState
                        );
                }
            }

            // After sending the message, wait for the response before continuing.
            if ( compResult != null )
            {
                // Yields the rest of the time slice before blocking.
                Thread.Sleep(0);
                // WaitOne without a timeout blocks the processing thread until the request's
                // handle is signaled. The DecodeSerialNumberfromJackNumber call that follows in
                // HandleTrxGeneralMessage reads the stored dynamic status.
                compResult.AsyncWaitHandle.WaitOne();
            }
        }

        /// <summary>
        /// Saves the dynamic status of the CLC, and signals the implants as being in range if exactly
        /// one transceiver is connected.
        /// </summary>
        /// <param name="respMsg"></param>
        /// <param name="nativeClsCallbackState"></param>
        private void DynamicStatusTrxCountingHandler( MxResponseMessage respMsg, object nativeClsCallbackState )
        {
            // The holder carries the CLC that the request was sent for.
            var nativeClcStatusCallbackStruct = nativeClsCallbackState as ClcStatusHolder;

            var trxMessage = respMsg as NgRspGetMatrixDynamicStatus;

            // Responses of another type, or without a holder, are ignored.
            if ( trxMessage == null || nativeClcStatusCallbackStruct == null )
            {
                return;
            }

            // Save the message (and its information) for later code retrieval
            var clcStatusToUpdate = m_dacssStatus.FindClcStatusByConnectionId( trxMessage.ConnectionId );
            // The response is stored on the CLC found by its connection id, which may differ from
            // the holder's CLC.
            if ( clcStatusToUpdate != null )
            {
                clcStatusToUpdate.LastNgRspGetClcDynamicStatus = trxMessage;
            }

            // Counts the jacks that report a nonzero serial.
            var cntTrx = CountNumberOfProperTrxsInDwellingTrx( trxMessage.Trxs );
            // Only a count of exactly one raises in-range events. For example, a table with two
            // nonzero serials raises none.
            if ( cntTrx == 1 )
            {
                SignalImplantAssociatedWithTrxIsInRange( nativeClcStatusCallbackStruct.MyClcStatus, ResourceStrings.TrxConnectedMsg);
            }
        }

        /// <summary>
        /// Saves the dynamic status of the CLC, and broadcasts that no transceiver is
        /// connected to the CLC when none is left.
        /// </summary>
        private void TrxEventDisconnectHandler( MxResponseMessage respMsg, object nativeClsCallbackState )
        {
            // Same callback state as the request in HandleTrxGeneralMessage.
            var nativeClcStatusCallbackStruct = nativeClsCallbackState as ClcStatusHolder;

            var trxMessage = respMsg as NgRspGetMatrixDynamicStatus;
            // Responses of another type, or without a holder, are ignored.
            if ( trxMessage == null || nativeClcStatusCallbackStruct == null ) return;

            // Save the message (and its information) for later code retrieval
            var clcStatusToUpdate = m_dacssStatus.FindClcStatusByConnectionId( trxMessage.ConnectionId );
            // Unlike the counting handler, an unknown connection here is logged and throws.
            if (clcStatusToUpdate == null)
            {
                SystemLogger.Instance.LogError(ResourceStrings.ClcStatus_NullConnectionId, trxMessage.ConnectionId);
                throw new DacssExceptionNullValue( ResourceStrings.CLCNullValue );
            }

            // The response is stored before the count, so later serial lookups see it.
            clcStatusToUpdate.LastNgRspGetClcDynamicStatus = trxMessage;

            // While any transceiver still reports a nonzero serial, nothing is broadcast.
            if ( CountNumberOfProperTrxsInDwellingTrx( trxMessage.Trxs ) > 0 )
            {
                return;
            }

            // Send explanatory message that CLC isn't connected to any Trx.
            DacssCommunicationsStatusMessage m = new DacssCommunicationsStatusMessage
            (
                2u,
                (int)DacssCommStatusCodes.DCSM_MXIC_TX_Uninstalled,
                clcStatusToUpdate.Clc.Name,
                String.Format( ResourceStrings.ClcMsg_CannotConnect, clcStatusToUpdate.Clc.Name ),
                false
            );
            // The broadcast carries the TX_Uninstalled code. The non-implant branch of
            // HandleDacssCommsStatus handles that code by reporting the CLC's implants as out of
            // range.
            m_transformController.TransformerIncomingBroadcast( m );
        }

        /// <summary>
        /// Count the number of connected Trxs (non zero serial numbers).
        /// </summary>
        /// <param name="transceivers"></param>
        /// <returns></returns>
        private static int CountNumberOfProperTrxsInDwellingTrx( IEnumerable<uint> transceivers )
        {
            // Counts nonzero serials. For example, { 0, 7, 0, 9 } gives 2.
            return transceivers.Count( t => t != 0 );
        }

        /// <summary>
        /// Handle a general message from an Implant, parsing all of the information
        /// out of the message, and attaching it to the ImplantStatus object.
        /// </summary>
        /// <param name="message">The generic event message itself.</param>
        /// <param name="level">The Severity Level of the message.</param>
        /// <param name="strErrMessage">The string associated with the message.</param>
        /// <param name="modeCompatTempHold">The power mode of the implant, if known.</param>
        /// <returns>The ZalsavioEvent type associated with the message.</returns>
        private ZalsavioEventType HandleImplantGeneralMessage( NgEvtMatrixGeneralMessage message, 
            out SeverityLevel level, out string strErrMessage, out PowerMode? modeCompatTempHold)
        {
            // The defaults are no event type and Information level; each case below may override
            // them.
            var type = ZalsavioEventType.NoEvent;
            level = SeverityLevel.Information;
            // An unknown implant is only logged. The cases below skip state changes but still
            // build a message.
            var implantStatus = m_dacssStatus.FindImplant( message.DeviceId );
            if ( implantStatus == null )
            {
                SystemLogger.Instance.LogInfo(ResourceStrings.ClcMsg_NoStatus,message.DeviceId, m_haveHwControl);
            }

            // Stays null unless a case knows the power mode to attach to the event.
            modeCompatTempHold = null;
            switch ( message.MessageCode )
            {
            case NgEventCodes.Event_ImplantReset:
                // A reset marks the implant disconnected and raises an acquisition status warning.
                if ( implantStatus != null ) implantStatus.SourceConnected = false;
                type = ZalsavioEventType.AcquisitionStatus;
                level = SeverityLevel.Warning;
                strErrMessage = ResourceStrings.ClcMsg_ImplantReset;
                break;

            case NgEventCodes.Event_ImplantError:
                level = SeverityLevel.Error;
                strErrMessage = ResourceStrings.ClcMsg_ImplantError;
                break;

            case NgEventCodes.Event_ImplantJoined:
                // A join marks the implant connected, moves it from Off to Standby, and reports
                // its current mode.
                if ( implantStatus != null )
                {
                    implantStatus.SourceConnected = true;
                    if ( implantStatus.CurrentPowerMode == PowerMode.PowerModeOff )
                    {
                        SystemLogger.Instance.LogInfo(ResourceStrings.ClcMsg_ImplantRejoinedButWasOff, implantStatus.Implant.Name);
                        implantStatus.CurrentPowerMode = PowerMode.PowerModeStandby;
                    }

                    modeCompatTempHold = implantStatus.CurrentPowerMode;
                }

                type = ZalsavioEventType.ConnectivityToRfSystem;
                strErrMessage = ResourceStrings.ClcMsg_ImplantJoined;
                break;

            case NgEventCodes.Event_ImplantDataStreamLost:
                // A lost stream marks the implant disconnected.
                if ( implantStatus != null ) implantStatus.SourceConnected = false;
                type = ZalsavioEventType.AcquisitionStatus;
                strErrMessage = ResourceStrings.ClcMsg_ImplantDataStreamLost;
                break;

            case NgEventCodes.Event_ImplantAddedToAcceptList:
                // Being added to the accept list marks the implant connected and reports its
                // current mode.
                if ( implantStatus != null )
                {
                    implantStatus.SourceConnected = true;
                    modeCompatTempHold = implantStatus.CurrentPowerMode;
                }

                type = ZalsavioEventType.ConnectivityToRfSystem;
                strErrMessage = ResourceStrings.ClcMsg_ImplantAddedToAcceptList;
                break;

            case NgEventCodes.Event_TDMACapacityExceeded:
                strErrMessage = ResourceStrings.ClcMsg_TDMACapacityExceeded;
                break;

            case NgEventCodes.Event_ImplantNotInRange:
                strErrMessage = ResourceStrings.ClcMsg_ImplantNotOnAcceptList;
                break;

            case NgEventCodes.Event_ImplantRemovedFromTDMA:
                strErrMessage = ResourceStrings.ClcMsg_ImplantRemovedFromTdma;
                level = SeverityLevel.Error;
                break;

            case NgEventCodes.Event_ImplantDataStreamFound:
                // A found stream marks the implant connected and sets it to Low or High power,
                // depending on the power level last requested through SetSampling.
                if ( implantStatus != null )
                {
                    implantStatus.SourceConnected = true;
                    SystemLogger.Instance.LogInfo(ResourceStrings.ClcMsg_ImplantDataStreamFoundHuh, implantStatus.Implant.Name);
                    implantStatus.CurrentPowerMode = implantStatus.InPowerLowMode ? PowerMode.PowerModeLow : PowerMode.PowerModeHigh;
                    modeCompatTempHold = implantStatus.CurrentPowerMode;
                }

                type = ZalsavioEventType.ConnectivityToRfSystem;
                strErrMessage = ResourceStrings.ClcMsg_ImplantDataStreamFound;
                break;

            case NgEventCodes.Event_ImplantConfigurationSucceeded:
                // A successful configuration marks the implant connected and reports its current
                // mode.
                if ( implantStatus != null )
                {
                    implantStatus.SourceConnected = true;
                    modeCompatTempHold = implantStatus.CurrentPowerMode;
                }
                type = ZalsavioEventType.ConnectivityToRfSystem;
                strErrMessage = ResourceStrings.ClcMsg_ImplantConfigSucceeded;
                break;

            case NgEventCodes.Event_ImplantConfigurationFailed:
                // A failed configuration marks the implant disconnected and raises an acquisition
                // status warning.
                if (implantStatus != null)
                {
                    implantStatus.SourceConnected = false;
                }

                type = ZalsavioEventType.AcquisitionStatus;
                level = SeverityLevel.Warning;
                strErrMessage = ResourceStrings.ClcMsg_ImplantConfigFailed;
                break;

            case NgEventCodes.Event_ImplantModeChangeFailed:
                type = ZalsavioEventType.OperatingState;
                level = SeverityLevel.Warning;

                strErrMessage = ResourceStrings.ClcMsg_ImplantModeChangeFailed;
                break;

            case NgEventCodes.Event_ImplantMagnetSwipeDetected:
                // A magnet swipe turns the implant off and stops the CLC's time status watchdog
                // with the argument false.
                if ( implantStatus != null )
                {
                    SystemLogger.Instance.LogInfo(ResourceStrings.ClcMsg_ImplantSweptMagneticReed, implantStatus.Implant.Name );
                    implantStatus.CurrentPowerMode = PowerMode.PowerModeOff;
                    implantStatus.ClcStatus.MyDeviceConfig.StopNtpStatusWatchdog( false );

                    modeCompatTempHold = PowerMode.PowerModeOff;
                }

                strErrMessage = ResourceStrings.ClcMsg_ImplantMagnetSwipeDetected;
                type = ZalsavioEventType.OperatingStateMagneticReed;
                level = SeverityLevel.Warning;
                break;

            case NgEventCodes.Event_ImplantNoDataForEnabledChannel:
                strErrMessage = ResourceStrings.ClcMsg_NoDataFromActiveImplant;
                break;

            case NgEventCodes.Event_ImplantDataForUnknownJoinedImplantReceived:
                strErrMessage = ResourceStrings.ClcMsg_ReceivedDataForUnknownImplant;
                break;

            case NgEventCodes.Event_ImplantNotEnoughDataForChannel:
                strErrMessage = ResourceStrings.ClcMsg_NotEnoughDataForImplantChannel;
                break;

            // Both CRC events use the same message text.
            case NgEventCodes.Event_ImplantBadActivePacketCRC:
                strErrMessage = ResourceStrings.ClcMsg_BadImplantHeaderCrc;
                break;

            case NgEventCodes.Event_ImplantBadPacketCRC:
                strErrMessage = ResourceStrings.ClcMsg_BadImplantHeaderCrc;
                break;

            case NgEventCodes.Event_ImplantDidNotSendSampledDataForEnabledChannelViaRF:
                strErrMessage = ResourceStrings.ClcMsg_ImplantDidNotSendDataFromEnabledChannel;
                break;

            case NgEventCodes.Event_ImplantSentDataForADisabledChannel:
                strErrMessage = ResourceStrings.ClcMsg_ImplantSentDataForADisabledChannel;
                break;

            case NgEventCodes.Event_ImplantTransitionedToPowerModeOff:
                // Power off sets the mode and stops the watchdog. The Off mode is reported even
                // for an unknown implant, but HandleGeneralMessage attaches it only when the
                // implant is found.
                if ( implantStatus != null )
                {
                    SystemLogger.Instance.LogInfo(ResourceStrings.ClcMsg_ImplantModeChangeOffSetPowerSOff, implantStatus.Implant.Name );
                    implantStatus.CurrentPowerMode = PowerMode.PowerModeOff;
                    implantStatus.ClcStatus.MyDeviceConfig.StopNtpStatusWatchdog( false );
                }

                modeCompatTempHold = PowerMode.PowerModeOff;

                strErrMessage = ResourceStrings.ClcMsg_ImplantModeChangeOff;
                type = ZalsavioEventType.ImplantPowerModes;
                level = SeverityLevel.Information;
                break;

            case NgEventCodes.Event_ImplantTransitionedToPowerModeSleep:
                // Sleep is recorded as PowerModeNormal, the same pairing that SetSampling uses
                // when it maps PowerModeNormal to ImplantModes.Sleep.
                if ( implantStatus != null )
                {
                    implantStatus.CurrentPowerMode = PowerMode.PowerModeNormal;
                    implantStatus.ClcStatus.MyDeviceConfig.StopNtpStatusWatchdog( false );
                }

                modeCompatTempHold = PowerMode.PowerModeNormal;

                strErrMessage = ResourceStrings.ClcMsg_ImplantModeChangeSleep;
                type = ZalsavioEventType.ImplantPowerModes;
                SystemLogger.Instance.LogInfo(ResourceStrings.ClcMsg_ImplantModeChangeSleepSet, message.DeviceId);
                break;

            case NgEventCodes.Event_ImplantTransitionedToPowerModeStandby:
                // Standby sets the mode and stops the watchdog.
                if ( implantStatus != null )
                {
                    SystemLogger.Instance.LogInfo(ResourceStrings.ClcMsg_ImplantModeChangeStandbySetToStandby, implantStatus.Implant.Name );
                    implantStatus.CurrentPowerMode = PowerMode.PowerModeStandby;
                    implantStatus.ClcStatus.MyDeviceConfig.StopNtpStatusWatchdog( false );
                }

                modeCompatTempHold = PowerMode.PowerModeStandby;

                strErrMessage = ResourceStrings.ClcMsg_ImplantModeChangeStandby;
                type = ZalsavioEventType.ImplantPowerModes;
                break;

            case NgEventCodes.Event_ImplantTransitionedToPowerModeActive:
                // Active defaults to High and becomes Low when the implant was started in
                // low-power mode.
                modeCompatTempHold = PowerMode.PowerModeHigh;

                if ( implantStatus != null )
                {
                    SystemLogger.Instance.LogInfo(ResourceStrings.ClcMsg_ImplantModeChangeAlsoDetected, implantStatus.Implant.Name );
                    if ( implantStatus.InPowerLowMode )
                    {
                        modeCompatTempHold = PowerMode.PowerModeLow;
                    }
                    implantStatus.CurrentPowerMode = modeCompatTempHold.Value;
                    // Entering Active starts the CLC's time status watchdog.
                    implantStatus.ClcStatus.MyDeviceConfig.StartNtpStatusWatchdog();
                    // A pending end mode is queued again on the CLC's device configuration once
                    // the implant is active.
                    if ( implantStatus.EndDesiredImplantMode != null )
                    {
                        implantStatus.ClcStatus.MyDeviceConfig.QueueSetImplantMode
                            ( implantStatus.EndDesiredImplantMode );
                    }
                }

                strErrMessage = ResourceStrings.ClcMsg_ImplantModeChangeActive;
                type = ZalsavioEventType.ImplantPowerModes;
                break;

            case NgEventCodes.Event_ImplantRxData:
                strErrMessage = ResourceStrings.ClcMsg_ReceivedDataForNonActiveImplant;
                break;

            case NgEventCodes.Event_ImplantNonLiveDataOnChannelsWithDependentAndLiveFullRate:
                strErrMessage = ResourceStrings.ClcMsg_ChannelDependencyCalculationsSkipped;
                level = SeverityLevel.Error;
                break;

            case NgEventCodes.Event_ImplantOutOfRangeWarning:
                // Leaving RF range clears ImplantInRange and raises an acquisition status event.
                if ( implantStatus != null )
                {
                    SystemLogger.Instance.LogInfo(ResourceStrings.ClcMsg_ImplantOutOfRange, implantStatus.Implant.Name );
                    implantStatus.ImplantInRange = false;
                }

                strErrMessage = ResourceStrings.ClcMsg_ImplantLeftRFRange;
                type = ZalsavioEventType.AcquisitionStatus;
                break;

            case NgEventCodes.Event_ImplantInRangeWarning:
                // Returning to RF range sets ImplantInRange and reports the current mode with a
                // connectivity event.
                if ( implantStatus != null )
                {
                    SystemLogger.Instance.LogInfo(ResourceStrings.ClcMsg_ImplantInRange, implantStatus.Implant.Name );
                    implantStatus.ImplantInRange = true;
                    modeCompatTempHold = implantStatus.CurrentPowerMode;
                } 
                strErrMessage = ResourceStrings.ClcMsg_ImplantReenteredRFRange;
                type = ZalsavioEventType.ConnectivityToRfSystem;
                break;

            // An unknown implant event code becomes a warning that includes the raw code and text.
            default:
                level = SeverityLevel.Warning;
                strErrMessage = string.Format(ResourceStrings.UnknownImplantMessage, message.MessageCode, message.Message);
                break;
            }

            return type;
        }

        /// <summary>
        /// Extract information from a transceiver general message and act accordingly towards
        /// the transceiver state of the CLC.
        /// </summary> 
        /// <param name="message">The event message to process.</param>
        /// <param name="clcStatus">The CLC the transceiver is connected to.</param>
        /// <param name="level">The Severity Level extracted from the event message.</param>
        /// <param name="strErrMessage">The error message.</param>
        /// <returns>ZalsavioEventType object.</returns>
        private ZalsavioEventType HandleTrxGeneralMessage
            ( 
                NgEvtMatrixGeneralMessage message, 
                ClcStatus clcStatus, 
                out SeverityLevel level ,
                out string strErrMessage
            )
        {
            // Device ids are zero based, jack numbers one based.
            string jackNumber = string.Format( "Jack {0}", message.DeviceId + 1u );

            // User visible "Network Name"
            string matrixName = ResourceStrings.ClcMsg_Unknown;
            // The configured CLC name is preferred. Otherwise the controller's connection table
            // supplies a friendly name, or the unknown placeholder stays.
            if ( clcStatus != null && clcStatus.Clc != null )
            {
                matrixName = clcStatus.Clc.Name;
            }
            else if ( m_transformController != null )
            {
                DeviceDescription deviceDesc;
                if ( m_transformController.ConnectionIdDict.TryGetValue( message.ConnectionId, out deviceDesc ) && deviceDesc != null )
                {
                    matrixName = deviceDesc.FriendlyName;
                }
            }

            switch (message.MessageCode)
            {
            // Transceiver events that call QueryClcTransmitters block the processing thread until
            // the status request completes, so the serial lookup that follows reads the stored
            // status.
            case NgEventCodes.Event_TrxReset:
                level = SeverityLevel.Warning;
                QueryClcTransmitters( clcStatus );
                string resetSn = DecodeSerialNumberfromJackNumber( message, clcStatus, false );
                strErrMessage = string.Format(ResourceStrings.ClcMsg_TrxReset, resetSn, jackNumber, matrixName);
                break;

            case NgEventCodes.Event_TrxError:
                level = SeverityLevel.Warning;
                QueryClcTransmitters( clcStatus );
                string errorSn = DecodeSerialNumberfromJackNumber( message, clcStatus, false );
                strErrMessage = string.Format(ResourceStrings.ClcMsg_TrxError, errorSn, jackNumber, matrixName);
                break;

            case NgEventCodes.Event_TrxResponding:
                // The message text is parsed as a SeverityLevel name, and TryParse also accepts
                // numeric text. If parsing fails, the level is Information.
                if ( Enum.TryParse( message.Message, out level ) ) 
                {
                    SystemLogger.Instance.LogInfo(ResourceStrings.ClcMsg_RetrivedSeverityNotRecognized, ( (TruEvtMxGenMsgCodes)message.MessageCode ), level );
                }
                else
                {
                    level = SeverityLevel.Information;
                }

                QueryClcTransmitters( clcStatus ); 

                string connectedSn = DecodeSerialNumberfromJackNumber( message, clcStatus, false );
                strErrMessage = string.Format(ResourceStrings.ClcMsg_TrxConnected, connectedSn, jackNumber, matrixName);
                break;

            case NgEventCodes.Event_TrxErrorNotResponding:
                level = SeverityLevel.Error;

                // The configured serial is used as a fallback when the status reports none for
                // this jack.
                string offTrx = DecodeSerialNumberfromJackNumber( message, clcStatus, true );

                strErrMessage = string.Format(ResourceStrings.ClcMsg_TrxDisconnected, offTrx, jackNumber, matrixName);

                // Request the dynamic status; the response tells whether any transceiver is left.
                if ( clcStatus != null && clcStatus.MyDeviceConfig != null )
                {
                    MxCommandMessage msg = new NgCmdGetMatrixDynamicStatus( (byte)0 );

                    var callbackState =
                        new ClcStatusHolder { MyClcStatus = clcStatus };

                    clcStatus.MyDeviceConfig.AsyncProcessSendDispatch
                        (
                            msg,
                            0,
                            new MxResponseCallback( TrxEventDisconnectHandler ),
                            callbackState
                        );
                }
                break;

            case NgEventCodes.Event_TrxWrongRegion:
                level = SeverityLevel.Error;
                // A region mismatch is reported at error level after the status refresh.
                QueryClcTransmitters( clcStatus );

                string wrong = DecodeSerialNumberfromJackNumber( message, clcStatus, false );

                strErrMessage = string.Format(ResourceStrings.ClcMsg_TrxWrongRegion, wrong, jackNumber, matrixName);
                break;
           
            // An unknown transceiver event code becomes a warning that includes the raw code, jack
            // and text.
            default:
                level = SeverityLevel.Warning;
                string notReal = DecodeSerialNumberfromJackNumber( message, clcStatus, false );

                strErrMessage = string.Format( ResourceStrings.UnknownTrxMessage, message.MessageCode, notReal, jackNumber, message.Message, matrixName );
                break;
            }
            // The result is always NoEvent, so the event depends on the level check in
            // HandleGeneralMessage.
            return ZalsavioEventType.NoEvent;
        }

        /// <summary>
        /// Handle Transmitter Information Message
        /// </summary>
        /// <param name="msg">Cast message containing the post status.</param>
        private void HandleTransmitterInformation( NgRspGetTrxInformation msg )
        {
            // Failed responses and a zero power-on self-test status produce no events.
            if ( ( msg == null ) || ( msg.ErrorCode != 0 ) || ( msg.PostStatus == 0 ) )
            {
                return;
            }

            int cnt = 0;
            // A working copy of the status; each known bit is cleared from it, so whatever remains
            // is unknown.
            byte postStatus = msg.PostStatus;

            // Every defined mask value is tried in turn, so each set known bit raises its own
            // event.
            foreach ( TrxPostErrorMasks m in Enum.GetValues( typeof( TrxPostErrorMasks ) ) )
            {
                if ( m != 0 )
                {
                    if ((msg.PostStatus & (byte)m) != 0)
                    {
                        int zalsavioId = TruSenseError.Instance.MapTrxPostError((int)m);
                        string strErrMessage = string.Format(ResourceStrings.TrxPostError, m);

                        string strDebug = null;
                        // Only the first event carries the field dump in its debug text.
                        if (cnt == 0)
                        {
                            strDebug = szDebugExceptionDual(strErrMessage, msg.DumpFields());
                        }

                        HandleErrorEvent
                            (
                                zalsavioId,
                                strErrMessage,
                                strDebug
                            );

                        cnt++;
                        // For example, with masks 0x01 and 0x04 defined and a status of 0x0D, two
                        // events are raised and 0x08 is left for the unknown report below.
                        postStatus = (byte)( postStatus & ~(byte)m );
                    }
                }
            }
            if (postStatus != 0)
            {
                string strErrMessage = string.Format(ResourceStrings.UnknownTrxPostError, postStatus);

                string strDebug = null;
                if (cnt == 0)
                {
                    strDebug = szDebugExceptionDual(strErrMessage, msg.DumpFields());
                }

                // Bits no mask covers are reported once, using the last id of the transceiver
                // range.
                int zalsavioId = TruSenseError.Instance.GetRange( ResourceStrings.TransceiverRange ).End;
                HandleErrorEvent
                    (
                        zalsavioId,
                        strErrMessage,
                        strDebug
                    );
            }
        }

        /// <summary>
        /// Handle ImplantInformation Message
        /// </summary>
        /// <param name="getImplantInfo">Cast message containing data.</param>
        private void HandleImplantInformation( NgRspGetImplantInformation getImplantInfo)
        {
            // Failed responses produce no events.
            if ( ( getImplantInfo == null ) ||
                 ( getImplantInfo.ErrorCode != 0 ) )
            {
                return;
            }

            ImplantStatus implantStatus = m_dacssStatus.FindImplant( getImplantInfo.ImplantId );
            // Information for an unknown implant is dropped.
            if (implantStatus == null) return;

            // The latest response is kept on the implant status, even when its self-test result is
            // zero.
            implantStatus.LastImplantInformation = getImplantInfo;

            SystemLogger.Instance.LogInfo(ResourceStrings.ImplantResetCountNotification,
                getImplantInfo.ImplantId,
                implantStatus.Implant.Name,
                getImplantInfo.ResetCount);

            // A nonzero self-test code is classified. Information codes are only logged, error and
            // break codes raise error events, and other classes do nothing.
            if ( getImplantInfo.ImplantPost != 0 )
            {
                ImplantPostCodeClassifications cls = NgDefUtil.ImplantPostCodeClsification( getImplantInfo.ImplantPost );

                string strErrMessage = string.Format(ResourceStrings.ImplantPostError, getImplantInfo.ImplantPost);
                int zalsavioId = TruSenseError.Instance.MapImplantPostError( (int)getImplantInfo.ImplantPost );

                switch ( cls )
                {
                case ImplantPostCodeClassifications.IMPLANT_POST_CLS_INFORMATION:
                    SystemLogger.Instance.LogInfo(strErrMessage);
                    break;

                case ImplantPostCodeClassifications.IMPLANT_POST_CLS_ERROR:
                case ImplantPostCodeClassifications.IMPLANT_POST_CLS_BREAK:
                    HandleErrorEvent
                    (
                        zalsavioId,
                        strErrMessage,
                        szDebugExceptionDual(strErrMessage, getImplantInfo.DumpFields()),
                        getImplantInfo.ImplantId
                    );

                    break;
                }
            }
        }

        /// <summary>
        /// Handle TruSense version of the DacssDisconnect Method.
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="clcStatus"></param>
        private void HandleDacssDisconnect( DacssRspDisconnect msg, ClcStatus clcStatus )
        {
            // A null message throws, and ProcessItem's catch logs it.
            if ( msg == null )
            {
                throw new DacssExceptionNullValue( ResourceStrings.DisconnectMxRawItem_NullContext );
            }

            if ( msg.ErrorCode != 0 )
            {
                // Failed disconnect responses are ignored.
                return;
            }

            // The device configuration handoff runs on a thread pool thread. It can therefore run
            // after or during the events raised below.
            ThreadPool.QueueUserWorkItem( DoDisconnectMxRawItem, msg);

            string strErrMessage = string.Format(ResourceStrings.DacssClc_Disconnect, msg.UserContextObject);
            uint matrixId = msg.MatrixId;

            if ( clcStatus != null )
            {
                // The error event is raised only if any implant of the CLC is active.
                if ( clcStatus.AreAnyImplantsActive() )
                {
                    HandleEvent
                    (
                        15221,
                        ZalsavioEventType.NoEvent,
                        SeverityLevel.Error,
                        strErrMessage,
                        null,
                        null,
                        null,
                        matrixId
                    );
                }
            }

            // Connected, in-range implants are reported as out of range even when none are active.
            // A null CLC produces nothing.
            SignalImplantAssociatedWithTrxIsOutOfRange( clcStatus,
                                                        ResourceStrings.Implant_DisconnectBecauseOfClcDisconnect);
        }

        /// <summary>
        /// Passes the disconnected message to the device configuration of the CLC.
        /// </summary>
        /// <param name="context"></param>
        private void DoDisconnectMxRawItem( object context )
        {
            // Runs on a thread pool thread, so an exception thrown here does not pass through
            // ProcessItem's catch.
            var dacssMsg = context as DacssRspDisconnect;
            if ( dacssMsg == null )
            {
                throw new DacssExceptionNullValue( ResourceStrings.DisconnectMxRawItem_NullContext );
            }

            ClcStatus targetClcStatus = null;
            if ( m_dacssStatus != null && m_dacssStatus.Clcs != null )
            {
                // The CLC is matched by its serial against MatrixId, not by connection id.
                targetClcStatus = m_dacssStatus.Clcs.Find( item => item.Clc != null && item.Clc.Serial == dacssMsg.MatrixId );
            }         

            if (targetClcStatus != null)
            {
                if (targetClcStatus.MyDeviceConfig != null)
                {
                    // The device configuration of the matched CLC receives the disconnect
                    // response.
                    targetClcStatus.MyDeviceConfig.DisconnectedMessageReceived(dacssMsg);
                }
                else
                {
                    SystemLogger.Instance.LogError(ResourceStrings.ClcStatus_NoClcStatus, dacssMsg.ConnectionId );
                }
            }
            else
            {
                SystemLogger.Instance.LogError(ResourceStrings.ClcDisconnectMessage_NoClcStatus, dacssMsg.ConnectionId);
            }
        }

        /// <summary>
        /// Handle TruSense version of the DacssConnect Method.
        /// </summary>
        private void HandleDacssConnect( DacssRspConnect msg, ClcStatus clcStatus )
        {
            // A null message throws, and ProcessItem's catch logs it.
            if ( msg == null )
            {
                throw new DacssExceptionNullValue( ResourceStrings.DisconnectMxRawItem_NullContext );
            }

            // Only a successful connection with no error code is handled.
            if ( !msg.ConnectionMade || ( msg.ErrorCode != 0 ) )
            {
                return;
            }

            string strErrMessage = string.Format(ResourceStrings.DacssClc_Connect, msg.UserContextObject);
            uint matrixId = msg.MatrixId;

            if ( clcStatus != null )
            {
                // The information event is raised only if any implant of the CLC is active.
                if ( clcStatus.AreAnyImplantsActive() )
                {
                    HandleEvent
                    (
                        15220,
                        ZalsavioEventType.NoEvent,
                        SeverityLevel.Information,
                        strErrMessage,
                        null,
                        null,
                        null,
                        matrixId
                    );
                }
            }

            // Implants that are connected and already marked in range are reported with a
            // connectivity event.
            SignalImplantAssociatedWithTrxIsInRange( clcStatus, ResourceStrings.Implant_ConnectBecauseOfClcConnect );
        }

        /// <summary>
        /// Handle TruSense version of the DacssCommunications Method.
        /// </summary>
        /// <param name="msg"></param>
        private void HandleDacssCommsStatus( DacssCommunicationsStatusMessage msg )
        {
            // A null message throws, and ProcessItem's catch logs it.
            if ( msg == null )
            {
                throw new DacssExceptionNullValue( ResourceStrings.DisconnectMxRawItem_NullContext );
            }

            // Determine if any device default behaviors are to be changed by the status message.
            DacssCommStatusCodes code = (DacssCommStatusCodes)msg.MessageCode;

            // Implant-specific messages carry the implant serial as text in ContextIdentifier.
            if ( msg.ImplantSpecific )
            {
                // Convert Id to something we can use below.
                int? implantId = null;

                int implantSerial;
                ImplantStatus implant = null;
                // Text that is not a number leaves both the id and the implant null.
                if ( Int32.TryParse( msg.ContextIdentifier, out implantSerial) )
                {
                    implantId = implantSerial;
                    implant = m_dacssStatus.FindImplant( (uint)implantId.Value );
                }

                // A delivery failure for an unknown implant becomes a warning, not an exception.
                if ( ( implant == null ) && code == DacssCommStatusCodes.DCSM_MXIC_DaemonToClcDelivery_Failure )
                {
                    HandleEvent
                    (
                        msg.MessageCode,
                        ZalsavioEventType.NoEvent,
                        SeverityLevel.Warning,
                        msg.Message,
                        null,
                        implantId
                    );
                    return;
                }

                if ( implant == null )
                {
                    // Any other code for an unknown implant throws, and ProcessItem's catch logs
                    // it.
                    throw new DacssExceptionNullValue(string.Format( ResourceStrings.Dacss_CannotFindImplantStatus, implantId));
                }

                // To protect against transport input contention
                lock (implant.SynchRoot)
                {
                    // Runs under the same lock as the data path in HandleImplantSensorData, so
                    // connection state does not change in the middle of a packet.
                    switch (code)
                    {
                    case DacssCommStatusCodes.DCSM_DaemonDisconnected:
                        HandleErrorEvent
                        (
                            msg.MessageCode,
                            msg.Message
                        );
                        break;

                    case DacssCommStatusCodes.DCSM_MXIC_NegotiationFailed:
                    case DacssCommStatusCodes.DCSM_MXIC_DaemonToClcDelivery_Failure:
                        HandleEvent
                        (
                            msg.MessageCode,
                            ZalsavioEventType.NoEvent,
                            SeverityLevel.Warning,
                            msg.Message,
                            null,
                            implantId
                        );
                        break;

                    case DacssCommStatusCodes.DCSM_MXIC_MatrixConnected:
                        // Repeats are suppressed through LastCommStatusCode. Two MatrixConnected
                        // messages in a row raise one event and set SourceConnected once.
                        if (implant.LastCommStatusCode != code)
                        {
                            implant.SourceConnected = true;
                            implant.LastCommStatusCode = code;
                            HandleEvent
                            (
                                msg.MessageCode,
                                ZalsavioEventType.ConnectivityToRfSystem,
                                SeverityLevel.Information,
                                msg.Message,
                                szDebugExceptionDual( msg.Message, code.ToString() ),
                                implantId,
                                new PowerModeAuxArg( implant.CurrentPowerMode )
                            );
                        }
                        break;

                    case DacssCommStatusCodes.DCSM_MXIC_MatrixInRange:
                    case DacssCommStatusCodes.DCSM_MXIC_ImplantNRange:
                    case DacssCommStatusCodes.DCSM_MXIC_MatrixNotConnected:
                        // These codes mark the implant disconnected and raise an acquisition
                        // status event, again only when the code changes.
                        if (implant.LastCommStatusCode != code)
                        {
                            implant.SourceConnected = false;
                            implant.LastCommStatusCode = code;
                            HandleEvent
                            (
                                msg.MessageCode,
                                ZalsavioEventType.AcquisitionStatus,
                                SeverityLevel.Information,
                                msg.Message,
                                szDebugExceptionDual( msg.Message, code.ToString() ),
                                implantId,
                                new PowerModeAuxArg( implant.CurrentPowerMode )
                            );
                        }
                        break;

                    // Only the code is recorded, which means a later MatrixConnected counts as a
                    // change and raises its event again.
                    case DacssCommStatusCodes.DCSM_MXIC_MatrixRunning:
                        implant.LastCommStatusCode = code;
                        break;

                    case DacssCommStatusCodes.DCSM_MXIC_MatrixStopped:
                        implant.LastCommStatusCode = code;
                        break;

                    case DacssCommStatusCodes.DCSM_DaemonConnected:
                    case DacssCommStatusCodes.DCSM_CommOpened:
                    case DacssCommStatusCodes.DCSM_CommClosed:
                    case DacssCommStatusCodes.DCSM_ExceededRetries:
                    case DacssCommStatusCodes.DCSM_MXIC_ConprotClcConnected:
                    case DacssCommStatusCodes.DCSM_MXIC_ConprotClcDisconnected:
                    case DacssCommStatusCodes.DCSM_MXIC_ImplantConnected:
                    case DacssCommStatusCodes.DCSM_MXIC_ImplantDisconnected:
                    case DacssCommStatusCodes.DCSM_MXIC_ManualShutdownCmd:
                        // These codes need no action.
                        break;

                    default:
                        // Unlisted codes are logged as unhandled cases, not thrown.
                        SystemLogger.Instance.LogError( new DacssExceptionUnhandledCase( ResourceStrings.DacssCommStatusCodes_Unhandled,
                                                                                         code) );
                        break;
                    }
                }
            }
            else
            {
                // Messages that are not implant-specific: a manual shutdown becomes an error
                // event.
                if (code == DacssCommStatusCodes.DCSM_MXIC_ManualShutdownCmd)
                {
                    HandleErrorEvent
                    (
                        msg.MessageCode,
                        msg.Message
                    );
                }
                else if (code == DacssCommStatusCodes.DCSM_MXIC_TX_Uninstalled)
                {
                    // The CLC is found by name in ContextIdentifier, and one that cannot be found
                    // throws.
                    ClcStatus clc = m_dacssStatus.Clcs.Find(c => c.Clc.Name == msg.ContextIdentifier);
                    if (clc == null)
                    {
                        throw new DacssExceptionNullValue( ResourceStrings.CLCNullValue);
                    }

                    HandleErrorEvent(
                        0,
                        String.Format( ResourceStrings.TrxNotConnectedToClc, clc.Clc.Name )
                    );

                    // The CLC's connected, in-range implants are reported as out of range because
                    // its last transceiver is gone.
                    SignalImplantAssociatedWithTrxIsOutOfRange( clc, ResourceStrings.LastTrxDisconnectedMsg);
                }
                else
                {
                    // Any other code becomes a warning event.
                    HandleEvent(msg.MessageCode, ZalsavioEventType.NoEvent, SeverityLevel.Warning, msg.Message);
                }
            }
        }

        /// <summary>
        /// General Purpose Message Handler for DACSS Event messages received from a CLC device.
        /// </summary>
        /// <param name="message">The Event Message to process.</param>
        private void HandleDacssGeneralMessage( DacssEvtGeneralMessage message)
        {
            // A null message throws, and ProcessItem's catch logs it.
            if ( message == null )
            {
                throw new DacssExceptionNullValue( ResourceStrings.DisconnectMxRawItem_NullContext );
            }

            DacssEvtGeneralMessageCode resolved = (DacssEvtGeneralMessageCode)message.MessageCode;

            // Only these three codes get past this switch; all others return without an event.
            switch ( resolved )
            {
            case DacssEvtGeneralMessageCode.ReleaseHwControl:
            case DacssEvtGeneralMessageCode.RegainHwControl:
            case DacssEvtGeneralMessageCode.DomAlertMatrixResetInformation:
                break;

            default:
                return;
            }

            // Determine the ClcStatus object with the matching identifier information in its
            // configuration with the information in the incoming message.  If the network has changed, for
            // example, these may not match any more and will be a null reference.
            ClcStatus clcStatus = m_dacssStatus.Clcs.FirstOrDefault
                                    ( mx => ( mx.Model == message.MatrixModel ) &&
                                             ( mx.Serial == message.MatrixSerial ) );

            // If no configured CLC matches both model and serial, nothing happens.
            if ( clcStatus == null )
            {
                return;
            }

            switch ( resolved )
            {
            case DacssEvtGeneralMessageCode.RegainHwControl:
                // Regaining control raises an event only when the CLC was unsynchronized, so
                // repeated regains are silent.
                if ( clcStatus.SynchronizationStatus == MatrixSynchronizationStatus.Unsynchronized )
                {
                    clcStatus.SynchronizationStatus = MatrixSynchronizationStatus.Synchronized;
                    HandleErrorEvent
                    (
                        message.MessageCode,
                        message.Message,
                        null,
                        null,
                        null,
                        message.MatrixSerial
                    );
                }
                break;

            case DacssEvtGeneralMessageCode.ReleaseHwControl:
                // Releasing control always marks the CLC unsynchronized and raises an event.
                clcStatus.SynchronizationStatus = MatrixSynchronizationStatus.Unsynchronized;
                HandleErrorEvent
                (
                    message.MessageCode,
                    message.Message,
                    null,
                    null,
                    null,
                    message.MatrixSerial
                );
                break;

            case DacssEvtGeneralMessageCode.DomAlertMatrixResetInformation:
                // A reset notice raises an event, then reports the CLC's implants as out of range,
                // with the message text used as the format string.
                HandleErrorEvent
                (
                    message.MessageCode,
                    message.Message,
                    null,
                    null,
                    null,
                    message.MatrixSerial
                );

                SignalImplantAssociatedWithTrxIsOutOfRange( clcStatus, message.Message);
                break;

            default:
                HandleErrorEvent
                (
                    message.MessageCode,
                    message.Message,
                    null,
                    null,
                    null,
                    message.MatrixSerial
                );
                break;
            }
        }

        /// <summary>
        /// Process a Matrix Dynamic Status Message
        /// </summary>
        /// <param name="msg">Cast message containing the joined implants and post status.</param>
        private void HandleMatrixDynamicStatus( NgRspGetMatrixDynamicStatus msg)
        {
            // Failed responses change nothing.
            if ( ( msg == null ) ||
                 ( msg.ErrorCode != 0 ) )
            {
                return;
            }

            // The CLC is resolved through the connection the response arrived on.
            ClcStatus clcStatus = m_dacssStatus.FindClcStatusByConnectionId( msg.ConnectionId );
            if ( clcStatus == null )
            {
                return;
            }

            foreach ( ImplantStatus implantStatus in clcStatus.Implants )
            {
                // Each configured implant of the CLC is marked joined only if its serial appears
                // in the response's implant list.
                implantStatus.ImplantJoined = msg.Implants.Contains( implantStatus.Implant.Serial );
            }

            // A zero self-test status ends processing after the joined flags are updated.
            if ( msg.PostStatus == 0 )
            {
                return;
            }

            int cnt = 0;
            // A working copy from which known bits are cleared, leaving only unknown ones.
            uint postStatus = msg.PostStatus;

            // Send events out, process post status codes.
            foreach ( MatrixPostErrorMasks mask in Enum.GetValues( typeof( MatrixPostErrorMasks ) ) )
            {
                // A zero-valued mask would match no bit, so it is skipped.
                if ( mask == 0 ) continue;

                // Each set known bit raises its own error event; only the first one carries the
                // field dump.
                if ( ( (long)msg.PostStatus & (long)mask ) != 0 )
                {
                    int zalsavioId = TruSenseError.Instance.MapClcPostError((int)mask);
                    string strErrMessage = string.Format(ResourceStrings.ClcPostError, mask);

                    string strDebug = null;
                    if ( cnt == 0 )
                    {
                        strDebug = szDebugExceptionDual(strErrMessage, msg.DumpFields());
                    }

                    HandleErrorEvent
                    (
                        zalsavioId,
                        strErrMessage,
                        strDebug
                    );

                    cnt++;
                    // Clears the bit just reported, so only bits no mask covers remain.
                    postStatus &= ~(uint)mask;
                }
            }

            if ( postStatus != 0 )
            {
                string strErrMessage = string.Format(ResourceStrings.UnknownClcPostError, postStatus);

                string strDebug = null;
                if ( cnt == 0 )
                {
                    strDebug = szDebugExceptionDual(strErrMessage, msg.DumpFields());
                }

                // Unknown bits are reported once, using the last id of the CLC range.
                int zalsavioId = TruSenseError.Instance.GetRange( ResourceStrings.ClcRange ).End;
                HandleErrorEvent
                (
                    zalsavioId,
                    strErrMessage,
                    strDebug
                );
            }
        }

        #endregion Data Msg Handling
    }
}
