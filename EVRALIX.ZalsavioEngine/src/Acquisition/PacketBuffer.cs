using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using EVRALIX.Common;
using EVRALIX.Common.Zalsavio;
using EVRALIX.ZalsavioEngine;
using static EVRALIX.ZalsavioEngine.Enums;

namespace Acquisition
{
    /// <summary>
    /// Encapsulates a pipeline of time-sorted packets that can have a specified delay before being sent to the dispatcher.
    /// </summary>
    internal class PacketBuffer
    {
        #region Data Members

        /// <summary>
        /// Default entries; to be used in the absence of external configuration
        /// </summary>
        private const int DefaultPipelineDelaySeconds = 10;

        /// <summary>
        /// Determines how much to extend the length of this pipeline in order to accommodate the time that may be required for replacing packets
        /// </summary>
        private readonly int _pipelineReplacementDelaySeconds;

        /// <summary>
        /// The data packets associated with this pipeline, indexed by timestamp
        /// </summary>
        private readonly SortedList<DateTime, PacketBatch> _dataPackets;

        /// <summary>
        /// Indicates when the last sent packet timestamp was sent in this pipeline
        /// </summary>
        public DateTime LastSentTimestamp;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public PacketBuffer()
        {
            // Must run before the cap below is computed, because MaxSampleAgeSeconds reads the
            // static field this call sets.
            InitPipelineDelayEntries();

            _dataPackets = new SortedList<DateTime, PacketBatch>();
            // Starts at the Unix epoch, so any reading later than that passes the last-sent check
            // until the first slot is released.
            LastSentTimestamp = new DateTime(1970, 1, 1);

            // Buffer length in slots (not seconds) is (MaxSampleAgeSeconds + 2) * 10. With the
            // default 10 s that is 120 slots, which at one slot per 100 ms covers 12 s. This cap
            // is read once here, after InitPipelineDelayEntries has set the static delay.
            _pipelineReplacementDelaySeconds = (MaxSampleAgeSeconds + 2) * DefaultPipelineDelaySeconds;
        }
        #endregion

        #region Private Methods

        private static readonly ILog RxLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Static, so every PacketBuffer shares one delay. Each new instance re-reads the
        /// configuration and overwrites it for all instances.
        /// </summary>
        private static int _dataPipelineDelaySeconds = DefaultPipelineDelaySeconds;

        internal int TotalPacketCount
        {
            get { return _dataPackets.Sum(kvp => kvp.Value.PacketCount); }
        }

        public int MaxSampleAgeSeconds
        {
            get { return _dataPipelineDelaySeconds; }
        }

        private static void InitPipelineDelayEntries()
        {
            int pipelineEntry;
            // Falls back to 10 seconds when the configuration lookup reports failure. A configured
            // value is used as returned, with no range check.
            _dataPipelineDelaySeconds = DacssConfigurationManager.GetMaxSampleAgeSeconds(out pipelineEntry)
                                                 ? pipelineEntry
                                                 : DefaultPipelineDelaySeconds;

            RxLog.InfoFormat(FEMessageStrings.PigPipelineDataPipelineDelayEntryMsg,
                                   _dataPipelineDelaySeconds);
        }

