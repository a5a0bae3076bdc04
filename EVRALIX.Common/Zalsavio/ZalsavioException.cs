using System;
using System.Runtime.Serialization;

namespace EVRALIX.Common.Zalsavio
{
    /// <summary>
    /// A failure reported by a plug-in; EventInfo holds the details when the plug-in gave them.
    /// </summary>
    [Serializable]
    public class ZalsavioException : Exception
    {
        public ZalsavioException()
        {
        }

        public ZalsavioException(string message) : base(message)
        {
        }

        public ZalsavioException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public ZalsavioException(ZalsavioEvent eventInfo) : base(eventInfo?.Message)
        {
            EventInfo = eventInfo;
        }

        public ZalsavioException(Guid zalsavioId, string zalsavioName, string message)
            : this(new ZalsavioEvent(zalsavioId, zalsavioName, message))
        {
        }

        protected ZalsavioException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public ZalsavioEvent EventInfo { get; private set; }
    }
}
