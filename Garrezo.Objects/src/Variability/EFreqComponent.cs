/*
 * Frequency components ULF, VLF, LF, HF and Unspecified. EFreqCount has value 5, the number of
 * members declared before it.
 */
namespace Garrezo.Objects.Variability
{
    public enum EFreqComponent
    {
        ULF,
        VLF,
        LF,
        HF,
        Unspecified,
        EFreqCount
    }
}
