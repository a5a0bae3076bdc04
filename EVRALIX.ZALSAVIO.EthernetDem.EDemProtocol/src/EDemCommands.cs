using System;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemProtocol
{
    /// <summary>
    /// Command codes of the eDEM message set (the command members of Edemmsg); a response id is the code with
    /// 0x01000000 set.
    /// </summary>
    public enum EDemCommands : uint
    {
        CMD_IMPLANT_CONFIGURATIONS = Edemmsg.ImplantConfigurations,
        CMD_SET_SAMPLING_MODE = Edemmsg.SetSamplingMode,
        CMD_GET_MATRIX_STATIC_STATUS = Edemmsg.GetMatrixStaticStatus,
        CMD_GET_MATRIX_DYNAMIC_STATUS = Edemmsg.GetMatrixDynamicStatus,
    }
}
