#pragma warning disable 108

using System;
using System.Linq;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.Common.Framework;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using System.Runtime.InteropServices;

namespace EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol
{
    #region "US-NG"

    #region "Common Structures"

    /// <summary>
    /// Per-implant status record, used as the element type of
    /// NgRspGetImplantStatus.implantStatusInfo. Sequential layout with Pack = 1 places the fields
    /// in declaration order with no padding, so the record takes 4+2+1+2+1+1+4+4+4 = 23 bytes.
    /// Reordering or resizing any field changes that size and every offset after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct NgImplantStatus
    {
        UInt32 implant_id;

        UInt16 operating_error;
        byte reset_count;

        UInt16 tdma_position;

        /// <summary>
        /// The ImplantModes formatting attribute sits on this field and again on the CurrentMode
        /// property, and next_mode repeats the same pair with NextMode. A change to one should be
        /// mirrored on the other.
        /// </summary>
        [MxMessageValueDisplayFormattingAttribute(typeof(ImplantModes))]
        byte current_mode;

        [MxMessageValueDisplayFormattingAttribute(typeof(ImplantModes))]
        byte next_mode;

        /// <summary>
        /// Both time fields carry TimeT formatting here and again on their properties below.
        /// </summary>
        [MxMessageValueDisplayFormattingAttribute(typeof(TimeT))]
        UInt32 mode_transition_time;

        [MxMessageValueDisplayFormattingAttribute(typeof(TimeT))]
        UInt32 time_of_last_uplink;

        UInt32 bandwidth;

        /// <summary>
        /// Takes every field in declaration order. All fields are value types, so the struct is
        /// copied whole on assignment and by Array.Clone.
        /// </summary>
        public NgImplantStatus(UInt32 implantId, UInt16 operatingError, byte resetCount, UInt16 tdmaPosition, byte currentMode, byte nextMode, UInt32 modeTransitionTime, UInt32 timeOfLastUplink, UInt32 bandwidth)
        {
            this.implant_id = implantId;

            this.operating_error = operatingError;
            this.reset_count = resetCount;

            this.tdma_position = tdmaPosition;

            this.current_mode = currentMode;
            this.next_mode = nextMode;

            this.mode_transition_time = modeTransitionTime;
            this.time_of_last_uplink = timeOfLastUplink;

            this.bandwidth = bandwidth;
        }

        /// <summary>
        /// Because NgImplantStatus is a value type, setting one of these properties on a copy taken
        /// out of an array leaves the array element itself unchanged.
        /// </summary>
        public UInt32 ImplantId { get { return implant_id; } set { implant_id = value; } }

        public UInt16 OperatingError { get { return operating_error; } set { operating_error = value; } }
        public byte ResetCount { get { return reset_count; } set { reset_count = value; } }
        public UInt16 TdmaPosition { get { return tdma_position; } set { tdma_position = value; } }
        [MxMessageValueDisplayFormattingAttribute(typeof(ImplantModes))]
        public byte CurrentMode { get { return current_mode; } set { current_mode = value; } }
        [MxMessageValueDisplayFormattingAttribute(typeof(ImplantModes))]
        public byte NextMode { get { return next_mode; } set { next_mode = value; } }
        [MxMessageValueDisplayFormattingAttribute(typeof(TimeT))]
        public UInt32 ModeTransitionTime { get { return mode_transition_time; } set { mode_transition_time = value; } }
        [MxMessageValueDisplayFormattingAttribute(typeof(TimeT))]
        public UInt32 TimeOfLastUplink { get { return time_of_last_uplink; } set { time_of_last_uplink = value; } }
        public UInt32 Bandwidth { get { return bandwidth; } set { bandwidth = value; } }
    }

    /// <summary>
    /// Two-byte record pairing a data byte with its RSSI byte; Pack = 1 keeps it at exactly 2 bytes
    /// with no padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct NgDtaTrxData
    {
        byte trx_data;
        byte trx_rssi;

        public NgDtaTrxData(byte trxData, byte trxRssi)
        {
            this.trx_data = trxData;
            this.trx_rssi = trxRssi;
        }
        public byte TrxData { get { return trx_data; } set { trx_data = value; } }
        public byte TrxRssi { get { return trx_rssi; } set { trx_rssi = value; } }
    }

    #endregion


