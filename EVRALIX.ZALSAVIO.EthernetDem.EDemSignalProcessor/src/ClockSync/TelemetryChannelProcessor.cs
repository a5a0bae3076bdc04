/*
 * Converts implant data packets into one stream of tagged 32-bit words and replays that stream on
 * a worker thread into a separator and up to two aux channels. ProcessPacket is the producer. It
 * checks each packet's timestamp sequence, turns missing tenths of a second into gap words, and
 * writes timer pulses, sentinels, time-sync words and aux words into a circular buffer. RunWorker,
 * started by the constructor, reads the buffer, converts 25 MHz tick counts to seconds and
 * dispatches each word by its tag. Callers should wait on WaitReady before feeding packets,
 * because ProcessPacket rejects them until the worker sets mIsRunning. Stop enqueues an end marker
 * and waits for the done event, and Dispose forces the thread down if it has not finished.
 */
using EVRALIX;
using EVRALIX.Common;
using EVRALIX.Common.Logging;
using EVRALIX.ZALSAVIO.EthernetDem.EDemProtocol;
using EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor;

using System;
using System.IO;
using System.Threading;

namespace ClockSync
{
    /// <summary>Telemetry signal detector</summary>
    internal class TelemetryChannelProcessor : IDisposable
    {
        // Output sample types
        private const UInt32 OST_GAP   = 0x80000000;
        /// <summary>
        /// Tags live in the top byte of a buffer word, as does OST_GAP above. ReadPipe splits any
        /// word with bit 31 set into a tag (top byte) and a payload (low 24 bits), so each tag has
        /// bit 31 set and each payload must fit in 24 bits.
        /// </summary>
        private const UInt32 OST_SIG1  = 0x81000000;
        private const UInt32 OST_SIG2  = 0x83000000;
        private const UInt32 OST_SIG3  = 0xF4000000;
        private const UInt32 OST_SIG4  = 0x85000000;
        /// <summary>
        /// None of the enqueue paths in this class OR this value into a word. ReadPipe assigns it
        /// as the tag when it reads an all-zero word, and takes the following word as the payload.
        /// </summary>
        private const UInt32 OST_GAP32 = 0xF0000000;

        // Maximum timer pulse value
        private const ushort MAX_TIMER_VALUE    = 0x7FFF;
        /// <summary>
        /// 0x8000 is bit 15 of a 16-bit implant data word and marks a sentinel. A sentinel whose
        /// low 15 bits are zero stands for a full 0x8000-tick timer period.
        /// </summary>
        public const ushort SequenceFlag = (MAX_TIMER_VALUE + 1);

        /// <summary>
        /// Packets are numbered in tenths of a second. EnqueueTimestamp expects TimeSubSec to run
        /// 0..9 and then roll Time over by one.
        /// </summary>
        public const int SubSecondsPerSecond = 10;
        /// <summary>
        /// Tick rate of pulse payloads; dividing by it gives seconds. For example, a 0x8000 payload
        /// is 32768 / 25,000,000 ≈ 1.31 ms.
        /// </summary>
        public const UInt32 ClockHz = 25000000;

        /// <summary>
        /// Upper bound on mPrimarySum in EnqueueGap, which keeps the chunk size ClockHz /
        /// mPrimarySum at 1250 ticks or more.
        /// </summary>
        private const UInt32 MAX_COUNT_TO_SAMPLE_SIZE = 20000;

        private const float MAX_TELEMETRY_GAP = 5.0f;

        private const UInt32 MAX_FRAME_TOP_RATE = 5;

        private readonly PipeArgs mArgs;
        private readonly DebugDump mDebug;
        private readonly ulong mId;
        private bool mIsRunning = false;
        /// <summary>
        /// Seconds of pulse time read by the worker but not yet handed to the separator.
        /// HandleSample, HandleSig1Gap and HandleFirstGap add to it and reset it to zero once it is
        /// passed on.
        /// </summary>
        private float mMasterClockSec;

        /// <summary>
        /// Seconds of gap accumulated across consecutive gap words. HandleSample also sets it to
        /// the last pulse length, and it is passed to the separator with each time-sync word.
        /// </summary>
        private float mGapSec;

        /// <summary>Notify about sequence gap</summary>
        private bool mGapNotify;

        /// <summary>
        /// Created only when a channel argument requests the matching data index and null
        /// otherwise; every use checks for null.
        /// </summary>
        private readonly AuxChannel mAuxChannel1, mAuxChannel2;

        /// <summary>
        /// mAuxSum adds up packet Activity values between latches. mAuxSampleTime holds the last
        /// latched sum, which is sent as each packet's OST_SIG3 word.
        /// </summary>
        private UInt32 mAuxSum, mAuxSampleTime;

        /// <summary>
        /// True when the second aux channel samples less than ten times per second. The sum is then
        /// latched only on packets with TimeSubSec 0, so the latched value changes once per second
        /// and is repeated in the other nine packets.
        /// </summary>
        private readonly bool mAuxSimultaneous;

        /// <summary>Sequence synchronization state</summary>
        private UInt32 mLastTimestamp;

