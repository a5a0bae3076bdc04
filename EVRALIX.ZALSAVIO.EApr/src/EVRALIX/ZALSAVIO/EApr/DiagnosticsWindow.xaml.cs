using System;
using System.ComponentModel;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Discovery;
using EVRALIX.Common.Logging;

namespace EVRALIX.ZALSAVIO.EApr
{
    /// <summary>
    ///     Interaction logic for DiagnosticsWindow.xaml
    /// </summary>
    public partial class DiagnosticsWindow : Window, INotifyPropertyChanged
    {
        private readonly SourcesManager _sourcesManager;
        private AmbientDevice _ambientDevice;
        private Source _source;
        private readonly object _locker = new object();
        private Thread _discoveryThread;
        private static Timer _timer;
        private DateTime _time;
        private const int TimerMillis = 500; // timer is only used for test purposes
        public SourcesManager SourcesManager;

        public DiagnosticsWindow(ref SourcesManager sourcesManager)
        {
            _sourcesManager = sourcesManager;
            InitializeComponent();
            DataContext = this; // for binding this window's data dialog to whatever device happens to be selected in the dropdown
            _time = DateTime.MinValue;
            // Takes the same monitor the timer callback holds while reading _sourcesManager.
            lock (_sourcesManager)
            {
                foreach (var device in DeviceRegistry.GetDevices())
                    deviceComboBox.Items.Add(device);
            }
            // _timer is static, so opening a second window replaces the first window's timer
            // reference.
            _timer = new Timer(TimerCallbackMain, null, 0, TimerMillis);
        }

        public string Model => _ambientDevice?.ModelString ?? "";

        public string SerialNumber => _ambientDevice?.SerialNumber.ToString() ?? "";

        public string ManufactureDate
        {
            get
            {
                if (_ambientDevice == null) return "";
                else return _ambientDevice.ManufactureDate != DateTime.MinValue ? _ambientDevice.ManufactureDate.ToShortDateString() : "";
            }
        }

        public string CalibrationDate
        {
            get
            {
                if (_ambientDevice == null) return "";
                else return _ambientDevice.CalibrationDate != DateTime.MinValue ? _ambientDevice.CalibrationDate.ToShortDateString() : "";
            }
        }

        public string IpAddress
        {
            get
            {
                if (_ambientDevice == null) return "";
                else return !IPAddress.None.Equals(_ambientDevice.IpAddress) ? _ambientDevice.IpAddress.ToString() : "n/a";
            }
        }

        /// <summary>
        /// A reading within float.Epsilon of zero is shown as blank, the same as having no source.
        /// </summary>
        public string LatestValue => _source == null || Math.Abs(_source.LatestValue) < float.Epsilon ? "" : _source.LatestValue.ToString("N1");

        public string LatestTime => _time != DateTime.MinValue ? _time.ToLocalTime().ToLongTimeString() : "";


        private void DeviceComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_source != null)
            {
                // deselect previous device to reset user data interval to default
                lock (_locker)
                {
                    DeviceRegistry.ApplyPowerMode(EVRALIX.Common.Zalsavio.PowerMode.CloudDeselect, _source.SourceId);
                    _timeSet = DateTime.MinValue;
                    _source = null;
                }
            }

            // clear the data dialog values for the new selection
            _time = DateTime.MinValue;
            OnPropertyChanged("LatestTime");
            OnPropertyChanged("LatestValue");

            // SelectedItem is null after Items.Clear() in refresh; the early return below handles
            // that.
            _ambientDevice = deviceComboBox.SelectedItem as AmbientDevice;
            OnPropertyChanged("Model");
            OnPropertyChanged("SerialNumber");
            OnPropertyChanged("ManufactureDate");
            OnPropertyChanged("CalibrationDate");
            OnPropertyChanged("IpAddress");

            if (_ambientDevice == null)// device was deselected in the dropdown
                return; // this happens upon clear-clicking in the dropdown, we don't have anything to do

            // A device may not yet be in the manager; it is added and looked up again.
            _source = _sourcesManager.GetSource(_ambientDevice.SourceId);
            if (_source == null) // device just discovered/added to the manager
            {
                _sourcesManager.AddSource(_ambientDevice);
                _source = _sourcesManager.GetSource(_ambientDevice.SourceId);
            }

            if (_source == null)
                return; // unlikely but possible

