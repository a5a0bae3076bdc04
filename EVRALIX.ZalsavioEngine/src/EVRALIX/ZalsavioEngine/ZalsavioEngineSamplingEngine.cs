using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Text;
using Acquisition;
using EVRALIX.Common.Zalsavio;

namespace EVRALIX.ZalsavioEngine
{
    /// <summary>
    /// The slimmed-down ZALSAVIO Engine containing only the sampling functionality.
    /// </summary>
    public class ZalsavioEngineSamplingEngine : IZalsavioEngineSampling, IDisposable
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Static, so every instance shares a single client handler; constructing a new engine
        /// replaces the handler for all of them, and Dispose clears it for all of them.
        /// </summary>
        private static event EventHandler<ZalsavioEngineEventArgs> eventPublisher;

        // This is lazily created on StartAll or Start.
        private ZalsavioSampler samplingEngine;

        /// <summary>
        /// Guards the creation and teardown of the sampling engine.
        /// </summary>
        private readonly object syncRootCounter = new object();

        // If we encounter severe enough events coming from FUs, we blacklist any errors that are reported following
        // (for instance, the stream ending unexpectedly because the source's power shut off for some reason - we don't
        // want that reported, because it could confuse the user into thinking there's some systemic problem).
        private readonly HardwareEventHistory hardwareEventHistory = new HardwareEventHistory();

        internal const int DefaultHistoryCapacity = 50;

        public ZalsavioEngineSamplingEngine(EventHandler<ZalsavioEngineEventArgs> eventHandler)
        {
            // Overwrites any handler registered by an earlier instance rather than adding to it.
            eventPublisher = eventHandler;
        }

        /// <summary>
        /// Start sampling for the given source.
        /// </summary>
        public bool Start(Guid zalsavioId, long sourceIndex, DateTime? startTime, DateTime? stopTime = null)
        {
            return Start(zalsavioId, new List<long> { sourceIndex }, startTime, stopTime);
        }

        /// <summary>
        /// Start sampling for the list of sources.
        /// </summary>
        public bool Start(Guid zalsavioId, IList<long> sources, DateTime? startTime, DateTime? stopTime = null)
        {
            // If there are configuration errors, don't start sampling.
            if (HaveConfigurationErrors())
            {
                log.ErrorFormat("Start: Source(s) could not be configured; aborting sampling.");
                return false;
            }

            // Print some debug info
            var sb = new StringBuilder(string.Format("Start: zalsavioId={0}: sources: [", zalsavioId));
            if (sources != null)
            {
                foreach (var source in sources)
                    sb.AppendFormat("{0}+", source);
            }
            else
                sb.Append("ALL");
            sb.AppendFormat("], startTime={0}, stopTime={1}", startTime, stopTime);
            log.DebugFormat(sb.ToString());

            // Create the sampling engine if it hasn't been created already.
            CreateSamplingEngine();

            // Start sampling
            var zalsavioUnit = ZalsavioUnitRegistry.Instance.FindById(zalsavioId);
            // An unknown unit throws only after the sampling engine may already have been created.
            if (zalsavioUnit == null)
                throw new NoNullAllowedException("Unknown zalsavioId");

            // Only this unit's sources are scanned and the result is logged; unlike StartAll, the
            // caller's startTime is passed through unchanged and is not pushed past this delay.
            int switchingDelay = 0;
            foreach (var keyValuePair in zalsavioUnit.ConfiguredDataSources)
            {
                if (keyValuePair.Value.Source.PreSampleSeconds > switchingDelay)
                    switchingDelay = keyValuePair.Value.Source.PreSampleSeconds;
            }
            log.InfoFormat("Make sure to add switchingDelay: {0}", switchingDelay);

            // A null list means every source on the unit; an empty list starts nothing but still
            // returns true.
            if (sources == null)
            {
                zalsavioUnit.StartSampling(null, startTime, stopTime);
            }
            else
            {
                foreach (var source in sources)
                    zalsavioUnit.StartSampling(source, startTime, stopTime);
            }

            return true;
        }

