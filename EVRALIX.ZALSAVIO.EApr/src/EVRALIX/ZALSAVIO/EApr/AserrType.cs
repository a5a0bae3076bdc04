/*
 * Error codes carried with device events. AseventNoError is zero, and every failure is negative.
 * Device and EEPROM errors run from -6300 to -6312, and connection-loss errors run from -6340 to
 * -6343.
 */
namespace EVRALIX.ZALSAVIO.EApr
{
    // ReSharper disable once InconsistentNaming
    public enum AserrType
    {
        AserrNoError,
        AserrUnexpectedError = -6300,
        AserrDeviceAlreadyOpen = -6301,
        AserrDeviceNotFound = -6302,
        AserrAlreadyInitialized = -6303,
        AserrInvalidState = -6304,
        AserrNotInitialized = -6305,
        AserrThreadError = -6306,
        AserrEepromParseError = -6307,
        AserrDeviceNotOpen = -6308,
        AserrEepromChecksumNoMatch = -6309,
        AserrEepromTimeout = -6310,
        AserrEepromNotFound = -6311,
        AserrNoSocketResponse = -6312,
        AserrUnexplainedConnectionLost = -6340,
        AserrSystemSocketLost = -6341,
        AserrDataTimeoutLost = -6342,
        AserrDataBufferOverrun = -6343,
    }
}
