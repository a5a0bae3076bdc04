using System;
using EVRALIX.ZALSAVIO.EApr;

namespace Discovery
{
    /// <summary>
    /// Something that happened to an instrument or to the search; Device is null for search events.
    /// </summary>
    internal class DeviceEvent
    {
        public DeviceEvent(DateTime time, AmbientDevice device, AmbientEventType eventType, AserrType error)
        {
            Time = time;
            Device = device;
            EventType = eventType;
            Error = error;
        }

        public DateTime Time { get; private set; }

        public AmbientDevice Device { get; private set; }

        public AmbientEventType EventType { get; private set; }

        public AserrType Error { get; private set; }
    }
}
