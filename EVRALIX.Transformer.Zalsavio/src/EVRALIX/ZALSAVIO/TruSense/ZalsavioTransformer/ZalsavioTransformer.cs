#region using ...
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

using AssemblyMetadata;
using EVRALIX.Common;
using EVRALIX.Common.SafeCollections;
using EVRALIX.Common.Logging;
using EVRALIX.Common.Zalsavio;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.Configuration;
using EVRALIX.ZALSAVIO.Common.Framework.Interfaces;
using EVRALIX.ZALSAVIO.Common.Framework.UPnP;
using EVRALIX.ZALSAVIO.TruSense.ConfigPropertyEditorWpf.View;
using EVRALIX.ZALSAVIO.TruSense.ProductDef;
using EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol;
using EVRALIX.ZALSAVIO.Common.Framework;
#endregion using ...

namespace EVRALIX.ZALSAVIO.TruSense.ZalsavioTransformer
{
    /// <summary>
    /// This class is the main Transformer, offering an API to the Acquisition
    /// System as well as performing all of the data conversions needed to 
    /// interface with the ConfigPropertyEditor and the matrix. The Transformer
    /// itself is an object that runs within its own thread. The various matricies
    /// are each running within their own thread (through the DeviceConfig class).
    /// When messages arrive from each of the matricies, this class will receive
    /// the data and insert it into the incoming queue. The thread processes the
    /// incoming data and vectors it to the correct handler.
    /// </summary>
    public partial class ZalsavioTransformer : ThreadableQueue<Pair<MxMessage, DateTime>>, ITransformer, IZalsavioAcq, IDisposable
    {
        #region declarations

        /// <summary>
        /// Sample rates handed over by the host application when Application is set; null until
        /// then.
        /// </summary>
        private IList<long> SampleRates { get; set; }

        // Private declarations
        private IFusion m_parent;

        /// <summary>
        /// Whether or not the Transformer has been initialized.
        /// </summary>
        private bool m_initialized;

        /// <summary>
        /// Constant to increase the thread pool to at least the specified number
        /// of threads.
        /// </summary>
        private const int minWorkerThreads = 4;

        /// <summary>
        /// Constant to increase the thread pool to at least the specified number
        /// of asynchronous threads.
        /// </summary>
        private const int minCompletionPortThreads = 2;

        /// <summary>
        /// Constant which maintains the number of minimum threads if the threadpool
        /// is not running the default minimum.
        /// </summary>
        private const int minCommThreads = 20;

        /// <summary>
        /// Supplied by the constructor or by the ITransformer Init overload, and replaced by the
        /// controller factory in InitChild.
        /// </summary>
        private ITransformController m_transformController;

        /// <summary>
        /// Configuration in force; never left null, since NoConfig and the constructor put an empty
        /// bag in its place.
        /// </summary>
        private ConfigBag m_cfgBag;
        private ProductDefinition m_homePrdDef;

        /// <summary>
        /// Rebuilt from the configuration bag on every LoadConfig, so any ImplantStatus or
        /// ClcStatus held across a reload refers to the old set.
        /// </summary>
        private DacssStatus m_dacssStatus;

        /// <summary>
        /// Queue of incoming data packets from the matrix.
        /// </summary>
        private readonly DataQueue m_acqQueue;

        /// <summary>
        /// The event the Transformer uses to report ZALSAVIO events (errors, warnings, or information)
        /// to the application.
        /// </summary>
        private event EventHandler<ZalsavioEventArgs> m_zalsavioEvent;

        /// <summary>
        /// Keeps the handler given to Init so that Dispose can unsubscribe exactly that delegate.
        /// </summary>
        private EventHandler<ZalsavioEventArgs> m_internalEvent;

        /// <summary>
        /// This variable tells whether or not we have control of the matrix controller's
        /// hardware interface. Since only one interface can exist per matrix,
        /// we need to track this so we aren't fighting over it!
        /// </summary>
        private bool m_haveHwControl;

        /// <summary>
        /// The Global Mutex protects the matrix controller interface. In general,
        /// only one application is allowed to access it at a time. This object is
        /// used so that one application doesn't step on another's toes.
        /// </summary>
        private GlobalMutexLock m_mutex;

        private string m_Description;

        #endregion declarations

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ZalsavioTransformer()
            : this(null)
        {
        }

        /// <summary>
        /// One DeviceConfig per CLC of the current configuration; filled by LoadConfig and emptied
        /// by both close methods.
        /// </summary>
        private readonly List<DeviceConfig> m_cfgs = new List<DeviceConfig>();
        /// <summary>
        /// Guards m_haveHwControl and the mutex handle, so a take and a release of hardware control
        /// cannot interleave.
        /// </summary>
        private readonly object m_objOpenLock = new object();
        /// <summary>
        /// CLC models whose message sets are registered with the transform controller in the
        /// ITransformer Init overload.
        /// </summary>
        private readonly List<uint> m_clcModels = new List<uint>();

