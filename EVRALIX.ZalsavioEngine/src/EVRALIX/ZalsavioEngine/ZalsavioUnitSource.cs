using System;
using EVRALIX.Common.Zalsavio;

namespace EVRALIX.ZalsavioEngine
{
    /// <summary>
    /// A configured data source of a <see cref="ZalsavioUnit"/> with its connection status and the
    /// window (UTC, whole seconds) in which it is sampled.
    /// </summary>
    public class ZalsavioUnitSource
    {
        public ZalsavioUnitSource(ZalsavioDataSource source, DateTime activeStartTime, DateTime activeStopTime)
        {
            Source = source;
            ActiveStartTime = activeStartTime;
            ActiveStopTime = activeStopTime;
            Status = ZalsavioUnitSourceStatus.Disconnected;
        }

        public ZalsavioDataSource Source { get; private set; }

        public ZalsavioUnitSourceStatus Status { get; set; }

        public DateTime ActiveStartTime { get; set; }

        /// <summary>DateTime.MaxValue: no end.</summary>
        public DateTime ActiveStopTime { get; set; }

        /// <summary>
        /// True when the time falls in the window: from the start, up to but not including the stop.
        /// </summary>
        public bool IsActiveAt(DateTime time)
        {
            return time >= ActiveStartTime && time < ActiveStopTime;
        }
    }
}
