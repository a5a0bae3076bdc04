/*
 * Defines the empty response to the set-accept-list command; it carries no payload and only passes
 * its opcode to the base response class.
 */
using EVRALIX.ZALSAVIO.Common.Framework.Communication;

namespace EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol
{
    [MxMessageDescription(MxMessageTypes.Response, MxMessageSets.Clc, (uint) TsOpCodes.NgRspCmdsetimplantacceptlist,
        "CLCCMD_SET_IMPLANT_ACCEPT_LIST - response. No payload.", 0)]
    public class NgRspSetImplantAcceptList : MxResponseMessage
    {
        #region Constructors

        public NgRspSetImplantAcceptList() : base((uint) TsOpCodes.NgRspCmdsetimplantacceptlist)
        {
        }

        #endregion
    }
}
