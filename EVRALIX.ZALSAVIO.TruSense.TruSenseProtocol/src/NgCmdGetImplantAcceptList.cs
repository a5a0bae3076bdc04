/*
 * Defines the query that asks for the implant accept list; it has no fields of its own and only
 * passes its opcode to the base command class.
 */
using EVRALIX.ZALSAVIO.Common.Framework.Communication;

namespace EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol
{
    [MxMessageDescription(MxMessageTypes.Query, MxMessageSets.Clc, (uint) TsOpCodes.NgCmdGetimplantacceptlist,
        "CLCCMD_GET_IMPLANT_ACCEPT_LIST - command", 2)]
    public class NgCmdGetImplantAcceptList : MxCommandMessage
    {
        #region Constructors

        public NgCmdGetImplantAcceptList() : base((uint) TsOpCodes.NgCmdGetimplantacceptlist)
        {
        }

        #endregion
    }
}
