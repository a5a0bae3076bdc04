namespace EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor
{
    /// <summary>
    /// Stands in for the signal processor's hidden string table read by number. The table is not in the first
    /// commit: a lookup returns the number itself as a neutral placeholder.
    /// </summary>
    internal static class StringDecoder
    {
        internal static string GetString(int id)
        {
            return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
