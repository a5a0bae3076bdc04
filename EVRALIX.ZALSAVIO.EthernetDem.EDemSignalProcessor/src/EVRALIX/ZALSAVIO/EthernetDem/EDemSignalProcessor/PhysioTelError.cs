namespace EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor
{
    /// <summary>
    /// Result codes of the signal-processing pipeline. A code also travels inside a NaN sample
    /// (EVRALIX.Common.NaN.NaNFromRC), so every value fits an Int16; -898 and -899 are the pipeline's
    /// signal-loss and time-sync markers and are not used here.
    /// </summary>
    public enum PhysioTelError
    {
        None = 0,
        Done = 1,
        DetectorStopped = 2,

        ERR_BADARGS = -801,
        ERR_BUFFER = -802,
        ERR_WHOOPS = -803,
        ERR_PANIC = -804,
        ERR_NO_SIGNAL = -805,
        ERR_ZERO_PULSE = -806,
        ERR_TIMESYNC = -807,
        ERR_TIME_ERR = -808,
        ERR_BAD_CALIBRATIONS = -809,
        ERR_CALIBRATION_CRC = -810,
        ERR_CALIBRATION_MATCH = -811,
        ERR_BAD_RSCODE = -812,
        ERR_BATTERY_EOL = -813,
        ERR_ON_TIME_ALARM = -814,
        ERR_MULTI_BIG_PULSE = -815,
        ERR_MULTI_MISSING_END = -816,
        ERR_MULTI_NO_VALID_DATA = -817,
        ERR_MULTI_UNEXPECTED = -818,
        ERR_CIRC_BAD_OPERATION = -820,
        ERR_CIRC_BAD_READ_OPERATION = -821,
        ERR_CIRC_USER_ABORT = -822,
        ERR_CIRC_WRITE_TIMEOUT = -823,
        DSISOURCE_ERR_GAP_TOO_LARGE = -830,

        OutOfMemory = -840,
        WrongID = -841,
        DuplicateTimestamp = -842,
        TimestampEarly = -843,
        TimestampLate = -844,
        TimestampFuture = -845,
        PacketListIntegrityError = -846,
        PacketTimeoutFailsafe = -847,
    }
}
