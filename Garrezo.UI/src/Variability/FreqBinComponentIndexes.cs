namespace Garrezo.UI.Variability
{
    /// <summary>
    /// Indexes into VariabilityConstants.FeqComponentNames ("ULF", "VLF", "LF", "HF", "MF").
    /// </summary>
    public enum FreqBinComponentIndexes
    {
        BinULF = 0,
        BinVLF = 1,
        BinLF = 2,
        BinMF = 4,
        BinHF = 3
    }
}
