using System;
using System.Collections.Generic;
using System.Linq;

using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

using Garrezo.Logger;
using Garrezo.ParameterViewer.Extensions;

using static Garrezo.ParameterViewer.P6DatabaseExtractor;


namespace Garrezo.ParameterViewer
{
    /// <summary>
    /// Maintains the cache of OxyPlot series for a computed parameter. When there
    /// are fewer than 2,000 values all of them are plotted. Otherwise, when a wide
    /// range of data is in view, only the minimum and maximum value of each day or
    /// hour are plotted. The series is a StairStepSeries or a LineSeries depending
    /// on the caller's choice.
    /// </summary>
    class PlotSeriesCache
    {
        #region Constructor

        /// <summary>
        /// Values must be in ascending Time.End order: the first and last give the data range, and
        /// ComputeRange stops at the first value past its end. Null is treated as an empty list.
        /// </summary>
        public PlotSeriesCache(List<GarrezoParameterValue> values)
        {
            _values = values;
            if (values == null)
            {
                _numValues = 0;
            }
            else
            {
                _numValues = _values.Count;
            }

            // Sentinel range for empty data; GetSeries returns null before it is ever used.
            if (_numValues == 0)
            {
                _minTime = DateTime.MinValue;
                _maxTime = DateTime.MaxValue;
                return;
            }

            _minTime = _values[0].Time.End;
            _maxTime = _values[_numValues - 1].Time.End;
        }

        #endregion


        /// <summary>
        /// Returns null when there are no values. Each cached series keeps the useStairStep choice
        /// of the call that built it.
        /// </summary>
        public Series GetSeries(DateTime beginTime, DateTime endTime, bool useStairStep)
        {
            if (_numValues == 0)
            {
                return null;
            }

            // Under 2,000 values the whole set is built once and reused, whatever range is in
            // view.
            if (_numValues < MaxValues)
            {
                if (_seriesAll != null)
                {
                    return _seriesAll;
                }

                _seriesAll = ComputeRange(_minTime, _maxTime, useStairStep);
                GarrezoLogger.InfoFormat("PlotSeriesCache.GetValues(all: {0}, {1}) [{2} points]", _minTime, _maxTime,
                                         _seriesAll.Points.Count);
                return _seriesAll;
            }

            TimeSpan viewableTimeSpan;

            // An unset bound on either side means the whole data range is judged.
            if (DateTime.MinValue == beginTime || DateTime.MaxValue == endTime)
            {
                viewableTimeSpan = _maxTime - _minTime;
            }
            else
            {
                viewableTimeSpan = endTime - beginTime;
            }

            // Over 250 days in view gives daily min/max, and over 250 hours (about 10.4 days)
            // gives hourly. Example: a 30-day view is 720 hours, so hourly; a 300-day view is
            // daily. Both are built from all values once and cached.
            if (viewableTimeSpan > TimeSpan.FromDays(ResolutionThreshold))
            {
                if (_seriesByDay != null)
                {
                    return _seriesByDay;
                }
                _seriesByDay = ComputeMinMax(TimeSpan.FromDays(1), useStairStep);
                return _seriesByDay;
            }

            if (viewableTimeSpan > TimeSpan.FromHours(ResolutionThreshold))
            {
                if (_seriesByHour != null)
                {
                    return _seriesByHour;
                }
                _seriesByHour = ComputeMinMax(TimeSpan.FromHours(1), useStairStep);
                return _seriesByHour;
            }

            // The raw range below is rebuilt on every call and never cached.
            if (DateTime.MinValue == beginTime)
            {
                beginTime = _minTime;
            }

            if (DateTime.MinValue == endTime)
            {
                endTime = _maxTime;
            }

            var results = ComputeRange(beginTime, endTime, useStairStep);
            if (results == null)
            {
                GarrezoLogger.InfoFormat("PlotSeriesCache.GetValues({0}, {1}) resulted in an empty series", beginTime,
                                         endTime);
            }
            else
            {
                GarrezoLogger.InfoFormat("PlotSeriesCache.GetValues({0}, {1}) [{2} points]", beginTime, endTime,
                                         results.Points.Count);
            }
            return results;
        }


