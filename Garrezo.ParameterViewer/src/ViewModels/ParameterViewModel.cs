using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Garrezo.Logger;
using Garrezo.ParameterViewer.Extensions;
using static Garrezo.ParameterViewer.P6DatabaseExtractor;

namespace Garrezo.ParameterViewer.ViewModels
{
    /// <summary>
    /// One parameter of one subject: its values are read from the subject's results database on
    /// first use and dropped again on Sync. Step plots go through the GapDetector, so breaks in
    /// beat-segmented data stay visible; line plots through the PlotSeriesCache.
    /// </summary>
    public class ParameterViewModel
    {
        /// <summary>
        /// Memory one loaded value takes (value, its time segment and the list slot), used to judge
        /// a load against App.LoadLimitBytes.
        /// </summary>
        private const long BytesPerValue = 64;

        private readonly string _resultsPath;
        private readonly int _channelParameterId;
        private readonly TimeZoneInfo _timeZoneInfo;
        private List<GarrezoParameterValue> _values;
        private PlotSeriesCache _plotSeriesCache;
        private DateTime _resultsWriteTime;

        public ParameterViewModel(string resultsPath, ParameterTypeInfo typeInfo, int channelParameterId, TimeZoneInfo timeZoneInfo)
        {
            _resultsPath = resultsPath;
            _channelParameterId = channelParameterId;
            _timeZoneInfo = timeZoneInfo;
            TypeInfo = typeInfo;
        }

        protected ParameterViewModel(ParameterViewModel modelToCopy, ParameterTypeInfo typeInfo)
            : this(modelToCopy._resultsPath, typeInfo, modelToCopy._channelParameterId, modelToCopy._timeZoneInfo)
        {
        }

        public ParameterTypeInfo TypeInfo { get; private set; }

        public string Name => TypeInfo.Name;

        public string LongName => TypeInfo.DisplayName;

        public virtual List<GarrezoParameterValue> Values
        {
            get
            {
                if (_values != null)
                {
                    return _values;
                }

                _resultsWriteTime = File.GetLastWriteTimeUtc(_resultsPath);
                if (App.LimitLoading)
                {
                    var bytes = GetCountOfParameterValues(_resultsPath, _channelParameterId) * BytesPerValue;
                    if (bytes > App.LoadLimitBytes && !ConfirmLoadOverLimit(bytes))
                    {
                        GarrezoLogger.InfoFormat("Parameter {0} not loaded: {1} bytes over the load limit", LongName, bytes);
                        _values = new List<GarrezoParameterValue>();
                        return _values;
                    }
                }

                _values = GetParameterValues(_resultsPath, _channelParameterId, _timeZoneInfo, DateTime.MinValue, DateTime.MaxValue) ?? new List<GarrezoParameterValue>();
                return _values;
            }
        }

        /// <summary>
        /// Asked once per plot update (App.PromptLimitLoading); the answer holds for the rest of it.
        /// </summary>
        private bool ConfirmLoadOverLimit(long bytes)
        {
            if (App.PromptLimitLoading)
            {
                App.PromptLimitLoading = false;
                var answer = MessageBox.Show(
                    $"Loading {LongName} needs about {bytes / (1024 * 1024)} MB, more than the load limit. Load it anyway?",
                    App.ProgramName, MessageBoxButton.YesNo);
                App.LimitLoading = answer != MessageBoxResult.Yes;
            }
            return !App.LimitLoading;
        }

        /// <summary>
        /// Drops the loaded values so the next read takes them from the database again. A periodic
        /// sync (syncAll false) keeps them while the results file is unchanged.
        /// </summary>
        public virtual void Sync(bool syncAll = false)
        {
            if (!syncAll && _values != null && File.GetLastWriteTimeUtc(_resultsPath) == _resultsWriteTime)
            {
                return;
            }
            _values = null;
            _plotSeriesCache = null;
        }

        public Series CreatePlotSeries(DateTime startTime, DateTime endTime, bool useStairStep)
        {
            if (!useStairStep)
            {
                if (_plotSeriesCache == null)
                {
                    _plotSeriesCache = new PlotSeriesCache(Values);
                }
                return _plotSeriesCache.GetSeries(startTime, endTime, false);
            }

            var gapDetector = new GapDetector();
            foreach (var value in Values)
            {
                if (value.Time.End < startTime)
                    continue;
                if (value.Time.End > endTime)
                    break;
                gapDetector.AddPoint(value);
            }

            var series = gapDetector.GetSeries();
            if (series != null)
            {
                series.TrackerFormatString = OxyPlotExtensions.TrackerDateTimeFormatString();
            }
            return series;
        }

        /// <summary>
        /// One segment per event of the selected type: the values whose end time lies from
        /// TimeBeforeEvent minutes before the event to TimeAfterEvent minutes after it.
        /// </summary>
        public IEnumerable<AlignedParameterSegment> AlignedParameterSegments(List<GarrezoEvent> events, EventAlignmentInfo alignmentInfo)
        {
            var eventType = alignmentInfo?.SelectedEventType;
            if (events == null || eventType == null)
            {
                yield break;
            }

            var before = TimeSpan.FromMinutes(alignmentInfo.TimeBeforeEvent);
            var after = TimeSpan.FromMinutes(alignmentInfo.TimeAfterEvent);
            var values = Values;
            foreach (var ev in events.Where(e => e.EventIndex == eventType.EventIndex))
            {
                var segment = new AlignedParameterSegment(ev);
                foreach (var value in values)
                {
                    var offset = value.Time.End - ev.EventTime;
                    if (offset < -before)
                        continue;
                    if (offset > after)
                        break;
                    segment.Values.Add(new AlignedParameterSegment.AlignedValue(offset, value.Value));
                }
                yield return segment;
            }
        }

        /// <summary>
        /// Series of the aligned segments on a time-from-event axis, titled by event letter and
        /// time; xMin and xMax give the alignment window.
        /// </summary>
        public IEnumerable<Series> AlignToEvent(List<GarrezoEvent> events, EventAlignmentInfo alignmentInfo,
            out TimeSpan xMin, out TimeSpan xMax, bool useStairStep)
        {
            xMin = TimeSpan.Zero;
            xMax = TimeSpan.Zero;
            if (alignmentInfo?.SelectedEventType == null)
            {
                return null;
            }

            xMin = -TimeSpan.FromMinutes(alignmentInfo.TimeBeforeEvent);
            xMax = TimeSpan.FromMinutes(alignmentInfo.TimeAfterEvent);

            var result = new List<Series>();
            foreach (var segment in AlignedParameterSegments(events, alignmentInfo))
            {
                if (!segment.Values.Any())
                    continue;
                var series = useStairStep ? new StairStepSeries { StrokeThickness = 1 } : new LineSeries { StrokeThickness = 1 };
                series.Title = $"{segment.Event.EventLetter} {segment.ReferenceTime}";
                foreach (var value in segment.Values)
                {
                    series.Points.Add(new DataPoint(TimeSpanAxis.ToDouble(value.Offset), value.Value));
                }
                result.Add(series);
            }
            return result;
        }
    }
}
