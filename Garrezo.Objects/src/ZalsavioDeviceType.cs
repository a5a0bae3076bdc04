namespace Garrezo.Objects
{
    /// <summary>
    /// Slots are matched against AmbientPressure to find the ambient source.
    /// </summary>
    public enum ZalsavioDeviceType
    {
        Standard,
        // The sampling manager's name for the standard (implant) device, the one each subject counts once.
        NotchumPrimary = Standard,
        AmbientPressure,
        Bpr,
        ConditionedHardwareInput,
        VirtualAcquisitionDevice,
        // A channel read from a waveform file rather than a device; sorted last in the subject configuration (026).
        OfflineWaveform,
        Unknown = -1
    }
}
