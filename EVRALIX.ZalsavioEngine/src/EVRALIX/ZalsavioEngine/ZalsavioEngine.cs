namespace EVRALIX.ZalsavioEngine
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Threading;
    using Acquisition;
    using EVRALIX.Common.Zalsavio;
    using log4net;

    /// <summary>
    /// The main entry point of the ZALSAVIO Engine. This object allows access to enumerating available configurations and
    /// changing configuration values.
    /// </summary>
    /// <seealso cref="EVRALIX.ZalsavioEngine.IZalsavioEngine" />
    public class ZalsavioEngine : IZalsavioEngine, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static IZalsavioEngineConfiguration engineConfiguration;

        private static IZalsavioEngineSampling engineSampling;

        internal static readonly object syncRoot = new object();

        private static readonly IFusion Client = new FusionImplementor();

        private readonly Mutex appMutex;

        /// <summary>
        /// Initializes a new instance of the <see cref="ZalsavioEngine" /> class.
        /// </summary>
        /// <param name="acqEventHandler">The acq event handler.</param>
     
        public ZalsavioEngine(EventHandler<ZalsavioEngineEventArgs> acqEventHandler)
        {
            MutexAccessRule allowEveryoneRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);            
            MutexSecurity mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(allowEveryoneRule);
            bool createdNew;
           
            this.appMutex = new Mutex(true, "SDK_Zalsavio_Engine_1998", out createdNew, mutexSecurity);
            if (!createdNew)
            {
                throw new ZalsavioEngineException("Only 1 instance of the Zalsavio Engine object may be loaded at a time.");
            }

            eventHandle = acqEventHandler;

            this.Initialize();
        }

        private static event EventHandler<ZalsavioEngineEventArgs> eventHandle;

        internal static IZalsavioEngineConfiguration ConfigurationInstance
        {
            get
            {
                return engineConfiguration;
            }
        }

        internal static IZalsavioEngineSampling SamplingInstance
        {
            get
            {
                return engineSampling;
            }
        }

        internal static IFusion FusionInstance
        {
            get 
            { 
                return Client; 
            }
        }

        private void Initialize()
        {
            Log.DebugFormat(CultureInfo.InvariantCulture, "In {0}", MethodBase.GetCurrentMethod().Name);
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

            engineConfiguration = new ZalsavioEngineConfiguration();
           
            engineSampling = new ZalsavioEngineSamplingEngine(eventHandle);

        }

        /// <summary>
        /// Gets the sample rates that are possible; assuming no other constraints are applied. Some sample rates may not be available based on the ZALSAVIO that is being utilized.
        /// </summary>
        public static IList<uint> SampleRates
        {
            get
            {
                return Client.SampleRates.Select(c => (uint)c).ToList();
            }
        }

        /// <summary>
        /// Gets the signal types that are possible; assumes no other constraints are applied. Some signal types may not be available based on the ZALSAVIO that is being utilized.
        /// </summary>
        public static IList<IZalsavioSignalType> SignalTypes
        {
            get
            {
                return Client.SignalTypes.ToList();
            }
        }

        /// <summary>
        /// Enumerates the available FAHIs and returns the available FAHIs as a result set.
        /// </summary>
        public IEnumerable<IZalsavioDescriptor> EnumerateAvailableFahis()
        {
            if (engineConfiguration == null || engineSampling == null)
            {
                //already disposed, get out
                yield break;
            }
           
            for (int i = 0; i < ZalsavioUnitRegistry.Instance.Count; ++i)
            {
                ZalsavioUnit fu = ZalsavioUnitRegistry.Instance.GetUnitAt(i);
                yield return new ZalsavioDescriptor(fu.ZalsavioId, fu.ZalsavioName);
            }
        }

        /// <summary>
        /// Gets the configuration object.
        /// </summary>
        /// <value>
        /// The configuration.
        /// </value>
        public IZalsavioEngineConfiguration Configuration
        {
            get
            {
                return engineConfiguration;
            }
        }

        /// <summary>
        /// Gets the sampling engine.
        /// </summary>
        /// <value>
        /// The sampling engine.
        /// </value>
        public IZalsavioEngineSampling SamplingEngine
        {
            get
            {
                return engineSampling;
            }
        }

        /// <summary>
        /// Gets the sample rates that are possible; assuming no other constraints are applied. Some sample rates may not be available based on the ZALSAVIO that is being utilized.
        /// </summary>
        /// <value>
        /// The available sample rates.
        /// </value>
        public IList<uint> AvailableSampleRates
        {
            get
            {
                return SampleRates;
            }
        }

        /// <summary>
        /// Gets the signal types that are possible; assumes no other constraints are applied. Some signal types may not be available based on the ZALSAVIO that is being utilized.
        /// </summary>
        /// <value>
        /// The available signal types.
        /// </value>
        public IList<IZalsavioSignalType> AvailableSignalTypes
        {
            get
            {
                return SignalTypes;
            }
        }
        
        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {   
            Log.ErrorFormat("Unhandled exception was caught in CI.Zalsavio. Review the following exception. Exception = {0}", args.ExceptionObject as Exception);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        /// <param name="disposing">if set to <c>true</c> this is being called from Dispose.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            lock (syncRoot)
            {
                Log.DebugFormat(CultureInfo.InvariantCulture, "In {0}", MethodBase.GetCurrentMethod().Name);

                AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
                ZalsavioUnitRegistry.Instance.Dispose();

                engineConfiguration = null;

                if (engineSampling != null)
                {
                    engineSampling.Dispose();
                    engineSampling = null;
                }

                // The mutex is owned since construction: releasing it lets a later engine be
                // created in this process (Mono keeps an owned named mutex while its owner lives).
                // Only the creating thread can release it.
                try
                {
                    this.appMutex.ReleaseMutex();
                }
                catch (ApplicationException)
                {
                }

                this.appMutex.Dispose();
            }
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
