using System;
using System.Threading;
using EVRALIX.Common;
using EVRALIX.Common.Logging;
using EVRALIX.ZALSAVIO.EthernetDem.EDemProtocol;
using EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor
{
    /// <summary>
    /// PipeArgs.cs - a central place to define arguments to the Physio Telemetry signal processing threads.
    /// </summary>
    public class PipeArgs
    {
        #region Public Fields

        /// <summary>
        /// Pre sample.
        /// </summary>
        public ushort PreSample;

        /// <summary>
        /// Post sample.
        /// </summary>
        public ushort PostSample;

        /// <summary>
        /// Maximum desired latent time in milliseconds.
        /// </summary>
        public ulong MaxLatencyMsec;

        /// <summary>
        /// Nominal desired latent time in milliseconds.
        /// </summary>
        public ulong NomLatencyMsec;

        /// <summary>
        /// Whether to process a continuous stream of data.
        /// </summary>
        public bool Continuous;

        /// <summary>
        /// Maximum number of samples per channel in each segment that goes to the out queue.
        /// </summary>
        public uint SegmentLength;

        /// <summary>
        /// The earliest time a signal is permitted to become active.
        /// </summary>
        public DateTime EarliestStartTime;

        /// <summary>
        /// Active start time (UTC).
        /// </summary>
        public DateTime StartTime;

        /// <summary>
        /// When starting up, supply a guesstimate for the duration of a periodic pulse in seconds.
        /// Used to synchronized to the beginning of a posulsatile stream. Can afterwards be negative.
        /// </summary>
        public float NominalPulseSec;

        /// <summary>
        /// NCC asserts the 'PanicEvent' when it wants processing to stop immediately.
        /// </summary>
        public EventWaitHandle PanicEventWaitHandle;

        /// <summary>
        /// The signal processor goes into a wait state after 'Done' is signalled.
        /// NCC can then take/get SegmentLength segments from the output queues.
        /// The signal processor can then be 'released' a'la a 'Producer/Consumer'.
        /// </summary>
        public EventWaitHandle DoneEventWaitHandle;

        /// <summary>
        /// Mean level consists of average pulse level, plus baseline mean level.
        /// If nonzero, wait MeanSec seconds as baseline going into FilterPre
        /// before beginning full data acquisition.
        /// </summary>
        public float MeanSec;

        /// <summary>
        /// If => 1, include the pulse time with the packet time; otherwise omit it.
        /// </summary>
        public bool IncludePulseTime;

        /// <summary>
        /// Based upon the received instantaneous HR, look for signal transitions
        /// no exceeding the 'maximum' nominal pulse time in seconds (least HR) for multi-pulse signals obtained from EEPROM.
        /// Also use the maximum HR for gauging timing purposes. For double pulse type 0x0F use 'MaxPulseWidthPeriodSec'.
        /// </summary>
        public float MaxPulseSec;

        /// <summary>
        /// When 'true' survey periodic signals for their period time, and use
        /// 100% of the period time to compute pulse time using statistics.
        /// When 'true' 'NominalPulseSec' and 'MaxPulseSec' are ignored.
        /// '.NumOfMulti, SpectralUse, MaxSync, PrependSync' remain by 'EEPROM'.
        /// </summary>
        public bool PeriodBased;

        /// <summary>
        /// 1..3, the physical number of multiple pulses contained in the signature.
        /// Ignored for all channels when 'PeriodBased' is 'true'.
        /// </summary>
        public byte NumOfMulti;

        /// <summary>
        /// Decided internally after examination of 'EEPROM'. If 'true' a virtual
        /// sync pulse at the beginning of the signature, allowing multiple pulse
        /// signals to be processed as single pulse signals without loss of fidelity.
        /// Ignored for all channels when 'PeriodBased' is 'true'.
        /// </summary>
        public bool PrependSync;

        /// <summary>
        /// The maximum duration of the sync pulse in seconds.
        /// Is not ignored when 'PeriodBased' is 'true'.
        /// </summary>
        public float MaxSync;

        /// <summary>
        /// The maximum pulse width for CH_TYPE 0x0F double pulse signals in seconds.
        /// </summary>
        public float MaxPulseWidthPeriodSec;

        /// <summary>
        /// Dump flag codes.
        /// </summary>
        public ushort DumpFlags;

        /// <summary>
        /// ID for locating dump files.
        /// </summary>
        public uint DumpID;

        /// <summary>
        /// The channelized components count.
        /// </summary>
        public byte NumChanArgs;

        /// <summary>
        /// Array of channel args.
        /// </summary>
        public ChanArgs[] ChanArgs;

        #endregion Public Fields

        #region Public Events

        /// <summary>
        /// Accept client implementations of 'OnEepromEvent'.
        /// </summary>
        public event EventHandler<EepromEventArgs> EepromEventHandler;

        /// <summary>
        /// Accept client implementations of 'OnIdEvent'.
        /// </summary>
        public event EventHandler<IdEventArgs> IdEventHandler;

        /// <summary>
        /// Accept client implementations of 'OnErrorEvent'.
        /// </summary>
        public event EventHandler<PhysioTelErrorEventArgs> ErrorEventHandler;

        /// <summary>
        /// Accept client implementations of 'OnTemperatureUpdateEvent'.
        /// </summary>
        public event EventHandler<TemperatureUpdateEventArgs> TemperatureEventHandler;

        #endregion Public Events
        #region Public Properties

        /// <summary>
        /// Complete EEPROM data.
        /// </summary>
        public HotRodEEPROM EEPROM;

        /// <summary>
        /// Decoded session ID.
        /// </summary>
        public uint EncodedID;

        /// <summary>
        /// Active stop time (UTC).
        /// </summary>
        public DateTime StopTime = DateTime.MaxValue;

        /// <summary>
        /// The number of segments customarily also taken by the FlashWriter.
        /// </summary>
        public long NumSegments;

        /// <summary>
        /// Amplitude threshold for Terumo.
        /// </summary>
        public float ShortSync;

        /// <summary>
        /// Amplitude threshold for Nellcor.
        /// </summary>
        public float LongSync;

        /// <summary>
        /// Maximum on time before alarm in units of days.
        /// </summary>
        public ulong OnTimeAlarmDays;

        /// <summary>
        /// Minimum battery voltage for experiment in volts.
        /// </summary>
        public float MinBatteryVolts;

        #endregion Public Properties

        #region Public Methods and Operators

        /// <summary>
        /// Compute the extra input for a MeanSec-based est mean.
        /// </summary>
        /// <param name="chan">The chan.</param>
        /// <returns></returns>
        public uint ComputeWaitCount(uint chan)
        {
            float count;
            bool isMean = false;
            float preCount = PreSample;
            uint wait, lag;
            ChanArgs args;

            for (int i = 0; i < NumChanArgs; i++)
            {
                // Scans only the first NumChanArgs entries, so NumChanArgs must not exceed
                // ChanArgs.Length.
                if (ChanArgs[i].MeanDisposition != 0)
                    isMean = true;
            }

            // The MeanSec reduction applies to every channel as soon as any channel has a nonzero
            // MeanDisposition, not only when the requested channel has one.
            if (isMean)
                count = preCount - MeanSec;
            else
                count = preCount;

            // Converts the pre-sample window from seconds to a sample count at this channel's
            // rate, e.g. PreSample 3, MeanSec 1 and 100 Hz give (3 - 1) * 100 = 200 samples.
            wait = (uint)(count * ChanArgs[chan].SamplingRate);

            args = ChanArgs[chan];
            // The lag is derived from the effective filter order, so it changes if Validate has
            // zeroed this channel's FilterOrder.
            lag = Filter.ComputeFilterLag(Filter.ComputeFilterOrder(args));
            // Filter lag is taken off the wait so the filtered output lines up with time zero;
            // e.g. a wait of 200 and a lag of 50 give 150. A lag at or above the wait clamps to 0
            // because the subtraction is unsigned and would otherwise wrap to a huge count.
            wait = (lag >= wait) ? 0 : wait - lag;  // don't reach out before time zero!

            return wait;
        }

        /// <summary>
        /// Returns the data index for the channel type.
        /// </summary>
        /// <param name="chanType">Type of the chan.</param>
        /// <param name="usDataPulses"></param>
        /// <returns></returns>
        public byte GetDataIndex(uint chanType, uint usDataPulses)
        {

            switch (chanType)
            {
                // Channel type 0 always maps to index 1 whatever the pulse count.
                case 0:
                    return 1;
                //Data Pulses
                case 1:
                    // Types 1 to 5 count back from the last data pulse, e.g. with 3 pulses type 1
                    // gives 3 and type 3 gives 1. The arithmetic is unsigned, so a type above
                    // usDataPulses + 1 wraps, and the byte cast keeps only the low 8 bits.
                    return (byte)(usDataPulses - 1 + 1);
                case 2:
                    return (byte)(usDataPulses - 2 + 1);
                case 3:
                    return (byte)(usDataPulses - 3 + 1);
                case 4:
                    return (byte)(usDataPulses - 4 + 1);
                case 5:
                    return (byte)(usDataPulses - 5 + 1);
                case 11:
                case 12:
                case 13:
                case 14:
                case 15:
                case 16:
                case 17:
                case 240:
                case 241:
                    // These types are their own data index; 240 and 241 are the double-pulse types
                    // recognised by IsDoublePulse.
                    return (byte)chanType;
                case 6:
                case 7:
                case 8:
                case 9:
                case 10:
                // Types 6 to 10 and any unlisted type map to index 0.
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Release the hounds!
        /// </summary>
        /// <param name="e"></param>
        public virtual void OnEepromEvent(EepromEventArgs e)
        {
            // The handler is copied to a local first so the null check and the call see the same
            // delegate even if a subscriber detaches between them on another thread.
            EventHandler<EepromEventArgs> handler = EepromEventHandler;
            if (handler != null) { handler(this, e); }
        }

        /// <summary>
        /// Release the hounds!
        /// </summary>
        /// <param name="e"></param>
        public virtual void OnIdEvent(IdEventArgs e)
        {
            EventHandler<IdEventArgs> handler = IdEventHandler;
            if (handler != null) { handler(this, e); }
        }

        /// <summary>
        /// Release the hounds!
        /// </summary>
        /// <param name="e"></param>
        public virtual void OnErrorEvent(PhysioTelErrorEventArgs e)
        {
            EventHandler<PhysioTelErrorEventArgs> handler = ErrorEventHandler;
            if (handler != null) { handler(this, e); }
        }

        /// <summary>
        /// Release the hounds!
        /// </summary>
        /// <param name="temperature"></param>
        public void TemperatureUpdateEvent(float temperature)
        {
            EventHandler<TemperatureUpdateEventArgs> handler = TemperatureEventHandler;
            if (handler != null) 
            {
                // The event args are only built when someone is subscribed.
                TemperatureUpdateEventArgs e = new TemperatureUpdateEventArgs();
                e.Temperature = temperature;
                handler(this, e); 
            }
        }

        /// <summary>
        /// Unsubscribes all.
        /// </summary>
        public void UnsubscribeAll()
        {
            // Drops every subscriber at once, so later On*Event calls do nothing until handlers
            // are attached again.
            EepromEventHandler = null;
            ErrorEventHandler = null;
            IdEventHandler = null;
            TemperatureEventHandler = null;
        }

        /// <summary>
        /// 'Validate' is called only by 'SegmentInputReader'.
        /// 'SegmentInputReader' awaits ChanArgs, and then fills in various
        /// empirically derived 'PipeArgs' values.
        /// </summary>
        /// <returns></returns>
        public PhysioTelError Validate()
        {
            int i;
            uint segmentLength;
            bool haveUsPulse = false;

            // The segment length is checked before PipGauge runs, so a failure here leaves
            // PreSample and PostSample unchanged.
            ComputePipMaxSegLength(out segmentLength);

            if (segmentLength > SegmentLength)
            {
                Log("SegmentLength too small");
                return PhysioTelError.ERR_BADARGS;
            }

            ushort pre = PreSample;
            // PipGauge overwrites PreSample and PostSample, so Validate changes this object even
            // when it returns an error afterwards.
            PipGauge();

            // The supplied PreSample must equal the value gauged from the channel filters and
            // MeanSec; any other value is rejected rather than silently kept.
            if (pre != PreSample)
            {
                Log("PreSample data admits MeanSec extension");
                return PhysioTelError.ERR_BADARGS;
            }

            if (MeanSec < 0)
            {
                Log("MeanSec");
                return PhysioTelError.ERR_BADARGS;
            }

            // Detector instances may run with no channel args; for them the per-channel loop below
            // simply does nothing when NumChanArgs is 0.
            if (!SeparatorBase.IsDetectorInstance(this))
            {
                if (NumChanArgs == 0 || ChanArgs == null)
                {
                    Log("No ChanArgs");
                    return PhysioTelError.ERR_BADARGS;
                }
            }

            for (i = 0; i < NumChanArgs; i++)
            {
                ChanArgs arg = ChanArgs[i];

                // Any DataIndex from 0 up to MaxMulti counts as a multi-pulse channel and turns on
                // the MaxPulseSec and NumOfMulti checks after the loop.
                if (arg.DataIndex <= PipeConstants.MaxMulti)
                    haveUsPulse = true;

                // With a single pulse and a prepended sync, a channel must either use index 1 or
                // be a double-pulse type (240 or 241).
                if (this.NumOfMulti == 1 && PrependSync)
                {
                    if ((arg.DataIndex != NumOfMulti) &&
                         !IsDoublePulse(arg.DataIndex))
                    {
                        Log("DataIndex does not permit sync", i);
                        return PhysioTelError.ERR_BADARGS;
                    }
                }
                else
                {
                    // To allow the NCC DataIndex to be '0', we shall configure to 'EncodedID = 0' to disable checkup.
                    if ((arg.DataIndex > NumOfMulti) &&
                         !IsDoublePulse(arg.DataIndex))
                    {
                        // An index above NumOfMulti but still within MaxMulti is tolerated only
                        // when EncodedID is nonzero; indexes above MaxMulti that are not double
                        // pulse always fail.
                        if (arg.DataIndex <= PipeConstants.MaxMulti)
                        {
                            if (EncodedID == 0)
                            {
                                Log("Invalid chanType DataIndex: Arg[{0}]", i);
                                return PhysioTelError.ERR_BADARGS;
                            }
                        }
                        else
                        {
                            Log("Invalid chanType DataIndex: Arg[{0}]", i);
                            return PhysioTelError.ERR_BADARGS;
                        }
                    }
                }

                // Dispositions are limited to 0, 1 and 2.
                if ((int)arg.MeanDisposition > 2)
                {
                    Log("Invalid Disposition: Arg[{0}]", i);
                    return PhysioTelError.ERR_BADARGS;
                }

                // A zero rate is rejected here because PipGauge and ComputeWaitCount divide by or
                // multiply with it.
                if (arg.SamplingRate == 0)
                {
                    Log("Invalid sampling rate: Arg[{0}]", i);
                    return PhysioTelError.ERR_BADARGS;
                }

                if (arg.FilterOrder != 0)
                {
                    if (arg.FilterCutoff <= 0)
                    {
                        Log("Invalid filter cutoff: Arg[{0}]", i);
                        return PhysioTelError.ERR_BADARGS;
                    }

                    // Orders from 2 to 100 inclusive are accepted.
                    if (arg.FilterOrder < 2 || arg.FilterOrder >= 101)
                    {
                        Log("Nominal filter order: Arg[{0}]", i);
                        return PhysioTelError.ERR_BADARGS;
                    }
                    else
                    {
                        // An order larger than the sampling rate turns filtering off for this
                        // channel by zeroing both cutoff and order. This edits the ChanArgs entry
                        // in place, so the change persists after Validate returns.
                        if (arg.FilterOrder > arg.SamplingRate)
                        {
                            Log("Adjusted filter order: Arg[{0}]", i);
                            arg.FilterCutoff = 0;
                            arg.FilterOrder = 0;
                        }
                    }
                }

                if (arg.LearnSec < 0)
                {
                    Log("Negative LearnSec: Arg[{0}]", i);
                    return PhysioTelError.ERR_BADARGS;
                }

                // SegmentLength is not per channel, so this check fails on the first channel or
                // not at all, and it is skipped entirely when NumChanArgs is 0.
                if (SegmentLength == 0)
                {
                    Log("0 Segment Length: Arg[{0}]", i);
                    return PhysioTelError.ERR_BADARGS;
                }
            }

            if (haveUsPulse)
            {
                if (MaxPulseSec <= 0.0)
                {
                    Log("Zero MaxPulseSec");
                    return PhysioTelError.ERR_BADARGS;
                }

                if (NumOfMulti < 1 || (NumOfMulti > PipeConstants.MaxMulti))
                {
                    Log("Bad NumOfMulti");
                    return PhysioTelError.ERR_BADARGS;
                }

                // The sync must fit inside one pulse only when there are several pulses; with one
                // pulse MaxSync is not compared.
                if (NumOfMulti > 1)
                {
                    if (MaxSync > MaxPulseSec)
                    {
                        Log("MaxSync > MaxPulseSec");
                        return PhysioTelError.ERR_BADARGS;
                    }
                }
            }

            return PhysioTelError.None;
        }

        /// <summary>
        /// We must gauge PipArgs fields based upon actual ChanArgs.
        /// </summary>
        public void PipGauge()
        {
            int i;
            float tmpSec;
            float maxFilterSec = 0, sumMultiWidth = 0;
            bool haveUsPulse = false;
            bool haveDoublePulse = false;
            bool haveMean = false;

            maxFilterSec = 0;
            sumMultiWidth = 0;

            for (i = 0; i < NumChanArgs; i++)
            {
                ChanArgs arg = ChanArgs[i];
                // Filter lag converted to seconds, e.g. a lag of 30 samples at 100 Hz gives 0.3 s.
                // The float cast keeps the division from truncating.
                tmpSec = (float)Filter.ComputeFilterLag(Filter.ComputeFilterOrder(arg)) / arg.SamplingRate;

                if (tmpSec > maxFilterSec)
                    maxFilterSec = tmpSec;

                if (arg.MeanDisposition != 0)
                    haveMean = true;

                if (arg.DataIndex <= PipeConstants.MaxMulti)
                {
                    haveUsPulse = true;
                }
                else if (IsDoublePulse(arg.DataIndex))
                {
                    haveDoublePulse = true;
                }
            }

            // The mean baseline is added once to the largest filter lag, not per channel.
            if (haveMean)
                maxFilterSec += MeanSec;

            // Rounds up to whole seconds, e.g. 0.3 s of lag plus a MeanSec of 2 gives 2.3, stored
            // as 3.
            PreSample = (ushort)Math.Ceiling(maxFilterSec);

            if (haveUsPulse)
            {
                // Covers all pulses in the signature, e.g. NumOfMulti 2 and MaxPulseSec 1.5 give 3
                // s.
                sumMultiWidth = this.NumOfMulti * this.MaxPulseSec;
            }

            if (haveDoublePulse)
            {
                // A double-pulse window replaces the multi-pulse width only when it is longer; the
                // two are not added.
                if (this.MaxPulseWidthPeriodSec > sumMultiWidth)
                    sumMultiWidth = this.MaxPulseWidthPeriodSec;
            }
            // The post window is twice the widest signature, rounded up, e.g. 3 s gives PostSample
            // 6. When there are neither multi-pulse nor double-pulse channels it is 0.
            PostSample = (ushort)Math.Ceiling(2.0 * sumMultiWidth);
        }

        /// <summary>
        ///    Compute the maximum expectation of segment size.
        /// </summary>
        /// <returns></returns>
        public float NominalFrameSeconds()
        {
            // Worked example: MaxSync 0.2 plus 2 pulses of 0.8 s each gives 1.8 s.
            float nominalFrameSeconds = MaxSync + (NumOfMulti * NominalPulseSec);
            return nominalFrameSeconds;

        }

        /// <param name="maxSegLength"></param>
        private void ComputePipMaxSegLength(out uint maxSegLength)
        {
            float maxSec = 0.0f;
            int i;

            for (i = 0; i < NumChanArgs; i++)
            {
                // Every channel reads the same shared SegmentLength, so the result is
                // SegmentLength rounded up, or 0 when NumChanArgs is 0.
                float segLength = SegmentLength;

                if (segLength > maxSec)
                    maxSec = segLength;
            }

            maxSegLength = (uint)Math.Ceiling(maxSec);
        }

        /// <param name="dataIndex"></param>
        /// <returns></returns>
        private bool IsDoublePulse(byte dataIndex)
        {
            bool assertion = false;

            // Only indexes 240 and 241 are double-pulse types; this matches the CH_TYPE 0x0F
            // handling described for MaxPulseWidthPeriodSec.
            switch (dataIndex)
            {
                case 240:
                case 241:
                    assertion = true;
                    break;
            }
            return assertion;
        }

        /// <summary>Dump the current PipeArgs to file.
        /// </summary>
        public void DumpSettings()
        {
            // Relative path, so the file goes into the process's current directory. The same
            // DumpID overwrites the earlier dump.
            string pathname = String.Format("A_Settings_{0}.txt", DumpID);

            System.IO.StreamWriter file = new System.IO.StreamWriter(pathname);

            file.WriteLine("PreSample = {0:D}", PreSample);
            file.WriteLine("PostSample = {0:D}", PostSample);
            file.WriteLine("MaxLatencyMsec = {0:D}", MaxLatencyMsec);
            // The label says MinLatencyMsec but the value written is NomLatencyMsec.
            file.WriteLine("MinLatencyMsec = {0:D}", NomLatencyMsec);
            file.WriteLine("Continuous = {0}", Continuous);
            file.WriteLine("SegmentLength = {0:D}", SegmentLength);
            file.WriteLine("StartTime = {0}", StartTime);
            file.WriteLine("MeanSec = {0:E}", MeanSec);
            file.WriteLine("IncludePulseTime = {0}", IncludePulseTime);
            file.WriteLine("MaxPulseSec = {0:E}", MaxPulseSec);
            file.WriteLine("PeriodBased = {0:D}", PeriodBased);
            file.WriteLine("NumOfMulti = {0:D}", NumOfMulti);
            file.WriteLine("PrependSync = {0}", PrependSync);
            file.WriteLine("MaxSync = {0:E}", MaxSync);
            file.WriteLine("MaxPulseWidthPeriodSec = {0:E}", MaxPulseWidthPeriodSec);
            // DumpFlags is 16 bits, so the upper four of the eight hex digits are always zero.
            file.WriteLine("DumpFlags = 0x{0:X8}", DumpFlags);
            file.WriteLine("NumChanArgs = {0:D}", NumChanArgs);
            file.WriteLine("EncodedID = {0:D}", EncodedID);
            file.WriteLine("NumSegments = {0:D}", NumSegments);
            file.WriteLine("ShortSync = {0:E}", ShortSync);
            file.WriteLine("LongSync = {0:E}", LongSync);
			file.WriteLine("OnTimeAlarmDays = {0:D}", OnTimeAlarmDays);
            file.WriteLine("MinBatteryVolts = {0:E}", MinBatteryVolts);

            // With no channel array only the top-level settings are written.
            if (this.ChanArgs == null)
            {
                file.Close();
                return;
            }

            ChanArgs[] chanArgs = this.ChanArgs;

            foreach (var arg in chanArgs)
            {
                file.WriteLine();
                file.WriteLine("    ChanArgs:");
                file.WriteLine();

                // Null entries are marked rather than skipped, so each entry's position in the
                // array stays visible in the file.
                if (arg == null)
                {
                    file.WriteLine("        null");
                    continue;
                }

                file.WriteLine("        DataIndex             = {0:D}", arg.DataIndex);
                file.WriteLine("        MeanDisposition       = {0:D}", arg.MeanDisposition);
                file.WriteLine("        SamplingRate          = {0:D}", arg.SamplingRate);
                file.WriteLine("        UnitType              = {0:D}", arg.UnitType);

                // Requires UnitConvertVariable to be non-null for every non-null entry.
                for (int v = 0; v < arg.UnitConvertVariable.Length; v++)
                {
                    file.WriteLine("        UnitConvertVariable[{1:D}] = {0:E}", arg.UnitConvertVariable[v], v);
                }

                file.WriteLine("        FilterCutoff          = {0:E}", arg.FilterCutoff);
                file.WriteLine("        FilterOrder           = {0:D}", arg.FilterOrder);
                file.WriteLine("        Differential          = {0:D}", arg.Differential);
                file.WriteLine("        LearnSec              = {0:E}", arg.LearnSec);
                file.WriteLine("        FilterShift           = {0:D}", arg.FilterShift);
                file.WriteLine("        PacketIndex           = {0:D}", arg.PacketIndex);
            }

            // Does not close on exception
            file.Close();
        }
        #endregion Public Methods and Operators
        #region Private Methods and Operators
        /// <summary>
        /// Logs the specified message when the dump flags enable it.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <param name="arg">The arg.</param>
        private void Log(string format, params object[] arg)
        {
            // Logging happens only when bit value 2 of DumpFlags is set, so Validate can reject
            // arguments without leaving any log entry.
            if ((2 & DumpFlags) != 0)
                SystemLogger.Instance.LogInfo(format, arg);
        }
        #endregion Private Methods and Operators
    }
}
