using System;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;

namespace EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol
{

	public enum ProtocolVersionInfo
	{
		MajorVersion = 0,
		MinorVersion = 1,
		BuildVersion = 0
	}

   /// <summary>
   /// Each code is a single ASCII character. '`' is 0x60, so the X, Y and Z accelerometer codes are
   /// consecutive (0x60, 0x61, 0x62).
   /// </summary>
   public enum ChannelDataTypes
	{
    ExternalTemperature= 't',
    OnBoardTemperature = 'u',
    BatteryVoltage = 'v',
    Pressure= 'p',
		Biopotential = 'c',
    AccelerometerX =	'`',
		AccelerometerY =	'a',
		AccelerometerZ =	'b',
    Respiration = 'x',
    Glucose = 'g',
    Raw = 'r',
		/// <summary>
		/// 0xff sits outside the letter codes, so it marks an unused channel.
		/// </summary>
		Unused = 0xff,
		// Names the product definition and the transformer use: ECG is a biopotential, the
		// activity channels are the three accelerometer axes.
		Ecg = Biopotential,
		ActivityX = AccelerometerX, ActivityY = AccelerometerY, ActivityZ = AccelerometerZ,
		ACTIVITY_STATE = AccelerometerX, ACTIVITY_STEPS = AccelerometerY, ACTIVITY_ENERGY = AccelerometerZ,
		Accelerometer = 'A',
		BioimpedanceSensor = 'i',
		NerveImpulseSensor = 'n'
	}

	public enum NgMessageConstants
	{
		ModechangeTimeout=36
	}

	/// <summary>
	/// Sample count comes from the byte length. For example, 300 bytes is 200 samples packed at 12
	/// bits, 150 samples unpacked at 16 bits, or 75 as floats.
	/// </summary>
	public enum OutputDataFormats
	{
	  Packed12Bit = 0, /*!< values are packed in 12-bit format, 1.5 bytes per sample.
                           array length is received in bytes and needs to be divided by 1.5
                           */
	  Unpacked16Bit,       /*!< values are unpacked in 16-bit format, 2 bytes per sample.
                           array length is received in bytes and needs to be divided by 2.
                           */
	  NonInterpolatedFloat, /*!< float point values non interpolated.
                           array length is received in bytes and needs to be divided by 4.
                           */
    InterpolatedFloat,
    // Names the sensor-data readers use.
    Floats = NonInterpolatedFloat, LogFloat = InterpolatedFloat,
    // Names the product definition and the transformer use.
    Enum_12bit = Packed12Bit, Enum_16bit = Unpacked16Bit, Enum_32bitFloat = NonInterpolatedFloat,
    Enum_Reserved = InterpolatedFloat, compFloat = InterpolatedFloat
	}

	public enum BioPotentialGain
	{
		Gain2Point5Mv = 0,
		Gain5Mv = 1,
		Gain10Mv = 2,
		Gain20Mv = 3
	}

	public enum FreqGroup
  {
    Unknown = 0,
    Primary,
    Secondary,
    UNSPEC = Unknown
  }

  /// <summary>
  /// Codes are single ASCII letters, so each one fits in a byte.
  /// </summary>
  public enum FreqRegion
  {
  	Us = 'U',/*!< Data radio configuration for North America*/
    Eu = 'E',  /*!< Data radio configuration for Europe*/
    Jp = 'J',   /*!< Data radio configuration for Japan*/
    Ch = 'C',   /*!< Data radio configuration for China*/
    Bas = 'B', /*!< Data radio configuration for Australia (BAS)*/
    Sthk = 'S',/*!< Data radio configuration for Singapore, Taiwan, HongKong, Korea*/
    	Test = 'T',/*!< Data radio configuration for automated testing*/
    	Rus = 'R', /*!< Data radio configuration for Russia (RUS)*/
    	In = 'V', /*!< Data radio configuration for India (IN)*/
    	Is = 'W',  /*!< Data radio configuration for Israel (IS)*/
    	Unknown = 'N',
    	UNSPEC = Unknown, UNKNOWN = Unknown,
    	/// <summary>
    	/// A transceiver model that works in every region.
    	/// </summary>
    	Any = 'A'
  }

  /// <summary>
  /// The high nibble groups the entries, and the low nibble picks an entry within the group. 0x30
  /// is reserved for unknown.
  /// </summary>
  public enum FreqValues
  {
    RfFreqF1A1 = 0x00,
    RfFreqF1A2 = 0x01,
    RfFreqF1B1 = 0x02,
    RfFreqF1B2 = 0x03,
    RfFreqF1C1 = 0x04,
    RfFreqF1C2 = 0x05,
    RfFreqF1D1 = 0x06,
    RfFreqF1D2 = 0x07,

