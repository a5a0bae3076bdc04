/*
 * One dropout record: an inclusive sample range, timestamp, reason, sample rate and source ids,
 * all set through properties. DropOutReportWriter disposes each one after writing it; Dispose only
 * suppresses finalization.
 */
using System;

namespace EVRALIX.ZalsavioEngine
{
    [Serializable]
    class DropOutInfo:IDisposable
    {
        public DropOutInfo()
        {

        }

        public int StartIndex { get; set; }
        public int EndIndex { get; set; }
        public DateTime TimeStamp { get; set; }
        public string Reason { get; set; }

        public UInt32 SampleRate { get; set; }
        public Guid ZalsavioId { get; set; }
        public long DataSourceIndex { get; set; }

        #region IDisposable Members

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
