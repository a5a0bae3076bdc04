/*
 * Defines the Ng message set: five command messages, each carrying an implant id, their five
 * responses, and three event messages for RSSI statistics, DSP dropout counts and a general text
 * message. Each class passes its message code to its base constructor and is tagged with
 * MxMessageDescription giving type, set, code and a description. A response repeats its command's
 * code with 0x01 in the top byte, for example 0x5B and 0x0100005B, while the events use codes of
 * the form 0x03000Axx. Only the calibration-data response reads itself from a ByteVector here, by
 * overriding ToObject; the other classes are field holders with properties.
 */
using System;
using System.Runtime.InteropServices;

using EVRALIX.Common;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;

namespace EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol
{

	#region TruSense Protocol messages 

	/// <summary>
	/// The command code 0x5B is given twice, once in the attribute and once in the base constructor
	/// call, so both must change together or the two will disagree.
	/// </summary>
	[MxMessageDescription(MxMessageTypes.Command,MxMessageSets.Ng,0x5B,"CLCCMD_GET_IMPLANT_CALIBRATION_DATA - command",0x2D)]
	public class NgCmdGetImplantCalibrationData : MxCommandMessage
	{
		private UInt32 m_implantId;

		public NgCmdGetImplantCalibrationData() : 
			base(0x5B){}

		/// <summary>
		/// Chaining to this() runs the base constructor with the command code before the implant id
		/// is stored; every parameterised constructor in this file follows the same pattern.
		/// </summary>
		public NgCmdGetImplantCalibrationData(UInt32 implantId) : 
			this() 
		{
			m_implantId = implantId;
		}

		public UInt32 ImplantId
		{
			get { return m_implantId; } 
			set { m_implantId = value; }
		}
	}

	/// <summary>
	/// Pairs with NgCmdGetImplantCalibrationData through code 0x0100005B, which is the command code
	/// 0x5B with 0x01 in the top byte.
	/// </summary>
	[MxMessageDescription(MxMessageTypes.Response,MxMessageSets.Ng, 0x0100005B,"CLCCMD_GET_IMPLANT_CALIBRATION_DATA - response.",0)]
  public class NgRspGetImplantCalibrationData : MxResponseMessage
	{
		private UInt32 m_implantId;
		private byte m_status;
		private byte m_calibrationVersion;
		private UInt16 m_dataSize;
		/// <summary>
		/// Starts as an empty array, so a message built with the default constructor returns an
		/// empty array from CalibrationData rather than null.
		/// </summary>
		private byte[] m_calibrationData = new byte[0];

    public NgRspGetImplantCalibrationData() : 
			base(0x0100005B){}

		/// <summary>
		/// The array is cloned, so later changes to the caller's array do not reach the message; a
		/// null array throws on Clone. dataSize is stored as given and is not checked against
		/// calibrationData.Length.
		/// </summary>
		public NgRspGetImplantCalibrationData(UInt32 implantId, byte status,byte calibrationVersion,UInt16 dataSize,byte[] calibrationData): 
			this()
		{
			m_implantId=implantId;
			m_status = status;
			m_calibrationVersion=calibrationVersion;
			m_dataSize=dataSize;
			m_calibrationData = (byte[]) calibrationData.Clone();
	  }

		/// <summary>
		/// Reads the header and then the payload in a fixed order: implant id, status, calibration
		/// version, data size, then the data bytes. Moving any read shifts every value after it,
		/// because each read continues from the ByteVector's cursor.
		/// </summary>
		public override  void ToObject(ByteVector bv, ref int startIndex)
		{
			// Places the cursor at this message's start, so parsing works even when the ByteVector
			// holds earlier data.
			bv.Cursor = startIndex;
			ReadHeader(bv,ref startIndex);
			bv.Read(ref m_implantId);
			bv.Read(ref m_status);
			bv.Read(ref m_calibrationVersion);
			bv.Read(ref m_dataSize);
			// The buffer is sized from the size just read, so the size must be read before the
			// data; a size of 16 gives a 16-element array and a size of 0 gives an empty one.
			m_calibrationData=new byte[m_dataSize];
			bv.Read(ref m_calibrationData);

			// Hands the position after the calibration data back to the caller, so a following
			// message can be parsed from there.
			startIndex=bv.Cursor;
			return;
		}

