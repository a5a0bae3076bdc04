/*
 * Drives a WPF header control that edits a function expression: a function name, two groups of
 * algorithm, parameter, range and offset, and a series with a repeat offset, all held in
 * dependency properties that mostly bind two-way by default. Changing SelectedFunction first makes
 * every sub-element visible and then collapses the ones the chosen function does not use, before
 * raising RequestSizeChange so the host can re-measure. Range, offset and series changes build a
 * readable Hint string, store it in the Hint property and raise HintChanged with it, and finishing
 * an edit clears it again. The callbacks reach named child elements such as _Range1 and Separator3
 * directly, so they rely on InitializeComponent having built them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;

namespace Garrezo.AdvancedSearch.Controls
{
    public partial class FunctionControl : UserControl
    {
        public FunctionControl()
        {
            // Creates the named child elements (_Series1, _Param1, _Range1, txtComma and the rest)
            // that the property-changed callbacks below dereference without null checks.
            InitializeComponent();
        }

        public IEnumerable<string> FunctionList
        {
            get { return (IEnumerable<string>)GetValue(FunctionListProperty); }
            set { SetValue(FunctionListProperty, value); }
        }
        /// <summary>
        /// Has no change callback, so replacing the list never re-runs the visibility logic in
        /// OnSelectedFunctionChanged.
        /// </summary>
        public static readonly DependencyProperty FunctionListProperty =
            DependencyProperty.Register("FunctionList", typeof(IEnumerable<string>), typeof(FunctionControl), new PropertyMetadata(null));

        public string SelectedFunction
        {
            get { return (string)GetValue(SelectedFunctionProperty); }
            set { SetValue(SelectedFunctionProperty, value); }
        }
        public static readonly DependencyProperty SelectedFunctionProperty =
            DependencyProperty.Register("SelectedFunction", typeof(string), typeof(FunctionControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedFunctionChanged));

        /// <summary>
        /// Works in two passes: first every element this method manages is made visible and
        /// Template's special settings are undone, then one branch collapses what the chosen
        /// function does not use. Traced results: "Value" leaves only _Param1 and _Range1 visible,
        /// "Series" only _Series1, "Real Time" none of them, and any other name shows all but
        /// _Series1. Matching is ordinal and ignores case, so "value" and "VALUE" behave alike.
        /// </summary>
        private static void OnSelectedFunctionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FunctionControl headerControl = d as FunctionControl;
            if (headerControl == null)
                return;

            // reset
            headerControl._Series1.Visibility = Visibility.Visible;
            headerControl._Param1.Visibility = Visibility.Visible;
            headerControl._Range1.Visibility = Visibility.Visible;
            headerControl.Separator3.Visibility = Visibility.Visible;
            headerControl.txtComma.Visibility = Visibility.Visible;
            headerControl.Separator4.Visibility = Visibility.Visible;
            headerControl._Param2.Visibility = Visibility.Visible;
            headerControl._Range2.Visibility = Visibility.Visible;
            // Only the Template branch sets this to true, so without this reset the parameter
            // picker would stay in algorithm-only mode after switching to another function.
            headerControl._Param1.ShowAlgorithmOnly = false;
            // The bound list is restored only when it has at least one entry; Count() enumerates
            // the whole sequence. When Range1List is null or empty, _Range1 keeps whatever list it
            // had before, which may still be the single "cyc" entry forced by Template or Search.
            if (headerControl.Range1List != null && headerControl.Range1List.Count() > 0)
                headerControl._Range1.RangeList = headerControl.Range1List;

            // No function chosen is treated like any other function name.
            if (headerControl.SelectedFunction == null)
                headerControl._Series1.Visibility = Visibility.Collapsed;
            else if (headerControl.SelectedFunction.Equals("Value", StringComparison.OrdinalIgnoreCase))
            {
                headerControl._Series1.Visibility = Visibility.Collapsed;

                headerControl.Separator3.Visibility = Visibility.Collapsed;
                headerControl.txtComma.Visibility = Visibility.Collapsed;
                headerControl.Separator4.Visibility = Visibility.Collapsed;
                headerControl._Param2.Visibility = Visibility.Collapsed;
                headerControl._Range2.Visibility = Visibility.Collapsed;
            }
            else if (headerControl.SelectedFunction.Equals("Template", StringComparison.OrdinalIgnoreCase))
            {
                headerControl._Series1.Visibility = Visibility.Collapsed;

                headerControl.Separator3.Visibility = Visibility.Collapsed;
                headerControl.txtComma.Visibility = Visibility.Collapsed;
                headerControl.Separator4.Visibility = Visibility.Collapsed;
                headerControl._Param2.Visibility = Visibility.Collapsed;
                headerControl._Range2.Visibility = Visibility.Collapsed;

                // Template narrows the first group: the parameter picker shows algorithms only and
                // the range choices shrink to "cyc". Only the list is replaced; the Range1 value
                // itself is left as it was.
                headerControl._Param1.ShowAlgorithmOnly = true;
                headerControl._Range1.RangeList = new List<string>() { "cyc" };
            }
            else if (headerControl.SelectedFunction.Equals("Search", StringComparison.OrdinalIgnoreCase))
            {
                headerControl._Series1.Visibility = Visibility.Collapsed;
                // Search differs from Template by hiding the parameter picker as well, so of this
                // group only the range selector remains.
                headerControl._Param1.Visibility = Visibility.Collapsed;

                headerControl.Separator3.Visibility = Visibility.Collapsed;
                headerControl.txtComma.Visibility = Visibility.Collapsed;
                headerControl.Separator4.Visibility = Visibility.Collapsed;
                headerControl._Param2.Visibility = Visibility.Collapsed;
                headerControl._Range2.Visibility = Visibility.Collapsed;
                headerControl._Range1.RangeList = new List<string>() { "cyc" };
            }
            else if (headerControl.SelectedFunction.Equals("Real Time", StringComparison.OrdinalIgnoreCase))
            {
                // Real Time collapses every element this method manages, leaving the function name
                // with no arguments shown.
                headerControl._Series1.Visibility = Visibility.Collapsed;
                headerControl._Param1.Visibility = Visibility.Collapsed;
                headerControl._Range1.Visibility = Visibility.Collapsed;

                headerControl.Separator3.Visibility = Visibility.Collapsed;
                headerControl.txtComma.Visibility = Visibility.Collapsed;
                headerControl.Separator4.Visibility = Visibility.Collapsed;
                headerControl._Param2.Visibility = Visibility.Collapsed;
                headerControl._Range2.Visibility = Visibility.Collapsed;
            }
            else if (headerControl.SelectedFunction.Equals("Series", StringComparison.OrdinalIgnoreCase))
            {
                // Series is the only branch that keeps _Series1 visible, and it hides the whole
                // first group instead.
                headerControl._Param1.Visibility = Visibility.Collapsed;
                headerControl._Range1.Visibility = Visibility.Collapsed;

                headerControl.Separator3.Visibility = Visibility.Collapsed;
                headerControl.txtComma.Visibility = Visibility.Collapsed;
                headerControl.Separator4.Visibility = Visibility.Collapsed;
                headerControl._Param2.Visibility = Visibility.Collapsed;
                headerControl._Range2.Visibility = Visibility.Collapsed;
            }
            else
            {
                headerControl._Series1.Visibility = Visibility.Collapsed;
            }

            // Raised after all visibility changes so the host measures the final layout; it fires
            // on every change, even when the layout ends up the same.
            headerControl.OnRequestSizeChange();
        }

        #region Algorithm 1

        public IEnumerable<string> Algorithm1List
        {
            get { return (IEnumerable<string>)GetValue(Algorithm1ListProperty); }
            set { SetValue(Algorithm1ListProperty, value); }
        }
        public static readonly DependencyProperty Algorithm1ListProperty =
            DependencyProperty.Register("Algorithm1List", typeof(IEnumerable<string>), typeof(FunctionControl), new PropertyMetadata(null));

        public IEnumerable<string> Parameter1List
        {
            get { return (IEnumerable<string>)GetValue(Parameter1ListProperty); }
            set { SetValue(Parameter1ListProperty, value); }
        }
        public static readonly DependencyProperty Parameter1ListProperty =
            DependencyProperty.Register("Parameter1List", typeof(IEnumerable<string>), typeof(FunctionControl), new PropertyMetadata(null));

        public int SelectedAlgorithm1
        {
            get { return (int)GetValue(SelectedAlgorithm1Property); }
            set { SetValue(SelectedAlgorithm1Property, value); }
        }
        /// <summary>
        /// An int defaulting to 0, unlike the string parameter selection; with no callback, changes
        /// raise neither a hint nor a resize.
        /// </summary>
        public static readonly DependencyProperty SelectedAlgorithm1Property =
            DependencyProperty.Register("SelectedAlgorithm1", typeof(int), typeof(FunctionControl), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public string SelectedParameter1
        {
            get { return (string)GetValue(SelectedParameter1Property); }
            set { SetValue(SelectedParameter1Property, value); }
        }
        public static readonly DependencyProperty SelectedParameter1Property =
            DependencyProperty.Register("SelectedParameter1", typeof(string), typeof(FunctionControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public IEnumerable<string> Range1List
        {
            get { return (IEnumerable<string>)GetValue(Range1ListProperty); }
            set { SetValue(Range1ListProperty, value); }
        }
        public static readonly DependencyProperty Range1ListProperty =
            DependencyProperty.Register("Range1List", typeof(IEnumerable<string>), typeof(FunctionControl), new PropertyMetadata(null));

        public string Range1
        {
            get { return (string)GetValue(Range1Property); }
            set { SetValue(Range1Property, value); }
        }
        /// <summary>
        /// Defaults to "cyc", the same entry that Template and Search force into the list. WPF does
        /// not invoke the change callback for a default value, so no hint appears until the value
        /// changes or an edit starts.
        /// </summary>
        public static readonly DependencyProperty Range1Property =
            DependencyProperty.Register("Range1", typeof(string), typeof(FunctionControl), 
                new FrameworkPropertyMetadata("cyc", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnRange1Changed));

        private static void OnRange1Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FunctionControl headerControl = d as FunctionControl;
            if (headerControl == null)
                return;

            // Recomputes the hint on any change, including bound or programmatic ones, so
            // HintChanged can fire while no edit is in progress.
            headerControl.rangeChanged(headerControl._Range1);
        }

        public int Offset1
        {
            get { return (int)GetValue(Offset1Property); }
            set { SetValue(Offset1Property, value); }
        }
        /// <summary>
        /// A signed offset from the current range: 0 means current, positive counts forward,
        /// negative counts back; rangeChanged turns it into words.
        /// </summary>
        public static readonly DependencyProperty Offset1Property =
            DependencyProperty.Register("Offset1", typeof(int), typeof(FunctionControl),
                new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnOffset1Changed));

        private static void OnOffset1Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FunctionControl headerControl = d as FunctionControl;
            if (headerControl == null)
                return;

            headerControl.rangeChanged(headerControl._Range1);
        }

        #endregion

        #region Algorithm 2

        public IEnumerable<string> Algorithm2List
        {
            get { return (IEnumerable<string>)GetValue(Algorithm2ListProperty); }
            set { SetValue(Algorithm2ListProperty, value); }
        }
        public static readonly DependencyProperty Algorithm2ListProperty =
            DependencyProperty.Register("Algorithm2List", typeof(IEnumerable<string>), typeof(FunctionControl), new PropertyMetadata(null));

        public IEnumerable<string> Parameter2List
        {
            get { return (IEnumerable<string>)GetValue(Parameter2ListProperty); }
            set { SetValue(Parameter2ListProperty, value); }
        }
        public static readonly DependencyProperty Parameter2ListProperty =
            DependencyProperty.Register("Parameter2List", typeof(IEnumerable<string>), typeof(FunctionControl), new PropertyMetadata(null));

        public int SelectedAlgorithm2
        {
            get { return (int)GetValue(SelectedAlgorithm2Property); }
            set { SetValue(SelectedAlgorithm2Property, value); }
        }
        public static readonly DependencyProperty SelectedAlgorithm2Property =
            DependencyProperty.Register("SelectedAlgorithm2", typeof(int), typeof(FunctionControl), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public string SelectedParameter2
        {
            get { return (string)GetValue(SelectedParameter2Property); }
            set { SetValue(SelectedParameter2Property, value); }
        }
        public static readonly DependencyProperty SelectedParameter2Property =
            DependencyProperty.Register("SelectedParameter2", typeof(string), typeof(FunctionControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public IEnumerable<string> Range2List
        {
            get { return (IEnumerable<string>)GetValue(Range2ListProperty); }
            set { SetValue(Range2ListProperty, value); }
        }
        public static readonly DependencyProperty Range2ListProperty =
            DependencyProperty.Register("Range2List", typeof(IEnumerable<string>), typeof(FunctionControl), new PropertyMetadata(null));

        public string Range2
        {
            get { return (string)GetValue(Range2Property); }
            set { SetValue(Range2Property, value); }
        }
        public static readonly DependencyProperty Range2Property =
            DependencyProperty.Register("Range2", typeof(string), typeof(FunctionControl), 
                new FrameworkPropertyMetadata("cyc", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnRange2Changed));

        /// <summary>
        /// Same as the first group's callbacks but routed through _Range2, which makes rangeChanged
        /// read Offset2 and Range2.
        /// </summary>
        private static void OnRange2Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FunctionControl headerControl = d as FunctionControl;
            if (headerControl == null)
                return;

            headerControl.rangeChanged(headerControl._Range2);
        }

        public int Offset2
        {
            get { return (int)GetValue(Offset2Property); }
            set { SetValue(Offset2Property, value); }
        }
        public static readonly DependencyProperty Offset2Property =
            DependencyProperty.Register("Offset2", typeof(int), typeof(FunctionControl),
                new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnOffset2Changed));

        private static void OnOffset2Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FunctionControl headerControl = d as FunctionControl;
            if (headerControl == null)
                return;

            headerControl.rangeChanged(headerControl._Range2);
        }

        #endregion

        #region Series

        public IEnumerable<string> SeriesList
        {
            get { return (IEnumerable<string>)GetValue(SeriesListProperty); }
            set { SetValue(SeriesListProperty, value); }
        }
        public static readonly DependencyProperty SeriesListProperty =
            DependencyProperty.Register("SeriesList", typeof(IEnumerable<string>), typeof(FunctionControl), new PropertyMetadata(null));

        public string SelectedSeries
        {
            get { return (string)GetValue(SelectedSeriesProperty); }
            set { SetValue(SelectedSeriesProperty, value); }
        }
        public static readonly DependencyProperty SelectedSeriesProperty =
            DependencyProperty.Register("SelectedSeries", typeof(string), typeof(FunctionControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedSeriesChanged));

        /// <summary>
        /// A new series selection only asks the host to resize; unlike SeriesOffset it does not
        /// touch the hint.
        /// </summary>
        private static void OnSelectedSeriesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FunctionControl headerControl = d as FunctionControl;
            if (headerControl == null)
                return;

            headerControl.OnRequestSizeChange();
        }

        public int SeriesOffset
        {
            get { return (int)GetValue(SeriesOffsetProperty); }
            set { SetValue(SeriesOffsetProperty, value); }
        }
        /// <summary>
        /// Defaults to 1, unlike the range offsets, which default to 0.
        /// </summary>
        public static readonly DependencyProperty SeriesOffsetProperty =
            DependencyProperty.Register("SeriesOffset", typeof(int), typeof(FunctionControl),
                new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSeriesOffsetChanged));

        private static void OnSeriesOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FunctionControl headerControl = d as FunctionControl;
            if (headerControl == null)
                return;

            // Rewrites the hint with the new offset without waiting for an edit to start.
            headerControl.seriesChanged();
        }

        #endregion

        #region Handlers

        private void range_StartEdit(object sender, EventArgs e)
        {
            // A sender that is not a RangeControl becomes null here and takes the fallback path in
            // rangeChanged.
            rangeChanged(sender as RangeControl);
        }

        /// <summary>
        /// Picks the offset and range code of whichever group the sender belongs to, turns the code
        /// into words, then builds an English hint from the offset's sign and size, and publishes
        /// it through Hint and HintChanged.
        /// </summary>
        private void rangeChanged(RangeControl sender)
        {
            // If the sender is neither range control, including null, the offset stays 0 and text
            // stays null, giving "Use the current " because string.Format renders a null argument
            // as empty.
            int offset = 0;
            string text = null;
            if (sender == _Range1)
            {
                offset = Offset1;
                text = Range1;
            }
            else if (sender == _Range2)
            {
                offset = Offset2;
                text = Range2;
            }

            // The three known codes are translated; any other range text passes through unchanged
            // with the units left as "cycles".
            string units = "cycles";
            if (text == "cyc")
            {
                text = "cycle";
            }
            else if (text == "avg")
            {
                text = "logged line - average";
                units = "lines";
            }
            else if (text == "sd")
            {
                text = "logged line - standard deviation";
                units = "lines";
            }

            System.Diagnostics.Trace.WriteLine("rangeChanged " + text);

            string hint = null;
            // The five branches cover every int (0, 1, above 1, -1, below -1), so hint is never
            // left null by this chain.
            if (offset == 0)
            {
                hint = string.Format("Use the current {0}", text);
            }
            else if (offset == 1)
            {
                hint = string.Format("Use the following {0}", text);
            }
            else if(offset > 1)
            {
                // Example: offset 3 with range "avg" gives "Use the logged line - average 3 lines
                // after the current".
                hint = string.Format("Use the {0} {1} {2} after the current", text, offset, units);
            }
            else if (offset == -1)
            {
                hint = string.Format("Use the previous {0}", text);
            }
            else if (offset < -1)
            {
                // Math.Abs keeps the count positive because the direction is already in the
                // wording: offset -2 with "cyc" gives "Use the cycle 2 cycles prior to the
                // current".
                hint = string.Format("Use the {0} {1} {2} prior to the current", text, Math.Abs(offset), units);
            }

            // The property is set before the event is raised, so handlers that read Hint instead
            // of the event argument see the new text.
            Hint = hint;
            OnHintChanged();
        }

        private void range_FinishedEdit(object sender, EventArgs e)
        {
            // Ending a range edit clears the hint and announces null, so listeners should expect a
            // null string.
            Hint = null;
            OnHintChanged();
        }

        private void series_StartEdit(object sender, EventArgs e)
        {
            // Example: with the default SeriesOffset of 1 this reads "Repeats every 1 cycles"; the
            // text matches seriesChanged, so starting an edit and changing the value show the same
            // hint.
            Hint = string.Format("Repeats every {0} cycles", SeriesOffset);
            OnHintChanged();
        }

        private void seriesChanged()
        {
            Hint = string.Format("Repeats every {0} cycles", SeriesOffset);
            OnHintChanged();
        }

        private void series_FinishedEdit(object sender, EventArgs e)
        {
            Hint = null;
            OnHintChanged();
        }

        #endregion

        public string Hint
        {
            get { return (string)GetValue(HintProperty); }
            set { SetValue(HintProperty, value); }
        }
        /// <summary>
        /// Has no change callback: HintChanged is raised only by the methods in this class that set
        /// Hint explicitly, so setting Hint from outside raises no event.
        /// </summary>
        public static readonly DependencyProperty HintProperty =
            DependencyProperty.Register("Hint", typeof(string), typeof(FunctionControl), new PropertyMetadata(null));

        public event EventHandler<string> HintChanged;
        private void OnHintChanged()
        {
            // Copying to a local means an unsubscribe between the null check and the call cannot
            // leave a null delegate to invoke.
            EventHandler<string> handler = HintChanged;
            if (handler != null)
                handler(this, Hint);
        }

        /// <summary>
        /// Carries no data; listeners are expected to re-measure the control themselves.
        /// </summary>
        public event EventHandler RequestSizeChange;
        private void OnRequestSizeChange()
        {
            EventHandler handler = RequestSizeChange;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private void Param_BeginEditing(object sender, EventArgs e)
        {
            // Starting a parameter edit only requests a resize and leaves the hint unchanged.
            OnRequestSizeChange();
        }

    }
}
