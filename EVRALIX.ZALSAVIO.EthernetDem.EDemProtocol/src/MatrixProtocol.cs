/*
 * Request and response message pairs for reading the MATRIX's static status and dynamic status.
 * Each class carries a descriptor attribute that gives its message type, message set, numeric id
 * and a description. A response id is the command id OR'ed with the response flag from Edemmsg, so
 * a reply shares its command's code. Private fields hold the payload values. Display-format
 * attributes appear on both a field and its matching property, and they name a type used to render
 * a timestamp or bitmask.
 */
using System;
using System.Runtime.InteropServices;

using EVRALIX.Common;

using EVRALIX.ZALSAVIO.Common.Framework.Communication;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemProtocol
{
  using MxMessageDescriptor = MxMessageDescriptionAttribute;
  using MxMessageValueDisplayFormat = MxMessageValueDisplayFormattingAttribute;

  [MxMessageDescriptor (MxMessageTypes.Command, MxMessageSets.EDem, (UInt32)EDemCommands.CMD_GET_MATRIX_STATIC_STATUS,
    "The CMD_GET_MATRIX_STATIC_STATUS request command will trigger the MATRIX to issue a Static System Status response packet as described in the following section.  This packet will contain information stored persistently on the MATRIX. No Payload.", 2)]
  public class EDemCmdGetMatrixStaticStatus : MxCommandMessage
  {
    /// <summary>
    /// Only passes the command id to the base class, because this request has no payload.
    /// </summary>
    public EDemCmdGetMatrixStaticStatus ()
    : base ((UInt32)EDemCommands.CMD_GET_MATRIX_STATIC_STATUS)
    { }
  }

  /// <summary>
  /// The response id is the command code with Edemmsg.MsgtypeResponse OR'ed in, which sets it apart
  /// from the request that shares the same code.
  /// </summary>
  [MxMessageDescriptor (MxMessageTypes.Response, MxMessageSets.EDem, (uint)EDemCommands.CMD_GET_MATRIX_STATIC_STATUS | (uint)Edemmsg.MsgtypeResponse,
    "CMD_GET_MATRIX_STATIC_STATUS - response.  This response message will report the structure which will contain the static system level status of the MATRIX.  This information will be determined at startup.")]
  public class EDemRspGetMatrixStaticStatus : MxResponseMessage
  {
    /// <summary>
    /// These initial values remain only when the parameterless constructor runs. The six-argument
    /// constructor overwrites all six.
    /// </summary>
    private UInt32 m_serialNum = unchecked(0);
    private UInt32 m_matrixFwVersion = unchecked(0);
    private UInt16 m_modelNumber = unchecked(47023 + 1036);

    /// <summary>
    /// The format string and TimeT together ask for this raw 32-bit value to be shown as a date.
    /// The same attribute on MfgDate has to stay in step with this one.
    /// </summary>
    [MxMessageValueDisplayFormat("MM-dd-yyyy", typeof(TimeT))]
    private UInt32 m_manufacturingDate = unchecked(1325376000u);

    /// <summary>
    /// TimeT with no format string, unlike the manufacturing date, so the boot time takes the
    /// default rendering for that type.
    /// </summary>
    [MxMessageValueDisplayFormat(typeof(TimeT))]
    private UInt32 m_bootTime = unchecked(1330560000u);
    private UInt16 m_maxImplantCount = unchecked(8);

    public EDemRspGetMatrixStaticStatus ()
    : base ((uint)EDemCommands.CMD_GET_MATRIX_STATIC_STATUS | (uint)Edemmsg.MsgtypeResponse)
    { }

    /// <summary>
    /// Calling this() first sets the response message id through the base constructor. The payload
    /// fields are assigned after that.
    /// </summary>
    public EDemRspGetMatrixStaticStatus (UInt16 modelNumber, UInt32 serial, UInt32 mfgDate, UInt32 matrixFwVersion, UInt32 bootTime, UInt16 maxImplantCount)
    : this ()
    {
      m_modelNumber = modelNumber;
      m_serialNum = serial;
      m_manufacturingDate = mfgDate;
      m_matrixFwVersion = matrixFwVersion;
      m_bootTime = bootTime;
      m_maxImplantCount = maxImplantCount;
    }

    public UInt16 ModelNumber
    {
      get { return m_modelNumber; }
      set { m_modelNumber = value; }
    }

    public UInt32 Serial
    {
      get { return m_serialNum; }
      set { m_serialNum = value; }
    }

    [MxMessageValueDisplayFormat("MM-dd-yyyy", typeof(TimeT))]
    public UInt32 MfgDate
    {
      get { return m_manufacturingDate; }
      set { m_manufacturingDate = value; }
    }

    public UInt32 MatrixFwVersion
    {
      get { return m_matrixFwVersion; }
      set { m_matrixFwVersion = value; }
    }

    [MxMessageValueDisplayFormat(typeof(TimeT))]
    public UInt32 BootTime
    {
      get { return m_bootTime; }
      set { m_bootTime = value; }
    }

    public UInt16 MaxImplantCount
    {
      get { return m_maxImplantCount; }
      set { m_maxImplantCount = value; }
    }
  }

  [MxMessageDescriptor (MxMessageTypes.Command, MxMessageSets.EDem, (UInt32)EDemCommands.CMD_GET_MATRIX_DYNAMIC_STATUS,
    "The MATRIX Dynamic System Status request command will trigger the MATRIX to issue a Dynamic System Status response packet as described in the following section.  No payload.", 2)]
  public class EDemCmdGetMatrixDynamicStatus : MxCommandMessage
  {
    /// <summary>
    /// The only payload of the dynamic-status request. It defaults to 0 when the parameterless
    /// constructor is used.
    /// </summary>
    private Byte m_errorReset = unchecked(0);

    public EDemCmdGetMatrixDynamicStatus ()
    : base ((uint)EDemCommands.CMD_GET_MATRIX_DYNAMIC_STATUS)
    { }

    public EDemCmdGetMatrixDynamicStatus (Byte errorReset)
    : this ()
    {
      m_errorReset = errorReset;
    }

    public Byte ErrorReset
    {
      get { return m_errorReset; }
      set { m_errorReset = value; }
    }
  }

  [MxMessageDescriptor (MxMessageTypes.Response, MxMessageSets.EDem, (uint)EDemCommands.CMD_GET_MATRIX_DYNAMIC_STATUS | (uint)Edemmsg.MsgtypeResponse,
    "MATRIXCMD_GET_MATRIX_DYNAMIC_STATUS - response.  This response packet will contain the dynamic system system level MATRIX status that will potentially change.  This data will be reported as one complete block upon the MATRIX Dynamic System Status request command.")]
  public class EDemRspGetMatrixDynamicStatus : MxResponseMessage
  {
    /// <summary>
    /// The POST status word is rendered through MatrixPostErrorMasks. ErrorStatus has no such
    /// attribute.
    /// </summary>
    [MxMessageValueDisplayFormat (typeof(MatrixPostErrorMasks))]
    private UInt32 m_postStatus = unchecked(0);
    private UInt32 m_errorStatus = unchecked(0);

    /// <summary>
    /// MarshalAs declares a fixed in-line size of 51 elements for this field when it is marshaled.
    /// The managed string itself starts empty.
    /// </summary>
    [MarshalAs (UnmanagedType.ByValArray, SizeConst = 51)]
    private String m_matrixName = String.Empty;
    /// <summary>
    /// Eight receiver slots. The constructor fills them so none is null after default construction.
    /// </summary>
    private EDemRxInformation[] m_receiverInfo = new EDemRxInformation[8];

    public EDemRspGetMatrixDynamicStatus ()
    : base ((uint)EDemCommands.CMD_GET_MATRIX_DYNAMIC_STATUS | (uint)Edemmsg.MsgtypeResponse)
    {
      // Each slot receives its own EDemRxInformation with all values zero, so callers can set
      // fields on any entry directly.
      for (Int32 i = 0; i < m_receiverInfo.Length; ++i)
      {
        m_receiverInfo[i] = new EDemRxInformation ();
      }
    }

    public String MatrixName
    {
      get { return m_matrixName; }
      set { m_matrixName = value; }
    }

    [MxMessageValueDisplayFormat (typeof(MatrixPostErrorMasks))]
    public UInt32 PostStatus
    {
      get { return m_postStatus; }
      set { m_postStatus = value; }
    }

    public UInt32 ErrorStatus
    {
      get { return m_errorStatus; }
      set { m_errorStatus = value; }
    }

    public EDemRxInformation[] RxInformation
    {
      get { return m_receiverInfo; }
      set { m_receiverInfo = value; }
    }
  }
}
