using System;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;


namespace EVRALIX.ZALSAVIO.EthernetDem.EDemProtocol
{
	#region Enum Edemmsg

	[MxMessageIdDescription(MxMessageSets.EDem, "Common Messages")]	
	[Flags]
	// EDEMMSG
	   
	public enum Edemmsg
	{
		// Bit masks defining 16 possible EDEM messages sets
		MsgtypeCommand       = 0x00000000,
		MsgtypeResponse      = 0x01000000,
		MsgtypeDataPacket     = 0x02000000,
		MsgtypeMatrix2Dacss = 0x03000000,
		MsgtypeDacssInternal  = 0x10000000,
		MsgtypeMask           = 0x7f000000,

		// EDEM
		
		MatrixPing  = MsgtypeCommand | 0x04,    
        GetDacssVersion = MsgtypeCommand | 0x06,
		MatrixReset  = MsgtypeCommand | 0x11,  
		SetMatrixName = MsgtypeCommand | 0x21,  		
		SetNtpAddress = MsgtypeCommand | 0x27,
		QueryNtp = MsgtypeCommand | 0x28,

        ImplantConfigurations = MsgtypeCommand | 0xe02,
        SetSamplingMode       = MsgtypeCommand | 0xe03,
		GetMatrixStaticStatus = MsgtypeCommand | 0xe04,
		GetMatrixDynamicStatus = MsgtypeCommand | 0xe05,

		ImplantDatasets = MsgtypeCommand | 0xe10,
		GeneralMessageEvt = MsgtypeCommand | 0xe20
		
		
	}   // end of enum Edemmsg

#endregion

#region Enum EDemResponseMsgCodes
	public enum EdemResponseMsgErrorCodes
	{
		Success,
		InvalidCommandCode,
		InvalidParameter,
		UnknownRxId,
		UnknownImplantId,
		InvalidImplantConfiguration = 6,
		ImplantRequestedInfoUnavailable,
		ImplantOutOfRange = 11,
		// Names the transformer (010) uses: spellings of the codes above, and the codes between them.
		ImplantUnavailable = ImplantRequestedInfoUnavailable,
		BadConfig = InvalidImplantConfiguration,
		BadSnSet = 5,
		NoAnalogRx = 8,
		BadMode = 9,
		BadHashCode = 10,
		WaveformNotSupported = 12,
		// unsuccessful - error detected but no response seen by eMATRIX
        UnspecifiedError = -1,
	}
#endregion

#region Enum EDemProtocolVersionInfo
	public enum EdemProtocolVersionInfo
	{
		MajorVersion = 0,
		MinorVersion = 1,
		BuildVersion = 0,
	}
#endregion

#region Enum EDemMessageConstants
	public enum EdemMessageConstants
	{
		// [sec]
		ModechangeTimeout = 36
	}
#endregion

#region Enum ImplantSamplingMode
	public enum ImplantSamplingMode
	{
		// Implant is off and draws minimum current.
        Off = 0,
		// Implant will only transmit the Activity value ("partial data" mode).
        ActivityOnly = 1,
		// Implant will transmit all sMEM values ("full data" mode).
        Full = 3,
        // Names the transformer (010) uses: stop, standby (activity only) and sampling (full data).
        StopSampling = Off,
        Idle = ActivityOnly,
        Sampling = Full,
	}
#endregion

#region Enum EdemErrorCodesMxGenMsg
    public enum EdemEvtMxGenMsgCodes
    {
        // Device code mask
        DeviceCodeMask = 0xF000,

        // Device codes.
        DeviceCodeImplant = 0x1000,
        DeviceCodeRx = 0x2000,
        DeviceCodeMatrix = 0x3000,

        ImplantDataStreamLost = 0x1E01,
        ImplantDataStreamNoisy = 0x1E02,
        ImplantSamplingModeChangedToOff = 0x1E03,
        ImplantSamplingModeChangedToFull = 0x1E04,
        ImplantSamplingModeChangedToActivityOnly = 0x1E05,
        // Names ImplantStatus (010) uses; Unknown stands for a code outside this list.
        Unknown = 0,
        ImplantStopped = ImplantSamplingModeChangedToOff,
        ImplantStarted = ImplantSamplingModeChangedToFull,
        ImplantRunning = ImplantSamplingModeChangedToActivityOnly,

        RxError = 0x2E01,
        RxConnected = 0x2E02,
        RxDisconnected = 0x2E03,

        EdemReset = 0x3E01,
        EdemDspCodePathError = 0x3E02,
        EdemDataDiscarded = 0x3E05,
        EdemBufferOverflow = 0x3E06,
        EdemDspFpgaCommunicationError = 0x3E07,
        EdemArmDspCommunicationError = 0x3E08,
        EdemRxAssignError = 0x3E09,
        EdemRxDetectError = 0x3E0A,
        EdemError = 0x3E0B
    }
#endregion


}