        /// <summary>
        /// The main constructor.
        /// </summary>
        /// <param name="transformController">The transform controller object.</param>
        public ZalsavioTransformer( ITransformController transformController )
            : base( MyThreadExceptionHandler )
        {
            // An empty bag from the start means RefreshConfig and LoadConfig can run before any
            // configuration is applied.
            m_cfgBag = new ConfigBag();
            m_homePrdDef = new ProductDefinition();

            m_dacssStatus = new DacssStatus();
            m_acqQueue = new DataQueue();

            // May be null when built through the default constructor; every broadcast below checks
            // for that.
            m_transformController = transformController;

            // The host may later overwrite the description through StartTransformer.
            Description = GetType().Name;

            // Increase the number of threads if the minimum is not set
            ProcessingThreadJustToConfigure();
        }

        #region Properties

        /// <summary>
        /// The user visible description of this Transformer.
        /// </summary>
        public string Description
        {
            get { return m_Description; }
            private set { m_Description = value; }
        }

        /// <summary>
        /// Whether or not we have control of the matrix hardware.  Taking control
        /// acquires the global mutex and reloads the configuration; releasing control
        /// frees the global mutex.  Both changes are broadcast to the transform controller.
        /// </summary>
        private bool HaveHwControl
        {
            get
            {
                // Reads take the same lock as the setter, so callers never see the flag mid
                // change.
                lock ( m_objOpenLock )
                {
                    return m_haveHwControl;
                }
            }
            set
            {
                lock ( m_objOpenLock )
                {
                    // Setting the current value again is a no-op, so a second regain does not
                    // reacquire the mutex or reload the configuration.
                    if ( m_haveHwControl == value )
                    {
                        SystemLogger.Instance.LogTrace( "Hardware control state unchanged: {0}", m_haveHwControl );
                        return;
                    }

                    if ( value )
                    {
                        // The mutex must be held before the flag is set; a failed acquire throws
                        // and leaves the flag false.
                        m_mutex = GlobalMutexLock.GetLock( TruSenseConstants.ZalsavioHwControlMutexName );
                        if ( m_mutex == null )
                        {
                            SystemLogger.Instance.LogFatal( "Unable to acquire the hardware control mutex." );
                            throw new DacssException( "Unable to acquire hardware control." );
                        }

                        m_haveHwControl = true;

                        // Taking control always reinstalls the configuration into the devices,
                        // even if it has not changed.
                        RefreshConfig();
                    }
                    else
                    {
                        // A failed release throws and leaves the flag true, so the transformer still
                        // counts itself as the owner.
                        if ( !GlobalMutexLock.ReleaseLock( m_mutex ) )
                        {
                            SystemLogger.Instance.LogFatal( "Unable to release the hardware control mutex." );
                            throw new DacssException( "Unable to release hardware control." );
                        }

                        m_haveHwControl = false;
                    }
                }

                // Broadcast outside the lock: the controller holds its transformer lock while it
                // starts or stops this transformer, which takes this lock.
                if ( m_transformController != null )
                {
                    var hwControlEvent = value ? MxDefUtil.CreateRegainHwControlEvent( MxMessageSets.ZalsavioSpecificMessages ) : MxDefUtil.CreateReleaseHwControlEvent( MxMessageSets.ZalsavioSpecificMessages );
                    if ( value )
                    {
                        // The regain broadcast carries the whole current configuration as text.
                        hwControlEvent.Message = m_cfgBag.OutputAsString();
                    }
                    m_transformController.TransformerIncomingBroadcast( hwControlEvent );
                }
            }
        }

        #endregion Properties

        #region IFusion Members
        /// <summary>
        /// Called by the Application framework to close a plugin DLL object.
        /// </summary>
        /// <param name="disposing">Whether or not we are disposing (closing)</param>
        protected override void Dispose( bool disposing )
        {
            // Same lock as Init, so initialisation and disposal cannot overlap.
            lock ( this )
            {
                if ( disposing )
                {
                    // Close all threads and release resources for all
                    // loaded implants and CLCs; StopTransformer in it releases hardware control
                    // (and the mutex) once.
                    TermChild();

                    // Remove event handler
                    m_zalsavioEvent -= m_internalEvent;

                    // Clearing the flag lets Init run again on this instance.
                    m_initialized = false;
                }
            }

            // Called outside the lock, after the devices and the processing thread have been
            // stopped.
            base.Dispose( disposing );
        }

