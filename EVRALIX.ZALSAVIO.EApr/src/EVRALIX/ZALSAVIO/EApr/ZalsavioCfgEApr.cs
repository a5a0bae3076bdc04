/*
 * Adapts the EApr sources to the IZalsavioCfg host interface: Init starts the device registry
 * session and creates a SourcesManager, and Dispose stops all registry devices. Configuration
 * passes through that one manager: SetConfiguration loads and validates it from a stream,
 * GetConfiguration XML-serializes it, and Report transforms that serialized form into CSV output.
 * Methods that load, enumerate or validate lock on the manager so they do not interleave.
 * Configure and Diagnose check a cross-workstation mutex, then open dialogs that receive the
 * manager by reference. Init must run before any method that touches _sourcesManager.
 */
namespace EVRALIX.ZALSAVIO.EApr
{
    using EVRALIX.Common;
    using EVRALIX.Common.Zalsavio;
    using EVRALIX.Common.Logging;
    using Discovery;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Serialization;

    public sealed class ZalsavioCfgEApr : IZalsavioCfg, IDisposable
    {
        private SourcesManager _sourcesManager;
        private IFusion _fusion;

        public Guid ZalsavioId => DiscoveryConfig.ServiceId;

        public string ZalsavioName => DiscoveryConfig.ServiceName;

        public void Init()
        {
            SystemLogger.Instance.LogInfo("Initializing {0}...", ZalsavioName);
            DeviceRegistry.StartSession();
            try
            {
                this._sourcesManager = new SourcesManager();
                // LoadConfig is given null here rather than a stream; a failure is logged by
                // exception type only and Init still returns.
                this._sourcesManager.LoadConfig(null);
            }
            catch (Exception ex)
            {
                SystemLogger.Instance.LogInfo("Configuration of {0} is obtained with exception {1}.", ZalsavioName, ex.GetType());
            }
        }

        public IFusion Application
        {
            get { return this._fusion; }
            set
            {
                // The same reference is ignored, so signal types are pushed to the static
                // SourcesManager only when the application changes.
                if (_fusion == value)
                    return;

                _fusion = value;
                SourcesManager.SetSignalTypes(_fusion.SignalTypes);
            }
        }

        public void Dispose()
        {
            SystemLogger.Instance.LogInfo("Closing all resources of {0}...", ZalsavioName);
            // Counterpart of DeviceRegistry.StartSession in Init.
            DeviceRegistry.StopAll();
        }

        public void CloseConfiguration()
        {
            SystemLogger.Instance.LogInfo("{0} cleaning up...", ZalsavioName);
        }

        public void GetConfiguration(Stream configuration)
        {
            SystemLogger.Instance.LogInfo("GetConfiguration for {0}...", ZalsavioName);

            using (var stream = new MemoryStream())
            {
                using (var writer = new StreamWriter(stream))
                {
                    var serializer = new XmlSerializer(typeof(SourcesManager));
                    serializer.Serialize(writer, this._sourcesManager);

                    // Rewinding to 0 lets CopyTo send the whole serialized document to the
                    // caller's stream, which is written from its own position and is not closed
                    // here; disposing the writer closes only the memory stream.
                    stream.Position = 0;
                    stream.CopyTo(configuration);
                    stream.Flush();
                }
            }
        }

        public bool Report(Stream report, ReportType type)
        {
            SystemLogger.Instance.LogInfo("Report for {0} of type {1}...", this.ZalsavioName, type);

            // Despite its name, this stream receives the current configuration as XML and is the
            // input to both transforms.
            var emptyStream = new MemoryStream();
            this.GetConfiguration(emptyStream);

            try
            {
                switch (type)
                {
                    // Log file reports write nothing and still return true.
                    case ReportType.ReportLogFile:
                        break;

                    case ReportType.ReportDataFiles:
                    {
                        var reportBuilder = new XmlTransformer("CSV");
                        reportBuilder.ApplyTransform(emptyStream, report);
                        break;
                    }

                    case ReportType.ReportMessageLibraryFiles:
                    {
                        var reportBuilder = new XmlTransformer("ML_CSV");
                        reportBuilder.ApplyTransform(emptyStream, report);
                        break;
                    }
                    // Unknown types and exceptions thrown by a transform both return false.
                    default:
                        SystemLogger.Instance.LogInfo("Report of type {1} is unknown in {0}.", this.ZalsavioName, type);
                        return false;
                }
            }
            catch (Exception ex)
            {
                SystemLogger.Instance.LogInfo("Report for {0} of type {1} is obtained with exception {2}.", ZalsavioName, type, ex.GetType());
                return false;
            }

            return true;
        }

