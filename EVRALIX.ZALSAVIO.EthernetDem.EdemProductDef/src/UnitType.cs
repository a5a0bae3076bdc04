namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
    /// <summary>
    /// The numeric values are stored and exchanged, so existing members must keep their numbers;
    /// add new members only at the end.
    /// </summary>
    public enum UnitType
    {
        UT_ECG = 0,       // Tracings are in millivolts    (mV)
        UT_PRESSURE = 1,      // Tracings are in kilo pascal   (kPa)
        UT_TEMPERATURE = 2,       // Tracings are in degrees celsius   (C)
        /// <summary>
        /// Retired slots 3 to 5 keep their numbers so later values do not shift.
        /// </summary>
        UT_OBSOLETE1 = 3,
        UT_OBSOLETE2 = 4,
        UT_OBSOLETE3 = 5,
        UT_POLYNOMIAL = 6,       // Custom Calibration ( internal )
        UT_DEFAULT = 7,       // Tracings are in mmHg          (mmHg)
        UT_EEG = 8,       // fun unit - mostly invisible    (uV)
        UT_EMG = 9,       // fun unit - mostly invisible    (mV)
        UT_TEMPERATURE2 = 10,      // Tracings are in Fahrenheit    (F)
        UT_PRESSURE2 = 11,      // Tracings are in cmH20         (cmH20)
        UT_AMBIENT = 12,      // Ambient pressure              (mm Hg)
        UT_BATTERY = 13,      // Battery (time) in minutes
        /// <summary>
        /// Units marked with 3 decimal places are expected to be displayed with three decimals
        /// rather than the default precision.
        /// </summary>
        UT_LV_PRESSURE = 14,      // Has 3 decimal places
        UT_SIGNAL_STRENGTH = 15,      // Signal strength
        UT_DOPPLER = 16,      // Doppler volts ( V )
        UT_CALCVELOCITY = 17,      // Calculated Flow Velocity
        UT_CALCFLOW = 18,      // Calculated Flow Volume
        UT_TTFLOW = 19,      // Calculated DogBone Flow
        UT_GAUGE_PRESSURE = 20,   // Gauge only pressure tracing
        UT_LV_GAUGE_PRESSURE = 21,   // Low value gauge only pressure tracing. 3 decimal places.
        UT_BATTERY_EXP = 22,      // Battery (time) in minutes
        UT_RESP_PRESSURE = 23,  // Has 3 decimal places
        UT_EEGLAMBDA = 24,   // fun unit - mostly invisible    (uV)
        UT_EEGBREGMA = 25,   // fun unit - mostly invisible    (uV)
        UT_EOG = 26,  // fun unit - mostly invisible    (uV)
        UT_RESP_GAUGE_PRESSURE = 27, // Has 3 decimal places
        UT_TTFLOW2 = 28, // New calculated DogBone Flow.
        UT_ACTIVITY = 29,  // Activity bit counter
        UT_VOLTS = 30,  // Debug for HotRod
        UT_ITRACARDIAC_ECG = 31,  // Some EEG Signals that required a full 5 millivolts
        UT_TEMP3EXT = 32,  // 3 external value temperature with X,Y scaling
        UT_IMPEDANCE = 33,  // 4 ended impednace
        UT_DIGITAL_ODO = 34,  // Digital Flow
        UT_DIGITAL_OTC = 35,  // OTC signal (thoracic)
        UT_DIGITAL_SYNC_SD = 36,  // Diagnostic to measure timing errors
        UT_DIGITAL_SYNC_DRIFT = 37,  // Diagnostic to measure timing drift
        UT_ENG = 38,  // EPro Telemetry Engineering File
        UT_HD_BATTERY_LOW = 39, // Low Voltage side of a battery measurement
        UT_HD_BATTERY_HIGH = 40, // High Voltage side of a battery measurement
        UT_HD_SHORT_SYNC = 41, // Raw Info from short sync
        /// <summary>
        /// UT_MAX equals the last real value, 41, not a count. Any loop bound on it must include
        /// 41, and it must be raised when a member is added.
        /// </summary>
        UT_MAX = 41,

        // Converter names (014) and signal-processor names (013) of the same units
        UTYPE_MV = UT_ECG,
        UTYPE_PA = UT_PRESSURE,
        UTYPE_CELSIUS = UT_TEMPERATURE,
        CasingPressureTempFreqBP = UT_TEMPERATURE,
        UTYPE_POLYNOMIAL = UT_POLYNOMIAL,
        UTYPE_MMHG = UT_DEFAULT,
        UTYPe_TBATTERY = UT_BATTERY,
        UTYPE_VOLTS = UT_VOLTS,
        UTYPE_HD_TBATTERYPBS = UT_HD_BATTERY_LOW,
        HDBatteryVoltageBP = UT_HD_BATTERY_LOW,
        UTYPE_HD_TBATTERYLI = UT_HD_BATTERY_HIGH,
        HDBatteryVoltageLow = UT_HD_BATTERY_HIGH,
        // Converter units with no UT_ counterpart
        UTYPE_RPM = 42,
        UTYPE_KOHM = 43,
        UTYPE_SY = 44,
        UTYPE_SIGNAL5V = 45,
        UTYPE_SIGNAL3V = 46,
        UTYPE_SIGNALHALFVDD = 47,
        UTYPE_SIGNAL8 = 48,
        UTYPE_OHM = 49,
        UTYPE_DIRECT = 50,
        UTYPE_SIGNALCURRENT = 51,
        UTYPE_BATPCTLI = 52,
        UTYPE_BATPCTPBS = 53,
        UTYPE_SIGNAL10V = 54,
        UTYPE_SIGNAL15V = 55,
        UTYPE_SIGNAL24V = 56,
        UTYPE_SIGNAL12V = 57,
        UTYPE_SIGNAL2V = 58,
        UTYPE_SIGNAL6V = 59,
        UTYPE_SIGNAL12V10V = 60,
        UTYPE_PSI = 61,
        UTYPE_D70_TBATTERYLI = 62,
        UTYPE_PRGAUGE_PSI = 63,
        UTYPE_PRGAUGE_MPA = 64,
        UTYPE_PRGAUGE_BAR = 65,
        UTYPE_CURRENT = 66,
    }
}
