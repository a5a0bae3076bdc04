using System;

namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
    /// <summary>
    /// Identity of the eDEM product and the fixed texts and names its configuration uses.
    /// </summary>
    public static class EdemConstants
    {
        /// <summary>
        /// Fixed identity of this product; anything that stores or compares it depends on the value staying the same.
        /// </summary>
        public static readonly Guid ZalsavioId = new Guid("6D1C8E52-4B0A-4F27-9E3D-2A7B5C9E1F04");
        public static readonly string ZalsavioName = "eDEM Interface";
        /// <summary>
        /// Shared by every process that takes the eDEM hardware control.
        /// </summary>
        public static readonly string ZalsavioHwControlMutexName = @"Global\EDem_HwControlMutex";

        public static readonly int ConfigServicePort = 5338;
        public static readonly string ConfigTransformerName = "embedded://edem/transformer/EDem.xslt";

        /// <summary>
        /// Hover texts of ConfigImplant.Connected.
        /// </summary>
        public static class EdemConfigModelConfigValidationsReason
        {
            public const string OK = "OK";
            public const string ALL_CONNECTED = "All receivers connected";
            public const string NOT_CONNECTED_NO_RXS = "Not connected: the implant has no receivers";
            public const string NOT_CONNECTED_RX_NOT_CONNECTED = "Not connected: a receiver is not connected";
        }

        /// <summary>
        /// Names in EdemCalFloatsMappingInfo.ValidationParams.
        /// </summary>
        public static class EdemCalFloatsMappingValidationParams
        {
            /// <summary>The calibration value must lie between its CalValue neighbours.</summary>
            public const string ValidationParamBetween = EdemCalFloatsMappingInfo.ValidationParamNameMiddleCal;
            public const string ValidationParamZeroAllowed = EdemCalFloatsMappingInfo.ValidationParamNameZeroAllowed;
        }
    }
}
