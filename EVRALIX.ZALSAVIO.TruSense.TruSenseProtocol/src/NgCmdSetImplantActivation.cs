/*
 * Defines the command that sets an implant's activation date and its empty response. The command
 * carries the implant id and the activation date as a raw uint, which is displayed as a
 * month-day-year date through TimeT. The response carries nothing beyond its opcode.
 */
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;

namespace EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol
{
    [MxMessageDescription(MxMessageTypes.Query, MxMessageSets.Clc, (uint) TsOpCodes.NgCmdSetimplantactivation,
        "CLCCMD_SET_IMPLANT_ACTIVATION - command", 10)]
    public class NgCmdSetImplantActivation : MxCommandMessage
    {
        #region Constructors

        public NgCmdSetImplantActivation() : base((uint) TsOpCodes.NgCmdSetimplantactivation)
        {
        }

        /// <summary>
        /// Both values are stored as given, with no check on the date; the parameterless
        /// constructor leaves them at zero.
        /// </summary>
        public NgCmdSetImplantActivation(uint implantId, uint activationDate) : this()
        {
            _implantId = implantId;
            _activationDate = activationDate;
        }

        #endregion

        #region Properties

        public uint ImplantId {
            get { return _implantId; }
            set { _implantId = value; }
        }

        [MxMessageValueDisplayFormatting("MM-dd-yyyy", typeof(TimeT))]
        public uint ActivationDate {
            get { return _activationDate; }
            set { _activationDate = value; }
        }

        #endregion

        #region Fields

        private uint _implantId;

        /// <summary>
        /// The backing field carries the same date display attribute as its property.
        /// </summary>
        [MxMessageValueDisplayFormatting("MM-dd-yyyy", typeof(TimeT))]
        private uint _activationDate;

        #endregion Fields
    }

    /// <summary>
    /// Has no fields, so receiving it conveys only its opcode.
    /// </summary>
    [MxMessageDescription(MxMessageTypes.Response, MxMessageSets.Clc, (uint) TsOpCodes.NgRspCmdsetimplantactivation,
        "CLCCMD_SET_IMPLANT_ACTIVATION - response. No payload.", 0)]
    public class NgRspSetImplantActivation : MxResponseMessage
    {
        #region Constructors

        public NgRspSetImplantActivation() : base((uint) TsOpCodes.NgRspCmdsetimplantactivation)
        {
        }

        #endregion
    }
}
