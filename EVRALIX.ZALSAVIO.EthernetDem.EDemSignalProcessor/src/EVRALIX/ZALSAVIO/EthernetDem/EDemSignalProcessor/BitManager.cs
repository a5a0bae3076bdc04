using System.Globalization;
using System.IO;
using EVRALIX.Common.Logging;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor
{
    /// <summary>
    /// Utility class for bit stream management
    /// </summary>
    public class BitManager
    {
        /// <summary>
        /// A 288-bit ECG raw packet
        /// </summary>
        protected HDRawPacket Packet;
        /// <summary>
        /// Text dump of the packet stream (optional)
        /// </summary>
        protected StreamWriter Dump;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="pipeArgs">Pipeline arguments</param>
        public BitManager(PipeArgs pipeArgs)
        {
            // Data holds 32 words, 1024 bits, enough for a 288-bit packet with room to spare.
            Packet = new HDRawPacket();
            // Only when bit 9 (value 512) of DumpFlags is set is a text dump opened; otherwise
            // Dump stays null and every write is skipped.
            if ((pipeArgs.DumpFlags & 512) != 0)
            {
                // The dump ID is appended after the extension, e.g. ID 3 gives "hdecg.txt3".
                string fileName = @"hdecg.txt" + pipeArgs.DumpID.ToString(CultureInfo.InvariantCulture);
                try
                {
                    Dump = new StreamWriter(fileName);
                }
                catch (IOException ex)
                {
                    // A failed open is only logged, so decoding goes on without a dump.
                    SystemLogger.Instance.LogError("Failed to create debug text file {0}: {1}", fileName, ex);
                }
            }
        }
        
        /// <summary>
        /// Reset the packet
        /// </summary>
        public virtual void Reset()
        {
            Packet.Reset();
        }
        
        /// <summary>
        /// Add a bit to the packet
        /// </summary>
        /// <param name="bit">bit to add</param>
        protected void AddBit(byte bit)
        {
            // Bits fill each word from the most significant end: bit count 33 lands in word 1 at
            // position 30.
            uint bitPosition = 31 - (Packet.BitCount % 32);
            uint listIndex = Packet.BitCount / 32;

            if (Dump != null) Dump.WriteLine(@"AddBit {0}", bit);

            // move bits left
            uint oneByte = bit;
            // OR only sets bits, so a 0 bit relies on the word having been cleared by Reset; bit
            // must be 0 or 1 or it spills into neighbouring positions.
            Packet.Data[listIndex] |= oneByte << (int)bitPosition;

            // increment the bit count
            ++Packet.BitCount;
        }
        
        /// <summary>
        /// Bit count of the packet
        /// </summary>
        /// <returns>Bit count</returns>
        protected uint GetBitCount()
        {
            return Packet.BitCount;
        }
    }
}
