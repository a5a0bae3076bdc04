/*
 * Holds fixed application values: an identifying GUID, a display name, the name of a mutex in the
 * Windows Global namespace so that it is shared across sessions, a config service port and an
 * embedded transformer resource address.
 */
using System;


namespace EVRALIX.ZALSAVIO.TruSense.ProductDef
{
    public static class TruSenseConstants
    {
        public static readonly Guid ZalsavioId          = new Guid("3B8DD19D-1F1F-4C7A-9AC9-E8349C96E344");
        public static readonly string ZalsavioName      = "First Alert Heart Interface";
        public static readonly string ZalsavioHwControlMutexName = @"Global\FirstAlertHi_HwControlMutex";

        public static readonly int ConfigServicePort = 5337;
        public static readonly string ConfigTransformerName = "embedded://tru_sense/transformer/TruSense.xslt";
    }
}