    #region #define MATRIXCMD_GET_MATRIX_STATIC_STATUS  1
    /// <summary>
    /// Command id 1 with no payload fields; its only constructor passes the id to MxCommandMessage.
    /// </summary>
    [MxMessageDescription(MxMessageTypes.Cmd, MxMessageSets.TruSenseNextGen, 1,
        @"The MATRIXCMD_GET_MATRIX_STATIC_STATUS request command will trigger the MATRIX to issue a Static System Status response packet as described in the following section.  This packet will contain information stored persistently on the MATRIX. No Payload.", 2)]
    public class NgCmdGetMatrixStaticStatus : MxCommandMessage
    {
        public NgCmdGetMatrixStaticStatus()
            : base(1)
        { }
    }
    #endregion

    #region // MATRIXCMD_GET_MATRIX_STATIC_STATUS - Response

    /// <summary>
    /// Response to command 1, id 0x01000001. The field initializers supply defaults that stay in
    /// place when only the parameterless constructor is used, for example max_implant_count 4 and
    /// pre- and post-sample times of 5.
    /// </summary>
    [MxMessageDescription(MxMessageTypes.Rsp, MxMessageSets.TruSenseNextGen, 0x01000001, @"MATRIXCMD_GET_MATRIX_STATIC_STATUS - response.  This response message will report the structure which will contain the static system level status of the MATRIX.  This information will be determined at startup.", 0)]
    public class NgRspGetMatrixStaticStatus : MxResponseMessage
    {
        UInt16 model_number = 43265;
        UInt32 serial_number;

        /// <summary>
        /// mfg_date uses the date-only MM-dd-yyyy TimeT format, while boot_time uses plain TimeT
        /// formatting. The MfgDate property repeats the same format string.
        /// </summary>
        [MxMessageValueDisplayFormatting("MM-dd-yyyy", typeof(TimeT))]
        UInt32 mfg_date = 1325376000;

        UInt32 matrix_fw_version;

        [MxMessageValueDisplayFormattingAttribute(typeof(TimeT))]
        UInt32 boot_time = 1330560000;

        UInt32 boot_count;

        UInt32 reserved3;

        byte preSample_time = 5;
        byte postSample_time = 5;

        UInt16 max_implant_count = 4;

        public NgRspGetMatrixStaticStatus()
            : base(0x01000001)
        {
        }

        /// <summary>
        /// Chains to this() first, so the base id is set and the field initializers run. The body
        /// then overwrites every field, so none of the defaults survive on this path.
        /// </summary>
        public NgRspGetMatrixStaticStatus(
            UInt16 modelNumber,
            UInt32 serialNumber,
            UInt32 mfgDate,
            UInt32 matrixFwVersion,
            UInt32 bootTime,
            UInt32 bootCount,
            UInt32 reserved3,
            byte preSampleTime,
            byte postSampleTime,
            UInt16 maxImplantCount
            )
            : this()
        {
            this.model_number = modelNumber;
            this.serial_number = serialNumber;
            this.mfg_date = mfgDate;
            this.matrix_fw_version = matrixFwVersion;
            this.boot_time = bootTime;
            this.boot_count = bootCount;
            this.reserved3 = reserved3;
            this.preSample_time = preSampleTime;
            this.postSample_time = postSampleTime;
            this.max_implant_count = maxImplantCount;
        }

        public UInt16 ModelNumber { get { return model_number; } set { model_number = value; } }
        public UInt32 SerialNumber { get { return serial_number; } set { serial_number = value; } }
        [MxMessageValueDisplayFormatting("MM-dd-yyyy", typeof(TimeT))]
        public UInt32 MfgDate { get { return mfg_date; } set { mfg_date = value; } }
        public UInt32 MatrixFwVersion { get { return matrix_fw_version; } set { matrix_fw_version = value; } }
        [MxMessageValueDisplayFormattingAttribute(typeof(TimeT))]
        public UInt32 BootTime { get { return boot_time; } set { boot_time = value; } }
        public UInt32 BootCount { get { return boot_count; } set { boot_count = value; } }
        public UInt32 Reserved3 { get { return reserved3; } set { reserved3 = value; } }
        public byte PreSampleTime { get { return preSample_time; } set { preSample_time = value; } }
        public byte PostSampleTime { get { return postSample_time; } set { postSample_time = value; } }
        public UInt16 MaxImplantCount { get { return max_implant_count; } set { max_implant_count = value; } }
    }
    #endregion