        /// <summary>
        /// The Global Identifier of the ZalsavioTransformer.
        /// </summary>
        public Guid ZalsavioId
        {
            get { return TruSenseConstants.ZalsavioId; }
        }

        /// <summary>
        /// The Canonical Name of the ZalsavioTransformer.
        /// </summary>
        public string ZalsavioName
        {
            get { return TruSenseConstants.ZalsavioName; }
        }

        /// <summary>
        /// The application that hosts the ZALSAVIO Transformer.  Setting it takes over
        /// the application's signal types and sample rates.
        /// </summary>
        public IFusion Application
        {
            get { return m_parent; }
            set
            {
                // Reassigning the same application does nothing, so the resource replacement runs
                // once per distinct parent.
                if ( m_parent == value )
                {
                    return;
                }

                m_parent = value;

                // Throws if the value is null, because the parent is dereferenced without a check.
                ZalsavioUtil.SignalTypeResourceReplace( m_parent.SignalTypes );

                SampleRates = m_parent.SampleRates;
            }
        }

        /// <summary>
        /// Applies the given configuration to the Transformer.  Note that the
        /// configuration is described by an XML schema document (XSD) that
        /// uses the TransformerConfigTypes StreamReader:
        /// @"SDK\ControlAndTransformTab\ControlAndTransformTab\xsd\TransformerConfigTypes.xsd"
        /// </summary>
        /// <param name="configuration" type="StreamReader">
        /// Specifies an XML stream to read that describes the configuration. 
        /// </param>
        /// <returns>
        /// If the configuration parameters for the ZALSAVIO Transformer is valid, the return
        /// value is Nothing.  Otherwise it will be a collection (or list) of textual ZalsavioEvent
        /// objects that describe the problem(s) encountered.
        /// </returns>
        public IList<ZalsavioEvent> SetConfiguration( Stream configuration )
        {
            SystemLogger.Instance.LogTrace( ResourceStrings.SetConfiguration_DebugLogApi );

            // A null stream means no configuration: devices are closed and an empty bag is
            // installed, and null is returned as success.
            if ( configuration == null )
            {
                SystemLogger.Instance.LogTrace( ResourceStrings.SetConfiguration_ConfigNull );

                CloseAllDevices();
                NoConfig();

                return null;
            }

            // The stream is read in full only for verbose logging and rewound afterwards, so
            // LoadConfigBag reads from the start.
            if ( SystemLogger.Instance.IsLoggingVerbose )
            {
                // Logging
                //-------------------------------------------------------------
                configuration.Position = 0;
                var configBytes = new byte[ configuration.Length ];
                // The byte count is not checked; for a stream that returns fewer bytes the
                // remainder stays zero in the logged text.
                var bytesRead = configuration.Read( configBytes, 0, configBytes.Length );
                configuration.Position = 0;
                // Decoded as ASCII for the log only, so non-ASCII characters show as replacements.
                var configString = Encoding.ASCII.GetString( configBytes, 0, configBytes.Length );

                SystemLogger.Instance.LogVerbose( ResourceStrings.SetConfiguration_Configuration, configString );
            }

            // This list is an exception mechanism that will return multiple error/warning
            // messages if there are mistakes all over the configuration.
            var results = new List<ZalsavioEvent>();

            // Failure here covers a wrong version, an invalid bag and any exception while loading;
            // all give one generic event.
            if ( !LoadConfigBag( configuration ) )
            {
                var errMessage = String.Format( ResourceStrings.SetConfiguration_ErrorLoadConfigBag );
                var zalsavioEvent = new ZalsavioEvent
                    (
                        ZalsavioId,
                        ZalsavioName,
                        errMessage,
                        null,
                        null,
                        null,
                        null
                    );
                results.Add( zalsavioEvent );

                SystemLogger.Instance.LogTrace( errMessage );

                return results;
            }

            // Create a ZALSAVIO event for each listed error in the list of errors
            // returned by configBag.
            foreach ( string sz in m_cfgBag.Errors() )
            {
                var zalsavioEvent = new ZalsavioEvent
                    (
                        ZalsavioId,
                        ZalsavioName,
                        sz,
                        null,
                        null,
                        null,
                        null
                    );
                results.Add( zalsavioEvent );

                SystemLogger.Instance.LogTrace( ResourceStrings.SetConfiguration_Error, sz );
            }

            // Any error stops the refresh, but the new bag has already replaced the old one by
            // now.
            if ( results.Count != 0 )
            {
                return results;
            }

            // Without hardware control the new configuration is stored only; it reaches the
            // devices on the next regain.
            if ( HaveHwControl )
            {
                RefreshConfig();
            }

            // Null, not an empty list, signals a valid configuration to the caller.
            return null;
        }