        /// <summary>
        /// Stop sampling for the given source.
        /// </summary>
        public void Stop(Guid zalsavioId, long sourceIndex, DateTime? stopTime)
        {
            Stop(zalsavioId, new List<long> { sourceIndex }, stopTime);
        }

        /// <summary>
        /// Stop sampling for the given sources.
        /// </summary>
        public void Stop(Guid zalsavioId, IList<long> sources, DateTime? stopTime)
        {
            var sb = new StringBuilder(string.Format("Stop: zalsavioId={0}: sources: [", zalsavioId));
            if (sources != null)
            {
                foreach (var source in sources)
                    sb.AppendFormat("{0}+", source);
            }
            else
                sb.Append("ALL");
            sb.AppendFormat("], stopTime={0}", stopTime);
            log.DebugFormat(sb.ToString());

            // Stopping while nothing is sampling is a no-op, so an unknown zalsavioId goes unnoticed
            // in that case.
            if (samplingEngine == null || !samplingEngine.IsSampling)
                return;

            var zalsavioUnit = ZalsavioUnitRegistry.Instance.FindById(zalsavioId);
            if (zalsavioUnit == null)
                throw new NoNullAllowedException("Unknown zalsavioId");

            // Null stops every source on the unit; the shared sampling engine itself is left
            // running.
            if (sources == null)
            {
                zalsavioUnit.StopSampling(null, stopTime);
            }
            else
            {
                foreach (var source in sources)
                    zalsavioUnit.StopSampling(source, stopTime);
            }
        }

        /// <summary>
        /// Start sampling from all instantiated sources. If any sources' configuration
        /// has errored, return false without sampling from any sources.
        /// 
        /// This method allows for a "pre-sample" time for FAHIs that need to switch power sources
        /// in order to begin sampling.
        /// </summary>
        public bool StartAll()
        {
            // If there are configuration errors, don't start sampling.
            if (HaveConfigurationErrors())
            {
                log.ErrorFormat("StartAll: Source(s) could not be configured; aborting sampling.");
                return false;
            }

            // If there are no "active" sources, don't start sampling.
            var anyConfiguredSources = ZalsavioUnitRegistry.Instance.GetUnits().Any(tZalsavioUnit => tZalsavioUnit.ConfiguredDataSources.Count > 0);
            if (!anyConfiguredSources)
            {
                log.ErrorFormat("StartAll: No active sources; wait until a source is assigned to the ZALSAVIOEngine.");
                return false;
            }

            // Create the sampling engine if it hasn't been created already.
            CreateSamplingEngine();

             // Calculate the sampling start time -- make sure that it eliminates microseconds.
             int switchingDelay = 0;
             foreach (ZalsavioUnit zalsavioUnit in ZalsavioUnitRegistry.Instance.GetUnits())
             {
                 foreach (KeyValuePair<long, ZalsavioUnitSource> keyValuePair in zalsavioUnit.ConfiguredDataSources)
                 {
                     int switchDelayInCurrentKeyValuePair = keyValuePair.Value.Source.PreSampleSeconds;
                     if (switchDelayInCurrentKeyValuePair > switchingDelay)
                         switchingDelay = switchDelayInCurrentKeyValuePair;
                 }
             }

             // The start is pushed past the longest PreSampleSeconds of any configured source on
             // any unit, plus one second. The extra second keeps the truncation below from landing
             // the start time before the pre-sample window has passed. Example: with delays of 2
             // and 5, now + 6 s is used.
             DateTime fourPointStartTime = DateTime.UtcNow.AddSeconds(switchingDelay + 1);
             // Truncates to a whole second; one second is 10,000,000 ticks. Example:
             // 12:00:05.7340000 becomes 12:00:05.0000000. Every unit receives this same value, so
             // all sources begin on one shared second boundary.
             fourPointStartTime = new DateTime(fourPointStartTime.Ticks - (fourPointStartTime.Ticks % TimeSpan.TicksPerSecond), fourPointStartTime.Kind);
             log.DebugFormat("StartAll: Calculated shared startTime={0}", fourPointStartTime.ToString("HH:mm:ss.FFFFFFF"));

            foreach (var zalsavioInfo in ZalsavioUnitRegistry.Instance.GetUnits())
            {
                zalsavioInfo.StartSampling(null, fourPointStartTime, null);
            }

            // If we made it here, we were able to start sampling; return true.
            return true;
        }