    #region #define MATRIXCMD_GET_MATRIX_DYNAMIC_STATUS 2
    /// <summary>
    /// Command id 2. Its one field, error_reset, stays 0 unless the one-argument constructor or the
    /// ErrorReset property sets it.
    /// </summary>
    [MxMessageDescription(MxMessageTypes.Cmd, MxMessageSets.TruSenseNextGen, 2,
        @"The MATRIX Dynamic System Status request command will trigger the MATRIX to issue a Dynamic System Status response packet as described in the following section.  No payload.", 2)]
    public class NgCmdGetMatrixDynamicStatus : MxCommandMessage
    {
        byte error_reset;
        public NgCmdGetMatrixDynamicStatus()
            : base(2)
        { }

        public NgCmdGetMatrixDynamicStatus(byte errorReset)
            : this()
        {
            this.error_reset = errorReset;
        }
        public byte ErrorReset { get { return error_reset; } set { error_reset = value; } }
    }
    #endregion

    #region // MATRIXCMD_GET_MATRIX_DYNAMIC_STATUS - Response
    /// <summary>
    /// Response to command 2, id 0x01000002. It overrides ToObject because the length of implants
    /// is given by implantCount in the received data rather than being fixed.
    /// </summary>
    [MxMessageDescription(
        MxMessageTypes.Rsp, MxMessageSets.TruSenseNextGen, 0x01000002,
        @"MATRIXCMD_GET_MATRIX_DYNAMIC_STATUS - response.  This response packet will contain the dynamic system system level MATRIX status that will potentially change.  This data will be reported as one complete block upon the MATRIX Dynamic System Status request command.", 0)]
    public class NgRspGetMatrixDynamicStatus : MxResponseMessage
    {
        /// <summary>
        /// Fixed 51-character text field. The MarshalAs SizeConst and the length 51 passed to
        /// bv.Read in ToObject must stay equal, or every later field is read at the wrong position.
        /// </summary>
        [MarshalAs( UnmanagedType.ByValArray, SizeConst = 51 )]
        string matrixName = string.Empty;

        byte reserved1;
        byte rfMode;
        byte rfFrequency;
        byte rfPowerLevel;

        [MxMessageValueDisplayFormattingAttribute(typeof(MatrixPostErrorMasks))]
        UInt32 postStatus;

        UInt32 errorStatus;

        /// <summary>
        /// Starts with 8 entries. ToObject hands this existing array to bv.Read without resizing
        /// it, so its length comes from this initializer or from the array cloned by the full
        /// constructor.
        /// </summary>
        UInt32[] trxs = new UInt32[ 8 ];

        UInt16 implantCount;

        /// <summary>
        /// Stays empty until ToObject reallocates it from implantCount or the full constructor
        /// clones a caller's array.
        /// </summary>
        UInt32[] implants = new UInt32[ 0 ];

        public NgRspGetMatrixDynamicStatus()
            : base( 0x01000002 )
        {
        }

        /// <summary>
        /// Copies trxs and implants with Clone, so later edits to the caller's arrays do not reach
        /// this message; both arguments must be non-null. implantCount is stored as passed and is
        /// not taken from implants.Length.
        /// </summary>
        public NgRspGetMatrixDynamicStatus( string matrixName, byte reserved1, byte rfMode, byte rfFrequency, byte rfPowerLevel, UInt32 postStatus, UInt32 errorStatus, UInt32[] trxs, UInt16 implantCount, UInt32[] implants )
            : this()
        {
            this.matrixName = matrixName;
            this.reserved1 = reserved1;
            this.rfMode = rfMode;
            this.rfFrequency = rfFrequency;
            this.rfPowerLevel = rfPowerLevel;
            this.postStatus = postStatus;
            this.errorStatus = errorStatus;
            this.trxs = (UInt32[])trxs.Clone();
            this.implantCount = implantCount;
            this.implants = (UInt32[])implants.Clone();
        }

