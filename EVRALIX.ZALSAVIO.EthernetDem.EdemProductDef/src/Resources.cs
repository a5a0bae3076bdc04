namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
    /// <summary>
    /// Messages of the channel validations (ConfigChannel.ValidatePropertyValue).
    /// </summary>
    internal static class Resources
    {
        internal static string msgValidationStringNotInteger { get { return "The value is not a valid number"; } }
        internal static string msgValidationSampleRateInvalidSampleRate { get { return "The sample rate is not one of the allowed rates"; } }
        internal static string msgValidationSigTypeIdInvalidSignalType { get { return "The signal type is not in the product definition"; } }
        internal static string msgValidationSigCalsValueEmpty { get { return "The calibration value is empty"; } }
        internal static string msgValidationInvalidPropertyName { get { return "Unknown property"; } }
    }
}