        /// <summary>
        /// Reduces each interval to its minimum and maximum. Intervals start at the first value's
        /// End time, not at calendar hours or days. A value exactly on a boundary belongs to the
        /// interval it ends. Intervals with no non-NaN value add no points.
        /// </summary>
        private LineSeries ComputeMinMax(TimeSpan interval, bool useStairStep)
        {
            LineSeries result;

            if (useStairStep)
            {
                result = new StairStepSeries()
                         {
                             StrokeThickness = 1,
                         };
            }
            else
            {
                result = new LineSeries()
                         {
                             StrokeThickness = 1,
                         };
            }
            result.TrackerFormatString = OxyPlotExtensions.TrackerDateTimeFormatString();

            var currentTime = DateTime.MinValue;
            bool firstValue = true;

            var runningMin = Single.MaxValue;
            var runningMax = Single.MinValue;
            var minTime = DateTime.MinValue;
            var maxTime = DateTime.MinValue;

            foreach (var value in _values)
            {
                if (firstValue)
                {
                    // Initialize everything with the first value.
                    runningMin = value.Value;
                    runningMax = value.Value;
                    minTime = value.Time.End;
                    maxTime = minTime;

                    // Example: with the first value at 10:30 and hourly intervals, the first
                    // interval closes at 11:30.
                    currentTime = value.Time.End + interval;
                    // Because there's no previous value, just ignore the interval.
                    firstValue = false;
                    continue;
                }

                // The current point takes us into the next interval, so
                // go ahead and set the points of the previous computed value
                // and compute the next one.
                if (value.Time.End > currentTime)
                {
                    // runningMin could be greater than max if there are no values. In that case, skip this entirely.
                    if (Math.Abs(Single.MinValue - runningMax) > Single.Epsilon)
                    {
                        float minTopValue;
                        float minBottomValue;
                        DateTime minTopTime;
                        DateTime minBottomTime;

                        // Emits up to two points per interval in time order, so the line never
                        // steps backwards. Example: 5 at 10:10, 9 at 10:20 and 2 at 10:40 give
                        // (10:20, 9) then (10:40, 2).
                        if (minTime < maxTime)
                        {
                            minTopValue = runningMin;
                            minTopTime = minTime;
                            minBottomValue = runningMax;
                            minBottomTime = maxTime;
                        }
                        else
                        {
                            minTopValue = runningMax;
                            minTopTime = maxTime;
                            minBottomValue = runningMin;
                            minBottomTime = minTime;
                        }

                        // Plot two points, the first at the lower time, the second at the higher time.
                        var targetPoint = new DataPoint(DateTimeAxis.ToDouble(minTopTime), minTopValue);
                        result.Points.Add(targetPoint);

                        // Equal min and max yield a single point.
                        if (Math.Abs(runningMin - runningMax) > Single.Epsilon)
                        {
                            targetPoint = new DataPoint(DateTimeAxis.ToDouble(minBottomTime), minBottomValue);
                            result.Points.Add(targetPoint);
                        }
                    }

                    // Compute the next interval.
                    currentTime += interval;

                    // Reset the min and max.
                    runningMin = Single.MaxValue;
                    runningMax = Single.MinValue;
                }

                // If we allow NaNs then you end up with a point "NaN" every time we go past the
                // interval. For example, if there's heart rate data every minute, and the computed 
                // interval is one hour, then there will be NaN points within the gaps. When this
                // is graphed as part of a single series WPF will want to try to plot a flat line to
                // a NaN value, and that's bad. The least intrusive work around is to skip NaN values
                // here and verify that the max is no longer at its reset value before plotting the points.
                if (!Single.IsNaN(value.Value))
                {
                    // Strict comparisons keep the earliest time when a minimum or maximum value
                    // repeats.
                    if (runningMin > value.Value)
                    {
                        runningMin = value.Value;
                        minTime = value.Time.End;
                    }

                    if (runningMax < value.Value)
                    {
                        runningMax = value.Value;
                        maxTime = value.Time.End;
                    }
                }
            }

            // Flushes the last interval. This block mirrors the one inside the loop, so changes
            // must go into both.
            if (Math.Abs(Single.MinValue - runningMax) > Single.Epsilon)
            {
                float minTopValue;
                float minBottomValue;
                DateTime minTopTime;
                DateTime minBottomTime;

                if (minTime < maxTime)
                {
                    minTopValue = runningMin;
                    minTopTime = minTime;
                    minBottomValue = runningMax;
                    minBottomTime = maxTime;
                }
                else
                {
                    minTopValue = runningMax;
                    minTopTime = maxTime;
                    minBottomValue = runningMin;
                    minBottomTime = minTime;
                }

                // Plot two points, the first at the lower time, the second at the higher time.
                var targetPoint = new DataPoint(DateTimeAxis.ToDouble(minTopTime), minTopValue);
                result.Points.Add(targetPoint);

                if (Math.Abs(runningMin - runningMax) > Single.Epsilon)
                {
                    targetPoint = new DataPoint(DateTimeAxis.ToDouble(minBottomTime), minBottomValue);
                    result.Points.Add(targetPoint);
                }
            }
            GarrezoLogger.Info(String.Format("ComputeMinMax({0}) [{1} points]", interval, result.Points.Count));
            return result;
        }