		public UInt32 ImplantId
		{
			get { return m_implantId; }
			set { m_implantId = value; }
		}
		public byte Status
		{
			get { return m_status; }
			set { m_status = value; }
		}
		public byte CalibrationVersion
		{
			get { return m_calibrationVersion; }
			set { m_calibrationVersion = value; }
		}
		public UInt16 DataSize
		{
			get { return m_dataSize; }
			set { m_dataSize = value; }
		}
		/// <summary>
		/// The setter stores the array as given, without copying it and without updating DataSize,
		/// so callers who replace the data must set DataSize to match.
		/// </summary>
		public byte[] CalibrationData
		{
			get { return m_calibrationData; }
			set { m_calibrationData = value; }
		}
	}

	/// <summary>
	/// Carries the implant id, the target mode as one byte, a start time and an asynchronous sleep
	/// duration.
	/// </summary>
	[MxMessageDescription(MxMessageTypes.Command,MxMessageSets.Ng,0x61,"CLCCMD_SET_IMPLANT_MODE - command",0x0A)]
  public class NgCmdSetImplantMode: MxCommandMessage
	{
		private UInt32 m_implantId;
		/// <summary>
		/// The byte holds an ImplantModes value: Off 0, Sleep 1, Standby 2, Active 3 or Unknown
		/// 255.
		/// </summary>
		[MxMessageValueDisplayFormatting(typeof(ImplantModes))]
		private byte m_implantMode;
		[MxMessageValueDisplayFormatting(typeof(TimeT))]
		private UInt32 m_startTime;
		private UInt32 m_asyncSleepDuration;

    public NgCmdSetImplantMode() : 
			base(0x61){}
		
		public NgCmdSetImplantMode(UInt32 implantId, byte implantMode,UInt32 startTime, UInt32 asyncSleepDuration) : 
			this() 
		{
			m_implantId=implantId;
			m_implantMode=implantMode;
			m_startTime=startTime;
			m_asyncSleepDuration=asyncSleepDuration;
		}

		public UInt32 ImplantId
		{
			get { return m_implantId; }
			set { m_implantId = value; }
		}
		 
		[MxMessageValueDisplayFormatting(typeof(ImplantModes))] 
		public byte ImplantMode
		{
			get { return m_implantMode; }
			set { m_implantMode = value; }
		}

		[MxMessageValueDisplayFormatting(typeof(TimeT))]
		public UInt32 StartTime
		{
			get { return m_startTime; }
			set { m_startTime = value; }
		}

		public UInt32 AsyncSleepDuration
		{
			get { return m_asyncSleepDuration; }
			set { m_asyncSleepDuration = value; }
		}
	}

	/// <summary>
	/// Declares no fields of its own, so the message consists only of what MxResponseMessage holds.
	/// </summary>
	[MxMessageDescription(MxMessageTypes.Response,MxMessageSets.Ng, 0x01000061,"CLCCMD_SET_IMPLANT_MODE - response. No payload.",0)]
  public class NgRspSetImplantMode : MxResponseMessage
	{
    public NgRspSetImplantMode() : 
			base(0x01000061){}
	}

	[MxMessageDescription(MxMessageTypes.Command,MxMessageSets.Ng,0x62,"CLCCMD_GET_IMPLANT_BATTERY_METRICS - command",0x02)]
  public class NgCmdGetImplantBatteryMetrics : MxCommandMessage
	{
		private UInt32 m_implantId;

    public NgCmdGetImplantBatteryMetrics() : 
			base(0x62){}
		
		public NgCmdGetImplantBatteryMetrics(UInt32 implantId) : 
			this() 
		{
			m_implantId=implantId;
		}

		public UInt32 ImplantId
		{
			get { return m_implantId; }
			set { m_implantId = value; }
		}
	}

