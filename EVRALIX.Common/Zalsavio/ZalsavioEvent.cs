using System;

namespace EVRALIX.Common.Zalsavio
{
    /// <summary>
    /// What a plug-in reports: a configuration error, or the content of an event it raises.
    /// </summary>
    public class ZalsavioEvent
    {
        public ZalsavioEvent(Guid zalsavioId, string zalsavioName, string message, int? errorCode = null,
                             long? dataSourceId = null, ZalsavioEventAuxArg auxArg = null, long? auxDeviceId = null)
        {
            ZalsavioId = zalsavioId;
            ZalsavioName = zalsavioName;
            Message = message;
            ErrorCode = errorCode;
            DataSourceId = dataSourceId;
            AuxArg = auxArg;
            AuxDeviceId = auxDeviceId;
            EventType = ZalsavioEventType.NoEvent;
            Severity = SeverityLevel.Error;
        }

        public ZalsavioEvent(ZalsavioEventType eventType, SeverityLevel severity, string message, int? errorCode = null,
                             long? dataSourceId = null)
            : this(Guid.Empty, null, message, errorCode, dataSourceId)
        {
            EventType = eventType;
            Severity = severity;
        }

        public Guid ZalsavioId { get; private set; }

        public string ZalsavioName { get; private set; }

        public string Message { get; private set; }

        /// <summary>The plug-in's own error or message code, if any.</summary>
        public int? ErrorCode { get; private set; }

        public long? DataSourceId { get; private set; }

        public ZalsavioEventAuxArg AuxArg { get; private set; }

        /// <summary>The device (hub, receiver) the event came from, if any.</summary>
        public long? AuxDeviceId { get; private set; }

        public ZalsavioEventType EventType { get; internal set; }

        public SeverityLevel Severity { get; internal set; }

        public override string ToString()
        {
            return Message ?? string.Empty;
        }
    }
}
