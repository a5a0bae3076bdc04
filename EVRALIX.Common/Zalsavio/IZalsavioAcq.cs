using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace EVRALIX.Common.Zalsavio
{
    /// <summary>
    /// Acquisition side of a device plug-in, driven by the acquisition engine.
    /// </summary>
    public interface IZalsavioAcq
    {
        Guid ZalsavioId { get; }

        string ZalsavioName { get; }

        IFusion Application { get; set; }

        /// <summary>
        /// Hands the plug-in the event it signals while data packets are queued and the handler
        /// that receives its events; false when it was already initialised.
        /// </summary>
        bool Init(ManualResetEvent dataEvent, EventHandler<ZalsavioEventArgs> eventHandler);

        /// <summary>Null or empty when the configuration was accepted.</summary>
        IList<ZalsavioEvent> SetConfiguration(Stream configuration);

        void SetSampling(long dataSourceId, PowerMode powerMode, DateTime? startTime, DateTime? stopTime);

        /// <summary>The next queued packet, or null when none is queued.</summary>
        void ReadDataPacket(out DataPacket dataPacket);

        void ReleaseHwControl();

        void RegainHwControl(bool changed);
    }
}
