using System;
using System.Collections.Generic;

namespace EVRALIX.Common.Zalsavio
{
    /// <summary>
    /// The samples of one data source for one time slot, one ChannelPacket per channel.
    /// </summary>
    public class DataPacket
    {
        private List<ChannelPacket> _channelPackets = new List<ChannelPacket>();

        public long DataSourceId { get; set; }

        /// <summary>UTC time of the first sample of the packet.</summary>
        public DateTime Timestamp { get; set; }

        public List<ChannelPacket> ChannelPackets
        {
            get { return _channelPackets; }
        }

        /// <summary>
        /// A new packet with the same source and timestamp whose list holds the same channel
        /// packets (their sample arrays are shared, not copied).
        /// </summary>
        public DataPacket ShallowClone()
        {
            var clone = (DataPacket)MemberwiseClone();
            clone._channelPackets = new List<ChannelPacket>(_channelPackets);
            return clone;
        }
    }

    /// <summary>
    /// The samples of one channel in a DataPacket.
    /// </summary>
    public class ChannelPacket
    {
        public int ChannelId { get; set; }

        public float[] ChannelData { get; set; }
    }
}
