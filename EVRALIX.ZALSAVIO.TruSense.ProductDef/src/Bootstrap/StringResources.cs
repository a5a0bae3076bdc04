namespace Bootstrap
{
    /// <summary>
    /// Stands in for the product definition's hidden string table read by number. The table is not
    /// in the first commit: a lookup returns the number itself as a neutral placeholder.
    /// </summary>
    internal static class StringResources
    {
        internal static string GetString(int id)
        {
            return id.ToString();
        }
    }
}