        /// <summary>
        /// Stop sampling for all devices.
        /// </summary>
        public void StopAll()
        {
            log.Debug("StopAll");

            lock (syncRootCounter)
            {
                // Repeated calls are harmless: once the engine is no longer sampling, nothing
                // below runs.
                if (samplingEngine == null || !samplingEngine.IsSampling)
                    return;

                // Events recorded during this run are dropped so they do not suppress errors
                // reported in the next run.
                hardwareEventHistory.ClearEvents();

                foreach (var zalsavioInfo in ZalsavioUnitRegistry.Instance.GetUnits())
                {
                    // Each unit is stopped before the engine is stopped and disposed. The disposed
                    // engine stays referenced and is replaced on the next start.
                    zalsavioInfo.StopSampling(null, DateTime.UtcNow);
                }

                samplingEngine.Stop();

                samplingEngine.Dispose();
            }

            log.Debug("StopAll: complete");
        }

        /// <summary>
        /// Called by the client to retrieve data after OnDataReady is signalled.
        /// Data objects derived from IAcqApplicationPacket include InstrumentData, Event, and ControlPort.
        /// </summary>
        public IList<IAcqApplicationPacket> GetData()
        {
            // Returns null rather than an empty list when no engine exists or it is not sampling;
            // the caller must check for null.
            return samplingEngine != null && samplingEngine.IsSampling ? samplingEngine.Dispatcher.TakeBatch() : null;
        }

        // Return true if any ZalsavioUnit has a populated ConfigurationErrors property; the
        // first such unit's errors are logged and published to the client.
        private bool HaveConfigurationErrors()
        {
            foreach (var zalsavioUnit in ZalsavioUnitRegistry.Instance.GetUnits())
            {
                // Stops at the first unit with errors, so errors on later units are neither logged
                // nor published in this call.
                if (zalsavioUnit.ConfigurationErrors.Count > 0)
                {
                    var message = string.Format("Configuration errors for ZALSAVIO Sampling {0} caused shutdown. Please contact Design Support.", zalsavioUnit.ZalsavioName);
                    var eventArgs = new ZalsavioEngineEventArgs(DateTime.UtcNow, ZalsavioEngineSeverity.Error, message, zalsavioUnit.ZalsavioId, null, null);
                    LogAndPublishEvent(eventArgs);

                    log.ErrorFormat(message);
                    foreach (var error in zalsavioUnit.ConfigurationErrors)
                        log.ErrorFormat("\t{0}", error);

                    return true;
                }
            }

            return false;
        }

        private void LogAndPublishEvent(ZalsavioEngineEventArgs args)
        {
            if (eventPublisher != null)
            {
                // Raises the client handler asynchronously, so a slow or throwing handler never
                // blocks the hardware thread that reported the event. EndAsyncEventInvoke must run
                // to complete the call.
                eventPublisher.BeginInvoke(this, args, EndAsyncEventInvoke, null);
            }
            else
                log.FatalFormat("Message event not passed to client: {0}", args);
        }

        // Convert the EVRALIX.Common.Zalsavio.SeverityLevel to the client's severity level.
        private static ZalsavioEngineSeverity ZalsavioSeverity(SeverityLevel zalsavioSeverity)
        {
            ZalsavioEngineSeverity feSeverity;
            switch (zalsavioSeverity)
            {
                case SeverityLevel.Debug:
                    feSeverity = ZalsavioEngineSeverity.Info;
                    break;
                case SeverityLevel.Info:
                    feSeverity = ZalsavioEngineSeverity.Info;
                    break;
                case SeverityLevel.Warning:
                    feSeverity = ZalsavioEngineSeverity.Warning;
                    break;
                case SeverityLevel.Error:
                    feSeverity = ZalsavioEngineSeverity.Error;
                    break;
                case SeverityLevel.Fatal:
                    feSeverity = ZalsavioEngineSeverity.Fatal;
                    break;
                // Any severity outside the known values maps to None instead of throwing.
                default:
                    log.ErrorFormat("ZalsavioSeverity: unknown severity {0}, setting to None", zalsavioSeverity);
                    feSeverity = ZalsavioEngineSeverity.None;
                    break;
            }             
            return feSeverity;
        }

