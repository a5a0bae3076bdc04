using System.Globalization;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemZalsavioTransformer
{
    /// <summary>
    /// Stands in for the transformer's hidden string table read by number. The table is not in the first
    /// commit: a lookup returns the number itself as a neutral placeholder.
    /// </summary>
    internal static class StringTable
    {
        internal static string DecodeString(int id)
        {
            return id.ToString(CultureInfo.InvariantCulture);
        }
    }
}
