/*
 * Defines the Trumsg message identifiers, whose bits 30–24 carry the message type and whose lower
 * bits carry the specific message. The attribute tags the enum with the TrumsgGeneric message set
 * and a display name. A second flags enum lists the transceiver power-on self-test error bits.
 */
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using System;

namespace EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol
{
    [Flags]
    [MxMessageIdDescription(MxMessageSets.TrumsgGeneric, "Common Messages" )]
    public enum Trumsg : int
    {
        /// <summary>
        /// Because the command type is zero, command members equal their bare numbers, so
        /// GetImplantStatus is 0x03 and its type bits read as zero.
        /// </summary>
        MsgtypeCommand = 0x00000000,
        MsgtypeResponse = 0x01000000,
        MsgtypeDataPacket =      0x02000000,
        MsgtypeMatrix2Dacss =    0x03000000, // matrix to data acquisition request for report (from to dacss processor app)
		MsgtypeDacssInternal =   0x10000000, // internal messages not from matrix 
        /// <summary>
        /// Mask a value to get its type, for example 0x01000005 &amp; 0x7F000000 = 0x01000000,
        /// which is MsgtypeResponse. Compare the masked value for equality, because Response |
        /// DataPacket also gives 0x03000000, the Matrix2Dacss type.
        /// </summary>
        MsgtypeMask =            0x7F000000,

        ////// Command Messages
        GetMatrixStaticStatus = MsgtypeCommand + 0x01,
        GetMatrixDynamicStatus = MsgtypeCommand + 0x02,       
        SetRfFrequency = MsgtypeCommand + 0x22,
        SetClcRfMode = MsgtypeCommand + 0x23,
        SetSensorDataProcessing = MsgtypeCommand + 0x25,
        GetSensorDataProcessing = MsgtypeCommand + 0x26,
        GetTrxInformation = MsgtypeCommand + 0x31,

        ////// Implant Commands
        GetImplantStatus = MsgtypeCommand + 0x03,
        ImplantMemoryWriteLarge = MsgtypeCommand + 0x42,
        ImplantMemoryReadLarge = MsgtypeCommand + 0x43,
        SetImplantAcceptList = MsgtypeCommand + 0x51,
        GetImplantAcceptList = MsgtypeCommand + 0x52,
        GetImplantInformation = MsgtypeCommand + 0x53,
        SetImplantActivation = MsgtypeCommand + 0x54,
        SetImplantUserData = MsgtypeCommand + 0x55,
        GetImplantUserData = MsgtypeCommand + 0x56,
        SetImplantRfPowerLevel = MsgtypeCommand + 0x59,
        GetImplantRfPowerLevel = MsgtypeCommand + 0x5A,
        GetImplantCalibrationData = MsgtypeCommand + 0x5B,
        SetImplantMode = MsgtypeCommand + 0x61,
        GetImplantBatteryMetrics = MsgtypeCommand + 0x62,
        ImplantReset = MsgtypeCommand + 0x63,
        ImplantForceJoinSequence = MsgtypeCommand + 0x64,

        ////// Data Packets
        ImplantSensorData = 0xA01,
        RssiData = 0xA02,
        DspImplantStats = 0xA03,
        GeneralMessageEvt = 0xA12,
    }

    [Flags]
    public enum TrxPostErrorMasks : int
    {
        /// <summary>
        /// Each error has its own bit, so one status value can report several errors at once, for
        /// example 0x05 = PostErrorRadio | PostErrorFlash. Zero means no bit is set, and
        /// HasFlag(PostInfoNoError) returns true for every value.
        /// </summary>
        PostInfoNoError = 0x00,
        PostErrorRadio = 0x01,
        PostErrorCmdHeader = 0x02,
        PostErrorFlash = 0x04,
        PostErrorCmdFailure = 0x0008,
        PostErrorSoftware = 0x10,
        PostErrorOther = 0x20
    };
}