        /// <summary>
        /// Parses the message from bv starting at startIndex. It moves the cursor there, reads the
        /// header, then reads each field in declaration order. Finally it returns the position
        /// after the last field through startIndex, so the caller can continue parsing from there.
        /// </summary>
        public override void ToObject( ByteVector bv, ref int startIndex )
        {
            bv.Cursor = startIndex;

            this.ReadHeader( bv, ref startIndex );

            bv.Read( ref matrixName, 51 );
            bv.Read( ref reserved1 );
            bv.Read( ref rfMode );
            bv.Read( ref rfFrequency );
            bv.Read( ref rfPowerLevel );
            bv.Read( ref postStatus );
            bv.Read( ref errorStatus );
            bv.Read( ref trxs );
            bv.Read( ref implantCount );

            // The count must be read before this line because it sizes the array: an implantCount
            // of 3 gives a 3-entry array, and 0 gives an empty one.
            this.implants = new UInt32[ implantCount ];
            bv.Read( ref implants );

            // Passes the cursor position after the implants back to the caller through the ref
            // parameter.
            startIndex = bv.Cursor;
        }

        public string MatrixName { get { return matrixName; } set { matrixName = value; } }
        public byte Reserved1 { get { return reserved1; } set { reserved1 = value; } }
        public byte RfMode { get { return rfMode; } set { rfMode = value; } }
        public byte RfFrequency { get { return rfFrequency; } set { rfFrequency = value; } }
        public byte RfPowerLevel { get { return rfPowerLevel; } set { rfPowerLevel = value; } }
        [MxMessageValueDisplayFormattingAttribute( typeof( MatrixPostErrorMasks ) )]
        public UInt32 PostStatus { get { return postStatus; } set { postStatus = value; } }
        public UInt32 ErrorStatus { get { return errorStatus; } set { errorStatus = value; } }
        /// <summary>
        /// Trxs and Implants return the stored arrays themselves, not copies, so element changes
        /// made through them alter this message.
        /// </summary>
        public UInt32[] Trxs { get { return trxs; } set { trxs = value; } }
        public UInt16 ImplantCount { get { return implantCount; } set { implantCount = value; } }
        public UInt32[] Implants { get { return implants; } set { implants = value; } }
    }
    #endregion

    #endregion


    #region "US-NG Do Not Use"

    #region "UART CLC Implant Status Command/Response Message"

    #region #define CLCCMD_GET_IMPLANT_STATUS       0x0003

    /// <summary>
    /// Command id 3. Like command 2, it has a single error_reset byte that defaults to 0.
    /// </summary>
    [MxMessageDescription(MxMessageTypes.Cmd, MxMessageSets.TruSenseNextGen, 3,
        @"CLCCMD_GET_IMPLANT_STATUS - query.  The CLC Implant Status request command will trigger the MCP to issue an Implant Status response packet as described in section 7.2.4.  No payload.", 2)]
    public class NgCmdGetImplantStatus : MxCommandMessage
    {
        byte error_reset;
        public NgCmdGetImplantStatus()
            : base(3)
        { }

        public NgCmdGetImplantStatus(byte errorReset)
            : this()
        {
            this.error_reset = errorReset;
        }
        public byte ErrorReset { get { return error_reset; } set { error_reset = value; } }
    }
    #endregion

    #region // CLCCMD_GET_IMPLANT_STATUS

    /// <summary>
    /// Response to command 3, id 0x01000003, carrying implantCount followed by that many
    /// NgImplantStatus records.
    /// </summary>
    [MxMessageDescription(
        MxMessageTypes.Rsp, MxMessageSets.TruSenseNextGen, 0x01000003,
        @"CLCCMD_GET_IMPLANT_STATUS - response", 0)]
    public class NgRspGetImplantStatus : MxResponseMessage
    {
        UInt16 implantCount;

        NgImplantStatus[] implantStatusInfo = new NgImplantStatus[0];

        public NgRspGetImplantStatus()
            : base(0x01000003)
        {
        }

        /// <summary>
        /// Clones implantStatusInfo, which must be non-null. NgImplantStatus is a struct, so the
        /// clone holds its own copy of each record. implantCount is kept separately from the array
        /// length.
        /// </summary>
        public NgRspGetImplantStatus(UInt16 implantCount, NgImplantStatus[] implantStatusInfo)
            : this()
        {
            this.implantCount = implantCount;
            this.implantStatusInfo = (NgImplantStatus[])implantStatusInfo.Clone();
        }

        /// <summary>
        /// Follows the same steps as NgRspGetMatrixDynamicStatus.ToObject: set the cursor, read the
        /// header, read the count, size the array from it, read the records, then return the cursor
        /// through startIndex.
        /// </summary>
        public override void ToObject(ByteVector bv, ref int startIndex)
        {
            bv.Cursor = startIndex;

            this.ReadHeader(bv, ref startIndex);

            bv.Read(ref implantCount);

            // Must come after the count is read, so that a received implantCount of 2 produces a
            // 2-element array before the records are read.
            this.implantStatusInfo = new NgImplantStatus[implantCount];

            bv.Read(ref implantStatusInfo);

            startIndex = bv.Cursor;
        }


