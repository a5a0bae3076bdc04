namespace EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor
{
    /// <summary>
    /// Hi-res 288-bit raw packet
    /// </summary>
    public class HDRawPacket
    {
        /// <summary>
        /// Number of 32-bit unsigned ints in the data array
        /// </summary>
        private const int MaxNumberOf32BitDataPackets = 32;
        /// <summary>
        /// Number of bits in the packet
        /// </summary>
        public uint BitCount;
        /// <summary>
        /// An array of 32-bit unsigned ints
        /// </summary>
        public uint[] Data;
        
        /// <summary>
        /// Default constructor
        /// </summary>
        public HDRawPacket()
        {
            // Create the array here
            Data = new uint[MaxNumberOf32BitDataPackets];
        }
        
        /// <summary>
        /// Reset function
        /// </summary>
        public void Reset()
        {
            // Clearing the words matters because AddBit only ORs bits in, so stale ones from the
            // previous packet would survive.
            BitCount = 0;
            System.Array.Clear(Data, 0, Data.Length);
        }
        
        /// <summary>
        /// Make a copy
        /// </summary>
        /// <returns>Copy of the packet</returns>
        public HDRawPacket Clone()
        {
            // The copy gets its own array, so later resets of this packet leave the returned one
            // untouched.
            HDRawPacket b = new HDRawPacket();
            b.BitCount = BitCount;
            // Both arrays have 32 elements, so CopyTo always fits.
            Data.CopyTo(b.Data, 0);
            return b;
        }
    }
}