        /// <summary>
        /// Further initialize the ZALSAVIO interface for use. This method sets the
        /// thread data that allows the ZALSAVIO Transformer to fire events at the
        /// IFusion application, and initializes support objects.
        /// Once this method returns, the ZALSAVIO Transformer should be fully ready
        /// for use.
        /// </summary>
        /// <param name="dataEvent">Single thread condition variable that signals
        /// the arrival of data for use.</param>
        /// <param name="eventHandler">Pointer to the eventHandler exposed by the
        /// Application to receive events.</param>
        /// <returns>Returns whether or not the Transformer succeeded initialization.</returns>
        public bool Init( ManualResetEvent dataEvent, EventHandler<ZalsavioEventArgs> eventHandler )
        {
            // Locks on the instance, matching Dispose.
            lock ( this )
            {
                try
                {
                    // A second Init call returns false and keeps the first event handler and queue
                    // signal.
                    if ( m_initialized )
                    {
                        return false;
                    }

                    SystemLogger.Instance.LogTrace( ResourceStrings.Dacss_StartupMessage, GetDacssVersion() );

                    // The queue gets the event to signal when data packets arrive.
                    m_acqQueue.Init( dataEvent );

                    // Subscribed before InitChild so events raised while loading the first
                    // configuration can reach the application.
                    m_zalsavioEvent += eventHandler;
                    m_internalEvent = eventHandler;

                    InitChild();

                    m_initialized = true;
                }
                catch ( DacssException err )
                {
                    // Framework exceptions keep only their message; any other exception is wrapped
                    // with its inner exception.
                    throw new ZalsavioException( new ZalsavioEvent( ZalsavioId, ZalsavioName, err.Message, null, null, null, null ) );
                }
                catch ( Exception err )
                {
                    throw new ZalsavioException( err.Message, err );
                }
            }

            return true;
        }

        /// <summary>
        /// Release all (Matrix) hardware control, making way for some other application.
        /// </summary>
        public void ReleaseHwControl()
        {
            SystemLogger.Instance.LogInfo( ResourceStrings.ReleaseHwControl_DebugLogApi, ZalsavioName );

            // Put the implants in standby and release the devices
            CloseAllDevicesWithImplantsInStandby();

            // Releasing the mutex afterwards also broadcasts the release to the transform
            // controller.
            HaveHwControl = false;
        }

        /// <summary>
        /// Re-acquire Matrix Hardware.  If hardware was previously not
        /// available as an interface because it had been taken by some other ZALSAVIO
        /// service, this takes it back.
        /// A misconfigured matrix is a violation of FCC regulations; therefore,
        /// once an operator has configured a matrix, it should not be changed by
        /// other ZALSAVIO enabled applications.
        /// </summary>
        public void RegainHwControl( bool changed )
        {
            // The changed argument is not used; every regain reloads the configuration through the
            // HaveHwControl setter.
            SystemLogger.Instance.LogInfo( ResourceStrings.RegainHwControl_DebugLogApi, ZalsavioName );

            HaveHwControl = true;
        }

