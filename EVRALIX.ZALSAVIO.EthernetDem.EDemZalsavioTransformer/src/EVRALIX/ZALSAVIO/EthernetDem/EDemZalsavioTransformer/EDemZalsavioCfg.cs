/*
 * Adapts an eDem configuration bag to the host's IZalsavioCfg contract. It loads, saves, upgrades
 * and validates configuration streams, opens the config editor, renders XSL reports, and turns
 * configured implants and channels into data sources with mapped signal types. CurrentConfig is
 * the state every public method works on: SetConfiguration, NewCurrentConfiguration, Configure and
 * CloseConfiguration replace it, while GetConfiguration, Report, EnumerateDataSources, GetSource
 * and SetChannelSettings read it. Init swaps the constructor's default product definition for the
 * embedded one, and Application must be set before signal types are first mapped. Diagnose and
 * Configure both probe a global hardware-control mutex and back off when it is held elsewhere.
 */
namespace EVRALIX.ZALSAVIO.EthernetDem.EDemZalsavioTransformer
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    using EVRALIX.Common;
    using EVRALIX.Common.Zalsavio;
    using EVRALIX.Common.Logging;
    using EVRALIX.ZALSAVIO.Common.DiagnosticTransformer;
    using EVRALIX.ZALSAVIO.Common.Framework.Communication;
    using EVRALIX.ZALSAVIO.Common.Framework.Interfaces;
    using EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef;
    using DemXmlTransforms;

    public class EDemZalsavioCfg : IZalsavioCfg, IDisposable
    {
        #region Fields

        private DiagnosticProxy diagnosticProxy;

        private ITransformController zalsavioTransformController;

        private const int MajorVersion = 1;

        private IFusion application;

        private EdemConfigBag currentConfig;

        /// <summary>
        /// Cache shared by every instance, keyed by product signal type id. ZalsavioSignalTypesById
        /// fills it on first use with the Application set at that moment, and it is never rebuilt
        /// afterwards.
        /// </summary>
        private static Dictionary<Guid, IZalsavioSignalType> signalTypes;

        private EDemProductDefinition edemProductDef;

        #endregion

        #region Constructors

        public EDemZalsavioCfg()
        {
            // Starts with an empty bag, so GetConfiguration and Configure work before any stream
            // has been loaded.
            CurrentConfig = new EdemConfigBag();
            edemProductDef = new EDemProductDefinition();

            diagnosticProxy = new DiagnosticProxy();
        }

        #endregion


        #region IZalsavioCfg Members

        public Guid ZalsavioId => EdemConstants.ZalsavioId;

        public string ZalsavioName => EdemConstants.ZalsavioName;

        public IFusion Application
        {
            get
            {
                return this.application;
            }

            set
            {
                this.application = value;
            }
        }

        public ITransformController ZalsavioTransformController
        {
            get
            {
                return this.zalsavioTransformController;
            }
            set
            {
                this.zalsavioTransformController = value;
            }
        }

        public void Init()
        {
            try
            {
                // Replaces the default definition built in the constructor. Product lookups in
                // EnumerateDataSources use whichever definition is current.
                edemProductDef = EDemProductDefinitionResource.Resource;
                if (edemProductDef == null)
                {
                    // Thrown inside the try, so this null case also passes through the catch
                    // below, where it is logged as fatal and rethrown.
                    throw new DacssExceptionNullValue($"Init: {nameof(edemProductDef)}");
                }
            }
            catch (Exception ex)
            {
                string msg = $"Failed to parse embedded resource from Quint.Api. Download the initial config to clear this error.\n{ex}";
                SystemLogger.Instance.LogFatal(msg);
                throw;
            }
        }

        /// <summary>
        /// Managed cleanup runs only when disposing is true; the finalizer path (false) does
        /// nothing because the proxy is the only resource held.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            if (this.diagnosticProxy != null)
            {
                this.diagnosticProxy.Dispose();
                this.diagnosticProxy = null;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Diagnose()
        {
            try
            {
                // Acquiring and immediately releasing the lock only probes whether another process
                // holds hardware control; a null lock means it does, and the UI is not launched.
                var lck = GlobalMutexLock.GetLock(EdemConstants.ZalsavioHwControlMutexName);
                if (lck == null)
                {
                    SystemLogger.Instance.LogInfo("\nCannot launch PwrPax edit program when in use in {0} FTA/RTA", this.ZalsavioName);
                    return;
                }

                GlobalMutexLock.ReleaseLock(lck);

                // Connects the proxy, rescans UPnP and then launches the UI, in that order. Any
                // failure along the way is wrapped in a ZalsavioException carrying the original as
                // its inner exception.
                this.diagnosticProxy.Init("transformer", EdemConstants.ConfigServicePort, EdemConstants.ConfigTransformerName);
                this.diagnosticProxy.RescanUpnp();

                this.diagnosticProxy.LaunchUi(MxMessageSets.UPNP_TCP);
            }
            catch (Exception ex)
            {
                throw new ZalsavioException(string.Format("Can not connect to transformer process: {0}", ex.Message), ex);
            }
        }

        public void GetConfiguration(Stream configuration)
        {
            // Null only after CloseConfiguration; the constructor and SetConfiguration always
            // leave a bag in place.
            if (this.currentConfig == null)
            {
                throw new ZalsavioException(this.ZalsavioId, this.ZalsavioName, "Configuration not set.");
            }

            this.currentConfig.Save(configuration);
        }

        public IList<ZalsavioEvent> SetConfiguration(Stream configuration, bool hasHwControl)
        {
            // A null stream is not an error: it resets to a fresh empty bag without opening the
            // editor and reports no events.
            if (configuration == null)
            {
                this.NewCurrentConfiguration(false);
                return null;
            }

            try
            {
                EdemConfigBag newConfig;

                // Version 2 is the format Load reads directly. Any other version is upgraded into
                // a new stream first, and a warning records the old and new versions, e.g. 1 to 2.
                uint configVersion = EdemConfigBag.GetVersion(configuration);

                if (configVersion != 2u)
                {
                    Stream streamToUse = EdemConfigBag.UpgradeConfigBagVersion(configuration, configVersion);

                    string msg = string.Format(Messages.SetConfiguration_ConfigUpgrade, configVersion, 2u);
                    SystemLogger.Instance.LogWarning(msg);
                    newConfig = EdemConfigBag.Load(streamToUse);
                } 
                else
                {
                    newConfig = EdemConfigBag.Load(configuration);
                }

                // The new bag is installed before validation, so a config with validation errors
                // still becomes current; the errors are only returned as events.
                this.CurrentConfig = newConfig;

                // Warnings from loading are logged at error level but do not stop the load or
                // appear in the returned events.
                if (this.CurrentConfig.HasWarnings)
                {
                    SystemLogger.Instance.LogError(this.CurrentConfig.WarningListText());
                }

                return this.ValidateCurrentConfig();
            }
            catch (DacssExceptionUpgradeError upgradeError)
            {
                ZalsavioException zalsavioException = new ZalsavioException("Config file upgrade error: " + upgradeError.Message, upgradeError);
                SystemLogger.Instance.LogError(zalsavioException);
                throw zalsavioException;
            }
            catch (Exception e)
            {
                ZalsavioException zalsavioException = new ZalsavioException("Invalid Configuration: " + e.Message, e);
                SystemLogger.Instance.LogError(zalsavioException);
                throw zalsavioException;
            }
        }

        public bool Report(Stream report, ReportType type)
        {
            SystemLogger.Instance.LogInfo("Report type: {0}", type);

            MemoryStream configStream = new MemoryStream();
            // Serialized before the try, so a closed configuration throws to the caller instead of
            // returning false. NoReport also serializes the config first.
            this.GetConfiguration(configStream);

            try
            {
                switch (type)
                {
                    case ReportType.NoReport:
                        return true;
                    case ReportType.ConfigReport:
                        // Each supported report type selects an XSL transform by name and
                        // transforms the serialized config XML straight into the caller's stream.
                        ResourceXslTransformer configReport = new ResourceXslTransformer("EDem Configuration Report");
                        configReport.TransformXml(configStream, report);
                        break;

                    case ReportType.DetailedHealthCheckReport:
                        ResourceXslTransformer healthCheckReport = new ResourceXslTransformer("EDem Implant Health Check Report");
                        healthCheckReport.TransformXml(configStream, report);
                        break;

                    default:
                        SystemLogger.Instance.LogError("{0} is not supported for EDem FIU/FBU", type);
                        return false;
                }
            }
            catch (Exception ex)
            {
                // Transform failures are logged and turned into a false result rather than thrown.
                SystemLogger.Instance.LogError(ex);
                return false;
            }

            return true;
        }

        public void CloseConfiguration()
        {
            this.CurrentConfig = null;
        }

        public bool Configure(long? dataSourceId, bool browseOnly = false)
        {
            // Same probe as Diagnose: if another process holds the hardware-control mutex, editing
            // is refused and false is returned.
            var lck = GlobalMutexLock.GetLock(EdemConstants.ZalsavioHwControlMutexName);
            if (lck == null)
            {
                SystemLogger.Instance.LogError("eDem configure locked out by Diagnostic operation");
                return false;
            }

            GlobalMutexLock.ReleaseLock(lck);

            if (this.CurrentConfig == null)
            {
                this.CurrentConfig = new EdemConfigBag();
            }

            // Snapshot taken so the result can tell whether the editor changed anything.
            var configBeforeEdit = this.CurrentConfig.CloneMe();

            // The field is passed by ref rather than the property, so the editor can replace the
            // bag object itself as well as edit it in place.
            EdemConfigEditor.EdemConfigEditor.Edit(ref this.currentConfig, browseOnly);

            bool matchesBeforeEdit = this.CurrentConfig.IsIdentical(configBeforeEdit);

            // True only when the edited config differs from the snapshot; cancelling or making no
            // change gives false.
            return !matchesBeforeEdit;
        }

        public EdemConfigBag CurrentConfig
        {
            get { return this.currentConfig; } 
            // Private setter: outside code can read the current bag but must replace it through
            // SetConfiguration, NewCurrentConfiguration, Configure or CloseConfiguration.
            private set{ this.currentConfig = value; }
        }

        public void NewCurrentConfiguration(bool editConfig)
        {
            // The previous configuration is discarded even when editConfig is false.
            this.CurrentConfig = new EdemConfigBag();
            if (editConfig == false)
            {
                return;
            }

            EdemConfigEditor.EdemConfigEditor.Edit(ref this.currentConfig, false);
        }

        public IList<ZalsavioDataSource> EnumerateDataSources(ChannelsToBeReturnedType channelsToBeReturned)
        {
            List<ZalsavioDataSource> zalsavioDataSourceList = new List<ZalsavioDataSource>();
            if (this.CurrentConfig == null)
            {
                // With no configuration loaded the result is an empty list, never null.
                return zalsavioDataSourceList;
            }


            //Just use the Edem Transformer icon from our executable
            Icon icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);

            // Builds one data source per non-ignored implant across all eDems. An unknown implant
            // model, a channel missing from the implant info, or an unsupported signal type throws
            // and aborts the whole enumeration.
            foreach (ConfigEdem edem in this.CurrentConfig.Edems)
            {
                EDemInfo eDemInfo = this.edemProductDef.FindEDemOrDefault(edem.Model);
                // Extra pre-sample time for configuring the eDem applies only on P3P systems and
                // only when the model is found; otherwise it is 0.
                uint configurationTime = eDemInfo == null ? 0 : eDemInfo.ConfigurationTimeSeconds;
                if (SystemIntraClassMessaging.Instance.IsP3PSystem == false)
                {
                    configurationTime = 0;
                }

                foreach (ConfigImplant impl in edem.Implants)
                {
                    if (impl.IsIgnored)
                    {
                        continue;
                    }

                    ImplantInfo info = this.edemProductDef.FindImplantInfo(impl.Model);
                    if (info == null)
                    {
                        string msg = $"Implant Model number not recognized {impl.Model} {impl.Serial}";
                        throw new DacssException(msg);
                    }

                    // Each receiver name is appended with a leading space, so receivers A and B
                    // give " A B", which then sits inside the brackets of Location.
                    string locationString = impl.Rxs.Aggregate(
                        "", (current, rx) => current + $" {rx.DefaultName()}");

                    // The aggregate implant id becomes the data source id; GetSource later splits
                    // that id back into type id and serial.
                    var ds = new ZalsavioDataSource((long)impl.AggregateImplantId)
                        {
                            Label = impl.Name,
                            Description = $"{impl.ModelName} {impl.Serial}",
                            Location = $"eDem({impl.Edem.DefaultName()})_Implants@[{locationString}]",
                            SourceType = ZalsavioDataSourceType.Implant,
                            BatteryTrigger = info.MinBatteryVoltage,
                            BatteryWarrantyDays = info.BatteryWarrantyDays,
                            PreSampleSeconds = (int)(info.PreSampleTime + configurationTime),
                            PostSampleSeconds = (int)info.PostSampleTime + 1,
                            Image = icon,
                        };

                    foreach (ConfigChannel channel in impl.Channels)
                    {
                        // Filters by enabled state as requested; skipped channels are not checked
                        // against the product definition at all.
                        if (!ReturnChannelOfType(channel.EnableChannel, channelsToBeReturned))
                        {
                            continue;
                        }

                        EDemChannelInfo channelInfo = info.Channels.FirstOrDefault(c => c.ChannelIndex == channel.ChannelIndex);
                        if (channelInfo == null)
                        {
                            throw new DacssException($"Edem firmware does not include configured channel {channel.ChannelIndex} {impl.Serial}");
                        }

                        EDemSignalTypeInfo signalTypeIdInfo =
                            this.edemProductDef.EDemSignalTypes.FirstOrDefault(s => s.SignalTypeId == channel.SigTypeId);
                        if (signalTypeIdInfo == null)
                        {
                            throw new DacssException($"Edem firmware does not support channel signal type {channel.SigTypeId} {impl.Serial}");
                        }

                        // Maps the product's signal type to a host signal type, possibly a
                        // substitute; the indexer throws if the id was never cached.
                        IZalsavioSignalType signalType = this.ZalsavioSignalTypesById[signalTypeIdInfo.SignalTypeId];
                        // TicksPerSample is one second in ticks divided by the user sample rate:
                        // 1000 samples/s gives 10,000,000 / 1000 = 10,000 ticks. A rate of 0 or
                        // less gives 0.
                        ZalsavioChannel zalsavioChannel = new ZalsavioChannel
                            {
                                Enabled = channel.EnableChannel,
                                Label = signalType.Description,
                                Units = signalType.Units,
                                ChannelNumber = (int)channel.ChannelIndex,
                                TicksPerSample = (channel.SampRateUser > 0) ? (TimeSpan.TicksPerSecond / channel.SampRateUser) : 0,
                                LowerLimit = signalTypeIdInfo.LowerLimit,
                                UpperLimit = signalTypeIdInfo.UpperLimit,
                                PowerMode = PowerMode.Mode2,
                                SignalTypeId = signalType.SignalTypeId,
                                FilterCutoff = channel.FilterCutoff
                            };
                        ds.Channels.Add(zalsavioChannel);
                    }

                    zalsavioDataSourceList.Add(ds);

                    // The property dump is built only when verbose logging is on.
                    if (SystemLogger.Instance.IsLoggingVerbose)
                    {
                        string output = ReflectionUtil.ToStringDisplayProperties(ds);
                        SystemLogger.Instance.LogVerbose(output + "\n");
                    }
                }
            }

            return zalsavioDataSourceList;
        }

        private Dictionary<Guid, IZalsavioSignalType> ZalsavioSignalTypesById
        {
            get
            {
                // Built once per process. A product id the host already knows maps to itself;
                // otherwise fixed groups of product ids map onto one host id each, and any id in
                // no group throws.
                if (signalTypes == null)
                {
                    signalTypes = new Dictionary<Guid, IZalsavioSignalType>();
                    foreach (EDemSignalTypeInfo info in this.edemProductDef.EDemSignalTypes)
                    {

                        Guid zalsavioSignalType;
                        if (this.Application.SignalTypes.FirstOrDefault(t => t.SignalTypeId == info.SignalTypeId) != null)
                        {
                            zalsavioSignalType = info.SignalTypeId;
                        }
                        else if (info.SignalTypeId == new Guid("e2b31f00-bb79-429f-9a55-56f28e63229d") ||  // Axial Root Mean Square
                              info.SignalTypeId == new Guid("bb1e6c20-87f2-4f97-bf19-aded75bf6ac3"))   // Axial Mean
                        {
                                zalsavioSignalType = new Guid("f23bf70d-d587-44dc-89b0-fdb0d4470592");       // Flap Root Mean Square
                        }
                        else if (info.SignalTypeId == new Guid("c4484bcc-fde0-4d9e-ac14-7f66030ba52b") || // IBP Root Mean Square
                              info.SignalTypeId == new Guid("e3ecbb23-39e6-4f8f-acfd-82952de8f1a6"))   // IBP Mean
                        {
                            zalsavioSignalType = new Guid("598c7a50-4196-472c-9340-f8b363ad45d5");         // Flapwise Root Mean Square
                        }
                        else if (info.SignalTypeId == new Guid("16ccc56a-9e9d-495d-88ec-26eef7bb40bf"))  // Torsion Mean
                        {
                            zalsavioSignalType = new Guid("6972c25b-80e9-4839-8773-74015b208361");           // Torsion RMS
                        }
                        else if (info.SignalTypeId == new Guid("ebc74306-c451-4181-81b7-17d04e16d1ef") || // Ice Builder Mean
                              info.SignalTypeId == new Guid("ec0f29f0-9f29-4b8b-ac62-c067c4acb639"))   // Ice Builder RMS
                        {
                            zalsavioSignalType = new Guid("ae32fb03-58b3-4fa6-aba6-f3acecc8f74b");      // Edgewise Root Mean Square
                        }
                        else if (info.SignalTypeId == new Guid("cb7c182a-7f64-4dc4-8a23-f187ce189d3b") ||
                              info.SignalTypeId == new Guid("4dc626de-17aa-4a82-9e18-ebb318886ece") ||
                              info.SignalTypeId == new Guid("167f7b5b-17d7-4183-ae11-75c90954db6f") ||
                              info.SignalTypeId == new Guid("8cd878e9-e432-4b19-b2bf-e12b9933c513") ||
                              info.SignalTypeId == new Guid("8875360d-84eb-4260-aaf4-a24fbda685e2") ||
                              info.SignalTypeId == new Guid("c4ba0572-3785-4eb9-a28a-797f8e632a28") ||
                              info.SignalTypeId == new Guid("f1bb7b1b-60b8-4749-8e60-bbe95cfcff22") ||
                              info.SignalTypeId == new Guid("fd3bc4f3-49df-4ef5-bd26-5f205f0753ea"))
                        {
                            zalsavioSignalType = new Guid("55afcc9e-b19f-410d-bea9-d3c1a6c016e9");  // Foundation Acceleration [g]
                        }
                        else
                        {
                            throw new DacssExceptionInvalidCondition("Unknown signal type to map yaw rms", info.Description);
                        }

                        // First throws if the host has no signal type with the chosen id, and Add
                        // throws if two product entries share a SignalTypeId.
                        var foundType = this.Application.SignalTypes.First(t => t.SignalTypeId == zalsavioSignalType);
                        signalTypes.Add(info.SignalTypeId, foundType );
                    }
                }

                return signalTypes;
            }
        }
        /// <summary>
        /// Any enum value not listed below yields false, so no channels are returned for it.
        /// </summary>
        private static bool ReturnChannelOfType(bool channelEnabledValue, ChannelsToBeReturnedType channelsToBeReturned)
        {
            bool returnChannelObject = false;
            switch (channelsToBeReturned)
            {
                case ChannelsToBeReturnedType.EnabledOnly:
                    if (channelEnabledValue)
                    {
                        returnChannelObject = true;
                    }

                    break;

                case ChannelsToBeReturnedType.DisabledOnly:
                    if (!channelEnabledValue)
                    {
                        returnChannelObject = true;
                    }

                    break;

                case ChannelsToBeReturnedType.All:
                    returnChannelObject = true;
                    break;
            }

            return returnChannelObject;
        }


        
        public ConfigImplant GetSource(ulong sourceId)
        {
            // The high 32 bits of the id are the implant type and the low 32 bits the serial:
            // 0x0000000500000007 gives type 5 and serial 7.
            var typeId = (uint)(sourceId >> 32);
            var serial = (uint)(sourceId & 0xFFFFFFFF);
            return this.CurrentConfig.FindImplant(typeId, serial);
        }

        public void SetChannelSettings(long dataSourceId, IForcibleChannelSettings channelSettings)
        {
            ConfigImplant impl = this.GetSource((ulong)dataSourceId);
            if (impl == null)
            {
                return;
            }

            foreach (ConfigChannel c in impl.Channels)
            {
                // Updates only the first channel with a matching index that has a nonzero
                // TicksPerSample; a zero value skips that channel without dividing by zero.
                if (c.ChannelIndex == channelSettings.ChannelNumber)
                {
                    if (channelSettings.TicksPerSample == 0)
                    {
                        continue;
                    }

                    c.EnableChannel = channelSettings.Enabled;
                    // The reverse of the conversion in EnumerateDataSources: 10,000 ticks per
                    // sample gives 10,000,000 / 10,000 = 1000 samples per second.
                    c.SampRateUser = (short)(TimeSpan.TicksPerSecond / channelSettings.TicksPerSample);

                    // don't modify channel filter cutoff here, that value comes from PDF, anything else would be a surprise to users
                    break;
                }
            }
        }
        #endregion

        public IList<ZalsavioEvent> ValidateConfiguration()
        {
            // Validate runs before errors are collected, so the events reflect the bag as it is
            // now, including edits made through SetChannelSettings.
            this.CurrentConfig.Validate();
            return this.ValidateCurrentConfig();
        }

        /// <summary>
        /// Wraps each configuration error in an event for this product. It returns null rather than
        /// an empty list when there are no errors, so callers must check for null.
        /// </summary>
        private List<ZalsavioEvent> ValidateCurrentConfig()
        {
            var unexpandedErrorList = this.CurrentConfig.Errors().Select(
                error => new ZalsavioEvent(this.ZalsavioId, this.ZalsavioName, error));
            List<ZalsavioEvent> statesOfConcern = unexpandedErrorList.ToList();
            if (statesOfConcern.Count == 0)
            {
                return null;
            }

            return statesOfConcern;
        }
    }
}
