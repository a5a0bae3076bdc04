namespace Garrezo.Objects
{
    /// <summary>
    /// Slots are matched against AmbientPressure to find the ambient source.
    /// </summary>
    public enum ZalsavioDeviceType
    {
        Standard,
        AmbientPressure,
        Bpr,
        ConditionedHardwareInput,
        VirtualAcquisitionDevice,
        Unknown = -1
    }
}