        /// <summary>
        /// Sets a data source to the sampling mode indicated by powerMode.
        /// </summary>
        /// <param name="dataSourceId">Identifier of data source that is to be set to sampling mode.</param>
        /// <param name="powerMode">Defines Power modes to be used during sampling.</param>
        /// <exception cref="DacssException">Fatal error.</exception>
        public void SetSampling( long dataSourceId, PowerMode powerMode, DateTime? startTime, DateTime? stopTime )
        {
            try
            {
                // Logged as a verbose event; HandleEvent only fires it to the application while
                // hardware control is held.
                string logMsg = String.Format( ResourceStrings.SetSampling_Args, powerMode, startTime );
                HandleEvent
                    (
                        0,
                        ZalsavioEventType.NoEvent,
                        SeverityLevel.Verbose,
                        logMsg,
                        null,
                        dataSourceId,
                        null,
                        null
                    );

                // Unknown implants are logged and ignored rather than thrown, so the caller gets
                // no error for them.
                var implantStatus = m_dacssStatus.FindImplant( (UInt32)dataSourceId );
                if ( implantStatus == null )
                {
                    SystemLogger.Instance.LogError( ResourceStrings.SetSampling_NoImplant, dataSourceId );
                    return;
                }

                // Any power mode outside the switch leaves the implant mode at presampling.
                ImplantModes newMode = ImplantModes.Off;

                switch ( powerMode )
                {
                case PowerMode.PowerModeHigh:
                case PowerMode.PowerModeLow:
                    newMode = ImplantModes.Active;
                    // Clearing the timestamp makes the next data packet count as the first, so no
                    // gap is reported across the restart.
                    implantStatus.LastPacketTimestamp = null;
                    // Remembered so later joined or active events can report low rather than high
                    // power.
                    implantStatus.InPowerLowMode = powerMode == PowerMode.PowerModeLow;
                    break;

                case PowerMode.PowerModeNormal:
                    newMode = ImplantModes.Sleep;
                    break;

                case PowerMode.PowerModeOff:
                    newMode = ImplantModes.Off;
                    break;

                case PowerMode.Idle:
                case PowerMode.PowerModeStandby:
                    newMode = ImplantModes.Standby;
                    break;
                }

                // Start time, adjusted by the Implant's pre or post sample time.  A start
                // time within one second of now is sent as 0 (immediately).
                uint startTime_t = 0;
                if ( startTime != null ) 
                {
                    // Start times within one second of now, past or future, go out as 0 so the
                    // implant starts at once.
                    if ( Math.Abs( DateTime.UtcNow.Subtract( (DateTime)startTime ).TotalSeconds ) >= 1 )
                    {
                        startTime_t = DateTimeUtil.ToTimeT( (DateTime)startTime );
                        switch ( newMode )
                        {
                        case ImplantModes.Sleep:
                        case ImplantModes.Standby:
                            // Standby and postsampling start later by the post sample time;
                            // sampling starts earlier by the pre sample time. With a start at t,
                            // pre time 5 and post time 10, sampling gets t minus 5 and standby
                            // gets t plus 10.
                            startTime_t += implantStatus.ProductImplantInfo.PostSampleTime;
                            break;

                        case ImplantModes.Active:
                            // Unsigned arithmetic: if the pre sample time were larger than the
                            // time value the result would wrap around.
                            startTime_t -= implantStatus.ProductImplantInfo.PreSampleTime;
                            break;
                        }
                    }
                }

                // Stop time, adjusted by the Implant's post sample time
                uint implantStopTime_t = 0;
                if ( stopTime != null )
                {
                    // Adding the post sample time keeps the implant sampling for that long past
                    // the requested stop.
                    implantStopTime_t = DateTimeUtil.ToTimeT( (DateTime)stopTime ) + implantStatus.ProductImplantInfo.PostSampleTime;
                }

                // Convert DateTime timespan to minutes, until Implant updated to
                // support second precision.
                uint asyncSleepDuration = 0;
                if ( newMode == ImplantModes.Sleep ) 
                {
                    if ( startTime != null ) 
                    {
                        if ( stopTime != null ) 
                        {
                            // Whole minutes only; the cast truncates, so 90 seconds becomes 1
                            // minute, and a stop before the start would wrap as uint.
                            asyncSleepDuration = (uint)( ( (DateTime)stopTime ).Subtract(  (DateTime)startTime ).TotalMinutes );
                        }
                    }
                }

                // Start the implant and, if needed, schedule it to go into standby
                // at some later point in the future.
                var setMode = new NgCmdSetImplantMode
                    { 
                        ImplantId = (UInt32)dataSourceId, 
                        ImplantMode = (byte)newMode, 
                        StartTime = startTime_t,
                        AsyncSleepDuration = asyncSleepDuration
                    };

                // When sampling is started with a stop time, the standby message
                // is queued together with the start message.
                if ( ( stopTime != null ) && ( newMode == ImplantModes.Active ) )
                {
                    // Implant id and mode are the only fields; AsyncSleepDuration is 0 because the
                    // scheduled standby has no sleep interval.
                    var timedMsg = new NgCmdSetImplantMode() 
                                    { 
                                        ImplantId = (UInt32)dataSourceId,
                                        ImplantMode = (byte)ImplantModes.Standby,
                                        StartTime = implantStopTime_t,
                                        AsyncSleepDuration = 0
                                    };
                    
                    // The start and the timed standby are queued in one call so that they reach
                    // the device config together.
                    implantStatus.ClcStatus.MyDeviceConfig.QueueSetImplantMode
                        ( 
                            setMode,
                            timedMsg
                        );
                } 
                else
                {
                    implantStatus.ClcStatus.MyDeviceConfig.QueueSetImplantMode( setMode );
                }
            }
            catch ( Exception err )
            {
                // Every failure, including a missing CLC device config, is logged and rethrown as
                // DacssException.
                SystemLogger.Instance.LogError( ResourceStrings.SetSampling_Exception, err );
                throw new DacssException( ResourceStrings.SetSampling_Exception, err );
            }
        }

        /// <summary>
        /// Returns the data representing a set of simultaneous samples from the
        /// indicated data source.  This function does not throw exceptions.
        /// </summary>
        ///
        /// <param name="dataPacket">Stream of samples (DataPacket objects) from
        /// data source. dataPacket will be a null object if there is no data
        /// </param>
        public void ReadDataPacket( out DataPacket dataPacket )
        {
            // Gives null when nothing is queued; it never blocks waiting for data.
            m_acqQueue.GetItem( out dataPacket );
        }
        #endregion IFusion Members

