namespace Garrezo.Objects
{
    /// <summary>
    /// Stands in for the encoded string table read by number. The table is not in the first
    /// commit: a lookup returns the number itself as a neutral placeholder.
    /// </summary>
    internal static class EncodedStrings
    {
        internal static string Get(int id)
        {
            return id.ToString();
        }
    }
}
