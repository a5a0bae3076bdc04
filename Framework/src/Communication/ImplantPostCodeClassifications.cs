/*
 * Shared enumerations for implant POST classes, matrix POST error bits, message sets, message
 * types, response error codes and series entries. Several members are aliases that give one value
 * a second name, so a value converted back to a name with ToString may come out under any of its
 * names.
 */
using System;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
    public enum ImplantPostCodeClassifications
    {
        Info = 0,
        Error = 1,
        Fatal = 2,
        Unknown = 3,
        // Names 015 uses.
        IMPLANT_POST_CLS_INFORMATION = Info, IMPLANT_POST_CLS_ERROR = Error, IMPLANT_POST_CLS_BREAK = Fatal
    }

    /// <summary>
    /// Because this is a Flags enum, bits combine: 0x01 | 0x20 = 0x21 means a DSP load error
    /// together with a repaired data partition, and 0 means no bit is set.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1008:EnumsShouldHaveZeroValue")]
    [Flags]
    public enum MatrixPostErrorMasks
    {
        PostInfoNoError = 0x00,
        PostErrorDspLoad = 0x01,
        PostErrorFpgaLoad = 0x02,
        PostErrorEepromRead = 0x04,
        PostErrorMatrixBootAFailure = 0x08,
        PostErrorMatrixBootBFailure = 0x10,
        PostErrorDataPartitionRepaired = 0x20,
        PostErrorDataPartitionRepairFail = 0x40,
        PostErrorScratchPartitionRepaired = 0x80,
        PostErrorScratchPartitionRepairFail = 0x100,
        // Name 010 uses.
        Good = PostInfoNoError
    }

    /// <summary>
    /// Sets combine as bits: Dacss | TruSense | EDem = 7, the value Commsg's attribute uses. Every
    /// alias below maps onto None or onto one of these three bits.
    /// </summary>
    [Flags]
    public enum MxMessageSets
    {
        None = 0,
        Dacss = 1,
        TruSense = 2,
        EDem = 4,
        // Other spellings the parts use: the common set, the TruSense family and the eDEM family.
        NotSet = None, Generic = Dacss, cMxDef = Dacss,
        TruSenseNextGen = TruSense, Ng = TruSense, Clc = TruSense, Cu = TruSense, Cfg = TruSense, Evt = TruSense,
        TrumsgGeneric = TruSense, ZalsavioSpecificMessages = TruSense, Diagnostic = TruSense,
        EDEM = EDem, Edem = EDem, eDem = EDem, Eds = EDem, UPNP_TCP = EDem
    }

    public enum MxMessageTypes
    {
        Command = 0,		// single consecutive message
        Response = 1,      // single consecutive message
        Data = 2,			// multiple consecutive message
        Event = 3,			// multiple consecutive message
        InternalDacss = 4,
        /// <summary>
        /// Query shares value 0 with Command, so code that reads the type cannot tell a query from
        /// a command.
        /// </summary>
        Cmd = Command, Query = Command, Rsp = Response, RESPONSE = Response
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1008:EnumsShouldHaveZeroValue")]
    public enum MxResponseMsgErrorCodes
    {
        Success = 0,
        InvalidCommandCode = 1,
        InvalidParameter = 2,
        UnknownRxTrxId = 3,
        UnknownImplantId = 4,
        InvalidImplantConfiguration = 6,
        ImplantRequestedInfoUnavailable = 7,
        ImplantRequestedInfoUnavailable2 = 8,
        ImplantOutOfRange = 11,
        /// <summary>
        /// This is the only negative code, so it cannot clash with the positive device codes.
        /// </summary>
        UnspecifiedError = -1   // Used in TruSenseImplantHardwareDevice
    }

    /// <summary>
    /// This enum has no zero member, so a default value of 0 matches none of its names.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1008:EnumsShouldHaveZeroValue")]
    public enum SeriesEntryTypes
    {
        Message = 1,
        BeginControl = 10,
        EndControl = 11
    }

}