        #region ZalsavioTrans

        #region Private Method Functions

        /// <summary>
        /// Returns a debugging and exception handling message that is formatted to show the outer exception string and
        /// the inner exception which prompted it.
        /// </summary>
        /// <param name="extSzFormat">Outer exception string message.</param>
        /// <param name="extSzInner">Inner exception string message.</param>
        /// <returns>Composite debugging and exception handling message.</returns>
        static private string szDebugExceptionDual( string extSzFormat, string extSzInner )
        {
            // Joins the outer message and the inner detail through one resource format string.
            return string.Format( ResourceStrings.ExceptionFormatter_OuterAndInner, extSzFormat, extSzInner );
        }

        /// <summary>
        /// Fires an error event (no specific event type) to the application.
        /// </summary>
        private void HandleErrorEvent
            (
                int zalsavioEventId,
                string eventsMsg,
                string userMessage = null,
                long? dataSourceId = null,
                ZalsavioEventAuxArg AuxArg = null,
                long? matrixId = null
            )
        {
            HandleEvent
                (
                    zalsavioEventId,
                    ZalsavioEventType.NoEvent,
                    SeverityLevel.Error,
                    eventsMsg,
                    userMessage,
                    dataSourceId,
                    AuxArg,
                    matrixId
                );
        }

        /// <summary>
        /// Generic event handler to fire warning or error events to the application.
        /// </summary>
        /// <param name="zalsavioEventId"></param>
        /// <param name="eventType"></param>
        /// <param name="severity"></param>
        /// <param name="eventsMsg">Full error detail message.</param>
        /// <param name="userMessage">Summarized error message.</param>
        /// <param name="dataSourceId"></param>
        /// <param name="AuxArg"></param>
        /// <param name="matrixId"></param>
        private void HandleEvent
            (
                int zalsavioEventId,
                ZalsavioEventType eventType,
                SeverityLevel severity,
                string eventsMsg,
                string userMessage = null,
                long? dataSourceId = null,
                ZalsavioEventAuxArg AuxArg = null,
                long? matrixId = null
            )
        {
            // Without a separate user message, the detail message is used for both the log and the
            // event.
            if ( userMessage == null )
            {
                userMessage = eventsMsg;
            }

            // Get a snapshot, so there is no threading issues
            EventHandler<ZalsavioEventArgs> evtHandler = m_zalsavioEvent;
            var strLog =
                String.Format
                ( 
                    ResourceStrings.PassEvent_LogHandler, 
                    TruSenseError.Instance.GetDescription(zalsavioEventId),
                    eventType, 
                    userMessage, 
                    severity, 
                    dataSourceId == null ? ResourceStrings.UnknownValue : dataSourceId.Value.ToString( CultureInfo.InvariantCulture ),
                    AuxArg == null ? ResourceStrings.UnknownValue : AuxArg.ToString(),
                    matrixId == null ? ResourceStrings.UnknownValue : matrixId.Value.ToString( CultureInfo.InvariantCulture ),
                    ( m_zalsavioEvent != null )
                );

            // Every event is logged whether or not it reaches the application.
            SystemLogger.Instance.LogWithSeverity( strLog, severity );

            // Without hardware control, events are logged but not delivered to the application.
            if ( HaveHwControl && ( evtHandler != null ) )
            {
                var args = new ZalsavioEventArgs
                    (
                        ( zalsavioEventId == 0 ) ? (int?) null : zalsavioEventId,
                        ZalsavioId,
                        ZalsavioName,
                        eventType,
                        severity,
                        eventsMsg,
                        dataSourceId,
                        AuxArg,
                        matrixId
                    );

                // Raised asynchronously through BeginInvoke so a slow handler cannot stall the
                // processing thread; EndInvoke is never called and handler exceptions are not
                // observed here.
                evtHandler.BeginInvoke( this, args, null, null );
            }
        }

        #endregion Private Method Functions

        #region MxChildTransformerSparklePony

