using System;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
    /// <summary>
    /// Flags enum whose top byte (masked by MsgtypeMask) holds the message type and whose low bits
    /// hold the message code, so a full id is type OR code, e.g. MsgtypeResponse | MatrixPing =
    /// 0x01000004.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1008:EnumsShouldHaveZeroValue")]
    [MxMessageIdDescription(MxMessageSets.Dacss | MxMessageSets.TruSense | MxMessageSets.EDem, "Common Messages")]
    [Flags]
    public enum Commsg : int
    {
        #region enum Commsg : int
        MsgtypeCommand = 0x00000000,
        MsgtypeResponse = 0x01000000,
        MsgtypeDataPacket = 0x02000000,
        MsgtypeMatrix2Dacss = 0x03000000,
        MsgtypeDacssInternal = 0x10000000,
        /// <summary>
        /// Covers bits 24-30 only, so masking never touches the sign bit; id &amp; MsgtypeMask
        /// yields the type, id &amp; ~MsgtypeMask the code.
        /// </summary>
        MsgtypeMask = 0x7F000000,  // Message set MSBs.

        MatrixPing          = 0x0004,   // Matrix POST status. Responds with MatrixPing rsp.
        GetDacssVersion     = 0x0006,   //* Requests the version of the DACSS. Responds with GetDacssVersion rsp.
        MatrixReset         = 0x0011,   // Re-boot the matrix microcomputer Does not apply to Trx.
        SetMatrixName       = 0x0021,   //* Sets the Matrix user configurable name.
        SetNtpAddress       = 0x0027,   //* Set Network Time Protocol (NTP) address.
        QueryNtp            = 0x0028,   // Request MxRspQueryNtp response

        /// <summary>
        /// Codes in the 0xD00 range are DACSS-level messages rather than matrix commands; keep new
        /// matrix codes out of this range.
        /// </summary>
        DacssCommunicationsStatusMessage = 0xD02, //* Generic response message: Tell UI how a command went.

        DacssGeneralEvent = 0xD09, //* General message for UI.
        DacssAppLog = 0xD0A, //* Application Log message to go directly to the system log text file.

        // These commands will get consumed by DACSS and not sent to remote implant.
        DacssConnect = 0xD03, //* (Internal)
        DacssDisconnect = 0xD04, //* (Internal)
        DacssConnectionstatus = 0xD05, //* (Internal)
        DacssGeneralMessage = 0xD07, //* (Internal) A general purpose message.
        DacssSystemLog = 0xD08, //* (Internal) A system log message to pass to the UI.
        #endregion
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1008:EnumsShouldHaveZeroValue")]
    public enum DacssCommStatusCodes : int
    {
        /// <summary>
        /// Values are sequential from these anchors; inserting a member in the middle shifts every
        /// later code, which breaks any stored or remote value.
        /// </summary>
        ImplantCommSuccess = 15000,
        ImplantModeChangeSuccess,
        /// <summary>
        /// 15002 is skipped; members after DacssCommunicationException count up from 15004.
        /// </summary>
        DacssTimeout = 15003,
        DacssCommunicationException = 15004,
        DacssUnknownConnectionId,
        DacssImplantNotFound,
        DacssModeChangeFailure,
        DacssGeneralProcessFailure,
        DacssGeneralProcessException, // This took the place of the "catch all" exception for the Matrix.
        MatrixNotFoundOnNetwork,
        GetMatrixStatusesFailure,
        MatrixModeToConfigurationFailure,
        InitCurrentlyAttachedImplantsFailure,
        ImplantAcceptListFailure,
        SetAllAttachedRfFrequencyFailure,
        SetMatrixNameFailure,
        CmdSetSensorDataProcessingFailure,
        ImplantUserDataFailure,
        ImplantModeChangeFailure,
        MatrixFrequencyDoesNotMatchConfig,
        MatrixDoesNotHaveaTrxConnected,
        CmdGetImplantInformation,
        CmdGetTrxInformation,
        AsynchronousCommandFailure,
        UnsupportedMatrixVersion,
        BusyMatrix,
        // Connection states of the daemon and the matrix link as the TruSense transformer reads
        // them from DacssCommunicationsStatusMessage.MessageCode.
        DCSM_DaemonConnected,
        DCSM_DaemonDisconnected,
        DCSM_CommOpened,
        DCSM_CommClosed,
        DCSM_ExceededRetries,
        DCSM_MXIC_NegotiationFailed,
        DCSM_MXIC_DaemonToClcDelivery_Failure,
        DCSM_MXIC_MatrixConnected,
        DCSM_MXIC_MatrixNotConnected,
        DCSM_MXIC_MatrixInRange,
        DCSM_MXIC_ImplantNRange,
        DCSM_MXIC_MatrixRunning,
        DCSM_MXIC_MatrixStopped,
        DCSM_MXIC_ConprotClcConnected,
        DCSM_MXIC_ConprotClcDisconnected,
        DCSM_MXIC_ImplantConnected,
        DCSM_MXIC_ImplantDisconnected,
        DCSM_MXIC_ManualShutdownCmd,
        DCSM_MXIC_TX_Uninstalled,
        /// <summary>No status received yet.</summary>
        Operational = 0,
        // Communication states the eDEM transformer (010) reports; the hub without a receiver is
        // MatrixDoesNotHaveaTrxConnected.
        NoTrxConnected = MatrixDoesNotHaveaTrxConnected,
        DeviceCommunicationsError = DCSM_MXIC_TX_Uninstalled + 1,
        DeviceCommunicationsRestored,
        DeviceCommunicationsTimeout,
        TransmitterConnected,
        TransmitterDisconnected,
        TransmitterTimeout,
        TransmitterMissing,
        TransmitterStatusUnknown,
        TransmitterSignalWeak,
        TransmitterSignalGood,
        TransmitterSignalNoisy,
        TrxRouteOn,
        TrxRouteOff,
        TrxRouteChanged,
        TrxRouteError
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1008:EnumsShouldHaveZeroValue")]
    public enum DacssEvtGeneralMessageCode : int
    {
        // GENERAL EVENT MESSAGE EVENTS 15210-15219
        UpnpDeviceFound = 15210,
        /// <summary>
        /// Implicitly numbered from 15210 up to 15223 for ReleaseHwControl, which exceeds the
        /// 15210-15219 range stated above.
        /// </summary>
        UpnpDeviceLost,
        MatrixCommOk,
        MatrixCommFail,
        ImplantFound,
        ImplantLost,
        RxConnected,
        RxDisconnected,
        MatrixTimeSyncAcceptable,
        MatrixTimeSyncUnacceptable,
        MatrixConnected,
        MatrixDisconnected,
        RegainHwControl,
        ReleaseHwControl,
        /// <summary>
        /// The CLC sends its DSP configuration (a ConfigBag) as the message text when it connects.
        /// </summary>
        DspConfigFileConfirmation,
        /// <summary>
        /// A matrix was added to the list of matrices the DACSS communicates with.
        /// </summary>
        DomErrInfoMatrixAddedToCommList,
        /// <summary>
        /// A matrix reported a reset; its message text says why.
        /// </summary>
        DomAlertMatrixResetInformation,
        // Names the eDEM transformer (010) uses: the hardware-control events, and the hub client's
        // configuration state.
        HwControlRegain = RegainHwControl,
        HwControlRelease = ReleaseHwControl,
        HwControlInUse = DomAlertMatrixResetInformation + 1,
        MxClientConfigSynchronized,
        MxClientConfigUnSynchronized,
        MxClientStatusQueryResponse,
    }

}
