using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using log4net;
using EVRALIX.ZalsavioEngine;
using static EVRALIX.ZalsavioEngine.Enums;

namespace Acquisition
{
    /// <summary>
    /// A collection of <see cref="ZalsavioSourcePacket"/> which are aligned on the same <see cref="DateTime"/>.
    /// </summary>
    internal class PacketBatch
    {
        /// <summary>
        /// Creates a new instance of a <see cref="PacketBatch"/>.
        /// </summary>
        /// <param name="timestamp">The <see cref="DateTime"/> of the packet collection.</param>
        /// <param name="activeDataSources">The data sources active on the packet collection.</param>
        private PacketBatch(DateTime timestamp, Dictionary<Guid, List<long>> activeDataSources)
        {
            // The wrapper is a live view over _packets, so packets added later through AddPacket
            // or AddNaNPackets show up in Packets without rebuilding it.
            Packets = new ReadOnlyCollection<ZalsavioSourcePacket>(_packets);
            _timestamp = timestamp;
            _activeDataSources = activeDataSources;
        }

        private readonly DateTime _timestamp;
        /// <summary>
        /// The <see cref="DateTime"/> of the packetCollection.
        /// </summary>
        public DateTime Timestamp
        {
            get { return _timestamp; }
        }

        
        internal int PacketCount
        {
            get
            {
                return _packets.Count;
            }
        }

        /// <summary>
        /// Is this packet collection completed?
        /// </summary>
        public bool IsComplete
        {
            get
            {
                // The expected count is the total number of active data source indexes across all
                // units; a batch whose units have no active sources is complete while empty.
                var expectedPackets = _activeDataSources.Sum(kvp => kvp.Value.Count);
                // Completeness compares counts only, which holds because AddPacket refuses
                // duplicates and packets from inactive sources.
                return _packets.Count == expectedPackets;

            }
        }
        /// <summary>
        /// Creates a <see cref="PacketBatch"/> from a given <see cref="ZalsavioSourcePacket"/>.
        /// </summary>
        /// <param name="firstPacket">The first packet to be added to the packetCollection.</param>
        /// <param name="timestamp">The optional timestamp to use when constructing the <see cref="PacketBatch"/>.</param>
        /// <returns>If successful, returns the new <see cref="PacketBatch"/>. 
        /// If not, returns null.</returns>
        public static PacketBatch Create(ZalsavioSourcePacket firstPacket, DateTime? timestamp = null)
        {
            // An explicit timestamp takes precedence, so the active sources are looked up for the
            // batch time rather than the time carried by the packet.
            var firstPacketTimestamp = timestamp ?? firstPacket.ZalsavioDataPacket.Timestamp;
            var activeDataSources = ZalsavioUnitRegistry.Instance.GetUnits().ToDictionary(cd => cd.ZalsavioId, cd => cd.ActiveDataSources(firstPacketTimestamp));
            // The first packet's unit must be among the registered units, since the dictionary
            // indexer throws when its id is absent.
            if (activeDataSources[firstPacket.ZalsavioId].Contains(firstPacket.DataSourceIndex))
            {
                var newCollection = new PacketBatch(firstPacketTimestamp, activeDataSources);
                newCollection.AddPacket(firstPacket);
                return newCollection;
            }

            // The message carries both the packet's own timestamp and the batch timestamp, because
            // they differ when a timestamp is passed in.
            var message = string.Format(Messages.NoActiveDataSource, firstPacket.DataSourceIndex, firstPacket.ZalsavioDataPacket.Timestamp, firstPacketTimestamp);
            ZalsavioSampler.rejections.LogRejection(PacketRejectionType.NoActiveDataSource, firstPacket.ZalsavioId, firstPacket.DataSourceIndex, firstPacketTimestamp, message);
            return null;
            
        }

        /// <summary>
        /// Creates a <see cref="PacketBatch"/> for a NaN collection.
        /// </summary>
        /// <param name="timestamp">The timestamp to use when constructing the <see cref="PacketBatch"/>.</param>
        /// <returns>If successful, returns the new <see cref="PacketBatch"/>. 
        /// If not, returns null.</returns>
        public static PacketBatch Create(DateTime timestamp)
        {
            var activeDataSources = ZalsavioUnitRegistry.Instance.GetUnits().ToDictionary(cd => cd.ZalsavioId, cd => cd.ActiveDataSources(timestamp));

            //validate at least on ZALSAVIO has an active data source, otherwise no collection needed.
            if (activeDataSources.Sum(kvp => kvp.Value.Count) > 0)
                return new PacketBatch(timestamp, activeDataSources);
            return null;
        }

        /// <summary>
        /// Add a <see cref="ZalsavioSourcePacket"/> to the <see cref="PacketBatch"/>.
        /// </summary>
        /// <param name="packet">The packet to be added</param>
        public void AddPacket(ZalsavioSourcePacket packet)
        {
            // The duplicate check runs first, so a repeated packet is recorded as not unique even
            // when its source is inactive.
            if (_packets.Any(p => p.DataSourceIndex == packet.DataSourceIndex && p.ZalsavioId == packet.ZalsavioId))
            {
                ZalsavioSampler.rejections.LogRejection(PacketRejectionType.PacketNotUnique, packet.ZalsavioId, packet.DataSourceIndex, packet.ZalsavioDataPacket.Timestamp, null);
                return;
            }
            // Membership is tested with the packet's DataSourceIndex, as in the duplicate check and
            // AddNaNPackets.
            if (!_activeDataSources.ContainsKey(packet.ZalsavioId) || !_activeDataSources[packet.ZalsavioId].Contains(packet.DataSourceIndex))
            {
                ZalsavioSampler.rejections.LogRejection(
                    PacketRejectionType.NoActiveDataSource, packet.ZalsavioId, packet.DataSourceIndex, packet.ZalsavioDataPacket != null ? packet.ZalsavioDataPacket.Timestamp : DateTime.UtcNow, null);
                return;
            }
            _packets.Add(packet);
            
        }


		/// <summary>
		/// Create NaN packets for any missing packets.
		/// </summary>
		/// <returns>The number of missing packets.</returns>
		public uint AddNaNPackets()
		{
			uint missingCount = 0U;
			if (!IsComplete)
			{
				foreach (var kvp in _activeDataSources)
				{
				    var zalsavioUnit = ZalsavioUnitRegistry.Instance.FindById(kvp.Key);
					foreach (var activeDataSource in kvp.Value)
					{
						// Only the pairs of unit and source index without a packet are filled, so
						// after this call the batch is complete.
						if (_packets.FirstOrDefault(p => p.ZalsavioId == zalsavioUnit.ZalsavioId 
                        && p.DataSourceIndex == activeDataSource) == null)
						{
							// Placeholder packets take the batch timestamp, keeping the whole
							// batch aligned on one time.
							var missingPacket = zalsavioUnit.GetNaNPacket(activeDataSource, Timestamp);
							missingCount++;
							_packets.Add(missingPacket);
						}
					}
				}
			}
			return missingCount;
		}

        private readonly List<ZalsavioSourcePacket> _packets = new List<ZalsavioSourcePacket>();
        public ReadOnlyCollection<ZalsavioSourcePacket> Packets;
        private readonly Dictionary<Guid, List<long>> _activeDataSources;
        private static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


    }
}
