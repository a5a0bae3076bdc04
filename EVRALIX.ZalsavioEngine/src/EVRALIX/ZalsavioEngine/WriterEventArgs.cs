/*
 * Event data for something that happened to a named writer: the event type, an error code that may
 * be absent, the file path involved, and the start and end of the time range covered.
 */
using System;

namespace EVRALIX.ZalsavioEngine
{
    public class WriterEventArgs : System.EventArgs
    {
        private string _writerName;

        private WriterEventType _eventType;
        private int? _errorCode;
        private string _filePath;
        private DateTime _startTime, _endTime;

        /// <summary>
        /// Leaves every property at its default for callers that fill them in through the setters.
        /// </summary>
        public WriterEventArgs() { }

        /// <summary>
        /// Assigns through the properties. The name parameter comes last but sets WriterName, so
        /// argument order differs from property order.
        /// </summary>
        public WriterEventArgs(WriterEventType type, int? errorcode, string path, DateTime start, DateTime end, string name)
		{
            WriterName = name;
            EventType = type;
            ErrorCode = errorcode;
            FilePath = path;
            StartTime = start;
            EndTime = end;
		}

        public string WriterName
        {
            get { return _writerName; }
            set { _writerName = value; }
        }

        public WriterEventType EventType
        {
            get { return _eventType; }
            set { _eventType = value; }
        }

        public int? ErrorCode
        {
            get { return _errorCode; }
            set { _errorCode = value; }
        }

        public string FilePath
        {
            get { return _filePath; }
            set { _filePath = value; }
        }

        public DateTime StartTime
        {
            get { return _startTime; }
            set { _startTime = value; }
        }

        public DateTime EndTime
        {
            get { return _endTime; }
            set { _endTime = value; }
        }
    }
}
