/*
 * Holds the query for an implant's information and the response that carries it. The query carries
 * only an implant id, while the response carries the id, model, dates, assembly and firmware
 * revisions, reset count, a POST code, clock frequency and per-channel hardware details. Both
 * types set their opcode through their parameterless constructor, which the other constructors
 * chain to before storing arguments. The response's field initializers give it a populated
 * default: twelve channel slots, a channel count of twelve, and preset model, dates, reset count
 * and clock values.
 */
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;

namespace EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol
{
    [MxMessageDescription(MxMessageTypes.Query, MxMessageSets.Clc, (uint) TsOpCodes.NgCmdGetimplantinformation,
        "CLCCMD_GET_IMPLANT_INFORMATION - query.  This command is used to get detailed information about the implant" +
        " and the implant’s sensor capabilities. This information includes: serial number, model number, manufacturing" +
        " date, and sensor configuration",
        2)]
    public class NgCmdGetImplantInformation : MxCommandMessage
    {
        #region Constructors

        public NgCmdGetImplantInformation() : base((uint) TsOpCodes.NgCmdGetimplantinformation)
        {
        }

        /// <summary>
        /// Chains to the parameterless constructor so the query opcode is set before the implant id
        /// is stored.
        /// </summary>
        public NgCmdGetImplantInformation(uint implantId) : this()
        {
            _implantId = implantId;
        }

        #endregion

        #region Properties

        public uint ImplantId {
            get { return _implantId; }
            set { _implantId = value; }
        }

        #endregion

        #region Fields

        private uint _implantId;


        #endregion Fields
    }


    [MxMessageDescription(MxMessageTypes.Response, MxMessageSets.Clc, (uint) TsOpCodes.NgRspCmdgetimplantinformation,
        "CLCCMD_GET_IMPLANT_INFORMATION - response.  This response contains the implant’s settings.  This command " +
        "will be used for determining how the implant is configured with how many sensor channels are available and" +
        " channel hardware sampling.",
        0)]
    public class NgRspGetImplantInformation : MxResponseMessage
    {
        #region Constructors

        public NgRspGetImplantInformation() : base((uint) TsOpCodes.NgRspCmdgetimplantinformation)
        {
        }

        /// <summary>
        /// Every argument is stored as given; channelCount and channelDetails are kept separately,
        /// with no check that the count matches the array length.
        /// </summary>
        public NgRspGetImplantInformation(
            uint implantId,
            ushort model,
            uint mfgDate,
            uint activationDate,
            ushort assemblyRev,
            uint firmwareVersion,
            byte resetCount,
            ushort implantPost,
            uint clockFrequency,
            ushort channelCount,
            NgChannelHwInformation[] channelDetails) : this()
        {

            _implantId = implantId;
            _model = model;
            _mfgDate = mfgDate;
            _activationDate = activationDate;
            _assemblyRev = assemblyRev;
            _firmwareVersion = firmwareVersion;
            _resetCount = resetCount;
            _implantPost = implantPost;
            _clockFrequency = clockFrequency;
            _channelCount = channelCount;
            // Clone makes a shallow copy, so later changes to the caller's array slots don't reach
            // this response, though elements are shared if NgChannelHwInformation is a reference
            // type; a null channelDetails throws NullReferenceException.
            _channelDetails = (NgChannelHwInformation[])channelDetails.Clone();;
        }

        #endregion

        #region Properties

        public uint ImplantId {
            get { return _implantId; }
            set { _implantId = value; }
        }

        public ushort Model {
            get { return _model; }
            set { _model = value; }
        }

        /// <summary>
        /// The value stays a raw uint; the attribute only asks for it to be shown as a
        /// month-day-year date through TimeT.
        /// </summary>
        [MxMessageValueDisplayFormatting("MM-dd-yyyy", typeof(TimeT))]
        public uint MfgDate {
            get { return _mfgDate; }
            set { _mfgDate = value; }
        }

        [MxMessageValueDisplayFormatting("MM-dd-yyyy", typeof(TimeT))]
        public uint ActivationDate {
            get { return _activationDate; }
            set { _activationDate = value; }
        }

        //For now we won't limit implants to a preset version count so will leave at ushort.
        public ushort AssemblyRev {
            get { return _assemblyRev; }
            set { _assemblyRev = value; }
        }

        public uint FirmwareVersion {
            get { return _firmwareVersion; }
            set { _firmwareVersion = value; }
        }

        public byte ResetCount {
            get { return _resetCount; }
            set { _resetCount = value; }
        }

        /// <summary>
        /// The stored value is the raw ushort; only its display is mapped through
        /// ImplantPostErrorCodes.
        /// </summary>
        [MxMessageValueDisplayFormatting(typeof(ImplantPostErrorCodes))]
        public ushort ImplantPost {
            get { return _implantPost; }
            set { _implantPost = value; }
        }

        public uint ClockFrequency {
            get { return _clockFrequency; }
            set { _clockFrequency = value; }
        }

        public ushort ChannelCount {
            get { return _channelCount; }
            set { _channelCount = value; }
        }

        /// <summary>
        /// Unlike the constructor, this setter keeps the caller's array reference without copying
        /// it.
        /// </summary>
        public NgChannelHwInformation[] ChannelDetails {
            get { return _channelDetails; }
            set { _channelDetails = value; }
        }

        #endregion

        #region Fields

        private uint _implantId;

        private ushort _assemblyRev;

        private uint _firmwareVersion;

        [MxMessageValueDisplayFormatting(typeof(ImplantPostErrorCodes))]
        private ushort _implantPost;

        /// <summary>
        /// The field defaults from here on give a response built with the parameterless constructor
        /// fixed sample values; the activation date is a raw uint that only display formatting
        /// interprets.
        /// </summary>
        [MxMessageValueDisplayFormatting("MM-dd-yyyy", typeof(TimeT))]
        private uint _activationDate = 1330560000;

        private ushort _model = 51473;

        [MxMessageValueDisplayFormatting("MM-dd-yyyy", typeof(TimeT))]
        private uint _mfgDate = 1325376000; //Jan 1, 2012

        private byte _resetCount = 1;

        private uint _clockFrequency = 32768;

        /// <summary>
        /// Twelve slots that start at the element type's default value, matching the default
        /// _channelCount of 12, so a change to one default needs the same change to the other.
        /// </summary>
        private NgChannelHwInformation[] _channelDetails = new NgChannelHwInformation[12];

        private ushort _channelCount = 12;

        #endregion Fields
    }
}
