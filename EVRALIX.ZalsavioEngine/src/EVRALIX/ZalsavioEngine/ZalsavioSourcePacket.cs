/*
 * Pairs a Guid with a DataPacket. The constructor rejects a null packet with
 * NoNullAllowedException; the id is readonly and the packet setter private, so neither changes
 * after construction. DataSourceIndex reads DataSourceId from the packet on each call.
 */
using System;
using EVRALIX.Common.Zalsavio;

namespace EVRALIX.ZalsavioEngine
{
    public class ZalsavioSourcePacket
    {
        readonly Guid _zalsavioId = Guid.Empty;
        DataPacket _dataPacket;

        public ZalsavioSourcePacket(Guid zalsavioId, DataPacket dataPacketPart)
        {
            if (dataPacketPart == null)
            {
                throw new System.Data.NoNullAllowedException("dataPacketPart");
            }
            _zalsavioId = zalsavioId;
            ZalsavioDataPacket = dataPacketPart;
        }

        public long DataSourceIndex
        {
            get { return ZalsavioDataPacket.DataSourceId; }
        }

        public Guid ZalsavioId
        {
            get { return _zalsavioId; }
        }

        public DataPacket ZalsavioDataPacket
        {
            get { return _dataPacket; }
            private set { _dataPacket = value; }
        }
    }
}
