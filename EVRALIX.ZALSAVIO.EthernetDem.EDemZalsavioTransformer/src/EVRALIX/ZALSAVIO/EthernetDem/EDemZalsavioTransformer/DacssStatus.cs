using System.Collections.Generic;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemZalsavioTransformer
{
    /// <summary>
    /// Runtime status for every eDEM in a config bag and all of their implants.
    /// </summary>
    public class DacssStatus
    {
        private readonly List<EdemStatus> _edems = new List<EdemStatus>();
        private readonly List<ImplantStatus> _implants = new List<ImplantStatus>();

        public DacssStatus()
        {
        }

        /// <summary>
        /// Create a new object based on the specified config bag; ignored eDEMs get no status.
        /// </summary>
        public DacssStatus(EdemConfigBag bag)
        {
            if (bag == null)
            {
                throw new DacssExceptionNullValue("bag");
            }

            foreach (ConfigEdem edem in bag.Edems)
            {
                if (edem.IsIgnored)
                {
                    continue;
                }

                var implants = new List<ImplantStatus>();
                foreach (ConfigImplant ci in edem.Implants)
                {
                    implants.Add(new ImplantStatus(ci));
                }

                var edemStatus = new EdemStatus(edem, implants);
                _edems.Add(edemStatus);

                foreach (ImplantStatus implant in implants)
                {
                    implant.EdemStatus = edemStatus;
                }

                _implants.AddRange(implants);
            }
        }

        /// <summary>
        /// eDEMs included in this DACSS.
        /// </summary>
        public List<EdemStatus> Edems
        {
            get { return _edems; }
        }

        /// <summary>
        /// All implants of all eDEMs.
        /// </summary>
        public List<ImplantStatus> Implants
        {
            get { return _implants; }
        }

        public ImplantStatus FindImplant(uint model, uint serial)
        {
            return _implants.Find(i => i.Implant.Model == model && i.Implant.Serial == serial);
        }

        /// <summary>
        /// The id packs the model in the upper 32 bits and the serial in the lower 32 (ConfigImplant.AggregateImplantId).
        /// </summary>
        public ImplantStatus FindImplant(ulong implantId)
        {
            return FindImplant((uint)(implantId >> 32), (uint)(implantId & 0xFFFFFFFF));
        }

        public EdemStatus FindEdemStatusByConnectionId(uint connectionId)
        {
            return _edems.Find(e => e.ConnectionId == connectionId);
        }

        public EdemStatus FindEdemStatusByLastKnownConnectionId(uint connectionId)
        {
            return _edems.Find(e => e.LastKnownConnectionId == connectionId);
        }
    }
}
