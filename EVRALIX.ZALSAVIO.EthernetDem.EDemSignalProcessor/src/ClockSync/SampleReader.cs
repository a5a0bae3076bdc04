using System;
using System.Diagnostics;
using EVRALIX.Common;
using EVRALIX.Common.Zalsavio;
using EVRALIX.Common.Logging;
using EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor;

namespace ClockSync
{
    /// <summary>
    /// Data Channel (FIFO) shared with CH
    /// </summary>
    internal class SampleReader
    {
        /// <summary>
        /// Inter-thread communication mechanism
        /// </summary>
        readonly EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor.EvralixCirc<float> Window;
        
        /// <summary>
        /// Size of the data container
        /// </summary>
        readonly int ChannelSize;
        
        /// <summary>
        /// Exception occured
        /// </summary>
        private volatile bool faulted;
        
        /// <summary>
        /// Current ECG packet from downstream
        /// </summary>
        protected EVRALIX.Common.Zalsavio.ChannelPacket currentPacket;
        
        /// <summary>
        /// Count of samples moved into the current packet
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int samplesInBuffer;

        /// <summary>
        /// Ringbuffer constructor
        /// </summary>
        /// <param name="window">Ringbuffer</param>
        /// <param name="bufferSize">Size of the ringbuffer</param>
        public SampleReader(
            EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor.EvralixCirc<float> window, 
            int bufferSize)
        {
            faulted = false;
            this.Window = window;
            this.ChannelSize = bufferSize;
            // Checked only after the fields are set; a zero size throws before the object is
            // usable.
            if (bufferSize == 0)
            {
                throw new Exception(@"Ekg, Sig Channel only accessible after it has been specified a valid size");
            }
        }
        
        
        /// <summary>
        /// Samples in DQ
        /// </summary>
        /// <returns>Qty samples</returns>
        public int SamplesInBuffer
        {
            get
            { 
                return samplesInBuffer;
            }
            protected set
            {
                samplesInBuffer = value;
            }
        }
        
        /// <summary>
        /// See if there's enough data in the inter-thread bridge to complete a new data packet,
        /// then move a complete packet's worth into the packet if so
        /// </summary>
        /// <returns>ready</returns>
        public virtual bool TryFillBuffer()
        {
            uint Qty;
            float SampleVal;
            bool retval;
            // Once faulted, the ring buffer is never read again; the result only shows whether the
            // packet was filled before the fault.
            if (faulted)
            { // Something is seriously amiss; 
                SystemLogger.Instance.LogError(@"HD_ECG overwriting Ekg data");
                retval = SamplesInBuffer == ChannelSize;
            }
            else
            {
                // Qty is the number of samples ready to read; a peek error is fatal, not counted
                // as a fault.
                PhysioTelError err = Window.Peek(out Qty, out SampleVal);
                if (err != PhysioTelError.None)
                {
                    string s = @"Unable to peek into Window for presence of HD_ECG data (error:{0})";
                    string ss = string.Format(s, err);
                    throw new InvalidOperationException(ss);
                }
                if (currentPacket == null)
                {
                    throw new Exception(@"Cannot store data if data packet synch is not known");
                }
                // Check for data
                if (err == PhysioTelError.None && Qty != 0u)
                {
                    // data available - transfer it from the window to the data packet
                    // but don't exceed the current data packet available space
                    if (Qty > ChannelSize - SamplesInBuffer)
                    {
                        Qty = (uint)ChannelSize - (uint)SamplesInBuffer;
                    }
                    for (; Qty != 0; ++SamplesInBuffer, --Qty)
                    {
                        float sample = ReadSample();
                        // A fault caused by a bad NaN fills the rest of the packet with one filler
                        // value, so it still completes.
                        if (faulted)
                        { // Fill the rest of the packet with a filler value
                            float filler = sample;
                            // Any non-NaN value is replaced by the -898 NaN; an existing NaN is
                            // kept as the filler.
                            if (!float.IsNaN(filler))
                            {
                                filler = NaN.NaNFromRC(-898);
                                SystemLogger.Instance.LogError(@"Stray NaN: {0}", sample);
                            }
                            for (; SamplesInBuffer < ChannelSize; ++SamplesInBuffer)
                            {
                                currentPacket.ChannelData[SamplesInBuffer] = filler;
                            }
                            break;
                        }
                        currentPacket.ChannelData[SamplesInBuffer] = sample;
                    }
                }
                // True only when the packet is completely full; a partial fill keeps its position
                // until the next call.
                retval = SamplesInBuffer == ChannelSize;
            }
            return retval;
        }
        
        /// <summary>
        /// Release the current data packet
        /// </summary>
        public void ClearPacket()
        {
            // A later TryFillBuffer without a new BeginPacket throws while the reader is not
            // faulted.
            currentPacket = null;
        }
        
        /// <summary>
        /// Prepare the packet for housing the samples extracted from the Window
        /// </summary>
        /// <param name="aDataChannel">Data Sink</param>
        public virtual void BeginPacket(EVRALIX.Common.Zalsavio.ChannelPacket aDataChannel)
        {
            // The fill position always restarts at zero, so samples from an unfinished earlier
            // packet are dropped.
            SamplesInBuffer = 0; // reset fill pointer
            this.currentPacket = aDataChannel;
        }
        
        /// <summary>
        /// Flush the inter-thread bridge data
        /// </summary>
        public void DrainSamples()
        {
            // Stops only once a read fails or returns a bad NaN; ReadSample throws at that moment,
            // so this loop never ends normally.
            while (!IsFaulted())
            {
                ReadSample();
            }
        }

        /// <summary>
        /// True once reading from the ringbuffer has failed
        /// </summary>
        /// <returns></returns>
        public bool IsFaulted()
        {
            return faulted;
        }
        
        /// <summary>
        /// Read one sample, while checking for exceptional values first
        /// </summary>
        /// <returns>next Sample</returns>
        private float ReadSample()
        { // factored
            // Reading after a fault always throws; callers should check IsFaulted first.
            if (faulted)
            {
                SystemLogger.Instance.LogWarning(@"HD_ECG CH signal processor unnecessarily reads from ringbuffer");
                throw new Exception(@"CH cannot retrieve from the ringbuffer without a new sample arriving from MT");
            }

            float sample;
            PhysioTelError err = Window.Read(out sample);
            if (err != PhysioTelError.None)
            {
                faulted = true;
                SystemLogger.Instance.LogError(@"Error found during Sig/Ekg buffer read {0}");
                throw new Exception(@"Reading from the inter-thread bridge gave erroneous results");
            }

            if (float.IsNaN(sample))
            {
                var rcs = NaN.RCFromNaN(sample);
                // Code 0 and the -898 gap marker are normal NaN values; any other code faults the
                // reader and empties the ring.
                if (rcs != 0 && -898 != rcs)
                {
                    faulted = true;
                    SystemLogger.Instance.LogTrace(@"HD_ECG encountered an erroneous aux/sync value of {0}", rcs);

                    // The reset result is not checked, and the warning is logged either way.
                    if (Window.Count != 0u)
                    {
                        Window.Reset();
                        SystemLogger.Instance.LogWarning(@"Contents of HD_ECG ringbuffer reset gracefully");
                    }
                }
            }
            return sample;
        }
    }
}
