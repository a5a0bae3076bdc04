namespace Garrezo.UI.Variability
{
    /// <summary>
    /// Indexes into VariabilityConstants.FeqComponentNames ("ULF", "VLF", "LF", "MF", "HF").
    /// </summary>
    public enum FreqBinComponentIndexes
    {
        BinULF = 0,
        BinVLF = 1,
        BinLF = 2,
        BinMF = 3,
        BinHF = 4
    }
}