        public void Diagnose()
        {
            // A null mutex is treated as the tool running on another workstation; a lock that is
            // obtained is released at once, so it is only a check and is not held while the window
            // is open.
            var mutex = GlobalMutexLock.GetLock(DiscoveryConfig.ServiceHost);

            if (mutex == null)
            {
                SystemLogger.Instance.LogInfo("EAprDiag is running for {0} on another workstation.", ZalsavioName);
                return;
            }

            GlobalMutexLock.ReleaseLock(mutex);

            // The snapshot copies the list of sources, so the finally block can discard sources
            // the window adds or removes, even if ShowDialog throws.
            var tempSources = this._sourcesManager.Sources.ToList();

            var window = new DiagnosticsWindow(ref this._sourcesManager);

            try
            {
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                SystemLogger.Instance.LogError(string.Format("EAprDiag for {0} has thrown an exception: {1}.", ZalsavioName, ex));
                throw;
            }
            finally
            {
                window.Close();

                //Restore sources to pre EAprDiag state.
                this._sourcesManager.Sources.Clear();

                foreach (var source in tempSources)
                {
                    this._sourcesManager.Sources.Add(source);
                }
            }
        }

        private void HandleException(List<ZalsavioEvent> generatedEvents, Exception ex)
        {
            SystemLogger.Instance.LogError("SetConfiguration for {0} has thrown an exception: {1}", ZalsavioName, ex);

            // The exception message becomes a ZalsavioEvent, so SetConfiguration reports a load
            // failure to its caller instead of throwing.
            generatedEvents.Add(new ZalsavioEvent(ZalsavioId, ZalsavioName, ex.Message));
        }

        public IList<ZalsavioEvent> SetConfiguration(Stream configuration, bool hasHwControl)
        {
            SystemLogger.Instance.LogInfo("SetConfiguration for {0}...", ZalsavioName);

            var generatedEvents = new List<ZalsavioEvent>();
            try
            {
                // Locking the manager keeps EnumerateDataSources and ValidateConfiguration from
                // seeing a half-loaded configuration.
                lock (this._sourcesManager)
                {
                    this._sourcesManager.LoadConfig(configuration);
                    var validationEvents = _sourcesManager.ValidateConfiguration();

                    if (validationEvents != null)
                        generatedEvents.AddRange(validationEvents);
                }
            }
            catch (Exception ex)
            {
                this.HandleException(generatedEvents, ex);
            }

            // An empty result is returned as null, so callers get null when loading and validation
            // produced no events.
            return generatedEvents.Count > 0 ? generatedEvents : null;
        }

        public IList<ZalsavioDataSource> EnumerateDataSources(ChannelsToBeReturnedType channelsToBeReturned)
        {
            SystemLogger.Instance.LogInfo("EnumerateDataSources for {0}...", ZalsavioName);

            try
            {
                lock (this._sourcesManager)
                {
                    return this._sourcesManager.EnumerateDataSources();
                }
            }
            catch (Exception ex)
            {
                SystemLogger.Instance.LogInfo("EnumerateDataSources for {0} is obtained with exception {1}.", ZalsavioName, ex.GetType());
                // Failures give an empty list rather than null or an exception.
                return new List<ZalsavioDataSource>();
            }
        }

        public bool Configure(long? dataSourceId, bool browseOnly = false)
        {
            SystemLogger.Instance.LogInfo("Configure for {0}...", ZalsavioName);

            var mutex = GlobalMutexLock.GetLock(DiscoveryConfig.ServiceHost);

            if (mutex == null)
            {
                SystemLogger.Instance.LogInfo("EApr is running for {0} on another workstation.", ZalsavioName);
                return false;
            }

            GlobalMutexLock.ReleaseLock(mutex);

            var window = new EAprConfiguration(ref this._sourcesManager);

            try
            {
                var result = window.ShowDialog();

                // A dialog closed without a result counts as false.
                if (result.HasValue)
                    return result.Value;

                return false;
            }
            catch (Exception ex)
            {
                SystemLogger.Instance.LogError("Exception {1} for {0}.", ZalsavioName, ex);
                throw;
            }
            finally
            {
                window.Close();
            }
        }

        /// <summary>
        /// Only logs; the settings are not applied.
        /// </summary>
        public void SetChannelSettings(long dataSourceId, IForcibleChannelSettings channelSettings)
        {
            SystemLogger.Instance.LogInfo("SetChannelSettings for {0}...", ZalsavioName);
        }

        public IList<ZalsavioEvent> ValidateConfiguration()
        {
            SystemLogger.Instance.LogInfo("ValidateConfiguration for {0}...", ZalsavioName);

            // Uses the same lock as SetConfiguration so validation runs against a fully loaded
            // configuration.
            lock (this._sourcesManager)
            {
                return _sourcesManager.ValidateConfiguration();
            }
        }
    }
}
