using System;
using System.Xml.Serialization;
using System.Security.Permissions;
using System.Security;
using EVRALIX.Common;

namespace EVRALIX.ZalsavioEngine
{
    /// <summary>
    /// Event Context that can be used to pass information about the event. 
    /// </summary>
    public class ZalsavioEngineEventContext
    {
    }

    /// <summary>
    /// Extended Event Context for event that provide Source State information
    /// </summary>
    public class ZalsavioEngineEventSourceStateContext : ZalsavioEngineEventContext
    {
        /// <summary>
        /// All possible source sampling states
        /// </summary>
        public enum SourceSamplingStateEnum
        {
            /// <summary>
            /// Source is not sampling data
            /// </summary>
            Idle,

            /// <summary>
            /// Source is sampling
            /// </summary>
            Sampling,

            /// <summary>
            /// Serial number vs configuration is incorrect
            /// </summary>
            Disconnected

        }

        /// <summary>
        /// Current sampling state
        /// </summary>
        public SourceSamplingStateEnum SourceSamplingState;
    }


    /// <summary>
    /// The content of engine event arguments.
    /// </summary>
    public class ZalsavioEngineEventArgs : EventArgs
    {
        private DateTime _time;
        private Guid? _zalsavioId;
        /// <summary>
        /// Nullable ids let an event carry no unit or no source.
        /// </summary>
        private long? _sourceId;
        private ZalsavioEngineEventContext _context;
        private string _message;
        private ZalsavioEngineSeverity _severity;

        /// <summary>
        /// Ctor
        /// </summary>
        public ZalsavioEngineEventArgs() : this(DateTime.UtcNow, ZalsavioEngineSeverity.None, string.Empty, null, null)
        {
        }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="time"></param>
        /// <param name="severity"></param>
        /// <param name="zalsavioId"></param>
        /// <param name="sourceIndex"></param>
        /// <param name="message"></param>
        /// <param name="context"></param>
        public ZalsavioEngineEventArgs(DateTime time, ZalsavioEngineSeverity severity, string message,
            Guid? zalsavioId, long? sourceIndex, ZalsavioEngineEventContext context = null)
        {
            Time = time;
            Message = message;
            // The sourceIndex parameter is stored as SourceId.
            SourceId = sourceIndex;
            Severity = severity;
            ZalsavioId = zalsavioId;
            Context = context;
        }

        /// <summary>
        /// The local time when the event ocurred
        /// </summary>
        public DateTime Time
        {
            get { return _time; }
            set { _time = value; }
        }

        /// <summary>
        /// The zalsavio unit identifier
        /// </summary>
        public Guid? ZalsavioId
        {
            get { return _zalsavioId; }
            set { _zalsavioId = value; }
        }

        /// <summary>
        /// The source unit index
        /// </summary>
        public long? SourceId
        {
            get { return _sourceId; }
            set { _sourceId = value; }
        }

        /// <summary>
        /// Context of the event
        /// </summary>
        public ZalsavioEngineEventContext Context
        {
            get { return _context; }
            set { _context = value; }
        }

        /// <summary>
        /// Message that accompanies the event
        /// </summary>
        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        /// <summary>
        /// Severity of the event message
        /// </summary>
        public ZalsavioEngineSeverity Severity
        {
            get { return _severity; }
            set { _severity = value; }
        }

        /// <summary>
        /// Ganerates a string representation of the engine event args
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Time is converted to local time only for this text; ZalsavioId is left out and a null
            // context or source prints as empty.
            return "Time: " + Time.ToLocalTime() + "; Message: " + Message + "; Source: " + SourceId +
                   "; Severity: " + Severity + "; Context: " + Context;
        }
    }
}
