using EVRALIX.ZALSAVIO.Common.Framework.Communication;

namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration
{
    /// <summary>
    /// Result codes DeviceConfigCommon hands back: 0 or a code of the Dacss range, so that
    /// ErrorMapBase.GetDescription describes it.
    /// </summary>
    public enum ErrorCodes
    {
        None = 0,
        DacssConnectFail = DacssCommStatusCodes.MatrixNotFoundOnNetwork,
        GeneralDacssRuntimeException = DacssCommStatusCodes.DacssGeneralProcessException,
        DacssCommFail = DacssEvtGeneralMessageCode.MatrixCommFail
    }
}
