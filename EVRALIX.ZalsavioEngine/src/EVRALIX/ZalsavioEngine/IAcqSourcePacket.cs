using EVRALIX.ZalsavioEngine;
using System;
using System.Collections.ObjectModel;

namespace EVRALIX.ZalsavioEngine
{
    /// <summary>
    /// Channel samples from one configured data source of one Zalsavio.
    /// </summary>
    public interface IAcqSourcePacket
    {
        Guid ZalsavioId { get; }
        Int64 DataSourceIndex { get; }
        Collection<IAcqChannelPacket> Channels { get; }
		/// <summary>
		/// Both clone methods are declared so callers can pick between the two copy depths.
		/// </summary>
		IAcqSourcePacket ShallowClone();
		IAcqSourcePacket Clone();
	}
}
