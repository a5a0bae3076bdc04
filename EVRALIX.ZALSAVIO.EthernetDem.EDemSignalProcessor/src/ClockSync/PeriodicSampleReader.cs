using EVRALIX.Common.Zalsavio;

namespace ClockSync
{
    /// <summary>
    /// Data Channel (FIFO) shared with CH
    /// </summary>
    internal class PeriodicSampleReader : SampleReader
    {
        /// <summary>
        /// Position of the current packet in a cycle of ten
        /// </summary>
        private int packetCounter;

        /// <summary>
        /// Constructor to create and initialize a concrete object
        /// </summary>
        /// <param name="window">Ringbuffer</param>
        /// <param name="bufferSize">Size of the ringbuffer</param>
        public PeriodicSampleReader(
            EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor.EvralixCirc<float> window,
            int bufferSize)
            : base(window, bufferSize)
        {
            // -1 marks that no packet has begun yet, so the first packet becomes position 0.
            packetCounter = -1;
        }
        
        public override bool TryFillBuffer()
        {
            bool d = true;
            // Only position 0 of each cycle of ten reads samples; the other nine report ready
            // without touching the ring buffer.
            if (packetCounter == 0)
            {
                // Only logged; filling then goes on with whatever array length the packet has.
                if (currentPacket.ChannelData.Length == 0)
                {
                    EVRALIX.Common.Logging.SystemLogger.Instance.LogError(@"PeriodicSampleReader.TryFillBuffer: currentPacket.ChannelData.Length == 0");
                }
                d = base.TryFillBuffer();
            }
            return d;
        }
        public override void BeginPacket(EVRALIX.Common.Zalsavio.ChannelPacket packet)
        {
            base.BeginPacket(packet);
            if (packetCounter < 0)
            {
                packetCounter = 0;
            }
            else
            {
                // Position runs 0..9, so packets 0, 10, 20 and so on keep their data.
                packetCounter = (packetCounter + 1) % 10;
                if (packetCounter != 0)
                {
                    // Skipped packets get an empty array, so they carry no samples.
                    currentPacket.ChannelData = new float[0];
                }
            }
        }
    }
}
