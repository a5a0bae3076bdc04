using System;
using System.Linq;

using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using static Garrezo.ParameterViewer.P6DatabaseExtractor;


namespace Garrezo.ParameterViewer
{

    /// <summary>
    /// OxyPlot cannot handle missing data unless they's specifically
    /// inserted into the collection with a null DataPoint value.  This
    /// class manages this scenario which occurs with beat-segmented
    /// parameter data. When a gap is detected, a DataPoint.Undefined is
    /// inserted.
    /// </summary>
    class GapDetector
    {
        #region Constructor

        public GapDetector()
        {
            _plotSeries = new StairStepSeries()
                          {
                              StrokeThickness = 1,
                          };
            _lastTime = DateTime.MinValue;
            _lastSpan = TimeSpan.Zero;
        }


        #endregion


        #region Public methods

        /// <summary>
        /// Convenience method that invokes
        /// AddPoint(value.Time.End, value.Value)
        /// </summary>
        /// <param name="value"></param>
        public void AddPoint(GarrezoParameterValue value)
        {
            AddPoint(value.Time.End, value.Value);
        }


        /// <summary>
        /// Adds a time/value pair. NaN values are skipped. Time must
        /// always be passed in increasing order. Last time/value passed may not
        /// be greater than the time passed in this call.
        /// </summary>
        public void AddPoint(DateTime time, float value)
        {
            // NaN is skipped before the order check, so a NaN with an earlier time never throws.
            if (Single.IsNaN(value))
            {
                return;
            }

            if (time < _lastTime)
            {
                throw new Exception("Data points not properly ordered.");
            }

            // The first point only records its time and the second fixes the expected spacing, so
            // gaps are judged from the third point on.
            if (TimeSpan.Zero == _lastSpan)
            {
                if (_lastTime != DateTime.MinValue)
                {
                    _lastSpan = time - _lastTime;
                }
            }
            else
            {
                var span = time - _lastTime;
                // Any change in spacing becomes the new expected spacing, whether or not a break
                // is drawn. Example: 1 s steps then a 30 s jump insert a break and expect 30 s;
                // the next 1 s step differs but is under 10 s, so no break.
                if (span != _lastSpan)
                {
                    // If the gap is less than 10 seconds, we might not notice
                    // it visually. We're only looking for obvious spans.
                    if (span > TimeSpan.FromSeconds(10))
                    {
                        // Undefined makes OxyPlot end the line here and start a new one at the
                        // next point.
                        _plotSeries.Points.Add(DataPoint.Undefined);
                    }
                    _lastSpan = span;
                }
                // else - same delta, no need to do anything
            }

            var targetPoint = new DataPoint(DateTimeAxis.ToDouble(time), value);
            _plotSeries.Points.Add(targetPoint);

            _lastTime = time;
        }


        /// <summary>
        /// Returns the StairStepSeries holding the added points, or null
        /// when no points were added.
        /// </summary>
        public Series GetSeries()
        {
            // Callers must handle null when no non-NaN point was added.
            if (!_plotSeries.Points.Any())
            {
                return null;
            }
            return _plotSeries;
        }

        #endregion


        #region Private data

        private DataPointSeries _plotSeries;

        private DateTime _lastTime;

        private TimeSpan _lastSpan;

        #endregion
    }
}
