using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Acquisition;
using EVRALIX.Common.Zalsavio;
using log4net;

namespace EVRALIX.ZalsavioEngine
{
    /// <summary>
    /// This is a basic abstraction of Zalsavio Unit. 
    /// </summary>
    public class ZalsavioUnit : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// This is a reference to the Zalsavio Driver instance managed by the <see cref="ZalsavioUnit"/> to handle <see cref="ZalsavioConfig"/> data.
        /// </summary>
        private IZalsavioCfg _zalsavioCfg;

        /// <summary>
        /// This is a reference to the Zalsavio Driver instance managed by the <see cref="ZalsavioUnit"/> to handle <see cref="ZalsavioSourcePacket"/> data.
        /// </summary>
        private IZalsavioAcq _zalsavioAcq;

        /// <summary>
        /// This property is a reference to the signaling event to handle data ready event processing from the driver.
        /// </summary>
        public ManualResetEvent DataEvent { get { return _dataEvent; } }

        /// <summary>
        /// The identifier of the Zalsavio reported by the configuration driver.
        /// </summary>
        public Guid ZalsavioId { get { return _zalsavioCfg.ZalsavioId; } }

        /// <summary>
        /// The name of the Zalsavio reported by the configuration driver.
        /// </summary>
        public string ZalsavioName { get { return _zalsavioCfg.ZalsavioName; } }

        /// <summary>
        /// This object stores a collection of driver <see cref="ZalsavioEvent"/> events generated during calls to SetConfiguration.
        /// </summary>
        private readonly List<ZalsavioEvent> _configurationErrors = new List<ZalsavioEvent>();

        /// <summary>
        /// This is a readonly reference to the signaling event managed by the <see cref="ZalsavioUnit"/> to handle <see cref="ZalsavioSourcePacket"/> data.
        /// </summary>
        private readonly ManualResetEvent _dataEvent = new ManualResetEvent(false);

        /// <summary>
        /// This provides a dictionary of the ZalsavioUnit sources that are being managed.
        /// </summary>
        private readonly Dictionary<long, ZalsavioUnitSource> _currentSrcs = new Dictionary<long, ZalsavioUnitSource>();

        /// <summary>
        /// A collection of NaN packets used when a clock tick is missed (or we get a zero timestamp) 
        /// while processing. We have to generate "empty/NaN" samples for missing data points so that our 
        /// clocking stays in sync.
        /// </summary>
        private readonly Dictionary<long, SourcePacketPair> _nanPackets = new Dictionary<long, SourcePacketPair>();

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="cfg">A driver object that handles <see cref="ZalsavioConfig"/> data.</param>
        /// <param name="acq">A driver object that handles <see cref="ZalsavioSourcePacket"/> data.</param>
        /// <exception cref="ZalsavioEngineException">If the underlying driver reports any type of error.</exception>
        public ZalsavioUnit(IZalsavioCfg cfg, IZalsavioAcq acq)
        {
            try
            {
                Log.DebugFormat("{0}: Construct ZalsavioUnit", cfg.ZalsavioName);

                // Both drivers are stored before Init so that OnZalsavioEvent, passed as the callback,
                // can use ZalsavioId and ZalsavioName if the driver raises an event during Init.
                _zalsavioCfg = cfg;
                _zalsavioCfg.Application = ZalsavioEngine.FusionInstance;
                _zalsavioAcq = acq;
                _zalsavioAcq.Application = ZalsavioEngine.FusionInstance;

                // Now attach the data event and initialize the acq driver.
                _zalsavioAcq.Init(_dataEvent, OnZalsavioEvent);

                // The configuration driver is initialized after the acquisition driver; the source
                // map stays empty until a configuration is read or applied.
                _zalsavioCfg.Init();
            }
            catch (ZalsavioException e)
            {
                // Driver exceptions are turned into ZalsavioEngineException; other exceptions are
                // logged and rethrown unchanged. Every public method follows this pattern.
                throw ConvertException(e);
            }
            catch (Exception e)
            {
                Log.Error(e);
                throw;
            }
        }

        /// <summary>
        /// This method releases all resources used by this unit (including events produced). 
        /// </summary>
        /// <param name="disposing">If true, all resources should be disposed from the partent object.</param>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                // Only managed disposal does work; there is no finalizer path.
                if (!disposing)
                    return;

                Log.DebugFormat("{0}: Releasing resources.", _zalsavioCfg.ZalsavioName);

                ((IDisposable)_zalsavioAcq).Dispose();

