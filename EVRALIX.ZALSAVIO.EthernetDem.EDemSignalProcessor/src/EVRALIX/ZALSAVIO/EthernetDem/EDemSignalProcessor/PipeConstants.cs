namespace EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor
{
    /// <summary>
    /// These parameters are likely fixed in the EDEM product.
    /// </summary>
    public class PipeConstants
    {
        /// <summary>
        /// OutputPacketsPerSec.
        /// 
        /// Packets are still readable at higher frame rates.
        /// Latency will increase.
        /// </summary>
        public const int OutputPacketsPerSec = 10;
        /// <summary>
        /// Bit flags, which can be combined with OR; DumpAll sets every bit.
        /// </summary>
        public const ushort DumpArgs = 0x0001;
        public const ushort DumpRaw = 0x0002;
        public const ushort DumpSeparated = 0x0004;
        public const ushort DumpPrefilter = 0x0008;
        public const ushort DumpWave = 0x0010;
        public const ushort DumpTimeSync = 0x0080;
        public const ushort DumpBinary = 0x0100;
        public const ushort DumpAsicSm = 0x0200;
        public const ushort DumpAll = 0xFFFF;

        public const byte PhysioTelSingleChannel = 0x00;
        public const byte PhysioTelMultiPlusChannel1 = 0x01;
        public const byte PhysioTelMultiPlusChannel2 = 0x02;
        public const byte PhysioTelMultiPlusChannel3 = 0x03;
        public const byte PhysioTelMultiPlusChannel4 = 0x04;
        public const byte PhysioTelMultiPlusChannel5 = 0x05;
        public const byte PhysioTelSyncEncoded = 0x06;
        public const byte PhysioTelPulseWidth = 0x08;

        public const byte PhysioTelHDDigitalTemp = 0x0B;
        public const byte PhysioTelHDDigitalBattery = 0x0C;
        public const byte PhysioTelHDDigitalODO = 0x0D;
        public const byte PhysioTelHDDigitalOTC = 0x0E;
        public const byte PhysioTelHDDigitalSyncSD = 0x0F;
        public const byte PhysioTelHDDigitalDrift = 0x10;
        public const byte PhysioTelHDShortSync = 0x11;
        public const byte PhysioTelSignalStrength = 0xF0;
        public const byte PhysioTelActivity = 0xF1;

        // Indices into the above channels
        public const byte IdxDigitalTemperature = 11;
        public const byte IdxDigitalBattery = 12;
        public const byte IdxDigitalOdometer = 13;
        public const byte IdxDigitalOnTime = 14;
        public const byte IdxDigitalSyncSD = 15;
        public const byte IdxDigitalSyncDrift = 16;
        public const byte IdxHDShortSync = 17;

        /// <summary>
        /// Slot indices run 0..17, which gives 18 slots per frame.
        /// </summary>
        public static int MaxMulti = 17;       // 0-index data points per frame. Add 1 to get count
                                               // NOTE: Max channels is only 20 for PhysioHotRod

        public static int MaxChannel = 2 * (MaxMulti + 1);

        // Largest jump in timing, compared to current mean value.
        // Used to detect unexpected jump in input.
        public static float MaxLatencyMult = 5.0f;
    }
}
