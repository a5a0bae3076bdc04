/*
 * Bin validation result: Success, or which field failed.
 */
namespace Garrezo.UI.Variability
{
    public enum BinValidationErrorCodes
    {
        Success,
        ErrName,
        ErrLowLimit,
        ErrHighLimit,
        ErrFreqComponent
    }
}
