namespace A
{
    /// <summary>
    /// Stands in for the obfuscator's hidden string table read by number. The table is not in
    /// the first commit: a lookup returns the number itself as a neutral placeholder.
    /// </summary>
    internal static class c602a2f547e7f1128d43dfa8045bffb19
    {
        internal static string c3cd3e3fe5c40cc577233490f2d76ac76(int id)
        {
            return id.ToString();
        }
    }
}
