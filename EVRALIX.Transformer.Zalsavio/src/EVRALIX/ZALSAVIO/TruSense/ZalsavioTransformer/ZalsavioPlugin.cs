using EVRALIX.ZALSAVIO.Common.Framework.Communication;

namespace EVRALIX.ZALSAVIO.UI.Common
{
    /// <summary>
    /// Names of the plug-in's embedded report resources.
    /// </summary>
    public static class ZalsavioPlugin
    {
        /// <summary>The report definitions (titles and labels) the report XSLTs read.</summary>
        public const string MANIFEST_DEFINITIONS_RESOURCE_NAME = "EVRALIX.Transformer.Zalsavio.Xsl.Definitions.xml";
    }
}

namespace EVRALIX.ZALSAVIO.TruSense.ZalsavioTransformer
{
    partial class ZalsavioTransformer
    {
        /// <summary>Prefix of the report XSLT resources; the report name (DataSourceChanged, HardwareUpgrade) follows.</summary>
        public const string XSL_RESOURCE_BASE_NAME = "EVRALIX.Transformer.Zalsavio.Xsl.";
    }

    /// <summary>
    /// Header command ids of the DACSS messages (connection and status) the transformer receives.
    /// </summary>
    public static class DacssDefUtil
    {
        public const uint Msg_DacssConnect = 0x01000D03;
        public const uint Msg_DacssDisconnect = 0x01000D04;
        public const uint Msg_DacssCommunicationsStatus = 0x10000D02;
        public const uint Msg_DacssEvtGeneralMessage = DacssEvtGeneralMessage.COMMAND_CODE;
    }
}