        /// <summary>
        /// Time, in seconds, of the first accepted packet or of the packet that last produced an
        /// OST_SIG2 time-sync word; EnqueueTimestampSec measures from it.
        /// </summary>
        private UInt32 mLastPulseCounter;
        /// <summary>
        /// Sub-second counter of the last accepted packet. Together with mLastTimestamp it gives
        /// the next expected (Time, TimeSubSec) pair.
        /// </summary>
        private byte mLastTimestampSec;
        /// <summary>
        /// Sum of pulse values from the packet data, carried between ProcessPacket calls.
        /// </summary>
        private UInt32 mPacketSum;
        /// <summary>
        /// True before the first valid sample and after a sequence gap is filled. While set,
        /// sentinel pulses are tagged OST_GAP instead of OST_SIG1, so the worker treats them as gap
        /// time.
        /// </summary>
        private bool mPrimaryGap;

        /// <summary>
        /// Divisor that sets the EnqueueGap chunk size; zero selects the default 25000-tick (1 ms)
        /// chunk.
        /// </summary>
        private UInt32 mPrimarySum;

        /// <summary>UInt32 circular data buffer for producer/consumer</summary>
        private readonly System.Threading.EventWaitHandle ewhEvralix;
        /// <summary>
        /// Queue between the packet-feeding thread and the worker. Dispose sets it to null, after
        /// which EnqueuePulse returns ERR_WHOOPS.
        /// </summary>
        private EvralixCirc<UInt32> mCircularBuffer;

        /// <summary>
        /// Created signalled, then reset in the constructor just before the worker starts, so
        /// WaitReady blocks until RunWorker sets it.
        /// </summary>
        private readonly ManualResetEvent mebSetupDone = new ManualResetEvent(true);
        private readonly Thread processThread;

        /// <summary>
        /// Chosen once by InitSeparator from the caller arguments.
        /// </summary>
        private readonly SeparatorBase mSep;

        /// <summary>
        /// The order here matters. The separator must exist before the aux channels, which take its
        /// Abort and PreSampleSeconds, and the buffer must exist before the worker thread starts
        /// reading it.
        /// </summary>
        public TelemetryChannelProcessor(ulong aImplantID, PipeArgs aCallerArgs)
        {
            SystemLogger.Instance.LogTrace(SignalProcessorLogMessages.DetectorMethodEnter, aImplantID);

            mIsRunning = false;
            // Start in gap mode so that sentinels arriving before the first valid sample count as
            // gap time.
            mPrimaryGap = true;
            mArgs = aCallerArgs;
            mId = aImplantID;
            InitSeparator(out mSep);

            // Create aux channel(s) if requested
            for(uint i = 0; i < mArgs.NumChanArgs; i++)
            {
                // If several channel arguments name the same aux index, the last one wins, because
                // each match replaces the field.
                if (mArgs.ChanArgs[i].DataIndex == (uint)EDemImplantDataPacket.DataTypeIndex.Aux1)
                    mAuxChannel1 = new AuxChannel(mArgs, i, mSep.Abort, mSep.PreSampleSeconds());
                if (mArgs.ChanArgs[i].DataIndex == (uint)EDemImplantDataPacket.DataTypeIndex.Aux2)
                {
                    mAuxChannel2 = new AuxChannel(mArgs, i, mSep.Abort, mSep.PreSampleSeconds());
                    // mAuxSimultaneous follows the Aux2 channel only.
                    mAuxSimultaneous = mArgs.ChanArgs[i].SamplingRate < SubSecondsPerSecond;
                }
            }

            // compute the size of the buffer based on the size of a data packet
            float lFrameSec = mArgs.NominalFrameSeconds();
            int lFramesPer = mArgs.NumOfMulti + 1; // number of frames per data packet
            // Packets per second. For example, a 0.02 s frame with NumOfMulti 1 gives 2 frames per
            // packet and 100 packets/s, so the buffer is built with 10 and 500.
            double lPktsPerSec = (1.0 / lFrameSec) * lFramesPer;

            // Manual-reset handle given to the buffer. Stop sets it on timeout, and Dispose sets
            // it before waiting for the worker.
            ewhEvralix = new System.Threading.EventWaitHandle(false, EventResetMode.ManualReset);
            mCircularBuffer = new EvralixCirc<UInt32>(
                (UInt32)(lPktsPerSec / 10),		/* 0.1 second */
                (UInt32)(lPktsPerSec * 5),		/* 5.0 seconds */
                ewhEvralix);

            // Reset before Start, so a WaitReady call cannot see the initial signalled state
            // before the worker runs.
            mebSetupDone.Reset(); //wait for a new event
            processThread = new Thread(new ParameterizedThreadStart(RunWorker));
            processThread.Name = string.Format("ProcessThread_{0}", mId);
            processThread.Start();

            // Debug dump file entire contents of process buffer (for MatLab visualization).
            mDebug = new DebugDump();
            // Bit 0x02 of DumpFlags enables the debug dump. A failure to open the file is only
            // logged, and the detector keeps running.
            if ((mArgs.DumpFlags & 0x02) != 0)
            {
                string fileName = string.Format(@"PulseCounters_{0}.db", mArgs.DumpID);
                try
                {
                    mDebug.Open(fileName);
                }
                catch (IOException e)
                {
                    SystemLogger.Instance.LogError(SignalProcessorLogMessages.DetectorIOException, fileName, e);
                }
            }
        }

