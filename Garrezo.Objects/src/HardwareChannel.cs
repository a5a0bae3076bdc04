/*
 * Describes one hardware channel: its name, signal type, default algorithm and units, signal
 * family, and the HardwareChannelIdInfo value that identifies it.
 */
using System;

namespace Garrezo.Objects
{
    public class HardwareChannel
    {
        public HardwareChannel()
        {
        }

        public string Name { get; set; }
        public Guid SignalTypeId { get; set; }
        public string SignalTypeName { get; set; }
        public int DefaultAlgorithmId { get; set; }
        public string DefaultUnits { get; set; }
        public KnownZalsavioSignalFamily SignalFamily { get; set; }
        public HardwareChannelIdInfo Identifier { get; set; }
    }
}
