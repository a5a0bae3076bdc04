/*
 * Declares AlgorithmType, whose explicit values are not contiguous and are cast to int in the
 * SignalTypeInfo attributes on KnownZalsavioSignalType, and KnownZalsavioSignalFamily, which adds
 * alias names.
 */
namespace Garrezo.Objects
{
    public enum AlgorithmType
    {
        Dis = 0,
        Bp = 1,
        Lvp = 2,
        Ecg = 7,
        Raw = 12,
        Emg = 24,
        Temp = 32,
        Act = 33,
        Baro = 34,
        Bpr = 35,
        Glu = 39
    }

    public enum KnownZalsavioSignalFamily
    {
        Other = 0,
        BatteryVoltage,
        BatteryDaysOn,
        Pressure,
        Ambient,
        Soft,
        EKG,
        WaveForm,
        EventCount,
        /// <summary>
        /// None and the three names below reuse earlier members' values, so ToString on such a
        /// value may return either the alias or the original name.
        /// </summary>
        None = Other,
        BatterVoltage = BatteryVoltage,
        BatteryOntime = BatteryDaysOn,
        BloodPress = Pressure
    }
}