        /// <summary>
        /// Function contains code that must be executed to initialize all child objects
        /// within the ZALSAVIO Transformer at startup.
        /// </summary>
        protected void InitChild()
        {
            // The product and signal type definitions must exist before a controller is created or
            // any configuration loaded.
            try
            {
                //Load in product definition files from built in resource
                m_homePrdDef = ProductDefinitionResource.Resource; 
                if (m_homePrdDef == null)
                {
                    throw new DacssExceptionNullValue( ResourceStrings.InitChild_MisingFile );
                }

                if (SignalTypeDefinitionResource.Resource == null)
                {
                    throw new DacssExceptionNullValue( ResourceStrings.InitChild_misingSignalTypesFile );
                }
            }
            catch ( Exception err )
            {
                SystemLogger.Instance.LogError( ResourceStrings.InitChild_ErrorLoadingFile, err );
                throw;
            }

            // Replaces any controller passed to the constructor with one made by the factory for
            // this instance.
            m_transformController = EVRALIX.ZALSAVIO.Common.TransformController.TransformController.Factory(this);

            // Installs the current configuration into the devices, empty unless one was already
            // set.
            RefreshConfig();
        }

        /// <summary>
        /// Handle any child cleanup upon close.
        /// </summary>
        protected void TermChild()
        {
            // Devices close before the processing thread stops, so the message handlers do not act
            // on devices being torn down.
            CloseAllDevices();
            
            StopTransformer();

            // Shut down interface to TransformController
            m_transformController?.UnRegisterTransformer( this );
        }

        private void RefreshConfig()
        {
            SystemLogger.Instance.LogTrace( ResourceStrings.RefreshConfig_DebugLogApi );

            // The bag is never null with the code shown; the check keeps LoadConfig from getting a
            // null bag.
            if ( m_cfgBag == null )
            {
                NoConfig();
            }

            // Always resend the config
            LoadConfig();
        }

        /// <summary>
        /// This function expects that the Stream contains a configuration that was
        /// formatted onto the stream as a TruSense ConfigBag.  It loads the stream
        /// into a ConfigBag structure for use by the TruSense Transformer.
        /// </summary>
        /// <param name="testStream">Stream containing the ConfigBag</param>
        /// <returns>Whether or not it succeeded</returns>
        private bool LoadConfigBag( Stream testStream )
        {
            // Stays false on a version mismatch and on any exception; only a bag that passes
            // validation sets it.
            var loaded = false;

            try
            {
                // Rewinds so version detection reads from the start of the stream.
                testStream.Position = 0;

                //This confirms the file version is the newest.
                var version = ConfigBag.GetVersion( testStream );
                // Only version 6 bags are accepted; any other version raises an event and leaves
                // the current configuration unchanged.
                if ( version != ConfigBag.ConfigBagCodeVersion )
                {
                    var errMessage = 
                        String.Format( 
                            ResourceStrings.SetConfiguration_NeedConfigUpgrade, 
                            version, 
                            ConfigBag.ConfigBagCodeVersion );
                    SystemLogger.Instance.LogError( errMessage );
                    HandleErrorEvent
                        (
                            0,
                            errMessage,
                            userMessage: null
                        );
                }
                else
                {
                    // Loading resumes from wherever GetVersion left the stream.
                    ConfigBag loadConfigBag = ConfigBag.Load( testStream );

                    loaded = SetConfigBag( loadConfigBag );
                }
            }
            catch ( Exception err )
            {
                var errMessage = string.Format( ResourceStrings.LoadConfigBag_LoadError, err.Message );

                SystemLogger.Instance.LogError( errMessage );

                // Built only to log with its inner exception; it is never thrown.
                var dacssException = new DacssException( errMessage, err );
                SystemLogger.Instance.LogError( dacssException );
            }

            return loaded;
        }

        /// <summary>
        /// Validate a loaded ConfigBag and apply it to the ZALSAVIO Transformer.
        /// </summary>
        /// <param name="loadedCfgBag">The loaded (unwrapped) version of the m_cfgBag.</param>
        private bool SetConfigBag( ConfigBag loadedCfgBag )
        {
            // An invalid bag throws rather than returning false; the caller's catch turns that
            // into a failed load.
            if ( loadedCfgBag.Validate() )
            {
                if ( loadedCfgBag.HasWarnings )
                {
                    var strWarnings = loadedCfgBag.WarningListText();

                    SystemLogger.Instance.LogTrace( strWarnings );
                }

                // Warnings are only logged; a valid bag with warnings still replaces the current
                // one.
                m_cfgBag = loadedCfgBag;
            }
            else
            {
                throw new DacssExceptionInvalidCondition
                    (
                        ResourceStrings.SetNewConfigBag_InvalidConfig,
                        loadedCfgBag.ErrorsAndWarningsListText()
                    );
            }

            return true;
        }

        /// <summary>
        /// Tell the ZALSAVIO TruSenseTransformer that it has no configuration (probably because the
        /// system is not attached).
        /// </summary>
        private void NoConfig()
        {
            // An empty bag, not null, so later loads install no devices instead of failing.
            m_cfgBag = new ConfigBag();
        }

