using System;

namespace EVRALIX.Common.Zalsavio
{
    /// <summary>
    /// An event raised by a plug-in to the handler the engine handed to IZalsavioAcq.Init.
    /// </summary>
    public class ZalsavioEventArgs : EventArgs
    {
        public ZalsavioEventArgs(int? errorCode, Guid zalsavioId, string zalsavioName, ZalsavioEventType eventType,
                                 SeverityLevel severity, string message, long? dataSourceId,
                                 ZalsavioEventAuxArg auxArg, long? auxDeviceId = null)
        {
            EventInfo = new ZalsavioEvent(zalsavioId, zalsavioName, message, errorCode, dataSourceId, auxArg, auxDeviceId)
            {
                EventType = eventType,
                Severity = severity
            };
        }

        public ZalsavioEventType EventAction
        {
            get { return EventInfo.EventType; }
        }

        public SeverityLevel Severity
        {
            get { return EventInfo.Severity; }
        }

        public ZalsavioEvent EventInfo { get; private set; }

        public override string ToString()
        {
            return string.Format("{0} {1} {2}: {3}", EventInfo.ZalsavioName, EventAction, Severity, EventInfo.Message);
        }
    }
}
