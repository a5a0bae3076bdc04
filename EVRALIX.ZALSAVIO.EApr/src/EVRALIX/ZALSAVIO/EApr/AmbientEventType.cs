/*
 * Kinds of device events carried on the event queue; AseventInvalidEvent is first, so it is the
 * zero default value.
 */
namespace EVRALIX.ZALSAVIO.EApr
{
    public enum AmbientEventType
    {
        AseventInvalidEvent,
        AseventSearchBegin,
        AseventSearchComplete,
        AseventDeviceFound,
        AseventDeviceNotFound,
        AseventConnectionLost,
        AseventFailedToGetEeprom,
        AseventEepromReady,
        AseventReconnectFailed,
        AseventReconnectSuccessful,
    }
}
