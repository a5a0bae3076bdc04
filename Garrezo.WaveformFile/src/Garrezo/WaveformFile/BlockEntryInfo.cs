using System;

namespace Garrezo.WaveformFile
{
    /// <summary>
    /// This class describes the location and time range of a block of data.
    /// </summary>
    public class BlockEntryInfo
    {
        /// <summary>
        /// The channel id of the associated block.
        /// </summary>
        public long ChannelId { get; set; }
        /// <summary>
        /// The start time of the block.
        /// </summary>
        public DateTime BufferStartTime { get; set; }
        /// <summary>
        /// The end time of the block.
        /// </summary>
        public DateTime BufferEndTime { get; set; }
        /// <summary>
        /// The offset of the block listing within the file.
        /// </summary>
        public long FileLocation { get; set; }
        /// <summary>
        /// The location of the channel listings within a block.
        /// </summary>
        public long ChannelListLocation { get; set; }
        /// <summary>
        /// The location of the block listing within a block reference.
        /// </summary>
        public long BlockListLocation { get; set; }
    }
}
