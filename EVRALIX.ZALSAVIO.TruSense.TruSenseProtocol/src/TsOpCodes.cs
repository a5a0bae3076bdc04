namespace EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol
{
    /// <summary>
    /// Message ids of the CLC commands and their responses, taken from Trumsg: a command is its
    /// Trumsg number, its response the same number with MsgtypeResponse set.
    /// </summary>
    public enum TsOpCodes : uint
    {
        NgCmdGettrxinformation = Trumsg.GetTrxInformation,
        NgCmdSetimplantacceptlist = Trumsg.SetImplantAcceptList,
        NgCmdGetimplantacceptlist = Trumsg.GetImplantAcceptList,
        NgCmdGetimplantinformation = Trumsg.GetImplantInformation,
        NgCmdSetimplantactivation = Trumsg.SetImplantActivation,
        NgCmdSetimplantuserdata = Trumsg.SetImplantUserData,
        NgCmdGetimplantuserdata = Trumsg.GetImplantUserData,
        NgCmdSetimplantrfpowerlevel = Trumsg.SetImplantRfPowerLevel,
        NgCmdGetimplantrfpowerlevel = Trumsg.GetImplantRfPowerLevel,

        NgRspCmdgetsensordataprocessing = Trumsg.MsgtypeResponse | Trumsg.GetSensorDataProcessing,
        NgRspCmdgettrxinformation = Trumsg.MsgtypeResponse | Trumsg.GetTrxInformation,
        NgRspCmdsetimplantacceptlist = Trumsg.MsgtypeResponse | Trumsg.SetImplantAcceptList,
        NgRspCmdgetimplantacceptlist = Trumsg.MsgtypeResponse | Trumsg.GetImplantAcceptList,
        NgRspCmdgetimplantinformation = Trumsg.MsgtypeResponse | Trumsg.GetImplantInformation,
        NgRspCmdsetimplantactivation = Trumsg.MsgtypeResponse | Trumsg.SetImplantActivation,
        NgRspCmdsetimplantuserdata = Trumsg.MsgtypeResponse | Trumsg.SetImplantUserData,
        NgRspCmdgetimplantuserdata = Trumsg.MsgtypeResponse | Trumsg.GetImplantUserData,
        NgRspCmdsetimplantrfpowerlevel = Trumsg.MsgtypeResponse | Trumsg.SetImplantRfPowerLevel,
        NgRspCmdgetimplantrfpowerlevel = Trumsg.MsgtypeResponse | Trumsg.GetImplantRfPowerLevel
    }
}
