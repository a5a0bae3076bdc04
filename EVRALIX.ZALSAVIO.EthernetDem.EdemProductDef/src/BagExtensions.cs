namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
    /// <summary>
    /// Texts joining the error and warning lists of the configuration bags.
    /// </summary>
    public static class BagExtensions
    {
        /// <summary>Separator between two entries of a list.</summary>
        public static readonly string ErrorListNN = System.Environment.NewLine;
        /// <summary>Heading of the warnings that follow the errors.</summary>
        public const string WarningListType = "Warnings:";
    }
}
