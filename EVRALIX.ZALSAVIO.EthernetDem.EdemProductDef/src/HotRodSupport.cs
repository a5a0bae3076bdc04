namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
    /// <summary>
    /// Describes how to interpret a leading edge detect, could be going from nothing to a signal, or from
    /// signal to nothing, or even data
    /// </summary>
    public enum EdgeDetectEnum
    {
        /// <summary>
        /// None means sync comes from a long pulse rather than an edge. LowTime and HighTime
        /// measure durations instead of detecting edges.
        /// </summary>
        None = 0,       // No edge, we have a long sync pulse in the stream
        Rising = 1,     // rising edge
        Falling = 2,    // falling edge
        Changing = 3,   // rising or falling
        LowTime = 4,    // low data (measures low duration)
        HighTime = 5,    // high data (measures high duration)
    }

    /// <summary>
    /// How is the sync window decoded?
    /// </summary>
    public enum SyncDecodeEnum
    {
        /// <summary>
        /// HotRod marks an implant as an HD device through ImplantInfo.IsHdDevice.
        /// </summary>
        Separate = 0,   // ordinary sync window implementation
        Part = 1,       // sync window shares bit stream, but not data stream
        Data = 2,       // sync window shares bit and data stream
        NotApplicable = 3,  // bit and data stream are the same, not application
        HotRod = 4,     // HOTROD SYNC MODE
        Implant = 5,    // the implant sends the sync; the pipeline prepends sync codes itself
    }

    /// <summary>
    /// Enum of the supported RF Types.
    /// </summary>
    public enum RfTypeEnum
    {
        /// <summary>
        /// Universal is -1, so code that uses RfType as an array index or treats it as unsigned
        /// must handle it separately.
        /// </summary>
        Universal = -1,
        Freq455KHz = 0,
        Freq433MHz = 1,
        Freq916MHz = 2,
        Rmc1Hf = 3,
        Freq8Mhz = 4,
        Freq18MHz = 5
    }

    /// <summary>
    /// Implemented by per-channel configuration. ChannelIndex follows the 1-based, contiguous rule
    /// checked in ImplantInfo.ValidateThisObject.
    /// </summary>
    public interface IConfigChannel : EVRALIX.Common.IValidateConfigItem
    {
        uint ChannelIndex { get; set; }
        bool EnableChannel { get; }
        short SampRateUser { get; set; }
        float[] Calibrations { get; set; }
        System.Guid SigTypeId { get; set; }
    }

    // how to average data when a cal map is being used
    public enum MeanMethodEnum
    {
        Ignore,
        Remove,
        Pass,
        TODO,
        Mean,
        // Names the signal processor (013) and its .pip files (codes 0 to 2) use for these
        NormalData = Pass,
        Subtracted = Remove,
        Provide = Pass,
        Aver = Mean,
        Learn = Remove,
    }

    // whether a channel takes part in processing at all (compared with MeanMethodEnum by value)
    public enum DispositionEnum
    {
        Ignore = MeanMethodEnum.Ignore,
    }

    // these calibration type operate on raw integers values
    // previously called 'RawCalType'
    public enum EDemChannelCalibrationType
    {
        /// <summary>
        /// These values are stored in definitions, so the numbers must stay stable. New types must
        /// be added after Polynomial.
        /// </summary>
        None = 0,
        Pressure = 1,
        Biopotential = 2,
        Temperature2 = 3,
        Temperature = 4,
        BatteryLife = 5,
        FlowVelocity = 6,
        FlowVolume = 7,
        TtFlowVolume = 8,
        TtFlowVolume2 = 9,
        GaugePressure = 10,
        Impedance = 11,
        Generic = 12,
        Polynomial = 13
    }
}
