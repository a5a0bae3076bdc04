using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using EVRALIX.Common.Logging;
using EVRALIX.Common;

using EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef;

#pragma warning disable 414

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor
{
    /// <summary>
    /// Handles the pulse, time and gap packets from the signal processor.
    /// </summary>
    public abstract class SeparatorBase : IDisposable
    {
        protected PipeArgs PipeArgs;

        private uint _numChannels;

        protected bool Sending;

        /// <summary>
        /// Current frame of time and data values.
        /// </summary>
        protected PpmFrame ThisFrame;
        protected PpmFrame LastFrame;
        protected bool SpewNaNs;

        private float _blockMillis;

        private float _accumTime;

        private float _deadTime;

        /// <summary>
        /// This array of SeparatorChannels holds the allocated frequency channels.
        /// </summary>
        private SeparatorChannel[] _separatorChannels;

        /// <summary>
        /// Number of channels that have been allocated.
        /// </summary>
        protected uint NumChannels
        {
            get { return _numChannels; }
            private set { _numChannels = value; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private EventWaitHandle _abort;

        public abstract PhysioTelError HandlePulse(float pulse);

        public abstract void HandleTimeSync(float offset, uint timeMilliseconds);

        protected SeparatorBase(PipeArgs pipeArgs)
        {
            PipeArgs = pipeArgs;
            FirstFrameSent = false;
            Sending = true;
            _accumTime = 0.0f;
            _deadTime = 0.0f;
            ThisFrame = new PpmFrame();
            LastFrame = new PpmFrame();

            if (PipeArgs.NumChanArgs > PipeConstants.MaxChannel)
            {
                throw new InvalidOperationException("SeparatorBase: PipeArgs.ChanArgs > PipeConstants.MaxChannel)");
            }

            if (PipeArgs.NumChanArgs > 0)
            {
                _separatorChannels = new SeparatorChannel[PipeArgs.NumChanArgs];
            }

            SpewNaNs = false;

            // Block limit starts as NumOfMulti × MaxPulseSec × MaxLatencyMult, then is capped by a
            // quarter of MaxLatencyMsec (in seconds) and by SegmentLength. For example, 0.25 × 400
            // / 1000 = 0.1 s. The value is compared against accumulated seconds, not milliseconds.
            _blockMillis = PipeArgs.NumOfMulti * PipeArgs.MaxPulseSec * PipeConstants.MaxLatencyMult;
            if (PipeArgs.MaxLatencyMsec != 0)
                _blockMillis = Math.Min(_blockMillis, (0.25f*(PipeArgs.MaxLatencyMsec) / 1000f));
            _blockMillis = Math.Min(PipeArgs.SegmentLength, _blockMillis);
            // Detectors have null ChanArgs, so the limit is lifted entirely; accumulated time then
            // never triggers the no-signal notice or lost-time forwarding.
            if (IsDetectorInstance(PipeArgs))
                _blockMillis = float.MaxValue; // Special Detectors have MaxLatency equal to SegmentLength, and Detectors have null ChanArgs

            // Manual reset, so once Dispose sets it, every interpolator sharing this handle sees
            // the abort and keeps seeing it.
            Abort = new EventWaitHandle(false, EventResetMode.ManualReset);
        }

        protected bool IncludePulseTime()
        {
            return PipeArgs.IncludePulseTime;
        }

        protected bool PeriodBased()
        {
            return PipeArgs.PeriodBased;
        }

        /// <summary>
        /// Returns the real data index.
        /// </summary>
        /// <param name="bDataIndex">The b data index.</param>
        /// <returns></returns>
        protected virtual byte DataIndex(byte bDataIndex)
        {
            return bDataIndex;
        }

        protected void SetMaxLatencySec(float f)
        {
            _blockMillis = f;
        }

        protected void ClearAccumTime()
        {
            this._accumTime = 0.0f;
        }

        /// <summary>
        /// Abort event shared with the channel interpolators; set on Dispose.
        /// </summary>
        public EventWaitHandle Abort
        {
            get { return _abort; }
            private set { _abort = value; }
        }

        /// <summary>
        /// Handles a gap by updating the dead time and the accumulated time.
        /// </summary>
        /// <param name="length">Gap length in seconds.</param>
        /// <returns></returns>
        public virtual PhysioTelError HandleGap(float length)
        {
            // Dead time only grows while output is held back for mean sampling; once Sending is
            // true, gaps only add to accumulated time.
            if (!Sending)
                // Only do when in the mean sampling range
                UpdateDeadTime(length, true);

            PhysioTelError retCode = UpdateAccumTime(length);

            return retCode;
        }


        /// <summary>
        /// Flushes all channels with the given reason code.
        /// Used by Detector to mark the end of file.
        /// </summary>
        /// <param name="reason">None or eof.</param>
        /// <returns>True if successful.</returns>
        public virtual bool Flush(PhysioTelError reason)
        {
            bool allFlushed = true;

            // The reason code is carried downstream as a NaN payload so it can travel in the same
            // float stream as data.
            float realReason = EVRALIX.Common.NaN.NaNFromRC((int)reason);
            // Grab all of the channels, Include SpewNaNs and non-frequency
            // channels.
            for (int iChan = 0; iChan < NumChannels; ++iChan)
            {
                if (!_separatorChannels[iChan].Flush(realReason))
                {
                    allFlushed = false;
                }
            }

            return allFlushed;
        }

        public bool FirstFrameSent { get; protected set; }

        /// <summary>
        /// Checks if there were any channels specified.
        /// </summary>
        /// <returns>False if there were no channels.</returns>
        public bool IsActive()
        {
            return _separatorChannels != null;
        }

        /// <summary>
        /// Returns the seconds of accumulated gap time.
        /// </summary>
        /// <returns></returns>
        public float GetAccumTime()
        {
            return _accumTime;
        }

        /// <summary>
        /// Gets the length of pulse before blank channel starts automatically.
        /// </summary>
        /// <returns></returns>
        public float GetMaxLatencySec()
        {
            return _blockMillis;
        }


        /// <summary>
        /// Get extra seconds to subtract from the detector's PreSampleSeconds
        /// </summary>
        /// <returns>Seconds of mean sampling time before first data point</returns>
        public float PreSampleSeconds()
        {
            // The pre-sample correction must be read before output starts, because after the first
            // frame it can no longer change the detector's sample time.
            if (FirstFrameSent)
            {
                throw new InvalidOperationException(
                    "PreSampleSeconds: FirstFrameSent, cannot update sample time");
            }

            float retSec = 0.0f;
            if (!Sending)
                retSec = PipeArgs.MeanSec;

            return retSec;
        }

        /// <summary>
        /// Block until all channels are shut down, or flushed.
        /// </summary>
        /// <returns>false if timeout</returns>
        public bool Done(int timeout = -1) // infinite timeout
        {
            // Null channels count as done, so a separator with no channels returns true without
            // waiting.
            bool done = (_separatorChannels == null);
            if (!done)
            {
                bool allDone = true;
                foreach (SeparatorChannel ch in _separatorChannels)
                {
                    if (ch != null)
                    {
                        if (!ch.Done(timeout))
                            allDone = false;
                    }
                }
                done = allDone;
            }
            return done;
        }

        /// <summary>
        /// Check if the input came from the detector, which does not have PipeChanInfo.
        ///
        /// </summary>
        /// <param name="pparg">session info</param>
        public static bool IsDetectorInstance(PipeArgs pparg)
        {
            bool isDetector = (pparg.ChanArgs == null);
            return isDetector;
        }

        /// <summary>
        /// Allocate the channel buffers based on arguments.
        /// This is generally done in the derived class constructor.
        /// </summary>
        protected void AllocateChannels()
        {
            for (uint i = 0; i < PipeArgs.NumChanArgs; ++i)
            {
                // Indices above MaxMulti are not frequency channels and get no FrequencyChannel;
                // NumChannels counts only the accepted ones, so channel slots can differ from
                // ChanArgs positions.
                if (PipeArgs.ChanArgs[i].DataIndex <= PipeConstants.MaxMulti)
                {
                    FrequencyChannel chan = new FrequencyChannel(PipeArgs, i, Abort);
                    chan.DataIndex = DataIndex(PipeArgs.ChanArgs[i].DataIndex);
                    SetChannel(NumChannels++, ref chan);
                    // A single channel that needs a mean holds back output for the whole separator
                    // until dead time exceeds MeanSec.
                    if (chan.NeedMean)
                    {
                        Sending = false;
                    }
                }
            }
            // A null array is what IsActive, Done and Dispose test for "no channels".
            if (NumChannels == 0)
            {
                _separatorChannels = null;
            }
        }


        /// <summary>
        /// Send the signal no signal param and flush
        /// </summary>
        /// <param name="rc">reason code</param>
        protected void SendNotice(PhysioTelError rc)
        {
            if (rc == PhysioTelError.None)
            {
                // Empty
            }
            else
            {
                // While output is still held for mean sampling, any error flushes the channels.
                // ERR_NO_SIGNAL always flushes but is never raised as an error event.
                if (!Sending || PhysioTelError.ERR_NO_SIGNAL == rc)
                {
                    Flush(rc);
                }
                if (PhysioTelError.ERR_NO_SIGNAL != rc)
                {
                    PhysioTelErrorEventArgs errArgs = new PhysioTelErrorEventArgs
                    {
                        ID = PipeArgs.DumpID,
                        Error = rc,
                        Fatal = false
                    };
                    PipeArgs.OnErrorEvent(errArgs);
                }
            }
        }


        /// <summary>
        /// Send the current frame, using the DataIndex in each FrequencyChannel.
        /// </summary>
        /// <param name="frame">all active data frequencies</param>
        /// <returns>status</returns>
        protected virtual PhysioTelError SendFrame(PpmFrame frame)
        {
            PhysioTelError retCode = PhysioTelError.None;
            if (Sending)
            {
                for (int iChan = 0; iChan < NumChannels; ++iChan)
                {
                    FrequencyChannel chan = GetFrequencyChannel(iChan);
                    if (chan != null)
                    {
                        byte dataIdx = chan.DataIndex;
                        // Indices 15 to 17 carry control codes and keep their values even while
                        // NaNs are being spewed.
                        if (SpewNaNs &&
                            chan.DataIndex != 15 &&
                            chan.DataIndex != 16 &&    // don't spew NaNs for control codes
                            chan.DataIndex != 17)
                        {
                            chan.DataValue = EVRALIX.Common.NaN.NaNFromRC(-898);
                        }
                        else
                        {
                            chan.DataValue = frame.Data[dataIdx];
                        }
                        chan.TimeValue = frame.Time[dataIdx];
                        retCode = chan.Send();
                        if (retCode != PhysioTelError.None)
                        {
                            break;
                        }
                    }
                }
                // FirstFrameSent becomes true only after every channel accepted the frame; a
                // buffer failure leaves output unsynchronized.
                if (retCode == PhysioTelError.None)
                {
                    FirstFrameSent = true;
                }
            }
            // Accumulated time restarts on every call, even when the frame was not sent because
            // Sending is false.
            _accumTime = 0.0f;
            return retCode;
        }

        /// <summary>
        /// Return a data array with the indicated raw data channel.
        /// </summary>
        /// <param name="iIndex">index of the frequency channel</param>
        /// <param name="chan">the channel containing the data buffer</param>
        protected void SetChannel(uint iIndex, ref FrequencyChannel chan)
        {
            _separatorChannels[iIndex] = chan;
        }

        /// <summary>
        /// Get a separator channel from the array.
        /// </summary>
        /// <param name="iChan">index, 0,1,2,...</param>
        /// <returns>SeparatorChannel, or null if the index is out of bounds.</returns>
        protected virtual SeparatorChannel GetChannel(int iChan)
        {
            if (null != _separatorChannels)
            {
                if (iChan < _separatorChannels.GetLength(0))
                {
                    return _separatorChannels[iChan];
                }
            }
            return null;
        }

        /// <summary>
        /// Return a reference to a FrequencyChannel object given the index iChan
        /// </summary>
        /// <param name="iChan"></param>
        /// <returns></returns>
        protected virtual FrequencyChannel GetFrequencyChannel(int iChan)
        {
            SeparatorChannel chan = GetChannel(iChan);
            if (null != chan)
            {
                // Exact type match, so a subclass of FrequencyChannel is returned as null here.
                if (chan.GetType() == typeof(FrequencyChannel))
                {
                    return (FrequencyChannel)chan;
                }
            }
            return null;
        }

        /// <summary>
        /// Update the accumulated time in seconds.
        /// Called on every Pulse, Gap, and unsynchronized Time.
        /// If pulse-based and include pulse time, include the pulse when updating accumulated time.
        /// </summary>
        /// <param name="fltAccumTime">dead time in seconds</param>
        protected PhysioTelError UpdateAccumTime(float fltAccumTime, bool fForwardLostTime = true)
        {
            PhysioTelError retCode = PhysioTelError.None;
            _accumTime += fltAccumTime;

            if (FirstFrameSent)
            {
                // Synchronized output, check if the accumulated time is over max latency.
                if (fForwardLostTime &&
                    (_accumTime > _blockMillis))
                {
                    float realReason = EVRALIX.Common.NaN.NaNFromRC(-898);
                    float fMaxDataTime = PipeArgs.MaxPulseSec;
                    double fltTimeToForward = _accumTime;

                    // Forward signal loss to the output
                    while (fltTimeToForward > fMaxDataTime && retCode == PhysioTelError.None)
                    {
                        fltTimeToForward -= fMaxDataTime;
                        if (_separatorChannels != null)
                        {
                            int iChanMax = _separatorChannels.GetLength(0);
                            for (int iChan = 0; iChan < iChanMax; ++iChan)
                            {
                                if (_separatorChannels[iChan] != null)
                                {
                                    FrequencyChannel chan = GetFrequencyChannel(iChan);
                                    if (chan == null)
                                    {
                                        // Every non-null slot is expected to be a
                                        // FrequencyChannel; any other kind stops forwarding with
                                        // an exception.
                                        throw new InvalidOperationException("proc nulls");
                                    }
                                    chan.DataValue = realReason;
                                    chan.TimeValue = fMaxDataTime;
                                    if (chan.Send() != PhysioTelError.None)
                                    {
                                        retCode = PhysioTelError.ERR_BUFFER;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    // Only the remainder below one MaxPulseSec is kept, so it carries into the
                    // next pulse or gap.
                    _accumTime = (float)fltTimeToForward;
                }
            }
            else if ((_accumTime > GetMaxLatencySec()) && !IsDetectorInstance(PipeArgs))
            {
                retCode = PhysioTelError.ERR_NO_SIGNAL;
                SendNotice(retCode);
                return retCode;
            }
            if (retCode != PhysioTelError.None)
            {
                SendNotice(retCode);
            }
            return retCode;
        }

        /// <summary>
        /// Update the length of dead time, a pulse or gap.
        /// If length exceeds mean length, set Sending to true.
        /// </summary>
        /// <param name="fltPulseTime">time of a pulse or gap</param>
        /// <param name="fEndOfFrame">True when the pulse or gap ends the frame.</param>
        protected void UpdateDeadTime(float fltPulseTime, bool fEndOfFrame)
        {
            _deadTime += fltPulseTime;
            // Sending switches on only at a frame boundary, once more than MeanSec of pulses and
            // gaps has built the mean.
            if (fEndOfFrame && (_deadTime > PipeArgs.MeanSec))
                Sending = true;
        }

        /// <summary>
        /// Flushes all channels connected to this Separator.
        /// Usage error to continue using this separator after Dispose.
        /// </summary>
        public void Dispose()
        {
            // The event is set before the channels are disposed so the interpolators can stop
            // waiting. With no channels, the handle is left undisposed.
            _abort.Set();
            if (_separatorChannels == null)
                return;
            foreach (var ch in _separatorChannels.Where(c => c != null)) // Multi does not have any separator channels.
            {
                ch.Dispose(); // Flushes the channel
            }
            _abort.Dispose();
        }

        /// <summary>
        /// One set of signal data for all channels.
        /// </summary>
        protected class PpmFrame
        {
            // Public read/write variables
            public float[] Time;
            public float[] Data;

            /// <summary>
            /// Space between adjacent pulses in seconds for frequency bin
            /// computation (1/Pulse). For real-time pulse input, the pulse
            /// (space) width is actually reported in seconds. For period based,
            /// the frequency is one over what is called Pulse (here).
            /// </summary>
            public float[] Pulse;

            public PpmFrame()
            {
                // Sized MaxMulti + 1 so a DataIndex up to MaxMulti can index directly;
                // SingleSeparator uses slot 1.
                Time = new float[PipeConstants.MaxMulti + 1];
                Data = new float[PipeConstants.MaxMulti + 1];
                Pulse = new float[PipeConstants.MaxMulti + 1];
                Clear();
            }

            public float Length()
            {
                float len = 0;
                // Total frame length is the sum of all pulse widths; unused slots contribute 0
                // after Clear.
                for (int i = 0; i < PipeConstants.MaxMulti + 1; ++i)
                    len += Pulse[i];
                return len;
            }
            /// Clear all the signal frames (ie arrays)
            public void Clear()
            {
                Array.Clear(Time, 0, Time.Length);
                Array.Clear(Data, 0, Data.Length);
                Array.Clear(Pulse, 0, Pulse.Length);
            }

            public PpmFrame Clone()
            {
                PpmFrame f = new PpmFrame();
                Time.CopyTo(f.Time, 0);
                Data.CopyTo(f.Data, 0);
                Pulse.CopyTo(f.Pulse, 0);
                return f;
            }
        }
    }

    /// <summary>
    /// Contains one Raw channel, which is User Channels 1-6.
    /// The data sent out uses TimeValue and DataValue; TimeValue always has an assigned number.
    /// There are three options for mean sampling handled in the Send:
    /// NormalData, Subtracted, or Mean
    /// </summary>
    public class SeparatorChannel : IDisposable
    {
        private const int SendTimeoutMsec = 3000;
        private readonly MeanMethodEnum _meanMethod;
        private readonly float _fltMeanTime;

        protected EvralixCirc<float> RawBuffer;
        protected readonly Interpolate Interpolator;


        public float TimeValue;

        /// <summary>
        /// Uninterpolated Data
        /// </summary>
        public float DataValue;
        public bool NeedMean;
        public float MeanValue;
        public float MeanSpan;

        /// <summary>
        /// A data/time channel
        /// </summary>
        /// <param name="pipeArgs">stores the information from all the channels</param>
        /// <param name="chanIndex">index of this channel in the pipeArgs</param>
        /// <param name="abort">Abort event of the owning separator</param>
        public SeparatorChannel(PipeArgs pipeArgs, uint chanIndex, EventWaitHandle abort)
        {
            _meanMethod = pipeArgs.ChanArgs[chanIndex].MeanDisposition;
            _fltMeanTime = pipeArgs.MeanSec;
            // Any disposition other than NormalData requires mean sampling before output.
            if (_meanMethod != MeanMethodEnum.NormalData)
                NeedMean = true;

            Interpolator = new Interpolate(pipeArgs, chanIndex, abort);
            RawBuffer = Interpolator.CircIn;
        }

        /// <summary>
        /// Just do the frequency channels.
        /// </summary>
        /// <param name="fSending"></param>
        /// <param name="fltDataSpan"></param>
        public void AdjustMean(bool fSending, float fltDataSpan)
        {
            if (!NeedMean)
                return;
            if (float.IsNaN(DataValue))
                return;

            if (fSending) // DataSpan is 0 at the end of a dead pulse.
            {
                // When the span is longer than the mean window, the newest value replaces the mean
                // entirely.
                if (fltDataSpan > _fltMeanTime)
                {
                    // Calculate last mean and if dataspan is > allowed mean span,
                    // simply set the Mean to the Value at the end.
                    MeanValue = DataValue;
                }
                else
                {
                    // Exponential-style blend weighted by span. For example, with a mean window of
                    // 1 s, a span of 0.25, an old mean of 10 and a value of 20: 10 × 0.75 + 20 ×
                    // 0.25 = 12.5.
                    MeanValue = ((MeanValue*(_fltMeanTime - fltDataSpan)/_fltMeanTime) + (DataValue*fltDataSpan/_fltMeanTime));
                }
            }
            else
            {
                // Not sending, or not adjusting value
                if (Math.Abs(fltDataSpan) > float.Epsilon)
                {
                    // Always > 0
                    if (fltDataSpan<= 0)
                    {
                        throw new InvalidOperationException("SeparateChannel.AdjustMean: bad data.");
                    }
                    float fltTotalMeanSpan = MeanSpan + fltDataSpan;
                    MeanValue = (MeanValue * MeanSpan / fltTotalMeanSpan) + (DataValue*fltDataSpan / fltTotalMeanSpan);
                    MeanSpan = fltTotalMeanSpan;
                }
            }
        }

        /// <summary>
        /// Sends the current DataValue/Time to the buffer.
        /// </summary>
        /// <returns>none, end fail</returns>
        public PhysioTelError Send()
        {
            // Each sample is a time then a value pair; if writing the time fails, the value is not
            // written.
            PhysioTelError retVal = RawBuffer.Write(TimeValue, SendTimeoutMsec);
            if (retVal == PhysioTelError.None)
            {
                float buffValue;
                switch (_meanMethod)
                {
                    case MeanMethodEnum.NormalData:
                        buffValue = DataValue;
                        break;

                    case MeanMethodEnum.Subtracted:
                        // NaN markers pass through untouched so reason codes survive mean
                        // subtraction.
                        if (float.IsNaN(DataValue))
                        {
                            buffValue = DataValue;
                        }
                        else
                        {
                            buffValue = DataValue - MeanValue;
                        }
                        break;

                    case MeanMethodEnum.Mean:
                        if (float.IsNaN(DataValue))
                        {
                            buffValue = DataValue;
                        }
                        else
                        {
                            buffValue = MeanValue;
                        }
                        break;

                    default:
                        throw new InvalidOperationException("ft_q_mean_data, bad arg");
                }
                retVal = RawBuffer.Write(buffValue, SendTimeoutMsec);
            }
            return retVal;
        }

        /// <summary>
        /// Write the code and ms to the buffer.
        /// </summary>
        public PhysioTelError ForwardTimeSyncInfo(float offset, uint timeMilliseconds)
        {
            // Time sync goes out as three floats: the -899 marker, the host milliseconds, then the
            // offset. The milliseconds are converted to float, so large values lose precision.
            float code = EVRALIX.Common.NaN.NaNFromRC(-899);
            PhysioTelError retVal = RawBuffer.Write(code, SendTimeoutMsec);
            if (retVal == PhysioTelError.None)
            {
                float newOffset = timeMilliseconds;
                retVal = RawBuffer.Write(newOffset, SendTimeoutMsec);
                if (retVal == PhysioTelError.None)
                {
                    retVal = RawBuffer.Write(offset, SendTimeoutMsec);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Flushes the buffer by writing an end code NaN.
        /// </summary>
        /// <param name="endCode">none, no_signal, eof or stopped</param>
        /// <returns>False if flush fails, i.e., buffer is full</returns>
        public bool Flush(float endCode)
        {
            PhysioTelError retVal = RawBuffer.Write(endCode, SendTimeoutMsec);
            if (retVal == PhysioTelError.None)
            {
                retVal = RawBuffer.Flush();
            }
            return retVal == PhysioTelError.None;
        }

        /// <summary>
        /// Flush the buffer with the given reason code.
        /// </summary>
        /// <param name="endCode">PhysioTelError.None, etc.</param>
        /// <returns></returns>
        public bool Flush(PhysioTelError endCode)
        {
            float realEndCode = EVRALIX.Common.NaN.NaNFromRC((int)endCode);
            return Flush(realEndCode);
        }


        /// <summary>
        /// Wait for the interpolator to pump all remaining data
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public bool Done(int timeout = -1)
        {
            // The interpolator thread signals ThreadDone when it has drained its buffer; a timeout
            // is logged and reported as false.
            bool done = Interpolator.ThreadDone.WaitOne(timeout);
            if (!done)
            {
                SystemLogger.Instance.LogError("Separator Channel did not terminate after {0} msec", timeout);
            }
            return done;
        }

        public void Dispose()
        {
            if (Interpolator != null)
            {
                Interpolator.Dispose();
            }
        }
    }

    public class SingleSeparator : SeparatorBase
    {
        public SingleSeparator(PipeArgs pipeArgs) : base(pipeArgs)
        {
            AllocateChannels();
        }

        /// <summary>
        /// Process the cleaned pulses for separation into channels.
        /// </summary>
        /// <param name="pulse"></param>
        /// <returns>PhysioTelError (None is success), fatal codes for mean sampling</returns>
        public override PhysioTelError HandlePulse(float pulse)
        {
            PhysioTelError retErr = PhysioTelError.None;
            PhysioTelError retCode = PhysioTelError.None;
            // Period-based output is the pulse scaled by 1e6; otherwise it is frequency, 1/pulse.
            // For example, a 0.002 s pulse gives 500.
            ThisFrame.Data[1] = PeriodBased() ? (pulse * 1e6f) : (1.0f / pulse);
            ThisFrame.Pulse[1] = pulse; // not sent, so value is used for gap length

            // Until the first frame is out, the time field holds the pulse itself, or 0, instead
            // of accumulated time.
            if (!FirstFrameSent)
            {
                if (IncludePulseTime())
                {
                    ThisFrame.Time[1] = pulse;
                    retCode = UpdateAccumTime(pulse);
                    if (retCode != PhysioTelError.None && retErr == PhysioTelError.None)
                    {
                        retErr = retCode;
                    }
                }
                else
                {
                    ThisFrame.Time[1] = 0.0f;
                }
            }
            else
            {
                if (IncludePulseTime())
                {
                    retCode = UpdateAccumTime(pulse);
                    if (retCode != PhysioTelError.None && retErr == PhysioTelError.None)
                    {
                        retErr = retCode;
                    }
                }
                ThisFrame.Time[1] = GetAccumTime();
            }

            // The mean span passed to each channel is the time accumulated since the last frame,
            // including the pulse when IncludePulseTime is set.
            float adjTime = GetAccumTime();
            int slot = 0;
            for (int i = 0; i < PipeArgs.NumChanArgs; ++i)
            {
                if (PipeArgs.ChanArgs[i].DataIndex > PipeConstants.MaxMulti)
                    continue;

                // Channel slots count only accepted entries, matching the order used by
                // AllocateChannels.
                SeparatorChannel chan = GetChannel(slot++);
                chan.DataValue = ThisFrame.Data[1];
                chan.AdjustMean(Sending, adjTime);
            }

            if (SendFrame(ThisFrame) != PhysioTelError.None)
            {
                retCode = PhysioTelError.ERR_BUFFER;
            }

            if (retCode != PhysioTelError.None && retErr == PhysioTelError.None)
            {
                retErr = retCode;
            }

            if (!Sending)
            {
                UpdateDeadTime(pulse, true);
            }

            // Without IncludePulseTime, the pulse counts toward accumulated time only after the
            // frame is sent, so it lands in the next frame's time.
            if (!IncludePulseTime())
            {
                retCode = UpdateAccumTime(pulse);
                if (retCode != PhysioTelError.None && retErr == PhysioTelError.None)
                {
                    retErr = retCode;
                }
            }
            return retErr;
        }

        public override void HandleTimeSync(float offset, uint timeMilliseconds)
        {
            // Time sync is dropped while mean sampling still holds back output.
            if (!Sending)
                return;

            // Adds time accumulated since the last frame, so the sync offset is measured from the
            // last sent sample.
            offset += GetAccumTime();

            // send the time code and offset to
            // each separator channel.
            for (int i = 0; i < PipeConstants.MaxChannel; ++i)
            {
                SeparatorChannel chan = GetChannel(i);
                if (null != chan)
                {
                    PhysioTelError err = chan.ForwardTimeSyncInfo(offset, timeMilliseconds);
                    if (err != PhysioTelError.None)
                    {
                        SendNotice(err);
                    }
                }
            }
        }
    }
}
