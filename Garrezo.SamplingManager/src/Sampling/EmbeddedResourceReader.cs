namespace Sampling
{
    /// <summary>
    /// Stands in for the sampling manager's hidden string table read by number. The table is not
    /// in the first commit: a lookup returns the number itself as a neutral placeholder.
    /// </summary>
    internal static class EmbeddedResourceReader
    {
        internal static string ReadString(int id)
        {
            return id.ToString();
        }
    }
}
