namespace Discovery
{
    /// <summary>
    /// Stands in for the plug-in's hidden string table read by number. The table is not in the
    /// first commit: a lookup returns a neutral placeholder made of the number ("S" + id, so it
    /// can also serve as an XML name).
    /// </summary>
    internal static class StringResolver
    {
        internal static string ReadString(int id)
        {
            return "S" + id;
        }
    }
}
