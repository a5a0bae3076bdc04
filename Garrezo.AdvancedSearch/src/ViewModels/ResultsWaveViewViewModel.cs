/*
 * A WPF view model that plots search match results as one continuous waveform in OxyPlot. The
 * matched segments are laid end to end on an X axis counted in samples. Reset, Refresh and Sync
 * choose the search and the selection, then RefreshUi recomputes the scroll range and resets the
 * axes. Axis pans and zooms reach XAxisChangedEvent, which updates SmpStart and SmpCnt and calls
 * LoadPlot to read sample data and rebuild the series and annotations. Mouse clicks and keyboard
 * commands edit _selectedMatchResults and raise sync, reject, bad-data-mark and delete-cycle
 * events. Several entry points take _lock; it is a reentrant monitor, so LoadPlot's own lock nests
 * inside them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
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
using LineAnnotation = OxyPlot.Annotations.LineAnnotation;

namespace Garrezo.AdvancedSearch.ViewModels
{
    /// <summary>
    /// The visible window is SmpStart..SmpStart+SmpCnt in concatenated-sample units, where 0 is the
    /// first sample of the first result. The recording's own sample index of any plotted point
    /// differs from this and is kept in MyDataSeries.TimeOffset.
    /// </summary>
    public class ResultsWaveViewViewModel : NotifyPropertyChanged
    {
        #region Constructors

        /// <summary>
        /// Builds the plot model, axes and controller once; the search itself is attached later
        /// through Reset, so _nanoSecPerSmp stays zero until then.
        /// </summary>
        public ResultsWaveViewViewModel(ISearchConfig searchConfig, IReviewConfig reviewConfig, IGarrezoReview garrezoReview, ISearchService searchService)
        {
            _searchConfig = searchConfig;
            _garrezoReview = garrezoReview;
            _reviewConfig = reviewConfig;
            _searchService = searchService;
            _visibleSegments = new List<MatchResultSegment>();
            _marksUpdated = false;
            _speciesType = ESpecies.Dog;

            ToggleMarksCommand = new RelayCommand(OnToggleMarks);
            RejectCommand = new RelayCommand(OnRejectMatchResults);
            AddBdmsCommand = new RelayCommand(OnAddBdms);
            DeleteCyclesCommand = new RelayCommand(OnDeleteCycles);
            ScrollBarScrollCommand = new RelayCommand(OnScrollBarScroll);
            MoveRightCommand = new RelayCommand(OnMoveRight);
            MoveLeftCommand = new RelayCommand(OnMoveLeft);
            EnterKeyCommand = new RelayCommand(OnEnterKey);
            SelectRightCommand = new RelayCommand(OnSelectRight);
            SelectLeftCommand = new RelayCommand(OnSelectLeft);

            _selectedMatchResults = new List<MatchResult>();

            MyModel = new PlotModel();
            MyModel.MouseDown += OnMouseDown;

            // The page background comes as a Win32 color value, and every label, border and title
            // uses its RGB inverse with the same alpha, so text stays readable on any background.
            // For example, a background of (240,240,240) gives labels of (15,15,15).
            var background = _garrezoReview.GetGraphPageBackgroundColor();
            System.Drawing.Color bkColor = System.Drawing.ColorTranslator.FromWin32((Int32)background);
            OxyColor bkOxyColor = OxyColor.FromArgb(bkColor.A, bkColor.R, bkColor.G, bkColor.B);
            OxyColor labelOxyColor = OxyColor.FromArgb(bkColor.A, (byte)(255 - bkColor.R), (byte)(255 - bkColor.G), (byte)(255 - bkColor.B));

            MyModel.Background = bkOxyColor;
            MyModel.TextColor = labelOxyColor;
            MyModel.PlotAreaBorderColor = labelOxyColor;
            MyModel.TitleColor = labelOxyColor;

            MyModel.TrackerChanged += MyModelOnTrackerChanged;

            MyController = new PlotController();

            // The default wheel and middle-button gestures are removed and replaced. A plain wheel
            // pans, Ctrl+wheel zooms, a left drag draws a zoom rectangle, and PageUp/PageDown page
            // through the data.
            MyController.UnbindMouseWheel();
            MyController.Unbind(new OxyMouseDownGesture(OxyMouseButton.Middle));
            MyController.BindMouseWheel(new DelegateViewCommand<OxyMouseWheelEventArgs>(OnMouseWheel));
            MyController.BindMouseWheel(OxyModifierKeys.Control, new DelegateViewCommand<OxyMouseWheelEventArgs>(OnCtrlMouseWheel));
            MyController.BindMouseDown(OxyMouseButton.Left, PlotCommands.ZoomRectangle);
            MyController.BindKeyDown(OxyKey.PageUp, new DelegateViewCommand<OxyKeyEventArgs>(OnPage));
            MyController.BindKeyDown(OxyKey.PageDown, new DelegateViewCommand<OxyKeyEventArgs>(OnPage));

            // The X axis counts samples and is hidden. MinimumRange keeps any zoom from showing
            // fewer than XaxisMinZoomLenSmp samples.
            XAxis = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                ToolTip = "XAxis ToolTip",
                IsAxisVisible = false,
                MinimumRange = XaxisMinZoomLenSmp,
                AxislineColor = labelOxyColor,
                TextColor = labelOxyColor,
                TitleColor = labelOxyColor
            };
            XAxis.AxisChanged += XAxisChangedEvent;
            MyModel.Axes.Add(XAxis);

            // The Y axis is fixed: the user cannot pan or zoom it, and it autoscales with 10%
            // padding on each side. Its transform change event is what trims the mark lines drawn
            // by AddCycleMarks.
            YAxis = new LinearAxis
            {
                Position = AxisPosition.Left,
                IsPanEnabled = false,
                IsZoomEnabled = false,
                IsAxisVisible = true,
                AxislineColor = labelOxyColor,
                TextColor = labelOxyColor,
                TitleColor = labelOxyColor,
                MaximumPadding = 0.1,
                MinimumPadding = 0.1,
                TickStyle = TickStyle.None,
                IntervalLength = 20
            };
            YAxis.TransformChanged += YAxisTransformChanged;
            MyModel.Axes.Add(YAxis);

            // Sets the reject, delete-marks and add-bad-data-marks permissions before any binding
            // reads them.
            SmartCardStatusChanged();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Clears all selection and plot content, then attaches a new search (or none). A null
        /// search leaves an empty plot with a default 5000-sample window. A search that is not
        /// Completed gets an empty, reset axis. Only a completed search goes on to RefreshUi,
        /// without centering on any result.
        /// </summary>
        public void Reset(Search search, MatchResultType type)
        {
            lock (_lock)
            {
                GarrezoLogger.InfoFormat("ResultsWaveViewViewModel : Reset called for channel: {0}, search: {1}", search == null ? "null" : search.PrimaryChannel.Label, search == null ? "null" : search.SearchDefinition == null ? "null" : search.SearchDefinition.Name);

                _selectedMatchResults.Clear();
                // The Shift-range anchor belongs to the old search and is dropped.
                _matchResutAtMouseClickWithShiftNotDown = null;
                _resultsType = type;

                MyModel.Series.Clear();
                MyModel.Annotations.Clear();
                MyModel.InvalidatePlot(true);

                CurrentSearch = search;

                SmpStart = 0;
                SmpCnt = 5000;

                if (CurrentSearch == null)
                    return;

                _nanoSecPerSmp = CurrentSearch.PrimaryChannel.GetNsPerSample();

                _speciesType = _reviewConfig.GetChannelsSubject(CurrentSearch.PrimaryChannel.Id).SpeciesType;

                // Default window length in samples is seconds × 1e9 / ns per sample, multiplied
                // before dividing so integer math keeps precision. For example, 5 s at 1,000,000
                // ns per sample gives 5000 samples.
                SmpCnt = GetViewableXaxisLen() * 1000000000L / _nanoSecPerSmp;

                // These limits are provisional; UpdateScrollBarInfo replaces AbsoluteMaximum with
                // the total sample count of all results.
                XAxis.AbsoluteMinimum = 0;
                XAxis.AbsoluteMaximum = SmpCnt;

                if (CurrentSearch.Status != SearchStatus.Completed)
                {
                    XAxis.Reset();
                    MyModel.InvalidatePlot(true);
                    return;
                }

                RefreshUi(false, 0);
            }
        }

        /// <summary>
        /// Returns the live list that LoadPlot refills on each redraw, not a copy, so callers see
        /// it change after VisibleSegmentsChanged.
        /// </summary>
        public List<MatchResultSegment> GetVisibleSegments()
        {
            return _visibleSegments;
        }

        /// <summary>
        /// Makes the given result the only selection and recenters the view on its LogTime. The
        /// call is ignored when no search is attached or the search no longer exists in the config.
        /// </summary>
        public void Sync(MatchResult matchResult)
        {
            lock (_lock)
            {
                if (CurrentSearch == null || _searchConfig.GetSearch(CurrentSearch.Id) == null)
                    return;

                _selectedMatchResults.Clear();
                _selectedMatchResults.Add(matchResult);

                RefreshUi(true, matchResult.MatchSegment.LogTime);
            }
        }

        /// <summary>
        /// Redraws after the result set may have changed. When there is a selection, it is replaced
        /// by the result that follows the last selected one, and the view is centered there. With
        /// no follower, or no selection, the view is refreshed at its current start, clamped by
        /// UpdateScrollBarInfo.
        /// </summary>
        public void Refresh()
        {
            lock (_lock)
            {
                GarrezoLogger.InfoFormat("WaveViewViewModel : RefreshResults called for channel: {0}, search: {1}", CurrentSearch == null ? "null" : CurrentSearch.PrimaryChannel.Label, CurrentSearch == null ? "null" : CurrentSearch.SearchDefinition == null ? "null" : CurrentSearch.SearchDefinition.Name);

                // No attached search, a search missing from the config, an incomplete search, or
                // zero results of the current type all leave a blank plot.
                if (CurrentSearch == null || _searchConfig.GetSearch(CurrentSearch.Id) == null ||
                    CurrentSearch.Status != SearchStatus.Completed || _searchService.GetMatchResultsCount(CurrentSearch, _resultsType) <= 0)
                {
                    MyModel.Series.Clear();
                    MyModel.Annotations.Clear();
                    MyModel.InvalidatePlot(true);
                    return;
                }

                MatchResult lastMatchResult = null;
                if (_selectedMatchResults.Count > 0)
                {
                    lastMatchResult = _selectedMatchResults.Last();
                }

                _selectedMatchResults.Clear();

                if (lastMatchResult != null)
                {
                    var nextResult = _searchService.GetNextMatchResult(CurrentSearch, lastMatchResult, _resultsType);
                    if (nextResult != null)
                    {
                        _selectedMatchResults.Add(nextResult);
                        RefreshUi(true, nextResult.MatchSegment.LogTime);
                        return;
                    }
                    RefreshUi(false, 0);
                    return;
                }

                RefreshUi(false, 0);
            }
        }

        /// <summary>
        /// Reads feature permissions from the service into the three enable flags. The command
        /// handlers check those flags, so call this again whenever permissions change.
        /// </summary>
        public void SmartCardStatusChanged()
        {
            RejectEnabled = _searchService.IsFeaturePermitted(EControlledFeatures.EAdvSearchResultRejection);
            DeleteMarksEnabled = _searchService.IsFeaturePermitted(EControlledFeatures.EReviewDeleteMarks);
            AddBdmEnabled = _searchService.IsFeaturePermitted(EControlledFeatures.EReviewAddBadDataMarks);
        }

        /// <summary>
        /// Transform(range + Offset) equals the visible range in screen units, so each key press
        /// pans by one full screen width. PageUp negates the amount to move the other way.
        /// </summary>
        private void OnPage(IView arg1, IController arg2, OxyKeyEventArgs arg3)
        {
            var panAmount = XAxis.Transform(XAxis.ActualMaximum - XAxis.ActualMinimum + XAxis.Offset);
            if (arg3.Key == OxyKey.PageUp)
                panAmount *= -1.0;
            XAxis.Pan(panAmount);
        }

        /// <summary>
        /// Pans by the wheel delta, treated as screen units, with the sign flipped.
        /// </summary>
        private void OnMouseWheel(IView arg1, IController arg2, OxyMouseWheelEventArgs arg3)
        {
            XAxis.Pan(-1 * arg3.Delta);
        }

        /// <summary>
        /// Wheel up halves the visible range around its center. Wheel down doubles it only while
        /// the doubled range stays under the species maximum in samples. For example, at 120 s and
        /// 1 kHz the limit is 120,000, so a 70,000-sample view does not zoom out.
        /// </summary>
        private void OnCtrlMouseWheel(IView arg1, IController arg2, OxyMouseWheelEventArgs arg3)
        {
            if (arg3.Delta > 0)
            {
                XAxis.ZoomAtCenter(2.0);
            }
            else
            {
                if ((XAxis.ActualMaximum - XAxis.ActualMinimum)*2 < GetMaxXaxisLen()*1000000000.0/_nanoSecPerSmp)
                {
                    XAxis.ZoomAtCenter(0.5);
                }
            }
        }

        /// <summary>
        /// Hit-tests a click against the plotted match regions and edits the selection. Ctrl+Left
        /// toggles the hit result and Ctrl+Right only adds it. Shift (without Ctrl) replaces the
        /// selection with the whole range from the anchor to the hit result. A plain click selects
        /// just the hit result. After any hit the plot is redrawn, and a left click also syncs.
        /// </summary>
        private void OnMouseDown(object sender, OxyMouseDownEventArgs e)
        {
            if (e == null || MyModel == null || MyModel.Series == null || MyModel.Series.Count <= 0)
                return;

            // LoadPlot writes only to Series[0], so the regions of that series describe everything
            // on screen.
            var series = (MyDataSeries)MyModel.Series[0];

            if (series.MatchResultRegions == null)
                return;

            // InverseTransform gives the clicked X in concatenated-sample units, the same units as
            // MatchResultRegion offsets; region bounds are inclusive.
            var xIndex = (int)series.InverseTransform(e.Position).X;
            MatchResultRegion selectedMatchResultRegion = null;

            foreach (var mr in series.MatchResultRegions)
            {
                if (mr.StartTimeOffset <= xIndex && mr.EndTimeOffset >= xIndex)
                {
                    selectedMatchResultRegion = mr;
                    break;
                }
            }

            if (selectedMatchResultRegion != null)
            {
                if (e.IsControlDown || e.IsShiftDown)
                {
                    // Results are identified by LogTime throughout, not by object reference.
                    var matchFound = _selectedMatchResults.FindIndex(x => x.MatchSegment.LogTime == selectedMatchResultRegion.MatchResult.MatchSegment.LogTime);

                    if (e.IsControlDown)
                    {
                        switch (e.ChangedButton)
                        {
                            case OxyMouseButton.Left:
                            {
                                if (matchFound >= 0)
                                    _selectedMatchResults.RemoveAt(matchFound);
                                else
                                    _selectedMatchResults.Add(selectedMatchResultRegion.MatchResult);
                            }
                                break;
                            case OxyMouseButton.Right:
                            {
                                if (matchFound < 0) // Add and highlight the result if that result is not already selected
                                    _selectedMatchResults.Add(selectedMatchResultRegion.MatchResult);
                            }
                                break;
                        }
                    }
                    else
                    {
                        switch (e.ChangedButton)
                        {
                            case OxyMouseButton.Left:
                            case OxyMouseButton.Right:
                            {
                                _selectedMatchResults.Clear();

                                // Without an anchor (no earlier click without Shift), a Shift
                                // click leaves the selection empty.
                                if (_matchResutAtMouseClickWithShiftNotDown != null)
                                {
                                    var matchResultIndex1 = _searchService.GetMatchResultIndex(CurrentSearch, _matchResutAtMouseClickWithShiftNotDown.MatchSegment.LogTime, _resultsType);
                                    var matchResultIndex2 = _searchService.GetMatchResultIndex(CurrentSearch, selectedMatchResultRegion.MatchResult.MatchSegment.LogTime, _resultsType);

                                    IList<MatchResult> matchResults = null;

                                    // Indices come from the service's ordering of results. They
                                    // are swapped so that firstIndex <= lastIndex, which makes the count lastIndex
                                    // - firstIndex + 1 positive.
                                    if (matchResultIndex1 >= 0 && matchResultIndex2 >= 0)
                                    {
                                        // Range indices come from the service's ordering for the
                                        // current result type; the count is inclusive. For
                                        // example, anchor index 7 and click index 3 fetch 5
                                        // results, starting at 3.
                                        long firstIndex = matchResultIndex1;
                                        long lastIndex = matchResultIndex2;
                                        if (matchResultIndex2 < matchResultIndex1)
                                        {
                                            firstIndex = matchResultIndex2;
                                            lastIndex = matchResultIndex1;
                                        }
                                        // When the range exceeds MaxSelectionLimit, the break
                                        // leaves the switch after the selection has already been
                                        // cleared, so the selection stays empty.
                                        if (lastIndex - firstIndex + 1 > MaxSelectionLimit)
                                        {
                                             MessageBox.Show("Can not select more than 5000 results");
                                            break;
                                        }
                                        long totalSamples;
                                        matchResults = _searchService.GetMatchResults(CurrentSearch, firstIndex, lastIndex - firstIndex + 1, _resultsType, out totalSamples);
                                    }
                                    if (matchResults != null)
                                    {
                                        foreach (var res in matchResults)
                                        {
                                            // Skips any fetched result whose LogTime is already in
                                            // the selection, so nothing is added twice.
                                            if (!_selectedMatchResults.Exists(x => x.MatchSegment.LogTime == res.MatchSegment.LogTime))
                                            {
                                                _selectedMatchResults.Add(res);
                                            }
                                        }
                                    }
                                }
                            }
                                break;
                        }
                    }
                }
                else
                {
                    // A plain right click on a result that is already selected keeps the current
                    // multi-selection; otherwise the hit result becomes the only selection.
                    bool select = true;

                    if (e.ChangedButton == OxyMouseButton.Right) // Right click
                        select = !_selectedMatchResults.Exists(x => x.MatchSegment.LogTime == selectedMatchResultRegion.MatchResult.MatchSegment.LogTime);

                    if (select)
                    {
                        _selectedMatchResults.Clear();
                        _selectedMatchResults.Add(selectedMatchResultRegion.MatchResult);
                    }
                }

                // Redraws so the highlight boxes match the new selection before any sync event is
                // raised.
                LoadPlot();

                // On a left click, one click raises InternalSyncEvent and a double click raises
                // ExternalSyncEvent. Right clicks raise neither.
                if (e.ChangedButton == OxyMouseButton.Left) // Left click
                {
                    if (e.ClickCount == 1)
                    {
                        SyncMatchResultInternal(selectedMatchResultRegion.MatchResult);
                    }
                    if (e.ClickCount == 2)
                    {
                        SyncMatchResultExternal(selectedMatchResultRegion.MatchResult);
                    }
                }
            }

            // Any hit without Shift, including a Ctrl click, becomes the anchor for a later
            // Shift-click range.
            if (e.IsShiftDown == false && selectedMatchResultRegion!= null)
            {
                _matchResutAtMouseClickWithShiftNotDown = selectedMatchResultRegion.MatchResult;
            }
        }

        /// <summary>
        /// The X interval that one match result occupies in the plot, in concatenated-sample units
        /// with both ends inclusive. OnMouseDown uses these intervals to turn a click into a
        /// result.
        /// </summary>
        public class MatchResultRegion
        {
            public MatchResultRegion(MatchResult matchResult, long startTimeOffset, long endTimeOffset)
            {
                MatchResult = matchResult;
                StartTimeOffset = startTimeOffset;
                EndTimeOffset = endTimeOffset;
            }

            public MatchResult MatchResult { get; private set; }
            public long StartTimeOffset { get; private set; }
            public long EndTimeOffset { get; private set; }
        }

        /// <summary>
        /// Adds an empty line series drawn in the label color. LoadPlot fills only Series[0], so
        /// the first series added after a clear is the one that gets data.
        /// </summary>
        private void AddDataSeriesToModel()
        {
            var ds = new MyDataSeries
            {
                InterpolationAlgorithm = null,
                StrokeThickness = 1,
                Color = MyModel.TextColor
            };
            MyModel.Series.Add(ds);
        }

        /// <summary>
        /// Asks the service for the results that overlap the current window. The out value is the
        /// concatenated-sample position where the first returned result begins.
        /// </summary>
        private IList<MatchResult> GetDisplayAreaMatchResults(out long firstSegStartTotalSmpCnt)
        {
            return _searchService.GetMatchResultsInSampleRange(CurrentSearch, SmpStart, SmpCnt, _resultsType, out firstSegStartTotalSmpCnt);
        }

        /// <summary>
        /// A line series whose Points hold (concatenated sample, value) and whose TimeOffset holds
        /// the recording sample index of each point, at the same list position.
        /// </summary>
        public class MyDataSeries : LineSeries
        {
            public MyDataSeries()
            {
                TimeOffset = new List<long>(); // index is relative to search or record
                MatchResultRegions = new List<MatchResultRegion>(); // match result intervals
            }

            public List<MatchResultRegion> MatchResultRegions { get; private set; }
            public List<long> TimeOffset { get; set; }
        }

        /// <summary>
        /// Returns no hit for any point, so mark and boundary lines never take the mouse or the
        /// tracker away from the waveform series.
        /// </summary>
        public class MyLineAnnotation : LineAnnotation
        {
            protected override HitTestResult HitTestOverride(HitTestArguments args)
            {
                return null;
            }
        }

        /// <summary>
        /// Rewrites the tracker text for a hovered point. The point's recording sample index times
        /// ns per sample gives the elapsed time in ns. For example, sample 2500 at 1,000,000 ns
        /// gives 2.5e9 ns, shown as 2.5 s.
        /// </summary>
        private void MyModelOnTrackerChanged(object sender, TrackerEventArgs trackerEventArgs)
        {
            lock (_lock)
            {
                if (CurrentSearch == null || _searchConfig.GetSearch(CurrentSearch.Id) == null)
                    return;

                if (trackerEventArgs.HitResult != null)
                {
                    int index = (int)trackerEventArgs.HitResult.Index;
                    long t = ((MyDataSeries)trackerEventArgs.HitResult.Series).TimeOffset[index] * _nanoSecPerSmp;
                    var y = trackerEventArgs.HitResult.DataPoint.Y;

                    // With the Garrezo6X review version the time is shown as wall-clock time.
                    // Otherwise it is shown as elapsed date and time, converted from ns to seconds
                    // with three decimals. Channel ids are shown 1-based.
                    if (_reviewConfig.P3Version == GarrezoVersion.Garrezo6X)
                    {
                        var time = _garrezoReview.GetRealTimeFromElapsedTime(t);

                        trackerEventArgs.HitResult.Text = string.Format("Input: {0}\ny: {1:f3}\nt: {2}",
                            CurrentSearch.PrimaryChannel.Id + 1, y, time.ToString("M/d/yyyy h:mm:ss.fff tt"));
                    }
                    else
                    {
                        string date, time;
                        _garrezoReview.GetElapsedTimeString(t * 0.000000001, out date, out time, 3);

                        trackerEventArgs.HitResult.Text = string.Format("Channel {0}\ny: {1:f3}\nt: {2}.{3}",
                            CurrentSearch.PrimaryChannel.Id + 1, y, date, time);
                    }
                }
            }
        }

        /// <summary>
        /// Raised after each axis-driven redraw so listeners can read GetVisibleSegments again.
        /// </summary>
        private void RaiseVisbleSegmentsChanged()
        {
            if (VisibleSegmentsChanged != null)
                VisibleSegmentsChanged(this, new EventArgs());
        }

        /// <summary>
        /// Runs once after each batch of marks: the Y scale is known only after layout, so mark
        /// heights are fixed here rather than in AddCycleMarks.
        /// </summary>
        private void YAxisTransformChanged(object sender, EventArgs e)
        {
            if (_marksUpdated)
            {
                _marksUpdated = false;

                foreach (var mark in MyModel.Annotations.Where(a => (string) a.Tag == "M"))
                {
                    var lineAnnote = (MyLineAnnotation) mark;
                    // "M" marks stop CycleNumberHeight screen units below the top, converted to
                    // data units through the scale. For example, at 2 pixels per unit they stop
                    // 6.5 units short. This leaves room for the cycle-number text that "L" lines
                    // draw at the top.
                    lineAnnote.MaximumY = YAxis.ActualMaximum - CycleNumberHeight/Math.Abs(YAxis.Scale);
                }
                foreach (var mark in MyModel.Annotations.Where(a => (string) a.Tag == "L"))
                {
                    var lineAnnotation = (MyLineAnnotation) mark;
                    lineAnnotation.MaximumY = YAxis.ActualMaximum;
                }
            }
        }

        /// <summary>
        /// Adds one vertical line per enabled mark lying strictly inside the current match. It
        /// relies on _currentMatchStartCnt, _currentMatchEndCnt and _currentMatchLogCnt, which
        /// LoadPlot sets for this segment just before the call. segSmpEnd is the segment's end
        /// position in concatenated samples.
        /// </summary>
        private void AddCycleMarks(long segSmpEnd)
        {
            if (ShowMarks == false)
                return;

            var ch = CurrentSearch.PrimaryChannel.Id;
            long cycleStart;
            long cycleEnd;
            _garrezoReview.GetNextCycle(ch, _currentMatchStartCnt * _nanoSecPerSmp, out cycleStart);
            _garrezoReview.GetPreviousCycle(ch, _currentMatchEndCnt * _nanoSecPerSmp, out cycleEnd);
            // A negative cycle number or a reversed pair means the match spans no whole cycle, so
            // no marks are drawn.
            if (cycleStart < 0 || cycleEnd < 0 || cycleEnd < cycleStart)
                return;

            // The buffer holds 20 offsets per cycle, the same size as _markInfo.
            var numMarkOffsets = 20L * (cycleEnd - cycleStart + 1);
            var markOffsets = new uint[numMarkOffsets];
            _garrezoReview.GetMarkOffsetsByCycle(ch, (int) cycleStart, (int) cycleEnd, markOffsets, (int) numMarkOffsets);

            // Offsets are read in groups of _numOfMarks, one group per cycle. cyctemp starts one
            // below cycleStart because it is incremented at the start of every group.
            long cyctemp = cycleStart - 1;
            for (int i = 0; i < numMarkOffsets; ++i)
            {
                int markLabelIndex = i % _numOfMarks;
                if (markLabelIndex == 0)
                    cyctemp++;

                int displayCyc = _garrezoReview.GetDisplayCycleNum(ch, cyctemp); // convert internal cycle num in Garrezo to multiple-de-channel cycle number       

                // Mark offsets are recording sample indices and are compared with the match bounds
                // in samples; marks exactly on a bound are skipped.
                if (_markInfo[markLabelIndex].Enabled && markOffsets[i] < _currentMatchEndCnt &&
                    markOffsets[i] > _currentMatchStartCnt)
                {
                    var color = System.Drawing.ColorTranslator.FromWin32((Int32) _markInfo[markLabelIndex].Color);
                    // A recording sample is mapped to plot X by measuring back from the segment's
                    // end. For example, if the segment ends at plot 8000 and the match ends at
                    // sample 12000, a mark at 11500 lands at X = 7500.
                    var markAnnotation = new MyLineAnnotation
                    {
                        LineStyle = LineStyle.Solid,
                        Color = OxyColor.FromArgb(color.A, color.R, color.G, color.B),
                        Type = LineAnnotationType.Vertical,
                        X = segSmpEnd - (_currentMatchEndCnt - markOffsets[i]),
                        Layer = AnnotationLayer.AboveSeries,
                        ToolTip = string.Format("Cycle {0}\n{1}", displayCyc, _markInfo[markLabelIndex].Label),
                        Tag = "M"
                    };
                    // The mark on the match's log sample is tagged "L", so YAxisTransformChanged
                    // draws it full height. It carries the cycle number text when the algorithm
                    // asks for it.
                    if (markOffsets[i] == _currentMatchLogCnt)
                    {
                        markAnnotation.Tag = "L";
                        markAnnotation.StrokeThickness = 1;
                        if (_showCycleNums)
                        {
                            markAnnotation.Text = string.Format("{0}", displayCyc);
                        }
                        markAnnotation.TextMargin = 0;
                        markAnnotation.TextPadding = 2;
                        markAnnotation.TextVerticalAlignment = OxyPlot.VerticalAlignment.Top;
                        markAnnotation.TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Right;
                        markAnnotation.TextOrientation = AnnotationTextOrientation.Horizontal;
                    }

                    MyModel.Annotations.Add(markAnnotation);
                }
            }
            // Asks YAxisTransformChanged to trim the mark heights on the next layout.
            if (numMarkOffsets > 0)
                _marksUpdated = true;
        }

        /// <summary>
        /// Thumb size is given in samples. A negative size becomes 0. A size at least as large as
        /// the whole range becomes the largest double, which makes the thumb fill the track.
        /// </summary>
        private void SetScrollbarThumbSize(long numSamples)
        {
            var range = XAxis.AbsoluteMaximum - XAxis.AbsoluteMinimum;
            if (numSamples < 0)
            {
                ScrollbarThumbSize = 0;
            }else if (numSamples < range)
            {
                ScrollbarThumbSize = numSamples;
            }
            else
            {
                ScrollbarThumbSize = double.MaxValue;
            }
        }

        /// <summary>
        /// Clamps the thumb to AbsoluteMinimum..AbsoluteMaximum - SmpCnt. The upper limit is
        /// checked first. A window wider than the whole range puts the thumb at the minimum.
        /// </summary>
        private void SetScrollbarThumbPosition(long posSmp)
        {
            var range = XAxis.AbsoluteMaximum - XAxis.AbsoluteMinimum;
            if (posSmp >= XAxis.AbsoluteMaximum - SmpCnt)
            {
                ScrollbarThumbPosition = XAxis.AbsoluteMaximum - SmpCnt;
            }
            else if (posSmp <= XAxis.AbsoluteMinimum)
            {
                ScrollbarThumbPosition = XAxis.AbsoluteMinimum;
            }
            else
            {
                if (SmpCnt > range)
                {
                    ScrollbarThumbPosition = XAxis.AbsoluteMinimum;
                }
                else
                {
                    ScrollbarThumbPosition = posSmp;
                }
            }
        }

        /// <summary>
        /// ShowMarks is flipped even when nothing can be drawn, so the next LoadPlot honours it.
        /// </summary>
        private void OnToggleMarks(object parameter)
        {
            lock (_lock)
            {
                ShowMarks = !ShowMarks;

                if (CurrentSearch == null || _searchConfig.GetSearch(CurrentSearch.Id) == null ||
                    _searchService.GetMatchResultsCount(CurrentSearch, _resultsType) == 0)
                {
                    MyModel.InvalidatePlot(true);
                    return;
                }

                LoadPlot();
            }
        }

        /// <summary>
        /// Acts on the whole selection. In the Accepted view results are rejected; in the other
        /// view they are deleted. Afterwards the selection moves to the result that follows the
        /// last one selected, and the view is centered there.
        /// </summary>
        private void OnRejectMatchResults(object parameter)
        {
            if (RejectEnabled == false)
                return;
            if (CurrentSearch == null || _selectedMatchResults == null || _selectedMatchResults.Count <= 0)
                return;

            // LogTimes are collected in selection order, which for Shift ranges is the service's
            // order.
            var sortedList = new List<long>();
            foreach (var result in _selectedMatchResults)
            {
              sortedList.Add(result.MatchSegment.LogTime);  
            }

            // The last selected result is kept before the selection is cleared, because
            // GetNextMatchResult needs it after the service has changed the result set.
            MatchResult lastValidResult = null;
            if (sortedList.Count > 0)
                lastValidResult = _selectedMatchResults.Last();

            _selectedMatchResults.Clear();

            if (lastValidResult != null)
            {
                if (_resultsType == MatchResultType.Accepted)
                    _searchService.RejectSearchResults(CurrentSearch, sortedList, _searchConfig);
                else
                    _searchService.DeleteSearchResults(CurrentSearch, sortedList, _searchConfig);

                var nextResult = _searchService.GetNextMatchResult(CurrentSearch, lastValidResult, _resultsType);
                if (nextResult != null)
                {
                    _selectedMatchResults.Add(nextResult);
                    RefreshUi(true, nextResult.MatchSegment.LogTime);
                }
                else
                {
                    RefreshUi(false, 0);
                }
            }
        }

        /// <summary>
        /// Sorts the selected matches by start time and merges each match that starts at or before
        /// the previous end into the previous segment. For example, [100,200], [150,300] and
        /// [400,500] become [100,300] and [400,500]. Returns null when nothing is selected.
        /// </summary>
        private List<SegmentTime> GetSortedNonOverlappedSegmentsFromSelectedMatches()
        {
            if (_selectedMatchResults == null || _selectedMatchResults.Count <= 0)
                return null;

            var orderedSelectedMatches = _selectedMatchResults.OrderBy(x => x.MatchSegment.StartTime);
            var cycles = new List<SegmentTime>();
            long prevEnd = -1;

            foreach (var match in orderedSelectedMatches)
            {
                if (match.MatchSegment.StartTime > prevEnd)
                    cycles.Add(new SegmentTime(match.MatchSegment.StartTime, match.MatchSegment.EndTime));
                else
                {
                    // The merged segment keeps its start and takes the current match's end.
                    var cycle = cycles[cycles.Count - 1];
                    cycles.RemoveAt(cycles.Count - 1);
                    cycles.Add(new SegmentTime(cycle.StartTime, match.MatchSegment.EndTime));
                }
                prevEnd = match.MatchSegment.EndTime;
            }

            return cycles;
        }

        /// <summary>
        /// Raises AddBdmsEvent with the merged selection. It does nothing in the Rejected view,
        /// without permission, or with no selection.
        /// </summary>
        private void OnAddBdms(object parameter)
        {
            if (_resultsType == MatchResultType.Rejected) // Search rejected results view
                return;

            if (AddBdmEnabled == false)
                return;

            var segments = GetSortedNonOverlappedSegmentsFromSelectedMatches();
            if (segments != null && segments.Count > 0)
            {
                if (AddBdmsEvent != null)
                {
                    AddBdmsEvent(this, new AddBdmsEventArgs(CurrentSearch, segments));
                }
            }
        }

        /// <summary>
        /// Raises DeleteCyclesEvent with the merged selection. The same guards apply as for adding
        /// bad data marks.
        /// </summary>
        private void OnDeleteCycles(object parameter)
        {
            if (_resultsType == MatchResultType.Rejected) // Search rejected results view
                return;

            if (DeleteMarksEnabled == false)
                return;

            var segments = GetSortedNonOverlappedSegmentsFromSelectedMatches();
            if (segments != null && segments.Count > 0)
            {
                if (DeleteCyclesEvent != null)
                {
                    DeleteCyclesEvent(this, new DeleteCyclesEventArgs(CurrentSearch, segments));
                }
            }
        }

        /// <summary>
        /// Turns a scroll-bar move into an X-axis pan; the resulting axis change event updates
        /// SmpStart and redraws.
        /// </summary>
        private void OnScrollBarScroll(object parameter)
        {
            var args = parameter as ScrollEventArgs;
            if (args == null)
                return;

            // EndScroll is ignored; only the movement events pan.
            if (args.ScrollEventType == ScrollEventType.EndScroll)
            {
                return;
            }

            // Transform(ActualMinimum - NewValue + Offset) is the distance from the current start
            // to the thumb's new value, in screen units.
            var panAmount = XAxis.Transform(XAxis.ActualMinimum - args.NewValue + XAxis.Offset);
            if (args.ScrollEventType == ScrollEventType.LargeDecrement || args.ScrollEventType == ScrollEventType.SmallDecrement)
            {
                // XAxis MinimumRange does not get checked when Pan is called, but ZoomA(Extents)AtCenter will do that so don't allow pan amount to be negative to get expected behavior
                if (panAmount < 0)
                    panAmount *= -1;
            }
            XAxis.Pan(panAmount);
        }

        /// <summary>
        /// Sets the axis limits and the scroll range from the service's total sample count, then
        /// places SmpStart. When useSegLogTimeSamplePos is true, the window is centered on the
        /// segment holding logTime; otherwise SmpStart is only pulled back inside range.
        /// </summary>
        private void UpdateScrollBarInfo(bool useSegLogTimeSamplePos, long logTime)
        {
            long segStartSmpCnt;
            var totalSmpCnt = _searchService.GetTotalSamplesCount(CurrentSearch, useSegLogTimeSamplePos, logTime, _resultsType, out segStartSmpCnt);

            // An empty or failed count becomes one sample, so the axis range is never zero.
            if (totalSmpCnt <= 0)
                totalSmpCnt = 1;

            XAxis.AbsoluteMinimum = 0;
            XAxis.AbsoluteMaximum = totalSmpCnt;
            // The window cannot be longer than the data, which also keeps ScrollbarMaximum at zero
            // or above.
            if (SmpCnt > totalSmpCnt)
                SmpCnt = totalSmpCnt;

            ScrollbarMinimum = XAxis.AbsoluteMinimum;
            ScrollbarMaximum = XAxis.AbsoluteMaximum - SmpCnt;

            if (useSegLogTimeSamplePos)
            {
                // Centers the window: for example, a segment at position 20000 with SmpCnt 5000
                // gives SmpStart 17500, clamped to 0..ScrollbarMaximum.
                SmpStart = segStartSmpCnt - (SmpCnt / 2);
                if (SmpStart < 0)
                    SmpStart = 0;
                if (SmpStart > ScrollbarMaximum)
                    SmpStart = (long)ScrollbarMaximum;
            }
            else
            {
                if (SmpStart > ScrollbarMaximum)
                {
                    SmpStart = (long)ScrollbarMaximum;
                    if (SmpStart < 0)
                        SmpStart = 0;
                }
            }
        }

        /// <summary>
        /// Reloads the algorithm's mark labels (up to 20), adds a fresh series and recomputes the
        /// scroll range. ResetAllAxes then makes the axes raise their change events, which reach
        /// XAxisChangedEvent and so LoadPlot. LoadPlot writes XAxis.Minimum and Maximum from the
        /// new SmpStart and SmpCnt.
        /// </summary>
        private void RefreshUi(bool useSegLogTimeSamplePos, long logTime)
        {
            // GetAlgoMarksInfo fills the 20-slot array and returns how many labels are in use;
            // AddCycleMarks groups offsets by that count.
            _markInfo = new MarkLabel[20];
            _numOfMarks = _garrezoReview.GetAlgoMarksInfo(CurrentSearch.PrimaryChannel.Id, CurrentSearch.PrimaryChannel.AlgorithmId, _markInfo, out _showCycleNums);

            AddDataSeriesToModel();
            UpdateScrollBarInfo(useSegLogTimeSamplePos, logTime);
            MyModel.ResetAllAxes();
        }

        /// <summary>
        /// Raises InternalSyncEvent for the channel and result. IsFocused is set false then true so
        /// a bound focus request fires even when it is already true.
        /// </summary>
        private void SyncMatchResultInternal(MatchResult matchResult)
        {
            if (InternalSyncEvent != null)
            {
                InternalSyncEvent(this, new SyncInfoEventArgs(CurrentSearch.PrimaryChannel.Id, matchResult));
            }

            IsFocused = false;
            IsFocused = true;
        }

        /// <summary>
        /// Raises ExternalSyncEvent; OnMouseDown uses it for a double click.
        /// </summary>
        private void SyncMatchResultExternal(MatchResult matchResult)
        {
            if (ExternalSyncEvent != null)
            {
                ExternalSyncEvent(this, new SyncInfoEventArgs(CurrentSearch.PrimaryChannel.Id, matchResult));
            }
        }

        /// <summary>
        /// Collapses the selection to the result after the last selected one (flag false), centers
        /// on it and syncs. The call does nothing without a selection or a following result.
        /// </summary>
        private void OnMoveRight(object parameter)
        {
            if (CurrentSearch != null)
            {
                if (_selectedMatchResults.Count > 0)
                {
                    var lastValidResult = _selectedMatchResults.Last();
                    var nextValidResult = _searchService.GetMatchResult(CurrentSearch, lastValidResult.MatchSegment.LogTime, false, _resultsType);

                    if (nextValidResult != null)
                    {
                        _selectedMatchResults.Clear();
                        _selectedMatchResults.Add(nextValidResult);
                        RefreshUi(true, nextValidResult.MatchSegment.LogTime);

                        SyncMatchResultInternal(nextValidResult);
                    }
                }
            }
        }

        /// <summary>
        /// Same as OnMoveRight but moves to the previous result (flag true).
        /// </summary>
        private void OnMoveLeft(object parameter)
        {
            if (CurrentSearch != null)
            {
                if (_selectedMatchResults.Count > 0)
                {
                    var lastValidResult = _selectedMatchResults.Last();
                    var prevValidResult = _searchService.GetMatchResult(CurrentSearch, lastValidResult.MatchSegment.LogTime, true, _resultsType);

                    if (prevValidResult != null)
                    {
                        _selectedMatchResults.Clear();
                        _selectedMatchResults.Add(prevValidResult);
                        RefreshUi(true, prevValidResult.MatchSegment.LogTime);

                        SyncMatchResultInternal(prevValidResult);
                    }
                }
            }
        }

        /// <summary>
        /// Raises ExternalSyncEvent for the last selected result, just as a double click does.
        /// </summary>
        private void OnEnterKey(object obj)
        {
            if (CurrentSearch != null)
            {
                if (_selectedMatchResults.Count > 0)
                {
                    var lastValidResult = _selectedMatchResults.Last();
                    if (ExternalSyncEvent != null)
                    {
                        ExternalSyncEvent(this, new SyncInfoEventArgs(CurrentSearch.PrimaryChannel.Id, lastValidResult));
                    }
                }
            }
        }

        /// <summary>
        /// Grows or shrinks the selection toward earlier results, with the last selected result as
        /// the moving end. If the previous result is already selected, the user is reversing, so
        /// the last result is dropped and the new last is focused. A single selected result is
        /// never dropped. Otherwise the previous result is added.
        /// </summary>
        private void OnSelectLeft(object parameter)
        {
            if (CurrentSearch != null)
            {
                if (_selectedMatchResults.Count > 0)
                {
                    var firstResult = _selectedMatchResults.First();
                    var lastResult = _selectedMatchResults.Last();

                    var prevResult = _searchService.GetMatchResult(CurrentSearch, lastResult.MatchSegment.LogTime, true, _resultsType);

                    if (prevResult != null)
                    {
                        MatchResult matchResult = null;
                        if (_selectedMatchResults.Exists(x => (x.MatchSegment.LogTime == prevResult.MatchSegment.LogTime)))
                        {
                            // When the first and last selected results have the same LogTime, the
                            // selection holds its starting point, which is kept.
                            if (lastResult.MatchSegment.LogTime != firstResult.MatchSegment.LogTime)
                            {
                                _selectedMatchResults.Remove(lastResult);
                                matchResult = _selectedMatchResults.Last();
                            }
                        }
                        else
                        {
                            _selectedMatchResults.Add(prevResult);
                            matchResult = prevResult;
                        }

                        if (matchResult != null)
                        {
                            RefreshUi(true, matchResult.MatchSegment.LogTime);
                            SyncMatchResultInternal(matchResult);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of OnSelectLeft toward later results. For example, after A, B, C were selected
        /// with this command, OnSelectLeft at C finds B already selected and drops C.
        /// </summary>
        private void OnSelectRight(object parameter)
        {
            if (CurrentSearch != null)
            {
                if (_selectedMatchResults.Count > 0)
                {
                    var firstResult = _selectedMatchResults.First();
                    var lastResult = _selectedMatchResults.Last();

                    var nextResult = _searchService.GetMatchResult(CurrentSearch, lastResult.MatchSegment.LogTime, false, _resultsType);

                    if (nextResult != null)
                    {
                        MatchResult matchResult = null;
                        if (_selectedMatchResults.Exists(x => (x.MatchSegment.LogTime == nextResult.MatchSegment.LogTime)))
                        {
                            if (lastResult.MatchSegment.LogTime != firstResult.MatchSegment.LogTime)
                            {
                                _selectedMatchResults.Remove(lastResult);
                                matchResult = _selectedMatchResults.Last();
                            }
                        }
                        else
                        {
                            _selectedMatchResults.Add(nextResult);
                            matchResult = nextResult;
                        }

                        if (matchResult != null)
                        {
                            RefreshUi(true, matchResult.MatchSegment.LogTime);
                            SyncMatchResultInternal(matchResult);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds Series[0] and all annotations for the window SmpStart..SmpStart+SmpCnt. It
        /// walks the results in order and keeps a running end position per segment, taking from
        /// each segment only the samples that fall in the window. It also fills _visibleSegments
        /// and places the axis and scroll-bar thumb.
        /// </summary>
        private void LoadPlot()
        {
            lock (_lock)
            {
                _visibleSegments.Clear();

                if (CurrentSearch == null || _searchConfig.GetSearch(CurrentSearch.Id) == null || _searchService.GetMatchResultsCount(CurrentSearch, _resultsType) == 0)
                {
                    MyModel.Series.Clear();
                    MyModel.Annotations.Clear();
                    MyModel.InvalidatePlot(true);
                    return;
                }

                // Without a series (none added since the last clear) there is nothing to fill.
                if (MyModel.Series.Count == 0)
                    return;

                var ds = (MyDataSeries)MyModel.Series[0];
                ds.Points.Clear();
                ds.TimeOffset.Clear();
                ds.MatchResultRegions.Clear();
                MyModel.Annotations.Clear();

                bool done = false;

                // Working copies: startSmp advances through the window and smpCount holds how many
                // window samples are still needed.
                var smpCount = SmpCnt;
                var startSmp = SmpStart;
                long firstSegStartCnt;
                var matchResults = GetDisplayAreaMatchResults(out firstSegStartCnt);
                long tmpFirstSegStartCnt = firstSegStartCnt;
                if (matchResults == null)
                {
                    MyModel.Series.Clear();
                    MyModel.Annotations.Clear();
                    MyModel.InvalidatePlot(true);
                    return;
                }

                foreach (var mr in matchResults)
                {
                    if (done)
                        break;

                    var matchResult = mr;
                    // The current-match fields hold sample indices (ns divided by ns per sample)
                    // and are shared with AddCycleMarks.
                    _currentMatchStartCnt = matchResult.MatchSegment.StartTime/_nanoSecPerSmp;
                    _currentMatchLogCnt = (matchResult.MatchSegment.LogTime/_nanoSecPerSmp);
                    _currentMatchEndCnt = matchResult.MatchSegment.EndTime/_nanoSecPerSmp;

                    var matchCount = _currentMatchEndCnt - _currentMatchStartCnt;
                    // After this, firstSegStartCnt is the concatenated-sample position where this
                    // segment ends. A segment that ends at or before startSmp lies wholly left of
                    // the window and is skipped.
                    firstSegStartCnt += matchCount;

                    if (startSmp < firstSegStartCnt)
                    {
                        var ch = CurrentSearch.PrimaryChannel.Id;
                        _visibleSegments.Add(matchResult.MatchSegment);

                        var possibleCount = firstSegStartCnt - startSmp;
                        // Takes the smaller of the remaining window and the rest of this segment.
                        // For example, with SmpStart 2000, SmpCnt 5000 and a first segment
                        // spanning 0..3000, 1000 samples come from it and 4000 are left for the
                        // next.
                        smpCount = (smpCount < possibleCount ? smpCount : possibleCount);

                        if (smpCount == 0)
                        {
                            done = true;
                            break;
                        }

                        var samples = new float[smpCount];

                        // Maps the window position to a recording sample: the match start plus how
                        // far startSmp lies past the segment's start position (running end minus
                        // matchCount).
                        var startIndex = _currentMatchStartCnt + (startSmp - (firstSegStartCnt - matchCount)); // index relative to the match result segment
                        var endIndex = startIndex + smpCount;

                        // Reads the samples by ns range into the buffer, which is sized to
                        // smpCount.
                        _garrezoReview.GetSampleData(ch, 0, startIndex*_nanoSecPerSmp, endIndex*_nanoSecPerSmp, samples);

                        // X is the concatenated position, so segments join without gaps;
                        // TimeOffset keeps each point's recording index for the tracker.
                        for (var i = startSmp; i < startSmp + smpCount; ++i)
                        {
                            var dp = new DataPoint(i, samples[i - startSmp]);
                            ds.Points.Add(dp);
                            ds.TimeOffset.Add(startIndex + (i - startSmp));
                        }
                        ds.MatchResultRegions.Add(new MatchResultRegion(matchResult, startSmp, startSmp + smpCount - 1));

                        // A dashed green line marks the end of each segment, where the next result
                        // begins.
                        var resultedLine = new MyLineAnnotation
                        {
                            LineStyle = LineStyle.Dash,
                            Type = LineAnnotationType.Vertical,
                            Color = OxyColors.LimeGreen,
                            X = firstSegStartCnt,
                            StrokeThickness = 1.5
                        };

                        MyModel.Annotations.Add(resultedLine);

                        // Selected results get a filled box across their plotted span.
                        if (_selectedMatchResults.Exists(x => x.MatchSegment.LogTime == matchResult.MatchSegment.LogTime))
                        {
                            var box = new RectangleAnnotation
                            {
                                Fill = OxyColor.FromAColor(XaxisMaxLenTimeSec, OxyColors.DeepSkyBlue),
                                MinimumX = startSmp,
                                MaximumX = startSmp + smpCount - 1,
                            };

                            MyModel.Annotations.Add(box);
                        }

                        // Moves to the next segment; smpCount becomes the part of the window still
                        // unfilled, and reaching zero ends the walk.
                        startSmp += smpCount;
                        smpCount = SmpCnt - (startSmp - SmpStart);
                        if (smpCount <= 0)
                        {
                            done = true;
                        }
                    }
                }

                // Add cycle marks
                firstSegStartCnt = tmpFirstSegStartCnt;
                smpCount = SmpCnt;
                startSmp = SmpStart;
                done = false;
                // Repeats the same walk with the same arithmetic, this time only to add cycle
                // marks for each visible segment.
                foreach (var mr in matchResults)
                {
                    if (done)
                        break;

                    var matchResult = mr;
                    _currentMatchStartCnt = matchResult.MatchSegment.StartTime / _nanoSecPerSmp;
                    _currentMatchLogCnt = (matchResult.MatchSegment.LogTime / _nanoSecPerSmp);
                    _currentMatchEndCnt = matchResult.MatchSegment.EndTime / _nanoSecPerSmp;

                    var matchCount = _currentMatchEndCnt - _currentMatchStartCnt;
                    firstSegStartCnt += matchCount;

                    if (startSmp < firstSegStartCnt)
                    {
                        var possibleCount = firstSegStartCnt - startSmp;
                        smpCount = (smpCount < possibleCount ? smpCount : possibleCount);

                        if (smpCount == 0)
                        {
                            done = true;
                            break;
                        }

                        AddCycleMarks(firstSegStartCnt);

                        startSmp += smpCount;
                        smpCount = SmpCnt - (startSmp - SmpStart);
                        if (smpCount <= 0)
                        {
                            done = true;
                        }
                    }
                }

                // Sets the axis view to exactly the window, so after ResetAllAxes the view follows
                // SmpStart and SmpCnt.
                XAxis.Minimum = SmpStart;
                XAxis.Maximum = SmpStart + SmpCnt;

                SetScrollbarThumbSize(SmpCnt);
                SetScrollbarThumbPosition(SmpStart);

                MyModel.InvalidatePlot(true);
            }
        }

        /// <summary>
        /// Turns every X-axis change into a new window and a redraw. Pan and zoom read the window
        /// back from the axis. A zoom wider than the species maximum is undone by resetting the
        /// axis; that reset raises its own change event, which reaches this handler again. Other
        /// change types keep the current SmpStart and SmpCnt.
        /// </summary>
        private void XAxisChangedEvent(object sender, AxisChangedEventArgs e)
        {
            lock (_lock)
            {
                if (CurrentSearch == null || _searchConfig.GetSearch(CurrentSearch.Id) == null)
                    return;

                if (e.ChangeType == AxisChangeTypes.Pan)
                {
                    // The start is rounded to even and the count away from zero, giving whole
                    // sample numbers for the service and array sizes.
                    SmpStart = (long)(Math.Round(XAxis.ActualMinimum, MidpointRounding.ToEven));
                    SmpCnt = (long)(Math.Round(XAxis.ActualMaximum - XAxis.ActualMinimum, MidpointRounding.AwayFromZero));
                }
                if (e.ChangeType == AxisChangeTypes.Zoom)
                {
                    if (XAxis.ActualMaximum - XAxis.ActualMinimum > GetMaxXaxisLen() * 1000000000.0 / _nanoSecPerSmp)
                    {
                        XAxis.Reset();
                        return;
                    }
                    else
                    {
                        SmpStart = (long)(Math.Round(XAxis.ActualMinimum, MidpointRounding.ToEven));
                        SmpCnt = (long)(Math.Round(XAxis.ActualMaximum - XAxis.ActualMinimum, MidpointRounding.AwayFromZero));
                    }
                }

                // Scroll range is refreshed for the new window length before redrawing.
                ScrollbarMinimum = XAxis.AbsoluteMinimum;
                ScrollbarMaximum = XAxis.AbsoluteMaximum - SmpCnt;

                LoadPlot();
                RaiseVisbleSegmentsChanged();
            }
        }

        /// <summary>
        /// Default visible window in seconds for the channel's species: 5 s unless Mouse (2 s) or
        /// Rat (3 s).
        /// </summary>
        int GetViewableXaxisLen()
        {
            switch (_speciesType)
            {
                case ESpecies.Dog:
                    return XaxisViewableLenTimeSec;
                case ESpecies.Monkey:
                    return XaxisViewableLenTimeSec;
                case ESpecies.Mouse:
                    return 2;
                case ESpecies.Rat:
                    return 3;
                default:
                    return XaxisViewableLenTimeSec;
            }
        }

        /// <summary>
        /// Maximum zoom-out width in seconds: 120 s unless Mouse or Rat (60 s); converted to
        /// samples with _nanoSecPerSmp where used.
        /// </summary>
        int GetMaxXaxisLen()
        {
            switch (_speciesType)
            {
                case ESpecies.Dog:
                    return XaxisMaxLenTimeSec;
                case ESpecies.Monkey:
                    return XaxisMaxLenTimeSec;
                case ESpecies.Mouse:
                    return 60;
                case ESpecies.Rat:
                    return 60;
                default:
                    return XaxisMaxLenTimeSec;
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// VisibleSegmentsChanged fires after each axis-driven redraw. The sync events carry the
        /// channel id and a result. The bad-data-mark and delete-cycle events carry the merged,
        /// sorted selection segments.
        /// </summary>
        public event EventHandler VisibleSegmentsChanged;
        public event EventHandler<SyncInfoEventArgs> InternalSyncEvent;
        public event EventHandler<SyncInfoEventArgs> ExternalSyncEvent;
        public event EventHandler<AddBdmsEventArgs> AddBdmsEvent;
        public event EventHandler<DeleteCyclesEventArgs> DeleteCyclesEvent;
        #endregion

        #region Constants
        /// <summary>
        /// XaxisMaxLenTimeSec and XaxisViewableLenTimeSec are seconds for Dog, Monkey and other
        /// species.
        /// </summary>
        private const int XaxisMaxLenTimeSec = 120;
        private const int XaxisViewableLenTimeSec = 5;
        private const int XaxisMinZoomLenSmp = 10;
        /// <summary>
        /// Screen units kept free above "M" mark lines for cycle-number text.
        /// </summary>
        private const double CycleNumberHeight = 13.0;
        /// <summary>
        /// Largest Shift-click range, in results; the message shown when it is exceeded repeats the
        /// figure.
        /// </summary>
        private const int MaxSelectionLimit = 5000;
        #endregion

        #region Fields
        /// <summary>
        /// Sample indices of the segment being drawn, set by LoadPlot and read by AddCycleMarks, so
        /// they are valid only during that call order.
        /// </summary>
        private long _currentMatchStartCnt;
        private long _currentMatchLogCnt;
        private long _currentMatchEndCnt;
        /// <summary>
        /// Zero until Reset attaches a search; the time and sample conversions divide by it.
        /// </summary>
        private long _nanoSecPerSmp;
        /// <summary>
        /// Mark label settings, indexed by position within a cycle's group of offsets.
        /// </summary>
        private MarkLabel[] _markInfo;
        private int _numOfMarks;
        /// <summary>
        /// Set by AddCycleMarks and cleared by YAxisTransformChanged after the heights are trimmed.
        /// </summary>
        private bool _marksUpdated;
        private bool _showCycleNums;
        private readonly IGarrezoReview _garrezoReview;
        private readonly IReviewConfig _reviewConfig;
        private readonly ISearchConfig _searchConfig;
        private readonly ISearchService _searchService;
        private readonly List<MatchResultSegment> _visibleSegments;
        private double _scrollbarThumbSize;
        private double _scrollbarThumbPosition;
        private double _thumbSmallChange;
        private double _scrollbarMaximum;
        private double _scrollbarMinimum;
        /// <summary>
        /// Selected results in click or command order; Last() is the moving end for the keyboard
        /// commands, reject and Refresh.
        /// </summary>
        private readonly List<MatchResult> _selectedMatchResults;
        /// <summary>
        /// Guards search, window and plot state across UI handlers and public calls.
        /// </summary>
        private readonly object _lock = new object();
        private bool _isFocused;
        private bool _rejectEnabled = true;
        private bool _deleteMarksEnabled = true;
        private bool _addBdmEnabled = true;
        private MatchResultType _resultsType;
        private ESpecies _speciesType;
        /// <summary>
        /// The anchor result for Shift-click ranges.
        /// </summary>
        private MatchResult _matchResutAtMouseClickWithShiftNotDown;
        #endregion

        #region Properties

        private LinearAxis YAxis { get; set; }

        private Search CurrentSearch { get; set; }

        /// <summary>
        /// Window length in concatenated samples; the window starts at SmpStart.
        /// </summary>
        private long SmpCnt { get; set; }

        public PlotModel MyModel { get; private set; }

        public PlotController MyController { get; private set; }

        public LinearAxis XAxis { get; set; }

        public long SmpStart { get; set; }

        public double ScrollbarThumbSize
        {
            get { return _scrollbarThumbSize; }
            set
            {
                // Changes under 0.001 are ignored to avoid needless binding updates.
                if (Math.Abs(value - _scrollbarThumbSize) < 0.001) return;
                _scrollbarThumbSize = value;
                ThumbSmallChange = _scrollbarThumbSize / 10; // Set thumb small change default to be 10% of thumb size
                OnPropertyChanged("ScrollbarThumbSize");
            }
        }

        public double ScrollbarThumbPosition
        {
            get { return _scrollbarThumbPosition; }
            set
            {
                if (Math.Abs(value - _scrollbarThumbPosition) < 0.001) return;
                _scrollbarThumbPosition = value;
                OnPropertyChanged("ScrollbarThumbPosition");
            }
        }

        public double ThumbSmallChange
        {
            get { return _thumbSmallChange; }
            set
            {
                _thumbSmallChange = value;
                OnPropertyChanged("ThumbSmallChange");
            }
        }

        public double ScrollbarMaximum
        {
            get { return _scrollbarMaximum; }
            set
            {
                if (Math.Abs(value - _scrollbarMaximum) < 0.001) return;
                _scrollbarMaximum = value;
                OnPropertyChanged("ScrollbarMaximum");
            }
        }

        public double ScrollbarMinimum
        {
            get { return _scrollbarMinimum; }
            set
            {
                if (Math.Abs(value - _scrollbarMinimum) < 0.001) return;
                _scrollbarMinimum = value;
                OnPropertyChanged("ScrollbarMinimum");
            }
        }

        public bool IsFocused
        {
            get { return _isFocused; }
            set
            {
                _isFocused = value;
                OnPropertyChanged("IsFocused");
            }
        }

        public bool RejectEnabled
        {
            get
            {
                return _rejectEnabled;
            }
            set
            {
                _rejectEnabled = value;
                OnPropertyChanged("RejectEnabled");
            }
        }

        public bool DeleteMarksEnabled
        {
            get
            {
                return _deleteMarksEnabled;
            }
            set
            {
                _deleteMarksEnabled = value;
                OnPropertyChanged("DeleteMarksEnabled");
            }
        }

        public bool AddBdmEnabled
        {
            get
            {
                return _addBdmEnabled;
            }
            set
            {
                _addBdmEnabled = value;
                OnPropertyChanged("AddBdmEnabled");
            }
        }

        /// <summary>
        /// Starts false, so cycle marks stay hidden until ToggleMarksCommand runs.
        /// </summary>
        public bool ShowMarks { get; private set; }

        public ICommand ToggleMarksCommand { get; private set; }

        public ICommand RejectCommand { get; private set; }

        public ICommand AddBdmsCommand { get; private set; }

        public ICommand DeleteCyclesCommand { get; private set; }

        public ICommand ScrollBarScrollCommand { get; private set; }

        public ICommand MoveRightCommand { get; private set; }

        public ICommand MoveLeftCommand { get; private set; }

        public ICommand EnterKeyCommand { get; private set; }

        public ICommand SelectRightCommand { get; private set; }

        public ICommand SelectLeftCommand { get; private set; }

        #endregion
    }
}