        /// <summary>
        /// Make sure we have a sampling engine; call this when you're ready to start sampling. If it's
        /// already created and sampling is in progress, no-op.
        /// </summary>
        private void CreateSamplingEngine()
        {
            lock (syncRootCounter)
            {
                // An engine that exists but has stopped sampling is replaced with a new one.
                if (samplingEngine != null && samplingEngine.IsSampling)
                    return;

                // If there are no sources, it's a problem. (This can happen when one
                // device goes away, but there's a history hanging around from a previous
                // run.)
                if (!ZalsavioUnitRegistry.Instance.GetUnits().Any(tZalsavioUnit => tZalsavioUnit.ConfiguredDataSources.Count > 0))
                {
                    ZalsavioEngineException ex = new ZalsavioEngineException(new List<ZalsavioEngineEventArgs>()
                    {
                        new ZalsavioEngineEventArgs(DateTime.UtcNow, ZalsavioEngineSeverity.Error, Messages.NoSourcesFound, null, null, null)
                    });
                    log.Fatal(Messages.NoSourcesFound, ex);
                    throw ex;
                }

                // Clears the history from the previous run and reclaims the hardware before the
                // new sampler is created.
                hardwareEventHistory.ClearEvents();
                ZalsavioUnitRegistry.Instance.RegainAllHardware();
                samplingEngine = new ZalsavioSampler();
            }
        }

        private bool observer_PassEventThrough(ZalsavioEventArgs zalsavioEvent)
        {
            // Only Debug, Info and Warning messages can pass; Error and Fatal never do here, nor
            // does a message without an error code.
            var severityIsProblem = zalsavioEvent.EventAction == ZalsavioEventType.Message &&
                                    (zalsavioEvent.Severity == SeverityLevel.Debug ||
                                     zalsavioEvent.Severity == SeverityLevel.Info ||
                                     zalsavioEvent.Severity == SeverityLevel.Warning);

            // Only a message event of one of these severities that carries an error code passes through,
            // and only if that error code has not been blacklisted.
            return severityIsProblem && zalsavioEvent.EventInfo.ErrorCode.HasValue &&
                   !hardwareEventHistory.HasErrorCodeSet(zalsavioEvent.EventInfo.ErrorCode.Value);
        }

        private bool ShouldPublishEvent(ZalsavioEngineEventArgs args)
        {
            // If sampling has stopped, pass it through.
            if (samplingEngine == null || !samplingEngine.IsSampling)
                return true;

            // If it doesn't have an associated data source, it's probably a banner message of
            // some sort.
            if (!args.ZalsavioId.HasValue || !args.SourceId.HasValue)
                return true;

            // Get the ZalsavioUnit; there should always be one. If not, it's a problem, so throw.
            var zalsavioUnit = ZalsavioUnitRegistry.Instance.FindById(args.ZalsavioId.Value);
            if (zalsavioUnit == null)
            {
                var message = string.Format("Event {0} indicates unknown zalsavioId {1}", args, args.ZalsavioId);
                log.ErrorFormat(message);
                // Throws out of OnHardwareEvent for a unit id that is not registered.
                throw new ZalsavioEngineException(message);
            }

            // If it's not an active source, it's probably for a source that was disconnected while running.
            if (!zalsavioUnit.ConfiguredDataSources.ContainsKey(args.SourceId.Value))
            {
                var message = string.Format(
                    "Event {0} indicates unconfigured source -- ignoring; zalsavioId {1}, dataSource {2}", args, args.ZalsavioId, args.SourceId);
                log.ErrorFormat(message);
                // Drops events for sources that are not configured, such as a source removed while
                // running.
                return false;
            }

            // Otherwise, pass the event through!
            return true;
        }

