/*
 * Defines the response that carries a transceiver's settings: model, serial number, manufacturing
 * date, assembly, boot and firmware revisions, operating mode, a POST status byte and RF mode. The
 * constructor stores each argument unchanged, and the property setters let fields be replaced one
 * at a time. Fields without initializers start at zero, while model, manufacturing date and
 * operating mode have preset defaults.
 */
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.Common;

namespace EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol
{
    [MxMessageDescription(MxMessageTypes.Response, MxMessageSets.Clc, (uint) TsOpCodes.NgRspCmdgettrxinformation,
        "CLCCMD_GET_TRX_INFORMATION - response.  This response contains the transceiver settings, as defined in the TRX " +
        "command TRX_CMD_READCFG, in document 005662-001.",
        0)]
    public class NgRspGetTrxInformation : MxResponseMessage
    {
        #region Constructors

        public NgRspGetTrxInformation() : base((uint) TsOpCodes.NgRspCmdgettrxinformation)
        {
        }

        /// <summary>
        /// Arguments are matched by position and their order differs from the field declarations,
        /// so callers must pass model before serialNumber and give mfgDate as a ushort.
        /// </summary>
        public NgRspGetTrxInformation(
            ushort model,
            uint serialNumber,
            ushort mfgDate,
            ushort assemblyRev,
            uint bootRev,
            uint firmwareRev,
            byte operatingMode,
            byte postStatus,
            byte rfMode) : this()
        {

            _model = model;
            _serialNumber = serialNumber;
            _mfgDate = mfgDate;
            _assemblyRev = assemblyRev;
            _bootRev = bootRev;
            _firmwareRev = firmwareRev;
            _operatingMode = operatingMode;
            _postStatus = postStatus;
            _rfMode = rfMode;
        }

        #endregion

        #region Properties

        public ushort Model
        {
            get { return _model; }
            set { _model = value; }
        }

        public uint SerialNumber
        {
            get { return _serialNumber; }
            set { _serialNumber = value; }
        }

        /// <summary>
        /// Unlike the implant response's uint dates, this date is a ushort that is still routed to
        /// TimeT for month-day-year display; the stored value itself is never converted.
        /// </summary>
        [MxMessageValueDisplayFormatting("MM-dd-yyyy", typeof(TimeT))]
        public ushort MfgDate
        {
            get { return _mfgDate; }
            set { _mfgDate = value; }
        }

        public ushort AssemblyRev
        {
            get { return _assemblyRev; }
            set { _assemblyRev = value; }
        }

        public uint BootRev
        {
            get { return _bootRev; }
            set { _bootRev = value; }
        }

        public uint FirmwareRev
        {
            get { return _firmwareRev; }
            set { _firmwareRev = value; }
        }

        public byte OperatingMode
        {
            get { return _operatingMode; }
            set { _operatingMode = value; }
        }

        /// <summary>
        /// The stored value is the raw byte; only its display goes through TrxPostErrorMasks.
        /// </summary>
        [MxMessageValueDisplayFormatting(typeof(TrxPostErrorMasks))]
        public byte PostStatus
        {
            get { return _postStatus; }
            set { _postStatus = value; }
        }

        public byte RfMode
        {
            get { return _rfMode; }
            set { _rfMode = value; }
        }

        #endregion

        #region Fields

        private uint _serialNumber;

        private ushort _assemblyRev;

        private uint _bootRev;

        private uint _firmwareRev;

        [MxMessageValueDisplayFormatting(typeof(TrxPostErrorMasks))]
        private byte _postStatus;

        private byte _rfMode;

        /// <summary>
        /// The initialized fields from here on are defaults for a response built with the
        /// parameterless constructor; the values are raw and only display formatting interprets the
        /// date.
        /// </summary>
        private ushort _model   = 39169;

        [MxMessageValueDisplayFormatting("MM-dd-yyyy", typeof(TimeT))]
        private ushort _mfgDate = 1461;

        private byte _operatingMode = 2;

        #endregion Fields
    }
}
