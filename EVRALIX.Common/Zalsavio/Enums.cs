namespace EVRALIX.Common.Zalsavio
{
    /// <summary>
    /// Severity of a driver event. Ordered from the most verbose to the most severe, as the
    /// drivers compare levels (e.g. severity &gt; Trace). Second spellings used by some drivers
    /// (Information, eMinor, eError, eCritical) name the same values.
    /// </summary>
    public enum SeverityLevel
    {
        Trace = 0,
        Verbose = 1,
        Debug = 2,
        Info = 3,
        Information = Info,
        Warning = 4,
        eMinor = Warning,
        Error = 5,
        eError = Error,
        Fatal = 6,
        eCritical = Fatal,
        SpecificAlarm = 7,
        NonSpecificAlarm = 8
    }

    /// <summary>
    /// Type of a driver event. The engine names the source state events ZalsavioSource*, the
    /// drivers Source*/PowerModeChanged; the generic event is NoEvent (015), Event (010) or
    /// Message (engine).
    /// </summary>
    public enum ZalsavioEventType
    {
        NoEvent = 0,
        Event = NoEvent,
        Message = NoEvent,
        ZalsavioSourceConnected = 1,
        SourceConnected = ZalsavioSourceConnected,
        ZalsavioSourceDisconnected = 2,
        SourceDisconnected = ZalsavioSourceDisconnected,
        Disconnected = ZalsavioSourceDisconnected,
        ZalsavioSourcePowerModeChanged = 3,
        PowerModeChanged = ZalsavioSourcePowerModeChanged,
        ZalsavioSourceSamplingSuccess = 4,
        ZalsavioSourceSamplingFailed = 5,
        SystemEvent = 6,
        AcquisitionStatus = 7,
        ConnectivityToRfSystem = 8,
        ImplantPowerModes = 9,
        OperatingState = 10,
        OperatingStateMagneticReed = 11,
        PowerModeEntered = 12,
        PowerModeExited = 13,
        SignalLost = 14,
        IndicateHardwareFailure = 15,
        IndicateHardwareOK = 16,
        IndicateHardwareOKWithData = 17,
        IndicateHardwareOKWithoutData = 18,
        IndicateHardwareWarning = 19,
        Ent_ADCOn = 20,
        Ent_ADCReconnect = 21,
        Ent_ADCStatus = 22,
        Ent_PowerWarning = 23
    }

    /// <summary>
    /// Power mode of a data source. The engine asks for Sampling and Idle; a sampling source is
    /// reported as On (engine), Active (010), PowerModeHigh (015) or Sampling, which are one value.
    /// </summary>
    public enum PowerMode
    {
        Idle = 0,
        Sampling = 1,
        On = Sampling,
        Active = Sampling,
        Standby = 2,
        PowerModeStandby = Standby,
        Sleep = 3,
        DeepSleep = 4,
        Disconnected = 5,
        LowPower = 6,
        CloudSelect = 7,
        CloudDeselect = 8,
        Locator = 9,
        Inactive = 10,
        Mode2 = 11,
        PowerModeHigh = Sampling,
        PowerModeLow = 13,
        PowerModeNormal = 14,
        PowerModeOff = 15,
        Medium = 16,
        Sense = 17,
        Therapy = 18
    }

    /// <summary>
    /// Report asked of a configuration driver. Each driver spells the three reports its own way:
    /// none, the configuration report and the hardware report.
    /// </summary>
    public enum ReportType
    {
        NoReport = 0,
        LastKnownGood = NoReport,
        ReportLogFile = NoReport,
        ConfigurationForDisconnectedFrontends = 1,
        ConfigReport = ConfigurationForDisconnectedFrontends,
        DataSourceChanged = ConfigurationForDisconnectedFrontends,
        ReportDataFiles = ConfigurationForDisconnectedFrontends,
        ConfigurationForDisconnectedHardware = 2,
        DetailedHealthCheckReport = ConfigurationForDisconnectedHardware,
        HardwareUpgrade = ConfigurationForDisconnectedHardware,
        ReportMessageLibraryFiles = ConfigurationForDisconnectedHardware
    }

    /// <summary>
    /// Which channels EnumerateDataSources returns. The engine passes the default, enabled channels.
    /// </summary>
    public enum ChannelsToBeReturnedType
    {
        EnabledOnly = 0,
        EnabledNonSuspended = EnabledOnly,
        DisabledOnly = 1,
        DisabledSuspended = DisabledOnly,
        All = 2,
        AllNonSuspended = All
    }

    /// <summary>
    /// Kind of a data source. A subject's channel source is named Channel/SubjectChannel by the
    /// sampling manager and Implant (010), Device (015) or Receiver (007) by the drivers.
    /// </summary>
    public enum ZalsavioDataSourceType
    {
        Channel = 0,
        SubjectChannel = Channel,
        Implant = Channel,
        Device = Channel,
        Receiver = Channel,
        ConditionedHardwareInput = 1
    }

    /// <summary>
    /// Family of a signal type. The numbers of the families the TruSense plug-in knows are those
    /// of its ChannelSignalFamilys, which it reads from the host's signal types by number.
    /// </summary>
    public enum SignalFamily
    {
        Other = 0,
        BloodPress = 1,
        Temperature = 2,
        EKG = 3,
        WaveForm = 4,
        AmbientPressure = 5,
        EventCount = 6,
        SoundIntensity = 7,
        BatteryDaysLeft = 8,
        SignalStrength = 12,
        Activity = 13,
        BatteryVoltage = 19,
        BatteryLifeRemaining = 20,
        Glucose = 21
    }
}
