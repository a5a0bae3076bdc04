/*
 * Defines the query for an implant's RF power level and its response. The query carries only the
 * implant id; the response carries that id with a one-byte power level. Each type sets its opcode
 * in its parameterless constructor, and the argument-taking constructors chain to it before
 * storing their values.
 */
using EVRALIX.ZALSAVIO.Common.Framework.Communication;

namespace EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol
{
    [MxMessageDescription(MxMessageTypes.Query, MxMessageSets.Clc, (uint) TsOpCodes.NgCmdGetimplantrfpowerlevel,
        "CLCCMD_GET_IMPLANT_RF_POWER_LEVEL - command", 15)]
    public class NgCmdGetImplantRfPowerLevel : MxCommandMessage
    {
        #region Constructors

        public NgCmdGetImplantRfPowerLevel()
            : base((uint) TsOpCodes.NgCmdGetimplantrfpowerlevel)
        {
        }

        /// <summary>
        /// Chaining to this() sets the query opcode before the id is stored.
        /// </summary>
        public NgCmdGetImplantRfPowerLevel(uint implantId) : this()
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

    [MxMessageDescription(MxMessageTypes.Response, MxMessageSets.Clc, (uint) TsOpCodes.NgRspCmdgetimplantrfpowerlevel,
        "CLCCMD_GET_IMPLANT_RF_POWER_LEVEL - response.", 0)]
    public class NgRspGetImplantRfPowerLevel : MxResponseMessage
    {
        #region Constructors

        public NgRspGetImplantRfPowerLevel()
            : base((uint) TsOpCodes.NgRspCmdgetimplantrfpowerlevel)
        {
        }

        /// <summary>
        /// Arguments are stored as given; powerLevel isn't range-checked, so any byte from 0 to 255
        /// is accepted.
        /// </summary>
        public NgRspGetImplantRfPowerLevel(
            uint implantId,
            byte powerLevel) : this()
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

        private byte _powerLevel = 8;  // 8 is the default

        #endregion Fields
    }
}
