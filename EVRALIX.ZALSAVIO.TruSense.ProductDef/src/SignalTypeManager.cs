using System.Collections.Generic;

namespace EVRALIX.ZALSAVIO.TruSense.ProductDef
{
    /// <summary>
    /// The signal type GUIDs under the names the channel configuration uses (the values are
    /// SignalTypeGuids'), and the signal types that get a default filter cutoff.
    /// </summary>
    public static class SignalTypeManager
    {
        public const string GuidForPressure = SignalTypeGuids.PressureSignalType;
        public const string GuidForLowerVenousPressure = SignalTypeGuids.LvPressureSignalType;
        public const string GuidForEcg = SignalTypeGuids.EcgSignalType;
        public const string GuidForEeg = SignalTypeGuids.EegSignalType;
        public const string GuidForEmg = SignalTypeGuids.EmgSignalType;
        public const string GuidForEog = SignalTypeGuids.EogSignalType;

        /// <summary>
        /// Lower-case GUIDs of the signal types whose filter cutoff comes from their signal type
        /// definition: the ones the filter validation warns about.
        /// </summary>
        public static readonly ICollection<string> CheckList = new HashSet<string>
        {
            GuidForPressure, GuidForLowerVenousPressure, GuidForEcg, GuidForEeg, GuidForEmg, GuidForEog
        };
    }
}
