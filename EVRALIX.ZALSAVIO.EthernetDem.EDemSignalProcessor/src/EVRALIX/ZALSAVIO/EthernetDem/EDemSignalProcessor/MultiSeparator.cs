/*
 * Splits a stream of pulse durations into multiplexed frames. Each frame starts with a sync pulse,
 * stored as channel 0, followed by NumOfMulti data pulses. HandlePulse drives a Looking/Started
 * state machine. HandleNonSync stores each pulse's value and time in ThisFrame. A sync that
 * arrives after exactly MaxChan data pulses completes the frame: ProcessFrame publishes it and
 * keeps a copy in LastFrame, which later timing and time-sync offsets are measured against. Short
 * or overlong frames go through HandleSync, which reports the problem and returns to Looking.
 */
using System;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor
{
    public class MultiSeparator : SeparatorBase
    {
        protected enum FrameStates { Looking, Started, Done }
        protected FrameStates FrameState;
        protected float MaxSync;
        /// <summary>
        /// Slot in ThisFrame for the next pulse. Slot 0 holds the sync pulse and data pulses fill
        /// slots 1..MaxChan.
        /// </summary>
        protected int IdxChan;

        protected int MinChan;
        /// <summary>
        /// A frame is complete when IdxChan reaches this. For example, with NumOfMulti = 3 the
        /// sequence is sync, d1, d2, d3, then the next sync closes the frame.
        /// </summary>
        protected int MaxChan;

        /// <summary>
        /// Carried from process to process. Stays true after first frame.
        /// </summary>
        protected bool SignalDetected;

        public MultiSeparator(PipeArgs pipeArgs) : base(pipeArgs)
        {
            AllocateChannels();
            IdxChan = 0;
            MinChan = 0;
            MaxChan = PipeArgs.NumOfMulti;
            FrameState = FrameStates.Looking;
            MaxSync = PipeArgs.MaxSync;
            SignalDetected = false;
        }

        public override PhysioTelError HandlePulse(float pulse)
        {
            var retError = PhysioTelError.None;
            // A sync pulse is one no longer than MaxSync; anything longer is treated as data.
            bool looksGood = (pulse <= MaxSync);

            switch (FrameState)
            {
                // Pulses are only accumulated as elapsed time until a sync appears. That sync also
                // opens the frame as channel 0.
                case FrameStates.Looking:
                    // Watch carefully
                    if (StateLooking(pulse))
                    {
                        FrameState = FrameStates.Started;
                        IdxChan = 0;
                        retError = HandleNonSync(IdxChan, pulse);
                    }
                    else
                    {
                        retError = UpdateAccumTime(pulse, Sending);
                    }
                    break;

                case FrameStates.Started:
                    // An implausibly long pulse abandons the partial frame. Its time is still
                    // accumulated so that later timestamps stay aligned.
                    if (pulse > PipeArgs.MaxPulseSec)
                    {
                        SendNotice(PhysioTelError.ERR_MULTI_BIG_PULSE);
                        retError = UpdateAccumTime(pulse, Sending);
                        SetStateLooking();
                    }
                    else if (!looksGood)
                    {
                        // Non-sync; check for overrun
                        if (IdxChan >= MaxChan)
                            retError = HandleSync(pulse, PhysioTelError.ERR_MULTI_MISSING_END);
                        else
                        {
                            // A data pulse beyond MaxChan, with no sync seen, means the frame end
                            // was missed (ERR_MULTI_MISSING_END).
                            IdxChan++;
                            retError = HandleNonSync(IdxChan, pulse);
                        }
                    }
                    else // pulse == sync
                    {
                        LookSync(pulse);

                        // Process the accumulated data.
                        if (IdxChan >= MaxChan)
                        {
                            // The closing sync also starts the next frame as its channel 0. A sync
                            // before MaxChan data pulses is a short frame (ERR_MULTI_UNEXPECTED).
                            ProcessFrame();
                            IdxChan = 0;
                            retError = HandleNonSync(IdxChan, pulse);
                        }
                        else
                            retError = HandleSync(pulse, PhysioTelError.ERR_MULTI_UNEXPECTED);
                    }
                    break;

                case FrameStates.Done:
                    throw new Exception("Bug in MultiSeparator");
            }

            if (!Sending)
            {
                // Dead time is only tracked when not sending live, and is told whether the pulse
                // began a new frame.
                UpdateDeadTime(pulse, IdxChan == 0);
            }

            return retError;
        }

        private PhysioTelError HandleNonSync(int chanIndex, float pulse)
        {
            var retError = PhysioTelError.None;

            ThisFrame.Pulse[chanIndex] = pulse;

            // Period mode stores microseconds; otherwise frequency. For example, a 0.002 s pulse
            // gives 2000, or 500.
            ThisFrame.Data[chanIndex] = (PeriodBased()) ? pulse*1.0e6f : 1.0f/pulse;
            // Whether the accumulator is updated before or after the time is computed decides
            // whether this pulse's own length is included in its timestamp.
            if (IncludePulseTime())
            {
                retError = UpdateAccumTime(pulse, false);
            }

            if (chanIndex == 0)
            {
                ThisFrame.Time[chanIndex] = GetAccumTime() - ThisFrame.Pulse[chanIndex] + LastFrame.Length();
            }
            else
            {
                // Adds the last frame's length and subtracts the last frame's pulses before this
                // slot, and this slot's too when pulse time is included. This gives a time
                // relative to the matching point in the previous frame.
                ThisFrame.Time[chanIndex] = GetAccumTime();
                ThisFrame.Time[chanIndex] += LastFrame.Length();
                if (IncludePulseTime())
                    ThisFrame.Time[chanIndex] -= LastFrame.Pulse[chanIndex];
                for (int i = 0; i < chanIndex; i++)
                {
                    ThisFrame.Time[chanIndex] -= LastFrame.Pulse[i];
                }
            }

            if (!IncludePulseTime())
            {
                retError = UpdateAccumTime(pulse, false);
            }

            return retError;
        }

        protected virtual bool StateLooking(float pulse)
        {
            return (pulse <= MaxSync);
        }

        protected virtual void SetStateLooking()
        {
            FrameState = FrameStates.Looking;
        }

        /// <summary>
        /// Always ends in Looking state. Before any good frame, a short or overrun frame yields
        /// ERR_MULTI_NO_VALID_DATA and, offline, flushes buffered data.
        /// </summary>
        private PhysioTelError HandleSync(float pulse, PhysioTelError recovered)
        {
            var doCleanup = false;
            PhysioTelError retError = UpdateAccumTime(pulse, Sending);

            if (false == SignalDetected)
            {
                if (recovered == PhysioTelError.ERR_MULTI_UNEXPECTED ||
                        recovered == PhysioTelError.ERR_MULTI_MISSING_END)
                {
                    // Here, we assume we'll see at least 2 frames. We never clear this unless we see only 1 frame followed by noise
                    retError = PhysioTelError.ERR_MULTI_NO_VALID_DATA;

                    // Flush stuff we couldn't use
                    if (!Sending)
                        Flush(retError);
                }
                else
                    doCleanup = true;
            }
            else
            {
                // Offline, short or overrun frames after a valid signal are dropped silently,
                // because recovered is cleared and no notice is sent.
                if (Sending == false)
                {
                    // Process short frames when processing data after reading -- because there's no real-time expectation.
                    if (recovered == PhysioTelError.ERR_MULTI_UNEXPECTED ||
                        recovered == PhysioTelError.ERR_MULTI_MISSING_END)
                    {
                        recovered = PhysioTelError.None;
                    }
                    else
                        doCleanup = true;
                }
                else
                    doCleanup = true;
            }

            if (doCleanup)
                SendNotice(recovered);

            SetStateLooking();
            return retError;
        }

        /// <summary>
        /// Copies each configured channel's value from the slot named by its DataIndex before the
        /// frame is sent.
        /// </summary>
        protected virtual void ProcessFrame()
        {
            // Process the accumulated data.
            SignalDetected = true;

            for (int indChan = 0; indChan < PipeArgs.NumChanArgs; indChan++)
            {
                FrequencyChannel fChan = GetFrequencyChannel(indChan);
                if (fChan == null)
                    continue;
                fChan.PulseTime = ThisFrame.Pulse[fChan.DataIndex];
                fChan.DataValue = ThisFrame.Data[fChan.DataIndex];
                fChan.AdjustMean(Sending, ThisFrame.Time[fChan.DataIndex]);
            }
            // Only the first live frame has its times rebuilt from its own pulses, since no
            // previous frame exists to measure against.
            if (false == FirstFrameSent)
            {
                if (Sending)
                {
                    Adjust4Time();
                }
            }
            var retError = SendFrame(ThisFrame);
            if (retError != PhysioTelError.None)
                SendNotice(PhysioTelError.ERR_BUFFER);
            // Cloned because ThisFrame is cleared next, while HandleNonSync and HandleTimeSync
            // read LastFrame afterwards.
            LastFrame = ThisFrame.Clone();
            ThisFrame.Clear();
        }

        /// <summary>
        /// Sets each slot's time to the sum of earlier pulses, plus its own pulse when pulse time
        /// is included; slot 0 is left unchanged. For pulses 0.01, 0.02 and 0.03, Time[2] is 0.06
        /// when included and 0.03 when not.
        /// </summary>
        private void Adjust4Time()
        {
            float accumTime = 0.0f;

            // Runs through slot MaxMulti inclusive, so it covers all MaxMulti + 1 slots.
            for (int indChan = 0; indChan <= PipeConstants.MaxMulti; ++indChan)
            {
                if (IncludePulseTime()) // Include the current frequency for being accumulated time

                {
                    accumTime += ThisFrame.Pulse[indChan];
                    if (indChan!=0)
                        ThisFrame.Time[indChan] = accumTime;
                }
                else
                {
                    if (indChan!=0)
                        ThisFrame.Time[indChan] = accumTime;
                    accumTime += ThisFrame.Pulse[indChan];
                }
            }
        }

        protected virtual void LookSync(float sync)
        {
            return;     // Sync for EDEM has no data
        }

        public override void HandleTimeSync(float offset, uint timeMilliseconds)
        {
            if (false == Sending)
            {
                // Compensating for 0 time isn't useful.
                return;
            }

            // Converts the sync offset into one per channel: the last frame's length minus the
            // pulses that came before the channel's slot, plus the accumulated time.
            offset += GetAccumTime();

            for (int indFreq = 0; indFreq < PipeConstants.MaxChannel; indFreq++)
            {
                FrequencyChannel fChan = GetFrequencyChannel(indFreq);
                if (fChan != null)
                {
                    float offFreq = LastFrame.Length();

                    // DataIndex does NOT include multi-input per se.
                    int idxUse = fChan.DataIndex;
                    // One extra pulse is subtracted when pulse time counts toward the slot's own
                    // time.
                    if (IncludePulseTime())
                        ++idxUse;

                    for (int i = 0; i < idxUse; ++i)
                    {
                        offFreq -= LastFrame.Pulse[i];
                    }
                    offFreq += offset;

                    PhysioTelError error = fChan.ForwardTimeSyncInfo(offFreq, timeMilliseconds);
                    if (error != PhysioTelError.None)
                    {
                        SendNotice(error);
                    }
                }
            }
        }

        public override PhysioTelError HandleGap(float length)
        {
            // Any partial frame is abandoned before the base class accounts for the gap.
            SetStateLooking();
            var retError = base.HandleGap(length);
            return retError;
        }
    }
}
