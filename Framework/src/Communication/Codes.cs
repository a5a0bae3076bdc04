namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
    /// <summary>
    /// The error-map defaults ErrorMapBase reads: the prefix shown before a code (an error map may
    /// set its own) and the name of the shared Dacss range.
    /// </summary>
    public sealed class Codes
    {
        public static readonly Codes Local = new Codes();

        private Codes()
        {
        }

        public string PrefixError
        {
            get { return "E"; }
        }

        public string DacssCodes
        {
            get { return ErrorMapBase.DacssCodes; }
        }
    }
}
