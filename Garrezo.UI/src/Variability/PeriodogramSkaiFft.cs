/*
 * Selectable FFT lengths; each Description attribute holds the text label, a power of two from 128
 * to 8192, or Max.
 */
using System.ComponentModel;

namespace Garrezo.UI.Variability
{
    public enum PeriodogramSkaiFft
    {
        [Description("128")]
        L128,
        [Description("256")]
        L256,
        [Description("512")]
        L512,
        [Description("1024")]
        L1024,
        [Description("2048")]
        L2048,
        [Description("4096")]
        L4096,
        [Description("8192")]
        L8192,
        [Description("Max")]
        LMax
    }
}