        /// <summary>
        /// Computes a plot series of all values between the given beginning and ending times.
        /// </summary>
        /// <param name="beginTime"></param>
        /// <param name="endTime"></param>
        private LineSeries ComputeRange(DateTime beginTime, DateTime endTime, bool useStairStep)
        {
            LineSeries result;

            if (useStairStep)
            {
                result = new StairStepSeries()
                         {
                             StrokeThickness = 1,
                         };
            }
            else
            {
                result = new LineSeries()
                         {
                             StrokeThickness = 1,
                         };
            }
            result.TrackerFormatString = OxyPlotExtensions.TrackerDateTimeFormatString();

            // Both bounds are inclusive. NaN values are passed through here, unlike in
            // ComputeMinMax.
            foreach (var value in _values)
            {
                if (value.Time.End < beginTime)
                {
                    continue;
                }

                if (value.Time.End > endTime)
                {
                    break;
                }

                var targetPoint = new DataPoint(DateTimeAxis.ToDouble(value.Time.End), value.Value);
                result.Points.Add(targetPoint);
            }
            
            return result;
        }



        /// <summary>
        /// At 2,000 data points, whether you're looking at the entire month, hour, or 30 second
        /// range, WPF isn't any slower. So there's no point in trimming the data unless it's
        /// larger than this size.
        /// </summary>
        private const Int64 MaxValues = 2000;

        /// <summary>
        /// If over 250 days of data are in view then we compute minimum and maximum values for each
        /// day of data. If over 250 hours of data are in view, then we compute minimum and maximum
        /// values for each hour. Otherwise we include all points.
        /// 
        /// The reason for this is that at each level when zoomed out the y scale no longer matches that
        /// of the user displayed actual readings. This would be fine if the y axis was also normalized,
        /// but it's not and doesn't make sense to be.
        /// </summary>
        private const Int64 ResolutionThreshold = 250;



        #region Private data

        private LineSeries _seriesAll;
        private LineSeries _seriesByHour;
        private LineSeries _seriesByDay;
        private readonly List<GarrezoParameterValue> _values;
        private readonly int _numValues;
        private readonly DateTime _minTime;
        private readonly DateTime _maxTime;

        #endregion
    }
}
