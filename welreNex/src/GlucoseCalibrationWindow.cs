/*
 * Provides the code-behind for a WPF calibration dialog built on a GlucoseViewModel. The
 * constructor subscribes to the view model's events and makes it the DataContext, and the window's
 * public properties forward limits and selections to it. Validation and save requests from the
 * view model come back here, run under a busy indicator and a reentrancy flag, and go out through
 * the window's own Validate, ValidateDateTime, CheckChanged and Save events. OK and Apply first
 * ask CheckChanged which channels changed, then run ValidateAll. The other handlers keep grid
 * edits inside the reference and date limits, and filter keystrokes in the time and numeric
 * up-down fields against the culture's formats and the controls' limits.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using welreNex.Controls;
using welreNex.EventHandlers;
using welreNex.ViewModel;
using Xceed.Wpf.DataGrid;
using Xceed.Wpf.Toolkit;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace welreNex
{
    /// <summary>
    /// Interaction logic for GlucoseCalibrationWindow.xaml
    /// </summary>
    public partial class GlucoseCalibrationWindow
    {
        /// <summary>
        /// HideMinimizeAndMaximizeButtons uses this Win32 import with SetWindowLong below to read
        /// the native window style, change it and write it back.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Created in the constructor and never replaced, so every pass-through property below
        /// always reads and writes this same instance.
        /// </summary>
        private GlucoseViewModel _vm;
        /// <summary>
        /// Index passed to GetWindowLong/SetWindowLong to select the window's style bits rather
        /// than another window value.
        /// </summary>
        private const int GWL_STYLE = -16; //hex constants 
        /// <summary>
        /// Title-bar button style bits that HideMinimizeAndMaximizeButtons clears from the current
        /// style.
        /// </summary>
        private const int WS_MAXIMIZEBOX = 0x10000; //hex values 
        private const int WS_MINIMIZEBOX = 0x20000;
        /// <summary>
        /// True only while ValidateAll runs. UpdateBusy then changes just the message, so the
        /// per-channel validations nested inside do not switch the indicator off between channels.
        /// </summary>
        private bool _validatingAll;

        /// <summary>
        /// Raised for each channel that needs checking. Right after the handlers return,
        /// glucoseViewModel_Validate recomputes args.IsValid from the calibrations' Error text, so
        /// any IsValid a handler sets is overwritten.
        /// </summary>
        public event ValidateEventHandler Validate;

        /// <summary>
        /// Raised for a single calibration, both on view-model requests and for each changed
        /// calibration during ValidateAll. glucoseViewModel_ValidateDateTime does not post-process
        /// the args.
        /// </summary>
        public event ValidateDateTimeEventHandler ValidateDateTime;

        /// <summary>
        /// Reentrancy guard for the two validation handlers. While it is set, new requests return
        /// at once without raising events, and Apply is ignored.
        /// </summary>
        private bool IsValidationInProgress;

        /// <summary>
        /// Raised by OK after a successful validation whether or not anything changed, and by Apply
        /// only when NeedSave reported a change.
        /// </summary>
        public event EventHandler Save;

        /// <summary>
        /// NeedSave raises this once per channel of every subject and copies args.IsChanged onto
        /// channel.IsChangedFlag. If nothing subscribes, the flags keep their old values.
        /// </summary>
        public event CheckChangedEventHandler CheckChanged;

        /// <summary>
        /// Snapshot of a row taken when a grid edit begins. DgCalibrations_EditCommitted compares
        /// against it and restores from it. It stays null until the first edit of a Calibration
        /// item.
        /// </summary>
        private Calibration _beginEditCal;

        /// <summary>
        /// InitializeComponent must run first, because the named controls used by later members
        /// only exist after it. HideMinimizeAndMaximizeButtons forces a native handle, so it works
        /// before the window is shown. The events are wired before DataContext is set, so bindings
        /// never see a view model without handlers.
        /// </summary>
        public GlucoseCalibrationWindow()
        {
            InitializeComponent();
            HideMinimizeAndMaximizeButtons();
            _vm = new GlucoseViewModel { Owner = this };
            _vm.Validate += glucoseViewModel_Validate;
            _vm.ValidateDateTime += glucoseViewModel_ValidateDateTime;
            _vm.ValidationError += glucoseViewModel_ValidationError;
            _vm.CalibrationAdded += glucoseViewModel_CalibrationAdded;
            _vm.SettingsUpdated += glucoseViewModel_SettingsUpdated;
            _vm.UpdateCalibrationTime += glucoseViewModel_UpdateCalibrationTime;
            _vm.RequestOK += glucoseViewModel_OK;
            _vm.RequestApply += glucoseViewModel_Apply;
            _vm.RequestCancel += glucoseViewModel_Cancel;
            DataContext = _vm;
        }

        /// <summary>
        /// DgCalibrations_EditCommitted reads this bound and Min_ReferenceValue to reject
        /// out-of-range reference values typed into the grid.
        /// </summary>
        public Double Max_ReferenceValue
        {
            get
            {
                return _vm.MaxReferenceValue;
            }
            set
            {
                _vm.MaxReferenceValue = value;
            }
        }

        public Double Min_ReferenceValue
        {
            get
            {
                return _vm.MinReferenceValue;
            }
            set
            {
                _vm.MinReferenceValue = value;
            }
        }

        /// <summary>
        /// Besides the pass-through, the setter rewrites the up-down's tooltip from both current
        /// bounds. For example, after Min is set to 1 and Max to 10 it reads "Range: 1 - 10". Until
        /// the other bound is set, the tooltip shows that bound's previous view-model value.
        /// </summary>
        public Int32 Max_MinimumCalRange
        {
            get
            {
                return _vm.MaxMinimumCalRange;
            }
            set
            {
                _vm.MaxMinimumCalRange = value;
                udMinCalRange.ToolTip = $@"Range: {Min_MinimumCalRange} - {Max_MinimumCalRange}";
            }
        }

        /// <summary>
        /// Mirrors the Max setter above and rebuilds the same tooltip, so the order in which the
        /// two bounds are assigned does not matter once both are set.
        /// </summary>
        public Int32 Min_MinimumCalRange
        {
            get
            {
                return _vm.MinMinimumCalRange;
            }
            set
            {
                _vm.MinMinimumCalRange = value;
                udMinCalRange.ToolTip = $@"Range: {Min_MinimumCalRange} - {Max_MinimumCalRange}";
            }
        }

        /// <summary>
        /// Same pattern for the initial slope limits: the view model holds the value and
        /// udInitialSlope's tooltip shows the pair.
        /// </summary>
        public Int32 Max_InitialSlope
        {
            get
            {
                return _vm.MaxInitialSlope;
            }
            set
            {
                _vm.MaxInitialSlope = value;
                udInitialSlope.ToolTip = $@"Range: {Min_InitialSlope} - {Max_InitialSlope}";
            }
        }
        public Int32 Min_InitialSlope
        {
            get
            {
                return _vm.MinInitialSlope;
            }
            set
            {
                _vm.MinInitialSlope = value;
                udInitialSlope.ToolTip = $@"Range: {Min_InitialSlope} - {Max_InitialSlope}";
            }
        }

        /// <summary>
        /// Initial offset limits, shown on udInitialOffset's tooltip the same way.
        /// </summary>
        public Int32 Max_InitialOffset
        {
            get
            {
                return _vm.MaxInitialOffset;
            }
            set
            {
                _vm.MaxInitialOffset = value;
                udInitialOffset.ToolTip = $@"Range: {Min_InitialOffset} - {Max_InitialOffset}";
            }
        }
        public Int32 Min_InitialOffset
        {
            get
            {
                return _vm.MinInitialOffset;
            }
            set
            {
                _vm.MinInitialOffset = value;
                udInitialOffset.ToolTip = $@"Range: {Min_InitialOffset} - {Max_InitialOffset}";
            }
        }

        /// <summary>
        /// Calibration damping limits, shown on udCalDamping's tooltip.
        /// </summary>
        public Int32 Max_CalibDamping
        {
            get
            {
                return _vm.MaxCalibDamping;
            }
            set
            {
                _vm.MaxCalibDamping = value;
                udCalDamping.ToolTip = $@"Range: {Min_CalibDamping} - {Max_CalibDamping}";
            }
        }
        public Int32 Min_CalibDamping
        {
            get
            {
                return _vm.MinCalibDamping;
            }
            set
            {
                _vm.MinCalibDamping = value;
                udCalDamping.ToolTip = $@"Range: {Min_CalibDamping} - {Max_CalibDamping}";
            }
        }

        /// <summary>
        /// Calibration interval limits, shown on udCalInterval's tooltip.
        /// </summary>
        public Int32 Max_CalibInterval
        {
            get
            {
                return _vm.MaxCalibInterval;
            }
            set
            {
                _vm.MaxCalibInterval = value;
                udCalInterval.ToolTip = $@"Range: {Min_CalibInterval} - {Max_CalibInterval}";
            }
        }
        public Int32 Min_CalibInterval
        {
            get
            {
                return _vm.MinCalibInterval;
            }
            set
            {
                _vm.MinCalibInterval = value;
                udCalInterval.ToolTip = $@"Range: {Min_CalibInterval} - {Max_CalibInterval}";
            }
        }

        /// <summary>
        /// The same collection that NeedSave and ValidateAll walk subject by subject.
        /// </summary>
        public SubjectObservableCollection Subjects { get { return _vm.Subjects; } }

        public Subject SelectedSubject
        {
            get
            {
                return _vm.SelectedSubject;
            }
            set
            {
                _vm.SelectedSubject = value;
            }
        }

        /// <summary>
        /// Setting the channel through this property also re-clamps the new calibration's date and
        /// the pickers' limits to that channel's span. Assigning _vm.SelectedChannel directly, as
        /// ValidateAll does, skips UpdateMaxTime.
        /// </summary>
        public Channel SelectedChannel
        {
            get { return _vm.SelectedChannel; }
            set
            {
                _vm.SelectedChannel = value;
                UpdateMaxTime();
            }
        }

        public Boolean ApplyAllGlucoseChannels
        {
            get
            {
                return _vm.ApplyAllGlucoseChannels;
            }
            set
            {
                _vm.ApplyAllGlucoseChannels = value;
            }
        }

        /// <summary>
        /// The date is clamped to the channel's MinTime first. In Aquire mode the channel's MaxTime
        /// is then moved to the current clock time before the upper clamp, so the allowed range
        /// grows while acquiring. If MinTime were later than MaxTime, the upper clamp runs last and
        /// wins.
        /// </summary>
        private void UpdateMaxTime()
        {
            if (_vm.NewCalibration.Date < _vm.SelectedChannel.MinTime)
            {
                _vm.NewCalibration.Date = _vm.SelectedChannel.MinTime;
            }

            dtDate.Minimum = _vm.SelectedChannel.MinTime;
            dtTime.Minimum = _vm.SelectedChannel.MinTime;
            
            // This writes into the channel object itself, so later readers of MaxTime, such as
            // glucoseViewModel_UpdateCalibrationTime, also see "now".
            if(UiMode == UiMode.Aquire)
            {
                _vm.SelectedChannel.MaxTime = DateTime.Now;
            }

            
            if (_vm.NewCalibration.Date > _vm.SelectedChannel.MaxTime)
            {
                _vm.NewCalibration.Date = _vm.SelectedChannel.MaxTime;
            }

            dtDate.Maximum = _vm.SelectedChannel.MaxTime;
            dtTime.Maximum = _vm.SelectedChannel.MaxTime;
            // Drops the fractional second, so 10:15:30.750 becomes 10:15:30.000. That matches the
            // whole-second comparison used when grid edits are committed.
            _vm.NewCalibration.Date = _vm.NewCalibration.Date.AddMilliseconds(-_vm.NewCalibration.Date.Millisecond);
            
        }

        /// <summary>
        /// Aquire mode makes the time limits track the clock and moves ValidateAll and edit-commit
        /// checks onto a worker thread.
        /// </summary>
        public UiMode UiMode
        {
            get
            {
                return _vm.UiMode;
            }
            set
            {
                _vm.UiMode = value;
            }
        }

        /// <summary>
        /// EnsureHandle creates the native window if it does not exist yet. The AND with the
        /// inverted bits clears only the two button flags and leaves every other style bit as read.
        /// </summary>
        void HideMinimizeAndMaximizeButtons()
        {
            WindowInteropHelper helper = new WindowInteropHelper(this);
            helper.EnsureHandle();
            IntPtr hwnd = helper.Handle;
            int currentStyle = GetWindowLong(hwnd, GWL_STYLE);

            SetWindowLong(hwnd, GWL_STYLE, (currentStyle & ~WS_MAXIMIZEBOX & ~WS_MINIMIZEBOX));
        }
        /// <summary>
        /// UpdateMaxTime runs first so that in Aquire mode MaxTime is refreshed to now. The new
        /// calibration is then stamped with that latest allowed time.
        /// </summary>
        void glucoseViewModel_UpdateCalibrationTime(object sender, EventArgs e)
        {
            UpdateMaxTime();
            _vm.NewCalibration.Date = _vm.SelectedChannel.MaxTime;
        }

        /// <summary>
        /// A request that arrives while another validation runs returns without touching args. The
        /// result counts enabled calibrations that still carry error text. With two enabled rows,
        /// one with an error, the count is 1 and IsValid is false. A disabled row with an error
        /// does not count.
        /// </summary>
        void glucoseViewModel_Validate(ValidateEventArgs args)
        {
            if (IsValidationInProgress)
            {
                return;
            }

            IsValidationInProgress = true;
            UpdateBusy(true, "Validating, please wait...");

            if (Validate != null)
            {
                Validate(args);
            }

            args.IsValid = (from c in args.Channel.CalibrationCollection
                            where c.Enabled && !String.IsNullOrEmpty(c.Error)
                            select c).Count() == 0;

            UpdateBusy(false);
            IsValidationInProgress = false;
        }

        /// <summary>
        /// Dispatcher.Invoke is synchronous, so a worker thread waits until the UI has applied the
        /// change. On the UI thread it runs inline. The message is always updated, but IsBusy is
        /// left alone while ValidateAll is active.
        /// </summary>
        void UpdateBusy(Boolean isBusy, String message = "Please wait...")
        {
            Dispatcher.Invoke(() =>
            {
                biIsBusy.BusyContent = message;
                if (!_validatingAll)
                {
                    biIsBusy.IsBusy = isBusy;
                }
            });
        }

        /// <summary>
        /// Same guard and busy bracketing as the Validate handler. The outcome is whatever the
        /// subscribed ValidateDateTime handlers leave in args.
        /// </summary>
        void glucoseViewModel_ValidateDateTime(ValidateDateTimeEventArgs args)
        {

            if (IsValidationInProgress)
            {
                return;
            }

            IsValidationInProgress = true;
            UpdateBusy(true);

            if (ValidateDateTime != null)
            {
                ValidateDateTime(args);
            }

            UpdateBusy(false);
            IsValidationInProgress = false;
        }

        /// <summary>
        /// BeginInvoke queues the work on the UI thread without waiting, so errors raised from
        /// ValidateAll's worker thread can still show a balloon. A ControlId with no case leaves
        /// ctrl null, and nothing is shown.
        /// </summary>
        void glucoseViewModel_ValidationError(ValidationErrorEventArgs args)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Control ctrl = null;
                switch (args.ControlId)
                {
                    case ControlId.RefValue:
                        ctrl = txtRefValue;
                        break;
                    case ControlId.AddRefValue:
                        ctrl = txtAdditionalRefValues;
                        break;
                    case ControlId.DateTime:
                        ctrl = dtTime;
                        break;
                    case ControlId.Calibrations:
                        ctrl = dgCalibrations;
                        break;
                }

                if (ctrl != null)
                {
                    Balloon b = new Balloon(ctrl, args.Message, BalloonType.Warning, false, false);
                    b.Show();
                    ctrl.Focus();
                }
            }));
        }

        /// <summary>
        /// Any exception from moving the grid's current item is discarded, and focus still goes to
        /// the time field for the next entry.
        /// </summary>
        void glucoseViewModel_CalibrationAdded(object sender, CalibrationAddedEventArgs e)
        {
            try
            {
                dgCalibrations.CurrentItem = e.Calibration;
            }
            catch
            {

            }
            dtTime.Focus();
        }

        /// <summary>
        /// Closes the calibration settings drop-down once the view model reports the settings were
        /// applied.
        /// </summary>
        void glucoseViewModel_SettingsUpdated(object sender, EventArgs e)
        {
            ddCalibrationSettings.IsOpen = false;
        }

        /// <summary>
        /// Pending text in either reference box triggers a Yes/No prompt first. NeedSave then ends
        /// any grid edit and refreshes the change flags before ValidateAll. Unlike Apply, there is
        /// no in-progress check, and Save is raised even when nothing changed, just before the
        /// window closes.
        /// </summary>
        async void glucoseViewModel_OK(object sender, EventArgs e)
        {
            if (!String.IsNullOrEmpty(_vm.NewCalRefValue) || !String.IsNullOrEmpty(_vm.NewCalAddtnlRefValue))
            {
                MessageBoxResult result = System.Windows.MessageBox.Show("You have new reference values not yet added.   Are you sure you want to close this screen?",
                                             "Unsaved values",
                                             System.Windows.MessageBoxButton.YesNo,
                                             System.Windows.MessageBoxImage.Question);

                if (result == System.Windows.MessageBoxResult.No)
                {
                    return;
                }
            }

            // On a failed validation the window stays open. The failing subject and channel have
            // already been selected and a balloon queued by ValidateAll.
            if (!await ValidateAll(NeedSave()))
            {
                return;
            }

            if (Save != null)
            {
                Save(this, new EventArgs());
            }

            this.Close();
        }

        /// <summary>
        /// Validation runs even when nothing changed, so existing errors are still reported. Save
        /// is raised only when NeedSave found a changed channel, and the window stays open.
        /// </summary>
        async void glucoseViewModel_Apply(object sender, EventArgs e)
        {
            if (IsValidationInProgress)
            {
                return;
            }

            Boolean needsave = NeedSave();
            if (!await ValidateAll(needsave))
            {
                return;
            }


            if (!needsave)
            {
                return;
            }

            if (Save != null)
            {
                Save(this, new EventArgs());
            }

        }

        /// <summary>
        /// An open grid edit is committed first, or cancelled if committing throws, so a
        /// half-edited row is counted or dropped before the change check. Every channel's flag is
        /// rewritten whenever CheckChanged has a subscriber. The result is true if any channel in
        /// any subject changed.
        /// </summary>
        private Boolean NeedSave()
        {
            if (dgCalibrations.IsBeingEdited)
                try
                {
                    dgCalibrations.EndEdit();
                }
                catch (Exception)
                {
                    dgCalibrations.CancelEdit();
                }

            Boolean subjectIsChanged = false;

            foreach (Subject subject in _vm.Subjects)
            {
                foreach (Channel channel in subject.Channels)
                {
                    CheckChangedEventArgs args = new CheckChangedEventArgs(channel);
                    if (CheckChanged != null)
                    {
                        CheckChanged(args);
                        channel.IsChangedFlag = args.IsChanged;
                        if (args.IsChanged)
                            subjectIsChanged = true;
                    }
                }
            }

            return subjectIsChanged;
        }
        /// <summary>
        /// When needSave is true, changed channels first have their date/time rechecked, and then
        /// every channel's Initial calibration is brought in line with its UseInitialSlopeOffset
        /// setting. After that, every channel of every subject is validated. The first invalid
        /// channel selects that subject and channel, raises a validation error and stops with
        /// false.
        /// </summary>
        async Task<Boolean> ValidateAll(Boolean needSave)
        {
            // Captured by the lambda and left false when it returns early, so only a full pass
            // sets it to true.
            Boolean valid = false;

            Action validateAction = () =>
            {

                // Loop through each Subject and each channel.
                foreach (Subject subject in _vm.Subjects)
                {
                    if (needSave)
                    {
                        foreach (Channel channel in subject.Channels)
                        {
                            if (channel.IsChangedFlag)
                            {
                                // Only rows that are in the loaded range, enabled, not of type
                                // Initial and not IsValidNa are rechecked. A disabled row or the
                                // Initial entry is skipped.
                                foreach (Calibration calibration in (from cal in channel.CalibrationCollection
                                                                     where cal.IsInLoadedRange && cal.Enabled && cal.CalibrationType != CalibrationType.Initial
                                                                     select cal).Where(cal => !cal.IsValidNa))
                                {
                                    // The args are not inspected here. The Validate pass further
                                    // down decides the outcome from each calibration's Error text.
                                    glucoseViewModel_ValidateDateTime(new ValidateDateTimeEventArgs(calibration, channel.Id));
                                }
                            }
                            // Only the first Initial entry is looked at. A channel is treated as
                            // having none when FirstOrDefault returns null.
                            Calibration initialCalibration = (from x in channel.CalibrationCollection
                                                              where x.CalibrationType == CalibrationType.Initial
                                                              select x).FirstOrDefault();

                            if (initialCalibration != null)
                            {

                                // The Initial entry is removed when the channel no longer uses an
                                // initial slope and offset. Otherwise its slope and offset are
                                // refreshed from the channel's current settings.
                                if (!channel.UseInitialSlopeOffset)
                                {
                                    // The bound collection is changed on the UI thread.
                                    Dispatcher.Invoke(() => channel.CalibrationCollection.Remove(initialCalibration));
                                }
                                else
                                {
                                    initialCalibration.Offset = channel.InitialOffset;
                                    initialCalibration.Slope = channel.InitialSlope;
                                }
                            }
                            else
                            {
                                // A missing Initial entry is created only for channels that use
                                // initial slope and offset. It is dated at the channel's
                                // OriginStartTime with reference value 0.
                                if (channel.UseInitialSlopeOffset)
                                {
                                    Calibration calibration = new Calibration();
                                    calibration.CalibrationType = CalibrationType.Initial;
                                    calibration.Date = channel.OriginStartTime;
                                    calibration.ReferenceValue = 0.0;
                                    calibration.Slope = channel.InitialSlope;
                                    calibration.Offset = channel.InitialOffset;
                                    Dispatcher.Invoke(() => channel.CalibrationCollection.Add(calibration));

                                }
                            }
                        }
                    }

                    // Validate Channel (Loop through each calibration point in channel)
                    var args = from channel in subject.Channels select new ValidateEventArgs(channel, true, channel.IsChangedFlag);
                    // The query is lazy, so each ValidateEventArgs is built as the loop reaches
                    // it. The channel's IsChangedFlag is passed along.
                    foreach (ValidateEventArgs item in args)
                    {
                        // If another validation is already in progress, this call returns early
                        // and item.IsValid keeps whatever ValidateEventArgs started with.
                        glucoseViewModel_Validate(item);
                        if (!item.IsValid)
                        {
                            // In Aquire mode this runs on the worker thread. The balloon raised by
                            // OnValidationError reaches the UI through
                            // glucoseViewModel_ValidationError's BeginInvoke.
                            _vm.SelectedSubject = subject;
                            _vm.SelectedChannel = item.Channel;
                            _vm.OnValidationError("There are errors with some calibrations. Please disable the invalid calibrations in order to apply.", ControlId.Calibrations);
                            valid = false;
                            return;
                        }
                    }
                }

                valid = true;
            };

            // The indicator is switched on before _validatingAll is set. Otherwise UpdateBusy
            // would only change the message and never show it.
            UpdateBusy(true, "Validating, please wait...");
            _validatingAll = true;

            // In Aquire mode the work runs on the thread pool so the window stays responsive, and
            // its collection changes and busy updates are marshalled through the Dispatcher.
            // Otherwise it runs directly on the UI thread.
            if (_vm.UiMode == UiMode.Aquire)
            {
                await Task.Run(validateAction);
            }
            else
            {
                validateAction();
            }

            // The flag is cleared before the final UpdateBusy so that call can actually set IsBusy
            // back to false.
            _validatingAll = false;
            UpdateBusy(false, null);
            return valid;
        }

        /// <summary>
        /// Closes without validation or Save, so unsaved changes are dropped without a prompt.
        /// </summary>
        void glucoseViewModel_Cancel(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Right-clicking a cell focuses that cell and its row. Clicks outside any DataCell, or
        /// while more than one row is selected, are left alone so a multi-row selection survives.
        /// If the row is still not selected after focusing, the event is marked handled.
        /// </summary>
        private void dgCalibrations_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            DataCell parent = GetParent<DataCell>(e.OriginalSource as DependencyObject);
            if (parent != null)
            {
                var grid = sender as DataGridControl;
                if (grid == null || grid.SelectedItems.Count > 1)
                {
                    return;
                }
                grid.Focus();
                parent.Focus();
                GetParent<DataRow>(parent).Focus();
                if (!GetParent<DataRow>(parent).IsSelected)
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// The walk starts at d itself and climbs the visual tree until an element of type T
        /// appears. It returns null when d is null or no ancestor matches.
        /// </summary>
        T GetParent<T>(DependencyObject d) where T : class
        {
            while (d != null && !(d is T))
            {
                d = VisualTreeHelper.GetParent(d);
            }

            return d as T;
        }

        /// <summary>
        /// Climbs to the topmost visual ancestor and returns it. An element with no visual parent
        /// is returned as is.
        /// </summary>
        DependencyObject GetRoot(DependencyObject d)
        {
            DependencyObject result = d;
            do
            {
                d = result;
                result = VisualTreeHelper.GetParent(result);
            } while (result != null);

            return d;
        }

        /// <summary>
        /// An Initial row is taken out of the selection so it cannot be deleted. The break stops
        /// the enumeration right after changing the collection being enumerated, so at most one row
        /// is dropped. With three rows selected, one of them Initial, the prompt asks about 2 rows.
        /// With only the Initial row selected, the delete is cancelled without a prompt.
        /// </summary>
        private void dgCalibrations_DeletingSelectedItems(object sender, Xceed.Wpf.Toolkit.Core.CancelRoutedEventArgs e)
        {
            var selectedRowCount = dgCalibrations.SelectedItems.Count;
            foreach (var item in dgCalibrations.SelectedItems.Cast<Calibration>().Where(item => item.CalibrationType == CalibrationType.Initial))
            {
                dgCalibrations.SelectedItems.Remove(item);
                selectedRowCount--;
                break;
            }

            if (selectedRowCount < 1)
            {
                e.Cancel = true;
                e.Handled = true;
                return;
            }
            
            if (System.Windows.MessageBox.Show($@"Are you sure you want to delete the {selectedRowCount} selected rows?",
                                     "Delete",
                                     System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            {
                e.Cancel = true;
                e.Handled = true;
            }
        }

        /// <summary>
        /// After rows are removed, the selected channel is revalidated, since the remaining
        /// calibrations may now pass or fail differently.
        /// </summary>
        private void dgCalibrations_SelectedItemsDeleted(object sender, RoutedEventArgs e)
        {
            _vm.OnValidate(_vm.SelectedChannel, false);
        }

        private void dgCalibrations_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Compares the committed row with _beginEditCal. An out-of-range reference value is
        /// reported and rolled back. A new date or a re-enabled row is range-checked and then
        /// passed to the view model's date/time check, and a failure rolls back both Date and
        /// Enabled. The channel is revalidated if any of the flags allow it.
        /// </summary>
        private async void DgCalibrations_EditCommitted(object sender, DataGridItemEventArgs e)
        {
            Action editCommittedAction = () =>
            {
                Calibration editedCalibration = e.Item as Calibration;
                if (editedCalibration != null)
                {
                    // A row that is now disabled loses its error text. Disabled rows are ignored
                    // by the IsValid count anyway.
                    if (!editedCalibration.Enabled)
                    {
                        editedCalibration.Error = String.Empty;
                    }

                    // These two flags start true and turn false only when a change is rejected.
                    // Because of that, the final test revalidates after nearly every commit.
                    Boolean isDateTimeChanged = true;
                    Boolean revalidate = false;
                    Boolean isRefValueChanged = true;

                    if (_beginEditCal != null)
                    {
                        if (editedCalibration.CalibrationType != _beginEditCal.CalibrationType || editedCalibration.ReferenceValue != _beginEditCal.ReferenceValue)
                        {
                            revalidate = true;
                        }

                        // The range is checked even when the value did not change, so a row that
                        // was already out of range is also reported and restored.
                        if (editedCalibration.ReferenceValue < Min_ReferenceValue || editedCalibration.ReferenceValue > Max_ReferenceValue)
                        {
                            System.Windows.MessageBox.Show($@"Invalid reference value. Valid Range {Min_ReferenceValue} to {Max_ReferenceValue}", "Warning",
                                                     System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                            isRefValueChanged = false;
                        }

                        if (!isRefValueChanged)
                        {
                            editedCalibration.ReferenceValue = _beginEditCal.ReferenceValue;
                        }
                        // Dates are compared to the second: 10:15:30.200 and 10:15:30.900 format
                        // the same, so they count as unchanged. A row switched from disabled to
                        // enabled is also checked, even with the same date.
                        if (editedCalibration.Date.ToString("yyyyMMddHHmmss") != _beginEditCal.Date.ToString("yyyyMMddHHmmss") || (!_beginEditCal.Enabled && editedCalibration.Enabled))
                        {
                            // In Aquire mode the upper limit is the current clock time. Otherwise
                            // it is the channel's stored MaxTime.
                            DateTime maxTime = _vm.UiMode == UiMode.Aquire ? DateTime.Now : _vm.SelectedChannel.MaxTime;
                            if (editedCalibration.Date.CompareTo(_vm.SelectedChannel.MinTime) < 0 || editedCalibration.Date.CompareTo(maxTime) > 0)
                            {

                                System.Windows.MessageBox.Show($"Date and time are outside the valid range of \r\n{_vm.SelectedChannel.MinTime:G} to {maxTime:G}",
                                                         "Warning",
                                                         System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);

                                isDateTimeChanged = false;
                            }

                            if (isDateTimeChanged)
                            {
                                editedCalibration.Date = editedCalibration.Date.AddMilliseconds(-editedCalibration.Date.Millisecond);
                                // The view model's verdict replaces the flag, so a rejection there
                                // rolls the row back the same way as an out-of-range date.
                                isDateTimeChanged = _vm.OnValidateDateTime(editedCalibration, true);
                            }

                        }

                        // Enabled is restored along with Date, so re-enabling a row whose date
                        // fails the checks is undone as well.
                        if (!isDateTimeChanged)
                        {
                            editedCalibration.Date = _beginEditCal.Date;
                            editedCalibration.Enabled = _beginEditCal.Enabled;
                        }

                        if (isRefValueChanged || isDateTimeChanged || revalidate || _beginEditCal.Enabled != editedCalibration.Enabled)
                        {
                            _vm.OnValidate(_vm.SelectedChannel, false);
                        }
                    }
                }
            };

            // The same threading choice as ValidateAll: a worker thread in Aquire mode, inline
            // otherwise.
            if(_vm.UiMode == UiMode.Aquire)
            {
                await Task.Run(editCommittedAction);
            }
            else
            {
                editCommittedAction();
            }


        }

        /// <summary>
        /// Stores the result of Clone for the commit handler to compare against. Items that are not
        /// Calibration leave the previous snapshot in place.
        /// </summary>
        private void DgCalibrations_BeginningEdit(object sender, DataGridItemCancelEventArgs e)
        {
            if (e.Item is Calibration)
            {
                _beginEditCal = (Calibration)(e.Item as Calibration).Clone();
            }
        }

        /// <summary>
        /// Commits an open edit only when focus has moved to another element of this window outside
        /// every DataGridControl. Focus still inside a grid or outside this window leaves the edit
        /// open. If the commit throws, the edit is cancelled.
        /// </summary>
        private void dgCalibrations_LostFocus(object sender, RoutedEventArgs e)
        {
            var focused = FocusManager.GetFocusedElement(this) as DependencyObject;
            if (focused != null)
            {
                var grid = GetParent<DataGridControl>(focused);
                // FocusManager.GetFocusedElement(this) still returns datagrid.   Bug in datagrid? This is why GetRoot is used.
                if (GetRoot(focused) is GlucoseCalibrationWindow && grid == null && dgCalibrations.IsBeingEdited)
                {
                    try
                    {
                        dgCalibrations.EndEdit();
                    }
                    catch (Exception)
                    {
                        dgCalibrations.CancelEdit();
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes the limits whenever the date picker gains focus, so in Aquire mode its maximum
        /// catches up with the current time.
        /// </summary>
        private void dtDate_GotFocus(object sender, RoutedEventArgs e)
        {
            UpdateMaxTime();
        }

        /// <summary>
        /// Enter in the reference value box runs the view model's add command with a null
        /// parameter. The key event is not marked handled.
        /// </summary>
        private void txtRefValue_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                _vm.AddCalibrationCommand.Execute(null);
            }
        }

        /// <summary>
        /// Filters keys in the time box by caret position. It first finds the hour separator, the
        /// minute separator and the space before the designator. For "10:15:30 AM" these are 2, 5
        /// and 8. The caret then selects which field's rule applies. If the text lacks both time
        /// separators, no key is filtered.
        /// </summary>
        private void dtTime_KeyDown(object sender, KeyEventArgs e)
        {
            var dtb = sender as DateTimeUpDown;
            if (dtb == null)
            {
                return;
            }

            var tb = e.OriginalSource as TextBox;
            if (tb != null)
            {
                //Time Editing validations
                String fs = GetFormatString(dtb.Format, dtb.FormatString);
                int[] idxTimeSeparators = { -1, -1, -1 }; //to keep the index of the hours, minutes and AM/PM separators
                DateTimeFormatInfo formatInfo = CultureInfo.CurrentCulture.DateTimeFormat;
                int nextSep = tb.Text.IndexOf(formatInfo.TimeSeparator, StringComparison.Ordinal);
                if (nextSep > 0) //hours separator
                {
                    idxTimeSeparators[0] = nextSep;
                    nextSep = tb.Text.IndexOf(formatInfo.TimeSeparator,
                                              nextSep + 1, StringComparison.Ordinal);
                    if (nextSep > 0) //minutes seperator
                    {
                        idxTimeSeparators[1] = nextSep;
                        nextSep = tb.Text.IndexOf(" ", nextSep + 1, StringComparison.Ordinal);
                        if (nextSep > 0) //AM/PM designator
                        {
                            idxTimeSeparators[2] = nextSep;
                        }
                    }
                }
                // Reads whether the resolved format contains an AM/PM designator. Without one, the
                // last index of the text stands in for the designator position.
                bool hasAMDesig = fs.IndexOf("t", StringComparison.Ordinal) > 0;
                if (!hasAMDesig)
                {
                    // For "14:05:09" this gives 7, so every caret position from 5 through 7 falls
                    // in the seconds rule.
                    idxTimeSeparators[2] = tb.Text.Length - 1; //blank AM/PM designator
                }
                if (idxTimeSeparators[0] >= 0 && idxTimeSeparators[1] >= 0) //format is correct
                {
                    if ((!hasAMDesig) ||
                         (hasAMDesig && idxTimeSeparators[2] >= 0)) //time format has AM/PM designator
                    {
                        var digit = GetKeyDigit(e.Key);

                        // Tab returns before any field rule, so it always passes. In the hours,
                        // minutes and seconds rules, any other key that is not a digit is
                        // swallowed.
                        if (e.Key == Key.Tab)
                        {
                            return;
                        }
                        //editing Hours
                        if (tb.SelectionStart >= 0 && tb.SelectionStart <= idxTimeSeparators[0])
                        {
                            // Caret positions up to and including the hour separator count as
                            // hours, because this branch is tested first.
                            if (digit < 0)
                            {
                                e.Handled = true;
                                return;
                            }
                            // The hour text is everything before the first time separator, so the
                            // "2" and "1" checks below only match a single-character hour.
                            string firstHourP = tb.Text.IndexOf(formatInfo.TimeSeparator, StringComparison.Ordinal) > 0 ? tb.Text.Substring(0, tb.Text.IndexOf(formatInfo.TimeSeparator, StringComparison.Ordinal)) : "0";

                            //24-hour clock, i.e.  HH:
                            if (fs.StartsWith("HH:"))
                            {
                                // With 24-hour format and a selection, a typed first digit of 3 or
                                // more is refused. After a lone "2" with no selection, 4 or more
                                // is refused, capping the hour at 23.
                                if ((tb.SelectionLength > 0 && digit >= 3) || (tb.SelectionLength == 0 && firstHourP.Equals("2") && digit >= 4))
                                {
                                    e.Handled = true;
                                    return;
                                }
                            }
                            // 12-hour clock, i.e.  hh:
                            else if (fs.StartsWith("hh:"))
                            {
                                // With 12-hour format and a selection, digits of 2 or more are
                                // refused. After a lone "1", digits of 3 or more are refused,
                                // capping the hour at 12.
                                if ((tb.SelectionLength > 0 && digit >= 2) || (tb.SelectionLength == 0 && firstHourP.Equals("1") && digit >= 3))
                                {
                                    e.Handled = true;
                                    return;
                                }
                            }
                            //hours 1 digit, i.e. h:
                            else if (fs.StartsWith("h:") && tb.SelectionLength == 0 && digit >= 3)
                            {
                                e.Handled = true;
                                return;
                            }
                        } //end editing hours
                        else if (tb.SelectionStart >= idxTimeSeparators[0] && tb.SelectionStart <= idxTimeSeparators[1])
                        {
                            // Minutes accept only digits. Over a selection, the first digit must
                            // be 0 to 5.
                            if (digit < 0 || (tb.SelectionLength > 0 && digit >= 6))
                            {
                                e.Handled = true;
                                return;
                            }
                            // With no selection, a digit of 6 or more just before the caret blocks
                            // the key. So after typing "7" in the minutes, another digit is
                            // refused.
                            if (tb.SelectionLength == 0 && tb.SelectionStart > 0)
                            {
                                var prevChar = tb.Text.Substring(tb.SelectionStart - 1, 1);
                                if (Char.IsDigit(prevChar, 0) && Convert.ToInt32(prevChar) >= 6)
                                {
                                    e.Handled = true;
                                    return;
                                }
                            }
                        } //end editing minutes
                        else if (tb.SelectionStart >= idxTimeSeparators[1] && tb.SelectionStart <= idxTimeSeparators[2])
                        {
                            // Seconds use the same first-digit limit as minutes. There is no check
                            // of the preceding character here.
                            if (digit < 0 || (tb.SelectionLength > 0 && digit >= 6))
                            {
                                e.Handled = true;
                                return;
                            }
                        } //end editing seconds
                        else if ((tb.SelectionStart >= idxTimeSeparators[2]) && hasAMDesig)
                        {
                            // In the designator part, a key whose converted name is not found in
                            // the culture's AM or PM designator, ignoring case, is refused. With
                            // "AM"/"PM", 'A', 'P' and 'M' pass and 'X' is blocked.
                            var keyConverter = new KeyConverter();
                            String key = keyConverter.ConvertToString(e.Key);
                            if (!String.IsNullOrEmpty(key) &&
                                formatInfo.AMDesignator.IndexOf(key, StringComparison.OrdinalIgnoreCase) < 0 &&
                                formatInfo.PMDesignator.IndexOf(key, StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                e.Handled = true;
                                return;
                            }

                        } //end editing AM/PM designator
                    }
                }
            }
        }

        /// <summary>
        /// After a key is released, a time that parses and formats back to exactly the typed text
        /// counts as complete. A caret at the end commits the value and moves focus onward.
        /// Otherwise the caret jumps to the next two-character field.
        /// </summary>
        private void dtTime_KeyUp(object sender, KeyEventArgs e)
        {
            var dtb = sender as DateTimeUpDown;
            if (dtb == null)
            {
                return;
            }

            DateTime dateValue;
            if (!DateTime.TryParse(dtb.Text, out dateValue))
            {
                return;
            }

            string text = dtb.Text;
            string fs = GetFormatString(dtb.Format, dtb.FormatString);
            // The case-insensitive test matches both "HH:" and "hh:". So an early commit on a
            // leading zero happens only for other formats, such as "h:mm".
            if (text.StartsWith("0") && !fs.StartsWith("HH:", StringComparison.OrdinalIgnoreCase))
            {
                dtb.CommitInput();
            }

            String nowText = dateValue.ToString(fs);
            if (nowText.Equals(text, StringComparison.OrdinalIgnoreCase))
            {
                var tb = e.OriginalSource as TextBox;
                if (tb != null)
                {
                    var selStart = tb.SelectionStart;

                    if (selStart == tb.Text.Length)
                    {
                        dtb.CommitInput();
                        TraversalRequest tReq = new TraversalRequest(FocusNavigationDirection.Next);
                        var elem = Keyboard.FocusedElement as UIElement;
                        if (elem != null)
                        {
                            elem.MoveFocus(tReq);
                        }

                        e.Handled = true;
                        return;
                    }

                    // A leading "1" with the caret after it is left alone, so a second hour digit
                    // can still be typed.
                    if (selStart == 1 && text.StartsWith("1"))
                    {
                        return;
                    }

                    // For "10:15:30" with the caret at 2, IndexOfNext skips the ':' and returns 3,
                    // so "15" becomes selected.
                    var subsetStart = IndexOfNext(tb.Text, selStart);
                    if (subsetStart >= 0)
                    {
                        tb.SelectionStart = subsetStart;
                        tb.SelectionLength = 2;
                    }
                }
            }
        }

        /// <summary>
        /// Relies on the Key enum listing D0–D9 and NumPad0–NumPad9 contiguously. Key.D7 − Key.D0
        /// gives 7, and any other key gives −1.
        /// </summary>
        int GetKeyDigit(Key key)
        {
            if (key >= Key.D0 && key <= Key.D9)
            {
                return key - Key.D0;
            }
            if (key >= Key.NumPad0 && key <= Key.NumPad9)
            {
                return key - Key.NumPad0;
            }
            return -1;
        }

        /// <summary>
        /// Maps a key to the text it would insert: letters through _kc, top-row and numpad digits,
        /// space, period, comma and minus. Any other key yields an empty string, never null.
        /// </summary>
        private String KeyToString(Key key)
        {
            // Check for A-Z keys
            if (key >= Key.A && key <= Key.Z)
            {
                return _kc.ConvertToString(key);
            }

            // Check for numeric keys
            int keyDigit = GetKeyDigit(key);
            if(keyDigit >= 0)
            {
                return keyDigit.ToString();
            }

            switch (key)
            {
                case Key.Space:
                    return " ";
                case Key.Decimal:
                case Key.OemPeriod:
                    return ".";
                case Key.OemComma:
                    return ",";
                case Key.Subtract:
                case Key.OemMinus:
                    return "-";
                default:
                    return String.Empty;
            }
        }

        /// <summary>
        /// Shared converter that KeyToString uses for letter keys, so a new one is not created on
        /// every keystroke.
        /// </summary>
        private KeyConverter _kc = new KeyConverter();

        /// <summary>
        /// Resolves a control's format to a concrete pattern. Named formats and single-letter
        /// custom specifiers expand to the current culture's patterns. A custom string such as
        /// "HH:mm:ss" is returned unchanged. Any other enum value throws, and that exception
        /// propagates out of the key handlers that call this.
        /// </summary>
        private String GetFormatString(DateTimeFormat dateTimeFormat, String formatString)
        {
            switch (dateTimeFormat)
            {
                case DateTimeFormat.Custom:
                    switch (formatString)
                    {
                        case "d":
                            return CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;

                        case "t":
                            return CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;

                        case "T":
                            return CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern;

                        case "D":
                            return CultureInfo.CurrentCulture.DateTimeFormat.LongDatePattern;

                        case "f":
                            return CultureInfo.CurrentCulture.DateTimeFormat.LongDatePattern + " " +
                                                       CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;

                        case "F":
                            return CultureInfo.CurrentCulture.DateTimeFormat.FullDateTimePattern;

                        case "g":
                            return CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " +
                                                       CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;

                        case "G":
                            return CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " +
                                                       CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern;

                        case "m":
                            return CultureInfo.CurrentCulture.DateTimeFormat.MonthDayPattern;

                        case "y":
                            return CultureInfo.CurrentCulture.DateTimeFormat.YearMonthPattern;

                        case "r":
                            return CultureInfo.CurrentCulture.DateTimeFormat.RFC1123Pattern;

                        case "s":
                            return CultureInfo.CurrentCulture.DateTimeFormat.SortableDateTimePattern;

                        case "u":
                            return CultureInfo.CurrentCulture.DateTimeFormat.UniversalSortableDateTimePattern;

                        default:
                            return formatString;
                    }
                case DateTimeFormat.FullDateTime: return CultureInfo.CurrentCulture.DateTimeFormat.FullDateTimePattern;

                case DateTimeFormat.LongDate: return CultureInfo.CurrentCulture.DateTimeFormat.LongDatePattern;

                case DateTimeFormat.LongTime: return CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern;

                case DateTimeFormat.MonthDay: return CultureInfo.CurrentCulture.DateTimeFormat.MonthDayPattern;

                case DateTimeFormat.RFC1123: return CultureInfo.CurrentCulture.DateTimeFormat.RFC1123Pattern;

                case DateTimeFormat.ShortDate: return CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;

                case DateTimeFormat.ShortTime: return CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;

                case DateTimeFormat.SortableDateTime: return CultureInfo.CurrentCulture.DateTimeFormat.SortableDateTimePattern;

                case DateTimeFormat.UniversalSortableDateTime: return CultureInfo.CurrentCulture.DateTimeFormat.UniversalSortableDateTimePattern;

                case DateTimeFormat.YearMonth: return CultureInfo.CurrentCulture.DateTimeFormat.YearMonthPattern;

                default:
                    throw new ArgumentException("Not a supported format");
            }
        }

        /// <summary>
        /// Returns the first index at or after startIndex whose character is neither whitespace nor
        /// part of the culture's date or time separator. With ":" as the separator, "10:15" from
        /// index 2 gives 3. It returns −1 for null text or when nothing is found.
        /// </summary>
        int IndexOfNext(String text, int startIndex)
        {
            String seps = CultureInfo.CurrentCulture.DateTimeFormat.DateSeparator +
                                       CultureInfo.CurrentCulture.DateTimeFormat.TimeSeparator;
            while (text != null && startIndex < text.Length)
            {
                if (!Char.IsWhiteSpace(text[startIndex]) && seps.IndexOf(text[startIndex]) < 0)
                {
                    return startIndex;
                }
                startIndex++;
            }
            return -1;
        }

        /// <summary>
        /// Hands the double control's own limits to the shared keystroke check.
        /// </summary>
        private void DoubleUpDown_KeyDown(Object sender, KeyEventArgs e)
        {
            DoubleUpDown doubleUpDown = sender as DoubleUpDown;
            if (doubleUpDown == null)
            {
                return;
            }
            MinMaxValidate_KeyDown(doubleUpDown.Minimum, doubleUpDown.Maximum, e);
        }

        /// <summary>
        /// The integer limits are converted to nullable doubles so that both control types share
        /// one check. A missing limit stays null.
        /// </summary>
        private void IntegerUpDown_KeyDown(Object sender, KeyEventArgs e)
        {
            IntegerUpDown integerUpDown = sender as IntegerUpDown;
            if (integerUpDown == null)
            {
                return;
            }

            Double? minVal = null;
            Double? maxVal = null;

            if (integerUpDown.Minimum != null)
            {
                minVal = Convert.ToDouble(integerUpDown.Minimum.Value);
            }

            if (integerUpDown.Maximum != null)
            {
                maxVal = Convert.ToDouble(integerUpDown.Maximum.Value);
            }

            MinMaxValidate_KeyDown(minVal, maxVal, e);
        }

        /// <summary>
        /// Back, Delete and Tab always pass. A minus sign is accepted only when the minimum is
        /// negative. Otherwise only digits and the culture's decimal separator get through. The
        /// prospective text is then parsed, and a value above the maximum is refused. The minimum
        /// is not enforced while typing, so partial input like "1" toward "15" is allowed.
        /// </summary>
        private void MinMaxValidate_KeyDown(Double? minimum, Double? maximum, KeyEventArgs e)
        {

            if (e.Key == Key.Back || e.Key == Key.Delete || e.Key == Key.Tab)
            {
                return;
            }

            Boolean hasMinimum = minimum != null && minimum.Value < 0.0;

            String keyString = KeyToString(e.Key);
            String checkSeparatorString = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            if (hasMinimum)
            {
                checkSeparatorString += "-";
            }
            // Keys that KeyToString maps to an empty string pass this test, because IndexOf of an
            // empty string returns 0. As a result, navigation keys are not blocked here.
            if (GetKeyDigit(e.Key) < 0 && checkSeparatorString.IndexOf(keyString, StringComparison.Ordinal) < 0)
            {
                e.Handled = true;
                return;
            }

            TextBox tb = e.OriginalSource as TextBox;

            if (tb != null && keyString != null)
            {
                Double val;
                // Builds the text as it would look after the key replaces the selection. With
                // maximum 100, text "10" and the caret at the end, '5' gives "105", which is
                // refused. Text that does not parse is let through.
                if (Double.TryParse
                    (
                        tb.Text.Substring(0, tb.SelectionStart)
                        + keyString
                        + tb.Text.Substring(tb.SelectionStart + tb.SelectionLength),
                        out val)
                )
                {
                    if (maximum != null && val > maximum.Value)
                    {
                        e.Handled = true;
                        return;
                    }
                }
            }
        }

        private void IntUpDown_InputValidationError(object sender, Xceed.Wpf.Toolkit.Core.Input.InputValidationErrorEventArgs e)
        {
            UpDown_InputValidationError(sender, false);
        }
        private void DoubleUpDown_InputValidationError(object sender, Xceed.Wpf.Toolkit.Core.Input.InputValidationErrorEventArgs e)
        {
            UpDown_InputValidationError(sender, true);
        }
        /// <summary>
        /// Builds a message from the control's text and limits, defaulting to "Invalid value" when
        /// the text does not parse or lies within the limits. The minimum check runs second, so its
        /// message wins if both apply. The integer branch also parses as double, so "2.5" is still
        /// compared against the limits.
        /// </summary>
        private void UpDown_InputValidationError(object sender, Boolean Isdouble)
        {
            var source = sender as DependencyObject;
            var error = "Invalid value";
            double val;

            if (Isdouble)
            {
                var dud = sender as DoubleUpDown;
                if (dud != null && double.TryParse(dud.Text, out val))
                {
                    if (dud.Maximum != null && val > dud.Maximum)
                    {
                        error = "Value cannot exceed the maximum limit of " + dud.Maximum;
                    }
                    if (dud.Minimum != null && val < dud.Minimum)
                    {
                        error = "Value cannot be less than the minimum limit of " + dud.Minimum;
                    }
                }
            }
            else
            {
                var iud = sender as IntegerUpDown;
                if (iud != null && double.TryParse(iud.Text, out val))
                {
                    if (iud.Maximum != null && val > iud.Maximum)
                    {
                        error = "Value cannot exceed the maximum limit of " + iud.Maximum;
                    }
                    if (iud.Minimum != null && val < iud.Minimum)
                    {
                        error = "Value cannot be less than the minimum limit of " + iud.Minimum;
                    }
                }
            }

            // Climbs from the sender to the first visible Control to anchor the balloon. The
            // logical parent is preferred, with the visual parent used only when there is no
            // logical one. A visible sender anchors the balloon itself.
            while (source != null && !((source is Control && (source as Control).IsVisible)))
            {
                var visualParent = VisualTreeHelper.GetParent(source);
                source = LogicalTreeHelper.GetParent(source);
                if (source == null && visualParent != null)
                {
                    source = visualParent;
                }
            }

            if (source != null && source is Control)
            {
                Balloon b = new Balloon(source as Control, error, BalloonType.Warning, false, false);
                b.Show();
            }
        }

        /// <summary>
        /// Keeps the date field from being cleared. A null value is replaced by the previous date,
        /// and that assignment raises this event again with a non-null value, so it does not loop.
        /// </summary>
        private void dtDate_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue == null)
            {
                if (e.OldValue is DateTime)
                {
                    dtDate.Value = (DateTime)e.OldValue;
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// When a click lands on a separator, a space, the period part or no specific part, the
        /// caret moves to the next editable character. If the click selected the whole text, the
        /// first two characters of that field are selected instead. For example, all of "10:15:30"
        /// with start 0 becomes a selection of "10".
        /// </summary>
        private void dtDate_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            DateTimeUpDown dtb = sender as DateTimeUpDown;
            if (dtb == null)
            {
                return;
            }

            TextBox tb = e.OriginalSource as TextBox;
            if (tb != null)
            {
                int selStart = tb.SelectionStart;
                if (tb.SelectedText.Contains(CultureInfo.CurrentCulture.DateTimeFormat.DateSeparator) ||
                     tb.SelectedText.Contains(CultureInfo.CurrentCulture.DateTimeFormat.TimeSeparator) ||
                     tb.SelectedText.Contains(" ") ||
                     dtb.CurrentDateTimePart == DateTimePart.Period ||
                     dtb.CurrentDateTimePart == DateTimePart.Other)
                {
                    int selSubStart = IndexOfNext(tb.Text, selStart);
                    if (tb.Text == tb.SelectedText)
                    {
                        tb.SelectionStart = selSubStart;
                        tb.SelectionLength = 2;
                    }
                    else if (selSubStart >= 0)
                    {
                        tb.SelectionStart = selSubStart;
                    }
                }
            }
        }

        /// <summary>
        /// A spin that starts with no specific part focused is redirected to the day part for a
        /// DateTimePicker and to the seconds part for any other date-time up-down.
        /// </summary>
        private void DtDate_OnSpinned(object sender, SpinEventArgs e)
        {
            var dtb = sender as DateTimeUpDown;
            var isDateTimePicker = sender is DateTimePicker;
            if (dtb.CurrentDateTimePart == DateTimePart.Other)
            {
                if (isDateTimePicker)
                {
                    dtb.CurrentDateTimePart = DateTimePart.Day;
                }
                else
                {
                    dtb.CurrentDateTimePart = DateTimePart.Second;
                }
            }
        }

        /// <summary>
        /// Ends the grid's current edit as soon as the checkbox is clicked, instead of waiting for
        /// the row to lose focus.
        /// </summary>
        private void ChkEnabled_OnClick(object sender, RoutedEventArgs e)
        {
            dgCalibrations.EndEdit();
        }
    }
}
