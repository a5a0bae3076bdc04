/*
 * Builds and keeps up to date a set of OxyPlot WPF plot views for the selected subjects and
 * parameter types, arranged in one of three layouts, with one x (time) range shared by every view.
 * Update stores the selections and display flags and calls UpdateGraph, which drops the old views
 * and computes the x limits from the data when XMin/XMax hold the Double.MinValue/Double.MaxValue
 * markers. It then builds the new views through the layout method, sizes their fonts and carries
 * focus and y ranges over from the old views. Panning, paging, drag-zooming, the time editors and
 * zoom-undo clicks all go through SetXAxisRange, which rebuilds every view and uses _updatingXAxis
 * to block re-entry from the AxisChanged events that the rebuild itself raises. A stack of earlier
 * ranges lets a non-left click step back out of drag-zooms, and AssignHotKeys must run before the
 * autoscale commands exist.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using Garrezo.Logger;
using Garrezo.ParameterViewer.Annotations;
using Garrezo.ParameterViewer.Extensions;
using PlotView = OxyPlot.Wpf.PlotView;

namespace Garrezo.ParameterViewer.ViewModels
{
    public class GraphControlViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Null until Update is called; while it is null, UpdateGraph leaves no views and
        /// SetXAxisRange refuses every change.
        /// </summary>
        private GraphSelections _selections;
        /// <summary>
        /// A non-null value switches the whole control to event-aligned mode: a TimeSpan x axis,
        /// one series per event segment, x editing disabled and notes not drawn.
        /// </summary>
        private EventAlignmentInfo _eventAlignmentInfo;

        private readonly ExperimentViewModel _experimentViewModel;
        /// <summary>
        /// Shared x limits in OxyPlot's double encoding of DateTime; Double.MinValue here and
        /// Double.MaxValue in _xMax mean "not set yet, derive from the data".
        /// </summary>
        private double _xMin;
        private double _xMax;

        /// <summary>
        /// True only while SetXAxisRange is applying a range, so that AxisChanged events raised by
        /// the rebuilt axes do not start another rebuild.
        /// </summary>
        private bool _updatingXAxis;

        /// <summary>
        /// Each entry is the visible x range as it was before a drag-zoom; entries are pushed only
        /// when the zoom was actually applied.
        /// </summary>
        private Stack<ZoomInfo> _zoomInfoStack;

        public ObservableCollection<PlotView> PlotWindows { get; set; }
        public GraphLayoutType GraphLayout { get; set; }

        private bool _showEvents;
        private bool _showNotes;
        private bool _showLegend;
        private bool _useStepPlot;

        private RelayCommand _autoscaleAllCommand;
        private RelayCommand _autoscaleCurrentCommand;

        public bool IsEventAligned { get { return _eventAlignmentInfo != null; } }
        /// <summary>
        /// Setting XMin or XMax only refreshes the bound editor properties and does not redraw;
        /// callers follow up with UpdateGraph or go through SetXAxisRange.
        /// </summary>
        public double XMin
        {
            get { return _xMin; }
            set
            {
                if (value == _xMin) return;
                _xMin = value;
                UpdateXAxisLimitDisplays();
            }
        }

        public double XMax
        {
            get { return _xMax; }
            set
            {
                if (value == _xMax) return;
                _xMax = value;
                UpdateXAxisLimitDisplays();
            }
        }

        // used for bi-directional binding between the time editors and the x axis values
        public DateTime XAxisStartTime
        {
            get { return OxyPlot.Axes.DateTimeAxis.ToDateTime(_xMin);  }
            set
            {
                // Converting back to OxyPlot's double and calling SetXAxisRange keeps the other
                // end and rebuilds every view, so an edit in the start editor redraws the graph.
                double time = OxyPlot.Axes.DateTimeAxis.ToDouble(value);
                SetXAxisRange(time, _xMax);
            }
        }

        // used for bi-directional binding between the time editors and the x axis values
        public DateTime XAxisEndTime
        {
            get { return OxyPlot.Axes.DateTimeAxis.ToDateTime(_xMax); }
            set
            {
                // Same path as XAxisStartTime, but keeps the current start and replaces only the
                // end.
                double time = OxyPlot.Axes.DateTimeAxis.ToDouble(value);
                SetXAxisRange(_xMin, time);
            }
        }

        /// <summary>
        /// Both commands stay null until AssignHotKeys creates them.
        /// </summary>
        public ICommand AutoScaleAllCommand => _autoscaleAllCommand;

        public ICommand AutoScaleCurrentCommand => _autoscaleCurrentCommand;

        /// <summary>
        /// False in aligned mode, while XMin still holds its Double.MinValue marker, or when no
        /// views exist; the time editors stay hidden in any of these cases.
        /// </summary>
        public bool CanEditXAxis { get { return !IsEventAligned && _xMin != Double.MinValue && PlotWindows.Any(); } }

        // Make the time limit editor invisible until XMin is ready.
        public Visibility EditXAxisVisibility => (CanEditXAxis ? Visibility.Visible : Visibility.Hidden);

        // Graph view model constructor
        public GraphControlViewModel(ExperimentViewModel experimentViewModel)
        {
            _experimentViewModel = experimentViewModel;
            // The zoom stack and view collection are created once here and then cleared in place,
            // so bindings to PlotWindows keep the same collection object.
            _zoomInfoStack = new Stack<ZoomInfo>();
            PlotWindows = new ObservableCollection<PlotView>();
        }

        /// <summary>
        /// Stores the new selections and flags and rebuilds the views. In aligned mode the x limits
        /// go back to their markers and the zoom history is dropped, because aligned views take
        /// their x extent from the event segments.
        /// </summary>
        public void Update(GraphSelections selections,
            EventAlignmentInfo eventAlignmentInfo,
            bool showEvents,
            bool showNotes,
            bool showLegend,
            bool useStepPlot)
        {
            _selections = selections;
            _eventAlignmentInfo = eventAlignmentInfo;

            _showEvents = showEvents;
            _showNotes = showNotes;
            _showLegend = showLegend;
            _useStepPlot = useStepPlot;

            if (IsEventAligned)
            {
                XMin = Double.MinValue;
                XMax = Double.MaxValue;

                // clear stack since plot with aligned event replaces all
                _zoomInfoStack.Clear();
            }
            UpdateGraph();
        }

        // Clear old PlotWindows and start fresh
        public void Reset(bool resetXScale = false)
        {
            foreach (var window in PlotWindows)
            {
                window?.Model?.Series.Clear();
            }
            PlotWindows.Clear();

            // reset XMin and XMax triggers a resizing of the x scale based on new dtat
            if (resetXScale)
            {
                XMin = Double.MinValue;
                XMax = Double.MaxValue;
            }
        }

        /// <summary>
        /// The copy gets the selections, flags, x range and layout, but no views, no zoom history
        /// and no hot-key commands; it shows nothing until Update or Refresh runs on it.
        /// </summary>
        public GraphControlViewModel CreateClone()
        {
            return new GraphControlViewModel(_experimentViewModel)
            {
                _selections = _selections,
                _eventAlignmentInfo = _eventAlignmentInfo,
                XMin = XMin,
                XMax = XMax,
                _showEvents = _showEvents,
                _showNotes = _showNotes,
                _showLegend = _showLegend,
                _useStepPlot = _useStepPlot,
                GraphLayout = GraphLayout
            };
        }

        /// <summary>
        /// Rebuilds the views. With no zoom history the x range is reset so that it fits all data;
        /// with history, the zoomed range is kept.
        /// </summary>
        public void Refresh()
        {
            // if zoom info stack is empty, restore initial x axis scaling
            if ( _zoomInfoStack.Count == 0 )
            {
                XMin = Double.MinValue;
                XMax = Double.MaxValue;
            }
            UpdateGraph();
        }

        // Assign hot keys for scaling
        public void AssignHotKeys(Window window)
        {
            _autoscaleAllCommand = new RelayCommand(
                p => { AutoscaleAll(); },
                param => CanAutoscaleAll
            );
            var interact = new KeyBinding(_autoscaleAllCommand, Key.F9, ModifierKeys.Control);
            window.InputBindings.Add(interact);

            _autoscaleCurrentCommand = new RelayCommand(
                p => { AutoscaleCurrent(); },
                param => CanAutoscaleCurrent
            );
            interact = new KeyBinding(_autoscaleCurrentCommand, Key.F9, ModifierKeys.Shift);
            window.InputBindings.Add(interact);
        }

        // scale vertically to fit all data
        private void AutoscaleAll()
        {
            try
            {
                foreach (var plotWindow in PlotWindows)
                {
                    var yAxis = plotWindow.Model.Axes[1];
                    var del = (yAxis.DataMaximum - yAxis.DataMinimum) * yAxis.MinimumPadding;
                    yAxis.Reset();
                    yAxis.Maximum = yAxis.DataMaximum + del;
                    yAxis.Minimum = yAxis.DataMinimum - del;
                    plotWindow.InvalidatePlot(false);
                }
            }
            catch (Exception ex)
            {
                // Any failure while rescaling is shown to the user instead of being passed on to
                // the key binding.
                MessageBox.Show(ex.Message, @"Garrezo Parameter Viewer");
            }
        }

        // Conditions to enable the autoscale commands (ctrl-F9, shift-F9)
        private bool CanAutoscaleAll => PlotWindows.Any();
        private bool CanAutoscaleCurrent => PlotWindows.Any();

        // scale vertically to curent plotView's data
        private void AutoscaleCurrent()
        {
            try
            {
                foreach (var plotWindow in PlotWindows)
                {
                    if (plotWindow.IsMouseOver)
                    {
                        var yAxis = plotWindow.Model.DefaultYAxis;
                        var del = (yAxis.DataMaximum - yAxis.DataMinimum) * yAxis.MinimumPadding;
                        yAxis.Reset();
                        yAxis.Maximum = yAxis.DataMaximum + del;
                        yAxis.Minimum = yAxis.DataMinimum - del;
                        plotWindow.InvalidatePlot(false);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, @"Garrezo Parameter Viewer");
            }
        }

        // Compute x limits to enclose first and last data window for all parameters
        // By default the x range shows all data acquired for the output.
        private void ComputeXAxisLimits()
        {
            double minX = Double.MaxValue;
            double maxX = Double.MinValue;

            // Compute an optimal graph x scale based on all selected experimentTime ranges
            // but for now let's base it on the whole experiment
            foreach ( string subjectName in _selections.Subjects )
            {
                // First throws when no subject has this name, and the exception is caught and
                // logged by UpdateGraph, which leaves that rebuild unfinished.
                var subject = _experimentViewModel.Subjects.First(s => s.Name == subjectName);
                if (subject != null)
                {
                    foreach (var selectedParameterType in _selections.ParameterTypes)
                    {
                        var parameter = subject.Parameters.FirstOrDefault(p =>
                            p.TypeInfo.Equals(selectedParameterType));
                        if ( parameter != null && parameter.Values.Count > 0 )
                        {
                            double minTime = OxyPlot.Axes.DateTimeAxis.ToDouble(parameter.Values[0].Time.End);
                            double maxTime = OxyPlot.Axes.DateTimeAxis.ToDouble(parameter.Values[parameter.Values.Count - 1].Time.End);
                            if (minTime < minX)
                                minX = minTime;
                            if (maxTime > maxX)
                                maxX = maxTime;
                        }
                    }
                }
            }
            // Only assigned when at least one parameter had values; otherwise the markers stay,
            // and CreatePlotView then leaves the x range to OxyPlot.
            if (maxX > Double.MinValue)
                XMax = maxX;
            if (minX < Double.MaxValue)
                XMin = minX;
        }

        private void UpdateGraph()
        {
            try
            {
                // The old views are copied before Reset empties PlotWindows, so focus and y ranges
                // can be matched to the new views by position afterwards.
                var oldPlots = new ObservableCollection<PlotView>();
                foreach (var p in PlotWindows)
                {
                    oldPlots.Add(p);
                }

                Reset();

                // Returning here still leaves PlotWindows empty, because Reset has already run.
                if (_selections == null)
                    return;

                if (!IsEventAligned)
                {
                    // Limits are derived only when either one is still a marker; a range set by
                    // the user or by a zoom is kept.
                    if (XMin == Double.MinValue || XMax == Double.MaxValue)
                    {
                        ComputeXAxisLimits();
                    }
                }

                // Each layout method adds only views that received at least one series, so the
                // view count can be smaller than the number of selections.
                switch (GraphLayout)
                {
                    case GraphLayoutType.ArrangeBySubject:
                        PlotGroupedBySubject();
                        break;
                    case GraphLayoutType.ArrangeByParameterType:
                        PlotGroupedByParameterType();
                        break;
                    case GraphLayoutType.ArrangeByParameter:
                        PlotGroupedByParameter();
                        break;
                }

                // Title font starts at 18 and other text at 12, each shrinking by one point per
                // extra view with a floor of 6. For example, 4 views give 15 and 9, and 10 views
                // give 9 and 6.
                int nw = PlotWindows.Count;
                int mintitle = 6;
                int dtitle01 = 18;
                int dtitle02 = 12;
                int dtitle = dtitle01 - (nw - 1);
                int d12 = dtitle02 - (nw - 1);
                if (mintitle > dtitle) dtitle = mintitle;
                if (mintitle > d12) d12 = mintitle;
                foreach (PlotView view in PlotWindows)
                {
                    view.Model.TitleFontSize = dtitle;
                    view.Model.DefaultFontSize = d12;
                    // Each rebuild creates new models, so each gets exactly one legend here; its
                    // visibility follows the legend flag.
                    view.Model.Legends.Add(new OxyPlot.Legends.Legend { FontSize = d12 });
                    view.Model.IsLegendVisible = _showLegend;
                }

                // Focus and y ranges are restored only after the new views are complete, and the
                // editors are then told about the current x limits.
                PersistFocus(oldPlots);
                PersistVerticalAxis(oldPlots);
                UpdateXAxisLimitDisplays();
            }
            catch (Exception ex)
            {
                // Failures are only logged; any views added before the failure stay in
                // PlotWindows.
                GarrezoLogger.ErrorFormat("GraphControlViewModel.UpdateGraph() caught exception: {0}", ex.Message);
            }
        }

        // helper method to persist focus if plot window contents change on refresh
        private void PersistFocus(ObservableCollection<PlotView> oldPlots)
        {
            if( PlotWindows.Count == oldPlots.Count )
            {
                for (int i = 0; i < oldPlots.Count; i++)
                {
                    if (oldPlots[i].IsFocused)
                    {
                        PlotWindows[i].Focus();
                        return;
                    }
                }
            }
        }

        // helper method to persist vertical axis scale if plot window contents change on refresh
        private void PersistVerticalAxis(ObservableCollection<PlotView> oldPlots)
        {
            if (PlotWindows.Count == oldPlots.Count)
            {
                for (int i = 0; i < oldPlots.Count; i++)
                {
                    var oldaxis = oldPlots[i].Model.Axes[1];
                    var thisaxis = PlotWindows[i].Model.Axes[1];
                    if (oldaxis.Title == thisaxis.Title)
                    {
                        thisaxis.Minimum = oldaxis.ActualMinimum;
                        thisaxis.Maximum = oldaxis.ActualMaximum;
                    }
                }
            }
        }

        // helper method to reset vertical axis scale in each plot window
        private void ResetYAxis()
        {
            foreach (var window in PlotWindows)
            {
                window.Model.Axes[1].Minimum = double.NaN;
                window.Model.Axes[1].Maximum = double.NaN;
            }
        }

        // Assumes XMin and XMax already initialized to range of plot.
        private PlotView CreatePlotView()
        {
            var plotView = new PlotView();
            plotView.Model = new PlotModel();
            plotView.MinHeight = 100;
            plotView.MinWidth = 10;
            plotView.Controller = new PlotController();

            // if graph is event aligned use TimeSpanAxis instead of DateTimeAxis
            Axis xAxis;
            if (IsEventAligned)
            {
                xAxis = new TimeSpanAxis();
            }
            else
            {
                // The label format is chosen from the current span of XMin..XMax, so views built
                // after a zoom can show finer time labels.
                xAxis = new DateTimeAxis { StringFormat = OxyPlotExtensions.XAxisStringFormat(
                    OxyPlot.Axes.DateTimeAxis.ToDateTime(XMin), 
                    OxyPlot.Axes.DateTimeAxis.ToDateTime(XMax)) };
            }

            plotView.Model.Axes.Add(xAxis);

            // Only a fully set range is applied; with either marker in place OxyPlot fits the x
            // axis to the series.
            if (XMin > Double.MinValue && XMax < Double.MaxValue)
            {
                xAxis.Minimum = XMin;
                xAxis.Maximum = XMax;
            }

            xAxis.Position = AxisPosition.Bottom;
            // Every pan or zoom on any view's x axis reaches UpdateOnAxisChanged and from there
            // SetXAxisRange, which rebuilds all views with the new range so that they stay in
            // step.
            xAxis.AxisChanged += UpdateOnAxisChanged;
            var yAxis = new LinearAxis();
            //Y axis is automatically computed by Oxyplot component.
            plotView.Model.Axes.Add(yAxis);

            //The Controller controls what actions the user can do. I chose to disable Input and use my own code for horizontal scrolling
            //and allow vertical scrolling since it's a single value.
            plotView.Controller.UnbindMouseWheel();
            // Default mouse actions are removed so that the wheel pans in time, Shift+wheel zooms
            // y, Ctrl+wheel zooms finely, PageUp/PageDown move by one screen, and mouse buttons
            // are handled by EnableSelectRange.
            plotView.Controller.UnbindMouseEnter();
            plotView.Controller.UnbindMouseDown(OxyMouseButton.Left);
            plotView.Controller.UnbindMouseDown(OxyMouseButton.Middle);
            plotView.Controller.UnbindMouseDown(OxyMouseButton.Right);
            plotView.Controller.BindMouseWheel(new DelegateViewCommand<OxyMouseWheelEventArgs>(OnMouseWheel));
            plotView.Controller.BindMouseWheel(OxyModifierKeys.Shift, new DelegateViewCommand<OxyMouseWheelEventArgs>(OnShiftMouseWheel));
            // allow Control (or Command on Mac) to zoom more slowly, finely
            plotView.Controller.BindMouseWheel(OxyModifierKeys.Control, PlotCommands.ZoomWheelFine);
            plotView.Controller.Unbind(new OxyKeyGesture(OxyKey.PageDown, OxyModifierKeys.None));
            plotView.Controller.Unbind(new OxyKeyGesture(OxyKey.PageUp, OxyModifierKeys.None));
            plotView.Controller.BindKeyDown(OxyKey.PageDown, new DelegateViewCommand<OxyKeyEventArgs>(OnPage));
            plotView.Controller.BindKeyDown(OxyKey.PageUp, new DelegateViewCommand<OxyKeyEventArgs>(OnPage));
            EnableSelectRange(plotView.Model);
            // The tracker is shown only when hovering over actual data points, and marking the
            // event handled stops default handling of the move.
            plotView.Model.MouseMove += (s, e) =>
            {
                PlotCommands.HoverPointsOnlyTrack.Execute(plotView, plotView.Controller, e);
                e.Handled = true;
            };

            return plotView;
        }

        /// <summary>
        /// One view per selected subject, holding every selected parameter type of that subject,
        /// with the subject name as the y title; event and note annotations are added once per
        /// view.
        /// </summary>
        private void PlotGroupedBySubject()
        {
            // For each selected subject
            foreach (string subjectName in _selections.Subjects)
            {
                var subject = _experimentViewModel.Subjects.First(s => s.Name == subjectName);
                if (subject != null)
                {
                    var plotView = CreatePlotView();
                    plotView.Model.Axes[1].Title = subjectName;

                    foreach (var selectedParameterType in _selections.ParameterTypes)
                    {
                        foreach (var parameter in subject.Parameters)
                        {
                            if (parameter == null)
                                continue;

                            if (parameter.TypeInfo.Equals(selectedParameterType))
                            {
                                if (IsEventAligned)
                                {
                                    AddAlignedSegmentsToPlot(subject, parameter, plotView);
                                }
                                else
                                {
                                    AddParameterToPlot(subject, parameter, plotView);
                                }
                            }
                        }
                    }

                    // A subject without matching data yields a view with no series, which is
                    // dropped instead of being shown empty.
                    if (plotView.Model.Series.Count != 0)
                    {
                        DrawAnnotations(subject, plotView.Model);
                        GarrezoLogger.Info("gcvm: Adding plotView to PlotWindows");
                        PlotWindows.Add(plotView);
                    }
                } // is subject selected
            } // for each selected subject
        }

        /// <summary>
        /// One view per matching parameter of each selected subject, each with its own annotations
        /// and the subject name as the y title.
        /// </summary>
        private void PlotGroupedByParameter()
        {
            // create on graph per parameter per subject

            // For each selected subject
            foreach (string subjectName in _selections.Subjects)
            {
                var subject = _experimentViewModel.Subjects.First(s => s.Name == subjectName);
                if (subject != null)
                {
                    foreach (var selectedParameterType in _selections.ParameterTypes)
                    {
                        foreach (var parameter in subject.Parameters)
                        {
                            if (parameter == null)
                                continue;

                            if (parameter.TypeInfo.Equals(selectedParameterType))
                            {
                                var plotView = CreatePlotView();
                                plotView.Model.Axes[1].Title = subjectName;

                                if (_eventAlignmentInfo != null)
                                {
                                    AddAlignedSegmentsToPlot(subject, parameter, plotView);
                                }
                                else
                                {
                                    AddParameterToPlot(subject, parameter, plotView);
                                }

                                if (plotView.Model.Series.Count != 0)
                                {
                                    DrawAnnotations(subject, plotView.Model);
                                    GarrezoLogger.Info("gcvm: Adding plotView to PlotWindows");
                                    PlotWindows.Add(plotView);

                                }
                            }
                        }
                    }
                }// is subject selected
            } // for each subject
        }

        /// <summary>
        /// One view per selected parameter type, overlaying every selected subject whose IsSelected
        /// flag is set. In aligned mode only the first plotted subject's annotations are drawn; in
        /// normal mode this layout draws none.
        /// </summary>
        private void PlotGroupedByParameterType()
        {
            // created parameter views - put all subjects of a particular parameter type
            // on the same graph
            foreach (var selectedParameterType in _selections.ParameterTypes)
            {
                PlotView plotView = CreatePlotView();
                bool addAnnotations = true;
                string yAxisTitle;
                // With no units the type's DisplayName is used; otherwise the title is built as
                // channel label, a dot, the parameter name and the units in parentheses.
                if (string.IsNullOrEmpty(selectedParameterType.Units))
                {
                    yAxisTitle = selectedParameterType.DisplayName;
                }
                else
                {
                    yAxisTitle = string.Format("{0}.{1} ({2})",
                        selectedParameterType.ChannelLabel,
                        selectedParameterType.ParameterName,
                        selectedParameterType.Units);
                }
                plotView.Model.Axes[1].Title = yAxisTitle;

                foreach (string subjectName in _selections.Subjects)
                {
                    var subject = _experimentViewModel.Subjects.FirstOrDefault(s => s.Name == subjectName);
                    // If the parameter exists and is selected in the treeview....
                    // pick the parameter out of this subject and plot it
                    if (subject != null && subject.IsSelected)
                    {
                        foreach (var parameter in subject.Parameters)
                        {
                            if (parameter == null)
                                continue;

                            if (parameter.TypeInfo.Equals(selectedParameterType))
                            {
                                if (_eventAlignmentInfo != null)
                                {
                                    AddAlignedSegmentsToPlot(subject, parameter, plotView);

                                    // to prevent too many annotations with only 3 subjects being plot
                                    // we'll just add the annotations for the subject plot first
                                    if (addAnnotations)
                                    {
                                        DrawAnnotations(subject, plotView.Model);
                                        addAnnotations = false;
                                    }
                                }
                                else
                                {
                                    AddParameterToPlot(subject, parameter, plotView);
                                }
                            }
                        }
                    }
                } // foreach subject

                if ( plotView.Model.Series.Count != 0)
                {
                    GarrezoLogger.Info("gcvm: Adding plotView to PlotWindows");
                    PlotWindows.Add(plotView);
                }
            }
        }

        /// <summary>
        /// Builds the series only for the current XAxisStartTime..XAxisEndTime window, names it
        /// according to the layout and sets the x axis's absolute limits, which stop panning beyond
        /// the data. If the series cannot be built, nothing is added.
        /// </summary>
        private void AddParameterToPlot(SubjectViewModel subjectViewModel, ParameterViewModel parameter, PlotView plotView)
        {
            string subjectName = subjectViewModel.Name;
            if ( parameter == null )
                return;

            var series = parameter.CreatePlotSeries(XAxisStartTime, XAxisEndTime, _useStepPlot);
            if (series == null)
                return;

            GarrezoLogger.InfoFormat("gcvm: Adding parameter {0} for subject {1}", parameter.LongName, subjectName);

            try
            {
                switch (GraphLayout)
                {
                    case GraphLayoutType.ArrangeBySubject:
                        series.Title = parameter.LongName;
                        break;
                    case GraphLayoutType.ArrangeByParameterType:
                        series.Title = subjectName;
                        break;
                    case GraphLayoutType.ArrangeByParameter:
                        series.Title = $"{subjectName}.{parameter.LongName}";
                        break;
                }


                foreach (var axis in plotView.Model.Axes)
                {
                    if (axis.IsHorizontal() && parameter.Values.Any())
                    {
                        // Limits are widened to cover every series already on this plot.
                        bool firstSeries = plotView.Model.Series.Count == 0;
                        double minTime = OxyPlot.Axes.DateTimeAxis.ToDouble(parameter.Values[0].Time.End);
                        double maxTime = OxyPlot.Axes.DateTimeAxis.ToDouble(parameter.Values[parameter.Values.Count - 1].Time.End);
                        axis.AbsoluteMinimum = firstSeries ? minTime : Math.Min(axis.AbsoluteMinimum, minTime);
                        axis.AbsoluteMaximum = firstSeries ? maxTime : Math.Max(axis.AbsoluteMaximum, maxTime);

                        // A single value or equal end times would give a zero-width limit, so it
                        // is widened by one unit on each side; a lone value at 500 becomes
                        // 499..501.
                        if (axis.AbsoluteMinimum >= axis.AbsoluteMaximum)
                        {
                            axis.AbsoluteMinimum -= 1;
                            axis.AbsoluteMaximum += 1;
                        }
                    }
                }
                plotView.Model.Series.Add(series);
            }
            catch (Exception ex)
            {
                // Any failure shows a message and the series is not added, which may leave the
                // view empty and dropped.
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// AlignToEvent returns one series per event segment and the overall segment time span
        /// through xMin/xMax. Each segment's title gets a subject or parameter prefix, and the x
        /// axis's absolute limits are set from that span, so the last parameter added to a view
        /// decides them.
        /// </summary>
        private void AddAlignedSegmentsToPlot(SubjectViewModel subjectViewModel, ParameterViewModel parameter, PlotView plotView)
        {
            TimeSpan xMin;
            TimeSpan xMax;
            var eventSegments = parameter.AlignToEvent(subjectViewModel.Events, _eventAlignmentInfo, out xMin, out xMax, _useStepPlot);
            if (eventSegments == null)
                return;

            // Add event segments to plot
            foreach ( Series eventSegment in eventSegments)
            {
                if (eventSegment == null)
                    continue;

                switch (GraphLayout)
                {
                    case GraphLayoutType.ArrangeBySubject:
                        eventSegment.Title = string.Format("{0} {1}", parameter.Name, eventSegment.Title);
                        break;
                    case GraphLayoutType.ArrangeByParameterType:
                        eventSegment.Title = string.Format("{0} {1}", subjectViewModel.Name, eventSegment.Title);
                        break;
                    case GraphLayoutType.ArrangeByParameter:
                        eventSegment.Title = string.Format("{0} {1}", parameter.Name, eventSegment.Title);
                        break;
                }
                plotView.Model.Series.Add(eventSegment);
            }
            // set min and max of x axis based on computed event times
            plotView.Model.Axes[0].AbsoluteMinimum = OxyPlot.Axes.TimeSpanAxis.ToDouble(xMin);
            plotView.Model.Axes[0].AbsoluteMaximum = OxyPlot.Axes.TimeSpanAxis.ToDouble(xMax);
        }

        /// <summary>
        /// In aligned mode only one dashed line is drawn, at offset zero, labelled with the aligned
        /// event's letter; otherwise each of the subject's event annotations is drawn, and notes
        /// only when the notes flag is set and the view is not aligned.
        /// </summary>
        private void DrawAnnotations(SubjectViewModel subject, PlotModel plotModel)
        {
            // Draw events, if any events in experiment and show events is true
            if (_showEvents)
            {
                var events = subject.GetEvents();
                if (events != null)
                {
                    if (IsEventAligned)
                    {
                        // figure out which annotation to show..
                        var eventTypeInfo = _eventAlignmentInfo.SelectedEventType;
                        if (eventTypeInfo != null)
                        {
                            var el = new LineAnnotation();
                            var segmentStart = TimeSpan.FromMinutes(0);
                            el.Type = LineAnnotationType.Vertical;
                            el.LineStyle = LineStyle.LongDash;
                            // Zero on the TimeSpan axis is the time of the aligned event, so the
                            // line marks the alignment point of every segment.
                            el.X = Axis.ToDouble(segmentStart);
                            el.Text = string.Format("{0} ", eventTypeInfo.EventLetter);
                            el.TextOrientation = AnnotationTextOrientation.Horizontal;
                            el.Color = OxyColors.Gray;
                            el.ToolTip = eventTypeInfo.EventName;
                            plotModel.Annotations.Add(el);
                        }
                    }
                    else
                    {
                        foreach (var ev in events)
                        {
                            plotModel.Annotations.Add(ev);
                        }
                    }
                }
            }

            // Skip notes if graph is event aligned
            if (IsEventAligned)
                return;

            if (_showNotes)
            {
                var notes = subject.GetNotes();
                if (notes != null)
                {
                    foreach (var note in notes)
                    {
                        plotModel.Annotations.Add(note);
                    }
                }
            }
        }

        // Update XMin and XMax when user changes the plot axis limits by panning or scaling.
        private void UpdateOnAxisChanged(object sender, AxisChangedEventArgs args)
        {
            if (_updatingXAxis)
                return;

            GarrezoLogger.Info("gcvm: UpdateOnAxisChanged");
            var dateTimeAxis = sender as DateTimeAxis;
            if (dateTimeAxis != null)
            {
                SetXAxisRange(dateTimeAxis.ActualMinimum, dateTimeAxis.ActualMaximum);
            }
            var timeSpanAxis = sender as TimeSpanAxis;
            if (timeSpanAxis != null)
            {
                SetXAxisRange(timeSpanAxis.ActualMinimum, timeSpanAxis.ActualMaximum);
            }
        }

        // Callback when the user scrolls with the mouse wheel.
        private void OnMouseWheel(IView view, IController controller, OxyMouseWheelEventArgs args)
        {
            var plot = view as PlotView;
            if (plot != null)
            {
                plot.Model.DefaultXAxis.Pan(-1 * args.Delta);
                args.Handled = true;
            }
        }

        // Callback when the user scrolls with the mouse wheel.
        private void OnShiftMouseWheel(IView view, IController controller, OxyMouseWheelEventArgs args)
        {
            var plot = view as PlotView;
            if (plot != null && args.IsShiftDown)
            {
                plot.Model.DefaultYAxis.ZoomAt(1 + args.Delta * .001, args.Position.Y);
                plot.Model.InvalidatePlot(false);
                args.Handled = true;
            }
        }

        /// <summary>
        /// Transform gives (value - Offset) * Scale, so transforming the visible span plus Offset
        /// gives its width in screen pixels, and panning by that moves exactly one screen. PageUp
        /// reverses the direction.
        /// </summary>
        private void OnPage(IView view, IController controller, OxyKeyEventArgs args)
        {
            var plot = view as PlotView;
            if (plot != null)
            {
                var xAxis = plot.Model.DefaultXAxis;
                double scale = xAxis.Transform(xAxis.ActualMaximum - xAxis.ActualMinimum + xAxis.Offset);
                if (args.Key == OxyKey.PageUp)
                    scale *= -1;
                xAxis.Pan(scale);
                args.Handled = true;
            }
        }

        // Set the x-axis range to the limits specified by the user.
        private bool SetXAxisRange(double min, double max)
        {
            if (_updatingXAxis)
                return false;
            if (_selections == null)
                return false;

            double saveXMin = Double.NaN;
            double saveXMax = Double.NaN;

            // The first view's visible range is kept so that it can be restored if the new range
            // leaves no view with data.
            if (PlotWindows.Any())
            {
                saveXMin = PlotWindows[0].Model.DefaultXAxis.ActualMinimum;
                saveXMax = PlotWindows[0].Model.DefaultXAxis.ActualMaximum;
            }

            if ( double.IsNaN(min) || double.IsNaN(max))
                return false;

            _updatingXAxis = true;
            bool success = true;
            if (min != XMin || max != XMax)
            {
                XMin = min;
                XMax = max;
                UpdateGraph();
                // Every view was dropped, typically because no data falls in the new range, so the
                // saved range is applied again. The flag is cleared first so that the recursive
                // call is not refused, and false tells a drag-zoom not to record history.
                if (!PlotWindows.Any() && !double.IsNaN(saveXMin) && !double.IsNaN(saveXMax))
                {
                    _updatingXAxis = false;
                    SetXAxisRange(saveXMin, saveXMax);
                    success = false;
                }
            }
            _updatingXAxis = false;
            return success;
        }

        /// <summary>
        /// Adds a zero-width rectangle that serves as the drag-selection box. startx and selecting
        /// are captured by the handlers below, so each model tracks its own drag; startx is NaN
        /// whenever no drag is in progress.
        /// </summary>
        private void EnableSelectRange(PlotModel model)
        {
            // Add rectangle shape to model to represent selection box
            var range = new RectangleAnnotation
            {
                Fill = OxyColor.FromAColor(120, OxyColors.SkyBlue),
                MinimumX = 0,
                MaximumX = 0
            };
            model.Annotations.Add(range);

            double startx = double.NaN;
            bool selecting = false;

            // mouse down handler
            model.MouseDown += (s, e) =>
            {
                // A left press starts a selection at the data x under the pointer.
                if (e.ChangedButton == OxyMouseButton.Left)
                {
                    // check for range
                    selecting = true;
                    // e.Position is Screen Coordinates are represented as Pixels with the origin at top left
                    // we Can convert ScreenSpace to UserDefined interpolated x/y coordinates using
                    // InverseTransform. This will yield the user defined X/Y Coordinates that were 
                    // defined for min/max on series x and y axes.
                    startx = range.InverseTransform(e.Position).X;
                    var timex = DateTimeAxis.ToDateTime(startx);
                    GarrezoLogger.InfoFormat("Mouse down at {0}, {1}, {2}", e.Position.X, startx, timex);
                    range.MinimumX = startx;
                    range.MaximumX = startx;
                    model.InvalidatePlot(true);
                }
                else
                {
                    // Any other button undoes one zoom. With ranges R0 then R1 pushed, the first
                    // click pops R1 and applies it; the next pops R0, leaves the stack empty and
                    // resets to the full data range.
                    selecting = false;
                    if (_zoomInfoStack.Any())
                    {
                        // restore the previous range from the stack
                        ZoomInfo info = _zoomInfoStack.Pop();
                        if (_zoomInfoStack.Any())
                        {
                            SetXAxisRange(info.XMin, info.XMax);
                        }
                    }
                    if (!_zoomInfoStack.Any())
                    {
                        XMin = Double.MinValue;
                        XMax = Double.MaxValue;
                        UpdateGraph();
                    }
                    // After an undo the y axes go back to automatic scaling.
                    ResetYAxis();
                }
                e.Handled = true;
            };

            // Only while a drag is in progress does the box stretch between the start and the
            // current pointer x, whichever side the pointer is on.
            model.MouseMove += (s, e) =>
            {
                // update the range annotation X range when the mouse Is moved
                if (!double.IsNaN(startx))
                {
                    // get x member of mouse position
                    var x = range.InverseTransform(e.Position).X;
                    range.MinimumX = Math.Min(x, startx);
                    range.MaximumX = Math.Max(x, startx);
                    // Mark Dirty simulation
                    // we are not changing the underlying model here, we are just changing the model's annotations
                    // so the model is already marked dirty 
                    // tell the model we have updated its annotations and redraw it
                    model.InvalidatePlot(true);
                }
                e.Handled = true;
            };

            model.MouseUp += (s, e) =>
            {
                if (selecting)
                {
                    // get x coordinate of mouse up relative to chart
                    var endx = range.InverseTransform(e.Position).X;
                    var timex = DateTimeAxis.ToDateTime(endx);
                    GarrezoLogger.InfoFormat("Mouse up at {0}, {1}, {2}", e.Position.X, endx, timex);

                    // A press and release at the same x counts as a click: the box is hidden and
                    // no zoom happens.
                    if (double.Epsilon > Math.Abs(startx - endx))
                    {
                        // no selection option
                        // fix annotation to ignore this click, mouse hover, click and drag
                        range.MaximumX = 0;
                        range.MinimumX = 0;
                        startx = double.NaN;
                        return;
                    }
                    else
                    {
                        // save current range on stack before zooming to subset
                        ZoomInfo info = new ZoomInfo
                        {
                            XMin = model.DefaultXAxis.ActualMinimum,
                            XMax = model.DefaultXAxis.ActualMaximum
                        };

                        var lox = startx < endx ? startx : endx;
                        var hix = startx > endx ? startx : endx;
                        // fix annotation to ignore this click, mouse hover, click and drag
                        range.MaximumX = 0;
                        range.MinimumX = 0;
                        startx = double.NaN;

                        // History is recorded only when the zoom was applied; a range that left no
                        // data is undone by SetXAxisRange and not recorded.
                        if (SetXAxisRange(lox, hix))
                        {
                            _zoomInfoStack.Push(info);
                        }

                    }

                    // we need to show annotation still because the plot updates were turned off.
                    ResetYAxis();
                }
                e.Handled = true;
            };
        }

        // Notify any data bindings that XAxisStartTime and XAxisEndTime have changed
        private void UpdateXAxisLimitDisplays()
        {
            // The names are passed as literal strings because this method is not the changed
            // property; they must match the property names for the bindings to update.
            OnPropertyChanged("XAxisStartTime");
            OnPropertyChanged("XAxisEndTime");
            OnPropertyChanged("CanEditXAxis");
            OnPropertyChanged("EditXAxisVisibility");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no argument is passed.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] String propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
