using System;
using System.Collections.Generic;
using System.IO;

namespace EVRALIX.Common.Zalsavio
{
    /// <summary>
    /// Configuration side of a device plug-in, driven by the acquisition engine.
    /// </summary>
    public interface IZalsavioCfg
    {
        Guid ZalsavioId { get; }

        string ZalsavioName { get; }

        IFusion Application { get; set; }

        void Init();

        /// <summary>Opens the configuration editor; true when a new configuration was chosen.</summary>
        bool Configure(long? dataSourceId, bool browseOnly = false);

        bool Report(Stream report, ReportType type);

        void Diagnose();

        void GetConfiguration(Stream configuration);

        /// <summary>Applies a configuration (null: the active one); null or empty when it was accepted.</summary>
        IList<ZalsavioEvent> SetConfiguration(Stream configuration, bool hasHwControl);

        void CloseConfiguration();

        /// <summary>Null when there is nothing to report.</summary>
        IList<ZalsavioEvent> ValidateConfiguration();

        IList<ZalsavioDataSource> EnumerateDataSources(ChannelsToBeReturnedType channelsToBeReturned);

        void SetChannelSettings(long dataSourceId, IForcibleChannelSettings channelSettings);
    }
}
