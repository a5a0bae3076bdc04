using System;
using System.ComponentModel;
using System.Xml.Serialization;
using EVRALIX.Common;

namespace EVRALIX.ZALSAVIO.TruSense.ProductDef
{
    #region Channel Families - categories for UI grouping

    /// <summary>
    /// Values are explicit and not contiguous, so a family's number stays fixed when others are
    /// added or removed; give new members their own number rather than reusing a gap.
    /// </summary>
    public enum ChannelSignalFamilys
    {
        WildCardFamily = 0,
        PressureFamily = 1,
        TemperatureFamily = 2,
        BioPotentialFamily = 3,
        AmbientPressureFamily = 5,
        BatteryDaysLeftFamily = 8,
        SignalStrengthFamily = 12,
        ActivityFamily = 13,
        BatteryVoltageFamily = 19,
        BatteryLifeRemainingFamily = 20,
        GlucoseFamily = 21
    }

    #endregion Channel Families - categories for UI grouping

    /// <summary>
    /// Members are exposed through serialized attributes and property-grid categories; the numeric
    /// prefixes in the category names set the order the groups sort in.
    /// </summary>
    public interface IConfigChannel : IValidateConfigItem
    {
        [Description("Description of the Channel - user notes")]
        [XmlAttribute]
        [Category("1 - Identity")]
        String Description { get; set; }


        /// <summary>
        /// Read-only here, so implementers decide how the user rate is set, and a setter is needed
        /// for the value to be read back from XML.
        /// </summary>
        [Category("2 - Properties")]
        [XmlAttribute]
        [Description("User sample rate in HZ")]
        short SampRateUser { get; }

        [Description("True if this channel is enabled")]
        [Category("2 - Properties")]
        [XmlAttribute]
        bool EnableChannel { get; set; }
    }

    #region Sig Types

    /// <summary>
    /// These are the signal type guids used by Sensaview. They are used for
    /// naming the datafiles for channel name filtering in the "timeseries plotter"
    /// </summary>
    public static class SignalTypeGuids
    {
        /// <summary>
        /// These strings end up in data file names and filters, so changing one leaves files
        /// written with the old value unmatched.
        /// </summary>
        public const string PressureSignalType = "935c98d0-6db9-41d6-b340-c64ec6765ee1";
        public const string LvPressureSignalType = "b77c730d-0372-43f7-90dd-30dfd711c6e6";
        public const string RespPressureSignalType = "d645941b-6037-4cab-9a9f-8fc5724789c5";
        public const string EcgSignalType = "ab8d9c40-9964-46d4-9c5d-b12e3bbb7a1a";
        public const string EegSignalType = "eb11efe1-5714-42eb-a8f3-082d1efec5b9";
        public const string EogSignalType = "805cf07b-4f60-4990-9b4a-453ed5928d38";
        public const string EmgSignalType = "c52b9413-759c-48df-98b0-696e40b4bc73";
        public const string EegLambdaSignalType = "6fb2305a-d687-475a-8565-27aaa7202b35";
        public const string EpicardialEcgSignalType = "849c5da1-1205-4481-9dfb-284be877602b";
        public const string EegBregmaSignalType = "be9d09da-0f56-4b05-94e0-3b3b6d8f10c9";
        public const string SurfaceEcgSignalType = "d9ebabc5-939b-458a-980e-6101524ca479";
        public const string EngSignalType = "80f47a8d-9817-4a73-8b9c-b4949ab562a8";
        public const string TemperatureSignalType = "f37f7450-a3b7-4325-88a8-2998e5a10939";
        public const string GlucoseSignalType = "1f7f1007-3c1e-4669-ba76-d745cf7ddcce";
        public const string RawSignalType = "a2d8463b-6440-4906-ab0d-7f8e7364c4be";
    }
    #endregion Sig Types

    /// <summary>
    /// Soft channel codes start at 256 and radio statistics at 1024, keeping derived channels in
    /// ranges apart from each other.
    /// </summary>
    public enum SoftChannelSources
    {
        BatteryLifeRemaining = 256,
        Activity = 257,
        SignalStrength = 258,
        BatteryDaysRemaining = 259,
        TrxBeaconId = 1024,     // when beginning a TrxEvent Cycle - put the Beacon_ID as Soft channel data
        /// <summary>
        /// The eight RSSI codes are consecutive, so a code can be computed as Rssi1 plus an index
        /// from 0 to 7, for example Rssi1 + 3 gives 1028 for Rssi4.
        /// </summary>
        Rssi1 = 1025,
        Rssi2 = 1026,
        Rssi3 = 1027,
        Rssi4 = 1028,
        Rssi5 = 1029,
        Rssi6 = 1030,
        Rssi7 = 1031,
        Rssi8 = 1032,
        RetryCounts = 1033,     // Number of Retries during Cycle
        TxOnTime = 1034,        // (Micro Seconds) - How long did it take to transmit Data
        RxOnTime = 1035,        // (in Micro Seconds) - How long was the receiver on - in Micro Seconds
        ActiveOnTime = 1036,    // Once We Tx - the ActiveOnTime
        StandbyOnTime = 1037,   // If We have to periodically turn the Radio on like in Waiting For Beacon.
        SlottedChannelNanCounts = 1038,    // NAN count during the last "key" timeout period
        UnslottedChannelNanCounts = 1039,  // NAN count during the last "key" timeout period
        ImplantRssi = 1040,    // Sensor's RSSI from BLE advertising data
        TBD_0x04BD = 0x04BD,   // reserved soft channel, always 0
        TBD_0x04BE = 0x04BE,   // reserved soft channel, always 0
        MediumPowerSampleRateTotal = 260, // sum of the enabled rates of channels 1-4
        LowPowerSampleRateTotal = 261,    // sum of the enabled rates of channels 5-12
    }
}
