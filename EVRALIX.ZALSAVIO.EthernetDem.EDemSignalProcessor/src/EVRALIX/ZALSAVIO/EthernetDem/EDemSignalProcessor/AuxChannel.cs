using System.Threading;
using EVRALIX.Common;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor
{
    public class AuxChannel : SeparatorChannel
    {
        private bool DataSent;
        private float PreSample;
        private float Time;
        private float MaxPlausibleLatency;
        
        public AuxChannel(PipeArgs pipeArgs, uint chanIndex, EventWaitHandle abort, float preSample)
            : base(pipeArgs, chanIndex, abort)
        {
            DataSent = false;
            PreSample = preSample;
            Time = 0.0f;
            // Past this much accumulated time with no sample, a marker sample is sent in place of
            // real data.
            MaxPlausibleLatency = pipeArgs.MaxPulseWidthPeriodSec * PipeConstants.MaxLatencyMult;
        }
        
        /// <summary>
        /// Forward the sigsync info with the current aux time
        /// </summary>
        /// <param name="dataValue">sigsync value</param>
        /// <returns>error code</returns>
        public PhysioTelError ForwardTimeSyncInfo(uint dataValue)
        {
            return base.ForwardTimeSyncInfo(Time, dataValue);
        }
        
        /// <summary>
        /// Process the next input sample
        /// </summary>
        /// <param name="sample">data</param>
        /// <returns>error code</returns>
        public PhysioTelError ProcessSample(float sample)
        {
            PhysioTelError err = PhysioTelError.None;

            // A sample is forwarded only after UpdateAuxTime has added time; samples arriving at
            // zero time are dropped.
            if (Time > 0.0f)
            {
                if (CanSend())
                {
                    DataValue = sample;
                    TimeValue = Time;
                    // The span and time reported are the interval since the last send, which is
                    // then restarted at zero.
                    MeanSpan = Time;
                    err = Send();
                    DataSent = true;
                    Time = 0.0f;
                }
            }

            return err;
        }

        /// <summary>
        /// Before the first send, waits until Time reaches PreSample and then takes PreSample off
        /// once. Example: PreSample 0.5 and Time 0.7 sends with Time 0.2.
        /// </summary>
        private bool CanSend()
        {
            bool firstPass = DataSent;
            if (!firstPass && PreSample > 0.0f) // any delay?
            { // first pass and non-zero delay set
                firstPass = Time >= PreSample;
            }
            else
            {
                // Once data has been sent, or with no delay, every call may send.
                firstPass = true;
            }
            
            // With PreSample zero or less, this subtracts nothing, or adds the negative delay
            // back.
            if (firstPass && !DataSent)
            { // deduct the delay only before the first send
                Time -= PreSample;
            }

            return firstPass;
        }

        /// <summary>
        /// Update local aux time
        /// <param name="fltTimeSec">new aux data interval</param>
        /// </summary>
        /// <returns>error code</returns>
        public PhysioTelError UpdateAuxTime(float fltTimeSec)
        {
            PhysioTelError err = PhysioTelError.None;

            Time += fltTimeSec;

            if (Time > MaxPlausibleLatency)
            {
                if (CanSend())
                {
                    TimeValue = Time;
                    // Return code -898 marks the gap sample; SampleReader lets this code through
                    // without faulting.
                    DataValue = NaN.NaNFromRC(-898);
                    MeanSpan = Time;
                    err = Send();
                    DataSent = true;
                    Time = 0.0f;
                }
            }

            return err;
        }
    }
}