	[MxMessageDescription(MxMessageTypes.Response,MxMessageSets.Ng, 0x01000062, "CLCCMD_GET_IMPLANT_BATTERY_METRICS - response.",0)]
  public class NgRspGetImplantBatteryMetrics: MxResponseMessage
	{
		private UInt32 m_implantId;
		/// <summary>
		/// The default constructor leaves these nonzero starting values in place, so a response
		/// built without arguments does not report zeros.
		/// </summary>
		private UInt16 m_batteryVoltage = 3700;
		private UInt32 m_txOnTime = 200000;
		private UInt32 m_rxOnTime = 3000000;
		private UInt32 m_activeOnTime = 500000;
		private UInt32 m_standbyOnTime = 100000;

    public NgRspGetImplantBatteryMetrics() : 
			base(0x01000062){}

		public NgRspGetImplantBatteryMetrics(UInt32 implantId, UInt16 batteryVoltage,UInt32 txOnTime,UInt32 rxOnTime,UInt32 activeOnTime,UInt32 standbyOnTime): 
			this()
		{
			m_implantId=implantId;
			m_batteryVoltage=batteryVoltage;
			m_txOnTime=txOnTime;
			m_rxOnTime=rxOnTime;
			m_activeOnTime=activeOnTime;
			m_standbyOnTime=standbyOnTime;
		}

		public UInt32 ImplantId
		{
			get { return m_implantId; }
			set { m_implantId = value; }
		}
		public UInt16 BatteryVoltage
		{
			get { return m_batteryVoltage; }
			set { m_batteryVoltage = value; }
		}
    public UInt32 TxOnTime
    {
      get { return m_txOnTime; }
      set { m_txOnTime = value; }
    }
    public UInt32 RxOnTime
    {
      get { return m_rxOnTime; }
      set { m_rxOnTime = value; }
    }
    public UInt32 ActiveOnTime
    {
      get { return m_activeOnTime; }
      set { m_activeOnTime = value; }
    }
    public UInt32 StandbyOnTime
    {
      get { return m_standbyOnTime; }
      set { m_standbyOnTime = value; }
    }
	}

	[MxMessageDescription(MxMessageTypes.Command,MxMessageSets.Ng,0x63,"CLCCMD_IMPLANT_RESET - command",0x0A)]
  public class NgCmdImplantReset: MxCommandMessage
	{
		private UInt32 m_implantId;

    public NgCmdImplantReset() : 
			base(0x63){}
		
		public NgCmdImplantReset(UInt32 implantId) : 
			this() 
		{
			m_implantId=implantId;
		}

		public UInt32 ImplantId
		{
			get { return m_implantId; }
			set { m_implantId = value; }
		}
	}

	[MxMessageDescription(MxMessageTypes.Response,MxMessageSets.Ng, 0x01000063,"CLCCMD_IMPLANT_RESET - response. No payload.",0)]
  public class NgRspImplantReset : MxResponseMessage
	{
    public NgRspImplantReset() : 
			base(0x01000063){}
	}  

	[MxMessageDescription(MxMessageTypes.Command,MxMessageSets.Ng,0x64,"CLCCMD_IMPLANT_FORCE_JOIN_SEQUENCE - command",0x02)]
	public class NgCmdImplantForceJoinSequence : MxCommandMessage
	{
		private UInt32 m_implantId;

		public NgCmdImplantForceJoinSequence() : 
			base(0x64){}

		public NgCmdImplantForceJoinSequence(UInt32 implantId) : 
			this() 
		{
			m_implantId=implantId;
		}

		public UInt32 ImplantId
		{
			get { return m_implantId; }
			set { m_implantId = value; }
		}
	}

	[MxMessageDescription(MxMessageTypes.Response,MxMessageSets.Ng, 0x01000064, "CLCCMD_IMPLANT_FORCE_JOIN_SEQUENCE - response. No payload.",0)]
	public class NgRspImplantForceJoinSequence : MxResponseMessage
	{
		public NgRspImplantForceJoinSequence() : 
			base(0x01000064){}
	}


	/// <summary>
	/// Although its description calls it an event, the class is declared with
	/// MxMessageTypes.Response and derives from MxResponseMessage, as are the other two event
	/// classes below.
	/// </summary>
	[MxMessageDescription(MxMessageTypes.Response,MxMessageSets.Ng, 0x03000A02,"CLCCMD_RSSI_DATA  - event",0)]
	public class NgDtaTrxRssi : MxResponseMessage
	{
		[MxMessageValueDisplayFormatting(typeof(TimeT))]
		private UInt32 m_time;
		private UInt32 m_trxId;
		private byte m_minRssi;
		private byte m_maxRssi;
		private UInt16 m_count;
		private UInt32 m_sum;
		private UInt32 m_sumSqr;
		/// <summary>
		/// The default constructor leaves Freq at 48 rather than zero.
		/// </summary>
		private byte m_freq = 48;

