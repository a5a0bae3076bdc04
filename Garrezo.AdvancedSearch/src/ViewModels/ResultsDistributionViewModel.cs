/*
 * Draws a histogram of search match counts over the review data's time range, one bar per bin of
 * BinLength minutes, with coral bands over bins that have too little analysis data and red bars
 * for the results that are currently visible. Reset loads a search and calls DisplayBins, which
 * sizes the bins, sets the time axis and starts a background thread. That thread queries a count
 * for each bin and posts the list to the dispatcher, where BinResultsAvailable adds the bar series
 * and both overlays. A run counter and a stop event make results from older runs be dropped. All
 * times are nanoseconds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using Garrezo.AdvancedSearch.Infrastructure;
using Garrezo.AdvancedSearch.Interfaces;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Models.DomainModel;
using Garrezo.AdvancedSearch.Models.Service;
using Garrezo.Logger;

namespace Garrezo.AdvancedSearch.ViewModels
{
    /// <summary>
    /// One bar of the histogram: Value is the bin's match count and Label is that count as text,
    /// read by the category axis through LabelField.
    /// </summary>
    public class HistogramBin
    {
        public string Label { get; set; }
        public double Value { get; set; }
    }

    public class ResultsDistributionViewModel : NotifyPropertyChanged
    {
        /// <summary>
        /// Static, so one event is shared by every instance: DisplayBins sets it to make a running
        /// calculation thread stop at its next bin, then resets it just before starting the new
        /// thread.
        /// </summary>
        private static readonly ManualResetEvent StopCalcThread = new ManualResetEvent(false);
        /// <summary>
        /// Monitor locks are reentrant, so methods that call each other while holding it take it
        /// again without blocking. For example, BinResultsAvailable calls UpdateInvalidRegions,
        /// which calls IsBinValid.
        /// </summary>
        private readonly object _lock = new object();
        // Counts the calculation runs; a run whose number is no longer current posts nothing.
        private int _calcRun;
        /// <summary>
        /// The one list bound as ItemsSource to both the category axis and the bar series, so it is
        /// cleared and refilled in place, never replaced.
        /// </summary>
        private readonly List<HistogramBin> _bins;
        /// <summary>
        /// Start and end of the data range, set by Reset from the review; bin 0 starts at
        /// _startTime.
        /// </summary>
        private long _startTime;
        private long _endTime;
        /// <summary>
        /// -1 while no search is loaded; UpdateInvalidRegions and UpdateVisibleResults draw nothing
        /// then.
        /// </summary>
        private long _channel;
        private readonly IGarrezoReview _garrezoReview;
        private readonly ISearchConfig _searchConfig;
        private readonly IReviewConfig _reviewConfig;
        private readonly IAdvancedSearchViewModel _advSearchVm;
        private readonly ISearchService _searchService;
        private readonly Dispatcher _dispatcher;
        private Search _search;
        private MatchResultType _resultsType;
        /// <summary>
        /// Upper limit on bins, recomputed from the plot width on each DisplayBins.
        /// </summary>
        private int _maxBinCount = 1000;
        /// <summary>
        /// Number of bins covering _startTime to _endTime, counting a final partial bin; set by
        /// DisplayBins.
        /// </summary>
        public int BinCount { get; private set; }

        /// <summary>
        /// Each get wraps the live _bins list, so the result shows later refills and is not a
        /// snapshot.
        /// </summary>
        public ReadOnlyCollection<HistogramBin> Bins { get => new ReadOnlyCollection<HistogramBin>(_bins); }

        public PlotModel DistributionHistogram { get; private set; }

        /// <summary>
        /// True when DisplayBins found more bins than fit and started no calculation.
        /// </summary>
        public bool BinLengthTooSmall { get; private set; }

        public bool ShowTimeAxis
        {
            // The value lives in the search config, so setting it changes that config, not a field
            // of this object.
            get => _searchConfig.ShowHistogramTimeAxis;
            private set
            {
                _searchConfig.ShowHistogramTimeAxis = value;
                OnPropertyChanged("ShowTimeAxis");
            }
        }

        public ICommand ToggleTimeAxisCommand { get; private set; }

        public event EventHandler<SyncInfoEventArgs> InternalSyncEvent;

        public ResultsDistributionViewModel(IAdvancedSearchViewModel advSearchVm, ISearchConfig searchConfig, IReviewConfig reviewConfig, IGarrezoReview garrezoReview, ISearchService searchService)
        {
            // Every method takes this lock because the calculation thread reads the search state
            // while the UI thread changes it.
            lock (_lock)
            {
                _garrezoReview = garrezoReview;
                _advSearchVm = advSearchVm;
                _searchConfig = searchConfig;
                _reviewConfig = reviewConfig;
                _searchService = searchService;
                _dispatcher = Dispatcher.CurrentDispatcher;

                _advSearchVm.NotifyVisibleSegmentsChanged(OnVisibleSegmentsChanged);

                _bins = new List<HistogramBin>();

                ToggleTimeAxisCommand = new RelayCommand(OnToggleTimeAxis);

                DistributionHistogram = new PlotModel();
                // Places bar i at index i, 0 to BinCount-1; it is hidden and has no gap, so the
                // bars touch and the time axis supplies the visible labels.
                DistributionHistogram.Axes.Add(new CategoryAxis
                {
                    Position = AxisPosition.Bottom,
                    ItemsSource = _bins,
                    LabelField = "Label",
                    GapWidth = 0,
                    IsAxisVisible = false,
                    IsPanEnabled = false,
                    IsZoomEnabled = false
                });
                // The count axis starts at zero, with 10% headroom above the tallest bar.
                DistributionHistogram.Axes.Add(new LinearAxis
                {
                    Position = AxisPosition.Left,
                    MinimumPadding = 0,
                    MaximumPadding = 0.1,
                    AbsoluteMinimum = 0,
                    IsPanEnabled = false,
                    IsZoomEnabled = false
                });
                // The time axis must stay the third axis added: the code reaches it as Axes[2].
                if (_reviewConfig.P3Version == GarrezoVersion.Garrezo5X)
                {
                    DistributionHistogram.Axes.Add(new TimeSpanAxis
                    {
                        Position = AxisPosition.Bottom,
                        IsAxisVisible = ShowTimeAxis,
                        IsPanEnabled = false,
                        IsZoomEnabled = false
                    });
                }
                else
                {
                    // Wall-clock axis; Formatter gives each tick a two-line date and time label.
                    DistributionHistogram.Axes.Add(new DateTimeAxis()
                    {
                        IsAxisVisible = ShowTimeAxis,
                        IsPanEnabled = false,
                        IsZoomEnabled = false,
                        TimeZone = null,
                        IntervalType = DateTimeIntervalType.Auto,
                        MinorIntervalType = DateTimeIntervalType.Auto,
                        LabelFormatter = Formatter
                    });
                }

                DistributionHistogram.TrackerChanged += OnDistributionHistogramTrackerChanged;
            }
        }

        /// <summary>
        /// Turns an axis value into two lines: the date, then the time of day with milliseconds.
        /// </summary>
        private static string Formatter(double value)
        {
            var datetime = DateTimeAxis.ToDateTime(value);
            return datetime.ToString("M/d/yyyy") + Environment.NewLine + datetime.ToString("h:mm:ss.fff tt");
        }

        private void OnDistributionHistogramTrackerChanged(object sender, TrackerEventArgs trackerEventArgs)
        {
            lock (_lock)
            {
                // No bar is under the pointer, so the tracker text is left as it is.
                if (trackerEventArgs.HitResult == null)
                {
                    return;
                }

                // The bar index is the bin number, and the bin starts that many bin lengths after
                // _startTime. With BinLength 5, a bin is 300,000,000,000 ns, so bin 2 starts 600 s
                // after the data start.
                int bin = (int)(trackerEventArgs.HitResult.Index);
                long binduration = _advSearchVm.BinLength * 60L * 1000000000L;
                long time = _startTime + binduration * bin;
                double count = _bins[bin].Value;

                // Garrezo6X shows the bin start as wall-clock time; other versions pass the start
                // in seconds to the review and show the elapsed time with the milliseconds after a
                // dot.
                if (_reviewConfig.P3Version == GarrezoVersion.Garrezo6X)
                {
                    var realtime = _garrezoReview.GetRealTimeFromElapsedTime(time);
                    trackerEventArgs.HitResult.Text = string.Format("count: {0}\nstart: {1}", count, realtime.ToString("M/d/yyyy h:mm:ss.fff tt"));
                }
                else
                {
                    _garrezoReview.GetElapsedTimeString(time / 1e9, out var elapsedTime, out var elapsedMSec, 3);
                    trackerEventArgs.HitResult.Text = string.Format("count: {0}\nstart: {1}", count, elapsedTime + "." + elapsedMSec);
                }
            }
        }

        private void OnToggleTimeAxis(object parameter)
        {
            lock (_lock)
            {
                // Flips the stored setting and the time axis together so they stay in step,
                // redraws without updating data, and tells listeners through InternalSyncEvent.
                ShowTimeAxis = !ShowTimeAxis;
                DistributionHistogram.Axes[2].IsAxisVisible = ShowTimeAxis;
                DistributionHistogram.InvalidatePlot(false);
                InternalSyncEvent?.Invoke(this, new SyncInfoEventArgs(0, null));
            }
        }

        /// <summary>
        /// Registered with the advanced search view model in the constructor. Both overlays are
        /// rebuilt from scratch here, which is why all annotations are cleared first while the bar
        /// series stays.
        /// </summary>
        private void OnVisibleSegmentsChanged(object sender, EventArgs eventArgs)
        {
            lock (_lock)
            {
                DistributionHistogram.Annotations.Clear();
                UpdateInvalidRegions();
                UpdateVisibleResults();
            }
        }

        private void UpdateInvalidRegions()
        {
            lock (_lock)
            {
                // Overlays need a completed search loaded by Reset; otherwise nothing is drawn.
                if (-1 == _channel || null == _search)
                {
                    return;
                }

                if (_search.Status != SearchStatus.Completed)
                {
                    return;
                }

                // With no results there are no bars, so no bands are added.
                if (_searchService.GetMatchResultsCount(_search, _resultsType) > 0)
                {
                    var analysisSegments = _garrezoReview.GetAnalysisSegments(_channel);
                    // Passed by reference so each bin resumes the segment scan where the previous
                    // bin stopped, instead of rescanning from the first segment.
                    int analysisSegIndex = 0;
                    for (int bin = 0; bin < BinCount; bin++)
                    {
                        if (!IsBinValid(bin, ref analysisSegIndex, analysisSegments))
                        {
                            // The band covers the bar's slot, index ± 0.5. With no Y limits set,
                            // it spans the plot's height, and it is drawn below the bars.
                            var rectangle1 = new RectangleAnnotation
                            {
                                MinimumX = bin - 0.5,
                                MaximumX = bin + 0.5,
                                Fill = OxyColors.Coral,
                                StrokeThickness = 1,
                                Stroke = OxyColors.White,
                                Layer = AnnotationLayer.BelowSeries,
                            };
                            DistributionHistogram.Annotations.Add(rectangle1);
                        }
                    }
                }

                DistributionHistogram.InvalidatePlot(true);
            }
        }

        private void UpdateVisibleResults()
        {
            lock (_lock)
            {
                if (-1 == _channel || null == _search)
                {
                    return;
                }

                if (_search.Status != SearchStatus.Completed)
                {
                    return;
                }

                if (_searchService.GetMatchResultsCount(_search, _resultsType) > 0)
                {
                    var binCounts = new Dictionary<int, int>();

                    List<MatchResultSegment> segments = _advSearchVm.GetVisibleSegments();
                    // A zero or negative bin length would divide by zero in the loop below, so the
                    // method stops.
                    long binduration = _advSearchVm.BinLength * 60L * 1000000000L;
                    if (0 >= binduration)
                    {
                        return;
                    }
                    foreach (MatchResultSegment seg in segments)
                    {
                        int result;
                        // Integer division picks the bin: with _startTime 0 and 300 s bins, a
                        // segment at 650 s lands in bin 2.
                        int bin = (int)((seg.LogTime - _startTime) / binduration);
                        if (binCounts.TryGetValue(bin, out result))
                        {
                            binCounts[bin]++;
                        }
                        else
                        {
                            binCounts.Add(bin, 1);
                        }
                    }

                    // Each red bar sits on the same slot as its histogram bar and is as tall as
                    // the number of visible segments in that bin.
                    foreach (KeyValuePair<int, int> kvp in binCounts)
                    {
                        var rectangle2 = new RectangleAnnotation
                        {
                            MinimumX = kvp.Key - 0.5,
                            MaximumX = kvp.Key + 0.5,
                            MinimumY = 0,
                            MaximumY = kvp.Value,
                            Fill = OxyColors.Red,
                            StrokeThickness = 1,
                            Stroke = OxyColors.White,
                        };
                        DistributionHistogram.Annotations.Add(rectangle2);
                    }
                }

                DistributionHistogram.InvalidatePlot(true);
            }
        }

        /// <summary>
        /// Runs on the background thread started by DisplayBins. It copies the search state under
        /// the lock, then queries the counts with the lock released, so the UI thread can take the
        /// lock while the service calls run.
        /// </summary>
        private void CalculateBinValues(int run)
        {
            GarrezoLogger.InfoFormat("ResultsDistribution : CalculateBinValues()  Thread ID = {0} ", Thread.CurrentThread.ManagedThreadId);

            long binDurationNs = _advSearchVm.BinLength * 60L * 1000000000L;
            Search search;
            long calcStartTime;
            int binCount;
            MatchResultType resultsType;
            lock (_lock)
            {
                search = _search;
                calcStartTime = _startTime;
                binCount = BinCount;
                resultsType = _resultsType;
            }
            var bins = new List<HistogramBin>();
            // If the search is gone from the config, an empty list is posted and the histogram
            // shows no bars.
            if (null != search && null != _searchConfig.GetSearch(search.Id))
            {
                for (int bin = 0; bin < binCount; bin++)
                {
                    // Stops at the next bin once the stop event is set or a newer run has taken
                    // _calcRun.
                    if (StopCalcThread.WaitOne(0) || run != Volatile.Read(ref _calcRun))
                    {
                        break;
                    }

                    // Bins are appended in order, so bins[bin] is the element just added. A
                    // stop or failure leaves the list short.
                    bins.Add(new HistogramBin());
                    long startTime = calcStartTime + binDurationNs * bin;
                    long endTime = startTime + binDurationNs;

                    long count = _searchService.GetResultsCountInRangeUsingLogTime(search, startTime, endTime, resultsType);
                    // A count of -1 from the service ends the loop; the bins gathered so far are
                    // still posted.
                    if (count == -1)
                    {
                        break;
                    }

                    bins[bin].Value = count;
                    bins[bin].Label = bins[bin].Value.ToString(CultureInfo.InvariantCulture);
                    GarrezoLogger.InfoFormat("ResultsDistribution : DisplayBins()  bin start time = {0}, count = {1} ", startTime, bins[bin].Value);
                }
            }
            // A run that sees the stop event set posts nothing.
            if (!StopCalcThread.WaitOne(0))
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    lock (_lock)
                    {
                        // Checked again on the UI thread: a Reset or DisplayBins between posting
                        // and this callback increments _calcRun, and the stale list is dropped.
                        if (run != _calcRun)
                        {
                            return;
                        }
                        _bins.Clear();
                        _bins.AddRange(bins);
                    }
                    BinResultsAvailable();
                }));
            }

            GarrezoLogger.InfoFormat("ResultsDistribution : CalculateBinValues() Posted BinResultsAvailable Thread ID = {0} ", Thread.CurrentThread.ManagedThreadId);
        }

        /// <summary>
        /// Runs on the dispatcher thread after _bins is refilled. It replaces the series with a bar
        /// series over _bins and redraws both overlays.
        /// </summary>
        private void BinResultsAvailable()
        {
            GarrezoLogger.InfoFormat("ResultsDistribution : BinResultsAvailable()  Thread ID = {0} ", Thread.CurrentThread.ManagedThreadId);

            lock (_lock)
            {
                ClearDistributionHistogram();

                var series = new BarSeries
                {
                    ItemsSource = _bins,
                    ValueField = "Value",
                    StrokeThickness = 1,
                    StrokeColor = OxyColors.White
                };

                DistributionHistogram.Series.Add(series);
                UpdateInvalidRegions();
                UpdateVisibleResults();
                DistributionHistogram.InvalidatePlot(true);
            }
        }

        /// <summary>
        /// Loads a search for display. It first drops any shown histogram and in-flight run and
        /// blanks the time axis, so an early return leaves an empty plot. Only a completed search
        /// still present in the config goes on to read the data range and call DisplayBins.
        /// </summary>
        public void Reset(Search search, MatchResultType type)
        {
            lock (_lock)
            {
                GarrezoLogger.InfoFormat("ResultsDistributionViewModel : OnChannelListSelectionChanged called for channel: {0}, search: {1}", search == null ? "null" : search.PrimaryChannel.Label, search == null ? "null" : (search.SearchDefinition == null ? "null" : search.SearchDefinition.Name));

                ClearDistributionHistogram();
                // Makes the results of any running calculation stale.
                ++_calcRun;

                _resultsType = type;
                // Cleared before the checks so the overlays stay off if a later check returns
                // early.
                _channel = -1;
                _search = null;

                DistributionHistogram.Axes[2].Minimum = 0;
                DistributionHistogram.Axes[2].Maximum = 0;
                DistributionHistogram.Axes[2].IsAxisVisible = false;

                DistributionHistogram.InvalidatePlot(false);

                if (null == search)
                {
                    return;
                }

                _channel = search.PrimaryChannel.Id;
                _search = search;

                if (null == _search || null == _searchConfig.GetSearch(_search.Id))
                {
                    return;
                }

                if (_search.Status != SearchStatus.Completed)
                {
                    return;
                }

                DistributionHistogram.Axes[2].IsAxisVisible = ShowTimeAxis;

                _startTime = _garrezoReview.GetDataStartTime();
                _endTime = _garrezoReview.GetDataEndTime();

                DisplayBins();
            }
        }

        /// <summary>
        /// Recomputes the bins for the search and data range from the last Reset; BinLength and the
        /// plot width are read again.
        /// </summary>
        public void OnSettingsChanged()
        {
            DisplayBins();
        }

        /// <summary>
        /// Removes the bars and overlays but keeps the axes and their ranges.
        /// </summary>
        public void ClearDistributionHistogram()
        {
            lock (_lock)
            {
                DistributionHistogram.Series.Clear();
                DistributionHistogram.Annotations.Clear();
                DistributionHistogram.InvalidatePlot(true);
            }
        }

        /// <summary>
        /// Decides whether a bin has enough analysis data. It adds up the time not covered by
        /// analysis segments: the gap before each segment's start, clipped to the bin end, plus any
        /// gap after the last segment reached. The bin is valid when that gap is at most 100 −
        /// DataPercentage percent of the bin. Example: a 10-minute bin with 3 minutes uncovered is
        /// 30%; with DataPercentage 80 the limit is 20%, so the bin is invalid and gets a coral
        /// band.
        /// </summary>
        public bool IsBinValid(int bin, ref int analysisSegIndex, IChannelSegments analysisSegments)
        {
            lock (_lock)
            {
                long binduration = _advSearchVm.BinLength * 60L * 1000000000L;
                long binStartTime = _startTime + bin * binduration;
                long binEndTime = binStartTime + binduration;

                long t = binStartTime;
                long numSegs = analysisSegments.GetNumSegments();
                long length = 0;
                for (int i = analysisSegIndex; i < numSegs; ++i)
                {
                    // Left at the segment where the scan stopped, which may reach into the next
                    // bin, so the caller's next call starts there.
                    analysisSegIndex = i;
                    SegmentTime segment = analysisSegments.GetSegmentAt(analysisSegIndex);
                    length += Math.Min(binEndTime, Math.Max(segment.StartTime, t)) - t;
                    t = segment.EndTime;
                    if (t >= binEndTime)
                    {
                        break;
                    }
                }
                if (t < binEndTime)
                {
                    length += (binEndTime - t);
                }

                // A zero or negative bin length marks the bin invalid.
                if (binduration > 0)
                {
                    double dataPercent = (double)length / binduration * 100.0;
                    return dataPercent <= (100.0 - _advSearchVm.DataPercentage);
                }
                return false;
            }
        }

        /// <summary>
        /// Starts a fresh calculation: it stops any running one, clears the plot, sizes and checks
        /// the bins, sets the time axis range and starts CalculateBinValues on a new background
        /// thread. It returns 0 once the thread is started. It returns -1, with nothing drawn, when
        /// the bin length is not positive or there are too many bins.
        /// </summary>
        public long DisplayBins()
        {
            GarrezoLogger.InfoFormat("ResultsDistribution : DisplayBins()  Thread ID = {0} ", Thread.CurrentThread.ManagedThreadId);

            // Set before the new run number is taken, so an older thread stops at its next bin
            // check.
            StopCalcThread.Set();

            int run;
            lock (_lock)
            {
                run = ++_calcRun;
            }
            Thread binCalc = new Thread(() => CalculateBinValues(run))
            {
                IsBackground = true,
                Name = "BinCalcThread"
            };

            lock (_lock)
            {
                ClearDistributionHistogram();

                _bins.Clear();

                BinLengthTooSmall = false;
                OnPropertyChanged(() => BinLengthTooSmall);

                // The limit is half of Width minus Left of the plot area: 860 − 60 = 800 gives 400
                // bins. Before the plot has a size, 1000 is used, giving 500.
                _maxBinCount = (int)(DistributionHistogram.PlotArea.Width - DistributionHistogram.PlotArea.Left);

                if (_maxBinCount <= 0)
                {
                    _maxBinCount = 1000;
                }

                _maxBinCount /= 2;

                long binDurationNs = _advSearchVm.BinLength * 60L * 1000000000L;

                if (0 >= binDurationNs)
                {
                    return -1;
                }

                // Add a bin for the partial bin at the end. (Otherwise part of the data will be missing.)
                double numBinsD = ((double)(_endTime - _startTime)) / binDurationNs;  // Fractional number of bins
                // Example: a 23-minute range with 5-minute bins gives 4.6, so 4 whole bins plus 1
                // partial, and BinCount is 5. A 20-minute range gives exactly 4.
                BinCount = (int)numBinsD;  // Number of whole bins.
                BinCount += (BinCount < numBinsD) ? 1 : 0;

                // Too many bins.
                if (BinCount > _maxBinCount)
                {
                    BinLengthTooSmall = true;
                    OnPropertyChanged(() => BinLengthTooSmall);
                    return -1;
                }

                // The 5X time axis is in seconds, so its range is the start in seconds plus
                // BinCount bin lengths. Other versions convert both ends to wall-clock time.
                if (_reviewConfig.P3Version == GarrezoVersion.Garrezo5X)
                {
                    DistributionHistogram.Axes[2].Minimum = ((double)_startTime) / 1e9;
                    DistributionHistogram.Axes[2].Maximum = DistributionHistogram.Axes[2].Minimum + (BinCount * _advSearchVm.BinLength * 60);
                }
                else
                {
                    DistributionHistogram.Axes[2].Minimum = DateTimeAxis.ToDouble(_garrezoReview.GetRealTimeFromElapsedTime(_startTime));
                    DistributionHistogram.Axes[2].Maximum = DateTimeAxis.ToDouble(_garrezoReview.GetRealTimeFromElapsedTime(_startTime + ((long)BinCount * _advSearchVm.BinLength) * 60L * 1000000000L));
                }

                // Reset only here, just before the new thread starts, so the stop signal stayed
                // set for the old thread while this method ran.
                StopCalcThread.Reset();
                binCalc.Start();
            }

            return 0;
        }
    }
}