            lock (_locker)
            {
                // Switches the device to fast polling. Deselect must run on every path that drops
                // _source so the device returns to its default interval.
                DeviceRegistry.ApplyPowerMode(EVRALIX.Common.Zalsavio.PowerMode.CloudSelect, _source.SourceId);
                _timeSet = DateTime.MinValue;
            }
            // allow an update from the poller IF one is available right away
            // this is really only useful to beat the wait for the next polling event
            // it is not important to have this code for correctness' sake
            TimerCallbackMain(null);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // ReSharper disable once ExplicitCallerInfoArgument
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Prevent this becoming a bottleneck for polling processor (this may also limit performance of data dialog UI and it IS a timer, after all)
        /// </summary>
        private DateTime _timeSet = DateTime.MinValue;


        /// <summary>
        /// Runs on a thread-pool thread every 500 ms and also directly from the selection handler.
        /// TryEnter skips a tick instead of queuing behind a holder of _locker, so overlapping
        /// calls never pile up.
        /// </summary>
        public void TimerCallbackMain(object unused)
        {
            if (!Monitor.TryEnter(_locker))
                return;
            try
            {
                var t = DateTime.UtcNow;
                // Truncates UtcNow to whole seconds, e.g. 12:00:03.740 becomes 12:00:03. With the
                // check below, readings are drained at most once per second even though the timer
                // fires twice as often.
                var t2 = new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second);
                // _timeSet is reset to MinValue on select and deselect, so the first call after a
                // change always passes this check.
                if (t2 < _timeSet.AddSeconds(1))
                    return;
                _timeSet = t2;

                lock (_sourcesManager)
                {
                    if (_sourcesManager.Sources.Count == 0)
                        return;
                    float float_sample;
                    long lng_sample;
                    // Drains every queued reading, not only the selected device's. Readings for
                    // other sources are consumed and discarded here.
                    while (DeviceRegistry.TryGetReading(out float_sample, out lng_sample))
                    {
                        // Null-conditional: with no selection the comparison is false and nothing
                        // is stored.
                        if (_source?.SourceId == lng_sample)
                        {
                            _source.LatestValue = float_sample;
                            _time = t2;
                            // Raised from the timer thread, not the UI thread. WPF marshals
                            // PropertyChanged for bound scalar properties.
                            OnPropertyChanged("LatestValue");
                            OnPropertyChanged("LatestTime");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only the exception type is logged, and the callback returns normally so the
                // timer keeps firing.
                SystemLogger.Instance.LogInfo("timer callback exception: {0}", e.GetType());
            }
            finally
            {
                Monitor.Exit(_locker);
            }
        }


        private void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Only one discovery runs at a time; _discoveryThread is cleared when wait_for_devices
            // exits.
            if (_discoveryThread != null) // previous discovery in progress; don't do anything
                return;

            // Clearing fires SelectionChanged with no item, which deselects the current device.
            deviceComboBox.Items.Clear();

            DeviceRegistry.BeginSearch();
            _discoveryThread = new Thread(wait_for_devices)
            {
                Name = "DiagnosticsWindow UDP Discovery Thread"
            };
            _discoveryThread.Start();
        }

        public void wait_for_devices()
        {
            try
            {
                // Waits up to DiscoveryConfig.TenSecondInterval; on timeout the list stays empty.
                if (!DeviceRegistry.SearchComplete.WaitOne(DiscoveryConfig.TenSecondInterval))
                {
                    SystemLogger.Instance.LogInfo("no device found");
                    return;
                }
                var list = DeviceRegistry.GetDevices();
                // ItemsControl items belong to the UI thread, so the refill goes through the
                // Dispatcher.
                deviceComboBox.Dispatcher.Invoke(() =>
                {
                    deviceComboBox.Items.Clear();
                    foreach (var device in list)
                        deviceComboBox.Items.Add(device);
                });
            }
            catch (Exception e)
            {
                SystemLogger.Instance.LogInfo("wait_for_devices exception: {0}", e.GetType());
            }
            finally
            {
                // ReSharper disable once PossibleNullReferenceException
                var t = _discoveryThread;
                // Cleared before the abort so a later Refresh can start a new search.
                _discoveryThread = null;
                t.Abort();
            }
        }

        private void DiagnosticsWindow_OnClosing(object sender, CancelEventArgs e)
        {
            if (_source != null) // deselect previous device to disable its fast CLOUD polling
            {
                lock (_locker)
                {
                    DeviceRegistry.ApplyPowerMode(EVRALIX.Common.Zalsavio.PowerMode.CloudDeselect, _source.SourceId);
                    _timeSet = DateTime.MinValue;
                    _source = null;
                }
            }
            // Disposing stops further callbacks; a callback already running may still complete.
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }
        }
    }
}
