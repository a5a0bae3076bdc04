/*
 * Polls device readings on a half-second timer and turns them into timestamped single-channel data
 * packets that a consumer drains through ReadDataPacket. SetConfiguration loads sources into a
 * SourcesManager, and SetSampling queues power-mode changes and forces an immediate timer pass.
 * Each pass applies pending mode changes, drains DeviceRegistry readings into the sources' latest
 * values, and emits one packet per whole second for each sampling source, back-filling seconds
 * skipped while waiting for data. Hardware control is gated by a per-host global mutex lock that
 * ReleaseHwControl gives up and RegainHwControl takes back. Init must run once to wire the data
 * event and the event handler, and when both locks are needed they are taken as _callbackLock then
 * _sources.
 */
using System;
using System.Xml.Schema;
using System.Collections.Generic;
using System.IO;
using EVRALIX.Common.Zalsavio;
using EVRALIX.Common;
using EVRALIX.Common.Logging;
using System.Threading;
using System.Linq;
using EVRALIX.Common.Interfaces;
using Discovery;



namespace EVRALIX.ZALSAVIO.EApr
{
    // ----------------------------------------------------
    public class ZalsavioAcqEApr : IZalsavioAcq, IDisposable
    {
        //  ------------------------
        internal static bool IsInstantiated { get; private set; }

        /// <summary>
        /// Static, so it is shared across instances: each constructor call assigns a new timer
        /// here, and Dispose stops and clears whichever timer is stored.
        /// </summary>
        private static Timer _timer;
        /// <summary>
        /// Period in milliseconds: ticking twice a second means every whole-second boundary is
        /// observed, while TimerCallbackMain does real work at most once per second.
        /// </summary>
        private const int _timeout = 500;
        private readonly SourcesManager _sources;
        private bool _hookupApplicationCallback;
        private IFusion _zalsavioApplication;
        private bool _localAcquisitionEnabled;
        /// <summary>
        /// Handle obtained from GetLock when local acquisition is switched on, and the same handle
        /// is passed to ReleaseLock when it is switched off or on Dispose.
        /// </summary>
        private GlobalMutexLock _aprGlobalMutexLock;
        private readonly DataQueue _zalsavioDataQueue = new DataQueue();
        /// <summary>
        /// Whole-second UTC time of the last processed pass; resetting it to MinValue makes the
        /// next callback pass the once-per-second check, since MinValue plus one second precedes
        /// any current time.
        /// </summary>
        private DateTime _timerStartTime = DateTime.MinValue;

        protected DataQueue ZalsavioDataQueue { get { return _zalsavioDataQueue; } }

        /// <summary>
        /// Static so the static PassEvent can raise events without an instance; handlers added by
        /// Init on any instance all land in this one multicast delegate.
        /// </summary>
        protected static event EventHandler<ZalsavioEventArgs> FusionEventHandler;
        //  ------------------------
        protected EventHandler<ZalsavioEventArgs> ZalsavioEventHandler { get; set; }

        public Guid ZalsavioId { get { return DiscoveryConfig.ServiceId; } }

        public string ZalsavioName { get { return DiscoveryConfig.ServiceName; } }

        public IFusion Application
        {
            get { return _zalsavioApplication; }
            set
            {
                // Reassigning the same reference returns early, so the signal types are not pushed
                // to SourcesManager again.
                if (value == _zalsavioApplication)
                {
                    return;
                }

                _zalsavioApplication = value;
                // Called on the SourcesManager type rather than on the _sources instance.
                SourcesManager.SetSignalTypes(_zalsavioApplication.SignalTypes);
            }
        }

        //  --------------------------
        private readonly object _callbackLock = new object();
        private readonly object _semaphoreLock = new object();