        /// <summary>
        /// Producer entry: validates the packet, records its timestamp, then writes the aux word
        /// and one buffer word per data value. Any enqueue failure stops the loop and returns that
        /// error, leaving mPacketSum unchanged; words already written stay in the buffer.
        /// </summary>
        public PhysioTelError ProcessPacket(EDemImplantDataPacket aPulseData)
        {
            PhysioTelError ret = PhysioTelError.None;
            UInt32 sum = this.mPacketSum;

            // A wrong ID or a stopped worker returns at once without touching the sequence state.
            if (mId != aPulseData.ImplantId)
            {
                ret = PhysioTelError.WrongID;
                SystemLogger.Instance.LogError(SignalProcessorLogMessages.DetectorIdMismatch, aPulseData.ImplantId.ToString("X8"), mId.ToString("X8"));
            }
            else if (!mIsRunning)
            {
                ret = PhysioTelError.DetectorStopped;
            }
            else
            {
                // EnqueueTimestamp may already have written gap words for missing tenths before
                // this packet's own data is added.
                ret = EnqueueTimestamp(aPulseData);
                if (PhysioTelError.None == ret)
                {
                    if (null != mAuxChannel2)
                    {
                        // When Aux2 exists, every accepted packet writes one OST_SIG3 word. With
                        // latching on every packet, the word carries this packet's Activity;
                        // otherwise it carries the sum latched at the last TimeSubSec 0 packet.
                        mAuxSum += aPulseData.Activity;
                        if (!mAuxSimultaneous || (0 == aPulseData.TimeSubSec))
                        {
                            mAuxSampleTime = mAuxSum;
                            mAuxSum = 0;
                        }
                        ret = EnqueuePulse(mAuxSampleTime | OST_SIG3);
                    }
                }

                if (PhysioTelError.None == ret)
                {
                    for (int i = 0; i < aPulseData.DataCount; i++)
                    {
                        UInt32 pulse;
                        UInt16 data = aPulseData.ImplantData[i];
                        // Because + binds tighter than &, this tests data & 0x8000, the sentinel
                        // bit.
                        if (0 != (data & MAX_TIMER_VALUE + 1))
                        {
                            // sentinel encountered
                            bool alter = false;
                            pulse = (UInt16)(data & MAX_TIMER_VALUE);
                            // A zero count after masking means a full timer period, so 0x8000 is
                            // used. A nonzero count also triggers the time-sync check below.
                            if (0 == pulse)
                            {
                                pulse = MAX_TIMER_VALUE + 1;
                            }
                            else
                            {
                                alter = true;
                            }
                            sum += pulse;
                            // While mPrimaryGap is set, the sentinel counts as gap time (OST_GAP);
                            // otherwise it is time added to the master clock (OST_SIG1).
                            if (mPrimaryGap)
                                ret = EnqueuePulse(pulse | OST_GAP);
                            else
                                ret = EnqueuePulse(pulse | OST_SIG1);
                            if (PhysioTelError.None != ret)
                            {
                                break;
                            }

                            if (alter)
                            {
                                // Enqueued after the sentinel pulse, so the worker sees the pulse
                                // before any time-sync word it produces.
                                ret = EnqueueTimestampSec(aPulseData.Time);
                                if (PhysioTelError.None != ret)
                                {
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // valid sample
                            pulse = data;
                            sum += pulse;
                            ret = EnqueuePulse(pulse);
                            if (PhysioTelError.None != ret)
                            {
                                break;
                            }
                            // The first valid sample ends gap mode, so later sentinels are tagged
                            // OST_SIG1.
                            mPrimaryGap = false;
                        }
                    }
                }
            }

            if (PhysioTelError.None != ret)
            {
                return ret;
            }
            else
            {
                // Only a fully successful packet stores the running sum.
                mPacketSum = sum;
                return ret;
            }
        }

        /// <summary>
        /// Flushes both aux channels with the given error and returns false if either flush fails.
        /// A failure in the first channel does not skip the second.
        /// </summary>
        private bool FlushAuxChannels(PhysioTelError aError)
        {
            SystemLogger.Instance.LogTrace(SignalProcessorLogMessages.FlushAuxChannelsEnter, mId, aError);

            bool ret = true;

            if (null != mAuxChannel1)
            {
                if (!mAuxChannel1.Flush(aError))
                    ret = false;
            }
            if (null != mAuxChannel2)
            {
                if (!mAuxChannel2.Flush(aError))
                    ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Advances each existing aux channel's clock by the same number of seconds. When both
        /// report errors, the first channel's error is returned.
        /// </summary>
        private PhysioTelError UpdateAuxClocks(float aTimestampSec)
        {
            PhysioTelError ret = PhysioTelError.None;
            if (null != mAuxChannel1)
            {
                ret = mAuxChannel1.UpdateAuxTime(aTimestampSec);
            }

            if (null != mAuxChannel2)
            {
                PhysioTelError r = mAuxChannel2.UpdateAuxTime(aTimestampSec);
                if (PhysioTelError.None == ret)
                {
                    ret = r;
                }
            }

            return ret;
        }

        /// <summary>
        /// Aux channels are flushed here only when a separator exists; failures are logged, not
        /// returned.
        /// </summary>
        private void FlushSepAux(PhysioTelError aError)
        {
            if (null != mSep)
            {
                if (!mSep.Flush(aError))
                {
                    SystemLogger.Instance.LogError(SignalProcessorLogMessages.FlushSeparatorFailed, mId, aError);
                }
                if (!FlushAuxChannels(aError))
                {
                    SystemLogger.Instance.LogError(SignalProcessorLogMessages.FlushAuxChannelsFailed, mId, aError);
                }
            }
        }

        /// <summary>
        /// Continuously reads packets from the circular buffer and notifies client of data.
        /// </summary>
        public void RunWorker(object o)
        {
            SystemLogger.Instance.LogInfo(SignalProcessorLogMessages.ProcessThreadStarting, mId);
            PhysioTelError ret = PhysioTelError.None;
            // Setting mIsRunning before mebSetupDone lets a caller that returns from WaitReady
            // feed packets immediately.
            mIsRunning = true;
            mebSetupDone.Set(); //set the flag indicating this thread is running

            try
            {
                do
                {
                    UInt32 dword;
                    UInt32 nDwords;
                    // ReadPipe's first out parameter is the tag, so nDwords receives the tag (0
                    // for untagged words) and dword receives the payload.
                    ret = ReadPipe(out nDwords, out dword);
                    if (ret != PhysioTelError.None)
                    {
                    }
                    else if (mArgs.PanicEventWaitHandle.WaitOne(0))
                    {
                        // A set panic handle, which Stop sets on timeout, ends the loop after the
                        // word just read; that word is not processed.
                        ret = PhysioTelError.ERR_PANIC;
                        FlushSepAux(ret);
                    }
                    else
                    {
                        switch (nDwords)
                        {
                            // Untagged words are timer pulses. Right after a reported gap, the
                            // first one is also handled as gap time, and this clears the flag.
                            case 0: //normal condition
                                if (mGapNotify)
                                {
                                    ret = HandleFirstGap(dword);
                                    mGapNotify = false;
                                }
                                else
                                {
                                    ret = HandleSample(dword);
                                }
                                break;
                            case OST_GAP:
                                ret = HandleFirstGap(dword);
                                break;
                            case OST_SIG1:
                                ret = HandleSig1Gap(dword);
                                break;
                            // OST_SIG2 carries the seconds difference times 1000 from
                            // EnqueueTimestampSec. It goes to the separator with the current
                            // mGapSec and to each aux channel, and only the last channel's result
                            // is kept.
                            case OST_SIG2:
                                SystemLogger.Instance.LogTrace(SignalProcessorLogMessages.ProcessHandleGap, mId, dword, (float)dword);
                                if (null != mSep)
                                    mSep.HandleTimeSync(mGapSec, dword);
                                if (null != mAuxChannel1)
                                    ret = mAuxChannel1.ForwardTimeSyncInfo(dword);
                                if (null != mAuxChannel2)
                                    ret = mAuxChannel2.ForwardTimeSyncInfo(dword);
                                break;
                            case OST_GAP32:
                                ret = HandleGap32(dword);
                                break;
                            case OST_SIG3:
                                ret = HandleSig3(dword);
                                break;
                            // End marker written by Stop: flush everything and return. The finally
                            // block still runs and, because the result is Done, reports no error.
                            case OST_SIG4:
                                SystemLogger.Instance.LogTrace(SignalProcessorLogMessages.ProcessHandleSig4, mId);
                                ret = PhysioTelError.Done;
                                FlushSepAux(ret);
                                return;
                            // An unknown tag ends the loop with ERR_BAD_RSCODE.
                            default:
                                SystemLogger.Instance.LogError(SignalProcessorLogMessages.ProcessBadSample, mId, nDwords);
                                ret = PhysioTelError.ERR_BAD_RSCODE;
                                break;
                        }
                    }
                }
                while (ret == PhysioTelError.None);
                // The loop exits only when ret is not None, so the aux channels are always flushed
                // on this path.
                if (ret != PhysioTelError.None)
                {
                    FlushAuxChannels(ret);
                }

            }
            catch (ThreadAbortException)
            {
                SystemLogger.Instance.LogError(SignalProcessorLogMessages.DetectorThreadAbort, mId);
                // ResetAbort cancels the abort raised by Dispose, so the finally block can finish
                // and set the done event.
                Thread.ResetAbort();
            }
            catch (Exception e)
            {
                SystemLogger.Instance.LogFatal(SignalProcessorLogMessages.UnexpectedExceptionInProcessThread, mId, e);
            }
            finally
            {
                // None and Done are normal exits. Any other result makes ProcessPacket refuse
                // further packets and is reported to the client unless NotifyClientError filters
                // it.
                if (ret != PhysioTelError.None && ret != PhysioTelError.Done)
                {
                    mIsRunning = false;
                    SystemLogger.Instance.LogError(SignalProcessorLogMessages.ProcessThreadExitUnexpected, mId, ret);
                    NotifyClientError(ret);
                }
                SystemLogger.Instance.LogInfo(SignalProcessorLogMessages.ProcessThreadExiting, mId);
                // Set on every exit path; Stop, WaitDone and Dispose wait on it.
                mArgs.DoneEventWaitHandle.Set();
            }
        }

        /// <summary>
        /// Reads one buffer word and splits it into tag and payload. An all-zero word is a prefix:
        /// the tag becomes OST_GAP32 and the next word is the payload, unless that word has bit 31
        /// set, in which case its own tag replaces it. Example: 0x81008000 gives tag 0x81000000
        /// (OST_SIG1) and payload 0x8000.
        /// </summary>
        private PhysioTelError ReadPipe(out UInt32 aDword, out UInt32 aDwordCount)
        {
            aDword = 0;
            PhysioTelError ret = mCircularBuffer.Read(out aDwordCount);
            if (ret == PhysioTelError.None && aDwordCount == 0)
            {
                aDword = OST_GAP32;
                // Both the prefix word and the payload word are written to the debug dump.
                mDebug.Dump(aDwordCount);
                ret = mCircularBuffer.Read(out aDwordCount);
            }
            if (ret == PhysioTelError.None)
            {
                mDebug.Dump(aDwordCount);
                if ((aDwordCount & OST_GAP) != 0)
                {
                    aDword = aDwordCount & 0xFF000000;
                    aDwordCount = aDwordCount & 0x00FFFFFF;
                }
            }
            else
            {
                SystemLogger.Instance.LogError(SignalProcessorLogMessages.ReadPipeFailed, mId, ret);
            }
            return ret;
        }

        /// <summary>
        /// Adds a sentinel pulse to the master clock. The separator hears of it only when the total
        /// passes MaxPulseSec; it is then reported as a gap, and the next untagged sample is routed
        /// through HandleFirstGap. A zero payload is rejected; otherwise the aux clocks always
        /// advance by the pulse.
        /// </summary>
        private PhysioTelError HandleSig1Gap(UInt32 aPulse)
        {
            PhysioTelError ret = PhysioTelError.None;

            if (0 == aPulse)
            {
                ret = PhysioTelError.ERR_ZERO_PULSE;
            }
            else
            {
                float f = aPulse / (float)ClockHz;
                if (null != mSep)
                {
                    // Skip ahead if falling too far behind.
                    mMasterClockSec += f;
                    if (mMasterClockSec > mArgs.MaxPulseSec)
                    {
                        ret = mSep.HandleGap(mMasterClockSec);
                        mGapNotify = true;
                        mGapSec = 0;
                        mMasterClockSec = 0;
                    }
                }

                PhysioTelError r = UpdateAuxClocks(f);
                if (PhysioTelError.None == ret)
                {
                    ret = r;
                }
            }

            return ret;
        }

        /// <summary>
        /// Adds gap words into mGapSec, first folding in any unreported master-clock time. Before
        /// the separator sends its first frame, the gap keeps growing and gives ERR_NO_SIGNAL once
        /// it exceeds the maximum latency while active. After that, each gap is reported at once
        /// and mGapNotify is set. HandleGap's own result is not used.
        /// </summary>
        private PhysioTelError HandleFirstGap(UInt32 aPulse)
        {
            PhysioTelError ret = PhysioTelError.None;
            if (0 == aPulse)
            {
                ret = PhysioTelError.ERR_ZERO_PULSE;
            }
            else
            {
                float f = aPulse / (float)ClockHz;
                PhysioTelError r = UpdateAuxClocks(f);
                if (null != mSep)
                {
                    f += mMasterClockSec;
                    mMasterClockSec = 0;
                    mGapSec += f;

                    if (!mSep.FirstFrameSent)
                    {
                        // not receiving data yet, so a long gap may not be a
                        // sequence error but rather an adapter start problem!
                        if (mSep.IsActive() && (mGapSec > mSep.GetMaxLatencySec()))
                        {
                            // failed - disable the device and report error
                            ret = PhysioTelError.ERR_NO_SIGNAL;
                        }
                    }
                    else
                    {
                        // normal gap notification
                        mSep.HandleGap(mGapSec);
                        mGapNotify = true;
                        mGapSec = 0;
                    }
                }
                if (PhysioTelError.None == ret)
                {
                    ret = r;
                }
            }
            return ret;
        }

        /// <summary>
        /// Normal path for an untagged pulse. Its time is added to the master clock and, if within
        /// MaxPulseSec, passed to HandlePulse; longer totals are treated as gaps. Example: with
        /// MaxPulseSec 1.0, a 0x7FFF payload (≈1.31 ms) goes to HandlePulse, and mGapSec becomes
        /// that value.
        /// </summary>
        private PhysioTelError HandleSample(UInt32 aPulse)
        {
            PhysioTelError ret = PhysioTelError.None;

            float f = aPulse / (float)ClockHz;
            PhysioTelError r = UpdateAuxClocks(f);
            if (null != mSep)
            {
                mMasterClockSec += f;
                // A zero total returns early, leaving mMasterClockSec at zero and discarding the
                // aux result.
                if (0 == mMasterClockSec)
                {
                    ret = PhysioTelError.ERR_ZERO_PULSE;
                    return ret;
                }
                if (mMasterClockSec > mArgs.MaxPulseSec)
                {
                    if (!mSep.FirstFrameSent)
                    {
                        // not receiving data yet, so a long gap may not be
                        // sequence error but rather an adapter start problem!
                        mGapSec += mMasterClockSec;
                        if (mSep.IsActive() && (mGapSec > mSep.GetMaxLatencySec()))
                        {
                            // failed - disable the device and report error
                            ret = PhysioTelError.ERR_NO_SIGNAL;
                        }
                    }
                    else
                    {
                        // normal gap notification
                        mSep.HandleGap(mMasterClockSec);
                        mGapSec = 0;
                    }
                }
                else
                {
                    // Even a short pulse fails with ERR_NO_SIGNAL if the separator, still waiting
                    // for its first frame, has accumulated more time than its maximum latency.
                    if ((!mSep.FirstFrameSent) && mSep.IsActive() && (mSep.GetAccumTime() > mSep.GetMaxLatencySec()))
                    {
                        ret = PhysioTelError.ERR_NO_SIGNAL;
                        return ret;
                    }
                    // normal case
                    ret = mSep.HandlePulse(mMasterClockSec);
                    mGapSec = mMasterClockSec;
                }
                // Reached on every path that does not return early, so the clock restarts for the
                // next pulse.
                mMasterClockSec = 0;
            }

            if (PhysioTelError.None == ret)
            {
                ret = r;
            }
            return ret;
        }

        /// <summary>
        /// Handles the payload of a zero-prefixed word, used only when Aux1 exists. Values outside
        /// 1..255 are skipped with an info log and no error. Otherwise payload / 5 goes to the aux
        /// channel; for example, 100 becomes 20.0.
        /// </summary>
        private PhysioTelError HandleGap32(UInt32 aPulse)
        {
            PhysioTelError ret = PhysioTelError.None;
            if (null != mAuxChannel1)
            {
                if (0 == aPulse)
                {
                    SystemLogger.Instance.LogInfo(SignalProcessorLogMessages.ProcessSkipGapFromZeroPulse, mId);
                    return ret;
                }
                else if (255 < aPulse)
                {
                    SystemLogger.Instance.LogInfo(SignalProcessorLogMessages.ProcessSkipGapTooBig, mId, aPulse.ToString("X"));
                    return ret;
                }
                float f = aPulse / 5f;
                ret = mAuxChannel1.ProcessSample(f);
                if (PhysioTelError.None != ret)
                {
                    SystemLogger.Instance.LogInfo(SignalProcessorLogMessages.ProcessProcessSampleErrorInSkip, mId, ret);
                }
            }
            return ret;
        }

        private PhysioTelError HandleSig3(UInt32 aPulse)
        {
            // Aux2 word written by ProcessPacket; the 24-bit payload is passed unscaled as a
            // float.
            PhysioTelError ret = PhysioTelError.None;
            if (null != mAuxChannel2)
            {
                float f = aPulse;
                ret = mAuxChannel2.ProcessSample(f);
                if (PhysioTelError.None != ret)
                {
                    SystemLogger.Instance.LogInfo(SignalProcessorLogMessages.ProcessProcessSampleError, mId, ret);
                }
            }
            return ret;
        }

        private void NotifyClientError(PhysioTelError error)
        {
            // ERR_NO_SIGNAL and ERR_CIRC_USER_ABORT end the worker without a client event. Every
            // other error is raised as fatal through OnErrorEvent with the dump ID.
            if (PhysioTelError.ERR_NO_SIGNAL == error)
                return;
            if (PhysioTelError.ERR_CIRC_USER_ABORT == error)
            {
                return;
            }
            PhysioTelErrorEventArgs args = new PhysioTelErrorEventArgs();
            args.ID = mArgs.DumpID;
            args.Error = error;
            args.Fatal = true;
            mArgs.OnErrorEvent(args);
        }

        /// <summary>
        /// Instantiate a data source
        /// </summary>
        /// <param name="aSep">Output member variable</param>
        private void InitSeparator(out SeparatorBase aSep)
        {
            // A nonzero EncodedID takes priority. The single separator needs both NumOfMulti 1 and
            // PrependSync, and everything else gets the multi separator.
            if (0 != mArgs.EncodedID)
            {
                aSep = new HdSeparator(mArgs);
            }
            else if (1 == mArgs.NumOfMulti && mArgs.PrependSync)
            {
                aSep = new SingleSeparator(mArgs);
            }
            else
            {
                aSep = new MultiSeparator(mArgs);
            }
        }

        /// <summary>
        /// Checks the packet's (Time, TimeSubSec) against the expected next tenth and, for small
        /// jumps, writes gap words covering the missing time. The first packet must start a second,
        /// be at most 1 s ahead of UtcNow and not precede EarliestStartTime; it also sets StartTime
        /// PreSample seconds later.
        /// </summary>
        private PhysioTelError EnqueueTimestamp(EDemImplantDataPacket aDataPacket)
        {
            PhysioTelError ret = PhysioTelError.None;
            // Zero means no packet has been accepted yet. A rejected first packet leaves it at
            // zero, so the next packet is tried as a first packet again.
            if (0 == mLastTimestamp)
            {
                if (0 != aDataPacket.TimeSubSec)
                {
                    ret = PhysioTelError.TimestampEarly;
                }
                else
                {
                    DateTime tStart = DateTimeUtil.ToDateTime(aDataPacket.Time);
                    if (tStart > DateTime.UtcNow.AddSeconds(1.0))
                    {
                        ret = PhysioTelError.TimestampFuture;
                        SystemLogger.Instance.LogError(SignalProcessorLogMessages.EnqueueTimestampInTheFuture, mId, tStart.ToString(StringDecoder.GetString(19427)), DateTime.UtcNow.ToString(StringDecoder.GetString(19427)));
                    }
                    else if (tStart < mArgs.EarliestStartTime)
                    {
                        ret = PhysioTelError.TimestampEarly;
                        SystemLogger.Instance.LogError(SignalProcessorLogMessages.EnqueueTimestampBadClock, mId, tStart.ToString(StringDecoder.GetString(19427)), mArgs.EarliestStartTime.ToString(StringDecoder.GetString(19427)));
                    }
                    else
                    {
                        mLastPulseCounter = aDataPacket.Time;

                        // Jump pre sample ahead.
                        mArgs.StartTime = DateTimeUtil.ToDateTime(aDataPacket.Time + mArgs.PreSample);
                        SystemLogger.Instance.LogInfo(SignalProcessorLogMessages.EnqueueTimestampInitialState, mId, mArgs.StartTime.ToString(StringDecoder.GetString(19427)));
                    }
                }
            }
            else
            {
                // Sequence mathematics assume 10 times per second.
                UInt32 expectedTimestamp = mLastTimestamp;
                // Examples: last (100, 9) expects (101, 0); last (100, 3) expects (100, 4).
                int expectedCounter = mLastTimestampSec + 1;
                if (expectedCounter >= SubSecondsPerSecond)
                {
                    expectedTimestamp++;
                    expectedCounter = 0;
                }
                if (expectedTimestamp != aDataPacket.Time || expectedCounter != aDataPacket.TimeSubSec)
                {
                    SystemLogger.Instance.LogError(SignalProcessorLogMessages.UnexpectedTimestampSequence,mId, aDataPacket.Time, aDataPacket.TimeSubSec, expectedTimestamp, expectedCounter);

                    // Try to fix when small.
                    UInt64 we = ((UInt64)expectedTimestamp * SubSecondsPerSecond) + (UInt64)expectedCounter;
                    UInt64 pkt = ((UInt64)aDataPacket.Time * SubSecondsPerSecond) + aDataPacket.TimeSubSec;
                    // The UInt64 subtraction wraps for an older packet, and the cast to Int64
                    // turns that into a negative gap.
                    Int64 gap = (Int64)(pkt - we);
                    if (gap < 0)
                    {
                        // Fatal.
                        ret = PhysioTelError.TimestampLate;
                        SystemLogger.Instance.LogWarning(SignalProcessorLogMessages.ImplantPacketLag, mId);
                    }
                    else if (gap < 50)
                    {
                        // Converts tenths to ticks: a gap of 3 tenths gives 3 × 25,000,000 / 10 =
                        // 7,500,000 ticks. Gaps of 50 tenths (5 s) or more take the fatal branch
                        // below.
                        UInt64 largeVal = ((UInt64)gap) * ClockHz / SubSecondsPerSecond;
                        if (largeVal >= UInt32.MaxValue)
                        {
                            throw new Exception(SignalProcessorLogMessages.SequenceGapOverflow);
                        }
                        UInt32 value = (UInt32)(largeVal & 0xFFFFFFFF);
                        ret = EnqueueGap(value, false);
                        // Back in gap mode, so this packet's sentinels before its first valid
                        // sample are tagged OST_GAP.
                        mPrimaryGap = true;
                    }
                    else
                    {
                        // The client is notified here directly. ProcessPacket then returns this
                        // error without writing the packet's data.
                        ret = PhysioTelError.DSISOURCE_ERR_GAP_TOO_LARGE;
                        PhysioTelErrorEventArgs args = new PhysioTelErrorEventArgs();
                        args.ID = mArgs.DumpID;
                        args.Error = ret;
                        args.Fatal = true; // Terminating due to large gap.
                        mArgs.OnErrorEvent(args);
                    }
                }
            }

            switch (ret)
            {
                case PhysioTelError.None:
                case PhysioTelError.DSISOURCE_ERR_GAP_TOO_LARGE:
                    // A too-large gap still advances the expected sequence to this packet. Early
                    // and late packets leave it unchanged.
                    mLastTimestamp = aDataPacket.Time;
                    mLastTimestampSec = aDataPacket.TimeSubSec;
                    break;
                case PhysioTelError.TimestampEarly:
                    break;
                case PhysioTelError.TimestampLate:
                    break;
                default:
                    break;
            }

            // accumulates across calls but is reset here each packet
            mPacketSum = 0;
            return ret;
        }

        /// <summary>
        /// Writes one word with a 2000 ms timeout. On failure the buffer is flushed, and the write
        /// error, not the flush result, is returned.
        /// </summary>
        private PhysioTelError EnqueuePulse(UInt32 aPulse)
        {
            if (null == mCircularBuffer)
            {
                return PhysioTelError.ERR_WHOOPS;
            }

            PhysioTelError ret = mCircularBuffer.Write(aPulse, 2000);
            if (PhysioTelError.None != ret)
            {
                SystemLogger.Instance.LogWarning(SignalProcessorLogMessages.EnqueuePulseWriteFailed, mId, ret);

                PhysioTelError flushRet = mCircularBuffer.Flush();
                if (PhysioTelError.None != flushRet)
                    SystemLogger.Instance.LogWarning(SignalProcessorLogMessages.EnqueuePulseFlushFailed, mId, flushRet);
            }
            return ret;
        }

        /// <summary>
        /// Blocks until RunWorker has started. The default -1 waits without limit, and false means
        /// the timeout elapsed.
        /// </summary>
        public bool WaitReady(int aTimeout = -1)
        {
            bool ready = mebSetupDone.WaitOne(aTimeout);
            return ready;
        }

        /// <summary>
        /// Asks the worker to finish by writing OST_SIG4 after all queued words, then waits for the
        /// done event. On timeout it sets the buffer handle and the panic handle so the worker can
        /// stop.
        /// </summary>
        public void Stop(int aTimeout = -1)
        {
            SystemLogger.Instance.LogTrace(StringDecoder.GetString(20277), mId, aTimeout);
            if (null != mCircularBuffer)
            {
                lock (mCircularBuffer)
                {
                    PhysioTelError ret = EnqueuePulse(OST_SIG4);
                    if (PhysioTelError.None == ret)
                    {
                        mCircularBuffer.Flush();
                    }
                    else
                    {
                        SystemLogger.Instance.LogInfo(StringDecoder.GetString(20334), mId, ret);
                    }
                }
            }
            if (!mArgs.DoneEventWaitHandle.WaitOne(aTimeout))
            {
                ewhEvralix.Set();
                mArgs.PanicEventWaitHandle.Set();
                SystemLogger.Instance.LogError(StringDecoder.GetString(20449), mId);
            }
            Thread.Sleep(0);
        }

        /// <summary>
        /// Waits in turn for the worker, each aux channel and the separator, giving each the same
        /// aTimeout. The first false result stops the chain, and only a separator failure is
        /// logged.
        /// </summary>
        public bool WaitDone(int aTimeout = -1)
        {
            bool done = mArgs.DoneEventWaitHandle.WaitOne(aTimeout);
            if (done)
            {
                done = null == mAuxChannel1 || mAuxChannel1.Done(aTimeout);
                if (done)
                {
                    done = null == mAuxChannel2 || mAuxChannel2.Done(aTimeout);
                    if (done)
                    {
                        done = mSep.Done(aTimeout);
                        if (!done)
                        {
                            SystemLogger.Instance.LogError(StringDecoder.GetString(20552), aTimeout);
                        }
                    }
                }
            }
            return done;
        }

        /// <summary>
        /// Split a gap into pulses small enough for the separator and enqueue them.
        /// </summary>
        private PhysioTelError EnqueueGap(UInt32 aGap, bool aSentinel)
        {
            // The chunk is ClockHz / mPrimarySum (at least 1250 ticks), or 25000 ticks when
            // mPrimarySum is zero. Whole chunks are written while the remainder is at least twice
            // a chunk, then the rest goes as one word, so each payload stays below 2 × chunk.
            // Example: 7,500,000 ticks give 299 words of 25000 plus a last word of 25000, 300 in
            // all.
            PhysioTelError ret = PhysioTelError.None;
            UInt32 chunk;
            if (0 != mPrimarySum)
            {
                if (mPrimarySum > MAX_COUNT_TO_SAMPLE_SIZE)
                    mPrimarySum = MAX_COUNT_TO_SAMPLE_SIZE;
                chunk = ClockHz / mPrimarySum;
            }
            else
                chunk = 25000;
            UInt32 limit = chunk * 2;
            while (0 != aGap)
            {
                UInt32 pulse;
                if (aGap < limit)
                {
                    pulse = aGap;
                    aGap = 0;
                }
                else
                {
                    pulse = chunk;
                    aGap -= pulse;
                }
                // aSentinel selects OST_SIG1 (clock time) over OST_GAP (gap time). A zero gap
                // writes nothing.
                if (aSentinel)
                    pulse |= OST_SIG1;
                else
                    pulse |= OST_GAP;
                ret = EnqueuePulse(pulse);
                if (PhysioTelError.None != ret)
                {
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Add internal gap from the current timestamp to the new timestamp generating an internal TimeSync packet in the process.
        /// </summary>
        private PhysioTelError EnqueueTimestampSec(UInt32 aTime)
        {
            // Writes a time-sync word only when this packet's Time is at least 10 s past
            // mLastPulseCounter. Example: 1012 against 1000 gives 12 × 1000 = 12000 tagged
            // OST_SIG2, and mLastPulseCounter moves to 1012 only if the write succeeds.
            PhysioTelError ret = PhysioTelError.None;
            UInt32 gap = aTime - mLastPulseCounter;
            if (gap < 10)
            {
                // no real gap, go on
            }
            else
            {
                gap *= 1000;
                gap |= OST_SIG2;
                ret = EnqueuePulse(gap);
                if (PhysioTelError.None == ret)
                {
                    mLastPulseCounter = aTime;
                }
            }
            return ret;
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Sets the buffer handle and gives the worker 250 ms to set the done event before
            // aborting and joining it; RunWorker catches the abort. Owned objects are disposed
            // afterwards. The buffer field is cleared so later EnqueuePulse calls return
            // ERR_WHOOPS, and the debug dump is closed whether or not it was opened.
            ewhEvralix.Set();
            if (!mArgs.DoneEventWaitHandle.WaitOne(250))
            {
                SystemLogger.Instance.LogFatal(SignalProcessorLogMessages.ImplantAbortFailed, mId);
                processThread.Abort();
                processThread.Join();
            }
            mebSetupDone.Dispose();

            if (null != mAuxChannel1)
            {
                mAuxChannel1.Dispose();
            }
            if (null != mAuxChannel2)
            {
                mAuxChannel2.Dispose();
            }
            if (null != mSep)
                mSep.Dispose();
            if (mCircularBuffer != null)
            {
                mCircularBuffer.Dispose();
                mCircularBuffer = null;
            }
            ewhEvralix.Dispose();
            mDebug.Close();
        }

        #endregion
    }
}
