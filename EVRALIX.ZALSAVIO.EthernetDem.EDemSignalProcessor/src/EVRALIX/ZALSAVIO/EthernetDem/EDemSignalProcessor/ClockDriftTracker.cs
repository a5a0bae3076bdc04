/*
 * Measures how far the receiver's clock counts drift from the host time summed over the reported
 * intervals, and turns that drift into a corrected seconds-per-count rate. The caller sets
 * BaseTime, TimeOffset and PendingIntervalMs and raises HasPendingSample before calling
 * ProcessCounts. The first nonzero counts become the reference point. Each later call adds the
 * pending interval to the expected elapsed time and stores the difference as the drift.
 * GetRateFactor reads that stored drift, so its result follows the most recent ProcessCounts call.
 */
using System;
using EVRALIX.Common.Logging;
using EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor
{
    public enum CircState
    {
        CircleNormal,
        CircleFlush,
        CircleDone
    }
}

namespace ClockSync
{
    /// <summary>
    /// Compares the receiver's clock counts with the elapsed host time
    /// and keeps the resulting drift.
    /// </summary>
    internal class ClockDriftTracker
    {
        /// <summary>
        /// ProcessCounts does nothing unless this is true, and it clears this flag and
        /// PendingIntervalMs on every call that does run.
        /// </summary>
        public bool HasPendingSample;
        public float PendingIntervalMs;
        public float TimeOffset;
        public double BaseTime;

        private uint _secondsPerHighCount;
        private ushort _lowCountsPerSecond;
        private double _expectedElapsed;
        private double _drift;
        /// <summary>
        /// A start pair of (0, 0) means no reference has been taken yet; incoming (0, 0) counts are
        /// ignored, so the reference is never set to zero.
        /// </summary>
        private uint _startHigh;
        private uint _startLow;
        private double _startTime;
        private uint _lastHigh;
        private uint _lastLow;

        private const float MinDriftSec = 1e-05f;
        private const float MaxDriftSec = 0.1f;
        private const double DriftPeriodSec = 60.0;
        private const double MaxRateCorrection = 0.0002;

        public ClockDriftTracker(uint secondsPerHighCount, ushort lowCountsPerSecond)
        {
            _secondsPerHighCount = secondsPerHighCount;
            _lowCountsPerSecond = lowCountsPerSecond;
        }

        /// <summary>
        /// Compare the received clock counts with the pending interval.
        /// </summary>
        /// <param name="tolerance">allowed drift in seconds</param>
        /// <param name="highCount">high part of the clock count</param>
        /// <param name="lowCount">low part of the clock count</param>
        /// <returns>ERR_TIME_ERR if the drift is too large</returns>
        public PhysioTelError ProcessCounts(float tolerance, uint highCount, uint lowCount)
        {
            PhysioTelError retCode = PhysioTelError.None;
            if (HasPendingSample)
            {
                string secFormat = StringDecoder.GetString(13690);
                string countFormat = StringDecoder.GetString(22209);
                double countTime;
                // Even with no counts, the pending sample is still consumed below, so its interval
                // is dropped and the drift keeps its last value.
                if (highCount == 0 && lowCount == 0)
                {
                    // No clock counts received
                }
                else if (_startHigh == 0 && _startLow == 0)
                {
                    _startHigh = highCount;
                    _startLow = lowCount;
                    _startTime = BaseTime + TimeOffset;
                    _expectedElapsed = 0.0;
                    // This absolute count time is only logged; later drift uses differences from
                    // the start values.
                    countTime = _startHigh * _secondsPerHighCount;
                    countTime += (double)_startLow / (double)_lowCountsPerSecond;
                    countTime += _startTime;
                    SystemLogger.Instance.LogTrace(StringDecoder.GetString(21948), countTime.ToString(secFormat), tolerance.ToString(secFormat));
                }
                else
                {
                    _lastHigh = highCount;
                    _lastLow = lowCount;
                    _expectedElapsed += PendingIntervalMs / 1000.0;
                    // Each operand is cast to double before subtracting, so a low count below the
                    // start value gives a negative fraction instead of wrapping. Example: 1 s per
                    // high count and 1000 low counts per second, start (10, 0), last (12, 500),
                    // offset unchanged: 2.5 s; with 2.4 s expected, the drift is 0.1 s.
                    countTime = (double)(_lastHigh - _startHigh) * (double)_secondsPerHighCount;
                    countTime += ((double)_lastLow - (double)_startLow) / _lowCountsPerSecond;
                    countTime += BaseTime + TimeOffset - _startTime;
                    _drift = countTime - _expectedElapsed;
                    float absDrift = (float)Math.Abs(_drift);
                    object[] logArgs =
                    {
                        _expectedElapsed, countTime.ToString(countFormat), _drift.ToString(secFormat),
                        tolerance.ToString(secFormat), _lastHigh, _lastLow
                    };
                    // An error needs the drift to exceed both 0.1 s and the tolerance; resetting
                    // the drift makes GetRateFactor return the uncorrected rate.
                    if (absDrift > MaxDriftSec && absDrift > tolerance)
                    {
                        SystemLogger.Instance.LogInfo(StringDecoder.GetString(22035), logArgs);
                        SystemLogger.Instance.LogInfo(StringDecoder.GetString(22214));
                        _drift = 0.0;
                        retCode = PhysioTelError.ERR_TIME_ERR;
                    }
                    else if (absDrift >= MinDriftSec)
                    {
                        SystemLogger.Instance.LogTrace(StringDecoder.GetString(22035), logArgs);
                    }
                    else
                    {
                        // Drift under 10 microseconds is treated as none.
                        SystemLogger.Instance.LogTrace(StringDecoder.GetString(22253), logArgs);
                        _drift = 0.0;
                    }
                }
                PendingIntervalMs = 0.0f;
                HasPendingSample = false;
            }
            return retCode;
        }

        /// <summary>
        /// Seconds per low count, corrected by the current drift.
        /// </summary>
        public double GetRateFactor()
        {
            // The drift is spread over 60 s and clamped to ±0.0002. Example: a drift of 0.006 s
            // gives 0.0001, so at 1000 counts per second the result is 1.0001e-3 s per count; a
            // drift of 0.1 s gives 0.00167, which is clamped to 0.0002.
            double correction = _drift / DriftPeriodSec;
            if (correction > MaxRateCorrection)
            {
                correction = MaxRateCorrection;
            }
            else if (correction < -MaxRateCorrection)
            {
                correction = -MaxRateCorrection;
            }
            return (1.0 + correction) * (1.0 / _lowCountsPerSecond);
        }
    }
}