        internal void OnHardwareEvent(ZalsavioEventArgs zalsavioEvent)
        {
            var zalsavioId = zalsavioEvent.EventInfo.ZalsavioId;
            var message = zalsavioEvent.EventInfo.Message ?? "";
            // An error code of zero is treated as no code and is not appended to the message.
            if (zalsavioEvent.EventInfo.ErrorCode.HasValue && zalsavioEvent.EventInfo.ErrorCode.Value != 0)
            {
                if (message.Length > 0)
                    message += Messages.ErrorCodeSeparator;
                message += zalsavioEvent.EventInfo.ErrorCode.Value;
            }

            var severity = ZalsavioSeverity(zalsavioEvent.Severity);

            // Translate a power mode change into the source's sampling state.
            ZalsavioEngineEventSourceStateContext context = null;
            var powerModeArg = zalsavioEvent.EventInfo.AuxArg as PowerModeAuxArg;
            if (powerModeArg != null)
            {
                context = new ZalsavioEngineEventSourceStateContext();
                switch (powerModeArg.CurrentPowerMode)
                {
                    case PowerMode.On:
                        context.SourceSamplingState = ZalsavioEngineEventSourceStateContext.SourceSamplingStateEnum.Sampling;
                        break;
                    case PowerMode.Disconnected:
                        context.SourceSamplingState = ZalsavioEngineEventSourceStateContext.SourceSamplingStateEnum.Disconnected;
                        break;
                    default:
                        context.SourceSamplingState = ZalsavioEngineEventSourceStateContext.SourceSamplingStateEnum.Idle;
                        break;
                }
            }

            // A disconnect event overrides any state derived from a power mode argument.
            if (zalsavioEvent.EventAction == ZalsavioEventType.Disconnected)
            {
                context = new ZalsavioEngineEventSourceStateContext
                {
                    SourceSamplingState = ZalsavioEngineEventSourceStateContext.SourceSamplingStateEnum.Disconnected
                };
            }

            var args = new ZalsavioEngineEventArgs(DateTime.UtcNow, severity, message, zalsavioId, zalsavioEvent.EventInfo.DataSourceId, context);

            // Debug-level events are only logged.
            if (zalsavioEvent.Severity == SeverityLevel.Debug)
            {
                log.InfoFormat("OnHardwareEvent: {0}", args);
                return;
            }

            if (ShouldPublishEvent(args))
                LogAndPublishEvent(args);
        }

        // Completes the asynchronous invocation of the client's event handler.
        internal static void EndAsyncEventInvoke(IAsyncResult result)
        {
            try
            {
                var handler = ((AsyncResult)result).AsyncDelegate as EventHandler<ZalsavioEngineEventArgs>;
                if (handler != null)
                {
                    // EndInvoke is called on the same delegate that began the call, even if the
                    // constructor has replaced the shared handler since BeginInvoke.
                    handler.EndInvoke(result);
                }
                else
                {
                    log.ErrorFormat(CultureInfo.InvariantCulture, "EndAsyncEventInvoke: event is null.");
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("EventPublishCompleted caught exception: {0}", e);
                // The exception is only logged, so it does not surface on the thread-pool thread
                // that ran the callback.
            }
        }

        internal static void RaiseGlobalEvent(ZalsavioEngineEventArgs args)
        {
            var handler = eventPublisher;
            if (handler != null)
            {
                // Uses the process-wide sampling instance as the sender instead of a particular
                // engine object.
                handler.BeginInvoke(ZalsavioEngine.SamplingInstance, args, EndAsyncEventInvoke, null);
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            log.DebugFormat(CultureInfo.InvariantCulture, "Disposing ...");

            // Clears the shared handler; from this point, events raised from any instance are
            // logged as not passed to the client.
            eventPublisher = null;
            if (samplingEngine != null)
            {
                samplingEngine.Dispose();
                samplingEngine = null;
            }
        }
        #endregion
    }

}