        public UInt16 ImplantCount { get { return implantCount; } set { implantCount = value; } }
        
        public NgImplantStatus[] ImplantStatusInfo { get { return implantStatusInfo; } set { implantStatusInfo = value; } }
    }
    #endregion

    #endregion

    #region "UART CLC Command/Response Message"

    #region #define CLCCMD_SET_RF_FREQUENCY         0x0022
    /// <summary>
    /// Command 34 (0x22). Its MillisecondsTimeout override lengthens the wait for some values of
    /// deviceSelection.
    /// </summary>
    [MxMessageDescription(MxMessageTypes.Cmd, MxMessageSets.TruSenseNextGen, 34,
        @"The CLCCMD_SET_RF_FREQUENCY command  is used to change the frequency used by the CLC, transcievers attached to the CLC and/or implants associated with a CLC.  The frequency setting is stored in non-volatile memory in the CLC and in the implants so that once changed the devices will remain at this frequency until set to another frequency. On initial out of the box power-up the CLC will be defaulted to US-B1 or EU-B2 (depending on model number).", 3)]
    public class NgCmdClcSetRfFrequency : MxCommandMessage
    {
        byte deviceSelection;

        UInt32 deviceId;

        byte operatingFrequency; // Matches value stored in EEPROM

        public NgCmdClcSetRfFrequency()
            : base(34)
        { }

        public NgCmdClcSetRfFrequency(byte deviceSelection, UInt32 deviceId, byte operatingFrequency)
            : this()
        {
            this.deviceSelection = deviceSelection;
            this.deviceId = deviceId;
            this.operatingFrequency = operatingFrequency;
        }

        /// <summary>
        /// Chooses the timeout from deviceSelection. Any value above 0x02 gives a fixed 45000 ms,
        /// while 0, 1 or 2 fall back to the base class timeout. For example, deviceSelection 3
        /// waits 45000 ms, and 2 uses whatever MxCommandMessage returns.
        /// </summary>
        public override long MillisecondsTimeout()
        {
            if (deviceSelection > 0x02) return (45000L);
            return base.MillisecondsTimeout();
        }

        public byte DeviceSelection { get { return deviceSelection; } set { deviceSelection = value; } }
        public UInt32 DeviceId { get { return deviceId; } set { deviceId = value; } }
        public byte OperatingFrequency { get { return operatingFrequency; } set { operatingFrequency = value; } }
    }
    #endregion

    #region // CLCCMD_SET_RF_FREQUENCY = //0x0022 Response
    /// <summary>
    /// Response id 0x01000022 is 0x01000000 plus 34; the class has no payload fields, only the id.
    /// </summary>
    [MxMessageDescription(MxMessageTypes.Rsp, MxMessageSets.TruSenseNextGen, 0x01000022,
        @"CLCCMD_SET_RF_FREQUENCY - response. No payload.", 0)]
    public class NgRspClcSetRfFrequency : MxResponseMessage
    {
        public NgRspClcSetRfFrequency() : base(0x01000022) { }
    }
    #endregion

    #region #define CLCCMD_SET_CLC_RF_MODE          0x0023
    /// <summary>
    /// Command 35 (0x23), holding an RF mode byte and two 32-bit values that are set together by
    /// the three-argument constructor.
    /// </summary>
    [MxMessageDescription(MxMessageTypes.Cmd, MxMessageSets.TruSenseNextGen, 35,
        @"CLCCMD_SET_CLC_RF_MODE - command.  This command will control the RF mode of the CLC. When RF is disabled, the CLC will stop broadcasting RF communication. This command does not affect the state of implants that might be actively on the system.  This setting from this command is stored (non-volatile) in the CLC.  Status of this setting may be queried using the dynamic status command.", 5)]
    public class NgCmdSetClcRfMode : MxCommandMessage
    {
        byte rfMode;
        UInt32 implantId;
        UInt32 unused;

        public NgCmdSetClcRfMode() : base(35) { }
        public NgCmdSetClcRfMode( byte rfMode, UInt32 implantId, UInt32 unused)
            : this()
        {
            this.rfMode = rfMode;
            this.implantId = implantId;
            this.unused = unused;
        }
        public byte RfMode { get { return rfMode; } set { rfMode = value; } }
        public UInt32 ImplantId { get { return implantId; } set { implantId = value; } }
        public UInt32 Unused { get { return unused; } set { unused = value; } }
    }
    #endregion

