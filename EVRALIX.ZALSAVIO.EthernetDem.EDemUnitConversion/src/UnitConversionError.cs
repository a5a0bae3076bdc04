/*
 * Error codes that unit conversion returns. Zero means no error, and each failure is a distinct
 * negative value from -701 to -723.
 */
#pragma warning disable CS1591

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion
{
    public enum UnitConversionError
    {
        UCERR_NONE                  = 0,
        // Names the signal processor reads the same code by
        None                        = UCERR_NONE,
        Success                     = UCERR_NONE,
        /// <summary>
        /// Every failure code is below zero, so a caller can tell any failure from success with one
        /// comparison against UCERR_NONE.
        /// </summary>
        UCERR_ID_NOT_FOUND          = -701,
        UCERR_BAD_CALIBRATIONS      = -702,
        UCERR_RESP_SAME_X           = -703,
        UCERR_RESP_INSUFFICIENT     = -704,
        UCERR_BAD_CONVERSION        = -705,
        UCERR_BAD_CONVERTER_GAIN    = -706,
        UCERR_BAD_PROBE_FREQ        = -707,
        UCERR_BAD_VPLPM_VALUE       = -708,
        UCERR_BAD_VESSEL_DIAMETER   = -709,
        UCERR_BAD_ANGLE_FACTOR      = -710,
        UCERR_BAD_FEATURE_SETTING   = -711,
        UCERR_HIT_NAN               = -720,
        UCERR_EXHAUSTED_DATA        = -721,
        UCERR_BATTERY_OK            = -722,
        UCERR_RANGE_ERROR           = -723,
    }
}
