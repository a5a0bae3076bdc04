/*
 * Bundles a timestamp with a collection of source packets into one acquisition packet.
 */
using EVRALIX.ZalsavioEngine;
using System;
using System.Collections.ObjectModel;

namespace EVRALIX.ZalsavioEngine
{
	public interface IAcqApplicationPacket
	{
		DateTime TimeStamp { get; set; }
		Collection<IAcqSourcePacket> Sources { get; }
	}
}