    #region // CLCCMD_SET_CLC_RF_MODE = //0x0023 Response
    [MxMessageDescription(MxMessageTypes.Rsp, MxMessageSets.TruSenseNextGen, 0x01000023,
    @"CLCCMD_SET_CLC_RF_MODE - response. No payload.", 0)]
    public class NgRspSetClcRfMode : MxResponseMessage
    {
        public NgRspSetClcRfMode() : base(0x01000023) { }
    }
    #endregion

    #region #define CLCCMD_SET_SENSOR_DATA_PROCESSING 0x0025
    /// <summary>
    /// Command 37 (0x25). By default it describes 12 channels: channelCount is 12, channels holds
    /// 12 default-valued elements, and outputDataFormat is 0x02.
    /// </summary>
    [MxMessageDescription(MxMessageTypes.Cmd, MxMessageSets.TruSenseNextGen, 37,
        @"CLCCMD_SET_SENSOR_DATA_PROCESSING - command. This command is used control processing of implant sensor data as the data passes through the CLC.  This command does not initiate sampling.", 60)]
    public class NgCmdSetSensorDataProcessing : MxCommandMessage
    {
        UInt32 implantId;
        byte outputDataFormat = 0x02;
        UInt16 channelCount = 12;
        /// <summary>
        /// The preset array length matches the default channelCount of 12. The full constructor
        /// replaces the count and the array independently, so after it runs the two need not agree.
        /// </summary>
        NgChannelDetailedInformation[] channels = new NgChannelDetailedInformation[12];

        public NgCmdSetSensorDataProcessing() : base(37) 
        {
        }

        /// <summary>
        /// Chains to this() first, so the 12-element default array is built and then replaced by a
        /// clone of the caller's array, which must be non-null.
        /// </summary>
        public NgCmdSetSensorDataProcessing(UInt32 implantId, byte outputDataFormat, UInt16 channelCount, NgChannelDetailedInformation[] channels)
            : this()
        {
            this.implantId = implantId;
            this.outputDataFormat = outputDataFormat;
            this.channelCount = channelCount;
            this.channels = (NgChannelDetailedInformation[])channels.Clone();
        }

        public UInt32 ImplantId { get { return implantId; } set { implantId = value; } }
        public byte OutputDataFormat { get { return outputDataFormat; } set { outputDataFormat = value; } }
        public UInt16 ChannelCount { get { return channelCount; } set { channelCount = value; } }
        public NgChannelDetailedInformation[] Channels { get { return channels; } set { channels = value; } }
    }
    #endregion
    #region // CLCCMD_SET_SENSOR_DATA_PROCESSING = //0x0025 Response
    /// <summary>
    /// Response id 0x01000025, which is 0x01000000 plus 37, with no payload fields.
    /// </summary>
    [MxMessageDescription(MxMessageTypes.Rsp, MxMessageSets.TruSenseNextGen, 0x01000025,
        @"CLCCMD_SET_SENSOR_DATA_PROCESSING - response. No payload.",0)]
    public class NgRspSetSensorDataProcessing : MxResponseMessage
    {
        public NgRspSetSensorDataProcessing() : base( 0x01000025 ) { }
    }
    #endregion

    #region #define CLCCMD_GET_SENSOR_DATA_PROCESSING 0x0026

    /// <summary>
    /// Command 38 (0x26), whose only field implantId is left at 0 by the parameterless constructor
    /// and set by the one-argument constructor.
    /// </summary>
    [MxMessageDescription(MxMessageTypes.Cmd, MxMessageSets.TruSenseNextGen, 38,
        @"CLCCMD_GET_SENSOR_DATA_PROCESSING - command. This command requests the CLC settings for the sensor data processing.", 10)]
    public class NgCmdGetSensorDataProcessing : MxCommandMessage
    {

        UInt32 implantId;

        public NgCmdGetSensorDataProcessing()
            : base(38)
        {
        }

        public NgCmdGetSensorDataProcessing(UInt32 implantId)
            : this()
        {
            this.implantId = implantId;
        }

        public UInt32 ImplantId { get { return implantId; } set { implantId = value; } }
    }
    #endregion

    #endregion

    #endregion
}
