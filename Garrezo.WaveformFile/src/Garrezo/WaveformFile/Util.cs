namespace Garrezo.WaveformFile
{
    /// <summary>
    /// Pieces the subject writer builds waveform file names and file searches from.
    /// </summary>
    internal static class Util
    {
        public const string Separator_Character = "_";
        public const string Wildcard = "*";
        public const string Globalization_YYYY_MM_DD_HH = "yyyy_MM_dd_HH";
    }
}
