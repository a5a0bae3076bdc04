using System;
using System.Text;
using ClockSync;
using EVRALIX.Common.Logging;
using EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef;
using EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor
{
	/// <summary>
	///     Searches the pulse stream for the sync spacing of the detectors,
	///     decodes the status packets and timestamps the multiplexed frames.
	/// </summary>
	public class HdSeparator : MultiSeparator
	{
		#region Private Declarations

		/// <summary>
		/// Keeps the low 30 bits of an encoded ID for serial number comparison.
		/// </summary>
		private const uint SerialNumberMask = 1073741823;
		private const double Mega = 1000000.0;
		private const ulong MinStatisticsCount = 2;
		private const int StatisticsCapacity = 500;
		private const float SyncSearchRange = 0.5f; // hr sync search range of +/-50%
		private const uint HotRodEepromPollValue = 7;

		private readonly AsicStateMachine asicStateMachine;
		private float detTimeSec;
		private float deltaT;
		private readonly float[] pulseOffsets;
		private bool receivedMultiDataBlock;
		private float preSampleSeconds;
		private DateTime m_LastChannelConfigurationRequestTime;

		// Miscellaneous measurements and internal state fields.
		private readonly HdStatisticsAccumulator deltaStatistics;
		private readonly double m_ShortSyncMicroseconds;
		private double deltaTStdDevSeconds;
		private double secondsToMHz;
		private float deltaTUsec;
		private uint m_LastMismatchedSerialNumber;
		private float casingPressureChannel;
		private uint m_CasingPressureRawValue;
		private DigitalHistoryBuffer m_CasingPressureHistoryBuffer;
		private float secondaryPressureChannel;
		private uint m_SecondaryPressureRawValue;
		private DigitalHistoryBuffer m_SecondaryPressureHistoryBuffer;
		private float ledChannel;
		private uint m_LedRawValue;
		private DigitalHistoryBuffer m_LedHistoryBuffer;
		private float batteryChannel;
		private uint m_BatteryRawValue;
		private DigitalHistoryBuffer m_BatteryHistoryBuffer;
		private DateTime m_batteryEOLAlarmTime;
		private DateTime m_onTimeAlarmTimestampHr;
		private readonly int pulseBufferSize;
		private int pulseBufferCount;

		private float[] pulseBuffer;
		private int m_OutOfSpecPulseCount;
		private bool m_SentFirstSyncFrame;

		private UnitConvertBase
			convTemperature; // Unit conversion object used to convert casing press temperature;

		private readonly UnitConvertBase convBattery;
		private float isochronalTimeOffset; // Example: < 0 means it is earlier

		private float accumulatedTimeOffsetCorrection;
			// This is the correction that must be added to isochronalTimeOffset
// because there was a gap in the data.

		// Time Sync variables
		private bool interruptedPulse;
			// Indicates that the last pulse was interrupted by time sync message
		private uint detectorTimeMilliseconds; // Current overall detector time in ms
		private TimeSyncState currentSyncState;

		#endregion Private Declarations

		#region Private Enums

		private enum TimeSyncState
		{
			Idle,
			Synced,
			Awaiting
		}

		#endregion Private Enums

		#region Constructor

		public HdSeparator(PipeArgs pipeArgs)
			: base(pipeArgs)
		{
			casingPressureChannel = float.NaN;
			secondaryPressureChannel = float.NaN;
			ledChannel = float.NaN;
			batteryChannel = float.NaN;
			deltaTStdDevSeconds = double.NaN;
			secondsToMHz = double.NaN;
			deltaTUsec = float.NaN;
			m_SentFirstSyncFrame = false;
			receivedMultiDataBlock = false;
			currentSyncState = TimeSyncState.Idle;

			m_CasingPressureHistoryBuffer = new DigitalHistoryBuffer(3, HotRodEepromPollValue, uint.MaxValue);
			m_SecondaryPressureHistoryBuffer = new DigitalHistoryBuffer(3, HotRodEepromPollValue, uint.MaxValue);
			m_LedHistoryBuffer = new DigitalHistoryBuffer(3, 0, uint.MaxValue);
			m_BatteryHistoryBuffer = new DigitalHistoryBuffer(3, 0, uint.MaxValue);

			asicStateMachine = new AsicStateMachine(pipeArgs);
			pulseOffsets = new float[PipeConstants.MaxMulti + 1];
			deltaStatistics = new HdStatisticsAccumulator(StatisticsCapacity);
			preSampleSeconds = PreSampleSeconds();
			ResetSyncThresholds();

			// Holds 13 pulses for each of the NumOfMulti + 1 slots. For example, NumOfMulti = 3
			// gives 4 * 13 = 52 floats. StateLooking scans 12 strides of NumOfMulti + 1 from an
			// index below NumOfMulti + 1, so the highest index it reads stays under this size.
			pulseBufferSize = (PipeArgs.NumOfMulti + 1) * 13;
			pulseBuffer = new float[pulseBufferSize];

			m_ShortSyncMicroseconds = PipeArgs.ShortSync * Mega; // In microseconds
			Array.Clear(pulseOffsets, 0, pulseOffsets.Length);
			if (PipeArgs.EEPROM != null)
			{
				for (var i = 0; i < PipeArgs.EEPROM.Channels.Length; i++)
				{
					var currChanDataIdx = PipeArgs.EEPROM.Channels[i].DataIndex;
					// Indexes beyond MaxMulti have no slot in pulseOffsets and are ignored. Slots
					// with no EEPROM channel keep an offset of 0.
					if (currChanDataIdx <= (uint) PipeConstants.MaxMulti)
					{
						pulseOffsets[currChanDataIdx] =
							PipeArgs.EEPROM.Channels[i].SampleOffset;
					}
				}
			}

			SetMaxLatencySec(PipeArgs.MaxLatencyMsec / 1000.0f);

			for (var i = 0; i < pipeArgs.NumChanArgs; i++)
			{
				var cargs = pipeArgs.ChanArgs[i];
				if (cargs.UnitType == UnitType.CasingPressureTempFreqBP)
				{
					convTemperature = UnitConvert.GetConverter(UnitType.CasingPressureTempFreqBP);
					convTemperature.Init();
					convTemperature.PreProcess(cargs.UnitConvertVariable);
				}
				if (cargs.UnitType == UnitType.HDBatteryVoltageBP || cargs.UnitType == UnitType.HDBatteryVoltageLow)
				{
					convBattery = UnitConvert.GetConverter(cargs.UnitType);
					convBattery.Init();
					convBattery.PreProcess(cargs.UnitConvertVariable);
					// Only the BP battery converter receives temperature updates. It is subscribed
					// only if it is an HDBatteryConvertLow.
					if (cargs.UnitType == UnitType.HDBatteryVoltageBP)
					{
						//We have low battery output enabled. We need to forward temperature changed events into the unit converter
						var hdBatteryVoltage = convBattery as HDBatteryConvertLow;
						if (hdBatteryVoltage != null)
							pipeArgs.TemperatureEventHandler += hdBatteryVoltage.OnUpdateTemperature;
					}
				}
			}
		}

		#endregion Constructor

		#region Public/Protected Functions

		private void FillStatusChannels(PpmFrame frame)
		{
			for (var i = 0; i < PipeArgs.NumChanArgs; i++)
			{
				var chanArgs = GetFrequencyChannel(i);
				if (chanArgs == null)
					continue;

				switch (chanArgs.DataIndex)
				{
					case 11:
						frame.Data[11] =
							casingPressureChannel;
						frame.Time[11] = frame.Time[0];
						break;
					case 12:
						frame.Data[12] =
							secondaryPressureChannel;
						frame.Time[12] = frame.Time[0];
						break;
					case 13:
						frame.Data[13] = ledChannel;
						frame.Time[13] = frame.Time[0];
						break;
					case 14:
						frame.Data[14] = batteryChannel;
						frame.Time[14] = frame.Time[0];
						break;
					case 15:
						frame.Data[15] =
							(float) deltaTStdDevSeconds;
						frame.Time[15] = frame.Time[0];
						break;
					case 16:
						frame.Data[16] =
							(float) secondsToMHz;
						frame.Time[16] = frame.Time[0];
						break;
					case 17:
						frame.Data[17] = deltaTUsec;
						frame.Time[17] = frame.Time[0];
						break;
				}
			}
		}

		/// <summary>
		/// Converts every multiplexed value from measured seconds using the sync scale, before the
		/// base class processes the frame.
		/// </summary>
		protected override void ProcessFrame()
		{
			for (var i = 0; i <= PipeArgs.NumOfMulti; i++)
			{
				ThisFrame.Data[i] = (float) (ThisFrame.Data[i] * secondsToMHz);
			}

			base.ProcessFrame();
		}

		private void ForwardTimeSync()
		{
			for (var i = 0; i < PipeConstants.MaxChannel; i++)
			{
				var channel = GetChannel(i);
				if (channel == null)
					continue;

				var err = channel.ForwardTimeSyncInfo(isochronalTimeOffset,
					detectorTimeMilliseconds);
				if (err != PhysioTelError.None)
				{
					SendNotice(err);
				}
			}
			isochronalTimeOffset = 0.0f;
			interruptedPulse = false;
			currentSyncState = TimeSyncState.Idle;
		}

		protected override PhysioTelError SendFrame(PpmFrame frame)
		{
			var retval = PhysioTelError.None;
			FirstFrameSent = true;

			if (!Sending)
			{
				SignalDetected = true;
				return retval;
			}

			// The first frame after Looking only establishes detTimeSec and deltaT. It is not
			// sent.
			if (detTimeSec <= 0)
			{
				// Suppress first frame after the LOOKING state.
				if (!receivedMultiDataBlock)
				{
					detTimeSec =
						GetAccumTime() - ThisFrame.Length();
				}
				else
				{
					detTimeSec = frame.Time[0];
				}

				if (interruptedPulse)
				{
					interruptedPulse = false;
					// The interrupted pulse fell into the suppressed first frame. Its start time
					// becomes the correction that SendFrame later subtracts from the offset.
					accumulatedTimeOffsetCorrection = detTimeSec;
				}

				ClearAccumTime();
				deltaT = frame.Length();
				return retval;
			}

			var f = frame.Clone();

			for (var i = 0; i <= PipeArgs.NumOfMulti; i++)
			{
				if (!receivedMultiDataBlock)
				{
					// Since last data block, we have been either in LOOKING or PUT-DATA state.
					f.Time[i] = detTimeSec +
								pulseOffsets[i] - preSampleSeconds;
				}
				else
				{
					// MultiDataBlock just received, no need to apply any pre-sample times.
					f.Time[i] = detTimeSec;
				}
			}

			preSampleSeconds = 0;
			FillStatusChannels(f);
			UpdateSpewNaNs();
			// Each frame is stamped with the previous frame's start time. The current start time
			// is kept here for the next call.
			detTimeSec = frame.Time[0];
			deltaT = frame.Length();
			receivedMultiDataBlock = true;

			retval = base.SendFrame(f);

			if (currentSyncState != TimeSyncState.Idle)
			{
				if (interruptedPulse)
				{
					// In this case, we don't know if the actual pulse
					// occurred before or after the timing accumulator incremented.
					// We wait until the next iteration before forwarding the time sync,
					// otherwise this condition would result in a permanent time shift.
					interruptedPulse = false;
				}
				else
				{
					// Subtracts the detector time captured when the first frame after an
					// interrupted pulse set detTimeSec. This keeps a gap in the data from shifting
					// the offset.
					isochronalTimeOffset -= accumulatedTimeOffsetCorrection;
					ForwardTimeSync();
				}
			}

			return retval;
		}

		private bool CheckSerialNumber(uint serialNumber)
		{
			bool retval = true;

			if (SeparatorBase.IsDetectorInstance(PipeArgs))
			{
				retval = false;
			}
			else if (serialNumber != (PipeArgs.EncodedID & SerialNumberMask))
			{
				if (m_LastMismatchedSerialNumber == serialNumber)
				{
					retval = false;
					// MinValue makes the two-second window in UpdateSpewNaNs and StateLooking
					// expire at once. Output is then suppressed and LookSync no longer runs.
					m_LastChannelConfigurationRequestTime = DateTime.MinValue;

					// NaN the values.
					casingPressureChannel = float.NaN;
					secondaryPressureChannel = float.NaN;
					ledChannel = float.NaN;
					batteryChannel = float.NaN;
					m_CasingPressureHistoryBuffer.Reset();
					m_SecondaryPressureHistoryBuffer.Reset();
					m_LedHistoryBuffer.Reset();
					m_BatteryHistoryBuffer.Reset();
				}

				m_LastMismatchedSerialNumber = serialNumber;
			}
			else
			{
				m_LastChannelConfigurationRequestTime = DateTime.Now;
				m_LastMismatchedSerialNumber = 0;
			}

			if (!retval)
			{
				var args = new IdEventArgs
				{
					Expected = PipeArgs.EncodedID & SerialNumberMask,
					Observed = serialNumber
				};
				PipeArgs.OnIdEvent(args);

				DebugLog("!!! req_config", serialNumber);
			}

			return retval;
		}

		private void UpdateSpewNaNs()
		{
			SpewNaNs = false;

			if (!double.IsNaN(deltaTStdDevSeconds))
			{
				// Output is marked as NaN if no matching serial number has been seen in the last 2
				// s, or if the sync jitter exceeds 4.517 s.
				if (DateTime.Now.Subtract(m_LastChannelConfigurationRequestTime).TotalSeconds > 2 ||
					deltaTStdDevSeconds > 4.517)
				{
					// Suppress anything coming from a different electronics.
					SpewNaNs = true;
				}
			}
		}

		/// <summary>
		/// Do temperature compensation on the timing source
		/// </summary>
		/// <param name="batteryRawValue"> This is the battery voltage</param>
		private void UpdateTemperatureAndBattery(uint batteryRawValue)
		{
			if (convTemperature == null) return;
			if (!float.IsNaN(casingPressureChannel))
			{
				// We have a valid pressure
				var celsius = (float) m_CasingPressureRawValue;
				var convertError = convTemperature.Convert(ref celsius);
				if (convertError == UnitConversionError.None)
				{
					PipeArgs.TemperatureUpdateEvent(celsius);
					var voltage = (float) batteryRawValue;
					if (convBattery != null)
					{
						convertError = convBattery.Convert(ref voltage);
						if (convertError != UnitConversionError.None)
						{
							voltage = float.NaN;
							DebugLog("conv_error: %d",
								convertError);
						}
					}
					else
					{
						voltage = float.NaN;
					}
					if (!float.IsNaN(voltage))
					{
						if (voltage < PipeArgs.MinBatteryVolts)
						{
							// The battery end-of-life alarm is repeated at most once an hour.
							// Because the timestamp starts at MinValue, the first low reading
							// always raises the alarm.
							if (DateTime.Now.Subtract(m_batteryEOLAlarmTime).TotalSeconds > 3600)
							{
								var args = new PhysioTelErrorEventArgs
								{
									ID = PipeArgs.DumpID,
									Error = PhysioTelError.ERR_BATTERY_EOL,
									Fatal = false
								};
								PipeArgs.OnErrorEvent(args);
								m_batteryEOLAlarmTime = DateTime.Now;
							}
						}
					}
				}
			}
		}

		private void AddHistoryPoint(uint value,
			ref DigitalHistoryBuffer historyBuffer, ref uint lastValue,
			out float result)
		{
			var inBuffer = historyBuffer.AddPoint(value);
			// uint.MaxValue is the buffer's error result. The last good raw value is kept, and the
			// channel becomes NaN.
			if (uint.MaxValue == inBuffer)
			{
				result = float.NaN;
				DebugLog(
					"AddHistoryPoint(%d) returned an error from previous value of %d",
					value, lastValue);
			}
			else
			{
				result = inBuffer;
				lastValue = value;
			}
		}

		private void UpdateHotRod(HotRodPacketReader packet)
		{
			var serialNumber = packet.ReadSerialNumber();
			if (CheckSerialNumber(serialNumber))
			{
				AddHistoryPoint(packet.ReadCounterField(),
					ref m_CasingPressureHistoryBuffer,
					ref m_CasingPressureRawValue,
					out casingPressureChannel);
				AddHistoryPoint(packet.ReadBatteryLevel(),
					ref m_SecondaryPressureHistoryBuffer,
					ref m_SecondaryPressureRawValue,
					out secondaryPressureChannel);
				if (float.IsNaN(secondaryPressureChannel))
				{
					SystemLogger.Instance.LogInfo("secondaryPressure-NaN");
				}
				else
				{
					UpdateTemperatureAndBattery(m_SecondaryPressureRawValue);
				}

				AddHistoryPoint(packet.ReadTemperatureCode(),
					ref m_LedHistoryBuffer,
					ref m_LedRawValue,
					out ledChannel);
				AddHistoryPoint(packet.ReadOdometerCount(),
					ref m_BatteryHistoryBuffer,
					ref m_BatteryRawValue,
					out batteryChannel);

				//	OnTime does not correlate to a fixed number. Assume it starts at 17 and goes down to 9
				if (!float.IsNaN(batteryChannel))
				{
					// Scales the raw counter by 16.96777 / 24. For example, a raw value of 240
					// gives 169.6777, which is then compared against OnTimeAlarmDays.
					batteryChannel = (((batteryChannel) * (16.96777f)) / 24);
				}

				if (!float.IsNaN(batteryChannel))
					if (batteryChannel >= PipeArgs.OnTimeAlarmDays)
					{
						// Like the battery alarm, this fires at most once an hour and fires at
						// once the first time.
						if (DateTime.Now.Subtract(m_onTimeAlarmTimestampHr).TotalSeconds > 3600)
						{
							SystemLogger.Instance.LogInfo("OnTime={0}, alarm={1}",
								batteryChannel, PipeArgs.OnTimeAlarmDays);
							var er = PhysioTelError.ERR_ON_TIME_ALARM;
							var args = new PhysioTelErrorEventArgs
							{
								ID = PipeArgs.DumpID,
								Error = er,
								Fatal = false
							};
							PipeArgs.OnErrorEvent(args);
							m_onTimeAlarmTimestampHr = DateTime.Now;
						}
					}

				DebugLog("req_config {0}: ", serialNumber);
				DebugLog(" cp_sn={0}", m_CasingPressureRawValue);
				DebugLog(" pp_sn={0}", m_SecondaryPressureRawValue);
				DebugLog(" led_sn={0}", m_LedRawValue);
				DebugLog(" batt_sn={0}", m_BatteryRawValue);
			}
		}

		private void AddDeltaT(float pulse)
		{
			// Only pulses shorter than the current test threshold count as short syncs. Longer
			// pulses would skew the mean.
			if (pulse < asicStateMachine.FltTestSync)
			{
				deltaTUsec = pulse * (float) Mega;
				deltaStatistics.AddPoint(pulse);
				// At least two points are needed before a standard deviation and a mean can be
				// used. Until then secondsToMHz stays NaN, so the scaled frame data is NaN too.
				if (deltaStatistics.Count >= MinStatisticsCount)
				{
					deltaTStdDevSeconds = deltaStatistics.GetStandardDeviation();
					var f = deltaStatistics.GetMeanMicroseconds();
					// Ratio of the nominal short sync to the measured mean, both in microseconds.
					// ProcessFrame multiplies every multiplexed value by it. For example, nominal
					// 1000 us and a measured mean of 1010 us give about 0.990.
					secondsToMHz = m_ShortSyncMicroseconds / f;
					SetSyncThresholds(deltaStatistics.GetMeanSeconds());
				}
			}
		}

		private void ResetStatistics()
		{
			deltaTStdDevSeconds = double.NaN;
			secondsToMHz = double.NaN;
			deltaStatistics.Reset();
		}

		private void CheckCalibration(HotRodEEPROM eeprom)
		{
			var err = PhysioTelError.None;

			for (var i = 0; i < PipeArgs.NumChanArgs; i++)
			{
				var chanArgs = PipeArgs.ChanArgs[i];
				// DataIndex is used below to index eeprom.Channels. A value above MaxChannel is
				// skipped rather than read out of range.
				if (chanArgs.DataIndex > PipeConstants.MaxChannel)
					continue;

				var hrChanInfo = eeprom.Channels[chanArgs.DataIndex];

				for (var j = 0; j < 10; ++j)
				{
					if (hrChanInfo != null)
					{
						var diff = chanArgs.UnitConvertVariable[j] - hrChanInfo.UnitConvertVariable[j];
						if (Math.Abs(diff) > float.Epsilon)
						{
							// Differences in the battery converter's variables are tolerated: all
							// of them for HDBatteryVoltageLow, and only index 0 for
							// HDBatteryVoltageBP. Any other difference larger than float.Epsilon
							// is a calibration mismatch.
							if (UnitType.HDBatteryVoltageLow == hrChanInfo.UnitType ||
								(UnitType.HDBatteryVoltageBP == hrChanInfo.UnitType && 0 == j))
							{
							}
							else
							{
								err = PhysioTelError.ERR_CALIBRATION_MATCH;
								break;
							}
						}
					}
				}
				if (err != PhysioTelError.None)
					break;
			}

			if (err != PhysioTelError.None)
			{
				var args = new PhysioTelErrorEventArgs
				{
					ID = PipeArgs.DumpID,
					Error = err,
					Fatal = false
				};
				PipeArgs.OnErrorEvent(args);
			}
		}

		public override void HandleTimeSync(float offset, uint lTimeMilliseconds)
		{
			if (!Sending)
				return;

			// The offset includes the time accumulated since the last frame. This lets the offset
			// refer to the last frame edge instead of the moment of the call.
			isochronalTimeOffset = offset + GetAccumTime();
			accumulatedTimeOffsetCorrection = 0.0f;
			interruptedPulse = true;
			detectorTimeMilliseconds = lTimeMilliseconds;

			// SendSyncFrame could have already happened if FrameState == FrameStates.Looking or FrameStates.Started
			// We need to recompute which state we are in when we send this frame.
			switch (FrameState)
			{
				case FrameStates.Looking:
					currentSyncState = TimeSyncState.Awaiting;
					// While Looking, no frame will arrive to carry the sync, so it is forwarded at
					// once. Forwarding clears the offset and returns the state to Idle.
					ForwardTimeSync();
					break;
				case FrameStates.Started:
					currentSyncState = TimeSyncState.Synced;
					break;
			}
		}

		#endregion Public/Protected Functions

		#region Private Functions

		protected override void LookSync(float sync)
		{
			AddDeltaT(sync);
			if (asicStateMachine.ProcessInput(sync))
			{
				HDRawPacket rawPacket;
				asicStateMachine.GetRawPacket(out rawPacket);
				// We have a complete packet now process the deltaT
				var hdRaw = new HotRodPacketReader(rawPacket);

				// This could be an illegal check-sum, but we don't care
				// We just want some indication that this is a Hot Rod
				// The two hot rod events are HotRod_MultiDataBlock here and HotRod_EEPROM below
				// We need to deplete the list for each of these messages.
				if (hdRaw.IsShortFormat())
				{
					UpdateHotRod(hdRaw);
				}
				else if (hdRaw.IsLongFormat() && PipeArgs.EEPROM != null)
				{
					var ppmError = hdRaw.ParseEeprom(PipeArgs.EEPROM);
					if (ppmError != PhysioTelError.None)
					{
						var errArgs = new PhysioTelErrorEventArgs
						{
							ID = PipeArgs.DumpID & SerialNumberMask,
							Error = ppmError,
							Fatal = false
						};

						PipeArgs.OnErrorEvent(errArgs);
						DebugLog("PpmEEPROM: Error: %d",
							ppmError);
					}
					else if (IsDetectorInstance(PipeArgs))
					{
						var eeargs = new EepromEventArgs();
						eeargs.EEPROM = PipeArgs.EEPROM;
						PipeArgs.OnEepromEvent(eeargs);
						DebugLog("PpmEEPROM: EepromEvent");
					}
					else
					{
						// Do not call UpdateHotRod with an EEPROM serial number.
						if (CheckSerialNumber(PipeArgs.EEPROM.SerialNumber))
						{
							m_LastChannelConfigurationRequestTime = DateTime.Now;
							CheckCalibration(PipeArgs.EEPROM);
						}
					}
				}
				else
				{
					if (!hdRaw.IsLongFormat())
						DebugLog("!!! LookSync: Unexpected");
				}
			}
		}

		protected override bool StateLooking(float pulse)
		{
			// For 2 s after a matching serial number, pulses below MaxSync go straight to the
			// packet decoder, and no new sync search takes place.
			if (DateTime.Now.Subtract(m_LastChannelConfigurationRequestTime).TotalSeconds < 2)
			{
				//	This allows us to see 2 seconds worth of data
				var retval = pulse < MaxSync;
				if (retval)
					LookSync(pulse);

				return retval;
			}

			if (pulseBufferCount < pulseBufferSize)
			{
				pulseBuffer[pulseBufferCount++] = pulse;
			}
			else
			{
				//This is trying to figure out the short sync period
				//Instead of doing it the standard way, it short circuits it a little bit
				//Assuming that the pulses from each detector all show up as subsequent pulses, if we look at every n'th value from the start
				//(where n is the number of detectors)
				//We expect to find the minimum time between pulses within one iteration of that if we are in an iteration of short-syncs
				//If we are in a longsync section, this will effectively only check one sensor but return long syncs. In this case we will find something less than 50% of the short sync
				//In other words, if after we check all of the sensors we see a short sync, then we are in a short sync section
				//But then we finish the short sync check by checking each individual detector to ensure that its sync value is in fact short (more than 50% of the original), but less than the long-sync (+50%).
				//
				var minIndex = 0;
				var minPulseSec = PipeArgs.MaxPulseSec;
				var maxSensorsPlus = PipeArgs.NumOfMulti + 1;
				for (var i = 0; i < maxSensorsPlus; i++)
				{
					if (minPulseSec > pulseBuffer[i])
					{
						minPulseSec = pulseBuffer[i];
						minIndex = i;
					}
				}
				// Takes every (NumOfMulti + 1)th pulse, starting from the minimum found above. The
				// highest index is minIndex + 11 * maxSensorsPlus, which is still inside the 13 *
				// maxSensorsPlus buffer.
				for (var i = 0; i < 12; i++)
				{
					var index = minIndex + i * maxSensorsPlus;
					if (minPulseSec > pulseBuffer[index])
					{
						minPulseSec = pulseBuffer[index];
					}
				}
				// Accepts the minimum only inside ShortSync +/- 50%. For example, ShortSync =
				// 0.001 s accepts 0.0005 to 0.0015 s, exclusive.
				var tolerance = (0.5f * PipeArgs.ShortSync);
				if (minPulseSec > PipeArgs.ShortSync - tolerance && minPulseSec < PipeArgs.ShortSync + tolerance)
				{
					float testSync;
					float maxSync;
					SetSyncThresholds(minPulseSec, out testSync,
						out maxSync);
					ResetStatistics();
					DebugLog("min_sync={0} [{1}]",
						minPulseSec.ToString("f6"), testSync.ToString("f6"));

					//since we determined we are in a short sync section. Check all the pulses and see which area of 'short' syncs they fall into
					//Unformunately, even though they probably are all in the same spot, we can't be sure that it isn't also the area of long syncs so we have to check
					var meanSec = float.NaN;
					for (var i = 0; i < pulseBufferSize; i++)
					{
						if (pulseBuffer[i] < testSync)
						{
							deltaStatistics.AddPoint(pulseBuffer[i]);
						}
					}
					meanSec = deltaStatistics.GetMeanSeconds();

					// Set new threshold with new sync values
					SetSyncThresholds(meanSec, out testSync,
						out maxSync);
					// The search succeeds only if the current pulse also falls below the
					// recomputed maxSync.
					m_SentFirstSyncFrame = pulse < maxSync;

					if (m_SentFirstSyncFrame)
					{
						SetSyncThresholds(meanSec);
						DebugLog("sync={0} [{1}]",
							meanSec.ToString("f6"), MaxSync.ToString("f6"));
						asicStateMachine.Reset();

						// Replays the buffered sync pulses so that the ASIC state machine restarts
						// aligned with the stream.
						for (var i = 0; i < pulseBufferSize; i++)
						{
							// Paradoxically, this must be 'less than' because that's our sync marker while out in the sweep
							if (pulseBuffer[i] < MaxSync)
							{
								asicStateMachine.ProcessInput(pulseBuffer[i]);
							}
						}

						// The ASIC SM always needs to track even if the value is thrown away
						asicStateMachine.ProcessInput(pulse);
					}
					else
					{
						// If all pulses near the low end don't ring out, we don't have
						// the correct FltTestSync. The 50% split in the middle is wrong
						// and we need to go into searching mode again.
						ResetStatistics();
						m_OutOfSpecPulseCount++;
						// The search buffer is discarded only after more than NumOfMulti failed
						// tries. Before that, the same full buffer is re-examined with each new
						// pulse.
						if (m_OutOfSpecPulseCount > PipeArgs.NumOfMulti)
						{
							DebugLog("outofspec=%d",
								m_OutOfSpecPulseCount);

							ResetSyncThresholds();
							pulseBufferCount = 0;
							m_OutOfSpecPulseCount = 0;
						}
					}
				}
				else
				{
					ResetSyncThresholds();
					SetStateLooking();
					DebugLog("!!! Bad sync={0} ms",
						minPulseSec.ToString("f6"));
				}
			}

			return m_SentFirstSyncFrame;
		}

		private void ResetSyncThresholds()
		{
			asicStateMachine.FltTestSync = (PipeArgs.LongSync + PipeArgs.ShortSync) / 2.0f;
			MaxSync = PipeArgs.MaxSync;
		}

		private void SetSyncThresholds(float meanSync)
		{
			SetSyncThresholds(meanSync,
				out asicStateMachine.FltTestSync, out MaxSync);
		}

		private void SetSyncThresholds(float meanSync, out float testSync,
			out float maxSync)
		{
			// Since we have two data points from which to construct a linear model (onStdSync, offNominal) and (onMaxSync, offRange) - solve for slope (m) and intercept (b)
			var m = meanSync / PipeArgs.ShortSync;
			testSync =
				meanSync + ((PipeArgs.LongSync - PipeArgs.ShortSync) * m) / 2;
			maxSync = PipeArgs.MaxSync * m;
		}

		protected override void SetStateLooking()
		{
			base.SetStateLooking();
			pulseBufferCount = 0;
			m_OutOfSpecPulseCount = 0;
			m_SentFirstSyncFrame = false;

			// Time already counted in detTimeSec and deltaT is folded back into the accumulator
			// before both are cleared, so the frame that was lost still counts toward elapsed
			// time.
			if (detTimeSec > 0)
			{
				// Estimate where we lost the last pulse and add that time back on accumulated time
				UpdateAccumTime(detTimeSec, true);
				detTimeSec = 0;
			}

			// Estimate where we lost the last pulse and add that time back on accumulated time
			if (deltaT > 0)
			{
				UpdateAccumTime(deltaT, true);
				deltaT = 0;
			}

			//	Is there a way we could get a SYNC while LOOKING ?
			if (currentSyncState == TimeSyncState.Synced)
			{
				// A sync that a frame had not yet delivered is flushed here with the time
				// accumulated so far, before LastFrame and the statistics are cleared.
				isochronalTimeOffset = GetAccumTime();
				ForwardTimeSync();
			}

			LastFrame.Clear();
			asicStateMachine.Reset();
			ResetStatistics();
		}

		private void DebugLog(string format,
			params object[] args)
		{
			// Bit 512 of DumpFlags enables this class's debug logging.
			if ((512 & PipeArgs.DumpFlags) != 0)
				SystemLogger.Instance.LogInfo(format, args);
		}

		#endregion Private Functions
	}
}
