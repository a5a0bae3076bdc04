/*
 * Holds one hardware event as seven plain fields filled by a single constructor, so records can be
 * stored and compared by value in a list.
 */
using EVRALIX.Common.Zalsavio;

namespace Acquisition
{
    /// <summary>
    /// Being a struct without its own Equals, List.Contains compares every field, Message included,
    /// so two records match only if all seven values are equal.
    /// </summary>
    internal struct EventRecord
    {
        public int? ErrorCode;
        public long? DataSourceId;
        public long? AuxDeviceId;
        public string Message;
        public ZalsavioEventType EventType;
        public PowerMode? PowerMode;
        public SeverityLevel Severity;

        public EventRecord(int? errorCode, long? dataSourceId, long? auxDeviceId, string message, ZalsavioEventType eventType, PowerMode? powerMode, SeverityLevel severity)
        {
            ErrorCode = errorCode;
            DataSourceId = dataSourceId;
            AuxDeviceId = auxDeviceId;
            Message = message;
            EventType = eventType;
            PowerMode = powerMode;
            Severity = severity;
        }
    }
}
