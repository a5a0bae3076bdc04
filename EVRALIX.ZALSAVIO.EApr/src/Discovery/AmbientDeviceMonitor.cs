/*
 * Runs one background thread that drains the shared device event queue and turns each event into a
 * system notification, a registry update or a device search. A search refreshes the device list,
 * starts a probe task per device, waits for them, stops them and then posts a search-complete
 * event back onto the same queue. The same thread later picks that event up and signals the
 * registry. The probe list is shared by that thread and Dispose, so every access locks on the list
 * itself. Start launches the thread, and Stop or Dispose ends it and stops any probe tasks still
 * held.
 */
using EVRALIX.Common.Zalsavio;
using EVRALIX.Common.Logging;
using EVRALIX.ZALSAVIO.EApr;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Discovery
{
    internal class AmbientDeviceMonitor : IDisposable
    {
        /// <summary>
        /// Null while no thread is running; Start uses that to refuse a second start, and Stop
        /// clears it after the join.
        /// </summary>
        private Thread thrd;
        /// <summary>
        /// Probe tasks of the search in progress, emptied when the search ends or the thread exits.
        /// </summary>
        private readonly List<ProbeTask> _ambientDevices;
        /// <summary>
        /// Stays signaled once set, so the loop sees the stop on its next check; Start resets it so
        /// an earlier stop does not end a new thread at once.
        /// </summary>
        private readonly ManualResetEvent stopper = new ManualResetEvent(false);

        public AmbientDeviceMonitor()
        {
            thrd = null;

            _ambientDevices = new List<ProbeTask>();
        }

        public void Stop()
        {
            if (thrd != null)
            {
                try
                {
                    stopper.Set();
                    // Waits up to five seconds; the loop only notices the signal after the event
                    // in hand is handled and the current dequeue wait ends.
                    if (!thrd.Join(TimeSpan.FromSeconds(5)))
                    {
                        SystemLogger.Instance.LogError("In AmbientEventThread ShutDown. Join timed out.");
                        thrd.Abort();
                    }
                    thrd = null;
                }
                catch (Exception err)
                {
                    SystemLogger.Instance.LogInfo("In AmbientEventThread Start(). Exception = {0}", err.GetType());
                }
            }
        }

        public bool Start()
        {
            if (thrd != null)
                return false;

            try
            {
                stopper.Reset();

                // The field is assigned before the thread starts because thrdProc names the thread
                // through it.
                thrd = new Thread(thrdProc);
                thrd.Start();
            }
            catch (Exception err)
            {
                SystemLogger.Instance.LogInfo("In AmbientEventThread Start(). Exception = {0}", err.GetType());
                return false;
            }
            return true;
        }

        private void thrdProc()
        {
            thrd.Name = "Ambient Event Thread";

            try
            {
                // WaitOne(0) only tests the signal without blocking; the dequeue timeout is what
                // paces the loop when the queue is empty.
                while (!stopper.WaitOne(0))
                {
                    DeviceEvent evt;
                    // Wait for an event from Ambient.
                    if (Services.Events.TryDequeue(out evt, DiscoveryConfig.ShortInterval))
                    {
                        HandleEvent(evt);
                    }
                }
            }
            catch (Exception err)
            {
                SystemLogger.Instance.LogError("In AmbientEventThread. Exception = {0}", err.GetType());
            }

            // Clean up any remaining 
            lock (_ambientDevices)
            {
                // Runs whether the loop ended normally or by an exception, so probe tasks left
                // from a search are stopped either way.
                foreach (var ad in _ambientDevices)
                {
                    ad.StopWorker();
                }
                _ambientDevices.Clear();
            }
        }

        /// <summary>
        /// Types with no case, such as the two EEPROM events, fall through and are ignored. Any
        /// exception is logged and swallowed so one bad event does not end the loop.
        /// </summary>
        private void HandleEvent(DeviceEvent evt)
        {
            try
            {
                switch (evt.EventType)
                {
                    case AmbientEventType.AseventDeviceNotFound:
                        SystemLogger.Instance.LogInfo("Ambient Event; {0}; {1}", evt.EventType, evt.Device.SerialNumber);
                        ZalsavioAcqEApr.PassEvent(evt.Device.SourceId, ZalsavioEventType.Ent_PowerWarning, SeverityLevel.eCritical, string.Format("Ambient attitude display (ADC) {0} was not found. Data will be unavailable until acquisition is restarted.", evt.Device.SerialNumber), null);
                        break;

                    case AmbientEventType.AseventConnectionLost:
                        SystemLogger.Instance.LogInfo("Ambient Event; {0}; {1}", evt.EventType, evt.Device.SerialNumber);
                        // A lost connection raises two notifications: a critical status event and
                        // an error on the ADC-on event.
                        ZalsavioAcqEApr.PassEvent(evt.Device.SourceId, ZalsavioEventType.Ent_ADCStatus, SeverityLevel.eCritical, string.Format("Ambient attitude display (ADC) {0} connection was lost. Attempting to reconnect now.", evt.Device.SerialNumber), null);
                        ZalsavioAcqEApr.PassEvent(evt.Device.SourceId, ZalsavioEventType.Ent_ADCOn, SeverityLevel.eError, string.Format("Ambient attitude display (ADC) {0} connection was lost. Attempting to reconnect now.", evt.Device.SerialNumber), null);
                        break;

                    case AmbientEventType.AseventReconnectSuccessful:
                        SystemLogger.Instance.LogInfo("Ambient Event; {0}; {1}", evt.EventType, evt.Device.SerialNumber);
                        ZalsavioAcqEApr.PassEvent(evt.Device.SourceId, ZalsavioEventType.Ent_ADCReconnect, SeverityLevel.eCritical, string.Format("Successfully reconnected to Ambient attitude display (ADC) {0}.", evt.Device.SerialNumber), null);
                        break;

                    case AmbientEventType.AseventReconnectFailed:
                        // Unlike the other device cases, a failed reconnect is not written to the
                        // log.
                        ZalsavioAcqEApr.PassEvent(evt.Device.SourceId, ZalsavioEventType.Ent_ADCOn, SeverityLevel.eMinor, string.Format("Attempt to reconnect with Ambient attitude display (ADC) {0} failed. Attempting again now.", evt.Device.SerialNumber), null);
                        break;

                    case AmbientEventType.AseventSearchBegin:
                        ProcessSearchBegin();
                        break;

                    case AmbientEventType.AseventSearchComplete:
                        // Also reached for the event that ProcessSearchBegin enqueues, whose
                        // Device is null, so this case must not read evt.Device.
                        DeviceRegistry.SearchComplete.Set();
                        break;

                    case AmbientEventType.AseventDeviceFound:
                        DeviceRegistry.NotifySubscribers(evt.Device);
                        break;

                    case AmbientEventType.AseventInvalidEvent:
                        break;
                }
            }
            catch (Exception err)
            {
                SystemLogger.Instance.LogInfo("In AmbientEventThread. Exception = {0}", err.GetType());
            }
        }

        /// <summary>
        /// Runs on the monitor thread, so no other queued event is handled until the probes finish.
        /// Each refreshed device gets a ProbeTask that is started before it is added to the list.
        /// </summary>
        private void ProcessSearchBegin()
        {
            try
            {
                foreach (var newAmb in from newAmb in DeviceDiscovery.RefreshDevices()
                                       let ambientDevice = new ProbeTask(newAmb)
                                       select ambientDevice)
                {
                    newAmb.StartWorker();
                    lock (_ambientDevices)
                        _ambientDevices.Add(newAmb);
                }

                // A snapshot taken under the lock lets the parallel wait run without holding the
                // lock or iterating the live list.
                ProbeTask[] started;
                lock (_ambientDevices)
                    started = _ambientDevices.ToArray();

                // wait for all threads to stop.  No new ones allowed.
                System.Threading.Tasks.Parallel.ForEach(started, current =>
                {
                    // Each task gets up to FiveSecondInterval to signal completion; a timeout only
                    // logs a warning, and the task is stopped either way. The waits overlap rather
                    // than add up, so three silent devices need about one interval instead of
                    // three when the pool runs them together.
                    if (!current.Completion.WaitOne(DiscoveryConfig.FiveSecondInterval))
                        SystemLogger.Instance.LogWarning("In AmbientEventThread. Unable to initialize CCI internal thread.");

                    current.StopWorker();
                });
            }
            catch (Exception err)
            {
                SystemLogger.Instance.LogInfo("In AmbientEventThread. Exception = {0}", err.GetType());
            }

            // Cleared outside the try so a failed search still leaves the list empty for the next
            // one.
            lock (_ambientDevices)
                _ambientDevices.Clear();

            // Send this. It's okay if no devices are found.
            SearchComplete(AserrType.AserrNoError);
        }

        /// <summary>
        /// Posts onto the queue the monitor thread reads, so the completion is handled in a later
        /// loop pass rather than directly.
        /// </summary>
        private void SearchComplete(AserrType errCode)
        {
            DeviceEvent ambEvent = new DeviceEvent(DateTime.UtcNow, null, AmbientEventType.AseventSearchComplete, errCode);
            Services.Events.TryEnqueue(ambEvent);
        }

        /// <summary>
        /// Only the disposing path does work. Probe tasks are stopped before the thread, so the
        /// thread's own cleanup then finds the list empty.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_ambientDevices != null)
                {
                    lock (_ambientDevices)
                    {
                        foreach (var dev in _ambientDevices)
                        {
                            dev.StopWorker();
                        }
                        _ambientDevices.Clear();
                    }
                }
                if (thrd != null)
                    Stop();

            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
