using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using EVRALIX;
using EVRALIX.Common;
using EVRALIX.Common.Zalsavio;
using EVRALIX.Common.Logging;
using EVRALIX.ZALSAVIO.Common.DiagnosticTransformer;
using EVRALIX.ZALSAVIO.Common.Framework.Interfaces;
using EVRALIX.ZALSAVIO.TruSense.ConfigPropertyEditorWpf.View;
using EVRALIX.ZALSAVIO.TruSense.ProductDef;
using System.Reflection;
using AssemblyMetadata;

namespace EVRALIX.ZALSAVIO.TruSense.ZalsavioTransformer
{
    /// <summary>
    /// Zalsavio plugin.
    /// </summary>
    public class ZalsavioCfgNextGen : IZalsavioCfg, IDisposable
    {

    #region Private Fields

        private IFusion application;
        private IList<IZalsavioSignalType> signalTypes;
        private DiagnosticProxy diagnosticProxy;
        private ITransformController transformController;
        private ProductDefinition productDefinition;

    #endregion // Private Fields


    #region Constructors

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ZalsavioCfgNextGen()
        {
            CurrentConfig = new ConfigBag();
            productDefinition = new ProductDefinition();
            diagnosticProxy = new DiagnosticProxy();              
        }

    #endregion // Constructors


    #region Public Properties

        /// <summary>
        /// Get the internal identifier of the ZALSAVIO plug-in. 
        /// This should <b>never</b> be changed once a customer has installed the ZALSAVIO plug-in.
        /// </summary>
        public Guid ZalsavioId { get {return TruSenseConstants.ZalsavioId; } }

        /// <summary>
        /// Get the ZALSAVIO plug-in name.
        /// </summary>
        public string ZalsavioName { get {return TruSenseConstants.ZalsavioName; } }

        /// <summary>
        /// Get or set the host application of the plug-in.
        /// </summary>
        public IFusion Application
        {
            get
            {
                return application;
            }

            set
            {
                // A repeated assignment of the same host is ignored, so the signal type resources
                // are not replaced again. Assigning null throws when application.SignalTypes is
                // read.
                if (ReferenceEquals(value, application))
                        return;

                application = value;
                SignalTypes = application.SignalTypes;  // get access to the signal types list from the host
            }
        }

        public ITransformController ZalsavioTransformController { 
            get 
            {
                return this.transformController;
            }
            set
            {
                this.transformController = value;
            }
        }

    #endregion // Public Properties