        /// <summary>
        /// Gets a value indicating whether the specified group of packets is of legal age
        /// </summary>
        private static bool IsOfLegalAge(PacketBatch pipelineSac)
        {
            //a complete batch is always of legal age
            if (pipelineSac.IsComplete)
            {
                return true;
            }

            // A slot that is not complete is released only once it is at least the configured
            // delay old, measured against the current UTC time.
            TimeSpan age = new TimeSpan(0, 0, 0, _dataPipelineDelaySeconds);

            // A slot stamped in the future (up to the 1 s allowed by Insert) stays held until the
            // clock passes it plus the delay.
            if (DateTime.UtcNow >= (pipelineSac.Timestamp + age))
            {
                return true;
            }
            return false;
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Gets the latest known sample for a particular ZalsavioSource (ZalsavioId/SourceIndex tuple) based on an estimation.
        /// This function assumes that the Packet supplied is the latest sample that will be spit out for the server.  
        /// It checks for the latest TimeSac event for that ZalsavioSource and makes sure it is at a fresher DateTime than the supplied Packet,
        /// then it returns the time of the latest received Packet from among all ZalsavioSources that are part of that fresher TimeSac. 
        /// If no ZalsavioSource of matching ZalsavioId/SourceIndex are part of the later known TimeSac (most likely scenario when this is used), it returns DateTime.MinValue.
        /// </summary>
        public DateTime GetLatestTimestamp(ZalsavioSourcePacket zalsavioSourcePacket)
        {
            // Stays MinValue when no held slot has a packet from the same ZalsavioId and
            // DataSourceIndex, so the caller's "older than latest" check then never rejects.
            var latestKnownPacketTime = DateTime.MinValue;

            //iterate PipelineTimeSacs
            foreach (KeyValuePair<DateTime, PacketBatch> tSac in _dataPackets)
            {
                //check if the TimeSac has something that is EXACTLY equal to the ZalsavioSource we're given
                foreach (ZalsavioSourcePacket fsp in tSac.Value.Packets)
                {
                    //Is the latest PigPipelineTimeSac is fresher than the one we got?  (Yes, must be FRESHER - not equal)
                    if (tSac.Value.Timestamp > latestKnownPacketTime)
                    {
                        //does this TimeSac have a packet from the same ZalsavioId/Source? (Exact match - meaning the same transducer)
                        if (fsp.DataSourceIndex == zalsavioSourcePacket.DataSourceIndex && fsp.ZalsavioId == zalsavioSourcePacket.ZalsavioId)
                        {
                            //we have a PigPipelineTimeSac that has a packet with the same SCSI Source#/Zalsavio ID, and its also
                            //fresher than our current latestKnownPacketTime.  
                            latestKnownPacketTime = tSac.Value.Timestamp;
                        }
                    }
                }
            }

            //return latest known packet time we have
            return latestKnownPacketTime;
        }

        /// <summary>
        /// Adds the specified packet for the supplied ZalsavioId
        /// </summary>
        public void Insert(ZalsavioSourcePacket zalsavioSourcePacket)
        {
            // One clock reading is shared by the future and staleness checks, so both use the same
            // instant.
            DateTime utcNow = DateTime.UtcNow;

            DateTime latestKnownTimestampForPackets;

            //don't allow packets from the future
            if (zalsavioSourcePacket.ZalsavioDataPacket.Timestamp > utcNow.AddSeconds(1))
            {
                //future packet, this is an error condition, log and return
                String message = string.Format(
                        Messages.PigPenFutureTimestampMsg,
                        zalsavioSourcePacket.DataSourceIndex,
                        zalsavioSourcePacket.ZalsavioDataPacket.Timestamp,
                        zalsavioSourcePacket.ZalsavioDataPacket.Timestamp);
                ZalsavioSampler.rejections.LogRejection(PacketRejectionType.PacketInFuture, zalsavioSourcePacket.ZalsavioId, zalsavioSourcePacket.DataSourceIndex, zalsavioSourcePacket.ZalsavioDataPacket.Timestamp, message);
                // Readings more than 1 s ahead of UTC are rejected, which allows small clock skew
                // between source and host.
                return;
            }

            //get the latest known packet timestamp for this particular transducer/ZalsavioId (i.e. Source)
            latestKnownTimestampForPackets = GetLatestTimestamp(zalsavioSourcePacket);

            //don't allow packets that are older than the latest known packet we have for this same transducer/ZalsavioId, nor older than our min age requirement
            if (zalsavioSourcePacket.ZalsavioDataPacket.Timestamp < latestKnownTimestampForPackets || zalsavioSourcePacket.ZalsavioDataPacket.Timestamp < utcNow.AddSeconds(-1 * _dataPipelineDelaySeconds))
            {
                // The packet is too old - don't store it.
                String message = string.Format(
                        Messages.PigPenRecentTimestampMsg,
                        zalsavioSourcePacket.DataSourceIndex,
                        zalsavioSourcePacket.ZalsavioDataPacket.Timestamp,
                        latestKnownTimestampForPackets);
                ZalsavioSampler.rejections.LogRejection(PacketRejectionType.PacketTooOld, zalsavioSourcePacket.ZalsavioId, zalsavioSourcePacket.DataSourceIndex, zalsavioSourcePacket.ZalsavioDataPacket.Timestamp, message);
                // Rejects a reading earlier than the newest held slot already holding this same
                // source, or older than the configured delay. With a 10 s delay, a reading stamped
                // 10.5 s ago is dropped.
                return;
            }

            //don't allow packet that is older than something we've already dispatched
            if (zalsavioSourcePacket.ZalsavioDataPacket.Timestamp <= LastSentTimestamp)
            {
                // The packet is too old - don't store it.
                String message = string.Format(
                        Messages.PigPenLastSentTimestampMsg,
                        zalsavioSourcePacket.DataSourceIndex,
                        zalsavioSourcePacket.ZalsavioDataPacket.Timestamp,
                        LastSentTimestamp);
                ZalsavioSampler.rejections.LogRejection(PacketRejectionType.PacketTooOld, zalsavioSourcePacket.ZalsavioId, zalsavioSourcePacket.DataSourceIndex, zalsavioSourcePacket.ZalsavioDataPacket.Timestamp, message);
                // Equal to LastSentTimestamp also counts as too old, because that slot has already
                // been released and must never be re-emitted.
                return;
            }

            //ok packet looks legit, let's store it

            //look for a TimeSac with EXACT same timestamp
            //No time sac with new packet's timestamp, look for a sac with an estimated timestamp
            PacketBatch thisSac = FindBucket(zalsavioSourcePacket.ZalsavioDataPacket.Timestamp);

            //New packet and no pre-existing estimated timesac
            if (thisSac == null)
            {
                // create a new Timesac since a fitting one does not exist
                thisSac = PacketBatch.Create(zalsavioSourcePacket, null);

                //There wasn't a time sac and we didn't make one because the packet was old.  We don't need to take any action in this case.
                if (thisSac != null)
                {
                    // finally - insert the new TimeSac in to the pipeline
                    // NOTE: This function will estimate any missing time sacs for the pipeline that are behind the new sac.
                    AppendBucket(thisSac);
                }
            }

            //There was already a TimeSac for this packet, add the packet to that TimeSac
            else
            {
                // Slots match only on an exactly equal timestamp, so a reading that is not on the
                // 100 ms grid gets its own slot.
                thisSac.AddPacket(zalsavioSourcePacket);
            }
        }

        /// <summary>
        /// Returns a list of ZalsavioDataPackets that are ready to be passed to the delegates.  Once returned to the delegates, the packets are removed from the pipeline.
        /// </summary>
        public List<ApplicationDataPacket> Drain()
        {
            List<ApplicationDataPacket> dataPacketList = new List<ApplicationDataPacket>();

            DateTime utcNow = DateTime.UtcNow;

            //remove milliseconds from timestamp for estimated pipelinesac generation - we want time sacs snapped to increments of 100ms.
            DateTime utcNowAdjusted = new DateTime(utcNow.Year, utcNow.Month, utcNow.Day, utcNow.Hour, utcNow.Minute, utcNow.Second, (utcNow.Millisecond / 100) * 100);

            //create a generated time sac if there is not already a PigPipelineSac for our real time
            if (FindBucket(utcNowAdjusted) == null)
            {
                // no PigPipelineSac for this time exists, so create one
                PacketBatch generatedSac = PacketBatch.Create(utcNowAdjusted);

                // add it to the delayed packets dictionary
                if (generatedSac != null)
                {
                    // Adding a slot for the current time forces gap filling up to now, so
                    // placeholder slots keep flowing even when no readings arrive.
                    AppendBucket(generatedSac);
                }
            }

            //determine the number of eligible sacs (sorted) that have a timestamp which has sufficiently expired to be readied for dispatch
            int eligibleSacs = 0;
            foreach (PacketBatch tSac in _dataPackets.Values)
            {
                // Stops at the first slot too young to release, even if later slots are complete.
                // This keeps the output strictly in time order.
                if (!IsOfLegalAge(tSac)) break;
                eligibleSacs++;
            }

            //iterate through and remove packets from pipeline to send, also calculate total number of packets that will go out (including those that are in the 
            //replacement window - i.e. the last PipelineReplacementDelaySeconds seconds of the pipeline
            uint bufferedPackets = 0;

            for (int j = 0; j < eligibleSacs; j++)
            {
                PacketBatch elgibleTimeSac = _dataPackets.Values[0];
                // Releases from the front of the sorted list. Earlier slots have the smaller keys,
                // so index 0 is always the oldest.
                _dataPackets.RemoveAt(0);

                // Add the buffered packets from all elgibleTimeSacs which are ready for pig
                bufferedPackets += elgibleTimeSac.AddNaNPackets();

                //guard condition - this should exist because the sacs become eligible based on a packet being added
                if (elgibleTimeSac.Packets.Count == 0) 
                {
                    //this scenario can occur if a time sac was created, but no packets were ever added to it.  
                    //should not be possible because only way to create sac is by adding a packet - in which case that packet is added as well
                    String errorMessage = string.Format(Messages.PigPenDataPacketsEmptyErrorMsg, elgibleTimeSac.Timestamp.ToString(StringUtils.DateTimeFormatString));
                    RxLog.Fatal(errorMessage);
                    // A released slot must contain packets. The count is checked after
                    // AddNaNPackets, so an empty slot here means filling failed, and processing
                    // aborts rather than emitting an empty packet.
                    throw new ZalsavioEngineException(errorMessage);
                }

                //convert TimeSac to ApplicationDataPacket to be sent via delegates
                //guard condition - can't send old sac
                if (elgibleTimeSac.Timestamp <= LastSentTimestamp)
                {
                    //we should never attempt to send an old sac - make sure
                    String errorMessage = string.Format(Messages.PigPenOldTimeSacErrorMsg, elgibleTimeSac.Timestamp.ToString(StringUtils.DateTimeFormatString), LastSentTimestamp.ToString(StringUtils.DateTimeFormatString));
                    RxLog.Fatal(errorMessage);
                    // Throws if order would go backwards. Slots already removed earlier in this
                    // call are lost from the buffer, and nothing is returned for them.
                    throw new ZalsavioEngineException(errorMessage);
                }
                // Advances the cut-off used by Insert and AppendBucket, so later readings at or
                // before this time are refused.
                LastSentTimestamp = elgibleTimeSac.Timestamp;

                //convert PigPipelineSac to ApplicationDataPacket
                ApplicationDataPacket adp = new ApplicationDataPacket
                                                {
                                                    TimeStamp = elgibleTimeSac.Timestamp,
                                                };

                //iterate ZalsavioDataPackets of sac
                foreach (ZalsavioSourcePacket zalsavioSource in elgibleTimeSac.Packets)
                {
                    ApplicationSourcePacket source = new ApplicationSourcePacket
                                                         {
                                                             ZalsavioId = zalsavioSource.ZalsavioId,
                                                             DataSourceIndex = zalsavioSource.DataSourceIndex
                                                         };

                    //iterate channels of packet
                    foreach (ChannelPacket channelPacket in zalsavioSource.ZalsavioDataPacket.ChannelPackets)
                    {
                        ApplicationChannelPacket channel = new ApplicationChannelPacket
                                                               {
                                                                   ChannelData = channelPacket.ChannelData,
                                                                   ChannelIndex = channelPacket.ChannelId
                                                               };

                        //add channel to ZalsavioSource in application packet
                        source.Channels.Add(channel);
                    }

                    //add ZalsavioDataPacket to ApplicationDataPacket
                    adp.Sources.Add(source);
                }

                //add the ApplicationDataPacket created from the sac to the collection to pass to the delegates
                dataPacketList.Add(adp);
            }

            //sort the collection by the timestamp of each ApplicationDataPacket (shouldn't be necessary, is more of a sanity check - but its no additional overhead since there are so few items in the list (if we emptied the whole pipeline, then we should have no more than ~MaxSampleAgeSeconds/SampleIntervalMs entries in the list))
            dataPacketList.Sort(delegate(ApplicationDataPacket x, ApplicationDataPacket y) { return x.TimeStamp.CompareTo(y.TimeStamp); });

            // dataPacketList[0] is safe here: bufferedPackets can only be greater than 0 after at
            // least one slot has been released into the list.
            if (bufferedPackets > 0)
                RxLog.InfoFormat(Messages.PigPenBufferedPacketsUsed, bufferedPackets,
                    dataPacketList.Count, dataPacketList[0].TimeStamp);

            return dataPacketList;
        }

        /// <summary>
        /// Orders packets by timestamp, matching the inline comparison used in Drain.
        /// </summary>
        public static int CompareByTimestamp(ApplicationDataPacket adp1, ApplicationDataPacket adp2)
        {
            return adp1.TimeStamp.CompareTo(adp2.TimeStamp);
        }
        #endregion

        #region PigPipeline Functions

        /// <summary>
        /// Gets a time sac using an Estimated Timestamp to find it
        /// </summary>
        public PacketBatch FindBucket(DateTime timestamp)
        {
            // Linear scan by value timestamp, even though keys are also timestamps, so the cost
            // grows with buffer length.
            var subSet = _dataPackets.Where(kvp => kvp.Value.Timestamp == timestamp).Select(kvp => kvp.Value);
            return subSet.FirstOrDefault();
        }

        public void AppendBucket(PacketBatch newTimeSac)
        {
            // A slot already at this time makes the call a no-op, which also prevents a
            // duplicate-key exception from SortedList.Add.
            if (FindBucket(newTimeSac.Timestamp) != null)
            {
                //we already have a SAC at the same time as requested, do not need to estimate or do anything else - just return
                return;
            }

            //if the packet we're trying to send is older than our latest sent packet, we cannot send it - it violates our 100% strictly ordered packet policy
            //we're in this function because the packets we are trying to push haven't been sent out yet, IOW the LastSentTimestamp should be older than these packets
            if (newTimeSac.Timestamp <= LastSentTimestamp)
            {
                //logging done in caller
                return;
            }

            DateTime estimatedTimestamp;

            //see if we have any items in the dictionary - it is ordered, need to find out what has the latest timestamp
            if (_dataPackets.Count > 0)
            {
                //get the newest timesac in our collection and adjust the timestamp upwards from there in steps of 100ms

                DateTime latestTimestamp = _dataPackets.Keys.Max();
                // Gap fill starts 100 ms after the newest held slot, not after the new slot.
                estimatedTimestamp = latestTimestamp.AddMilliseconds(100);


                bool keepGoing = true;
                while (keepGoing)
                {
                    //If we hit our real packet (i.e. the time we received the packet that caused us to estimate), stop estimating
                    if (estimatedTimestamp >= newTimeSac.Timestamp) break;

                    // Adds placeholder slots every 100 ms strictly before the new slot. For
                    // example, with newest at 5.0 and new at 5.35, placeholders are made at 5.1,
                    // 5.2 and 5.3, then the new slot is added at 5.35.
                    PacketBatch estimatedSac = PacketBatch.Create(estimatedTimestamp);

                    // add it to the dictionary
                    if (estimatedSac != null)
                        _dataPackets.Add(estimatedTimestamp, estimatedSac);

                    //increment our generated timestamp ready for the next sac
                    estimatedTimestamp = estimatedTimestamp.AddMilliseconds(100);
                }
            }

            // Add the new real sac (with its real timestamp)
            _dataPackets.Add(newTimeSac.Timestamp, newTimeSac);

            //verify that the pipeline is not too full (yes, in practice this will likely never happen, but theoretically it could happen when there
            //are bursts of traffic with huge amounts of transducers all firing more quickly than they ever have in the past - or if theres a bug
            int maxTimeSacs = _pipelineReplacementDelaySeconds;

            // Trims the oldest slots until the count is within the cap. Each dropped reading is
            // reported as a rejection, and an empty slot is reported once with an empty Guid.
            while (_dataPackets.Count > maxTimeSacs)
            {
                //remove the oldest time sac - it's timestamp estimation must have been off by quite a bit
                PacketBatch sac = _dataPackets.ElementAt(0).Value;

                if (sac.Packets.Count > 0)
                {
                    foreach (ZalsavioSourcePacket fsp in sac.Packets)
                    {
                        ZalsavioSampler.rejections.LogRejection(PacketRejectionType.TooManyTimeSacs, fsp.ZalsavioId, fsp.DataSourceIndex,
                                                    fsp.ZalsavioDataPacket.Timestamp, null);
                    }
                }
                else
                {
                    //generate a generic entry because we have no packets
                    ZalsavioSampler.rejections.LogRejection(PacketRejectionType.TooManyTimeSacs, Guid.Empty, 99999L,
                                                sac.Timestamp, null);
                }

                //write an entry to the log
                RxLog.ErrorFormat(Messages.ZalsavioEnginePackets_TooManyTimeSacsMsg,
                                              sac.Timestamp.ToString(StringUtils.DateTimeFormatString), sac.Packets.Count);

                //remove the ageing pipeline sac
                _dataPackets.RemoveAt(0);
            }
        }

        #endregion
    }
}
