/*
 * Command and response pair for the implant-configuration message. The command always carries an
 * array of implant configurations. Its constructor creates eight default entries, so every slot
 * exists even before any values are set. The response has no payload and is identified by the
 * command code OR'ed with the response flag.
 */
using EVRALIX.ZALSAVIO.Common.Framework.Communication;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemProtocol
{
  using MxMessageDescriptor = MxMessageDescriptionAttribute;
  using MxMessageValueDisplayFormat = MxMessageValueDisplayFormattingAttribute;

  [MxMessageDescriptor (MxMessageTypes.Command, MxMessageSets.EDem, (uint)EDemCommands.CMD_IMPLANT_CONFIGURATIONS,
    "This command will configure the all the implants in preparation for sampling, and to associate an implant with one or more (DRA) receivers.  This command will replace all prior implant configurations.", 15)]
  public class EDemCmdImplantConfigurations : MxCommandMessage
  {
    /// <summary>
    /// Eight slots, one EDemImplantConfig each. The setter can swap in an array of any length.
    /// </summary>
    private EDemImplantConfig[] m_configurationList = new EDemImplantConfig[8];

    public EDemCmdImplantConfigurations ()
    : base ((uint)EDemCommands.CMD_IMPLANT_CONFIGURATIONS)
    { 
      // Filling every slot up front means callers can write ImplantConfigList[i].ImplantId without
      // creating entries first.
      for (int i = 0; i < m_configurationList.Length; ++i)
      {
        m_configurationList[i] = new EDemImplantConfig ();
      }
    }

    public EDemImplantConfig[] ImplantConfigList
    {
      get { return m_configurationList; }
      set { m_configurationList = value; }
    }
  }

  [MxMessageDescriptor (MxMessageTypes.Response, MxMessageSets.EDem, (uint)EDemCommands.CMD_IMPLANT_CONFIGURATIONS | (uint)Edemmsg.MsgtypeResponse,
    "IMPLANT_CONFIGURATIONS - response. No payload.")]
  public class EDemRspImplantConfigurations : MxResponseMessage
  {
    public EDemRspImplantConfigurations ()
    : base ((uint)EDemCommands.CMD_IMPLANT_CONFIGURATIONS | (uint)Edemmsg.MsgtypeResponse)
    {}
  }
}
