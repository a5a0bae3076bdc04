/*
 * Turns a series of parameter values into one averaged value per fixed-length time window. Each
 * window runs from its start up to, but not including, the next start, and the result value spans
 * that whole window. The walk assumes the inputs are ordered by end time. Windows with no usable
 * values produce nothing, and NaN values are left out of every average. When alignment is on and
 * the interval is a whole number of minutes, the first window starts at midnight plus the
 * alignment offset instead of at the first value's time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using static Garrezo.ParameterViewer.P6DatabaseExtractor;

using Garrezo.Logger;
using Garrezo.ParameterViewer.ViewModels;


namespace Garrezo.ParameterViewer
{
    public class MovingAverageEngine: ComputedParameterEngine
    {
        public TimeSpan Interval { get { return _interval; } }

        public bool AlignIntervals { get { return _alignIntervals; } }

        public TimeSpan AlignmentInterval { get { return _alignmentInterval; } }

        public MovingAverageEngine(TimeSpan interval, bool alignIntervals, TimeSpan alignmentInterval)
        {
            _interval = interval;
            _alignIntervals = alignIntervals;
            _alignmentInterval = alignmentInterval;
        }

        public override List<GarrezoParameterValue> ComputeResult(List<GarrezoParameterValue> inputValues)
        {
            if (!inputValues.Any())
            {
                // Empty input gives null rather than an empty list, so callers must check for
                // null.
                return null;
            }

            // This guard also protects the window-advancing loop below, which would never end with
            // a zero interval.
            if (TimeSpan.Zero >= _interval)
            {
                return null;
            }


            var result = new List<GarrezoParameterValue>();

            GarrezoLogger.InfoFormat("MovingAverageEngine.ComputeResult ({0}, {1}, {2})", 
                                     _interval, _alignIntervals, _alignmentInterval);


            // A Start of DateTime.MinValue means the segment has no start time, so the end time is
            // used instead.
            var currentTime = inputValues[0].Time.Start == DateTime.MinValue ? inputValues[0].Time.End : inputValues[0].Time.Start;
            // Align the intervals so that each average covers exactly 15, or 30 minutes (or whatever the interval is).
            // If none of this makes sense to you, review the beauties of modulus arithmetic.
            if (_alignIntervals && Math.Abs(_interval.TotalSeconds%60) < Double.Epsilon)
            {
                // It's possible that the first value does not lie exactly on an interval point, so we can adjust the 
                // interval to include the previous day if that's within the range.
                if (_alignmentInterval.TotalSeconds > 0)
                {
                    // Stepping back a day keeps the aligned start from landing after the first
                    // value. For example, with a first value at 10:00 and a 12:00 offset, the
                    // first window starts at 12:00 on the previous day.
                    currentTime -= TimeSpan.FromDays(1);
                }
                // Truncates to midnight and then adds the offset. Later values are reached by
                // stepping whole intervals forward from there.
                currentTime = new DateTime(currentTime.Year, currentTime.Month, currentTime.Day).Add(_alignmentInterval);
            }

            var nextTime = currentTime + _interval;

            int numValues = 0;
            float valueSum = 0;

            foreach (var value in inputValues)
            {
                // The value ends inside the current window, so it only adds to the running sum.
                if (value.Time.End < nextTime)
                {
                    if (!Single.IsNaN(value.Value))
                    {
                        valueSum += value.Value;
                        ++numValues;
                    }
                }
                else
                {
                    // The value has left the current window, so the finished window is emitted
                    // first, but only if it held any non-NaN value.
                    if (numValues > 0)
                    {
                        var newValue = new GarrezoParameterValue() 
                                       {
                                           Time = new DataSegmentTime(currentTime, nextTime), 
                                           Value = valueSum/numValues
                                       };
                        result.Add(newValue);
                    }

                    // Skips over empty windows. With a 15-minute interval, a window of 10:00 to
                    // 10:15 and a value ending at 10:47, the loop steps through 10:15 and 10:30
                    // and stops on the 10:45 to 11:00 window.
                    while (value.Time.End >= nextTime)
                    {
                        currentTime = nextTime;
                        nextTime = currentTime + _interval;
                    }

                    // The value that crossed the boundary opens the new window's sum. A NaN value
                    // leaves that window empty.
                    if (!Single.IsNaN(value.Value))
                    {
                        numValues = 1;
                        valueSum = value.Value;
                    }
                    else
                    {
                        numValues = 0;
                        valueSum = 0;
                    }
                }
            }

            // Finish the last remaining value.
            if (numValues > 0)
            {
                // Without this step, the last window would never be emitted, because only a later
                // value triggers output inside the loop.
                var newValue = new GarrezoParameterValue()
                {
                    Time = new DataSegmentTime(currentTime, nextTime),
                    Value = valueSum / numValues
                };
                result.Add(newValue);
            }

            return result;
        }


        #region Private data

        private TimeSpan _interval;
        private bool _alignIntervals;
        private TimeSpan _alignmentInterval;

        #endregion
    }
}