		public NgDtaTrxRssi() : 
			base(0x03000A02){}

		/// <summary>
		/// freq is the third parameter even though m_freq is declared last, so arguments must be
		/// matched by name and not by field order.
		/// </summary>
		public NgDtaTrxRssi(UInt32 time,UInt32 trxId, byte freq, byte minRssi, byte maxRssi, UInt16 count, UInt32 sum, UInt32 sumSqr) : 
			this()
		{
			m_time = time;
			m_trxId = trxId;
			m_freq = freq;
			m_minRssi = minRssi;
			m_maxRssi = maxRssi;
			m_count = count;
			m_sum = sum;
			m_sumSqr = sumSqr;
		}

		[MxMessageValueDisplayFormatting(typeof(TimeT))]
		public UInt32 Time
		{
			get { return m_time; }
			set { m_time = value; }
		}
		public UInt32 TrxId 
		{
			get { return m_trxId; }
			set { m_trxId = value; }
		}
		 
		public byte Freq 
		{
			get { return m_freq; }
			set { m_freq = value; }
		}
		public byte MinRssi
		{
			get { return m_minRssi; }
			set { m_minRssi = value; }
		}
		public byte MaxRssi
		{
			get { return m_maxRssi; }
			set { m_maxRssi = value; }
		}
		public UInt16 Count 
		{
			get { return m_count; }
			set { m_count = value; }
		}
		public UInt32 Sum 
		{
			get { return m_sum; }
			set { m_sum = value; }
		}
		public UInt32 SumSqr 
		{
			get { return m_sumSqr; }
			set { m_sumSqr = value; }
		}
	}

	[MxMessageDescription(MxMessageTypes.Response,MxMessageSets.Ng, 0x03000A03, "CLCCMD_DSP_IMPLANT_STATS - DSP Implant dropout stats for 11s time period",0)]
	public class NgDtaDspImplantStats: MxResponseMessage
	{
		/// <summary>
		/// Public so other code can compare against the event code without creating an instance;
		/// the default constructor passes this same value to the base constructor.
		/// </summary>
		public const uint COMMAND_CODE = 0x03000A03;

		[MxMessageValueDisplayFormatting(typeof(TimeT))]
		private UInt32 m_time;
		private UInt32 m_implantId;
		private UInt32 m_sensorHeaderGood;
		private UInt32 m_sensorHeaderBad;
		private UInt32 m_totalSlotCount;
		private UInt32 m_totalNonSlotCount;
		private UInt32 m_netSlotCountGood;
		private UInt32 m_netSlotCountBad;
		private UInt32 m_netNonSlotGood;
		private UInt32 m_netNonSlotBad;
		private UInt32 m_retriesRequested;
		private UInt32 m_retriesGood;
		private UInt32 m_retriesBad;

		public NgDtaDspImplantStats() : 
			base(COMMAND_CODE){}

