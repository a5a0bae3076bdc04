using System;
using EVRALIX.ZALSAVIO.EApr;

namespace Discovery
{
    /// <summary>
    /// One value streamed by an instrument.
    /// </summary>
    internal class DeviceReading
    {
        public DeviceReading(DateTime time, AmbientDevice device, float value)
        {
            Time = time;
            Device = device;
            Value = value;
        }

        public DateTime Time { get; private set; }

        public AmbientDevice Device { get; private set; }

        public float Value { get; private set; }
    }
}
