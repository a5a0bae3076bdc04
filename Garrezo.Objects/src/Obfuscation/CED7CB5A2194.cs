namespace Garrezo.Objects
{
    /// <summary>
    /// Stands in for the obfuscator's hidden string table of the settings database (names and
    /// statements). The text is not in the first commit: each member holds only its own name as
    /// a neutral placeholder.
    /// </summary>
    internal static class CED7CB5A2194
    {
        public const string C00E28494 = "C00E28494";
        public const string C02BA4669 = "C02BA4669";
        public const string C02F703CF = "C02F703CF";
        public const string C06F599FE = "C06F599FE";
        public const string C0751E8F0 = "C0751E8F0";
        public const string C0D184045 = "C0D184045";
        public const string C0E80F625 = "C0E80F625";
        public const string C0EBC6409 = "C0EBC6409";
        public const string C161E3BAF = "C161E3BAF";
        public const string C1A1E98A2 = "C1A1E98A2";
        public const string C1DB845AE = "C1DB845AE";
        public const string C1EA00C69 = "C1EA00C69";
        public const string C202CB962 = "C202CB962";
        public const string C23F4E521 = "C23F4E521";
        public const string C25ADCE42 = "C25ADCE42";
        public const string C275CE44E = "C275CE44E";
        public const string C28097247 = "C28097247";
        public const string C2E9C1D1F = "C2E9C1D1F";
        public const string C3392E785 = "C3392E785";
        public const string C3E446579 = "C3E446579";
        public const string C43E8C19A = "C43E8C19A";
        public const string C44878A5E = "C44878A5E";
        public const string C4D381C55 = "C4D381C55";
        public const string C4E6E6A07 = "C4E6E6A07";
        public const string C4EDFA687 = "C4EDFA687";
        public const string C4FDA857B = "C4FDA857B";
        public const string C536A45A1 = "C536A45A1";
        public const string C57530EF2 = "C57530EF2";
        public const string C596D6603 = "C596D6603";
        public const string C5E12D57F = "C5E12D57F";
        public const string C6132EFD1 = "C6132EFD1";
        public const string C618AD717 = "C618AD717";
        public const string C629D914D = "C629D914D";
        public const string C694FBDC2 = "C694FBDC2";
        public const string C69FBE571 = "C69FBE571";
        public const string C6B519337 = "C6B519337";
        public const string C6EBC8A24 = "C6EBC8A24";
        public const string C7067044B = "C7067044B";
        public const string C71D18635 = "C71D18635";
        public const string C73FC35C7 = "C73FC35C7";
        public const string C76E61307 = "C76E61307";
        public const string C78178F31 = "C78178F31";
        public const string C7BCC3E3D = "C7BCC3E3D";
        public const string C7FBB1A31 = "C7FBB1A31";
        public const string C82A94324 = "C82A94324";
        public const string C84C83FF7 = "C84C83FF7";
        public const string C866C7496 = "C866C7496";
        public const string C8704EC9E = "C8704EC9E";
        public const string C87CB5903 = "C87CB5903";
        public const string C8A94A0A4 = "C8A94A0A4";
        public const string C8AD6FCE9 = "C8AD6FCE9";
        public const string C8E57C2C3 = "C8E57C2C3";
        public const string C8F95EC94 = "C8F95EC94";
        public const string C92F3E559 = "C92F3E559";
        public const string C947BFD50 = "C947BFD50";
        public const string C953DB1ED = "C953DB1ED";
        public const string C958A32EB = "C958A32EB";
        public const string C99C5B7CB = "C99C5B7CB";
        public const string C9A6D6029 = "C9A6D6029";
        public const string C9C309B64 = "C9C309B64";
        public const string C9F61B9EE = "C9F61B9EE";
        public const string CA16E3CF1 = "CA16E3CF1";
        public const string CA40AD7DD = "CA40AD7DD";
        public const string CAB2EDA19 = "CAB2EDA19";
        public const string CAC32E22D = "CAC32E22D";
        public const string CB1194D81 = "CB1194D81";
        public const string CB327367E = "CB327367E";
        public const string CB5E8ACF7 = "CB5E8ACF7";
        public const string CB66F9C27 = "CB66F9C27";
        public const string CB6AC3D19 = "CB6AC3D19";
        public const string CB7DD0624 = "CB7DD0624";
        public const string CBA97A1CF = "CBA97A1CF";
        public const string CC06336DD = "CC06336DD";
        public const string CC6E96D7C = "CC6E96D7C";
        public const string CCBCBAB30 = "CCBCBAB30";
        public const string CD1A5BCCC = "CD1A5BCCC";
        public const string CD25BFE3E = "CD25BFE3E";
        public const string CD6DE5C8C = "CD6DE5C8C";
        public const string CD7C860C6 = "CD7C860C6";
        public const string CDF781A0C = "CDF781A0C";
        public const string CE6C2DC9F = "CE6C2DC9F";
        public const string CED22D656 = "CED22D656";
        public const string CF41019CA = "CF41019CA";
        public const string CFFA9CF65 = "CFFA9CF65";
    }
}
