using ClockSync;
using EVRALIX.Common;
using EVRALIX.Common.Zalsavio;
using EVRALIX.Common.Logging;
using EVRALIX.ZALSAVIO.EthernetDem.EDemProtocol;
using EVRALIX.Uab.Strings;
using EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef;
using System;
using System.Collections.Generic;
using System.Threading;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor
{
    /// <summary>
    /// Used to process packets and provide Signals
    /// </summary>
    public class EDemPacketProcessor : IDisposable
    {
        public const Int32 PipeStageTimeout = 250;
        private const Int32 PacketMappingThreadTimeout_s = 5;

        private const Int32 MaxBufferedPacketListSize = 50;
        private const Int32 MaxDroppedPackets = 2;
        private const Int32 PacketRetryThreshold = 5;
        private const Int32 NoPacketTimeout_ms = 0;
        private const Int32 FinalPacketTimeout_ms = 1;
        private const Int32 DefaultSleepPeriodms = 3000;
        private const UInt32 DefaultPacketTimeout_x10 = 50;
        private const UInt32 AddItemTimeoutmsx10 = 20;

        private readonly EventWaitHandle _packetProcessStopEvent;
        private readonly EventWaitHandle _addItemEvent;

        private EvralixCirc<EDemImplantDataPacket> _packetIn;
        private List<EDemImplantDataPacket> _bufferedPackets;
        private DataPacket _tmpMultiValuePacket;
        private DataPacket _tmpSingleValuePacket;

        #region Members
        private readonly PipeArgs _pipeArgs;
        protected readonly Thread PacketProcessorThread;

        private readonly UInt64 _owningThreadId;
        private Collator _rawToCalc;
        private readonly DataQueue _zalsavioDataQueue;
        private readonly Int32 _dataPacketPeriodms;
        private UInt64 _nextTimestamp = 0;
        private DateTime _lastPublishTime = DateTime.MinValue;
        private readonly ManualResetEvent _threadStopRequested = new ManualResetEvent(true);
        private readonly ManualResetEvent _processTaskLoopDone = new ManualResetEvent(true);

        /// <summary>Mapping tasks</summary>
        private TelemetryChannelProcessor _physiologicalPacketConverter;

        #endregion Members

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="dataSourceId">Used as the instance thread id</param>
        /// <param name="pipeArgs">Context defining configuration around subject</param>
        /// <param name="zalsavioDataQueue">The ZALSAVIO queue where DataPackets will reside on producing thread side</param>
        public EDemPacketProcessor(ulong dataSourceId, PipeArgs pipeArgs, DataQueue zalsavioDataQueue)
        {
            // Assign required properties
            _owningThreadId = dataSourceId;
            _pipeArgs = pipeArgs;
            _zalsavioDataQueue = zalsavioDataQueue;
            _packetProcessStopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            _addItemEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

            // Create buffers
            _packetIn = new EvralixCirc<EDemImplantDataPacket>(1, DefaultPacketTimeout_x10, _packetProcessStopEvent);
            _bufferedPackets = new List<EDemImplantDataPacket>();

            // The event is created set so that Done works before the thread runs. It must be
            // cleared before the thread starts, or Process would exit on its first check.
            _threadStopRequested.Reset();

            // Start thread.
            PacketProcessorThread = new Thread(Process)
            {
                Name = string.Format(SystemLogStrings.LOG_0007_EdemPacketProcessorThreadName, dataSourceId)
            };
            PacketProcessorThread.Start();

            // Create packet size chosen by how many samples in 100ms sample frame.
            bool packetSize100ms = true;
            if (null != _pipeArgs.ChanArgs)
            {
                foreach (var chanArg in _pipeArgs.ChanArgs)
                {
                    if (null != chanArg)
                    {
                        if (1 != chanArg.SamplingRate)
                        {
                            packetSize100ms = false;
                            break;
                        }
                    }
                }
            }
            // The period is 1000 ms when every channel samples at 1 or when there are no channel
            // args. Any other rate gives a 100 ms period.
            _dataPacketPeriodms = 1000;
            if (false == packetSize100ms)
            {
                _dataPacketPeriodms = _dataPacketPeriodms / 10; // 100 ms. More samples and channels imply smaller initial period.
            }
        }

        /// <summary>
        /// Sentinel packet written on stop
        /// </summary>
        static readonly EDemImplantDataPacket packetStopEvent = new EDemImplantDataPacket();

        /// <summary>
        /// Stop packet processing.
        /// </summary>
        public void Stop()
        {
            if (null != _packetIn)
            {
                // The sentinel goes through the same queue as data, so packets written before it
                // are processed before the loop stops.
                _packetIn.Write(packetStopEvent, DefaultSleepPeriodms);
                _packetIn.Flush();
            }

            // The stop event is also set directly, so a loop that is blocked in WaitAny or between
            // rebuilds ends even if the sentinel write fails.
            _threadStopRequested.Set();
        }
        /// <summary>
        /// Add packet.  From incoming source.  
        /// </summary>
        /// <param name="packet">Packet.</param>
        /// <returns>Zero or reason for failure.</returns>
        public int PutPacket(EDemImplantDataPacket packet)
        {
            if (null == _packetIn) 
            {
                return 0;   // Ignore packets after Dispose
            }
            return (int)_packetIn.Write(packet, DefaultSleepPeriodms);
        }

        /// <summary>
        /// Convenient way to create packet.
        /// Creates a filler packet for a missing timestamp.
        /// </summary>
        /// <param name="implantId">Implant id of packet.</param>
        /// <param name="time">Time.</param>
        /// <param name="timeSubsec">Time subsec 0.1 ms</param>
        /// <returns>Filler packet</returns>
        private static EDemImplantDataPacket CreateDataPacket(UInt64 implantId, UInt32 time, byte timeSubsec)
        {
            // Create data array
            Int32 actual = 0;
            // The array holds 90 words when the sub-second is 0 and 89 otherwise. Only the
            // sub-second 0 packet carries the extra word written at index 2.
            UInt32 numVars = 77;
            if (0 == timeSubsec)
            {
                ++numVars;
            }
            numVars += 12;

            ushort[] data = new ushort[numVars];
            EDemImplantDataPacket packet = new EDemImplantDataPacket(0, 0, 0, 0, 0, 0, numVars, data);

            for (int i = 0; i < numVars; i++)
            {
                // At every index that is a multiple of 15, two words are written as 0 and then
                // 0x0001. The i++ consumes the second slot, so the loop skips it. The pair is only
                // written when a following slot exists.
                if (0 == i % 15 && i + 1 < numVars)
                {
                    packet.ImplantData[i++] = 0;
                    packet.ImplantData[i] = 0x0001;
                }
                else if (0 == timeSubsec && 2 == i) // 0.1 ms Dac Ground
                {
                    packet.ImplantData[i] = 0x8001;
                    ++actual;
                }
                else if (i == numVars - 1)
                {
                    // The final word takes whatever remains so that the running sum reaches
                    // 2500000. The check below logs when it does not.
                    packet.ImplantData[i] = (ushort)(2500000 - actual);
                    actual += packet.ImplantData[i];
                }
                else
                {
                    packet.ImplantData[i] = 1 << 15;
                    actual += packet.ImplantData[i];
                }
            }
            if (2500000 != actual)
            {
                SystemLogger.Instance.LogError(SystemLogStrings.LOG_0008_PacketSumError, implantId, actual, 2500000u);
            }

            packet.ImplantId = implantId;
            packet.Time = time;
            packet.TimeSubSec = timeSubsec;

            return packet;
        }

        /// <summary>
        /// Combines time and time sub seconds into a sortable timestamp
        /// </summary>
        private static UInt64 CalcTimestamp(uint time, uint timeSubsec)
        {
            // Time goes in the upper 32 bits and the sub-second in the lower bits, so plain
            // integer order equals time order. For example, (5, 3) gives 5*2^32 + 3, which sorts
            // before (6, 0).
            return ((UInt64)time << 32) + timeSubsec;
        }

        /// <summary>
        /// The sub-second counts 0 to 9 and then rolls into the next second. For example, (100, 8)
        /// gives (100, 9), and (100, 9) gives (101, 0).
        /// </summary>
        private static UInt64 CalcNextTimestamp(UInt32 time, UInt32 timeSubsec)
        {
            if (timeSubsec + 1 < 10)
            {
                return CalcTimestamp(time, timeSubsec + 1);
            }
            return CalcTimestamp(time + 1, 0);
        }

        /// <summary>
        /// Clear and prepare for reevaluation.
        /// </summary>
        private void ClearForReevaluation()
        {
            _bufferedPackets.Clear();
            _nextTimestamp = 0;
        }

        /// <summary>
        /// By the time this list is full the array will be in sorted, timestamped order.
        /// </summary>
        /// <returns>False on duplicate timestamp</returns>
        private bool VerifyPacketListIntegrity()
        {
            UInt32 time = 0;
            byte subSec = 0;
            foreach (EDemImplantDataPacket packet in _bufferedPackets)   
            {
                // The list is sorted, so a duplicate timestamp sits next to its twin and is caught
                // by comparing against the previous entry only. Starting from (0, 0) also rejects
                // a real packet stamped (0, 0).
                if (time == packet.Time && packet.TimeSubSec == subSec)
                {
                    PhysioTelErrorEventArgs eventArgs = new PhysioTelErrorEventArgs()
                    {
                        ID = _pipeArgs.DumpID,
                        Error = PhysioTelError.DuplicateTimestamp,
                        Fatal = false
                    };
                    _pipeArgs.OnErrorEvent(eventArgs);
                    SystemLogger.Instance.LogError(SystemLogStrings.LOG_0010_EdemPacketDuplicateTimestamp, _owningThreadId, DateTimeUtil.ToDateTime(packet.Time), packet.TimeSubSec);
                    // After a duplicate, both the buffer and the expected timestamp are reset. The
                    // next good packet is then treated as a first packet again.
                    ClearForReevaluation();
                    return false;
                }
                time = packet.Time;
                subSec = packet.TimeSubSec;
            }
            return true;
        }

        private PhysioTelError AddFirstPacket(EDemImplantDataPacket eDemImplantDataPacket)
        {
            PhysioTelError retVal = _physiologicalPacketConverter.ProcessPacket(eDemImplantDataPacket);
            if (PhysioTelError.None != retVal)
            {
                if (PhysioTelError.TimestampEarly == retVal)
                {
                    SystemLogger.Instance.LogError(SystemLogStrings.LOG_0011_FirstPacket, _owningThreadId);
                    // Early packet - not fatal, let go and get the next packet.
                }
                else
                {
                    SystemLogger.Instance.LogError(SystemLogStrings.LOG_0009_FirstPacket, retVal, eDemImplantDataPacket.ImplantId, 
                        DateTimeUtil.ToDateTime(eDemImplantDataPacket.Time), eDemImplantDataPacket.TimeSubSec);
                }
                // A first-packet error is never passed to the caller. The expected timestamp stays
                // 0, so the next packet is tried as the first packet instead.
                retVal = PhysioTelError.None;
            }
            else
            {
                SystemLogger.Instance.LogInfo(SystemLogStrings.LOG_0023_FirstPacket, _owningThreadId, DateTimeUtil.ToDateTime(eDemImplantDataPacket.Time), eDemImplantDataPacket.TimeSubSec);
                _nextTimestamp = CalcNextTimestamp(eDemImplantDataPacket.Time, eDemImplantDataPacket.TimeSubSec);
            }

            return retVal;
        }

        private PhysioTelError ProcessNextPacket(EDemImplantDataPacket eDemImplantDataPacket)
        {
            PhysioTelError retVal = PhysioTelError.None;
            // Perform alignment check
            ulong testTimestamp = CalcTimestamp(eDemImplantDataPacket.Time, eDemImplantDataPacket.TimeSubSec);
            // Packets earlier than the expected timestamp were already filled or processed. They
            // are logged and dropped, and no error is returned.
            if (testTimestamp < _nextTimestamp)
            {
                SystemLogger.Instance.LogError(SystemLogStrings.LOG_0012_NextPacket, _owningThreadId, DateTimeUtil.ToDateTime(eDemImplantDataPacket.Time),
                    eDemImplantDataPacket.TimeSubSec, testTimestamp, _nextTimestamp);
                return retVal;
            }

            _bufferedPackets.Add(eDemImplantDataPacket);   // Have to gather up enough to whence to reasone about next contiguous and next N
            // The buffer is re-sorted on every add, so index 0 always holds the earliest buffered
            // timestamp, which both the gap filler below and AddNextPacket rely on.
            _bufferedPackets.Sort(delegate (EDemImplantDataPacket x, EDemImplantDataPacket y) 
            {
                ulong testX = CalcTimestamp(x.Time, x.TimeSubSec);
                return testX.CompareTo(CalcTimestamp(y.Time, y.TimeSubSec));
            });

            // Gaps are only filled once more than 50 packets are waiting, so a late packet still
            // has time to arrive and take its slot before a filler is made for it.
            if (_bufferedPackets.Count > MaxBufferedPacketListSize) // Sufficient for at least two missing packet sets to be sorted correct order before processing.
            {
                if (!VerifyPacketListIntegrity()) 
                {
                    return PhysioTelError.PacketListIntegrityError;
                }

                SystemLogger.Instance.LogError(SystemLogStrings.LOG_0011_NextPacketGapize, _owningThreadId, 
                    DateTimeUtil.ToDateTime(_bufferedPackets[0].Time), _bufferedPackets[0].TimeSubSec);
                // Emits fillers from the expected timestamp up to, but not including, the earliest
                // buffered packet. AddNextPacket then drains that packet and any contiguous ones
                // after it.
                while (_nextTimestamp < CalcTimestamp(_bufferedPackets[0].Time, _bufferedPackets[0].TimeSubSec))
                {
                    EDemImplantDataPacket nextPacket = CreateDataPacket(_bufferedPackets[0].ImplantId, 
                        (uint)(_nextTimestamp >> 32), (byte)(_nextTimestamp & 0xff));

                    // Add missing timestamps
                    retVal = _physiologicalPacketConverter.ProcessPacket(nextPacket);
                    if (PhysioTelError.TimestampEarly == retVal)
                    {
                        SystemLogger.Instance.LogInfo(SystemLogStrings.LOG_0014_NextPacketHead, _owningThreadId);
                        retVal = PhysioTelError.None;
                    }
                    else if (PhysioTelError.None != retVal)
                    {
                        SystemLogger.Instance.LogError(SystemLogStrings.LOG_0013_NextPacketGapize, retVal, nextPacket.ImplantId, 
                            nextPacket.Time, nextPacket.TimeSubSec);
                        return retVal;
                    }

                    // The expected timestamp is advanced from the filler just made, so each pass
                    // moves one sub-second step. The loop ends when it reaches the earliest
                    // buffered timestamp.
                    _nextTimestamp = CalcNextTimestamp(nextPacket.Time, nextPacket.TimeSubSec); // Predicted next
                }
            }
            return retVal;
        }

        private PhysioTelError AddNextPacket()
        {
            PhysioTelError retVal = PhysioTelError.None;
            // Only packets matching the expected timestamp exactly are passed on. Anything later
            // waits in the buffer until fillers or the missing packet close the gap.
            while (0 < _bufferedPackets.Count && _nextTimestamp == CalcTimestamp(_bufferedPackets[0].Time, _bufferedPackets[0].TimeSubSec))
            {
                var temp = _bufferedPackets[0];
                retVal = _physiologicalPacketConverter.ProcessPacket(temp);
                // The expected timestamp advances even when the stage rejects the packet, so a bad
                // packet is not retried.
                _nextTimestamp = CalcNextTimestamp(temp.Time, temp.TimeSubSec);
                _bufferedPackets.Remove(temp);

                // An early timestamp is treated as success. Other errors stop the drain and reach
                // the caller, which ends the receive loop.
                if (PhysioTelError.TimestampEarly == retVal)  // i.e. ignore and doesn't mess up any of our time assumptions
                {
                    retVal = PhysioTelError.None;
                }
                else if (PhysioTelError.None != retVal)
                {
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Set up the processing stages for receiving packets.
        /// </summary>
        /// <returns>Success</returns>
        private bool IsPacketAvailable()
        {
            // Any stages from a previous pass are torn down before new ones are built, and the
            // panic and done handles are cleared for the new run.
            StopThreads();

            _pipeArgs.PanicEventWaitHandle.Reset();
            _pipeArgs.DoneEventWaitHandle.Reset();

            // Create/reset circular buffer waves for all channel args
            for (int i = 0; i < _pipeArgs.NumChanArgs; i++)
            {
                _pipeArgs.ChanArgs[i].CreateCircWave(_addItemEvent);
            }

            // Instantiate collater
            _rawToCalc = new Collator(_owningThreadId, _pipeArgs, AddDataPacketLocal);

            // Instantiate packet processor
            _physiologicalPacketConverter = new TelemetryChannelProcessor(_owningThreadId, _pipeArgs);

            // Main processing engine up & going.
            return _physiologicalPacketConverter.WaitReady(500);
        }


        /// <summary>
        /// Wait for final packet to be processed.
        /// </summary>
        /// <param name="timeout">Optional wait time w/ zero meaning check and return immediately.</param>
        /// <returns>True when all stages have completed</returns>
        public bool Done(int timeout = NoPacketTimeout_ms)
        {
            // if process thread has ended
            bool retVal = _processTaskLoopDone.WaitOne(timeout);
            // Completion is checked in order: the packet loop first, then the converter, then the
            // collator. A stage that is null counts as done.
            if (retVal)
            {   // Add packet threads finished (this will happen either when EE gets Stop or process thread exits due to exception)
                retVal = _physiologicalPacketConverter == null || _physiologicalPacketConverter.WaitDone(timeout);
                if (retVal) // CalculatedSampleCollator finished
                {   // Wait for threads to complete
                    retVal = _rawToCalc == null || _rawToCalc.Done(PipeStageTimeout);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Forces termination of the calc generation layers.
        /// </summary>
        private void StopThreads()
        {
            // Terminate getting more packets.
            if (null != _physiologicalPacketConverter)
            {
                _physiologicalPacketConverter.Stop(PipeStageTimeout);
                // If a stage does not finish within 250 ms, it is disposed instead of waited on
                // further. Either way the reference is dropped so the next pass builds a fresh
                // one.
                if (!_physiologicalPacketConverter.WaitDone(PipeStageTimeout))
                {
                    SystemLogger.Instance.LogFatal(SystemLogStrings.LOG_0016_EdemPacketProcessorTaskLoop, _owningThreadId, PipeStageTimeout);
                    _physiologicalPacketConverter.Dispose();
                }
                _physiologicalPacketConverter = null;
            }

            // Terminate mapping new packets
            if (null != _rawToCalc)
            {
                _rawToCalc.Stop();
                if (!_rawToCalc.Done(PipeStageTimeout))
                {
                    SystemLogger.Instance.LogFatal(SystemLogStrings.LOG_0017_EdemPacketProcessorCalculatedSampleCollator, _owningThreadId, PipeStageTimeout);
                    _rawToCalc.Dispose();
                }
                _rawToCalc = null;
            }
        }

        private void ProcessPacketReceived()
        {
            SystemLogger.Instance.LogTrace(SystemLogStrings.LOG_0022_EdemSignalProcessor, _owningThreadId);
            PhysioTelError retVal = PhysioTelError.None;
            bool bStopRequested = false;
            int sanity = 0; // Failed timestamps
            WaitHandle[] WaitHandles = new WaitHandle[2];

            try
            {
                _packetIn.QueryWaitSem(out var packetInHandle);
                WaitHandles[0] = packetInHandle;
                WaitHandles[1] = _threadStopRequested;

                while (false == bStopRequested)
                {
                    EDemImplantDataPacket eDemImplantDataPacket = new EDemImplantDataPacket();
                    // i.e. if receive no packets wait for a while or if receive some packets but krap out occasionally
                    if (sanity > PacketRetryThreshold)
                    {
                        SystemLogger.Instance.LogFatal(SystemLogStrings.LOG_0050_TerminatingExceededAttemptsPacketTimestamps, _owningThreadId, sanity);
                        throw new Exception("Terminating - exceeded attempts at getting packets with correct timestamps");
                    }

                    // Below 2 timeouts, the loop waits up to 1000 ms on either the input queue or
                    // the stop event. From 2 timeouts on, it stops waiting and makes a filler at
                    // the expected timestamp instead.
                    if (sanity < MaxDroppedPackets)
                    {
                        switch (WaitHandle.WaitAny(WaitHandles, 1000))
                        {
                            case 0:
                                retVal = _packetIn.Read(out eDemImplantDataPacket);
                                if (PhysioTelError.None != retVal)
                                {
                                    string temp = string.Format(SystemLogStrings.USER_0050_PacketInReadFailure, _owningThreadId, retVal);
                                    SystemLogger.Instance.LogFatal(temp);
                                    throw new DacssExceptionInvalidCondition(temp);
                                }
                                sanity = 0;
                                // The stop sentinel is recognised with Equals against the static
                                // instance written by Stop.
                                if (eDemImplantDataPacket.Equals(packetStopEvent))
                                {
                                    SystemLogger.Instance.LogInfo(SystemLogStrings.LOG_0051_StopEventReceived, _owningThreadId);
                                    // Merely break => more data may be collated for calc out.
                                    bStopRequested = true; // Done processing this packet.
                                    _threadStopRequested.Set();
                                    continue; // Break if no more packets
                                }
                                break;
                            case 1:
                                SystemLogger.Instance.LogInfo(SystemLogStrings.LOG_0052_StopEventReceived, _owningThreadId);
                                bStopRequested = true; // Done processing this packet.
                                _threadStopRequested.Set();
                                continue;
                            case WaitHandle.WaitTimeout:
                                // Until the first packet arrives, timeouts are not counted. The
                                // loop only gives up once the configured stop time has passed.
                                if (0 == _nextTimestamp)    // Still waiting for first packet
                                {
                                    SystemLogger.Instance.LogInfo(SystemLogStrings.LOG_0053_OneTimeStartTimestampWaiting, _owningThreadId);
                                    DateTime now = DateTime.UtcNow;
                                    if (_pipeArgs.StopTime <= now)
                                    {
                                        SystemLogger.Instance.LogInfo(SystemLogStrings.LOG_0054_OneTimeStartTimestampWaiting, _owningThreadId, _pipeArgs.StopTime, now);
                                        bStopRequested = true;
                                        _threadStopRequested.Set();
                                    }
                                    continue;
                                }

                                sanity++;   // Maybe transient errors were are waiting for to be fixed.
                                continue;
                        }
                    }
                    else // i.e. We are about to give up, but there were some timestamps
                    {   // Play with timestamps to set up to wait for reinstate of packets.
                        uint d = (uint)(_nextTimestamp >> 32);
                        eDemImplantDataPacket = CreateDataPacket(_owningThreadId, d, (byte)(_nextTimestamp & 0xff));

                        uint currentTime = DateTimeUtil.UtcNowAsTimeT();

                        // The expected time is not yet behind the wall clock, so the filler is
                        // processed and counting starts over.
                        if (d >= currentTime) // Still can wait for packets trial
                        {
                            // Given we are in tail of collection and timestampped for final packet, process packets at end of stream
                            sanity = 0;    //We have timestamps
                            SystemLogger.Instance.LogInfo(SystemLogStrings.LOG_0055_OneTimeStartTimestampWaiting, _owningThreadId,
                                DateTimeUtil.ToDateTime(d), DateTimeUtil.ToDateTime(currentTime));
                        }
                        else
                        {
                            uint diffSec = currentTime - d;
                            // The filler is still processed while the expected time lags the clock
                            // by at most 20 seconds. For example, expected 1000 and now 1015 gives
                            // 15, so the loop continues. Now 1021 gives 21, which triggers the
                            // failsafe.
                            if (diffSec <= AddItemTimeoutmsx10)
                            {
                                SystemLogger.Instance.LogInfo(SystemLogStrings.LOG_0056_OneTimeStartTimestampWaiting, _owningThreadId, diffSec);
                            }
                            else
                            {
                                // Failsafe equals discard all data
                                ClearForReevaluation();
                                // Resetting the publish anchor makes the next published packet
                                // re-anchor from the start time.
                                _lastPublishTime = DateTime.MinValue;
                                retVal = PhysioTelError.PacketTimeoutFailsafe;
                                break; // Bad situation.  Something unrecoverable.
                            }
                        }
                    }

                    // The converter is null once the stages have been stopped from outside, and
                    // the loop ends then.
                    if (null == _physiologicalPacketConverter)  // If process terminated then done 
                    {
                        SystemLogger.Instance.LogInfo(SystemLogStrings.LOG_0057_ExternalRequestStop, _owningThreadId);
                        bStopRequested = true;
                    }
                    // Is first transient timestamped packet & first packet
                    else if (0 == _nextTimestamp) 
                    {
                        retVal = AddFirstPacket(eDemImplantDataPacket);
                    }
                    else // Subsequent packets
                    {
                        retVal = ProcessNextPacket(eDemImplantDataPacket);
                        if (PhysioTelError.None != retVal)
                        {
                            // If get errors that are not going to be resolved and will cause memory exhaustion and crash - shut down this way - This is a non-terminal request
                            _pipeArgs.PanicEventWaitHandle.Set();
                            break; // Bad situation that we don't know how to recover
                        }

                        retVal = AddNextPacket();
                        if (PhysioTelError.None != retVal)
                        {
                            break;
                        }
                    }
                } // In between packets.
            }
            catch (OutOfMemoryException ex)
            {
                SystemLogger.Instance.LogFatal(SystemLogStrings.LOG_0058_OOM, _owningThreadId, ex);

                PhysioTelErrorEventArgs eventArgs = new PhysioTelErrorEventArgs()
                {
                    ID = _pipeArgs.DumpID,
                    Error = PhysioTelError.OutOfMemory,
                    Fatal = true
                };
                _pipeArgs.OnErrorEvent(eventArgs);

                // If get errors that are not going to be resolved and will cause memory exhaustion and crash - shut down this way - This is a non-terminal request
                _pipeArgs.PanicEventWaitHandle.Set();
            }
            catch (Exception unknownEx)
            {
                SystemLogger.Instance.LogFatal(SystemLogStrings.LOG_0058_OOM, _owningThreadId, unknownEx);

                // If get errors that are not going to be resolved and will cause memory exhaustion and crash - shut down this way - This is a non-terminal request
                _pipeArgs.PanicEventWaitHandle.Set();
            }
            finally
            {
                if (PhysioTelError.None != retVal)
                {
                    SystemLogger.Instance.LogError(SystemLogStrings.LOG_0024_EdemPacketProcessorTaskLoop, _owningThreadId, retVal);
                }
                SystemLogger.Instance.LogTrace(SystemLogStrings.USER_0060_EdemPacketProcessorTaskLoop_Exit, _owningThreadId);
            }
        }

        /// <summary>
        /// This is the callback from the Converter so that outputs can be sent
        /// to where the user expects.
        /// </summary>
        /// <param name="packet">Packet to publish</param>
        private void AddDataPacketLocal(DataPacket packet)
        {
            if (null == _zalsavioDataQueue)
            {
                if (false == SeparatorBase.IsDetectorInstance(_pipeArgs))
                {
                    // Is detector is the only way we should validly, (I think), get a null data queue
                    throw new InvalidOperationException(string.Format(ExceptionStrings.EX_0005_aDemPacketProcessor_DataQueueNotDetectorInstance, _owningThreadId));
                }
            }
            else
            {
                // Time shift to packet handling
                if(DateTime.MinValue == _lastPublishTime) // First call
                {
                    if (DateTime.MinValue == _pipeArgs.StartTime) // Not started, therefore set pre-sample interval
                    {
                        SystemLogger.Instance.LogError(SystemLogStrings.USER_0179_FirstPacketTimeEarlierThanStartTime,
                            packet.DataSourceId, _pipeArgs.EarliestStartTime);
                        _lastPublishTime = _pipeArgs.EarliestStartTime.AddSeconds(_pipeArgs.PreSample);
                    }
                    else
                    {
                        _lastPublishTime = _pipeArgs.StartTime;
                    }
                    SystemLogger.Instance.LogInfo(SystemLogStrings.USER_0194_AddDataPacketStart+SystemLogStrings.USER_0196_AddDataPacketStartPreSample, 
                        _pipeArgs.DumpID, packet.DataSourceId, _lastPublishTime);
                }
                else // Local anchor
                {
                    if (_lastPublishTime < _pipeArgs.StartTime)
                    {
                        _lastPublishTime = _pipeArgs.StartTime;
                    }
                    else
                    {
                        // Each later packet is stamped one period after the previous one, not with
                        // its own arrival time. For example, at 100 ms the stamps go 12:00:00.000,
                        // then .100, then .200.
                        _lastPublishTime = _lastPublishTime.AddMilliseconds(_dataPacketPeriodms);
                    }
                }

                // Publish from local
                if (_lastPublishTime < _pipeArgs.StopTime)
                {
                    packet.Timestamp = _lastPublishTime;
                    _zalsavioDataQueue.AddItem(packet);
                }
                else
                {
                    _threadStopRequested.Set();
                }
            }
        }

        /// <summary>
        /// Creates a packet of NaN values for all channels.
        /// </summary>
        /// <param name="timestamp">Timestamp of the packet</param>
        /// <returns>Packet of NaN values</returns>
        private DataPacket Create0Packet(DateTime timestamp)
        {
            if (null == _tmpMultiValuePacket || null == _tmpSingleValuePacket)
            {
                _tmpMultiValuePacket = new DataPacket() { DataSourceId = (long)_owningThreadId };
                _tmpSingleValuePacket = new DataPacket() { DataSourceId = (long)_owningThreadId };
                int previousIndex = 0;
                for (byte channelId = 0; channelId < _pipeArgs.NumChanArgs; channelId++)
                {
                    // A channel gets samplingRate/10 samples per 100 ms frame. For example, a rate
                    // of 250 gives 25 NaN values, while a rate below 10 gives 0.
                    int numSamples = _pipeArgs.ChanArgs[channelId].SamplingRate / 10;
                    // The whole-second template includes slow channels with one NaN each. The
                    // other template omits them, because those channels only report once per
                    // second.
                    if (0 == numSamples)
                    {
                        _tmpSingleValuePacket.ChannelPackets.Add(new ChannelPacket());
                        _tmpSingleValuePacket.ChannelPackets[previousIndex].ChannelData = new float[1];
                        _tmpSingleValuePacket.ChannelPackets[previousIndex].ChannelId = _pipeArgs.ChanArgs[channelId].PacketIndex;
                        _tmpSingleValuePacket.ChannelPackets[previousIndex].ChannelData[0] = float.NaN;

                    }
                    else
                    {
                        _tmpSingleValuePacket.ChannelPackets.Add(new ChannelPacket());
                        _tmpSingleValuePacket.ChannelPackets[previousIndex].ChannelData = new float[numSamples];
                        _tmpSingleValuePacket.ChannelPackets[previousIndex].ChannelId = _pipeArgs.ChanArgs[channelId].PacketIndex;
                        for (int sampleId = 0; sampleId < numSamples; sampleId++)
                        {
                            _tmpSingleValuePacket.ChannelPackets[previousIndex].ChannelData[sampleId] = float.NaN;
                        }
                    }
                    previousIndex++;
                }

                previousIndex = 0;
                for (byte channelId = 0; channelId < _pipeArgs.NumChanArgs; channelId++)
                {
                    int numSamples = _pipeArgs.ChanArgs[channelId].SamplingRate / 10;
                    if (0 == numSamples)
                    {
                        continue;
                    }
                    _tmpMultiValuePacket.ChannelPackets.Add(new ChannelPacket());
                    _tmpMultiValuePacket.ChannelPackets[previousIndex].ChannelData = new float[numSamples];
                    _tmpMultiValuePacket.ChannelPackets[previousIndex].ChannelId = _pipeArgs.ChanArgs[channelId].PacketIndex;
                    for (int sampleId = 0; sampleId < numSamples; sampleId++)
                    {
                        _tmpMultiValuePacket.ChannelPackets[previousIndex].ChannelData[sampleId] = float.NaN;
                    }
                    previousIndex++;
                }
            }
            // Shallow clone on timestamps is fine because we publish immediately to the same structure.
            var retVal = timestamp.Millisecond == 0 ? _tmpSingleValuePacket.ShallowClone() : _tmpMultiValuePacket.ShallowClone();
            retVal.Timestamp = timestamp;
            return retVal;
        }


        /// <summary>
        /// Publishes NaN packets for periods missed up to now.
        /// </summary>
        private void PublishMissingZeroPackets()
        {
            if (null == _pipeArgs || null == _zalsavioDataQueue)
            {
                return;
            }
            try
            {
                DateTime lastPublishTime = _lastPublishTime;
                if (DateTime.MinValue == lastPublishTime)
                {
                    if (0 == _nextTimestamp)
                    {
                        return; // Nothing to do
                    }
                    // With no publish yet, backfilling starts from the whole second of the
                    // expected packet timestamp.
                    lastPublishTime = DateTimeUtil.ToDateTime(_nextTimestamp >> 32);
                    SystemLogger.Instance.LogInfo(SystemLogStrings.USER_0198_PublishedMissing0EstimatedFromTimestamp, lastPublishTime); // Very unlikely
                }
                else
                {
                    lastPublishTime = lastPublishTime.AddMilliseconds(_dataPacketPeriodms);
                }
                DateTime now = DateTime.UtcNow;
                // The end is truncated to a 100 ms boundary, and periods up to that boundary are
                // backfilled. For example, at 12:00:00.347 the end is .300, and the last packet is
                // stamped before it.
                DateTime stopBackfillingtime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, now.Millisecond / 100 * 100);
                int count = 0;
                while (lastPublishTime < stopBackfillingtime)
                {
                    if (lastPublishTime < _pipeArgs.StopTime)
                    {
                        // The anchor moves with each backfilled packet, so a later real packet
                        // continues one period after the last placeholder.
                        _lastPublishTime = lastPublishTime;
                        var dp = Create0Packet(lastPublishTime);
                        _zalsavioDataQueue.AddItem(dp);
                    }
                    else
                    {
                        _threadStopRequested.Set();
                        break;
                    }
                    lastPublishTime = lastPublishTime.AddMilliseconds(_dataPacketPeriodms);
                    ++count;
                }
                if (0 < count)
                    SystemLogger.Instance.LogInfo(SystemLogStrings.USER_0197_PublishMissing0QueuedPackets, _owningThreadId, count);
            }
            catch (Exception ex)
            {
                SystemLogger.Instance.LogFatal(SystemLogStrings.USER_0180_Exception, _owningThreadId, ex);
            }
        }

        /// <summary>
        /// Packet processing thread.
        /// </summary>
        private void Process()
        {
            _processTaskLoopDone.Reset();
            SystemLogger.Instance.LogInfo(SystemLogStrings.LOG_0023_EdemPacketProcessor, _owningThreadId);
            try
            {
                while (true)
                {
                    // A zero timeout makes this a non-blocking check. The loop rebuilds the stages
                    // and resumes until stop is requested.
                    if (_threadStopRequested.WaitOne(NoPacketTimeout_ms))
                    {
                        SystemLogger.Instance.LogInfo(SystemLogStrings.USER_0059_EdemPacketProcessorExit, _owningThreadId);
                        break;
                    }

                    SystemLogger.Instance.LogTrace(SystemLogStrings.USER_0066_EdemPacketProcessor_RequestPackets, _owningThreadId);
                    if (IsPacketAvailable())
                    {
                        SystemLogger.Instance.LogTrace(SystemLogStrings.USER_0067_EdemPacketProcessor_Process, _owningThreadId);

                        ProcessPacketReceived();

                        SystemLogger.Instance.LogTrace(SystemLogStrings.USER_0084_EdemPacketProcessor_SendPackets, _owningThreadId);
                    }
                    StopThreads();
                    // Placeholders are only published while no stop is requested and only when the
                    // instance is not a detector.
                    if (!_threadStopRequested.WaitOne(NoPacketTimeout_ms) && false == SeparatorBase.IsDetectorInstance(_pipeArgs))
                    {
                        // Only do the backfilling of zeros when there is a destination
                        PublishMissingZeroPackets();
                    }
                }
            }
            catch (ThreadAbortException)
            {
                SystemLogger.Instance.LogError(SystemLogStrings.USER_0020_EdemPacketProcessor_Abortion, _owningThreadId);
                Thread.ResetAbort();
            }
            catch (OutOfMemoryException ex)
            {
                SystemLogger.Instance.LogFatal(SystemLogStrings.LOG_0058_OOM, _owningThreadId, ex);

                PhysioTelErrorEventArgs eventArgs = new PhysioTelErrorEventArgs()
                {
                    ID = _pipeArgs.DumpID,
                    Error = PhysioTelError.OutOfMemory,
                    Fatal = true
                };
                _pipeArgs.OnErrorEvent(eventArgs);

                // If get errors that are not going to be resolved and will cause memory exhaustion and crash - shut down this way - This is a non-terminal request
                _pipeArgs.PanicEventWaitHandle.Set();
            }
            catch (Exception ex)
            {
                SystemLogger.Instance.LogFatal(SystemLogStrings.LOG_0058_OOM, _owningThreadId, ex);

                // If get errors that are not going to be resolved and will cause memory exhaustion and crash - shut down this way - This is a non-terminal request
                _pipeArgs.PanicEventWaitHandle.Set();
            }
            finally
            {
                // Signalling this event releases waits in the input queue that were created with
                // it, before the queue is disposed.
                _packetProcessStopEvent.Set();
                _packetIn.Dispose();
                _packetIn = null;

                StopThreads();

                SystemLogger.Instance.LogInfo(SystemLogStrings.LOG_0025_EdemPacketProcessorTaskLoopCompletion, _owningThreadId);
                // Set last, so Done and Dispose only see completion after the stages have been
                // stopped.
                _processTaskLoopDone.Set();
            }
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            bool result;
            result = _packetProcessStopEvent.Set();

            // The thread gets 250 ms to finish after the stop event. After that it is aborted, and
            // Process catches the abort and resets it.
            if (!_processTaskLoopDone.WaitOne(PipeStageTimeout))
            {
#pragma warning disable CA2000 // Dispose objects before losing scope
                SystemLogger.Instance.LogError(SystemLogStrings.LOG_0027_EdemPacketPacketProcessorCompletionTimeout, _owningThreadId);
                PacketProcessorThread.Abort();
                PacketProcessorThread.Join();
#pragma warning restore CA2000 // Dispose objects before losing scope
            }

            if (null != _packetIn)
            {
                _packetIn.Dispose();
                _packetIn = null;
            }
            _bufferedPackets = null;

            if (null != _physiologicalPacketConverter) _physiologicalPacketConverter.Dispose();
            // The add-item event is set before the collator is disposed, releasing any wave
            // buffers waiting on it.
            result = _addItemEvent.Set();
            if (null != _rawToCalc) _rawToCalc.Dispose();

            _packetProcessStopEvent.Dispose();
            _addItemEvent.Dispose();
        }
    }
}