		/// <summary>
		/// The thirteen parameters follow the order of the thirteen fields, and each one is stored
		/// unchanged.
		/// </summary>
		public NgDtaDspImplantStats( UInt32 time, UInt32 implantId, UInt32 sensorHeaderGood, UInt32 sensorHeaderBad,
		                             UInt32 totalSlotCount, UInt32 totalNonSlotCount, UInt32 netSlotCountGood, UInt32 netSlotCountBad,
		                             UInt32 netNonSlotGood, UInt32 netNonSlotBad, UInt32 retriesRequested, UInt32 retriesGood,
		                             UInt32 retriesBad) : 
			this()
		{
			m_time = time;
			m_implantId = implantId;
			m_sensorHeaderGood = sensorHeaderGood;
			m_sensorHeaderBad = sensorHeaderBad;
			m_totalSlotCount = totalSlotCount;
			m_totalNonSlotCount = totalNonSlotCount;
			m_netSlotCountGood = netSlotCountGood;
			m_netSlotCountBad = netSlotCountBad;
			m_netNonSlotGood = netNonSlotGood;
			m_netNonSlotBad = netNonSlotBad;
			m_retriesRequested = retriesRequested;
			m_retriesGood = retriesGood;
			m_retriesBad = retriesBad;
		}
		[MxMessageValueDisplayFormatting(typeof(TimeT))]
		public UInt32 Time
		{
			get { return m_time; }
			set { m_time =value; }
		}
    public UInt32 ImplantId
    {
      get { return m_implantId; }
      set { m_implantId = value; }
    } 
    public UInt32 SensorHeaderGood
    {
      get { return m_sensorHeaderGood; }
      set { m_sensorHeaderGood = value; }
    }
    public UInt32 SensorHeaderBad
    {
      get { return m_sensorHeaderBad; }
      set { m_sensorHeaderBad = value; }
    }
    public UInt32 TotalSlotCount
    {
      get { return m_totalSlotCount; }
      set { m_totalSlotCount = value; }
    }
    public UInt32 TotalNonSlotCount
    {
      get { return m_totalNonSlotCount; }
      set { m_totalNonSlotCount = value; }
    }
    public UInt32 NetSlotCountGood
    {
      get { return m_netSlotCountGood; }
      set { m_netSlotCountGood = value; }
    }
    public UInt32 NetSlotCountBad
    {
      get { return m_netSlotCountBad; }
      set { m_netSlotCountBad = value; }
    }
    public UInt32 NetNonSlotGood
    {
      get { return m_netNonSlotGood; }
      set { m_netNonSlotGood = value; }
    }
    public UInt32 NetNonSlotBad
    {
      get { return m_netNonSlotBad; }
      set { m_netNonSlotBad = value; }
    }
    public UInt32 RetriesRequested
    {
      get { return m_retriesRequested; }
      set { m_retriesRequested = value; }
    }
    public UInt32 RetriesGood
    {
      get { return m_retriesGood; }
      set { m_retriesGood = value; }
    }
    public UInt32 RetriesBad
    {
      get { return m_retriesBad; }
      set { m_retriesBad = value; }
    }
	}

  [MxMessageDescription(MxMessageTypes.Response,MxMessageSets.Ng, 0x03000A12,"General message - event",0)]
  public class NgEvtMatrixGeneralMessage : MxResponseMessage
  {
    /// <summary>
    /// The default constructor passes this same value to the base constructor, so the attribute
    /// code and the code held by an instance stay in step.
    /// </summary>
    public const uint COMMAND_CODE = 0x03000A12;

    [MxMessageValueDisplayFormatting(typeof(TimeT))]
    private UInt32 m_time;
    [MxMessageValueDisplayFormatting(typeof(TruEvtMxGenMsgCodes))]
    private UInt16 m_messageCode;
    private UInt32 m_deviceId;
    /// <summary>
    /// Declares a fixed length of 256 for the message text, while the field itself starts as an
    /// empty string.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
    private String m_message = String.Empty;

    public NgEvtMatrixGeneralMessage():
      base(COMMAND_CODE){}

    /// <summary>
    /// The message text is stored exactly as given, including null, without trimming or length
    /// checks.
    /// </summary>
    public NgEvtMatrixGeneralMessage(UInt32 time, UInt16 messageCode, UInt32 deviceId, String message):
      this()
    {
      m_time = time;
      m_messageCode = messageCode;
      m_deviceId = deviceId;
      m_message = message;
    }

    [MxMessageValueDisplayFormatting(typeof(TimeT))]
    public UInt32 Time
    {
      get { return m_time; }
      set { m_time = value; }
    }   
    [MxMessageValueDisplayFormatting(typeof(TruEvtMxGenMsgCodes))] 
    public UInt16 MessageCode
    {
      get { return m_messageCode; }
      set { m_messageCode = value; }
    }
    public UInt32 DeviceId
    {
      get { return m_deviceId; }
      set { m_deviceId = value; }
    }
    public String Message
    {
      get { return m_message; }
      set { m_message = value; }
    }
  }
	#endregion
}