        /// <summary>
        /// Switching this flag acquires or releases the global mutex lock, serialized by
        /// _semaphoreLock; setting the current value again only logs.
        /// </summary>
        private bool LocalAcquisitionEnabled {
            get { lock (_semaphoreLock) { return _localAcquisitionEnabled; } }

            set {
                lock (_semaphoreLock)
                {
                    if (_localAcquisitionEnabled == value)
                    {
                        SystemLogger.Instance.LogInfo("EApr - setting - NO CHANGE tp [{0}]", _localAcquisitionEnabled);
                        return;
                    }

                    if (value)
                    {
                        // If GetLock returns null, the setter throws and the flag stays false.
                        _aprGlobalMutexLock = GlobalMutexLock.GetLock(DiscoveryConfig.ServiceHost);

                        if (_aprGlobalMutexLock == null)
                        {
                            SystemLogger.Instance.LogFatal("_ApRGlobalMutexLock");
                            throw new Exception("GetGlobalMutex FAILED to return a valid interface.");
                        }

                        _localAcquisitionEnabled = true;
                    }
                    else
                    {
                        // A failed release throws and leaves the flag true, so the lock is still
                        // considered held.
                        if (GlobalMutexLock.ReleaseLock(_aprGlobalMutexLock) == false)
                        {
                            SystemLogger.Instance.LogFatal("ReleaseGlobalMutex");
                            throw new Exception("ReleaseGlobalMutex FAILED.");
                        }

                        _localAcquisitionEnabled = false;
                    }
                }
            }
        }

        // --------------------------
        /// <summary>
        /// This constructor is called when plugin dll is loaded.
        /// </summary>
        public ZalsavioAcqEApr()
        {
            SystemLogger.Instance.LogInfo("EApr - CONSTRUCTOR", ZalsavioName);

            IsInstantiated = true;

            _sources = new SourcesManager();

            // The lock is acquired before the timer exists; if GetLock fails, the constructor
            // throws and no timer is created.
            LocalAcquisitionEnabled = true;
            // A due time of 0 runs the first callback at once, then every 500 ms.
            _timer = new Timer(TimerCallbackMain, null, 0, _timeout);
        }

        // --------------------------
        static ZalsavioAcqEApr()
        {
            IsInstantiated = false;
        }

        //  -------------------------
        private static void DoApplicationEvents(IAsyncResult ar)
        {
            try
            {
                // Completion callback for the BeginInvoke in PassEvent; EndInvoke rethrows any
                // subscriber exception, which is logged here instead of escaping on the pool
                // thread.
                EventHandler<ZalsavioEventArgs> handler = FusionEventHandler;
                if (handler != null)
                {
                    handler.EndInvoke(ar);
                }
            }
            catch (Exception ex)
            {
                SystemLogger.Instance.LogError("ZALSAVIO Application multicast delegate threw exception: {0}", ex);
            }
        }

