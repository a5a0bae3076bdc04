namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
    /// <summary>
    /// Splits the indexed property paths the validations are given, e.g. "Channels[2].Calibrations[0]".
    /// </summary>
    public static class ConfigBagValidationRule
    {
        /// <summary>
        /// Reads the index up to ']' of text that follows a '[' ("2].Calibrations[0]" gives index "2") and returns the
        /// rest of the path after the '.' ("Calibrations[0]"); without a ']' the index is null and the text is
        /// returned as it is.
        /// </summary>
        public static string ParseTry(string text, out string index)
        {
            index = null;
            if (text == null)
            {
                return null;
            }
            var close = text.IndexOf(']');
            if (close < 0)
            {
                return text;
            }
            index = text.Substring(0, close).Trim();
            var rest = text.Substring(close + 1);
            return rest.StartsWith(".") ? rest.Substring(1) : rest;
        }
    }
}
