namespace EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor
{
    /// <summary>
    /// State machine for decoding the sync stream
    /// </summary>
    public class AsicStateMachine : BitManager
    {
        /// <summary>
        /// Length of the key sequence
        /// </summary>
        public const int KeyLongCount = 10;
        /// <summary>
        /// Length of the calibration packet
        /// The length of the calibration packets.
        /// They contain 18 status bits and 270 ECG bits.
        /// The first 2 bits is the calibration complete bit and starting guard time.
        /// The starting guard and starting lead off bits do not affect the decoding of the calibration packet because
        /// they start with zeros and they are discarded when the Sync pulses start coming in and the key bits are 
        /// detected.
        /// The original 18 status bits are followed by 264-bits of derived ECG data and 6-bits of Ekg data. 
        /// </summary>
        /// [ Notes on the bit stream ]
        /// 0 Cal Complate Bit
        /// 1 Lead-off detect bit*
        /// 2 Lead-off detect bit
        /// 3 Lead-off detect bit
        /// 4 Lead-off detect bit
        /// 5,6 Reserved
        /// 7,8 Cal complete Status
        /// 9 Resevered*
        /// 10,11 Reserved
        /// 12-255 Derived Ekg data (15 * 11.2)
        /// 256-269 Derived Ekg and derived sig (14 * 0.64)
        /// 270-287 HD Ekg Data(18 * 0.64)  18 bits of raw Ekg Data.
        public const int CalPacketLen = 288;
        /// <summary>
        /// Length of the data packet
        /// The standard data packets that include sig and Ekg have 4 sync bits, 64 ECG bits, and 2 sig bits for a 
        /// total of 70 bits.
        /// </summary>
        public const int DataPacketLen = 70;
        /// <summary>
        /// Threshold of sync ("0" - "1" / "1" - "0") transition
        /// </summary>
        public float FltTestSync;
        
        /// <summary>
        /// FSM logic states
        /// </summary>
        enum State { Searching, LowPulse, Settling, Resync, Capturing };
        
        /// <summary>
        /// Current state
        /// </summary>
        State MState;
        
        /// <summary>
        /// Portion of the key pattern
        /// </summary>
        int ShortCount;
        
        /// <summary>
        /// Portion of the key pattern
        /// </summary>
        int LongCount;
        
        /// <summary>
        /// Last transition ("0" - "1" / "1" - "0")
        /// </summary>
        bool LastBit;
        
        /// <summary>
        /// transition ("0" - "1" / "1" - "0") state
        /// </summary>
        byte StateSync;
        
        /// <summary>
        /// Last completed packet
        /// </summary>
        HDRawPacket MatchedPacket;
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="pipeArgs">Pipeline arguments</param>
        public AsicStateMachine(PipeArgs pipeArgs)
            : base(pipeArgs)
        {
            MatchedPacket = new HDRawPacket();
        }
        
        /// <summary>
        /// Process one bit of synchronization pulse stream
        /// </summary>
        /// <param name="sync">Sync bit (0.0 or 1.0)</param>
        /// <returns>True if packet found</returns>
        public bool ProcessInput(float sync)
        {
            bool retVal = false;

            // Cache the current bit
            bool currentBit = (sync <= FltTestSync);

            // Echo the bit to the text file for debugging
            if (Dump != null)
            {
                string da = string.Format(@"{0} ({1} / {2})", (currentBit) ? "1" : "0", sync.ToString(@"F5"), FltTestSync.ToString(@"F5"));
                Dump.WriteLine(da);
            }

            switch (MState)
            {
                case State.Searching:
                    SearchKey(currentBit);
                    break;
                case State.LowPulse:
                    CountLowPulse(currentBit);
                    break;
                case State.Settling:
                    Settle();
                    break;
                case State.Resync:
                    ResyncBit(currentBit);
                    break;
                case State.Capturing:
                    retVal = CaptureBit(currentBit);
                    break;
            }
            
            // Cache this bit to use as the last bit in the next cycle
            LastBit = currentBit;

            return retVal;
        }
        
        /// <summary>
        /// Get the matching packet
        /// </summary>
        /// <param name="packet">Raw packet</param>
        public void GetRawPacket(out HDRawPacket packet)
        {
            packet = MatchedPacket.Clone();
        }
        
        /// <summary>
        /// Reset function
        /// </summary>
        public override void Reset()
        {
            MState = State.Searching;
            ShortCount = 0;
            LongCount = 0;
            LastBit = false;
            StateSync = 0;
            base.Reset();
        }
        
