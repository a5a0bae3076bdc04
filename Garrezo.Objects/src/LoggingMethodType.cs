/*
 * Selects logging by time or by epoch: Time is 0 and Epoch is 1.
 */
namespace Garrezo.Objects
{
    public enum LoggingMethodType
    {
        Time,
        Epoch
    }
}
