/*
 * Controls acquisition by starting or stopping all sources, or chosen sources of one Zalsavio with
 * optional start and stop times, and returns collected application packets through GetData.
 */
using EVRALIX.ZalsavioEngine;
using System;
using System.Collections.Generic;

namespace EVRALIX.ZalsavioEngine
{

	public interface IZalsavioEngineSampling : IDisposable
	{
        Boolean StartAll();

        void StopAll();

		Boolean Start(Guid zalsavioId, Int64 sourceId, DateTime? startTime, DateTime? stopTime = null);

		Boolean Start(Guid zalsavioId, IList<Int64> sources, DateTime? startTime, DateTime? stopTime = null);

		void Stop(Guid zalsavioId, Int64 sourceId, DateTime? stopTime);

        void Stop(Guid zalsavioId, IList<Int64> sources, DateTime? stopTime);

		IList<IAcqApplicationPacket> GetData();
	}
}
