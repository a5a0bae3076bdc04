namespace EVRALIX.ZALSAVIO.EthernetDem.EDemZalsavioTransformer {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    ///   The texts of the first commit are lost: each value is its key, followed by the format
    ///   arguments its callers hand over.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Messages {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Messages() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("EVRALIX.ZALSAVIO.EthernetDem.EDemZalsavioTransformer.Messages", typeof(Messages).Assembly);
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static string CloseAllDevicesWithImplantsInStandby_Exception {
            get {
                return ResourceManager.GetString("CloseAllDevicesWithImplantsInStandby_Exception", resourceCulture);
            }
        }

        internal static string CloseAllDevices_Exception {
            get {
                return ResourceManager.GetString("CloseAllDevices_Exception", resourceCulture);
            }
        }

        internal static string DacssEdem_Connect {
            get {
                return ResourceManager.GetString("DacssEdem_Connect", resourceCulture);
            }
        }

        internal static string DacssEdem_Disconnect {
            get {
                return ResourceManager.GetString("DacssEdem_Disconnect", resourceCulture);
            }
        }

        internal static string Dacss_CannotFindImplantStatus {
            get {
                return ResourceManager.GetString("Dacss_CannotFindImplantStatus", resourceCulture);
            }
        }

        internal static string EdemDisconnectMessage_NoEdemStatus {
            get {
                return ResourceManager.GetString("EdemDisconnectMessage_NoEdemStatus", resourceCulture);
            }
        }

        internal static string EdemMsg_EdemArmDspCommunicationError {
            get {
                return ResourceManager.GetString("EdemMsg_EdemArmDspCommunicationError", resourceCulture);
            }
        }

        internal static string EdemMsg_EdemBufferOverflow {
            get {
                return ResourceManager.GetString("EdemMsg_EdemBufferOverflow", resourceCulture);
            }
        }

        internal static string EdemMsg_EdemDataDiscarded {
            get {
                return ResourceManager.GetString("EdemMsg_EdemDataDiscarded", resourceCulture);
            }
        }

        internal static string EdemMsg_EdemDspCodePathError {
            get {
                return ResourceManager.GetString("EdemMsg_EdemDspCodePathError", resourceCulture);
            }
        }

        internal static string EdemMsg_EdemDspFpgaCommunicationError {
            get {
                return ResourceManager.GetString("EdemMsg_EdemDspFpgaCommunicationError", resourceCulture);
            }
        }

        internal static string EdemMsg_EdemError {
            get {
                return ResourceManager.GetString("EdemMsg_EdemError", resourceCulture);
            }
        }

        internal static string EdemMsg_EdemReset {
            get {
                return ResourceManager.GetString("EdemMsg_EdemReset", resourceCulture);
            }
        }

        internal static string EdemMsg_EdemRxAssignError {
            get {
                return ResourceManager.GetString("EdemMsg_EdemRxAssignError", resourceCulture);
            }
        }

        internal static string EdemMsg_EdemRxDetectError {
            get {
                return ResourceManager.GetString("EdemMsg_EdemRxDetectError", resourceCulture);
            }
        }

        internal static string EdemMsg_ImplantDataStreamLost {
            get {
                return ResourceManager.GetString("EdemMsg_ImplantDataStreamLost", resourceCulture);
            }
        }

        internal static string EdemMsg_ImplantDataStreamNoisy {
            get {
                return ResourceManager.GetString("EdemMsg_ImplantDataStreamNoisy", resourceCulture);
            }
        }

        internal static string EdemMsg_ImplantInfo {
            get {
                return ResourceManager.GetString("EdemMsg_ImplantInfo", resourceCulture);
            }
        }

        internal static string EdemMsg_ImplantModeChangeActive {
            get {
                return ResourceManager.GetString("EdemMsg_ImplantModeChangeActive", resourceCulture);
            }
        }

        internal static string EdemMsg_ImplantModeChangeActivityOnly {
            get {
                return ResourceManager.GetString("EdemMsg_ImplantModeChangeActivityOnly", resourceCulture);
            }
        }

        internal static string EdemMsg_ImplantModeChangeOff {
            get {
                return ResourceManager.GetString("EdemMsg_ImplantModeChangeOff", resourceCulture);
            }
        }

        internal static string EdemMsg_TrxConnected {
            get {
                return ResourceManager.GetString("EdemMsg_TrxConnected", resourceCulture);
            }
        }

        internal static string EdemMsg_TrxDisconnected {
            get {
                return ResourceManager.GetString("EdemMsg_TrxDisconnected", resourceCulture);
            }
        }

        internal static string EdemMsg_TrxError {
            get {
                return ResourceManager.GetString("EdemMsg_TrxError", resourceCulture);
            }
        }

        internal static string EdemMsg_UnknownMessage {
            get {
                return ResourceManager.GetString("EdemMsg_UnknownMessage", resourceCulture);
            }
        }

        internal static string EdemPostError {
            get {
                return ResourceManager.GetString("EdemPostError", resourceCulture);
            }
        }

        internal static string EdemResponseDebugErrMsg {
            get {
                return ResourceManager.GetString("EdemResponseDebugErrMsg", resourceCulture);
            }
        }

        internal static string EdemResponseErrMsg {
            get {
                return ResourceManager.GetString("EdemResponseErrMsg", resourceCulture);
            }
        }

        internal static string Implant_ConnectBecauseOfEdemConnect {
            get {
                return ResourceManager.GetString("Implant_ConnectBecauseOfEdemConnect", resourceCulture);
            }
        }

        internal static string Implant_DisconnectBecauseOfEdemDisconnect {
            get {
                return ResourceManager.GetString("Implant_DisconnectBecauseOfEdemDisconnect", resourceCulture);
            }
        }

        internal static string Implant_DisconnectBecauseOfEdemReset {
            get {
                return ResourceManager.GetString("Implant_DisconnectBecauseOfEdemReset", resourceCulture);
            }
        }

        internal static string LastTrxDisconnectedMsg {
            get {
                return ResourceManager.GetString("LastTrxDisconnectedMsg", resourceCulture);
            }
        }

        internal static string LoadConfigBag_LoadError {
            get {
                return ResourceManager.GetString("LoadConfigBag_LoadError", resourceCulture);
            }
        }

        internal static string PassEvent_LogHandler {
            get {
                return ResourceManager.GetString("PassEvent_LogHandler", resourceCulture);
            }
        }

        internal static string ProcessItem_Count {
            get {
                return ResourceManager.GetString("ProcessItem_Count", resourceCulture);
            }
        }

        internal static string ProcessItem_Exception {
            get {
                return ResourceManager.GetString("ProcessItem_Exception", resourceCulture);
            }
        }

        internal static string ProcessItem_NoImplantStatus {
            get {
                return ResourceManager.GetString("ProcessItem_NoImplantStatus", resourceCulture);
            }
        }

        internal static string ProcessItem_ThrowAwayNoImplant {
            get {
                return ResourceManager.GetString("ProcessItem_ThrowAwayNoImplant", resourceCulture);
            }
        }

        internal static string ProcessItem_ThrowAwayNoSampling {
            get {
                return ResourceManager.GetString("ProcessItem_ThrowAwayNoSampling", resourceCulture);
            }
        }

        internal static string ProcessItem_UnhandledMessage {
            get {
                return ResourceManager.GetString("ProcessItem_UnhandledMessage", resourceCulture);
            }
        }

        internal static string RefreshConfig_DebugLogApi {
            get {
                return ResourceManager.GetString("RefreshConfig_DebugLogApi", resourceCulture);
            }
        }

        internal static string RegainHwControl_DebugLogApi {
            get {
                return ResourceManager.GetString("RegainHwControl_DebugLogApi", resourceCulture);
            }
        }

        internal static string ReleaseHwControl_DebugLogApi {
            get {
                return ResourceManager.GetString("ReleaseHwControl_DebugLogApi", resourceCulture);
            }
        }

        internal static string SetConfiguration_ConfigNull {
            get {
                return ResourceManager.GetString("SetConfiguration_ConfigNull", resourceCulture);
            }
        }

        internal static string SetConfiguration_ConfigUpgrade {
            get {
                return ResourceManager.GetString("SetConfiguration_ConfigUpgrade", resourceCulture);
            }
        }

        internal static string SetConfiguration_Configuration {
            get {
                return ResourceManager.GetString("SetConfiguration_Configuration", resourceCulture);
            }
        }

        internal static string SetConfiguration_DebugLogApi {
            get {
                return ResourceManager.GetString("SetConfiguration_DebugLogApi", resourceCulture);
            }
        }

        internal static string SetConfiguration_Error {
            get {
                return ResourceManager.GetString("SetConfiguration_Error", resourceCulture);
            }
        }

        internal static string SetConfiguration_ErrorLoadConfigBag {
            get {
                return ResourceManager.GetString("SetConfiguration_ErrorLoadConfigBag", resourceCulture);
            }
        }

        internal static string SetConfiguration_NeedConfigUpgrade {
            get {
                return ResourceManager.GetString("SetConfiguration_NeedConfigUpgrade", resourceCulture);
            }
        }

        internal static string SetSampling_Args {
            get {
                return ResourceManager.GetString("SetSampling_Args", resourceCulture);
            }
        }

        internal static string SetSampling_Exception {
            get {
                return ResourceManager.GetString("SetSampling_Exception", resourceCulture);
            }
        }

        internal static string SetSampling_NoImplant {
            get {
                return ResourceManager.GetString("SetSampling_NoImplant", resourceCulture);
            }
        }

        internal static string TrxConnectedMsg {
            get {
                return ResourceManager.GetString("TrxConnectedMsg", resourceCulture);
            }
        }

        internal static string TrxDisconnectedMsg {
            get {
                return ResourceManager.GetString("TrxDisconnectedMsg", resourceCulture);
            }
        }

        internal static string TrxNotConnectedToEdem {
            get {
                return ResourceManager.GetString("TrxNotConnectedToEdem", resourceCulture);
            }
        }

        internal static string UnavailableImplantDebugMsg {
            get {
                return ResourceManager.GetString("UnavailableImplantDebugMsg", resourceCulture);
            }
        }

        internal static string UnavailableImplantMsg {
            get {
                return ResourceManager.GetString("UnavailableImplantMsg", resourceCulture);
            }
        }

        internal static string UnhandledEdemMsg {
            get {
                return ResourceManager.GetString("UnhandledEdemMsg", resourceCulture);
            }
        }

        internal static string UnknownEdemPostError {
            get {
                return ResourceManager.GetString("UnknownEdemPostError", resourceCulture);
            }
        }

        internal static string UnknownTrxMessage {
            get {
                return ResourceManager.GetString("UnknownTrxMessage", resourceCulture);
            }
        }
    }
}
