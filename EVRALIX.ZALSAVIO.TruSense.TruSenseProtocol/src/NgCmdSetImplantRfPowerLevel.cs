/*
 * Defines the command that sets an implant's RF power level and its empty response. The command
 * carries the implant id and a one-byte level; built with the parameterless constructor its level
 * is zero, unlike the get response, whose level starts at 8.
 */
using EVRALIX.ZALSAVIO.Common.Framework.Communication;

namespace EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol
{
    [MxMessageDescription(MxMessageTypes.Query, MxMessageSets.Clc, (uint) TsOpCodes.NgCmdSetimplantrfpowerlevel,
        "CLCCMD_SET_IMPLANT_RF_POWER_LEVEL - command", 15)]
    public class NgCmdSetImplantRfPowerLevel : MxCommandMessage
    {
        #region Constructors

        public NgCmdSetImplantRfPowerLevel() : base((uint) TsOpCodes.NgCmdSetimplantrfpowerlevel)
        {
        }

        /// <summary>
        /// Any byte value is stored; the level isn't range-checked here.
        /// </summary>
        public NgCmdSetImplantRfPowerLevel(uint implantId, byte powerLevel) : this()
        {
            _implantId = implantId;
            _powerLevel = powerLevel;
        }

        #endregion

        #region Properties

        public uint ImplantId {
            get { return _implantId; }
            set { _implantId = value; }
        }

        public byte PowerLevel {
            get { return _powerLevel; }
            set { _powerLevel = value; }
        }

        #endregion

        #region Fields

        private uint _implantId;

        private byte _powerLevel;

        #endregion Fields
    }


    /// <summary>
    /// Has no fields beyond the opcode that its constructor passes to the base response class.
    /// </summary>
    [MxMessageDescription(MxMessageTypes.Response, MxMessageSets.Clc, (uint) TsOpCodes.NgRspCmdsetimplantrfpowerlevel,
        "CLCCMD_SET_IMPLANT_RF_POWER_LEVEL - response. No payload.", 0)]
    public class NgRspSetImplantRfPowerLevel : MxResponseMessage
    {
        #region Constructors

        public NgRspSetImplantRfPowerLevel() : base((uint) TsOpCodes.NgRspCmdsetimplantrfpowerlevel)
        {
        }

        #endregion
    }
}
