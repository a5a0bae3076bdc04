/*
 * Builds and indexes the runtime status of a whole DACSS from a config bag: one ClcStatus per
 * non-ignored CLC and one ImplantStatus per implant. Implants are kept both under their CLC and in
 * a flat list, and each implant links back to its ClcStatus. Lookups search these lists linearly
 * and return null when nothing matches.
 */
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.TruSense.ProductDef;
using System.Collections.Generic;

namespace EVRALIX.ZALSAVIO.TruSense.ZalsavioTransformer
{
    public class DacssStatus
    {
        /// <summary>
        /// CLCs included in this DACSS.
        /// </summary>
        public List<ClcStatus> Clcs
        {
            get { return _Clcs; }
        }
        
        private readonly List<ClcStatus> _Clcs = new List<ClcStatus>();

        /// <summary>
        /// All implants.  This is a complete list of all implants for all CLCs.
        /// </summary>
        public List<ImplantStatus> Implants
        {
            get { return _Implants; }
        }
        readonly List<ImplantStatus> _Implants = new List<ImplantStatus>();

        /// <summary>
        /// Leaves both lists empty.
        /// </summary>
        public DacssStatus()
        {
        }

        /// <summary>
        /// Create a new object based on the specified config bag.
        /// </summary>
        public DacssStatus(ConfigBag bag)
        {
            if (bag == null)
                throw new DacssExceptionNullValue("bag");
            
            foreach (ConfigClc clc in bag.Clcs)
            {
                // Ignored CLCs get no status object, so neither they nor their implants appear in
                // any list.
                if (!clc.IsIgnored)
                {
                    var implants = new List<ImplantStatus>();

                    foreach (ConfigImplant ci in clc.Implants)
                    {
                        var implant = new ImplantStatus(ci);
                        implants.Add(implant);
                    }

                    var clcStatus = new ClcStatus(clc, implants);
                    _Clcs.Add(clcStatus);

                    // The back-link is set here because the implants are created before the
                    // ClcStatus they belong to.
                    foreach (ImplantStatus implant in implants)
                        implant.ClcStatus = clcStatus;

                    _Implants.AddRange(implants);
                }
            }
        }
        
        public ImplantStatus FindImplant(uint serial)
        {
            return _Implants.Find(c => c.Implant.Serial == serial);
        }

        public ClcStatus FindClcStatusByConnectionId(uint connectionId)
        {
            // A connection id of zero matches the first disconnected CLC, because zero means
            // disconnected.
            ClcStatus ret = Clcs.Find(c => c.ConnectionId == connectionId);
            return ret;
        }

        public ClcStatus FindClcStatusByLastKnownConnectionId(uint connectionId)
        {
            // Zero here matches a CLC that has never had a nonzero id, since LastKnownConnectionId
            // only records nonzero values.
            ClcStatus ret = Clcs.Find(c => c.LastKnownConnectionId == connectionId);
            return ret;
        }
    }

    
    
}
