/*
 * Command and response pair that starts or stops sampling. The command carries a 64-bit implant
 * id, a mode byte, a start time and a sampling duration. Its descriptor text says an implant id of
 * zero addresses all implants. The mode byte is rendered through ImplantSamplingMode and the start
 * time through TimeT. The duration has no display attribute. The response has no payload, and its
 * id is the command code OR'ed with the response flag.
 */
using System;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemProtocol
{
  using MxMessageDescriptor = MxMessageDescriptionAttribute;
  using MxMessageValueDisplayFormat = MxMessageValueDisplayFormattingAttribute;

  [MxMessageDescriptor (MxMessageTypes.Command, MxMessageSets.EDem, (uint)EDemCommands.CMD_SET_SAMPLING_MODE,
    "The EDEM_SET_SAMPLING_MODE command will trigger the eDEM to start/stop sampling data from a specific or all implants if the Implant ID is set to zero.", 15)]
  public class EDemCmdSetSamplingmode : MxCommandMessage
  {
    /// <summary>
    /// A 64-bit id, the same width as EDemImplantConfig.ImplantId. The default of 0 is the
    /// all-implants value named in the descriptor text.
    /// </summary>
    private ulong m_implantId = unchecked(0);

    [MxMessageValueDisplayFormat (typeof(ImplantSamplingMode))]
    private Byte m_mode = unchecked(0);

    [MxMessageValueDisplayFormat (typeof(TimeT))]
    private UInt32 m_startTime = unchecked(0);
    /// <summary>
    /// This has no display attribute, unlike the start time above it.
    /// </summary>
    private UInt32 m_samplingDuration = unchecked(0);

    public EDemCmdSetSamplingmode ()
    : base ((uint)EDemCommands.CMD_SET_SAMPLING_MODE)
    { }

    /// <summary>
    /// The uint parameters are the same type as the UInt32 fields. Chaining to this() sets the
    /// command id before the payload is assigned.
    /// </summary>
    public EDemCmdSetSamplingmode (ulong implantId, Byte mode, uint startTime, uint samplingDuration)
    : this ()
    {
      m_implantId = implantId;
      m_mode = mode;
      m_startTime = startTime;
      m_samplingDuration = samplingDuration;
    }

    public ulong ImplantId
    {
      get { return m_implantId; }
      set { m_implantId = value; }
    }

    [MxMessageValueDisplayFormat (typeof(ImplantSamplingMode))]
    public Byte Mode
    {
      get { return m_mode; }
      set { m_mode = value; }
    }

    [MxMessageValueDisplayFormat (typeof(TimeT))]
    public UInt32 StartTime
    {
      get { return m_startTime; }
      set { m_startTime = value; }
    }

    public UInt32 SamplingDuration
    {
      get { return m_samplingDuration; }
      set { m_samplingDuration = value; }
    }
  }

  [MxMessageDescriptor (MxMessageTypes.Response, MxMessageSets.EDem, (uint)EDemCommands.CMD_SET_SAMPLING_MODE | (uint)Edemmsg.MsgtypeResponse,
    "SET_SAMPLING_MODE - response. No payload.")]
  public class EDemRspSetSamplingmode : MxResponseMessage
  {
    /// <summary>
    /// An empty payload, so only the response id is passed to the base class.
    /// </summary>
    public EDemRspSetSamplingmode ()
    : base ((uint)EDemCommands.CMD_SET_SAMPLING_MODE | (uint)Edemmsg.MsgtypeResponse)
    {}
  }
}
