/*
 * Runs one worker thread per channel that reads pairs of a time gap and a value from an input
 * circular buffer, interpolates them into an evenly spaced sample stream, and writes that stream
 * to the channel's CircWave. The constructor sizes the input buffer, opens optional dump files and
 * starts the thread. Main reads three pairs to seed an Interpolator. For each further pair it
 * shifts the table, applies any pending clock-drift correction, and emits every sample the table
 * now covers, after skipping, unit conversion and optional filtering. Errors travel downstream as
 * NaN values that encode a PhysioTelError code, and ThreadDone tells Dispose when the thread has
 * ended.
 */
using System;
using System.IO;
using System.Threading;
using ClockSync;
using EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion;
using EVRALIX.Common;
using EVRALIX.Common.Logging;
using NaN = EVRALIX.Common.NaN;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor
{
	/// <summary>
	///     This class serves two functions. It measures the time between each signal, it then uses cubic
	///     interpolation to create enough points between each data point so that the final wave function
	///     running on the MDB has some data to process at the rate that the DEM requires.
	/// </summary>
	public class Interpolate : IDisposable
	{
		private readonly PipeArgs oPipeArgs;
		private readonly uint uintChanIndex;
		/// <summary>
		/// Shared abort signal: the input buffer is built with it, Main polls it after each batch
		/// of output, and Main sets it when drift processing fails.
		/// </summary>
		private readonly EventWaitHandle oAbortEvent;
		private EvralixCirc<float> oCircIn;
		private DebugDump oDBG;
		private DebugDump oDBG2;
		private DebugDump oDBG3;
		private ClockDriftTracker oTimeAdjust;
		/// <summary>
		/// Stays null until InitInterpBeforeMain has read the first three pairs; Main uses it only
		/// after that succeeds.
		/// </summary>
		private Interpolator oInterpolator;
		protected Thread InterpolatorThread;

		public Interpolate(PipeArgs pipeArgs, uint chanIndex, EventWaitHandle abort)
		{
			this.Error = PhysioTelError.None;

			//* Member initialisations
			this.oPipeArgs = pipeArgs;
			this.uintChanIndex = chanIndex;

			float sampleRate;
			// Sample rate in Hz, used only to size the input buffer; two DataIndex codes have
			// fixed rates and the rest derive it from the nominal frame length, e.g. 0.02 s gives
			// 50 Hz.
			switch (this.oPipeArgs.ChanArgs[(int)this.uintChanIndex].DataIndex)
			{
				case 0xF0: // example: Mems tilt and accelerometrs
					sampleRate = 50.0f; //Hz
					break;
				case 0xF1: // example: Mic front rear
					sampleRate = 10.0f; //Hz
					break;
				default:
					sampleRate = 1.0f / pipeArgs.NominalFrameSeconds(); //since it is in seconds, do inverse to get Hz
					break;
			}

			//circular buffer is 100% of what can arrive in Frame time
			uint circInCapacity = (uint)(sampleRate * 2.0f / 10.0f);

			this.oAbortEvent = abort;
			// Worked value: 50 Hz gives 50*2/10 = 10 for the first argument and 50 for the second;
			// the cast truncates, so rates under 5 Hz give 0.
			this.oCircIn = new EvralixCirc<float>(circInCapacity, circInCapacity * 5, this.oAbortEvent); //100% will be consumed each frame
			this.oDBG = new DebugDump();
			this.oDBG2 = new DebugDump();
			this.oDBG3 = new DebugDump();

			// Each dump bit opens its own file independently; a failed open is only logged and
			// construction continues.
			if ((pipeArgs.DumpFlags & 4) != 0)
			{
				string strDumpFile = string.Format("{0}{1}.txt", pipeArgs.DumpID, chanIndex);
				try
				{
					this.oDBG.Open(strDumpFile);
				}
				catch (IOException e)
				{
					SystemLogger.Instance.LogError("Unable to open DumpFile {0} because of {1}", strDumpFile, e);
				}
			}
			if ((pipeArgs.DumpFlags & 8) != 0)
			{
				string strDumpFile = string.Format("{0}Raw{1}.txt", pipeArgs.DumpID, chanIndex);
				try
				{
					this.oDBG2.Open(strDumpFile);
				}
				catch (IOException e)
				{
					SystemLogger.Instance.LogError("Unable to open DumpFile {0} because of {1}", strDumpFile, e);
				}
			}
			if ((pipeArgs.DumpFlags & 16) != 0)
			{
				string strDumpFile = string.Format("{0}Interp{1}.txt", pipeArgs.DumpID, chanIndex);
				try
				{
					this.oDBG3.Open(strDumpFile);
				}
				catch (IOException e)
				{
					SystemLogger.Instance.LogError("Unable to open DumpFile {0} because of {1}", strDumpFile, e);
				}
			}

			this.oInterpolator = null;

			this.oTimeAdjust = new ClockDriftTracker(this.oPipeArgs.SegmentLength, this.oPipeArgs.ChanArgs[(int)this.uintChanIndex].SamplingRate);

			// Manual reset, so the signal stays set after Main ends and any later wait, such as
			// the one in Dispose, returns at once.
			this.ThreadDone = new EventWaitHandle(false, EventResetMode.ManualReset);
			// Started last so that every field Main reads is already assigned; Start passes null
			// as the unused obj argument.
			this.InterpolatorThread = new Thread(this.Main)
			{
				Name = string.Format("Interpolator-Chan{0}", this.uintChanIndex)
			};
			this.InterpolatorThread.Start();
		}

		public EventWaitHandle ThreadDone { get; private set; }

		public PhysioTelError Error { get; private set; }

		public EvralixCirc<float> CircIn
		{
			get { return this.oCircIn; }
		}

		/// <summary>
		/// Reports rc through the pipe's error event; when fatal, also writes the NaN that encodes
		/// rc into CircWave, so the consumer sees the stream end with that code.
		/// </summary>
		private void InitError(PhysioTelError rc, bool fatal = false)
		{
			PhysioTelErrorEventArgs args = new PhysioTelErrorEventArgs()
			{
				ID = this.oPipeArgs.DumpID,
				Error = rc,
				Fatal = fatal
			};
			this.oPipeArgs.OnErrorEvent(args);

			if (fatal)
			{
				float fNaN = NaN.NaNFromRC((int)rc);
				switch (rc)
				{
					case PhysioTelError.None:
					case PhysioTelError.Done:
						this.SendNextInterp(fNaN);
						break;
					default:
						this.SendNextInterp(fNaN);
						break;
				}
			}
		}

		/// <summary>
		/// Consumes floats until it finds a numeric one, then returns it with the float that
		/// follows it. A NaN with code -899 is followed by two floats that feed the drift tracker,
		/// and reading then resumes. Any other NaN is returned as its PhysioTelError code.
		/// </summary>
		private PhysioTelError Read(out float oldestOutDataTime, out float previousOldestOutDataTime)
		{
			previousOldestOutDataTime = float.NaN;

			bool bDone = false;
			PhysioTelError rc;
			do
			{
				rc = this.oCircIn.Read(out oldestOutDataTime);
				if (PhysioTelError.None == rc)
				{
					if (float.IsNaN(oldestOutDataTime))
					{
						short rcNaN = NaN.RCFromNaN(oldestOutDataTime);
						if (-899 == rcNaN)
						{
							// Flags Main to run drift correction after its next table update.
							this.oTimeAdjust.HasPendingSample = true;

							float XpriorSampleComplete;
							rc = this.oCircIn.Read(out XpriorSampleComplete);
							if (PhysioTelError.None != rc)
							{
								break;
							}
							if (float.IsNaN(XpriorSampleComplete))
							{
								rc = PhysioTelError.ERR_TIMESYNC;
								break;
							}
							// Accumulates, so several markers read before one pair add their
							// intervals together.
							this.oTimeAdjust.PendingIntervalMs += XpriorSampleComplete;

							float XpriorDataComplete;
							rc = this.oCircIn.Read(out XpriorDataComplete);
							if (PhysioTelError.None != rc)
							{
								break;
							}
							if (float.IsNaN(XpriorDataComplete))
							{
								rc = PhysioTelError.ERR_TIMESYNC;
								break;
							}
							this.oTimeAdjust.TimeOffset = XpriorDataComplete;
						}
						else
						{
							rc = (PhysioTelError)rcNaN;
							break;
						}
					}
					else
					{
						// Any error from this second read is returned as rc, and the dump below is
						// then skipped.
						rc = this.oCircIn.Read(out previousOldestOutDataTime);
						bDone = true;
					}
				}
				else
				{
					SystemLogger.Instance.LogError("oCircIn.Read() failed with err {0}", rc);
					previousOldestOutDataTime = float.NaN;
					break;
				}
			} while (!bDone);
			if (PhysioTelError.None == rc)
			{
				this.oDBG.Dump(oldestOutDataTime, previousOldestOutDataTime);
			}

			return rc;
		}

		/// <summary>
		/// A write exception is logged and rethrown, reaching Main's generic catch, which sets the
		/// panic event.
		/// </summary>
		private PhysioTelError SendNextInterp(float fDataToSend)
		{
			try
			{
				this.oDBG3.Dump(fDataToSend); /* Grab the date that the MDB is using */
				PhysioTelError rc2 = this.oPipeArgs.ChanArgs[(int)this.uintChanIndex].CircWave.Write(fDataToSend, 100);
				return rc2;
			}
			catch (Exception err)
			{
				SystemLogger.Instance.LogError("Couldn't send data {0}", err);
				throw;
			}
		}

		/// <summary>
		/// Seeds the interpolator with three pairs; running out of signal here is mapped to Done so
		/// that Main does not report it as an error.
		/// </summary>
		private PhysioTelError InitInterpBeforeMain()
		{
			//Read and initialize the first 3 data points to get us started
			float[] fDataX = new float[3];
			float[] fDataY = new float[3];

			for (int i = 0; i < 3; i++)
			{
				PhysioTelError rc = this.Read(out fDataX[i], out fDataY[i]);
				if (PhysioTelError.None != rc)
				{
					if (PhysioTelError.ERR_NO_SIGNAL == rc)
					{
						//this is a normal EOF, since the signal needed it's last two pts.
						rc = PhysioTelError.Done;
					}
					return rc;
				}
			}

			// When the middle gap exceeds maxGap, Interpolator.GetNext falls back to straight-line
			// output; e.g. NumOfMulti 3 and MaxPulseSec 0.5 give 1.5 s.
			float maxGap = this.oPipeArgs.NumOfMulti * this.oPipeArgs.MaxPulseSec;
			// Output spacing; 250 Hz gives 0.004 s, and interpolateTime advances by that much for
			// each emitted sample.
			float samplePeriod = 1f / this.oPipeArgs.ChanArgs[(int)this.uintChanIndex].SamplingRate;
			this.oInterpolator = new Interpolator(maxGap, samplePeriod, fDataX[0], fDataY[0], fDataX[1], fDataY[1], fDataX[2], fDataY[2]);

			return PhysioTelError.None;
		}

		public void Main(object obj)
		{
			try
			{
				//Initialise some variables
				Filter oFilter = new Filter();
				bool bDoFiltering = this.oPipeArgs.ChanArgs[(int)this.uintChanIndex].FilterOrder > 0;

				// Create short cuts to some frequently used variables
				ChanArgs chargs = this.oPipeArgs.ChanArgs[(int)this.uintChanIndex];

				uint cntrSegPoints = 0;
				uint cntrSegNum = 0;
				// Count at which the segment point counter wraps; e.g. SamplingRate 250 and
				// SegmentLength 2 give 500.
				uint segHalf = this.oPipeArgs.ChanArgs[(int)this.uintChanIndex].SamplingRate * this.oPipeArgs.SegmentLength;
				// Number of leading output samples that are discarded before segment counting,
				// conversion and sending begin.
				uint waitCountMax = this.oPipeArgs.ComputeWaitCount(this.uintChanIndex);

				if (bDoFiltering)
				{
					oFilter.Init(chargs);
				}

				//Create unit conversion
				UnitConvertBase oUnitConvert = UnitConvert.GetConverter(chargs.UnitType);
				// A missing converter throws, and the generic catch turns that into a fatal log
				// and the panic event.
				if (oUnitConvert == null)
				{
					throw new Exception("Unhandled electrode type in unit convert");
				}
				UnitConversionError unitConvertError = oUnitConvert.Init();

				// PreProcess and the temperature subscription run only when Init succeeds.
				if (UnitConversionError.None == unitConvertError)
				{
					unitConvertError = oUnitConvert.PreProcess(chargs.UnitConvertVariable);
					if (UnitConversionError.None != unitConvertError)
					{
						this.InitError(PhysioTelError.ERR_BAD_CALIBRATIONS, true);
						return; //no point, so terminatge thread 
					}

					HDBatteryConvertLow batteryConvert = oUnitConvert as HDBatteryConvertLow;
					if (batteryConvert != null)
					{
						this.oPipeArgs.TemperatureEventHandler += batteryConvert.OnUpdateTemperature;
					}
				}

				bool bDone = false;
				// A non-None result skips the loop but still falls through to the final NaN and
				// Flush; Done is not reported as an error.
				PhysioTelError rc = this.InitInterpBeforeMain();
				if (PhysioTelError.None != rc)
				{
					if (PhysioTelError.Done != rc)
					{
						this.InitError(rc);
					}
					bDone = true;
				}

				while (!bDone)
				{
					float fltNewXVal;
					float fltNewYVal;

					// A read error ends the loop, and rc carries that error into the final NaN.
					rc = this.Read(out fltNewXVal, out fltNewYVal);
					if (PhysioTelError.None != rc)
					{
						break;
					}

					this.oInterpolator.UpdateTable(fltNewXVal, fltNewYVal);
					if (this.oTimeAdjust.HasPendingSample)
					{
						// Drift correction is given the time left in the current span (d1 minus
						// interpolateTime), the newest gap and the segment position, then replaces
						// the output spacing.
						this.oTimeAdjust.BaseTime = this.oInterpolator.GetOffset();
						rc = this.oTimeAdjust.ProcessCounts(this.oInterpolator.Gap3, cntrSegNum,
							cntrSegPoints);
						if (PhysioTelError.None != rc)
						{
							this.InitError(rc);
							this.oAbortEvent.Set();
							break;
						}
						this.oInterpolator.SamplePeriod = this.oTimeAdjust.GetRateFactor();
						SystemLogger.Instance.LogTrace(
							"Time adjustment triggered, new sample rate is {0}",
							this.oInterpolator.SamplePeriod.ToString("N3"));
					}

					// Emits samples while interpolateTime has not passed d1; UpdateTable subtracts
					// the dropped gap, so the time stays relative to the oldest point.
					while (this.oInterpolator.Ready())
					{
						fltNewYVal = this.oInterpolator.GetNext();

						//not part of "rollover" or SegmentNumber
						if (0 != waitCountMax)
						{
							//let's consume it for skippping
							waitCountMax--;
						}
						else
						{
							//now this is part of SegmentNumber
							cntrSegPoints++;
							// After each increment the counter runs 1 to segHalf-1, then wraps to
							// 0 as cntrSegNum increments; with segHalf 500, the 500th counted
							// point makes cntrSegNum 1.
							if (!(cntrSegPoints < segHalf))
							{
								cntrSegNum++;
								cntrSegPoints = 0;
							}

							UnitConversionError convertError = oUnitConvert.Convert(ref fltNewYVal);
							// Battery sleep and pressure range codes report a state, not a bad value.
							if (UnitConversionError.UCERR_BAD_CALIBRATIONS == convertError)
							{
								SystemLogger.Instance.LogError("Unit conversion failed with err {0}", convertError);
								this.InitError(PhysioTelError.ERR_BAD_CALIBRATIONS, true);
								// Returning here skips the final NaN and Flush; InitError has
								// already written the error NaN, and finally still sets
								// ThreadDone.
								return; //no point, so terminate thread
							}

							this.oDBG2.Dump(fltNewYVal);
							if (bDoFiltering)
							{
								oFilter.AddPoint(fltNewYVal);
								if (!oFilter.Ready())
								{
									// While the filter fills, samples are consumed but nothing is
									// sent.
									continue;
								}

								fltNewYVal = oFilter.Convolve();
							}

							rc = this.SendNextInterp(fltNewYVal);

							if (PhysioTelError.None != rc)
							{
								string CircError = string.Format("CircBuf write failed, got err {0}, Terminating InterpolatorThread and telling others", rc);
								SystemLogger.Instance.LogError(CircError);

								// Thrown so that it reaches the generic catch, which logs it as
								// fatal and sets the panic event.
								throw new Exception(CircError);
							}
						}
					}
					// Polled once per input pair, so an abort takes effect only after the current
					// batch of output.
					bDone = this.oAbortEvent.WaitOne(0);
				}

				// rc holds the code that ended the loop, or None when the abort event ended it.
				float fNaN = NaN.NaNFromRC((int)rc); //send final NaN
				rc = this.SendNextInterp(fNaN);

				rc = this.oPipeArgs.ChanArgs[(int)this.uintChanIndex].CircWave.Flush();
				if (PhysioTelError.None != rc)
				{
					SystemLogger.Instance.LogFatal("Failed to properly flush Chan{0} interpolator wave err {1}",
						this.uintChanIndex, rc);
				}
			}
			catch (ThreadAbortException)
			{
				SystemLogger.Instance.LogError("Interpolater caught ThreadAbortException");
				// ResetAbort cancels the abort that Dispose requested, so the thread ends through
				// finally instead of the abort being rethrown.
				Thread.ResetAbort();
			}
			catch (Exception exc)
			{
				SystemLogger.Instance.LogFatal("Uncaught exception {0}", exc);
				this.oPipeArgs.PanicEventWaitHandle.Set();
			}
			finally
			{
				// Set on every exit, including the early returns, so the wait in Dispose can
				// succeed.
				this.ThreadDone.Set(); //event based thread completion
			}
		}

		/// <summary>
		/// Gives the thread 250 ms to finish, then aborts and joins it, so the thread no longer
		/// reads oCircIn once that buffer is disposed below.
		/// </summary>
		public void Dispose()
		{
			if (!this.ThreadDone.WaitOne(250))
			{
				SystemLogger.Instance.LogFatal("Thread didn't complete, killing it for INterpolatorThread");
				this.InterpolatorThread.Abort();
				this.InterpolatorThread.Join();
			}

			if (this.oCircIn != null)
			{
				this.oCircIn.Dispose();
				this.oCircIn = null;
			}
			if (this.oDBG != null)
			{
				this.oDBG.Close();
				this.oDBG = null;
			}

			if (this.oDBG2 != null)
			{
				this.oDBG2.Close();
				this.oDBG2 = null;
			}
			if (this.oDBG3 != null)
			{
				this.oDBG3.Close();
				this.oDBG3 = null;
			}
			this.oTimeAdjust = null;
			this.oInterpolator = null;

			// Disposed last, after the thread has ended, because the thread's finally sets it.
			this.ThreadDone.Dispose();
		}
	}
}