    RfFreqF5C1 = 0x14,
    RfFreqF5C2 = 0x15,
    RfFreqF5D1 = 0x16,
    RfFreqF5D2 = 0x17,

    RfFreqF2A1 = 0x20,
    RfFreqF2A2 = 0x21,
    RfFreqF2B1 = 0x22,
    RfFreqF2B2 = 0x23,
    RfFreqF2C1 = 0x24,

    RfFreqUnknown = 0x30,
    UNSPEC = RfFreqUnknown,
    RfFreqF6C2 = 0x35,
    RfFreqF6D1 = 0x36,
    RfFreqF6D2 = 0x37,

    RfFreqT1 = 0x40,
    RfFreqT2 = 0x41,
    RfFreqT3 = 0x42,
    RfFreqT4 = 0x43,
    RfFreqT5 = 0x44,
    RfFreqT6 = 0x45,

    RfFreqF3A1 = 0x50,
    RfFreqF3A2 = 0x51,
    RfFreqF3B1 = 0x52,

    RfFreqF4A1 = 0x60,
    RfFreqF4A2 = 0x61,
    RfFreqF4B1 = 0x62,
    RfFreqF4B2 = 0x63,
    RfFreqF4C1 = 0x64,

    RfFreqF7A1 = 0x70,
    RfFreqF7B1 = 0x71,

    RfFreqF8A1 = 0x80,
    RfFreqF8A2 = 0x81,
    RfFreqF8B1 = 0x82,

    RfFreqF9A1 = 0x90,
    RfFreqF9A2 = 0x91,
    RfFreqF9B1 = 0x92,

    RfFreqF3T1 = 0xA0,
    RfFreqF3T2 = 0xA1,
    RfFreqF3T3 = 0xA2,
    RfFreqF3T4 = 0xA3,
    RfFreqF4T1 = 0xB0,
    RfFreqF4T2 = 0xB1,
    RfFreqF4T3 = 0xB2,
    RfFreqF4T4 = 0xB3
  }

	/// <summary>
	/// The values step by 2 and share bits, so they act as codes, not independent flags. Compare
	/// with equality. For example, HasFlag(PostInfoBrownout) is also true for 6
	/// (PostInfoSoftwareBrownout).
	/// </summary>
	[Flags]
	public enum ImplantPostErrorCodes
	{
		PostInfoNoInterruptPending = 0,
		PostInfoBrownout = 2,
		PostInfoNormalReset = 4,
		PostInfoSoftwareBrownout = 6,
		PostInfoWakeupFromLpmx = 8,
		PostErrorSecurityViolation = 10,
		PostInfoSupplyVoltageSupervisorLow = 12,
		PostErrorSupplyVoltageSupervisorHigh = 14,
		PostInfoSvmlOvp = 16,
		PostInfoSvmhOvp = 18,
		PostInfoPmmswpor = 20,
		PostInfoWatchdogTimeout = 22,
		PostErrorWatchdogTimeoutPasswordViolation = 24,
		PostErrorFlashPasswordViolation = 26,
    PostErrorPhaseLockedLoopError = 28,
    PostErrorPeripheralAreaFetch = 30,
    PostErrorPowerManagementModulePaswordViolation = 32,
    PostFatalReserved1 = 34,
    PostFatalReserved2= 62
	}

  public enum ImplantModes
  {
    Active = 3,
    Standby = 2,
    Sleep = 1,
    Off = 0,
    /// <summary>
    /// 255 is the largest byte value, so Unknown can travel in the byte ImplantMode field.
    /// </summary>
    Unknown = 255
  }

	public enum NgResponseMsgErrorCodes
	{
		Success = 0,
		InvalidCommandCode = 1,
		InvalidParameter = 2,
		UnknownTrxId                    = 3,
		UnknownImplantId = 4,
		CommandUnavailableImplantActive= 5,
		InvalidImplantConfiguration = 6,
		ImplantFactoryConfigurationUnavailable = 7,
		ImplantCalibrationDataUnavailable = 8,
		SensorDataProcessingConfigurationMissing = 9,
		ImplantDoesNotRespondToCommands = 10,
		ImplantOutOfRange = 11,
		RespMsgRfComError = 12,
		RespMsgCantStartTimedInterval = 13,
		RespMsgMemoryAllocationFailure = 14,
		RespMsgMessageBufferOverflow = 15,
		RespMsgInvalidMessageLength = 16,
		RespMsgInvalidMessageType = 17,
		RespMsgUnexpectedLeakageTestParameters = 18,
		RespMsgImplantForceJoinFailed = 19,
		/// <summary>
		/// This is the only negative member; all the others are small non-negative codes.
		/// </summary>
		UnspecifiedError = -1
	}
}