        // --------------------------
        /// This method is NOT used by Fusion -- only in testing.
        protected void Dispose(bool disposing)
        {
            SystemLogger.Instance.LogInfo("EApr - Dispose( BOOL ) for plugin: [{0}] disposing [{1}]",
                                        ZalsavioName, disposing);
            // Uses the same lock as Init, so initialization and disposal cannot interleave.
            lock (this)
            {
                DeviceRegistry.StopAll();

                GlobalMutexLock.ReleaseLock(_aprGlobalMutexLock);

                if (_hookupApplicationCallback) // Once we are called by Fusion.App -- then we need to UNHOOK the callback
                {
                    // Unhooks the delegate remembered by Init, so a disposed plugin no longer
                    // receives application events.
                    FusionEventHandler -= ZalsavioEventHandler;
                    _hookupApplicationCallback = false;
                }

                // Because _timer is static, this stops the timer shared by all instances.
                if (_timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }

        // --------------------------
        /// <summary>
        /// This method is NOT used by Fusion -- only in testing.
        /// </summary>
        public void Dispose()
        {
            SystemLogger.Instance.LogInfo("EApr - Dispose() for plugin: [{0}]", ZalsavioName);

            Dispose(true);
            GC.SuppressFinalize(this);
        }

        //  -------------------------
        public bool Init(System.Threading.ManualResetEvent dataEvent, EventHandler<ZalsavioEventArgs> eventHandler)
        {
            SystemLogger.Instance.LogInfo("EApr - INIT for plugin: [{0}]", ZalsavioName);

            lock (this)
            {
                // Only the first call wires the queue and the handler; a second call returns false
                // and changes nothing.
                if (_hookupApplicationCallback)
                {
                    return false;
                }

                ZalsavioDataQueue.Init(dataEvent);

                FusionEventHandler += eventHandler;
                ZalsavioEventHandler = eventHandler;

                // A failed search is only logged; Init still reports success.
                if (DeviceRegistry.BeginSearch() != EStatus.EOk)
                {
                    SystemLogger.Instance.LogInfo("EApr - INIT FAILED to subscribe to [Lccm2Stream] for plugin: [{0}]",
                                        ZalsavioName);
                }

                _hookupApplicationCallback = true;
                return true;
            }
        }

        //  -------------------------
        static public void PassEvent(long sourceId, ZalsavioEventType zalsavioEvent, SeverityLevel level, string msg = "", ZalsavioEventAuxArg auxArgs = null)
        {
            // With no subscribers, no event args are built.
            if (FusionEventHandler != null)
            {
                var args =
                    new ZalsavioEventArgs(0, DiscoveryConfig.ServiceId, DiscoveryConfig.ServiceName, zalsavioEvent, level, msg, sourceId, auxArgs);
                // Raised asynchronously on the thread pool so the caller is not blocked;
                // DoApplicationEvents completes the call.
                FusionEventHandler.BeginInvoke(null, args, DoApplicationEvents, null);
            }
        }

        // -------------------------
        public void ReleaseHwControl()
        {
            SystemLogger.Instance.LogInfo("EApr - ReleaseHwControl() for plugin: [{0}]", ZalsavioName);

            // Sources are put into low power before the flag is cleared, because SetSampling
            // ignores requests once LocalAcquisitionEnabled is false.
            foreach (Source source in _sources.Sources)
            {
                SetSampling(source.SourceId, PowerMode.LowPower, null, null);
                PassEvent(source.SourceId, ZalsavioEventType.PowerModeEntered, SeverityLevel.Info, null, 
                            new PowerModeAuxArg(PowerMode.LowPower));
            }

            LocalAcquisitionEnabled = false;
        }

        // --------------------------
        public void RegainHwControl(bool changed)
        {
            SystemLogger.Instance.LogInfo("EApr - RegainHwControl() for plugin: [{0}]", ZalsavioName);
            // The lock is reacquired first; if it fails, the setter throws and no mode events are
            // sent.
            LocalAcquisitionEnabled = true;

            if(_sources.Sources.Count > 0)
            {
                // Queued to the pool so the 5-second sleep in PassModeEvents does not block the
                // caller.
                ThreadPool.QueueUserWorkItem((unused) => PassModeEvents());
            }
        }

        // ---------------------------
        public IList<ZalsavioEvent> SetConfiguration(Stream configuration)
        {
            SystemLogger.Instance.LogInfo("EApr - SetConfiguration() for plugin: [{0}]", ZalsavioName);

            var retVal = new List<ZalsavioEvent>();

            try
            {
                // The reset, load and validation run under one lock, so the timer and
                // ReadDataPacket never see a half-loaded configuration.
                lock (_sources)
                {
                    _sources.Reset();
                    _sources.LoadConfig(configuration);
                    var valZalsavioEvents = _sources.ValidateConfiguration();
                    if (valZalsavioEvents != null)
                    {
                        retVal.AddRange(valZalsavioEvents);
                    }
                }
            }
            catch (Exception ex)
            {
                SystemLogger.Instance.LogInfo("EApr - SetConfiguration() for plugin: [{0}]: Exception:[{1}]",
                                            ZalsavioName, ex.GetType());
                // Any failure while loading is turned into a single event carrying the exception
                // message.
                retVal.Add(new ZalsavioEvent(ZalsavioId, ZalsavioName, ex.Message));
            }

            // Returns null, not an empty list, when validation produced no events and nothing
            // threw.
            return (retVal.Count == 0) ? null : retVal;
        }

        // ---------------------------
        /// <summary>
        /// This is called on the Lccm queue managers thread - so locks should be SHORT.
        /// </summary>
        public void SetSampling(long dataSourceId, PowerMode powerMode, DateTime? startTime, DateTime? stopTime)
        {
            try
            {
                SystemLogger.Instance.LogInfo("EApr - SetSampling() for plugin: [{0}] Src[{1}], PowerMode[{2}], START[{3}], STOP[{4}]",
                                            ZalsavioName, dataSourceId, powerMode, startTime, stopTime);

                // While hardware control is released, requests are dropped, not deferred.
                if (LocalAcquisitionEnabled == false)
                {
                    SystemLogger.Instance.LogInfo("EApr - SetSampling() for plugin: [{0}] - ignored - MUTEX state",
                                        ZalsavioName);
                    return;
                }

                // The callback lock is taken before the sources, in the order TimerCallbackMain takes them.
                lock (_callbackLock)
                lock (_sources)
                {
                    var source = _sources.GetSource(dataSourceId);
                    // Unknown ids and a source id of 0 are both rejected without recording a mode
                    // change.
                    if (source == null || source.SourceId == 0)
                    {
                        SystemLogger.Instance.LogInfo("EApr - SetSampling() for plugin: [{0}] Src[{1}] - INVALID",
                                            ZalsavioName, dataSourceId);
                        return;
                    }

                    _sources.AddModeChange(dataSourceId, powerMode, startTime, stopTime);
                    // Clearing the start time lets the forced TimerCallbackMain below pass its
                    // once-per-second check and apply the change immediately.
                    _timerStartTime = DateTime.MinValue;

                    // This thread already holds _callbackLock; Monitor is reentrant, so TryEnter
                    // succeeds and the Exit in its finally block balances that inner entry only.
                    TimerCallbackMain(null);
                }
            }
            catch (Exception ex)
            {
                SystemLogger.Instance.LogInfo("EApr - SetSampling() for plugin: [{0}]: Exception:[{1}]",
                                            ZalsavioName, ex.GetType());
            }
        }

        // ---------------------------
        /// <summary>
        /// This is called on the Lccm queue managers thread - so locks should be SHORT.
        /// </summary>
        public void ReadDataPacket(out DataPacket dataPacket)
        {
            dataPacket = null;

            try
            {
                lock (_sources)
                {
                    DataPacket tmpDataPacket;
                    // Dequeues one packet; null means the queue is empty.
                    ZalsavioDataQueue.GetItem(out tmpDataPacket);

                    if (tmpDataPacket == null)
                    {
                        return;
                    }

                    // A packet whose source is unknown or not currently sampling is still dequeued
                    // but discarded, leaving dataPacket null.
                    var source = _sources.GetSource(tmpDataPacket.DataSourceId);

                    if (source != null)
                    {
                        if (source.CurrentlySampling == true)
                        {
                            dataPacket = tmpDataPacket;
                            // Timestamps are built from whole seconds, so a nonzero millisecond is
                            // logged as an error; the packet is still returned.
                            if(dataPacket.Timestamp.Millisecond != 0)
                            {
                                SystemLogger.Instance.LogError("EApr - ReadDataPacket() for plugin: [{0}] Millisecond[{1}]",
                                        ZalsavioName, dataPacket.Timestamp.Millisecond);
                            }
                        }
                    }
                }

                // A backlog of more than 100 queued packets is logged after each read.
                if (ZalsavioDataQueue.Count > 100)
                {
                    SystemLogger.Instance.LogInfo("EApr - ReadDataPacket() for [{0}] ZalsavioDataQueue.Count[{1}]",
                                        ZalsavioName, ZalsavioDataQueue.Count);
                }
            }
            catch (Exception ex)
            {
                SystemLogger.Instance.LogInfo("EApr - ReadDataPacket() for plugin: [{0}]: Exception:[{1}]",
                                            ZalsavioName, ex.GetType());
            }
        }

        //  ----------------------------
        public void TimerCallbackMain(object unused)
        {
            // A tick that arrives while another pass holds the lock returns at once instead of
            // queuing behind it.
            if (Monitor.TryEnter(_callbackLock) == false)      // avoid reentrancy
            {
                return;
            }

            try
            {
                DateTime temp = DateTime.UtcNow;
                // Truncates to the whole second: 12:00:03.740 becomes 12:00:03.
                var date = new DateTime(temp.Year, temp.Month, temp.Day, temp.Hour, temp.Minute, temp.Second);

                // Example: last pass 12:00:03 and now 12:00:03 gives 03 < 04, so the pass is
                // skipped; at 12:00:04 it proceeds, so work happens once per second.
                if (date < _timerStartTime.AddSeconds(1)) // less than desired timer callback - so we are done.
                {
                    return;
                }
                _timerStartTime = date;

                lock (_sources)
                {
                    if (_sources.Sources.Count == 0)
                    {
                        return;
                    }

                    // Scheduled mode changes are applied before readings, so CurrentlySampling
                    // reflects this second's state.
                    _sources.CheckModeChanges();

                    // Fill in all known source values.
                    float reading;
                    long sourceId;
                    // Drains every pending reading and passes each one to UpdateLatest for its
                    // source.
                    while (DeviceRegistry.TryGetReading(out reading, out sourceId))
                    {
                        _sources.UpdateLatest(sourceId, reading);
                    }

                    // Send data packets for all sampling sources
                    foreach (var source in _sources.Sources)
                    {
                        if (source.CurrentlySampling == false)
                        {
                            continue;
                        }

                        // While a source waits for data, no packet is sent; WaitCount counts the
                        // skipped seconds, and reaching MaxWaitCount clears the wait so the next
                        // pass sends packets.
                        if (source.WaitForData == true)
                        {
                            source.WaitCount += 1;                  // Count the number of times we have waiting for data.

                            if(source.WaitCount >= source.MaxWaitCount)
                            {
                                source.WaitForData = false;
                            }
                        }
                        else
                        {
                            // Fill in backtimed packets if necessary
                            for (int index = source.WaitCount; index > -1; index--)
                            {
                                // Back-fill example with MaxWaitCount 3: waits at 12:00:08, 09 and
                                // 10 raise WaitCount to 3, then the 12:00:11 pass sends 08, 09, 10
                                // and 11, all carrying LatestValue.
                                var datePrime = date.Subtract(new TimeSpan(0, 0, index));
                                SendDataPacket(source.SourceId, source.LatestValue, datePrime);
                            }
                            // Reset so the following passes send a single packet stamped with the
                            // current second.
                            source.WaitCount = 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SystemLogger.Instance.LogInfo("EApr - TimerCallbackMain() for plugin: [{0}]: Exception:[{1}]",
                            ZalsavioName, ex.GetType());
            }
            finally
            {
                Monitor.Exit(_callbackLock);
            }
        }
        //
        private void SendDataPacket(long sourceId, float value, DateTime timestamp)
        {
            // Each packet holds one channel, id 0, whose data is the single value.
            var dp = new DataPacket
            {
                DataSourceId = sourceId, 
                Timestamp = timestamp
            };

            var cp = new ChannelPacket { ChannelId = 0, ChannelData = new[] { value }};
            dp.ChannelPackets.Add(cp);

            // Queued for ReadDataPacket to hand out.
            ZalsavioDataQueue.AddItem(dp);
        }

        // ---------------------------
        private void PassModeEvents()
        {
            // Waits five seconds on the pool thread before reporting.
            Thread.Sleep(5000);

            // Reports each source's CurrentMode as a PowerModeExited event.
            foreach (Source source in _sources.Sources)
            {
                PassEvent(source.SourceId,
                            ZalsavioEventType.PowerModeExited, SeverityLevel.Info, 
                    null, new PowerModeAuxArg(source.CurrentMode));
            }
        }

    }
}
