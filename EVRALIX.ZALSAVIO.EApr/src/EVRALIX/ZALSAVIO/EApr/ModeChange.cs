/*
 * Mutable record of a pending power-mode change for one source, with optional start and stop
 * times; the constructor sets HasStarted to false.
 */
using EVRALIX.Common.Zalsavio;
using System;

namespace EVRALIX.ZALSAVIO.EApr
{
    public class ModeChange
    {
        public long SourceId;
        public PowerMode PendingMode;
        public DateTime? StartTime;
        public DateTime? StopTime;
        public bool HasStarted;

        public ModeChange(long sourceId, PowerMode mode, DateTime? start, DateTime? stop)
        {
            SourceId = sourceId;
            PendingMode = mode;
            StartTime = start;
            StopTime = stop;
            HasStarted = false;
        }
    }
}
