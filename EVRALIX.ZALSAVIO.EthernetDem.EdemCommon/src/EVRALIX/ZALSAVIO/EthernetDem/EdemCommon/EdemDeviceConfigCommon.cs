/*
 * Builds one EDem implant-configuration command from configured implants and sends it through the
 * base class, returning Send's result. Ignored implants and implants without receivers are
 * skipped, and each remaining one fills the next slot of the command list. Each slot gets its
 * implant id, receiver device ids, a refractory setting from the implant's model and activity
 * zones from its first receiver's model. If either model has no product definition, the method
 * throws and nothing is sent.
 */
using System.Collections.Generic;
using System.Linq;

namespace EVRALIX.ZALSAVIO.EthernetDem.EdemCommon
{
    using Common.Framework.Communication;
    using Common.Framework.Configuration;
    using Common.Framework.Interfaces;
    using EVRALIX.Common;
    using EdemProductDef;
    using EDemProtocol;

    public class EdemDeviceConfigCommon : DeviceConfigCommon
    {
        public EdemDeviceConfigCommon(ITransformController transformController, IMatrixStatus mxStatus)
            : base(transformController, mxStatus, MxMessageSets.EDem, EDemProductDefinitionResource.Resource.GetEDemModels())
        {
        }

        /// <summary>
        /// Unwraps the implant collection of the given config and delegates to the collection
        /// overload.
        /// </summary>
        public int SendImplantConfigurations(ConfigEdem edem)
        {
            if (edem == null)
            {
                throw new DacssExceptionNullValue(nameof(edem));
            }

            return SendImplantConfigurations(edem.Implants);
        }

        public int SendImplantConfigurations(IEnumerable<ConfigImplant> implants)
        {
            if (implants == null)
            {
                throw new DacssExceptionNullValue(nameof(implants));
            }

            var cmd = new EDemCmdImplantConfigurations();
            MxMessage rsp;
            var implantIndex = 0u;

            // Filtering here keeps skipped implants from taking a slot, so the command's slots
            // stay contiguous.
            foreach (var configImp in implants.Where(imp => !imp.IsIgnored && imp.Rxs.Count > 0))
            {
                var implant = cmd.ImplantConfigList[(int)implantIndex++];

                implant.ImplantId = configImp.AggregateImplantId;

                var rxIndex = 0u;
                foreach (var configRx in configImp.Rxs)
                {
                    implant.Receivers[rxIndex++] = configRx.DeviceId();
                }

                var impInfo = EDemProductDefinitionResource.Resource.Implants.FirstOrDefault(
                    c => c.Model == configImp.Model);

                if (impInfo == null)
                {
                    throw new DacssExceptionRequestedItemNotFound(nameof(ImplantInfo), configImp.ModelName);
                }

                // All zones come from the first receiver's model only, so the other receivers'
                // models are not consulted.
                var rxInfo = EDemProductDefinitionResource.Resource.Receivers.FirstOrDefault(
                    c => c.Model == configImp.Rxs[0].Model);

                if (rxInfo == null)
                {
                    throw new DacssExceptionRequestedItemNotFound(nameof(ReceiverInfo), configImp.Rxs[0].ModelName);
                }

                // Integer division truncates, so a refractory of 23 gives a setting of 4.
                implant.RefractorySetting = (byte)(impInfo.Refractory / 5);
                implant.UwNumZones = (ushort)rxInfo.ActivityZones.Count;
                for (var i = 0; i < implant.UwNumZones; i++)
                {
                    implant.AuwBoundary[i] = (ushort)rxInfo.ActivityZones[i].Boundary;
                    implant.AuwDelta[i] = (ushort)rxInfo.ActivityZones[i].Delta;
                }
            }

            // The response object is not inspected, and only Send's integer return reaches the
            // caller.
            return Send<EDemRspImplantConfigurations>(cmd, out rsp);
        }
    }
}