    #region Public Methods
        /// <summary>
        /// Initialize the ZALSAVIO plug-in for use.
        /// </summary>
        public void Init()
        {
            try
            {
                // Load any assets the plug-in needs.
                productDefinition = ProductDefinitionResource.Resource;            
                if (productDefinition == null)
                    throw new DacssExceptionNullValue("Product Definition resource not found");
            }
            catch(Exception ex)
            {
                string msg = string.Format("Initialization of TruSense Zalsavio failed, {0}",ex);
                SystemLogger.Instance.LogFatal(msg);
                // The failure is logged as fatal and then rethrown unchanged, so the host still
                // sees the original exception.
                throw;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only managed resources are released. Without disposing the proxy nulls out, and a
            // later call to Diagnose then throws a NullReferenceException, which is wrapped as a
            // ZalsavioException.
            if (disposing)
            {
                if (diagnosticProxy != null)
                {
                    diagnosticProxy.Dispose();
                    diagnosticProxy = null;
                }
            }
        }

        /// <summary>
        /// Implementation of IDisposable
        /// </summary>
        /// <filterpriority>2</filterpriority>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }



        /// <summary>
        /// Launch the platform's external diagnostic application.
        /// </summary>
        public void Diagnose()
        {
            try
            {
                // see if the hardware control lock can be acquired.  If it can't, TruSense is 
                // operating and hardware control can't happen
                GlobalMutexLock glock = GlobalMutexLock.GetLock(TruSenseConstants.ZalsavioHwControlMutexName);
                if (glock == null)
                {
                    SystemLogger.Instance.LogError("Error launching {0}.  Unable to communicate with TruSense device.  Suspend TruSense data acquisition and then try launching again", this.ZalsavioName );
                    return;
                }
                // we got the lock, so close it right away, as
                // we don't want diag transformer to have to fight with
                // TruSense to get this lock
                bool released = GlobalMutexLock.ReleaseLock(glock);

                diagnosticProxy.Init("", TruSenseConstants.ConfigServicePort, TruSenseConstants.ConfigTransformerName);
                diagnosticProxy.RescanUpnp();
                diagnosticProxy.LaunchUi(EVRALIX.ZALSAVIO.Common.Framework.Communication.MxMessageSets.Diagnostic);
            }
            catch (Exception ex)
            {
                throw new ZalsavioException("Error launching Tru-Sense Diagnostic application.", ex);
            }
        }

        /// <summary>
        /// Get the configuration for the plug-in.
        /// </summary>
        /// <param name="configuration">Stream to which to write the configuration.</param>
        public void GetConfiguration(Stream configuration)
        {
            if (CurrentConfig == null)
                throw new ZalsavioException(ZalsavioId, ZalsavioName, "Getting ZALSAVIO Configuration failed because CurrentConfig does not exist.");

            CurrentConfig.Save(configuration);
        }

        /// <summary>
        /// Set the configuration for the plug-in.
        /// </summary>
        /// <param name="configuration">Stream from which to read the configuration.</param>
        /// <returns>List of any errors found when setting the configuration.</returns>
        public IList<ZalsavioEvent> SetConfiguration(Stream configuration, bool hasHwControl)
        {
            if (configuration == null)
            {
                // A null stream installs a new empty configuration and returns null, which callers
                // must read as "no errors" rather than as an empty list.
                NewCurrentConfiguration(false);  // Fresh new, empty config. No UI since this is not interactive.
                return null;                     // No errors.
            }

            try
            {
                ConfigBag config;
                uint version = ConfigBag.GetVersion(configuration);

                // upgrade the configuration if the version does not match current version
                if (version != ConfigBag.ConfigBagCodeVersion)
                {
                    Stream upgradedConfiguration = ConfigBag.UpgradeConfigBagVersion(configuration, version);
                    string info = string.Format(ResourceStrings.SetConfiguration_ConfigUpgrade, version, ConfigBag.ConfigBagCodeVersion);
                    SystemLogger.Instance.LogWarning(info);
                    config = ConfigBag.Load(upgradedConfiguration);
                }
                else
                {
                    config = ConfigBag.Load(configuration);
                }
                this.CurrentConfig = config;
                
                if (CurrentConfig.HasWarnings)
                {
                    SystemLogger.Instance.LogError( this.CurrentConfig.WarningListText() );
                }
                // Load warnings are only logged. Errors come back as events, or as null when there
                // are none.
                return TranslateConfigError();
            }
            catch (DacssExceptionUpgradeError ex)
            {
                ZalsavioException zalsavioException = new ZalsavioException("Error when setting configuration. " + ex.Message, ex);
                SystemLogger.Instance.LogError(zalsavioException);
                throw zalsavioException;
            }
            catch (Exception ex)
            {
                ZalsavioException zalsavioException = new ZalsavioException("Error when setting configuration. " + ex.Message, ex);
                SystemLogger.Instance.LogError(zalsavioException);
                throw zalsavioException;
            }
        }

        /// <summary>
        /// Report a ZalsavioEvent to the Plugin.
        /// </summary>
        /// <param name="report">The report.</param>
        /// <param name="type">Type of the source from which report came.</param>
        /// <returns>Success of the Report.</returns>
        public bool Report(Stream report, ReportType type)
        {
            SystemLogger.Instance.LogInfo("Received report {0}", type);
            MemoryStream mstream = new MemoryStream();
            // The current configuration is written out first, so each transform starts from the
            // saved XML of the configuration. A null CurrentConfig makes GetConfiguration throw
            // here, outside the try block, so the exception reaches the caller instead of
            // returning false.
            this.GetConfiguration(mstream);

            try
            {
                switch(type)
                {
                    case EVRALIX.Common.Zalsavio.ReportType.LastKnownGood:
                        break;

                    case EVRALIX.Common.Zalsavio.ReportType.DataSourceChanged:
                        XmlTransformer docChange = new XmlTransformer("DataSourceChanged");
                        docChange.ApplyTransform(mstream,report);
                        break;

                    case EVRALIX.Common.Zalsavio.ReportType.HardwareUpgrade:
                        XmlTransformer convChange = new XmlTransformer("HardwareUpgrade");
                        convChange.ApplyTransform(mstream,report);
                        break;

                    default:
                        SystemLogger.Instance.LogError("Received unsupported report type {0}", type);
                        // Unsupported report types are logged and return false. Every exception is
                        // also logged and turned into false, so nothing is thrown from this point
                        // on.
                        return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                SystemLogger.Instance.LogError(ex);
                return false;
            }			
            
        }

        /// <summary>
        /// Close configuration without saving any changes.
        /// </summary>
        public void CloseConfiguration()
        {
            // Any later call that needs the configuration (getting, reporting, validating or
            // setting channels) fails until a new one is set or created. Configure is the
            // exception, because it makes a new empty configuration itself.
            this.CurrentConfig = null; // Something changed, orphan object so GC cleans it up.
        }

        /// <summary>
        /// Opens the Cc Configuration editor and lets the user edit the properties.
        /// </summary>
        /// <returns></returns>
        public bool Configure(long? dataSourceId, bool browseOnly = false)
        {
            SystemLogger.Instance.LogVerbose("Configure called");

            // see if the hardware control lock can be acquired.  If it can't, TruSense is 
            // operating and hardware control can't happen
            GlobalMutexLock glock = GlobalMutexLock.GetLock(TruSenseConstants.ZalsavioHwControlMutexName);
            // A null lock means another holder, such as running acquisition, owns the hardware.
            // The editor is not opened in that case and the method reports no change.
            if (glock == null)
            {
                SystemLogger.Instance.LogError("Unable to lock hardware to allow configure (TruSense data acquisition may be running)");
                return false;
            }
            // we got the lock, so close it right away, as
            // we don't want Config editor to hold the lock
            // while it's up
            bool released = GlobalMutexLock.ReleaseLock(glock);

            if (CurrentConfig == null)
            {
                CurrentConfig = new ConfigBag(); // Need a new one before we edit.
            }

            // The snapshot is taken before editing so the edited configuration can be compared
            // against it. The method returns true only when the edit actually changed something,
            // whatever the editor's own result was.
            ConfigBag clone = CurrentConfig.CloneMe();

            ConfigBag config = CurrentConfig;

            bool? action;

            action = WpfConfigPropertyEditor.Edit(ref config, browseOnly);

            // The editor can replace the instance through the ref parameter, so the result is
            // written back to CurrentConfig.
            CurrentConfig = config;

            // Configuration had changed. Return true
            return (!CurrentConfig.IsIdentical(clone));
        }

    #endregion // Public Methods


    #region Private Properties

        /// <summary>
        /// Gets or sets the current config.
        /// </summary>
        /// <value>
        /// The current config.
        /// </value>
        public ConfigBag CurrentConfig { get; private set; } = null;

        /// <summary>
        /// Get or set the signal types for the plug-in.
        /// </summary>
        private IList<IZalsavioSignalType> SignalTypes
        {
            get
            {
                return signalTypes;
            }

            set
            {
                signalTypes = value;
                // Each assignment also updates the signal type resources from the host list, so
                // this must run before data sources or units are resolved.
                ZalsavioUtil.SignalTypeResourceReplace(value);
            }
        }

        #endregion // Private Properties

        #region Private Methods

        public void NewCurrentConfiguration(bool editConfig)
        {
            this.CurrentConfig = new ConfigBag();

            if (editConfig)
            {
                ConfigBag config = this.CurrentConfig;

                WpfConfigPropertyEditor.Edit(ref config, false /*browse only */);

                this.CurrentConfig = config;
            }
        }

        /// <summary>
        /// Enumerates the data sources from the given configuration.
        /// </summary>
        /// <param name="channelsToBeReturned">Which channel subsets to return.</param>
        /// <returns></returns>
        public IList<ZalsavioDataSource> EnumerateDataSources(ChannelsToBeReturnedType channelsToBeReturned)
        {
            IList<ZalsavioDataSource> dataSources = new List<ZalsavioDataSource>();
            // With no configuration loaded this returns an empty list, never null.
            if (this.CurrentConfig == null)
                return dataSources;

            // Get the TruSense icon.
            System.Drawing.Icon zalsavioIcon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);

            foreach (ConfigClc configClc in this.CurrentConfig.Clcs)
            {
                // Find the current clc info, if it fails, assume a default time of 15 seconds
                ClcInfo clcInfo = productDefinition.FindClc(configClc.Model);                        
                // A model missing from the product definition falls back to 15 seconds, but that
                // value is only used on P3P systems.
                uint configTime = clcInfo != null ? clcInfo.ConfigurationTimeSeconds : 15;                

                // If is not P3P, we don't want to use configuration time as a pre sample time.
                if (!SystemIntraClassMessaging.Instance.IsP3PSystem)
                    configTime = 0;
                                
                // Add the zalsavio data source
                foreach (ConfigImplant configImplant in configClc.Implants)
                {
                    // Ignored implants produce no data source, so none of their channels are
                    // listed under any filter.
                    if (configImplant.IsIgnored)
                        continue;

                    ImplantInfo implantInfo = productDefinition.FindImplantInfo(configImplant.Model);
                    if (implantInfo == null)
                    {
                        // An implant model that is missing from the product definition aborts the
                        // whole enumeration, even if other devices are valid. A missing soft
                        // channel template, by contrast, only logs a warning and skips that
                        // channel.
                        throw new DacssException("Cannot find the product definition for ImplantInfo: ", configImplant.Model, configImplant.Serial);                        
                    }

                    // Copy over the relevant information
                    ZalsavioDataSource dataSource = new ZalsavioDataSource((int)configImplant.Serial);

                    dataSource.Label = configImplant.Name;
                    dataSource.Description = string.Format("{0} {1}", configImplant.Model, configImplant.Serial);
                    dataSource.Location = string.Format("{0}", configImplant.Clc.DefaultName());
                    dataSource.SourceType = EVRALIX.Common.Zalsavio.ZalsavioDataSourceType.Device;
                    dataSource.BatteryTrigger = implantInfo.BattTriggerMv;
                    dataSource.BatteryWarrantyDays = implantInfo.BattBurnDays;
                    // The pre-sample time is the implant's own pre-sample time plus the receiver
                    // configuration time. On non-P3P systems configTime has already been set to
                    // zero, so only the implant value counts.
                    dataSource.PreSampleSeconds = (int)(implantInfo.PreSampleTime + configTime);
                    dataSource.PostSampleSeconds = (int)implantInfo.PostSampleTime;                   
                    dataSource.Image = zalsavioIcon;

                    // Add the channels for this implant.
                    foreach (ConfigChannel channel in configImplant.Channels)                     
                    {                        
                        // return requested channels 
                        if(IsIncluded(channel.EnableChannel, channelsToBeReturned))
                        {
                            var signalType = SignalTypeDefinitionResource.Resource.FindOrDefault(channel.SignalTypeId);
                            ZalsavioChannel zalsavioChannel = new ZalsavioChannel()
                            {
                                Enabled = channel.EnableChannel,
                                Label = channel.Description,
                                Units = signalType != null ? signalType.Units : "",
                                ChannelNumber = (int)channel.ChannelId,
                                TicksPerSample = (TimeSpan.TicksPerSecond / channel.SampRateUser),
                                LowerLimit = channel.RangeLower,
                                UpperLimit = channel.RangeUpper,
                                PowerMode = EVRALIX.Common.Zalsavio.PowerMode.Active,
                                SignalTypeId = channel.SignalTypeId,
                                FilterCutoff = (float)channel.Filter                               
                            };

                            dataSource.Channels.Add(zalsavioChannel);
                        }
                    }

                    // Add the Soft channels
                    foreach(ConfigSoftChannel softChannel in configImplant.SoftChannels)
                    {
                        // return requested channels 
                        if (IsIncluded(softChannel.EnableChannel, channelsToBeReturned))
                        {
                            SoftChannelSources source = softChannel.SoftChannelSource;
                            ConfigSoftChannel templateEntry = ProductDefinition.FindSoftChannelTemplate(source);
                            if (templateEntry == null)
                            {
                                SystemLogger.Instance.LogWarning("Cannot find the common soft channel information for soft channel source: {0}", source);
                                continue;
                            }

                            var signalType = SignalTypeDefinitionResource.Resource.FindOrDefault(softChannel.SignalTypeId);
                            ZalsavioChannel zalsavioChannel = new ZalsavioChannel()
                            {
                                Enabled = softChannel.EnableChannel,
                                Label = softChannel.Description,
                                Units = signalType != null ? signalType.Units : "",
                                ChannelNumber = (int)softChannel.SoftChannelSource,
                                PowerMode = EVRALIX.Common.Zalsavio.PowerMode.Active,
                                TicksPerSample = (TimeSpan.TicksPerSecond / templateEntry.SampRateUser),
                                LowerLimit = templateEntry.RangeLower,
                                UpperLimit = templateEntry.RangeUpper,
                                SignalTypeId = templateEntry.SignalTypeId,                                                        
                            };

                            dataSource.Channels.Add(zalsavioChannel);
                        }
                    }


                    dataSources.Add(dataSource);

                    if (SystemLogger.Instance.IsLoggingVerbose)
                    {
                        string logInfo = ReflectionUtil.ToStringDisplayProperties(dataSource);
                        SystemLogger.Instance.LogVerbose("Data source created:{0}",logInfo);
                    }
                }
            }

            return dataSources;                
        }

        //
        // Helper function to compare want versus actual for a channel the aquisition engine will be required to aquire when 
        // set when given the input parameter (reqIncl).
        // enableChannel:  Value of configuration setting indicating whether channel is enabled
        // reqIncl:  Aquisition engine provided value indicating which channel subsets will be returned (all, enabled, disabled)
        //
        private static bool IsIncluded(bool enableChannel, ChannelsToBeReturnedType reqIncl)
        {
            var included = false;

            switch (reqIncl)
            {
                case ChannelsToBeReturnedType.EnabledNonSuspended:
                    if (enableChannel)
                        included = true;
                    break;
                case ChannelsToBeReturnedType.DisabledSuspended:
                    if (!enableChannel)
                        included = true;
                    break;
                // Every value not named in this switch returns false, so those requests get no
                // channels at all.
                case ChannelsToBeReturnedType.AllNonSuspended:
                    included = true;
                    break;

            }
            return included;
        }


        /// <summary>
        /// Gets the configurable source.
        /// </summary>
        /// <param name="sourceId">The source id.</param>
        /// <returns></returns>
        public ConfigImplant GetSource(uint sourceId)
        {
            return CurrentConfig.FindImplant(sourceId);            
        }
      

        /// <summary>
        /// Sets the channel settings.
        /// </summary>
        /// <param name="dataSourceId">The data source id.</param>
        /// <param name="channelSettings">The channel settings.</param>
        public void SetChannelSettings(long dataSourceId, IForcibleChannelSettings channelSettings)
        {            
            // The id arrives as a long and is cast to uint. Values outside the uint range wrap
            // around, and the cast does not check them.
            ConfigImplant implant = GetSource((uint)dataSourceId);

            // An unknown data source id is ignored without any log entry, so the caller gets no
            // sign that nothing was applied.
            if (implant == null)
            {

                return;
            }

            foreach (ConfigChannel cfgChannel in implant.Channels)
            {
                // Hardware channels are checked before soft channels. A match with TicksPerSample
                // of zero falls through and leaves that channel unchanged, so the settings can
                // then reach a soft channel that has the same number.
                if ((long)cfgChannel.ChannelId == channelSettings.ChannelNumber)
                {
                    long ticks = channelSettings.TicksPerSample;
                    if (ticks != 0)
                    {
                        cfgChannel.EnableChannel = channelSettings.Enabled;
                        // Inverse of the tick conversion in EnumerateDataSources: 10,000,000 ticks
                        // per second divided by the tick count gives samples per second, for
                        // example 20,000 ticks gives 500. The ticks != 0 check guards this
                        // division. The cast to short keeps only the low 16 bits, so the result is
                        // exact only while the rate stays within the short range.
                        cfgChannel.SampRateUser = (short)(TimeSpan.TicksPerSecond / ticks);
                        return;
                    }
                }
            }

            foreach (ConfigSoftChannel softChannel in implant.SoftChannels)
            {
                // Unlike the hardware loop, this loop does not stop at the first match, so every
                // soft channel with this source number gets the enabled flag. The sample rate of a
                // soft channel is never changed here.
                if ((int)(softChannel.SoftChannelSource) == channelSettings.ChannelNumber)
                {
                    softChannel.EnableChannel = channelSettings.Enabled;
                }
            }
        }

        /// <summary>
        /// Validates current confitguration, translates any errors into ZalsavioEvents.
        /// </summary>
        /// <returns></returns>
        public IList<ZalsavioEvent> ValidateConfiguration()
        {
            // The result of Validate is not used. What this method reports depends only on the
            // Errors list that Validate leaves on the configuration.
            bool valid = this.CurrentConfig.Validate();
            

            return TranslateConfigError();
        }

        // Convert our error strings into ZALSAVIOEvents
        private List<ZalsavioEvent> TranslateConfigError()
        {
           
            var lZalsavioErrors = new List<ZalsavioEvent>();
            // This throws if CurrentConfig is null, for example after CloseConfiguration, because
            // no null check is made here.
            foreach (string strerror in CurrentConfig.Errors())
            {
                lZalsavioErrors.Add(new ZalsavioEvent(this.ZalsavioId, this.ZalsavioName, strerror, null, null, null));
            }
            // This returns null, not an empty list, when there are no errors. Callers therefore
            // have to check for null before iterating.
            return (lZalsavioErrors.Count > 0) ? lZalsavioErrors : null;
        }
        #endregion // Private Methods
    }
}