        /// <summary>
        /// Raises the minimum number of thread pool worker threads if it is below
        /// the number needed for the communication threads.
        /// </summary>
        private static void ProcessingThreadJustToConfigure()
        {
            try
            {
                int workerThreads, completionPortThreads;
                ThreadPool.GetMinThreads( out workerThreads, out completionPortThreads );
                // Only raises the minimum; a higher value set elsewhere is kept, and the
                // completion port minimum is left unchanged.
                if ( workerThreads < minCommThreads )
                {
                    ThreadPool.SetMinThreads( minCommThreads, completionPortThreads );
                }
            }
            catch ( Exception err )
            {
                // Failures are logged only, since the transformer still works with the default
                // pool size.
                SystemLogger.Instance.LogError( err );
            }
        }

        /// <summary>
        /// Logs unhandled exceptions of the processing threads.
        /// </summary>
        private static void MyThreadExceptionHandler( object sender, ThreadExceptionEventArgs e )
        {
            // Shared by this processing thread and every DeviceConfig thread.
            SystemLogger.Instance.LogFatal( e.Exception );
        }

        public override string ToString()
        {
            return Description;
        }

        /// <summary>
        /// Installs the current configuration into the devices.
        /// </summary>
        private void LoadConfig()
        {
            LoadConfig( m_cfgBag );
        }

        /// <summary>
        /// This is the workhorse function.  This function installs a config
        /// into the devices (matrixes and implants).  This function is generally
        /// called after a new Config is loaded into the system.
        /// </summary>
        private void LoadConfig( ConfigBag configBag )
        {
            // Logs how many CLCs and implants the configuration has before any device is touched.
            SystemLogger.Instance.LogInfo( "Loading configuration: {0} CLC(s), {1} implant(s).",
                                           configBag.GetClcSerials().Count,
                                           configBag.GetImplantSerials().Count );

            // Old devices are closed before the status tree is rebuilt, so no device thread still
            // refers to the old statuses.
            CloseAllDevices();
            // Inactive implants are removed from the bag itself, so the stored configuration loses
            // them permanently.
            configBag.RemoveInactiveImplants();
            m_dacssStatus = new DacssStatus( configBag );

            #region RealStuff

            foreach (var clc in m_dacssStatus.Clcs)
            {
                // One device thread per configured CLC, each started immediately.
                var deviceConfig = new DeviceConfig( m_transformController, clc, MyThreadExceptionHandler );
                m_cfgs.Add( deviceConfig );
                deviceConfig.Start();
            }

            #endregion RealStuff
        }

        /// <summary>
        /// Ends the threads that communicate with the CLC, marks the sockets as
        /// closed, and frees the CLCs threads.
        /// </summary>
        private void CloseAllDevices()
        {
            foreach ( var deviceConfig in m_cfgs )
            {
                try
                {
                    // A failure on one device is logged and the rest are still closed.
                    deviceConfig.Stop();
                    deviceConfig.Dispose();
                    // Busy-waits until the device reports shutdown; this blocks without limit if a
                    // device never shuts down.
                    while ( !deviceConfig.IsShutdown )
                    {
                        Thread.Sleep( 1 );
                    }
                }
                catch ( Exception err )
                {
                    SystemLogger.Instance.LogError( ResourceStrings.CloseAllDevices_Exception, err );
                }
            }

            // The list is cleared even if some devices failed to close.
            m_cfgs.Clear();
        }

        /// <summary>
        /// Puts all implants into standby and closes the devices that communicate
        /// with the CLCs.
        /// </summary>
        private void CloseAllDevicesWithImplantsInStandby()
        {
            foreach ( var deviceConfig in m_cfgs )
            {
                try
                {
                    // Implant id UInt32.MaxValue sends the standby command to all implants of that
                    // CLC.
                    var msg = new NgCmdSetImplantMode
                        ( 
                            UInt32.MaxValue, 
                            (byte)ImplantModes.Standby, 
                            0, 
                            0
                        );
                    // Closing goes through the device config so the standby command is dispatched
                    // before the connection ends.
                    deviceConfig.CloseWithImplantModeChangeDispatch( msg );
                }
                catch ( Exception err )
                {
                    SystemLogger.Instance.LogError(ResourceStrings.CloseAllDevicesWithImplantsInStandby_Exception, err );
                }
            }

            // Unlike CloseAllDevices, this path does not wait for device threads to report
            // shutdown.
            m_cfgs.Clear();
        }
        #endregion MxChildTransformerSparklePony
        #endregion ZalsavioTrans

        /// <summary>
        /// Callback state that carries the CLC a request was sent to.
        /// </summary>
        private sealed class ClcStatusHolder
        {
            /// <summary>
            /// Passed as callback state so the response handler knows which CLC made the request.
            /// </summary>
            public ClcStatus MyClcStatus { get; set; }
        }
    }
}