                ((IDisposable)_zalsavioCfg).Dispose();

                // The data event is closed after both drivers are disposed, so the acquisition
                // driver cannot signal a closed handle while it shuts down.
                _dataEvent.Close();

                // Nulling the drivers makes any later call on this unit throw
                // NullReferenceException, which the catch logs and rethrows.
                _zalsavioAcq = null;
                _zalsavioCfg = null;
            }
            catch (ZalsavioException e)
            {
                throw ConvertException(e);
            }
            catch (Exception e)
            {
                Log.Error(e);
                throw;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #region Public API

        /// <summary>
        /// This methods launches the associated Zalsavio configuration utility to edit the current configuration.
        /// </summary>
        /// <param name="dataSourceId">Optionally, a Zalsavio data source identifier. If supplied, only this data source and its associated channels will be available for configuration.</param>
        /// <param name="browseOnly">Return read/write or read-only configuration information.</param>
        /// <returns>A flag indicating whether or not a new configuration was selected.</returns>
        /// <exception cref="ZalsavioEngineException">If the underlying driver reports any type of error.</exception>
        public bool Configure(long? dataSourceId, bool browseOnly = false)
        {
            try
            {
                bool result = _zalsavioCfg.Configure(dataSourceId, browseOnly);

                if (result)
                {
                    // 1. Get the current configuration
                    using (var cfg = new MemoryStream())
                    {
                        // GetConfiguration also reloads the source map, which SetConfiguration
                        // below rebuilds again on success.
                        GetConfiguration(cfg); 

                        // 2. Set the configuration (including any HW controls for sampling).
                        SetConfiguration(cfg, hasHwControl : true);
                    }
                }

                return result;
            }
            catch (ZalsavioException e)
            {
                throw ConvertException(e);
            }
            catch (Exception e)
            {
                Log.Error(e);
                throw;
            }
        }

        /// <summary>
        /// This methods launches the associated Zalsavio report utility.
        /// </summary>
        /// <param name="report">The stream to write the information to.</param>
        /// <param name="type">The type of report to generate.</param>
        /// <returns>The result reported by the configuration driver.</returns>
        /// <exception cref="ZalsavioEngineException">If the underlying driver reports any type of error.</exception>
        public bool Report(Stream report, ReportType type)
        {
            try
            {
                return _zalsavioCfg.Report(report, type);
            }
            catch (ZalsavioException e)
            {
                throw ConvertException(e);
            }
            catch (Exception e)
            {
                Log.Error(e);
                throw;
            }
        }

        /// <summary>
        /// This method launches the optional diagnostic utility for this zalsavio.
        /// </summary>
        /// <exception cref="ZalsavioEngineException">If the underlying driver reports any type of error.</exception>
        public void Diagnose()
        {
            try
            {
                _zalsavioCfg.Diagnose();
            }
            catch (ZalsavioException e)
            {
                throw ConvertException(e);
            }
            catch (Exception e)
            {
                Log.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Get the zalsavio configuration.
        /// </summary>
        /// <param name="configuration">The stream to write the information to.</param>
        /// <exception cref="ZalsavioEngineException">If the underlying driver reports any type of error.</exception>
        public void GetConfiguration(Stream configuration)
        {
            try
            {
                _zalsavioCfg.GetConfiguration(configuration);

                LoadInternalState();
            }
            catch (ZalsavioException e)
            {
                throw ConvertException(e);
            }
            catch (Exception e)
            {
                Log.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Close any open configuration.
        /// </summary>
        /// <exception cref="ZalsavioEngineException">If the underlying driver reports any type of error.</exception>
        public void CloseConfiguration()
        {
            try
            {
                _zalsavioCfg.CloseConfiguration();

                LoadInternalState();
            }
            catch (ZalsavioException e)
            {
                throw ConvertException(e);
            }
            catch (Exception e)
            {
                Log.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Validate the loaded configuration. If a configuration is not active, this operation will return without an exception.
        /// </summary>
        /// <exception cref="ZalsavioEngineException">If the underlying driver reports any type of error.</exception>
        public void ValidateConfiguration()
        {
            try
            {
                IList<ZalsavioEvent> result = _zalsavioCfg.ValidateConfiguration();

                // A null result means there is nothing to validate, and an empty list means no
                // problems were found. Any non-empty list ends in the exception below.
                if (result == null || result.Count == 0)
                    return;

                // Must convert a EVRALIX.Common.Zalsavio.ZalsavioEvent collection to a Zalsavio.ZalsavioEngineEventArgs collection. 
                var eventArgs = new List<ZalsavioEngineEventArgs>();
                foreach (var eventInfo in result)
                {
                    int? dataSrcId = null;

                    if (eventInfo.DataSourceId.HasValue)
                        dataSrcId = (int)eventInfo.DataSourceId.Value;

					ZalsavioEngineEventSourceStateContext context = ExtractSrcStates(eventInfo);

                    // Every validation event is reported as Error whatever its original severity.
                    eventArgs.Add(new ZalsavioEngineEventArgs(DateTime.UtcNow, 
														  ZalsavioEngineSeverity.Error, 
														  eventInfo.Message, 
					                                      ZalsavioId, 
														  dataSrcId, 
														  context));
                }

                // Throw an exception containing the event arguments so that the caller can handle appropriately.
                throw new ZalsavioEngineException(eventArgs);
            }
            catch (ZalsavioException e)
            {
                throw ConvertException(e);
            }
            catch (Exception e)
            {
                Log.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Release any hardware controls obtained during call to <see cref="ZalsavioUnit.SetConfiguration"/> for all data sources. This operation is intended to be 
        /// used to allow for hardware reconfiguration when applicatiable.
        /// </summary>
        /// <exception cref="ZalsavioEngineException">If the underlying driver reports any type of error.</exception>
        public void ReleaseHwControl()
        {
            try
            {
                _zalsavioAcq.ReleaseHwControl();
            }
            catch (ZalsavioException e)
            {
                throw ConvertException(e);
            }
            catch (Exception e)
            {
                Log.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Attempt to regain control over any hardware previously configured by the call to <see cref="ZalsavioUnit.SetConfiguration"/>. This operation is intended to be used by 
        /// the Engine after hardware reconfiguration has occured.
        /// </summary>
        /// <param name="changed">A flag to specify that the Zalsavio should treat regained control as if the underlying hardware has changed.</param>
        /// <exception cref="ZalsavioEngineException">If the underlying driver reports any type of error.</exception>
        public void RegainHwControl(bool changed)
        {
            try
            {
                _zalsavioAcq.RegainHwControl(changed);
            }
            catch (ZalsavioException e)
            {
                throw ConvertException(e);
            }
            catch (Exception e)
            {
                Log.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Apply a configuration to the configuration driver and then to the acquisition driver.
        /// </summary>
        /// <param name="configuration">The configuration to apply, or null to use the active configuration.</param>
        /// <param name="hasHwControl">Whether hardware control for sampling should be taken.</param>
        /// <returns>True if both drivers accepted the configuration.</returns>
        /// <exception cref="ZalsavioEngineException">If the underlying driver reports any type of error.</exception>
        public bool SetConfiguration(Stream configuration, bool hasHwControl)
        {
            try
            {
                Log.Debug("Clearing errors in the unit.");

                _configurationErrors.Clear();

                if (configuration == null)
                    Log.Debug("No configuration passed, using the active configuration.");

                // The stream is rewound because a caller may pass one that was just written, as
                // Configure does, and reading would start at the end.
                configuration?.Seek(0, SeekOrigin.Begin);

                // A null stream is passed on as is; the driver then applies its active
                // configuration.
                IList<ZalsavioEvent> eventList = _zalsavioCfg.SetConfiguration(configuration, hasHwControl);

                if (eventList != null && eventList.Count > 0)
                {
                    _configurationErrors.AddRange(eventList);

                    // Logging for the IIS/Service log files. 
                    Log.Error("Failed to set the acquisition configuration.");

                    foreach (var e in eventList)
                        Log.ErrorFormat("Details: {0}", e);

                    // On failure LoadInternalState is skipped, so the earlier source map stays in
                    // place, and the recorded errors block StartSampling until a later successful
                    // apply clears them.
                    return false;
                }

                // The SetConfiguration would provide this information in the zalsavio data mode pattern.
                using (var nonDataSourceSpecificConfig = new MemoryStream())
                {
                    // The acquisition driver is configured from what the configuration driver now
                    // holds, not from the caller's stream, so both drivers end on the same
                    // configuration.
                    _zalsavioCfg.GetConfiguration(nonDataSourceSpecificConfig);
                    nonDataSourceSpecificConfig.Seek(0, SeekOrigin.Begin);

                    eventList = _zalsavioAcq.SetConfiguration(nonDataSourceSpecificConfig);

                    if (eventList != null && eventList.Count > 0)
                    {
                        _configurationErrors.AddRange(eventList);

                        // Logging for the IIS/Service log files. 
                        Log.Error("Failed to set the acquisition configuration.");

                        foreach (var e in eventList)
                            Log.ErrorFormat("Details: {0}", e);

                        return false;
                    }
                }

                LoadInternalState();

                return true;
            }
            catch (ZalsavioException e)
            {
                throw ConvertException(e);
            }
            catch (Exception e)
            {
                Log.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Ask the driver to update their acq configuration based on the cfg configuration.
        /// </summary>
        public void UpdateAcqConfiguration()
        {
            // Errors are cleared before the try block, so a driver exception still leaves the list
            // empty. Failures here are only recorded and logged; no result is returned.
            _configurationErrors.Clear();

            try
            {
                // The SetConfiguration would provide this information in the zalsavio data mode pattern.
                using (var nonDataSourceSpecificConfig = new MemoryStream())
                {
                    _zalsavioCfg.GetConfiguration(nonDataSourceSpecificConfig);
                    nonDataSourceSpecificConfig.Seek(0, SeekOrigin.Begin);

                    IList<ZalsavioEvent> eventList = _zalsavioAcq.SetConfiguration(nonDataSourceSpecificConfig);

                    if (eventList != null && eventList.Count > 0)
                    {
                        _configurationErrors.AddRange(eventList);

                        // Logging for the IIS/Service log files. 
                        Log.Error("Failed to set the acquisition configuration.");

                        foreach (var e in eventList)
                            Log.ErrorFormat("Details: {0}", e);
                    }
                }
            }
            catch (ZalsavioException e)
            {
                throw ConvertException(e);
            }
            catch (Exception e)
            {
                Log.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for a source that was not loaded by the last
        /// LoadInternalState.
        /// </summary>
        public ZalsavioSourcePacket GetNaNPacket(long sourceId, DateTime timestamp)
        {
            // Given the timestamp, we need to grab the correct NaN ZalsavioSourcePacket for the source. 
            // Timestamps with a millisecond part use the dense packet, whole seconds use the sparse packet. 

            DataPacket packet = timestamp.Millisecond != 0 ? 
                _nanPackets[sourceId].DensePacket.ZalsavioDataPacket.ShallowClone() : 
                _nanPackets[sourceId].SparsePacket.ZalsavioDataPacket.ShallowClone();

            // The packet is a shallow clone, so only the timestamp is set per call; the channel
            // packets and their NaN arrays stay shared with the master copy and must not be
            // written to.
            packet.Timestamp = timestamp;

            return new ZalsavioSourcePacket(ZalsavioId, packet);
        }

        /// <summary>
        /// Attempt to collect rejected driver events during SetConfiguration.
        /// </summary>
        public IList<ZalsavioEvent> ConfigurationErrors
        {
            get { return _configurationErrors; }
        }

        /// <summary>
        /// Provides a dictionary containing information about the configured data sources.
        /// </summary>
        public Dictionary<long, ZalsavioUnitSource> ConfiguredDataSources { get { return _currentSrcs; } }

        public List<long> ConnectedDataSources 
        {
            get 
            {
                // A source is Connected only after a Connected or SamplingSuccess event for its
                // id; all other source events set it to Disconnected.
                return _currentSrcs.Where(kvp => kvp.Value.Status == ZalsavioUnitSourceStatus.Connected)
                                   .Select(kvp => kvp.Key).ToList();
            }
        }

        /// <summary>
        /// This method returns a list of the current active data source keys stored in the dictionary.
        /// </summary>
        /// <param name="dt">The date/time to use when testing for an active source.</param>
        /// <returns>A list of Data Source ID's that are active at the moment in time.</returns>
        public List<long> ActiveDataSources(DateTime dt)
        {
            // The result depends on the window set by Start or StopSampling; after a reload every
            // source is inactive.
            return _currentSrcs.Where(kvp => kvp.Value.IsActiveAt(dt))
                               .Select(kvp => kvp.Key)
                               .ToList();
        }

        /// <summary>
        /// This method tells the ZALSAVIO unit to acquire Zalsavio Source Packets. 
        /// </summary>
        /// <param name="dataSourceId">Optionally, the ID of a valid data source.</param>
        /// <param name="startTime">Optionally, the UTC start time (with resolution to seconds) that the source was scheduled to be active, if nothing is supplied the unit will start acquisition immediately.</param>
        /// <param name="stopTime">Optionally, the UTC stop time (with resolution to seconds) that the source was scheduled to stop being active.</param>
        /// <exception cref="ZalsavioEngineException">If the underlying driver reports any type of error.</exception>
        public void StartSampling(long? dataSourceId = null, DateTime? startTime = null, DateTime? stopTime = null)
        {
            try
            {
                // Any recorded configuration error makes this a silent no-op for all sources apart
                // from the log entry; no exception reaches the caller.
                if (_configurationErrors.Count > 0)
                {
                    Log.ErrorFormat("The ZalsavioUnit '{0}' could not be configured successfully, it cannot sample data source(s).", ZalsavioName);
                    return;
                }

                if (dataSourceId != null) 
                {
                    if (!ConfiguredDataSources.ContainsKey(dataSourceId.Value))
                    {
                        Log.ErrorFormat("No zalsavio unit with the id '{0}' was found, unable to start sampling.", dataSourceId.Value);
                        return;
                    }

                    StartSamplingInternal(_currentSrcs[dataSourceId.Value], startTime, stopTime);
                }
                else
                {
                    // Every configured source is started with the same start and stop times.
                    foreach (var kvp in ConfiguredDataSources)
                        StartSamplingInternal(kvp.Value, startTime, stopTime);
                }
            }
            catch (ZalsavioException e)
            {
                throw ConvertException(e);
            }
            catch (Exception e)
            {
                Log.Error(e);
                throw;
            }
        }

        /// <summary>
        /// This method tells the ZALSAVIO unit to stop acquiring Zalsavio Source Packets. 
        /// </summary>
        /// <param name="dataSourceId">Optionally, the ID of a valid data source.</param>
        /// <param name="stopTime">Optionally, the UTC time (with resolution to seconds) to stop acquiring, if nothing is supplied the unit will stop sampling immediately.</param>
        /// <exception cref="ZalsavioEngineException">If the underlying driver reports any type of error.</exception>
        public void StopSampling(long? dataSourceId = null, DateTime? stopTime = null)
        {
            try
            {
                if (dataSourceId != null)
                {
                    if (!ConfiguredDataSources.ContainsKey(dataSourceId.Value))
                    {
                        Log.ErrorFormat("No zalsavio unit with the id '{0}' was found, unable to stop sampling.", dataSourceId.Value);
                        return;
                    }

                    // Unlike StartSampling, stopping ignores recorded configuration errors.
                    StopSamplingInternal(_currentSrcs[dataSourceId.Value], stopTime);
                }
                else
                {
                    foreach (var kvp in _currentSrcs)
                        StopSamplingInternal(kvp.Value, stopTime);
                }
            }
            catch (ZalsavioException e)
            {
                throw ConvertException(e);
            }
            catch (Exception e)
            {
                Log.Error(e);
                throw;
            }
        }

        private void StartSamplingInternal(ZalsavioUnitSource source, DateTime? startTime, DateTime? stopTime)
        {
            if (_configurationErrors.Count > 0)
            {
                Log.ErrorFormat("The ZalsavioUnit '{0}' could not be configured successfully, it cannot sample data source(s).", ZalsavioName);
                return;
            }

            // Truncate when we get seconds only...
            if (startTime != null)
                startTime = new DateTime(startTime.Value.Ticks - (startTime.Value.Ticks % TimeSpan.TicksPerSecond), startTime.Value.Kind);

            if (stopTime != null) 
                stopTime = new DateTime(stopTime.Value.Ticks - (stopTime.Value.Ticks % TimeSpan.TicksPerSecond), stopTime.Value.Kind);

            // If we don't pass in a start time, start on the next whole second after the pre-sample wait. 
            if (startTime != null)
                source.ActiveStartTime = startTime.Value;
            else
            {
                // With no start time the window begins on the next whole second after the
                // pre-sample wait: at 12:00:05.400 with PreSampleSeconds 3 the start is 12:00:09.
                // A zero or negative wait still adds one second.
                var now = DateTime.UtcNow;
                // Rebuilding from the parts drops the sub-second part, but the result has Kind
                // Unspecified, not Utc.
                var currentTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                var wait        = source.Source.PreSampleSeconds > 0 ? source.Source.PreSampleSeconds : 0;
                    
                source.ActiveStartTime = currentTime.AddSeconds(wait + 1);
            }

            // A missing stop time means the source stays active with no end; DateTime.MaxValue is
            // the open-ended marker.
            source.ActiveStopTime = (stopTime != null) ? (DateTime)stopTime : DateTime.MaxValue;

            Log.DebugFormat("{0}:{1}: Sampling from: {2} to {3}", this.ZalsavioName, source.Source.Label, "NOW",
                            startTime != null ? startTime.Value.ToString("u") : "",
                            stopTime != null ? stopTime.Value.ToString("u") : "");

            // The driver receives the truncated times, or null when none were given; the
            // engine-side window above may then hold a computed start that the driver never sees.
            _zalsavioAcq.SetSampling(source.Source.Id, PowerMode.Sampling, startTime, stopTime);
        }

        private void StopSamplingInternal(ZalsavioUnitSource source, DateTime? stopTime)
        {
            DateTime stop = stopTime ?? DateTime.UtcNow;

            // Truncate when we get seconds only...
            stop = new DateTime(stop.Ticks - (stop.Ticks % TimeSpan.TicksPerSecond), stop.Kind);

            // With no stop time the window closes at the current whole second. An explicit stop
            // time keeps the window open until that second.
            source.ActiveStopTime = stop;

            Log.DebugFormat("{0}:{1}: Sampling from: {2} to {3}", this.ZalsavioName, source.Source.Label, "TIME", stop.ToString("u"));

            // The driver is put into Idle at the truncated stop, which is the current second when
            // none was given.
            _zalsavioAcq.SetSampling(source.Source.Id, PowerMode.Idle, stop, null);
        }

        /// <summary>
        /// Waiting for the data event has been a bottleneck for processing samples. This method allows the ZalsavioEngine or caller to read packets from 
        /// the driver queue until the queue is empty (or no data is available from the driver). This method is being used by the ZalsavioEngine to
        /// drain the queue so the CPU can perform the integrity checks on the packets considering timestamps and the current Zalsavio unit active 
        /// data sources.
        /// </summary>
        /// <param name="dataPacket">The packet from the driver</param>
        /// <exception cref="ZalsavioEngineException">If the underlying driver reports any type of error.</exception>
        public void ReadDataPacket(out DataPacket dataPacket)
        {
            try
            {
                _zalsavioAcq.ReadDataPacket(out dataPacket);
            }
            catch (ZalsavioException e)
            {
                throw ConvertException(e);
            }
            catch (Exception e)
            {
                Log.Error(e);
                throw;
            }
        }
        #endregion Public API

        #region Private API
        
        /// <summary>
        /// This method causes the unit to completely drain its Zalsavio driver data queue.
        /// </summary>
        public void DrainDataQueue()
        {
            try
            {
                DataPacket packet;

                // Reads until the driver returns a null packet; packets read here are discarded.
                do
                {
                    _zalsavioAcq.ReadDataPacket(out packet);
                } while (packet != null);
            }
            catch (ZalsavioException e)
            {
                throw ConvertException(e);
            }
            catch (Exception e)
            {
                Log.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Rebuild the configured data sources and their NaN packets from the configuration driver.
        /// </summary>
        /// <exception cref="ZalsavioEngineException"/>
        private void LoadInternalState()
        {
            // Both maps are rebuilt from scratch, so every source's status and sampling window
            // reset to their defaults on each configuration read or apply.
            _currentSrcs.Clear();

            _nanPackets.Clear();

            // For each source configured create a ZalsavioUnitSource that contains the state of the active window.

            foreach (var source in _zalsavioCfg.EnumerateDataSources(default(ChannelsToBeReturnedType)))
            {
                // A new source starts with both window ends at MaxValue, so it is not active until
                // StartSampling sets a window.
                _currentSrcs.Add(source.Id, new ZalsavioUnitSource(source, DateTime.MaxValue, DateTime.MaxValue));

                // To handle missing samples at higher data rates, we need to maintain a list of 
                // handy "NaN" samples for each data source. These samples should be cloned from a master instance.

                GenerateNaNSamples(source);
            }
        }

        /// <summary>
        /// This method generates the NaN samples within our <see cref="_nanPackets"/> object. There will be 2 samples for each data source. The sparse
        /// one holds every channel, while the dense one holds only the channels faster than 1Hz.
        /// 
        /// During real-time processing the dense one will be used to fill missing samples at timestamps with a millisecond part.
        /// </summary>
        /// <param name="dataSource">The data source to generate the samples for.</param>
        private void GenerateNaNSamples(ZalsavioDataSource dataSource)
        {
            // All channels.
            var hz1 = new DataPacket()
            {
                Timestamp = DateTime.MinValue, 
                DataSourceId = dataSource.Id
            };

            // Channels faster than 1Hz only.
            var cursor = new DataPacket()
            {
                Timestamp = DateTime.MinValue,
                DataSourceId = dataSource.Id
            };

            foreach (var channel in dataSource.Channels)
            {
                var channelHz1    = new ChannelPacket() { ChannelId = channel.ChannelNumber };
                var channelCursor = new ChannelPacket() { ChannelId = channel.ChannelNumber };

                // Integer division, so rates are whole Hertz: 10 ticks per sample gives 1,000,000
                // Hz, and 2,000,000 ticks gives 5 Hz. A channel slower than 1 Hz gives 0 and goes
                // to the else branch. TicksPerSample of zero would throw DivideByZeroException.
                long hz = TimeSpan.TicksPerSecond / channel.TicksPerSample;  // Units in Hertz.

                // Only channels faster than 1 Hz go into the dense packet. Each gets hz / 10 NaN
                // values, e.g. 100 Hz gives 10. For 2 to 9 Hz this is zero values, so those
                // channels get an empty array.
                if (hz > 1)
                {
                    // A tenth of the channel rate worth of "NaN" samples.
                    channelHz1.ChannelData = new float[hz / 10];
                    channelCursor.ChannelData = new float[hz / 10];

                    for (int i = 0; i < hz / 10; i++)
                    {
                        channelHz1.ChannelData[i] = Single.NaN;
                        channelCursor.ChannelData[i] = Single.NaN;
                    }

                    // The same channelHz1 instance is added to both packets, and channelCursor is
                    // never added, so both packets share these channel arrays.
                    cursor.ChannelPackets.Add(channelHz1);
                }
                else
                {
                    // Channels at or below 1 Hz get a single NaN and appear only in the sparse
                    // packet.
                    channelHz1.ChannelData = new float[1]; 
                    channelHz1.ChannelData[0] = Single.NaN;  
                }

                hz1.ChannelPackets.Add(channelHz1);
            }

            var type1 = new ZalsavioSourcePacket(ZalsavioId, hz1);
            var type2 = new ZalsavioSourcePacket(ZalsavioId, cursor);

            // Dictionary.Add throws if the configuration driver lists the same source id twice;
            // LoadInternalState clears the dictionary first so a reload does not collide.
            _nanPackets.Add(dataSource.Id, new SourcePacketPair() { SparsePacket = type1, DensePacket = type2 });
        }

        private struct SourcePacketPair
        {
            // A NaN packet with one sample (or a tenth of the rate for faster channels) for every channel. 
            // A cloned instance will be provided when fabricated.
            public ZalsavioSourcePacket SparsePacket;

            // A NaN packet holding only the channels faster than 1Hz, with a tenth of the rate worth of samples each. 
            // A cloned instance will be provided when fabricated.
            public ZalsavioSourcePacket DensePacket;
        }

        /// <summary>
        /// Raises a synthetic SamplingSuccess event through the same handler as driver events,
        /// which also marks the source Connected.
        /// </summary>
        internal void RaiseFirstPacketReceived(long id)
        {
            ZalsavioEventArgs configEvent = new ZalsavioEventArgs(
                null,
                ZalsavioId,
                ZalsavioName,
                ZalsavioEventType.ZalsavioSourceSamplingSuccess,
                SeverityLevel.Information,
                Messages.FirstPacketReceived,
                id,
                new PowerModeAuxArg(PowerMode.Sampling),
                null);

            OnZalsavioEvent(null, configEvent);
        }

        /// <summary>
        /// Given an acq exception, convert it to an engine exception.
        /// </summary>
        /// <param name="e">An acq exception to convert.</param>
        /// <exception cref="ZalsavioEngineException"/>
        private static ZalsavioEngineException ConvertException(ZalsavioException e)
        {
            // The event message wins over the exception message, and a null event message becomes
            // empty so the error code can be appended.
            string message = e.EventInfo != null ? e.EventInfo.Message ?? "" : e.Message;

            // Append the error code to the message if available.

            Guid? zalsavioId = null;
            long? sourceId = null;

            if (e.EventInfo != null && e.EventInfo.ErrorCode != null)
            {
                // The zalsavio and source ids are passed on only when a nonzero error code is present;
                // otherwise they stay null.
                if (e.EventInfo.ErrorCode.Value != 0)
                {
                    if (message.Length > 0)
                        message += Messages.ErrorCodeSeparator;

                    message += e.EventInfo.ErrorCode.Value;
                    sourceId = e.EventInfo.DataSourceId;
                    zalsavioId = e.EventInfo.ZalsavioId;
                }
            }

            // Construct the source state context when available.

            var context = e.EventInfo != null ? ExtractSrcStates(e.EventInfo) : null;

            // The underlying thing that went wrong.

            ZalsavioEngineEventArgs args =
                new ZalsavioEngineEventArgs(DateTime.UtcNow, ZalsavioEngineSeverity.Fatal, message, zalsavioId, sourceId, context);

            // The exception is logged as Fatal here and returned for the caller to throw.
            var engineException = new ZalsavioEngineException(new List<ZalsavioEngineEventArgs>() { args });

            Log.Fatal(message, engineException);

            return engineException;
        }

        private static ZalsavioEngineEventSourceStateContext ExtractSrcStates(ZalsavioEvent eventInfo)
        {
            ZalsavioEngineEventSourceStateContext sourceContext = null;

            // Without a PowerModeAuxArg no context is built and null is returned.
            var powerModeInfo = eventInfo.AuxArg as PowerModeAuxArg;
            if (powerModeInfo != null)
            {
                sourceContext = new ZalsavioEngineEventSourceStateContext();

                PowerMode pm = powerModeInfo.CurrentPowerMode;

                // Any power mode other than Sampling is reported as Idle.
                switch (pm)
                {
                    case PowerMode.Sampling:
                        sourceContext.SourceSamplingState = ZalsavioEngineEventSourceStateContext.SourceSamplingStateEnum.Sampling;
                        break;
                    case PowerMode.Idle:
                    default:
                        sourceContext.SourceSamplingState = ZalsavioEngineEventSourceStateContext.SourceSamplingStateEnum.Idle;
                        break;
                }
            }

            return sourceContext;
        }
        
        #endregion Private API

        #region Event handling

        /// <summary>
        /// Respond to an event produced by a driver. Because drivers are running in a different context, driver events are easier to 
        /// capture sooner than later. This method updates the source status and passes the event on to the sampling engine.
        /// </summary>
        /// <param name="sender">The driver that generated the event.</param>
        /// <param name="zalsavioEventArgs">An object encapsulating the event information.</param>
        /// <exception cref="ZalsavioEngineException"/>
        public void OnZalsavioEvent(object sender, ZalsavioEventArgs zalsavioEventArgs)
        {
            try
            {
                switch (zalsavioEventArgs.EventAction)
                {
                    case ZalsavioEventType.ZalsavioSourceSamplingSuccess:
                    case ZalsavioEventType.ZalsavioSourceSamplingFailed:
                    case ZalsavioEventType.ZalsavioSourceConnected:
                    case ZalsavioEventType.ZalsavioSourceDisconnected:
                    case ZalsavioEventType.ZalsavioSourcePowerModeChanged:
                        // Source state events must name a source; one that doesn't throws, and the
                        // event never reaches the sampling engine.
                        if (!zalsavioEventArgs.EventInfo.DataSourceId.HasValue)
                        {
                            string message = string.Format("The event '{0}' did not specify a data source.", zalsavioEventArgs.EventAction);
                            Log.Fatal(message);
                            throw new ZalsavioEngineException(message);
                        }

                        ZalsavioUnitSourceStatus newStatus = ZalsavioUnitSourceStatus.Disconnected;

                        if (zalsavioEventArgs.EventAction == ZalsavioEventType.ZalsavioSourceConnected || zalsavioEventArgs.EventAction == ZalsavioEventType.ZalsavioSourceSamplingSuccess)
                            newStatus = ZalsavioUnitSourceStatus.Connected;

                        // Events for sources that are not in the current map are still passed on,
                        // but no status changes.
                        if (_currentSrcs.ContainsKey(zalsavioEventArgs.EventInfo.DataSourceId.Value))
                            _currentSrcs[zalsavioEventArgs.EventInfo.DataSourceId.Value].Status = newStatus;

                        break;
                }

                // Push this up to the sampling engine, if there is none 
                // we just discard any events that the underlying driver produces.
                ZalsavioEngineSamplingEngine engine = (ZalsavioEngineSamplingEngine)ZalsavioEngine.SamplingInstance;

                // With no sampling engine the event is dropped after the status update.
                engine?.OnHardwareEvent(zalsavioEventArgs);
            }
            catch (Exception e)
            {
                // Any failure is logged as Fatal and rethrown into the driver that raised the
                // event.
                Log.FatalFormat("Condition was not handled: {0}", e);
                throw;
            }
        }

        #endregion Event handling
    }
}