        /// <summary>
        /// Searching for the "101" key pattern
        /// </summary>
        /// <param name="Currentbit">Current bit</param>
        private void SearchKey(bool Currentbit)
        {
            // The key starts with a run of at least three 1 samples followed by a 0.
            if (Currentbit)
            {
                // Count as long as sync <= FltTestSync
                ShortCount++;
            }
            else
            {
                if (ShortCount >= 3)
                {
                    MState = State.LowPulse;
                    // The 0 that ends the run is already the first of the ten 0 samples the key
                    // needs.
                    ++LongCount;
                }
                ShortCount = 0;
            }
        }
        
        /// <summary>
        /// Search for the bit transition
        /// </summary>
        /// <param name="Currentbit">Current bit</param>
        private void CountLowPulse(bool Currentbit)
        {
            // clr state
            if (!Currentbit)
            {
                // Ten consecutive 0 samples in total, counting the one seen in SearchKey, complete
                // the key.
                ++LongCount;
                if (LongCount >= KeyLongCount)
                {
                    if (Dump != null) Dump.WriteLine(@"Key found");
                    MState = State.Resync;
                    LongCount = 0;
                }
            }
            else
            {
                // Any 1 before the tenth 0 abandons the key and starts the search again.
                MState = State.Searching;
                LongCount = 0;
            }
        }
        
        /// <summary>
        /// Dummy state
        /// </summary>
        private void Settle()
        {
            // Nothing in the shown code moves into Settling.
            MState = State.Resync;
        }
        
        /// <summary>
        /// Compare with last bit to determine sync bit value
        /// </summary>
        /// <param name="Currentbit">Current bit</param>
        private void ResyncBit(bool Currentbit)
        {
            // Data bits alternate with check samples: no level change between two samples encodes
            // 0, a change encodes 1.
            if (Currentbit == LastBit)
            {
                StateSync = 0;
            }
            else
            {
                StateSync = 1;
            }
            MState = State.Capturing;
        }
        
        /// <summary>
        /// Check packet length to determine packet type
        /// </summary>
        /// <param name="Currentbit">Current bit</param>
        /// <returns>True if packet found</returns>
        private bool CaptureBit(bool Currentbit)
        {
            bool MatchPacket = false;
            // Two equal samples in Capturing mark the end of the packet; a level change means
            // another bit follows.
            if (Currentbit == LastBit)
            { // no transition - accept the bit and move on
              // Get the bit
                if (GetBitCount() == CalPacketLen)
                { // Got it -- shove the bits over one to clean out
                    MatchPacket = true;
                    if (Dump != null) Dump.WriteLine(@"Got 288 bit packet -- 288 bit HD ECG data");
                }
                else if (GetBitCount() == (CalPacketLen - 1))
                { // Got it -- shove the bits over one to clean out
                    if (Dump != null) Dump.WriteLine(@"Allowing ahead of time packet to get processed");
                    if (Currentbit)
                    { // Add a bit
                        AddBit(StateSync);
                        if (Dump != null) Dump.WriteLine(@"Accepted 288 HD ECG packet headed to GetPacket");
                        MatchPacket = true;
                    }
                }
                else
                {
                    // The same one-bit allowance applies to the 70-bit data packet.
                    if (GetBitCount() == DataPacketLen - 1)
                    { // GOT IT -- NOW ADD THE syncbit
                        if (Dump != null) Dump.WriteLine(@"Allowing ahead of time packet to get processed");
                        if (Currentbit) 
                        { // Add a bit
                            AddBit(StateSync);
                        }
                    }
                    // Any other length is dropped, but it is still copied into MatchedPacket
                    // below.
                    if (GetBitCount() == DataPacketLen)
                    {
                        MatchPacket = true;
                        if (Dump != null) Dump.WriteLine(@"Got 70 bit data packet");
                    }
                    else
                    {
                        // no match
                        if (Dump != null) Dump.WriteLine(@"Got {0} bit packet -- NO HD ECG data.  Discarded!!!", GetBitCount());
                    }
                }
                // Clone before Reset, because Reset clears Packet's array.
                MatchedPacket = Packet.Clone();  // Copy everything over
                this.Reset();  // Reset everything -- FSM to  acquiring Key.
                // Reset already sets Searching; this repeats it.
                MState = State.Searching;
            }
            else
            {
                // Yes -- The bit transition states
                AddBit(StateSync);
                // After each captured bit, the next sample is read again in Resync.
                MState = State.Resync;
            }
            return MatchPacket;
        }
    }
}
