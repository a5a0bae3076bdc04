using System.Collections.Generic;
using System.Drawing;

namespace EVRALIX.Common.Zalsavio
{
    /// <summary>
    /// A data source of a plug-in (an implant or a device) with its channels.
    /// </summary>
    public class ZalsavioDataSource
    {
        private readonly List<ZalsavioChannel> _channels = new List<ZalsavioChannel>();

        public ZalsavioDataSource(long id)
        {
            Id = id;
        }

        public long Id { get; private set; }

        public string Label { get; set; }

        public string Description { get; set; }

        public string Location { get; set; }

        public ZalsavioDataSourceType SourceType { get; set; }

        /// <summary>Battery level that triggers a warning.</summary>
        public float BatteryTrigger { get; set; }

        public float BatteryWarrantyDays { get; set; }

        /// <summary>Seconds the source must be started before the sampling window.</summary>
        public int PreSampleSeconds { get; set; }

        public int PostSampleSeconds { get; set; }

        public Icon Image { get; set; }

        public List<ZalsavioChannel> Channels
        {
            get { return _channels; }
        }

        public override string ToString()
        {
            return string.Format("{0} ({1})", Label, Id);
        }
    }

    /// <summary>
    /// A channel of a data source.
    /// </summary>
    public class ZalsavioChannel : IForcibleChannelSettings
    {
        public int ChannelNumber { get; set; }

        public bool Enabled { get; set; }

        public string Label { get; set; }

        public string Units { get; set; }

        public System.Guid SignalTypeId { get; set; }

        /// <summary>Sample period in 100 ns ticks (TimeSpan.TicksPerSecond / rate).</summary>
        public long TicksPerSample { get; set; }

        public float FilterCutoff { get; set; }

        public float LowerLimit { get; set; }

        public float UpperLimit { get; set; }

        public PowerMode PowerMode { get; set; }

        public override string ToString()
        {
            return string.Format("Ch {0} {1}", ChannelNumber, Label);
        }
    }
}
