/*
 * Describes one hardware slot: name, description, location, device type, two battery warning
 * thresholds, and the channels it holds.
 */
using System.Collections.Generic;

namespace Garrezo.Objects
{
    public class HardwareSlot
    {
        public HardwareSlot()
        {
            // Channels starts empty, and the list itself cannot be replaced from outside, only
            // filled.
            Channels = new List<HardwareChannel>();
        }

        public List<HardwareChannel> Channels { get; private set; }
        public string SlotName { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
        public ZalsavioDeviceType DeviceType { get; set; }
        public float BatteryVoltageWarningThreshold { get; set; }
        public float BatteryOnTimeWarningThreshold { get; set; }
    }
}
