/*
 * Rebuilds the signal type definition resource from a sequence of signal types in one pass. Types
 * whose Family is a defined ChannelSignalFamilys value are converted field by field, and the rest
 * are logged at trace level and dropped.
 */
using System.Collections.Generic;
using EVRALIX.Common;
using EVRALIX.Common.Zalsavio;
using EVRALIX.Common.Logging;
using EVRALIX.ZALSAVIO.TruSense.ProductDef;

namespace EVRALIX.ZALSAVIO.TruSense.ZalsavioTransformer {
    /// <summary>
    /// ZalsavioUtil
    /// </summary>
    public static class ZalsavioUtil {
        
        /// <summary>
        /// Exports the SignalType definitions from the TransformerResource to the SignalTypeDefinitionResource.
        /// </summary>
        /// <param name="truDataSignalTypes">All SignalTypes for a given TrUData source</param>
        public static void SignalTypeResourceReplace(
            IEnumerable<IZalsavioSignalType> truDataSignalTypes) {
            var newZalsavioSignalTypeDefinition = new List<SignalTypeDefinition>();

            foreach (IZalsavioSignalType signalType in truDataSignalTypes) {
                // The family is cast to int and checked against the enum before the cast to
                // ChannelSignalFamilys, so an undefined value is skipped rather than carried
                // through.
                if (typeof (ChannelSignalFamilys).IsEnumDefined((int) signalType.Family)) {
                    var zalsavioSignalTypeDefinition = new SignalTypeDefinition(
                        signalType.SignalTypeId,
                        signalType.Description,
                        (ChannelSignalFamilys)signalType.Family,
                        signalType.Units,
                        signalType.SampleRate,
                        signalType.FilterCutoff,
                        signalType.LowerLimit,
                        signalType.UpperLimit);
                    newZalsavioSignalTypeDefinition.Add(zalsavioSignalTypeDefinition);
                } else {
                    SystemLogger.Instance.LogTrace("Skipping_Signal_Of_Unsupported_Type_0",signalType.Family);
                }
            }

            // Replace receives the whole new list, so an empty input, or one with only unsupported
            // families, hands it an empty list.
            Singleton<SignalTypeDefinitionResource>.Instance.Replace(newZalsavioSignalTypeDefinition);
        }
    }
}
