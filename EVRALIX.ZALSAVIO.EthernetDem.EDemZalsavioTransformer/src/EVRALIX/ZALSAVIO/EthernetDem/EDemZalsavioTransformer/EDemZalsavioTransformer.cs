/*
 * Receives messages of the EDem message set from the framework, queues them, and turns them into
 * client events, implant and edem state changes, and sampled data on a worker thread.
 * IncomingMessage filters each message and enqueues it with its timestamp; the base queue thread
 * calls ProcessItem, which maps error codes and dispatches on the command code to handlers that
 * update _dacssStatus and report through PassEvent. PassEvent always logs, but raises
 * ZalsavioEventRaised, asynchronously, only while HasHwControl is true and a client has
 * subscribed. SetConfiguration loads and validates an EdemConfigBag, and RefreshConfig/NewConfig
 * rebuild _dacssStatus and one started DeviceConfig per edem. Regaining hardware control rebuilds
 * the devices, releasing it puts implants in standby, and SetSampling turns power-mode requests
 * into sampling commands whose data reaches ReadDataPacket through _dataQueue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DemXmlTransforms;
using EVRALIX.Common;
using EVRALIX.Common.Zalsavio;
using EVRALIX.Common.Logging;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.Configuration;
using EVRALIX.ZALSAVIO.Common.Framework.Interfaces;
using EVRALIX.ZALSAVIO.Common.Framework.UPnP;
using EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef;
using EVRALIX.ZALSAVIO.EthernetDem.EDemProtocol;
using EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemZalsavioTransformer
{
    /// <summary>
    ///   Implements a Transformer per the ZALSAVIO standard. A transformer acts as a glue layer
    ///   between the framework and wireless devices to abstract the low level protocol operations.
    /// </summary>
    public class EDemZalsavioTransformer : ThreadableQueue<Pair<MxMessage, DateTime>>, ITransformer, IZalsavioAcq, IDisposable
    {
        /// <summary>
        /// Lower bound for the thread pool's minimum worker threads, applied in the constructor.
        /// Device shutdown runs through Parallel.ForEach, client events are raised with BeginInvoke
        /// and disconnect handling is queued with QueueUserWorkItem, so all three draw on the pool.
        /// </summary>
        private const int MinWorkerThreads = 20;

        /// <summary>
        /// Set only at the end of a successful Init and cleared by Dispose. While it is true a
        /// second Init returns false and changes nothing.
        /// </summary>
        private bool _isInitialized;
        private ITransformController _transformController;
        /// <summary>
        /// Live status of every configured edem and implant, looked up by connection id, serial or
        /// name in nearly every handler. NewConfig replaces the whole object, so status objects
        /// fetched before a refresh are no longer the ones in use.
        /// </summary>
        private DacssStatus _dacssStatus;
        /// <summary>
        /// Current configuration. It is passed by reference to the editor, replaced only after a
        /// successful load and validation, and reset to an empty bag when SetConfiguration gets a
        /// null stream.
        /// </summary>
        private EdemConfigBag _dacssConfiguration;
        /// <summary>
        /// Data packet queue. Init binds it to the client's ManualResetEvent, SetSampling hands it
        /// to each implant's signal processor, and ReadDataPacket drains it.
        /// </summary>
        private readonly DataQueue _dataQueue = new DataQueue();
        /// <summary>
        /// Kept so that Dispose can unsubscribe exactly the handler that Init added.
        /// </summary>
        private EventHandler<ZalsavioEventArgs> _clientEventHandler;
        /// <summary>
        /// Backing flag for HasHwControl. It is only read or written under _hwControlLock.
        /// </summary>
        private bool _hasHwControl;
        /// <summary>
        /// Lock object obtained under EdemConstants.ZalsavioHwControlMutexName while hardware
        /// control is held. It is released when control is given up.
        /// </summary>
        private GlobalMutexLock _hwControlMutex;
        /// <summary>
        /// One DeviceConfig per configured edem. NewConfig fills and starts them, and both
        /// CloseAllDevices variants shut them down and empty the list.
        /// </summary>
        private readonly List<DeviceConfig> _dataForEachDevice = new List<DeviceConfig>();
        private readonly object _hwControlLock = new object();
        /// <summary>
        /// Hardware models from the product definition resource. They are rebuilt on each Init call
        /// so that every model gets an EDem message set subscription.
        /// </summary>
        private readonly List<uint> _allKnownHardwareModels = new List<uint>();

        /// <summary>
        /// Starts without a controller. Init(controller, ...) or InitChild, through the controller
        /// factory, supplies one later.
        /// </summary>
        public EDemZalsavioTransformer() : this(null)
        {
        }

        /// <summary>
        /// The base queue gets ThreadExceptionHandler, so exceptions on its worker thread are
        /// logged as fatal. An empty configuration and status are created here so that handlers and
        /// lookups work before any configuration has been loaded.
        /// </summary>
        public EDemZalsavioTransformer(ITransformController transformController) : base(ThreadExceptionHandler)
        {
            _transformController = transformController;
            _dacssConfiguration = new EdemConfigBag();
            _dacssStatus = new DacssStatus();
            Description = GetType().Name;
            EnsureMinThreadPoolThreads();
        }

        /// <summary>
        /// Client event. It is only raised from PassEvent, through BeginInvoke, and only while
        /// hardware control is held.
        /// </summary>
        private event EventHandler<ZalsavioEventArgs> ZalsavioEventRaised;

        public string Description { get; set; }

        public Guid ZalsavioId => EdemConstants.ZalsavioId;

        public string ZalsavioName => EdemConstants.ZalsavioName;

        public IFusion Application { get; set; }

        /// <summary>
        /// Reading takes _hwControlLock. Setting to true acquires the named lock (throwing if that
        /// fails), sets the flag and rebuilds the devices through RefreshConfig. Setting to false
        /// releases the lock (throwing if that fails) and clears the flag. The controller is then
        /// told of the change.
        /// </summary>
        private bool HasHwControl
        {
            get
            {
                lock (_hwControlLock)
                {
                    return _hasHwControl;
                }
            }
            set
            {
                lock (_hwControlLock)
                {
                    // Setting the same value again only logs a trace and returns before the
                    // broadcast. The controller therefore hears only real transitions: calling
                    // RegainHwControl twice sends one regain event.
                    if (_hasHwControl == value)
                    {
                        SystemLogger.Instance.LogTrace(StringTable.DecodeString(7914), _hasHwControl);
                        return;
                    }

                    if (value)
                    {
                        // If no lock is returned, the exception leaves _hasHwControl false, and
                        // neither RefreshConfig nor the broadcast runs.
                        _hwControlMutex = GlobalMutexLock.GetLock(EdemConstants.ZalsavioHwControlMutexName);
                        if (_hwControlMutex == null)
                        {
                            SystemLogger.Instance.LogFatal(StringTable.DecodeString(8039));
                            throw new DacssException(StringTable.DecodeString(8164));
                        }

                        // The flag is set before RefreshConfig, so anything that checks
                        // HasHwControl while devices restart already sees control held. Monitor
                        // locks are reentrant, so such a check on this thread does not block.
                        _hasHwControl = true;

                        // Rebuilds _dacssStatus and restarts one DeviceConfig per edem from the
                        // current configuration, so regaining control always starts from freshly
                        // created devices.
                        RefreshConfig();
                    }
                    else
                    {
                        // If the release fails, the throw keeps _hasHwControl true and skips the
                        // release broadcast.
                        if (!GlobalMutexLock.ReleaseLock(_hwControlMutex))
                        {
                            SystemLogger.Instance.LogFatal(StringTable.DecodeString(8281));
                            throw new DacssException(StringTable.DecodeString(8415));
                        }

                        _hasHwControl = false;
                    }
                }

                // Broadcast outside the lock: the controller holds its transformer lock while it
                // starts or stops this transformer, which takes this lock.
                if (_transformController != null)
                {
                    // The event kind follows the requested value, not whether the state actually
                    // changed, because unchanged requests have already returned above.
                    var hwControlEvent = value ? MxDefUtil.CreateRegainHwControlEvent(MxMessageSets.EDem) : MxDefUtil.CreateReleaseHwControlEvent(MxMessageSets.EDem);
                    _transformController.TransformerIncomingBroadcast(hwControlEvent);
                }
            }
        }

        /// <summary>
        /// Raises only the worker-thread minimum and keeps the completion-port minimum as it was.
        /// For example, a minimum of 8 becomes 20, and a minimum of 32 is left alone. Failures are
        /// logged rather than thrown, so construction still succeeds.
        /// </summary>
        private static void EnsureMinThreadPoolThreads()
        {
            try
            {
                int workerThreads, completionPortThreads;
                ThreadPool.GetMinThreads(out workerThreads, out completionPortThreads);
                if (workerThreads < MinWorkerThreads)
                {
                    ThreadPool.SetMinThreads(MinWorkerThreads, completionPortThreads);
                }
            }
            catch (Exception ex)
            {
                SystemLogger.Instance.LogError(ex);
            }
        }

        /// <summary>
        /// Receives exceptions that escape the queue thread and, through DeviceConfig, the device
        /// threads, and logs them as fatal.
        /// </summary>
        private static void ThreadExceptionHandler(object sender, ThreadExceptionEventArgs e)
        {
            SystemLogger.Instance.LogFatal(e.Exception);
        }

        /// <summary>
        /// Logs a backlog warning when the queue holds a nonzero multiple of 100 items. For
        /// example, 300 pending items warn, while 250 do not. The receive timestamp is not used
        /// further; only the message is processed.
        /// </summary>
        protected override bool ProcessItem(Pair<MxMessage, DateTime> msgToProcess)
        {
            var count = ProcessingQueue.Count;
            if (count >= 100 && count % 100 == 0)
            {
                SystemLogger.Instance.LogWarning(Messages.ProcessItem_Count, count);
            }

            return ProcessItem(msgToProcess.First);
        }

        /// <summary>
        /// Ticks the sending device's config and runs error-code handling before the command-code
        /// dispatch. Every exception is logged here, and the method always returns true, so one bad
        /// message never stops the queue.
        /// </summary>
        protected virtual bool ProcessItem(MxMessage message)
        {
            try
            {
                if (message == null)
                {
                    throw new DacssExceptionNullValue(StringTable.DecodeString(8852));
                }

                // Matches the message to an edem by the last connection id seen for it. The result
                // may be null, and the handlers below accept a null status.
                var edemStatus = _dacssStatus.FindEdemStatusByLastKnownConnectionId(message.ConnectionId);
                if (edemStatus != null)
                {
                    edemStatus.MyDeviceConfig.MessageTick(message);
                }

                var mxRspMessage = message as MxResponseMessage;
                if (mxRspMessage != null && mxRspMessage.ErrorCode != 0)
                {
                    SystemLogger.Instance.LogError(StringTable.DecodeString(8867), mxRspMessage.ErrorCode, message);
                    // The error code is overwritten in place with the mapped value.
                    // CommsStatusHandler and every later handler, such as
                    // HandleMatrixDynamicStatus checking ErrorCode, see the mapped code.
                    mxRspMessage.ErrorCode = (short) EdemError.Instance.MapEdemRspCode(mxRspMessage.ErrorCode);
                    CommsStatusHandler(mxRspMessage, edemStatus);
                }

                // Each case is a message-type flag ORed with a message id, so a response and an
                // event with the same id land in different cases.
                switch (message.Header.Cmd)
                {
                    case (uint) Edemmsg.MsgtypeDataPacket | (uint) Edemmsg.ImplantDatasets:
                        // The `as` casts give null when the runtime type does not match. The
                        // handlers then throw DacssExceptionNullValue, which the catch below logs.
                        HandleDataMsg(message as EDemDtaImplantDatasets);
                        break;
                    case (uint) Edemmsg.MsgtypeMatrix2Dacss | (uint) Edemmsg.GeneralMessageEvt:
                        HandleEventMsg(message as EDemEvtMatrixGeneralMessage, edemStatus);
                        break;
                    case (uint) Edemmsg.MsgtypeResponse | (uint) Edemmsg.GetMatrixDynamicStatus:
                        HandleMatrixDynamicStatus(message as EDemRspGetMatrixDynamicStatus);
                        break;
                    case (uint) Commsg.MsgtypeResponse | (uint) Commsg.DacssDisconnect:
                        OnOutputDevDisconnectMsg(message as DacssRspDisconnect, edemStatus);
                        break;
                    case (uint) Commsg.MsgtypeResponse | (uint) Commsg.DacssConnect:
                        OnOutputDevConnectMsg(message as DacssRspConnect, edemStatus);
                        break;
                    case (uint) Commsg.MsgtypeDacssInternal | (uint) Commsg.DacssCommunicationsStatusMessage:
                        OnCommStatusMsg(message as DacssCommunicationsStatusMessage);
                        break;
                    case DacssEvtGeneralMessage.COMMAND_CODE:
                        OnEdemConfigMsg(message as DacssEvtGeneralMessage);
                        break;
                    // These responses need nothing beyond the error-code handling above.
                    case (uint) Edemmsg.MsgtypeResponse | (uint) Edemmsg.MatrixPing:
                    case (uint) Edemmsg.MsgtypeResponse | (uint) Edemmsg.QueryNtp:
                    case (uint) Edemmsg.MsgtypeResponse | (uint) Edemmsg.SetSamplingMode:
                        break;
                    default:
                        SystemLogger.Instance.LogVerbose(Messages.ProcessItem_UnhandledMessage, message.GetType().Name);
                        break;
                }
            }
            catch (Exception ex)
            {
                SystemLogger.Instance.LogError(Messages.ProcessItem_Exception, ex);
            }

            return true;
        }

        /// <summary>
        ///   Subscribe to additional message sets we handle.
        /// </summary>
        /// <param name="transformController"></param>
        /// <param name="matrixMessageSetList"></param>
        public void Init(ITransformController transformController, out MatrixMessageSetList matrixMessageSetList)
        {
            _transformController = transformController;

            RegainHwControl(true);

            // Clearing first keeps a repeated Init from listing the same model twice.
            _allKnownHardwareModels.Clear();

            _allKnownHardwareModels.AddRange(EDemProductDefinitionResource.Resource.GetEDemModels());

            matrixMessageSetList =
                new MatrixMessageSetList(_allKnownHardwareModels.Select(mm => new MatrixMessageSet(mm, MxMessageSets.EDem)));
        }

        /// <summary>
        ///   Opens the configuration editor.
        /// </summary>
        /// <param name="sender"></param>
        public void Show(object sender)
        {
            // The editor gets the configuration field by reference and can replace it. Devices are
            // not rebuilt here.
            EdemConfigEditor.EdemConfigEditor.Edit(ref _dacssConfiguration, false);
        }

        /// <summary>
        ///   This is called by the framework to start your processing thread.
        /// </summary>
        /// <param name="uiDescription"> Description from our transformer entry in the app config file </param>
        /// <param name="showAtStartup"> request from our app config entry to show ourselves during startup </param>
        public void StartTransformer(string uiDescription, bool showAtStartup)
        {
            SystemLogger.Instance.LogInfo("StartTransformer - Starting thread for {0}", Version);

            Description = uiDescription;

            LaunchThread(ApartmentState.MTA);

            //  Check to see if we can acquire the hardware control mutex prior to starting any transformers
            RegainHwControl(false);
        }

        /// <summary>
        ///   This is called by the framework to shutdown your transformer.
        /// </summary>
        public void StopTransformer()
        {
            ReleaseHwControl();

            SystemLogger.Instance.LogInfo("StopTransformer - Stopping thread for {0}", Version);

            ThreadState = ThreadStates.Stopping;

            //  set end to true to signal the thread to exit
            Done = true;
        }

        /// <summary>
        /// Product name and version from the assembly information, used only in log lines.
        /// </summary>
        private static string Version
        {
            get
            {
                return string.Format("{0} ({1})",
                                     ClassAssemblyInformation.Product(null),
                                     ClassAssemblyInformation.Version(null));
            }
        }

        /// <summary>
        /// Closes every device on the worker thread's way out, before the base class finishes its
        /// own shutdown.
        /// </summary>
        protected override void ThreadShuttingDown()
        {
            CloseAllDevices();

            base.ThreadShuttingDown();
        }

        /// <summary>
        /// Returns true, and so drops the message, for hardware-control general messages (in use,
        /// release, regain). Messages that are not DacssEvtGeneralMessage are never filtered. A
        /// general message whose code is not in DacssEvtGeneralMessageCode throws, and the
        /// exception goes back to the IncomingMessage caller instead of being queued.
        /// </summary>
        private static bool FilterInboundMessages(MxMessage message)
        {
            var filter = false;

            var mxResponseMessage = message as DacssEvtGeneralMessage;
            if (mxResponseMessage != null)
            {
                if (!Enum.IsDefined(typeof(DacssEvtGeneralMessageCode), (int)mxResponseMessage.MessageCode))
                {
                    throw new DacssExceptionInvalidParameter("MessageCode",
                                                             mxResponseMessage.MessageCode + " is an unknown code");
                }

                switch ((DacssEvtGeneralMessageCode) mxResponseMessage.MessageCode)
                {
                    case DacssEvtGeneralMessageCode.HwControlInUse:
                    case DacssEvtGeneralMessageCode.HwControlRelease:
                    case DacssEvtGeneralMessageCode.HwControlRegain:
                        filter = true;
                        break;
                }
            }
            return filter;
        }

        /// <summary>
        ///   Queues inbound messages of the edem message set for processing.
        /// </summary>
        /// <param name="timestamp"> time message received imported from framework </param>
        /// <param name="context"> device description of the sending device </param>
        /// <param name="mxMsg"> the received message </param>
        /// <param name="data"></param>
        public void IncomingMessage(DateTime timestamp, object context, MxMessage mxMsg, ByteVector data)
        {
            var deviceDescription = context as DeviceDescription;
            if (deviceDescription != null)
            {
                if ((deviceDescription.MessageSetCode & 5) == 0)
                {
                    return;
                }
            }

            if (!mxMsg.IsMessageSet(MxMessageSets.EDem))
            {
                return;
            }

            //  This may not be the BEST place to filter messages - you could do this 
            //  in the BACSS machinery instead of the transformer 
            if (FilterInboundMessages(mxMsg))
            {
                return;
            }

            // The framework timestamp travels with the message in the pair. ProcessItem only uses
            // the message.
            Enqueue(new Pair<MxMessage, DateTime>(mxMsg, timestamp));
        }

        /// <summary>
        /// Echoes of outgoing messages are ignored.
        /// </summary>
        public void OutgoingMessageEcho(DateTime timestamp, MxMessage message, ByteVector data)
        {
        }

        /// <summary>
        /// Takes the same lock(this) as Init, so disposal and initialization do not interleave.
        /// TermChild closes devices, stops the transformer and unregisters it. The handler stored
        /// by Init is removed, and the flag is cleared so that Init can run again. The base class
        /// is disposed outside the lock.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            lock (this)
            {
                if (disposing)
                {
                    TermChild();

                    ZalsavioEventRaised -= _clientEventHandler;

                    _isInitialized = false;
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Completion callback for the BeginInvoke in PassEvent. Exceptions thrown by subscribers
        /// surface at EndInvoke and are logged here instead of escaping on a pool thread.
        /// </summary>
        private void ZalsavioEventHandler(IAsyncResult ar)
        {
            try
            {
                ZalsavioEventRaised?.EndInvoke(ar);
            }
            catch (Exception e)
            {
                SystemLogger.Instance.LogError("ZalsavioEventHandler - exception in handler", e);
            }
        }

        /// <summary>
        /// Fires when a signal processor sees a different id than it expects. Equal ids only log a
        /// trace. Otherwise the error is logged and reported, with a channel index built from the
        /// HD implant whose serial equals the expected id: model 3 with serial 0x10 gives (3
        /// &lt;&lt; 32) | 0x10 = 0x0000000300000010. If several implants match, the last one wins;
        /// if none match, the index stays null.
        /// </summary>
        private void SignalProcessor_IdChanged(object sender, IdEventArgs e)
        {
            SystemLogger.Instance.LogTrace(StringTable.DecodeString(8540), e.Expected, e.Observed);

            if (e.Expected == e.Observed)
            {
                return;
            }

            var message = string.Format(StringTable.DecodeString(8589), e.Observed, e.Expected);
            SystemLogger.Instance.LogWithSeverity(message, SeverityLevel.Error);

            long? channelIndex = null;
            foreach (var implantStatus in _dacssStatus.Implants)
            {
                if (implantStatus.ProductImplantInfo.IsHdDevice && implantStatus.Implant.Serial == e.Expected)
                {
                    channelIndex = ((long) implantStatus.Implant.Model << 32) | e.Expected;
                }
            }

            // The error range is named by a StringTable entry. Offset 1 is used here and offset 2
            // for error notifications, which keeps the two kinds of signal processor events apart.
            PassEvent(EdemError.Instance.MapToRange(StringTable.DecodeString(8731), 1), ZalsavioEventType.Event,
                      SeverityLevel.Error, message, null, channelIndex);
        }

        /// <summary>
        /// The extra suffix is added only for fatal errors whose code is not -804. The signal
        /// processor ID is passed in the edemSerialNumber slot of PassEvent, not as a channel
        /// index.
        /// </summary>
        private void SignalProcessor_ErrorNotification(object sender, PhysioTelErrorEventArgs e)
        {
            var suffix = e.Fatal && (int) e.Error != -804 ? StringTable.DecodeString(8839) : "";

            var message = string.Format(StringTable.DecodeString(8754), e.Error, e.ID, suffix);
            SystemLogger.Instance.LogWithSeverity(message, SeverityLevel.Error);

            PassEvent(EdemError.Instance.MapToRange(StringTable.DecodeString(8731), 2), ZalsavioEventType.Event,
                      SeverityLevel.Error, message, null, null, null, (long) e.ID);
        }

        /// <summary>
        /// Stops and disposes the device, then polls every millisecond until it reports IsShutdown,
        /// so the caller returns only after the device has finished. Exceptions are logged, so one
        /// failing device does not make Parallel.ForEach throw for the rest.
        /// </summary>
        private static void StopDevice(DeviceConfig device)
        {
            try
            {
                device.Stop();
                device.Dispose();
                while (!device.IsShutdown)
                {
                    Thread.Sleep(1);
                }
            }
            catch (Exception ex)
            {
                SystemLogger.Instance.LogError(Messages.CloseAllDevices_Exception, ex);
            }
        }

        /// <summary>
        /// Used when hardware control is released: a connected device first gets a
        /// set-all-implant-modes command, and a nonzero result is only logged. A disconnected
        /// device is just noted in the log. In both cases the device is then disposed and awaited
        /// like in StopDevice.
        /// </summary>
        private static void StandbyDevice(DeviceConfig device)
        {
            try
            {
                if (device.IsConnected)
                {
                    // Built only for its mode, start time and duration, all zero. Those three
                    // values go into SendCmdSetAllImplantModes.
                    var stopImplantModes = new EDemCmdSetSamplingmode(0, 0, 0, 0);

                    var result = device.SendCmdSetAllImplantModes(stopImplantModes.Mode, stopImplantModes.StartTime,
                                                                  stopImplantModes.SamplingDuration);
                    if (result != 0)
                    {
                        SystemLogger.Instance.LogError("QueueCmdSetSamplingMode - failed: {0}", result);
                    }
                }
                else
                {
                    SystemLogger.Instance.LogInfo(
                        "CloseAllDevicesWithImplantsInStandby - did not send command because {0} is not connected",
                        device.Name);
                }

                //------------------------------------------
                //  this MUST complete - EVEN if the above failed
                //------------------------------------------
                device.Dispose();
                while (!device.IsShutdown)
                {
                    Thread.Sleep(1);
                }
            }
            catch (Exception ex)
            {
                SystemLogger.Instance.LogError(Messages.CloseAllDevicesWithImplantsInStandby_Exception, ex);
            }
        }

        /// <summary>
        /// Parallel.ForEach blocks until every StopDevice call has returned, so the list is cleared
        /// only after all devices are shut down. It ends up empty even if some devices logged
        /// failures.
        /// </summary>
        private void CloseAllDevices()
        {
            Parallel.ForEach(_dataForEachDevice, StopDevice);
            _dataForEachDevice.Clear();
        }

        /// <summary>
        /// Same pattern as CloseAllDevices, but each connected device first gets the all-zero
        /// implant mode command.
        /// </summary>
        private void CloseAllDevicesWithImplantsInStandby()
        {
            Parallel.ForEach(_dataForEachDevice, StandbyDevice);
            _dataForEachDevice.Clear();
        }

        /// <summary>
        /// Handles only mapped codes inside the "MatrixErrors" range; other codes return with no
        /// event. The device name comes from the edem status or, when that is null, from the
        /// controller's connection table, and stays empty if neither has it. ImplantUnavailable is
        /// reported without implant details. The listed configuration errors and all other codes
        /// add the implant serial when the message carries one, and the default branch also logs an
        /// error line.
        /// </summary>
        private void CommsStatusHandler(MxResponseMessage mxRspMessage, EdemStatus dacssEdem)
        {
            if (mxRspMessage == null)
            {
                throw new DacssExceptionNullValue("mxRspMessage");
            }

            if (!EdemError.Instance.IsInRange("MatrixErrors", mxRspMessage.ErrorCode))
            {
                return;
            }

            // Converts the code to its value within the MatrixErrors range, which is what the
            // EdemResponseMsgErrorCodes cases below compare against. The events themselves still
            // carry mxRspMessage.ErrorCode.
            var errorCode = (short) EdemError.Instance.MapToRange("MatrixErrors", mxRspMessage.ErrorCode);

            var connection = "";
            if (dacssEdem == null)
            {
                if (_transformController != null)
                {
                    DeviceDescription deviceDescription;
                    if (_transformController.ConnectionIdDict.TryGetValue(mxRspMessage.ConnectionId, out deviceDescription) &&
                        deviceDescription != null)
                    {
                        connection = deviceDescription.FriendlyName;
                    }
                }
            }
            else
            {
                connection = dacssEdem.Edem.Name;
            }

            switch (errorCode)
            {
                case (short) EdemResponseMsgErrorCodes.ImplantUnavailable:
                {
                    var errorCodeTag = (EdemResponseMsgErrorCodes) errorCode;
                    var message = string.Format(Messages.UnavailableImplantMsg, connection, errorCode);
                    var debugEventArgs = string.Format(Messages.UnavailableImplantDebugMsg,
                                                       errorCodeTag, mxRspMessage.GetType().Name, connection, errorCode);

                    PassEvent(mxRspMessage.ErrorCode, message, AddDebugInfo(debugEventArgs, mxRspMessage.DumpFields()));
                    break;
                }
                case (short) EdemResponseMsgErrorCodes.BadSnSet:
                case (short) EdemResponseMsgErrorCodes.NoAnalogRx:
                case (short) EdemResponseMsgErrorCodes.BadMode:
                case (short) EdemResponseMsgErrorCodes.BadHashCode:
                case (short) EdemResponseMsgErrorCodes.BadConfig:
                case (short) EdemResponseMsgErrorCodes.WaveformNotSupported:
                {
                    var errorCodeTag = (EdemResponseMsgErrorCodes) errorCode;
                    var message = string.Format(Messages.EdemResponseErrMsg, connection, errorCode);
                    var debugEventArgs = string.Format(Messages.EdemResponseDebugErrMsg,
                                                       errorCodeTag, mxRspMessage.GetType().Name, connection, errorCode);

                    uint model, serial;
                    if (mxRspMessage.GetImplantModelSerial(out model, out serial))
                    {
                        message += string.Format(Messages.EdemMsg_ImplantInfo, serial);
                        debugEventArgs += string.Format(Messages.EdemMsg_ImplantInfo, serial);

                        // The implant serial is passed as the channel index, so the client can tie
                        // the error to one implant.
                        PassEvent(mxRspMessage.ErrorCode, message, AddDebugInfo(debugEventArgs, mxRspMessage.DumpFields()),
                                  serial);
                    }
                    else
                    {
                        PassEvent(mxRspMessage.ErrorCode, message, AddDebugInfo(debugEventArgs, mxRspMessage.DumpFields()));
                    }

                    break;
                }
                default:
                {
                    var message = string.Format(Messages.EdemResponseErrMsg, connection, errorCode);
                    var debugEventArgs = string.Format(Messages.EdemResponseDebugErrMsg, errorCode,
                                                       mxRspMessage.GetType().Name, connection, errorCode);

                    uint model, serial;
                    if (mxRspMessage.GetImplantModelSerial(out model, out serial))
                    {
                        message += string.Format(Messages.EdemMsg_ImplantInfo, serial);
                        debugEventArgs += string.Format(Messages.EdemMsg_ImplantInfo, serial);

                        PassEvent(mxRspMessage.ErrorCode, message, AddDebugInfo(debugEventArgs, mxRspMessage.DumpFields()),
                                  serial);

                        SystemLogger.Instance.LogError(
                            "CommsStatusHandler - ErrorCode: {0} Type: {1} DeviceName: {2} {3} IM:{4:X8}", errorCode,
                            mxRspMessage.GetType().Name, connection, mxRspMessage.DumpFields(), serial);
                    }
                    else
                    {
                        PassEvent(mxRspMessage.ErrorCode, message, AddDebugInfo(debugEventArgs, mxRspMessage.DumpFields()));

                        SystemLogger.Instance.LogError("CommsStatusHandler - ErrorCode: {0} Type: {1} DeviceName: {2} {3}",
                                                       errorCode, mxRspMessage.GetType().Name, connection,
                                                       mxRspMessage.DumpFields());
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Checks that the count field matches the packet array before touching any packet. On a
        /// mismatch the whole message is rejected by the throw, which ProcessItem logs, and no
        /// packet from it is processed.
        /// </summary>
        private void HandleDataMsg(EDemDtaImplantDatasets rspGetMatrixDynamicStatus)
        {
            if (rspGetMatrixDynamicStatus == null)
            {
                throw new DacssExceptionNullValue("rspGetMatrixDynamicStatus");
            }

            if (rspGetMatrixDynamicStatus.Count != rspGetMatrixDynamicStatus.DataPackets.Length)
            {
                throw new DacssExceptionInvalidValue("rspGetMatrixDynamicStatus",
                                                     "the datasets count does not match the dataset array length");
            }

            foreach (var imdataset in rspGetMatrixDynamicStatus.DataPackets)
            {
                HandleDataMsg(imdataset);
            }
        }

        /// <summary>
        /// Packets for unknown implants are dropped with an info line when no edems or implants are
        /// configured, for example data arriving before any configuration was loaded. Otherwise an
        /// unknown implant throws. The implant's SynchRoot is the same lock that OnCommStatusMsg
        /// takes, and data is discarded while sampling is disabled.
        /// </summary>
        private void HandleDataMsg(EDemImplantDataPacket imdataset)
        {
            var implantStatus = _dacssStatus.FindImplant(imdataset.ImplantId);
            if (null == implantStatus)
            {
                if (_dacssStatus.Edems.Count == 0 || _dacssStatus.Implants.Count == 0)
                {
                    SystemLogger.Instance.LogInfo(Messages.ProcessItem_ThrowAwayNoImplant, imdataset.ImplantId);
                    return;
                }

                throw new DacssExceptionNullValue(string.Format(Messages.ProcessItem_NoImplantStatus, imdataset.ImplantId));
            }

            lock (implantStatus.SynchRoot)
            {
                //  Do not process inbound data if implant sampling is off
                if (!implantStatus.IsEnabled)
                {
                    SystemLogger.Instance.LogWarning(Messages.ProcessItem_ThrowAwayNoSampling, imdataset.ImplantId);
                    return;
                }

                implantStatus.ProcessDataMessage(imdataset);
            }
        }

        /// <summary>
        /// The bits selected by DeviceCodeMask pick the implant, receiver or matrix handler, and
        /// each handler sets the severity, message and event type. Implant events carry the device
        /// id as channel index; receiver and matrix events carry it as receiver id. An unknown
        /// device class keeps hr at 0, which PassEvent turns into a null response code.
        /// </summary>
        private void HandleEventMsg(EDemEvtMatrixGeneralMessage rspMsg, EdemStatus dacssEdem)
        {
            if (rspMsg == null)
            {
                throw new DacssExceptionNullValue("rspMsg");
            }

            var hr = 0;
            var type = ZalsavioEventType.Event;
            SeverityLevel severity;
            string message;
            ZalsavioEventAuxArg auxData = null;
            long? rxId = null;
            long? nChannelIndex = null;

            switch (rspMsg.MessageCode & (int) EdemEvtMxGenMsgCodes.DeviceCodeMask)
            {
                case (int) EdemEvtMxGenMsgCodes.DeviceCodeImplant:
                    type = ImplantMessageEventHandler(rspMsg, out severity, out message, out auxData);
                    nChannelIndex = (long) rspMsg.DeviceId;
                    hr = EdemError.Instance.MapImplantEventCode((int) rspMsg.MessageCode);
                    break;
                case (int) EdemEvtMxGenMsgCodes.DeviceCodeRx:
                    type = TrxMessageEventHandler(rspMsg, dacssEdem, out severity, out message);
                    rxId = (long) rspMsg.DeviceId;
                    hr = EdemError.Instance.MapRxEventCode((int) rspMsg.MessageCode);
                    break;
                case (int) EdemEvtMxGenMsgCodes.DeviceCodeMatrix:
                    type = EdemMessageEventHandler(rspMsg, dacssEdem, out severity, out message);
                    rxId = (long) rspMsg.DeviceId;
                    hr = EdemError.Instance.MapEdemEventCode((int) rspMsg.MessageCode);
                    break;
                default:
                    severity = SeverityLevel.Error;
                    message = string.Format(Messages.UnhandledEdemMsg, rspMsg.MessageCode, rspMsg.Message);
                    break;
            }

            var tracingInfo = string.Format("OnEventMsg: MsgType={0:X4} RxId={1} Result={2} Msg={3} NewSeverity={4}",
                                            rspMsg.MessageCode, rspMsg.DeviceId, rspMsg.ErrorCode, rspMsg.Message,
                                            message);

            SystemLogger.Instance.LogWithSeverity(tracingInfo, severity);

            // Plain Event messages at Trace severity or lower are only logged. Any other event
            // type, such as SignalLost or PowerModeChanged, is passed on at every severity.
            if (type != ZalsavioEventType.Event || severity > SeverityLevel.Trace)
            {
                PassEvent(hr, type, severity, message, AddDebugInfo(message, rspMsg.Message), nChannelIndex, auxData, rxId);
            }
        }

        /// <summary>
        /// Works out the edem, from the given status or else by matching the controller's friendly
        /// name. It then reads the receiver serial from the message text between the first '=' and
        /// the first ',' (or the end of the text). For "SN=4294967301,x" the digits are 4294967301,
        /// and keeping the low 32 bits gives 5. Text with no '=' leaves the digits empty, and
        /// ulong.Parse throws. The return value is always Event.
        /// </summary>
        private ZalsavioEventType TrxMessageEventHandler(EDemEvtMatrixGeneralMessage rspMsg, EdemStatus dacssEdem, out SeverityLevel severity, out string message)
        {
            var deviceName = "";
            if (dacssEdem != null && dacssEdem.Edem != null)
            {
                deviceName = dacssEdem.Edem.Name;
            }
            else if (_transformController != null)
            {
                DeviceDescription deviceDescription;
                if (_transformController.ConnectionIdDict.TryGetValue(rspMsg.ConnectionId, out deviceDescription) &&
                    deviceDescription != null)
                {
                    deviceName = deviceDescription.FriendlyName;
                }

                // Only reached when no usable status was given. It looks up the edem whose name
                // equals the friendly name; an empty name matches only an edem with an empty name.
                dacssEdem = _dacssStatus.Edems.FirstOrDefault(edem => edem.Name == deviceName);
            }

            if (dacssEdem == null)
            {
                throw new DacssExceptionRequestedItemNotFound(StringTable.DecodeString(10969), deviceName);
            }

            var text = rspMsg.Message;
            var start = text.IndexOf('=') + 1;
            var end = text.IndexOf(',');
            if (end == -1)
            {
                end = text.Length;
            }

            var serialText = "";
            if (start != 0)
            {
                serialText = text.Substring(start, end - start);
            }

            var rxId = (uint) (ulong.Parse(serialText) & 0xFFFFFFFF);

            var rxIndex = rspMsg.DeviceId;
            // Receiver indexes 0 to 7 and 255 are accepted; anything else throws before any event
            // is built.
            if (rxIndex > 7 && rxIndex != 255)
            {
                throw new DacssExceptionInvalidValue(StringTable.DecodeString(10988),
                                                     string.Format(StringTable.DecodeString(11005), rxIndex));
            }

            switch (rspMsg.MessageCode)
            {
                case (ushort) EdemEvtMxGenMsgCodes.RxError:
                    severity = SeverityLevel.Error;
                    message = string.Format(Messages.EdemMsg_TrxError, rxId, deviceName);
                    break;
                case (ushort) EdemEvtMxGenMsgCodes.RxConnected:
                {
                    severity = SeverityLevel.Info;
                    message = string.Format(Messages.EdemMsg_TrxConnected, rxId, deviceName);

                    // Connect and disconnect both ask the edem for its dynamic status and carry
                    // the receiver serial in a SerialContext. The matching callback then updates
                    // implant connection state from the fresh status.
                    if (dacssEdem.MyDeviceConfig != null)
                    {
                        var getStatus = new EDemCmdGetMatrixDynamicStatus(0);
                        var aTag = new SerialContext {SerialNumber = rxId};
                        dacssEdem.MyDeviceConfig.AsyncProcessSendDispatch(getStatus, 0,
                                                                          ProcessCmdRspGetMatrixDynamicStatus_OnTrxConnect,
                                                                          aTag);
                    }
                    break;
                }
                case (ushort) EdemEvtMxGenMsgCodes.RxDisconnected:
                {
                    severity = SeverityLevel.Error;
                    message = string.Format(Messages.EdemMsg_TrxDisconnected, rxId, deviceName);

                    if (dacssEdem.MyDeviceConfig != null)
                    {
                        var getStatus = new EDemCmdGetMatrixDynamicStatus(0);
                        var aTag = new SerialContext {SerialNumber = rxId};
                        dacssEdem.MyDeviceConfig.AsyncProcessSendDispatch(getStatus, 0,
                                                                          ProcessCmdRspGetMatrixDynamicStatus_OnTrxDisconnect,
                                                                          aTag);
                    }
                    break;
                }
                default:
                    severity = SeverityLevel.Error;
                    message = string.Format(Messages.UnknownTrxMessage, rspMsg.MessageCode, rxId,
                                            rspMsg.Message, deviceName);
                    break;
            }
            return ZalsavioEventType.Event;
        }

        private ZalsavioEventType EdemMessageEventHandler(EDemEvtMatrixGeneralMessage rspMsg, EdemStatus dacssEdem, out SeverityLevel severity, out string message)
        {
            if (rspMsg == null)
            {
                throw new DacssExceptionNullValue("rspMsg");
            }

            // A missing status or a serial that differs from the device id is only logged. The
            // message is still translated, and the returned type is always Event.
            var edemId = (uint) rspMsg.DeviceId;

            if (dacssEdem == null)
            {
                SystemLogger.Instance.LogError(
                    "OnEventMsg> EdemMessageEventHandler> The rspMsg.Status is null for: {0}", edemId);
            }
            else if (dacssEdem.Edem == null)
            {
                SystemLogger.Instance.LogError(
                    "OnEventMsg> EdemMessageEventHandler> The rspMsg.Status.Edem is null for: {1}", edemId);
            }
            else if (edemId != dacssEdem.Edem.Serial)
            {
                SystemLogger.Instance.LogError(
                    "OnEventMsg> EdemMessageEventHandler> The rspMsg.Status.Edem does not match for: {1}", edemId,
                    dacssEdem.Edem.Serial);
            }

            switch (rspMsg.MessageCode)
            {
                case (ushort) EdemEvtMxGenMsgCodes.EdemReset:
                    message = string.Format(Messages.EdemMsg_EdemReset, edemId);
                    severity = SeverityLevel.Warning;

                    // A reset is reported as a disconnect of every implant currently marked
                    // connected on this edem. Their SourceConnected flags are left as they are.
                    NotifyImplantsDisconnected(dacssEdem, Messages.Implant_DisconnectBecauseOfEdemReset,
                                               AddDebugInfo(message, rspMsg.Message));
                    break;
                case (ushort) EdemEvtMxGenMsgCodes.EdemDspCodePathError:
                    message = string.Format(Messages.EdemMsg_EdemDspCodePathError, edemId);
                    severity = SeverityLevel.Error;
                    break;
                case (ushort) EdemEvtMxGenMsgCodes.EdemDataDiscarded:
                    message = string.Format(Messages.EdemMsg_EdemDataDiscarded, edemId);
                    severity = SeverityLevel.Error;
                    break;
                case (ushort) EdemEvtMxGenMsgCodes.EdemBufferOverflow:
                    message = string.Format(Messages.EdemMsg_EdemBufferOverflow, edemId);
                    severity = SeverityLevel.Error;
                    break;
                case (ushort) EdemEvtMxGenMsgCodes.EdemDspFpgaCommunicationError:
                    message = string.Format(Messages.EdemMsg_EdemDspFpgaCommunicationError, edemId);
                    severity = SeverityLevel.Error;
                    break;
                case (ushort) EdemEvtMxGenMsgCodes.EdemArmDspCommunicationError:
                    message = string.Format(Messages.EdemMsg_EdemArmDspCommunicationError, edemId);
                    severity = SeverityLevel.Error;
                    break;
                case (ushort) EdemEvtMxGenMsgCodes.EdemRxAssignError:
                    message = string.Format(Messages.EdemMsg_EdemRxAssignError, edemId);
                    severity = SeverityLevel.Error;
                    break;
                case (ushort) EdemEvtMxGenMsgCodes.EdemRxDetectError:
                    message = string.Format(Messages.EdemMsg_EdemRxDetectError, edemId);
                    severity = SeverityLevel.Error;
                    break;
                case (ushort) EdemEvtMxGenMsgCodes.EdemError:
                    message = string.Format(Messages.EdemMsg_EdemError, edemId);
                    severity = SeverityLevel.Error;
                    break;
                default:
                    severity = SeverityLevel.Error;
                    message = string.Format(Messages.EdemMsg_UnknownMessage, rspMsg.MessageCode, edemId,
                                            rspMsg.Message);
                    break;
            }
            return ZalsavioEventType.Event;
        }

        /// <summary>
        /// Implants are looked up by the device id. An unknown implant still produces an Error
        /// event and stops there. Lost or noisy streams become SignalLost, and sampling-mode
        /// changes become PowerModeChanged after updating the implant's mode and the edem's NTP
        /// status watchdog.
        /// </summary>
        private ZalsavioEventType ImplantMessageEventHandler(EDemEvtMatrixGeneralMessage rspMsg, out SeverityLevel severity, out string message, out ZalsavioEventAuxArg auxData)
        {
            var type = ZalsavioEventType.Event;
            auxData = null;

            var implantStatus = _dacssStatus.FindImplant(rspMsg.DeviceId);
            if (implantStatus == null)
            {
                SystemLogger.Instance.LogWarning("OnEventMsg> ImplantMessageEventHandler> Cannot find implant {0}",
                                                 rspMsg.DeviceId);
                severity = SeverityLevel.Error;
                message = string.Format(StringTable.DecodeString(11220), rspMsg.MessageCode,
                                        rspMsg.Message, rspMsg.DeviceId);
                return type;
            }

            switch (rspMsg.MessageCode)
            {
                case (ushort) EdemEvtMxGenMsgCodes.ImplantDataStreamLost:
                    type = ZalsavioEventType.SignalLost;
                    severity = SeverityLevel.Error;
                    message = string.Format(Messages.EdemMsg_ImplantDataStreamLost, implantStatus.Implant.Name);
                    break;
                case (ushort) EdemEvtMxGenMsgCodes.ImplantDataStreamNoisy:
                    type = ZalsavioEventType.SignalLost;
                    severity = SeverityLevel.Error;
                    message = string.Format(Messages.EdemMsg_ImplantDataStreamNoisy, implantStatus.Implant.Name);
                    break;
                case (ushort) EdemEvtMxGenMsgCodes.ImplantSamplingModeChangedToOff:
                    type = ZalsavioEventType.PowerModeChanged;
                    implantStatus.IncomingModeChangeEvt(rspMsg);
                    // Going to off sets the power mode to Idle, clears the desired mode, and stops
                    // the NTP watchdog. Full sampling sets Active and starts it. Activity-only
                    // starts it but leaves CurrentPowerMode as it was.
                    implantStatus.CurrentPowerMode = PowerMode.Idle;
                    implantStatus.DesiredImplantMode.Mode = 0;
                    severity = SeverityLevel.Info;

                    implantStatus.EdemStatus.MyDeviceConfig.StopNtpStatusWatchdog(false);

                    message = string.Format(Messages.EdemMsg_ImplantModeChangeOff, implantStatus.Implant.Name);
                    break;
                case (ushort) EdemEvtMxGenMsgCodes.ImplantSamplingModeChangedToFull:
                    type = ZalsavioEventType.PowerModeChanged;
                    implantStatus.IncomingModeChangeEvt(rspMsg);
                    implantStatus.CurrentPowerMode = PowerMode.Active;
                    severity = SeverityLevel.Info;

                    implantStatus.EdemStatus.MyDeviceConfig.StartNtpStatusWatchdog();

                    message = string.Format(Messages.EdemMsg_ImplantModeChangeActive, implantStatus.Implant.Name);
                    break;
                case (ushort) EdemEvtMxGenMsgCodes.ImplantSamplingModeChangedToActivityOnly:
                    type = ZalsavioEventType.PowerModeChanged;
                    implantStatus.IncomingModeChangeEvt(rspMsg);
                    severity = SeverityLevel.Info;

                    implantStatus.EdemStatus.MyDeviceConfig.StartNtpStatusWatchdog();

                    message = string.Format(Messages.EdemMsg_ImplantModeChangeActivityOnly, implantStatus.Implant.Name);
                    break;
                default:
                    severity = SeverityLevel.Error;
                    message = string.Format(StringTable.DecodeString(11333), rspMsg.MessageCode, rspMsg.Message,
                                            (implantStatus.EdemStatus == null) ? "" : implantStatus.EdemStatus.Name);
                    break;
            }

            // The power mode is attached only to power-mode changes of implants whose source is
            // connected; otherwise auxData stays null.
            if (ZalsavioEventType.PowerModeChanged == type && implantStatus.SourceConnected)
            {
                auxData = new PowerModeAuxArg(implantStatus.CurrentPowerMode);
            }
            return type;
        }

        /// <summary>
        ///   Reports the power-on self test errors contained in a matrix dynamic status response.
        /// </summary>
        /// <param name="rspGetMatrixDynamicStatus"></param>
        private void HandleMatrixDynamicStatus(EDemRspGetMatrixDynamicStatus rspGetMatrixDynamicStatus)
        {
            if (rspGetMatrixDynamicStatus == null || rspGetMatrixDynamicStatus.ErrorCode != 0)
            {
                return;
            }

            if (_dacssStatus.FindEdemStatusByConnectionId(rspGetMatrixDynamicStatus.ConnectionId) == null)
            {
                return;
            }

            if (rspGetMatrixDynamicStatus.PostStatus == 0)
            {
                return;
            }

            var result = 0;
            var errorMask = rspGetMatrixDynamicStatus.PostStatus;

            foreach (MatrixPostErrorMasks errorBit in Enum.GetValues(typeof (MatrixPostErrorMasks)))
            {
                if (errorBit == MatrixPostErrorMasks.Good)
                {
                    continue;
                }

                //  Is this bit set?
                if ((rspGetMatrixDynamicStatus.PostStatus & (uint) errorBit) == 0)
                {
                    continue;
                }

                var errorCode = EdemError.Instance.MapEdemPostError((int) errorBit);

                var message = string.Format(Messages.EdemPostError, errorBit);
                string additionalInfo = null;
                // result counts the events raised so far. Only the first event, known or unknown,
                // carries the full field dump.
                if (result == 0)
                {
                    additionalInfo = AddDebugInfo(message, rspGetMatrixDynamicStatus.DumpFields());
                }
                PassEvent(errorCode, message, additionalInfo);

                result++;

                //  Remove the 'handled' bit from the error mask.  This allows us to 
                //  check for any bits which are NOT handled below.
                errorMask &= ~(uint) errorBit;
            }

            if (errorMask != 0)
            {
                var message = string.Format(Messages.UnknownEdemPostError, errorMask);
                string additionalInfo = null;
                if (result == 0)
                {
                    additionalInfo = AddDebugInfo(message, rspGetMatrixDynamicStatus.DumpFields());
                }
                var range = EdemError.Instance.GetRange("PostErrors");
                PassEvent(range.End, message, additionalInfo);
            }
        }

        /// <summary>
        ///   Called with the matrix dynamic status requested after a receiver connected; marks the implants
        ///   served by that receiver as connected.
        /// </summary>
        /// <param name="mxRspMessage"></param>
        /// <param name="context"></param>
        private void ProcessCmdRspGetMatrixDynamicStatus_OnTrxConnect(MxResponseMessage mxRspMessage, object context)
        {
            var state = context as SerialContext;
            var rspGetMatrixDynamicStatus = mxRspMessage as EDemRspGetMatrixDynamicStatus;
            if (null == rspGetMatrixDynamicStatus || state == null)
            {
                return;
            }

            var dacssEdem = _dacssStatus.FindEdemStatusByConnectionId(rspGetMatrixDynamicStatus.ConnectionId);
            if (dacssEdem == null)
            {
                SystemLogger.Instance.LogError("CallbackStatusQuery - Cannot find the EDem for ConnectionId: {0}",
                                               rspGetMatrixDynamicStatus.ConnectionId);
                throw new DacssExceptionNullValue(StringTable.DecodeString(4835));
            }

            dacssEdem.UpdateDynamicStatus(rspGetMatrixDynamicStatus);

            foreach (
                var implantStatus in
                    dacssEdem.Implants.Where(st1 => st1.Implant.Rxs.Any(rx1 => rx1.Serial == state.SerialNumber)))
            {
                implantStatus.SourceConnected = true;

                var message = string.Format(Messages.TrxConnectedMsg, implantStatus.Implant.Name);
                PassEvent(0, ZalsavioEventType.SourceConnected, SeverityLevel.Info, message,
                          null, (long) implantStatus.Implant.AggregateImplantId, new PowerModeAuxArg(implantStatus.CurrentPowerMode));
            }
        }

        /// <summary>
        ///   Called with the matrix dynamic status requested after a receiver disconnected; marks the implant
        ///   as disconnected when none of its receivers is connected and reports when no receiver is left.
        /// </summary>
        /// <param name="mxRspMessage"></param>
        /// <param name="context"></param>
        private void ProcessCmdRspGetMatrixDynamicStatus_OnTrxDisconnect(MxResponseMessage mxRspMessage, object context)
        {
            var state = context as SerialContext;
            var rspGetMatrixDynamicStatus = mxRspMessage as EDemRspGetMatrixDynamicStatus;
            if (null == rspGetMatrixDynamicStatus || state == null)
            {
                return;
            }

            var dacssEdem = _dacssStatus.FindEdemStatusByConnectionId(rspGetMatrixDynamicStatus.ConnectionId);
            if (dacssEdem == null)
            {
                SystemLogger.Instance.LogError("CallbackStatusQuery - Cannot find the EDem for Connection: {0}",
                                               rspGetMatrixDynamicStatus.ConnectionId);
                throw new DacssExceptionNullValue(StringTable.DecodeString(4835));
            }

            dacssEdem.UpdateDynamicStatus(rspGetMatrixDynamicStatus);
            var pending = dacssEdem.Implants.FirstOrDefault(st1 => st1.Implant.Rxs.Any(rx1 => rx1.Serial == state.SerialNumber));
            if (pending != null)
            {
                if (!pending.Implant.Rxs.Any(rx => rx.Connected))
                {
                    pending.SourceConnected = false;

                    var message = string.Format(Messages.TrxDisconnectedMsg, pending.Implant.Name);
                    PassEvent(0, ZalsavioEventType.SourceDisconnected, SeverityLevel.Info, message,
                              null, (long) pending.Implant.AggregateImplantId, new PowerModeAuxArg(pending.CurrentPowerMode));
                }
            }

            if (CountConnectedRxs(rspGetMatrixDynamicStatus.RxInformation) > 0)
            {
                return;
            }

            var pm = new DacssCommunicationsStatusMessage((uint) MxMessageSets.EDem,
                                                          (int) DacssCommStatusCodes.NoTrxConnected, dacssEdem.Edem.Name,
                                                          string.Format(StringTable.DecodeString(12068), dacssEdem.Edem.Name), false);

            _transformController.TransformerIncomingBroadcast(pm);
        }

        /// <summary>
        /// Entries with serial 0 count as empty slots. Serials {0, 17, 0} give 1.
        /// </summary>
        private static int CountConnectedRxs(IEnumerable<EDemRxInformation> rxInformation)
        {
            return rxInformation.Count(rxInfo => rxInfo.Serial != 0);
        }

        /// <summary>
        /// For implant-specific messages, ContextIdentifier is parsed as the implant id and reused
        /// as the channel index. An unknown implant is reported only for TrxRouteOff; any other
        /// status throws. Connect and disconnect events are deduplicated through
        /// LastCommStatusCode: two TransmitterDisconnected messages in a row give one event, but
        /// Disconnected then Timeout gives two. Non-implant messages report communication errors
        /// and missing receivers, and turn everything else into warnings.
        /// </summary>
        private void OnCommStatusMsg(DacssCommunicationsStatusMessage commStatusMsg)
        {
            if (commStatusMsg == null)
            {
                throw new DacssExceptionNullValue("commStatusMsg");
            }

            var statusCode = (DacssCommStatusCodes) commStatusMsg.MessageCode;

            if (commStatusMsg.ImplantSpecific)
            {
                ImplantStatus implant = null;
                ulong? implantId = null;
                ulong parsedId;
                if (ulong.TryParse(commStatusMsg.ContextIdentifier, out parsedId))
                {
                    implantId = parsedId;
                    implant = _dacssStatus.FindImplant(parsedId);
                }

                var channelIndex = (long?) implantId;

                if (implant == null && statusCode == DacssCommStatusCodes.TrxRouteOff)
                {
                    PassEvent(commStatusMsg.MessageCode, ZalsavioEventType.Event, SeverityLevel.Warning,
                              commStatusMsg.Message, null, channelIndex);
                    return;
                }

                if (implant == null)
                {
                    throw new DacssExceptionNullValue(string.Format(Messages.Dacss_CannotFindImplantStatus, implantId));
                }

                // Taken with the same SynchRoot as HandleDataMsg, so connection state and data
                // processing for one implant do not interleave.
                lock (implant.SynchRoot)
                {
                    switch (statusCode)
                    {
                        case DacssCommStatusCodes.DeviceCommunicationsTimeout:
                            PassEvent(commStatusMsg.MessageCode, commStatusMsg.Message);
                            return;
                        case DacssCommStatusCodes.TrxRouteOff:
                        case DacssCommStatusCodes.TrxRouteError:
                            PassEvent(commStatusMsg.MessageCode, ZalsavioEventType.Event, SeverityLevel.Warning,
                                      commStatusMsg.Message, null, channelIndex);
                            return;
                        case DacssCommStatusCodes.TransmitterConnected:
                            if (implant.LastCommStatusCode == statusCode)
                            {
                                break;
                            }

                            implant.SourceConnected = true;
                            implant.LastCommStatusCode = statusCode;
                            PassEvent(commStatusMsg.MessageCode, ZalsavioEventType.SourceConnected, SeverityLevel.Info,
                                      commStatusMsg.Message, AddDebugInfo(commStatusMsg.Message, statusCode.ToString()),
                                      channelIndex, new PowerModeAuxArg(implant.CurrentPowerMode));
                            return;
                        case DacssCommStatusCodes.TransmitterDisconnected:
                        case DacssCommStatusCodes.TransmitterTimeout:
                            if (implant.LastCommStatusCode == statusCode)
                            {
                                break;
                            }

                            implant.SourceConnected = false;
                            implant.LastCommStatusCode = statusCode;
                            PassEvent(commStatusMsg.MessageCode, ZalsavioEventType.SourceDisconnected, SeverityLevel.Info,
                                      commStatusMsg.Message, AddDebugInfo(commStatusMsg.Message, statusCode.ToString()),
                                      channelIndex, new PowerModeAuxArg(implant.CurrentPowerMode));
                            return;
                        case DacssCommStatusCodes.TransmitterMissing:
                            // A missing transmitter marks the source connected without raising any
                            // event.
                            implant.SourceConnected = true;
                            implant.LastCommStatusCode = statusCode;
                            return;
                        case DacssCommStatusCodes.TransmitterStatusUnknown:
                            implant.LastCommStatusCode = statusCode;
                            return;
                        case DacssCommStatusCodes.TrxRouteOn:
                        case DacssCommStatusCodes.TrxRouteChanged:
                        case DacssCommStatusCodes.TransmitterSignalWeak:
                        case DacssCommStatusCodes.TransmitterSignalGood:
                        case DacssCommStatusCodes.TransmitterSignalNoisy:
                        case DacssCommStatusCodes.DeviceCommunicationsError:
                        case DacssCommStatusCodes.DeviceCommunicationsRestored:
                            break;
                        default:
                            SystemLogger.Instance.LogError(new DacssExceptionUnhandledCase("Did not handle Comm Status Message",
                                                                                           statusCode));
                            break;
                    }
                }
            }
            else
            {
                if (statusCode == DacssCommStatusCodes.DeviceCommunicationsError)
                {
                    PassEvent(commStatusMsg.MessageCode, commStatusMsg.Message);
                    return;
                }

                if (statusCode == DacssCommStatusCodes.NoTrxConnected)
                {
                    // The edem is found by name, and a name with no match throws. The edem is
                    // reported, then each implant still marked connected is reported as
                    // disconnected.
                    var edem = _dacssStatus.Edems.Find(st1 => st1.Edem.Name == commStatusMsg.ContextIdentifier);
                    if (edem == null)
                    {
                        throw new DacssExceptionNullValue(StringTable.DecodeString(4835));
                    }

                    PassEvent(0, string.Format(Messages.TrxNotConnectedToEdem, edem.Edem.Name));
                    NotifyImplantsDisconnected(edem, Messages.LastTrxDisconnectedMsg);
                    return;
                }

                PassEvent(commStatusMsg.MessageCode, ZalsavioEventType.Event, SeverityLevel.Warning, commStatusMsg.Message);
            }
        }

        /// <summary>
        /// Failed disconnect responses are ignored. The device config is told on a pool thread, off
        /// the queue thread. When the edem status is known, an event is raised only if any implant
        /// is active, and then each connected implant is reported as disconnected with its
        /// SourceConnected flag left unchanged.
        /// </summary>
        private void OnOutputDevDisconnectMsg(DacssRspDisconnect rspDisconnect, EdemStatus edemState)
        {
            if (rspDisconnect == null)
            {
                throw new DacssExceptionNullValue("rspConnect");
            }

            if (rspDisconnect.ErrorCode != 0)
            {
                return;
            }

            ThreadPool.QueueUserWorkItem(ThreadPool_OnDisconnectedMessageReceived, rspDisconnect);

            var message = string.Format(Messages.DacssEdem_Disconnect, rspDisconnect.UserContextObject);
            var edemSerial = rspDisconnect.MatrixId;

            if (edemState == null)
            {
                return;
            }

            if (edemState.AreAnyImplantsActive())
            {
                PassEvent(15221, ZalsavioEventType.Event, SeverityLevel.Error, message, null, null, null, edemSerial);
            }
            NotifyImplantsDisconnected(edemState, Messages.Implant_DisconnectBecauseOfEdemDisconnect);
        }

        /// <summary>
        /// Mirrors the disconnect handler. Only successful responses that made a connection count,
        /// and only implants already marked connected are reported.
        /// </summary>
        private void OnOutputDevConnectMsg(DacssRspConnect rspConnect, EdemStatus edemState)
        {
            if (rspConnect == null)
            {
                throw new DacssExceptionNullValue("rspConnect");
            }

            if (!rspConnect.ConnectionMade || rspConnect.ErrorCode != 0)
            {
                return;
            }

            var message = string.Format(Messages.DacssEdem_Connect, rspConnect.UserContextObject);
            var edemSerial = rspConnect.MatrixId;

            if (edemState == null)
            {
                return;
            }
            if (edemState.AreAnyImplantsActive())
            {
                PassEvent(15220, ZalsavioEventType.Event, SeverityLevel.Info, message, null, null, null, edemSerial);
            }

            NotifyImplantsConnected(edemState, Messages.Implant_ConnectBecauseOfEdemConnect);
        }

        /// <summary>
        /// Only the synchronized, unsynchronized and status-query codes are handled, for an edem
        /// matched by both model and serial. Synchronized is reported only on the change from
        /// UnKnown to Okay, so repeated messages give one event. Unsynchronized resets the status
        /// to UnKnown so that the next synchronized message is reported again.
        /// </summary>
        private void OnEdemConfigMsg(DacssEvtGeneralMessage rspEdemConfig)
        {
            if (rspEdemConfig == null)
            {
                throw new DacssExceptionNullValue("rspEdemConfig");
            }

            if (((DacssEvtGeneralMessageCode) rspEdemConfig.MessageCode != DacssEvtGeneralMessageCode.MxClientConfigSynchronized)
               && ((DacssEvtGeneralMessageCode) rspEdemConfig.MessageCode != DacssEvtGeneralMessageCode.MxClientConfigUnSynchronized)
               && ((DacssEvtGeneralMessageCode) rspEdemConfig.MessageCode != DacssEvtGeneralMessageCode.MxClientStatusQueryResponse))
            {
                return;
            }

            // Locate the edem
            var edem = _dacssStatus.Edems.FirstOrDefault<EdemStatus>(dm => ((dm.Model == rspEdemConfig.MatrixModel) && (dm.Serial == rspEdemConfig.MatrixSerial)));
            if (null == edem)
            {
                return;
            }

            switch ((DacssEvtGeneralMessageCode) rspEdemConfig.MessageCode)
            {
                case DacssEvtGeneralMessageCode.MxClientConfigSynchronized:
                    if (edem.SynchronizationStatus == MatrixSynchronizationStatus.UnKnown)
                    {
                        edem.SynchronizationStatus = MatrixSynchronizationStatus.Okay;
                        PassEvent(rspEdemConfig.MessageCode, rspEdemConfig.Message, null, null, null, rspEdemConfig.MatrixSerial);
                    }
                    break;
                case DacssEvtGeneralMessageCode.MxClientConfigUnSynchronized:
                    edem.SynchronizationStatus = MatrixSynchronizationStatus.UnKnown;
                    PassEvent(rspEdemConfig.MessageCode, rspEdemConfig.Message, null, null, null, rspEdemConfig.MatrixSerial);
                    break;
                case DacssEvtGeneralMessageCode.MxClientStatusQueryResponse:
                    PassEvent(rspEdemConfig.MessageCode, rspEdemConfig.Message, null, null, null, rspEdemConfig.MatrixSerial);
                    NotifyImplantsDisconnected(edem, rspEdemConfig.Message);
                    break;
                default:
                    PassEvent(rspEdemConfig.MessageCode, rspEdemConfig.Message, null, null, null, rspEdemConfig.MatrixSerial);
                    break;
            }
        }

        /// <summary>
        /// Runs on the thread pool. It finds the edem by matrix serial and forwards the response to
        /// its device config, logging when the edem or its config cannot be found.
        /// </summary>
        private void ThreadPool_OnDisconnectedMessageReceived(object state)
        {
            var response = state as DacssRspDisconnect;
            if (response == null)
            {
                throw new DacssExceptionNullValue("state");
            }

            EdemStatus edemStatus = null;
            if (_dacssStatus != null)
            {
                if (_dacssStatus.Edems != null)
                {
                    edemStatus = _dacssStatus.Edems.Find(e => e.Edem != null && e.Edem.Serial == response.MatrixId);
                }
            }
            if (edemStatus != null)
            {
                if (edemStatus.MyDeviceConfig != null)
                {
                    edemStatus.MyDeviceConfig.DisconnectedMessageReceived(response);
                }
                else
                {
                    SystemLogger.Instance.LogError(
                        "EDemZalsavioTransformer_ThreadPool_OnDisconnectedMessageReceived - edem.MyDeviceConfig is null, ConnectionId {0}",
                        response.ConnectionId);
                }
            }
            else
            {
                SystemLogger.Instance.LogError(Messages.EdemDisconnectMessage_NoEdemStatus, response.ConnectionId);
            }
        }

        /// <summary>
        /// Reports, but does not change, the state of implants whose SourceConnected is true.
        /// Implants already disconnected get no second event, and a null edem does nothing.
        /// </summary>
        private void NotifyImplantsDisconnected(EdemStatus edem, string messageForEach, string additionalInfo = null)
        {
            if (null == edem)
            {
                return;
            }

            foreach (var implant in edem.Implants)
            {
                if (!implant.SourceConnected)
                {
                    continue;
                }

                var message = string.Format(messageForEach, implant.Implant.Name);
                PassEvent(0, ZalsavioEventType.SourceDisconnected, SeverityLevel.Info, message, additionalInfo,
                          (long) implant.Implant.AggregateImplantId, new PowerModeAuxArg(implant.CurrentPowerMode));
            }
        }

        /// <summary>
        /// Same filter as the disconnect case: only implants already marked connected get a connect
        /// event. The SourceConnected flags are not changed.
        /// </summary>
        private void NotifyImplantsConnected(EdemStatus edem, string messageForEach)
        {
            if (null == edem)
            {
                return;
            }

            foreach (var implant in edem.Implants)
            {
                if (!implant.SourceConnected)
                {
                    continue;
                }

                var message = string.Format(messageForEach, implant.Implant.Name);
                PassEvent(0, ZalsavioEventType.SourceConnected, SeverityLevel.Info, message, null,
                          (long) implant.Implant.AggregateImplantId, new PowerModeAuxArg(implant.CurrentPowerMode));
            }
        }

        public bool Init(ManualResetEvent dataEvent, EventHandler<ZalsavioEventArgs> eventHandler)
        {
            // Init is idempotent: a second call returns false and makes no changes. Failures are
            // rethrown as ZalsavioException.
            lock (this)
            {
                try
                {
                    if (_isInitialized)
                    {
                        return false;
                    }

                    SystemLogger.Instance.LogTrace("Init - {0}", Version);

                    // Binds the data queue to the client's event first, then subscribes the
                    // handler and keeps it for Dispose. InitChild then takes a factory-made
                    // controller and rebuilds the configuration. _isInitialized is set only after
                    // all of these succeed.
                    _dataQueue.Init(dataEvent);

                    ZalsavioEventRaised += eventHandler;
                    _clientEventHandler = eventHandler;

                    InitChild();

                    _isInitialized = true;
                }
                catch (DacssException dtce)
                {
                    // A DacssException is wrapped with its message as a ZalsavioEvent. Anything
                    // else keeps its message and becomes the inner exception.
                    throw new ZalsavioException(new ZalsavioEvent(ZalsavioId, ZalsavioName, dtce.Message));
                }
                catch (Exception ex)
                {
                    throw new ZalsavioException(ex.Message, ex);
                }
            }
            return true;
        }

        /// <summary>
        /// Joins the readable message and the debug data with a formatting pattern from
        /// StringTable.
        /// </summary>
        private static string AddDebugInfo(string originalMessage, string debugData)
        {
            return string.Format(StringTable.DecodeString(9289), originalMessage, debugData);
        }

        /// <summary>
        /// Shorthand for a plain Event at Error severity.
        /// </summary>
        private void PassEvent(int responseCode, string message, string debugMessage = null,
                               long? channelIndex = null, ZalsavioEventAuxArg auxData = null, long? edemSerialNumber = null)
        {
            PassEvent(responseCode, ZalsavioEventType.Event, SeverityLevel.Error, message, debugMessage,
                      channelIndex, auxData, edemSerialNumber);
        }

        /// <summary>
        /// When no debug text is given, the message is used. The log line is written at the given
        /// severity whether or not a client is notified. The event is raised only with hardware
        /// control and a subscriber, and a response code of 0 becomes a null code while any other
        /// code is passed through.
        /// </summary>
        private void PassEvent(int responseCode, ZalsavioEventType type, SeverityLevel severityLevel, string message,
                               string debugInfo = null, long? channelIndex = null, ZalsavioEventAuxArg auxData = null, long? edemSerialNumber = null)
        {
            if (debugInfo == null)
            {
                debugInfo = message;
            }

            var debugMessage = string.Format(Messages.PassEvent_LogHandler,
                                             EdemError.Instance.GetDescription(responseCode), type,
                                             debugInfo,
                                             severityLevel,
                             channelIndex?.ToString(CultureInfo.InvariantCulture) ?? "n/a",
                             auxData?.ToString() ?? "n/a",
                             edemSerialNumber?.ToString(CultureInfo.InvariantCulture) ?? "n/a",
                             ZalsavioEventRaised != null);
            SystemLogger.Instance.LogWithSeverity(debugMessage, severityLevel);

            if (!HasHwControl || ZalsavioEventRaised == null)
            {
                return;
            }

            // The ZalsavioEventArgs is built only after both checks pass, so nothing is allocated
            // when no client would get the event.
            var eventArgs = new ZalsavioEventArgs(responseCode == 0 ? (int?) null : responseCode, ZalsavioId, ZalsavioName, type,
                                              severityLevel, message, channelIndex, auxData, edemSerialNumber);

            // The handler is invoked asynchronously through a delegate BeginInvoke.
            // ZalsavioEventHandler calls EndInvoke so handler exceptions are observed and logged.
            ZalsavioEventRaised?.BeginInvoke(this, eventArgs, ZalsavioEventHandler, null);
        }

        /// <summary>
        /// Replaces the current controller with one from TransformController.Factory for this
        /// transformer, then rebuilds status and devices from the current configuration.
        /// </summary>
        protected void InitChild()
        {
            _transformController = Common.TransformController.TransformController.Factory(this);
            RefreshConfig();
        }

        /// <summary>
        /// Devices are closed first, then StopTransformer releases hardware control and signals the
        /// thread, and finally the transformer is unregistered from the controller, if there is
        /// one.
        /// </summary>
        protected void TermChild()
        {
            CloseAllDevices();
            StopTransformer();
            _transformController?.UnRegisterTransformer(this);
        }

        /// <summary>
        /// Replaces a null configuration with an empty bag, so NewConfig always gets a
        /// configuration object.
        /// </summary>
        private void RefreshConfig()
        {
            SystemLogger.Instance.LogTrace(Messages.RefreshConfig_DebugLogApi);

            if (_dacssConfiguration == null)
            {
                ClearConfiguration();
            }

            NewConfig();
        }

        private void ClearConfiguration()
        {
            _dacssConfiguration = new EdemConfigBag();
        }

        /// <summary>
        /// Connected devices get the standby command and are shut down first. Then the signal
        /// processor of each configured implant found in the status is stopped, and a missing
        /// implant is only logged. Clearing HasHwControl last releases the lock and broadcasts the
        /// release.
        /// </summary>
        public void ReleaseHwControl()
        {
            SystemLogger.Instance.LogInfo(Messages.ReleaseHwControl_DebugLogApi, ZalsavioName);

            CloseAllDevicesWithImplantsInStandby();

            foreach (var configImplant in _dacssConfiguration.EnumerateImplants())
            {
                var implantStatus = _dacssStatus.FindImplant(configImplant.Model, configImplant.Serial);
                if (implantStatus == null)
                {
                    SystemLogger.Instance.LogError("Cannot find Implant for serial {0}", configImplant.Serial);
                }
                else
                {
                    implantStatus.StopSignalProcessor();
                }
            }

            HasHwControl = false;
        }

        /// <summary>
        /// Setting HasHwControl acquires the lock, rebuilds devices and broadcasts the regain; when
        /// control is already held it only logs.
        /// </summary>
        public void RegainHwControl(bool changed)
        {
            SystemLogger.Instance.LogInfo(Messages.RegainHwControl_DebugLogApi, ZalsavioName);

            HasHwControl = true;
        }

        /// <summary>
        /// A null stream closes all devices, empties the configuration and returns null. Otherwise
        /// null means success, and a list means load or validation errors, with nothing else
        /// changed. After a successful load, devices are rebuilt at once only while hardware
        /// control is held.
        /// </summary>
        public IList<ZalsavioEvent> SetConfiguration(Stream configuration)
        {
            SystemLogger.Instance.LogTrace(Messages.SetConfiguration_DebugLogApi);

            if (null == configuration)
            {
                SystemLogger.Instance.LogTrace(Messages.SetConfiguration_ConfigNull);

                CloseAllDevices();

                ClearConfiguration();

                return null;
            }

            if (SystemLogger.Instance.IsLoggingVerbose)
            {
                // The stream is read whole from position 0 and rewound afterwards, so verbose
                // logging needs a seekable stream and leaves it ready for LoadConfigBag.
                configuration.Position = 0;
                var messageBytes = new byte[configuration.Length];

                configuration.Read(messageBytes, 0, messageBytes.Length);
                configuration.Position = 0;

                var longhand = Encoding.ASCII.GetString(messageBytes, 0, messageBytes.Length);
                SystemLogger.Instance.LogVerbose(Messages.SetConfiguration_Configuration, longhand);
            }

            var errorsAndWarnings = new List<ZalsavioEvent>();

            // A failed load, such as an unsupported version or an invalid configuration, becomes
            // one generic error event; the details were logged inside LoadConfigBag.
            if (LoadConfigBag(configuration) == false)
            {
                var message = string.Format(Messages.SetConfiguration_ErrorLoadConfigBag);
                errorsAndWarnings.Add(new ZalsavioEvent(ZalsavioId, ZalsavioName, message));
                SystemLogger.Instance.LogTrace(message);
                return errorsAndWarnings;
            }

            foreach (var valerr in _dacssConfiguration.Errors())
            {
                errorsAndWarnings.Add(new ZalsavioEvent(ZalsavioId, ZalsavioName, valerr));

                SystemLogger.Instance.LogTrace(Messages.SetConfiguration_Error, valerr);
            }

            if (errorsAndWarnings.Count != 0)
            {
                return errorsAndWarnings;
            }

            if (HasHwControl)
                //  Refresh config immediately.  If not, we rely on an external
                //  entitiy to hit the regain hardware control.
            {
                RefreshConfig();
            }

            return null;
        }

        /// <summary>
        /// Only configuration version 2 is accepted. Another version is reported as an event and
        /// returns false. Any exception, including the validation failure thrown by
        /// ConfigConsistentAndSettingsMigratedToCurrentConfiguration, is logged and gives false,
        /// and _dacssConfiguration is then left unchanged.
        /// </summary>
        private bool LoadConfigBag(Stream stream)
        {
            var result = false;

            try
            {
                stream.Position = 0;
                uint version = EdemConfigBag.GetVersion(stream);

                const uint supportedVersion = 2;
                if (version != supportedVersion)
                    //  This version of Fusion doesn't support the configuration file that the user has.
                {
                    var msg = string.Format(Messages.SetConfiguration_NeedConfigUpgrade, version, supportedVersion);
                    SystemLogger.Instance.LogError(msg);
                    PassEvent(0, msg);
                }
                else
                {
                    var config = EdemConfigBag.Load(stream);

                    result = ConfigConsistentAndSettingsMigratedToCurrentConfiguration(config);
                }
            }
            catch (Exception ex)
            {
                var message = string.Format(Messages.LoadConfigBag_LoadError, ex.Message);
                SystemLogger.Instance.LogError(message);
                var exception = new DacssException(message, ex);
                SystemLogger.Instance.LogError(exception);
            }

            return result;
        }

        /// <summary>
        /// Returns true whenever it returns. A configuration that fails Validate throws with the
        /// error and warning text instead of returning false. Warnings alone are logged, and the
        /// new configuration replaces the current one.
        /// </summary>
        private bool ConfigConsistentAndSettingsMigratedToCurrentConfiguration(EdemConfigBag dacssConfig)
        {
            if (dacssConfig.Validate())
            {
                if (dacssConfig.HasWarnings)
                {
                    var s = dacssConfig.WarningListText();
                    SystemLogger.Instance.LogTrace(s);
                }
                _dacssConfiguration = dacssConfig;
            }
            else
            {
                throw new DacssExceptionInvalidCondition("Invalid edem configuration",
                                                         dacssConfig.ErrorsAndWarningsListText());
            }

            return true;
        }

        /// <summary>
        /// 	Set the sampling mode for this Implant
        /// </summary>
        /// <param name = "dataSourceId">Data source id</param>
        /// <param name = "powerMode">Power mode: High power means sampling.</param>
        /// <param name = "startTime">The time when the samplingMode is to take effect</param>
        /// <param name = "stopTime">The time when switch back to power mode of  standby.</param>
        public void SetSampling(long dataSourceId, PowerMode powerMode, DateTime? startTime, DateTime? stopTime)
        {
            try
            {
                // The id is read as an unsigned number through its invariant string, so a negative
                // id makes ulong.Parse throw, and the general catch below wraps that. The high 32
                // bits are the edem serial and the low 32 bits the implant serial:
                // 0x0000000500000009 gives edem 5 and implant 9.
                var implantIdVariable = ulong.Parse(dataSourceId.ToString(CultureInfo.InvariantCulture));

                var edemSerial = (uint) (implantIdVariable >> 32);
                var implantSerial = (uint) (implantIdVariable & 0xFFFFFFFF);

                var now = DateTime.UtcNow;

                var newStartTime = startTime ?? now;
                // One second is 10,000,000 ticks, so 12:00:03.750 becomes 12:00:03. A missing
                // start time means now, truncated the same way.
                newStartTime = new DateTime(newStartTime.Ticks - (newStartTime.Ticks%10000000), newStartTime.Kind); // truncate to 1 second

                var message = string.Format(Messages.SetSampling_Args, powerMode, newStartTime.ToString("O"));
                PassEvent(0, ZalsavioEventType.Event, SeverityLevel.Trace, message, null, dataSourceId);

                var implantStatus = _dacssStatus.FindImplant(edemSerial, implantSerial);
                if (implantStatus == null)
                {
                    var aMessage = string.Format(Messages.SetSampling_NoImplant, implantSerial);
                    SystemLogger.Instance.LogError(aMessage);
                    throw new DacssExceptionFail(aMessage);
                }

                uint startCount = 0;
                uint postDuration = 0;

                // Only start times at least one second ahead are sent as a time_t value; earlier
                // or missing times leave 0, which the command gets as its start time.
                if (newStartTime.Subtract(now).TotalSeconds >= 1.0)
                {
                    startCount = DateTimeUtil.ToTimeT(newStartTime);
                }

                if (stopTime != null)
                {
                    // The duration is the whole seconds from start to stop plus the pre- and
                    // post-sample times. For example, a five-minute window with 30 and 10 seconds
                    // gives 300 + 40 = 340.
                    postDuration = (uint) stopTime.Value.Subtract(newStartTime).TotalSeconds;
                    postDuration += implantStatus.ProductImplantInfo.PreSampleTime +
                                    implantStatus.ProductImplantInfo.PostSampleTime;
                }

                var dacssMode = ImplantSamplingMode.StopSampling;

                switch (powerMode)
                {
                    case PowerMode.Active:
                        dacssMode = ImplantSamplingMode.Sampling;

                        // Sampling starts the pre-sample time early: a start count of 1000 with 30
                        // seconds pre-sample becomes 970, and a count no larger than the
                        // pre-sample time becomes 0.
                        if (startCount > implantStatus.ProductImplantInfo.PreSampleTime)
                        {
                            startCount -= implantStatus.ProductImplantInfo.PreSampleTime;
                        }
                        else
                        {
                            startCount = 0;
                        }

                        var endTime = newStartTime.AddSeconds(implantStatus.ProductImplantInfo.PreSampleTime*-1);
                        // Data is taken from the (pre-sample) start on.
                        implantStatus.EnableUtcTime = endTime;
                        // The signal processor writes into the shared data queue from the
                        // pre-sample start onward. A nonzero result throws DacssExceptionFail,
                        // which the catch below turns into an error event instead of an exception.
                        var result = implantStatus.InitSignalProcessor(_dataQueue, null, SignalProcessor_IdChanged,
                                                                       SignalProcessor_ErrorNotification, endTime);
                        if (result != 0)
                        {
                            throw new DacssExceptionFail(
                                string.Format("SetSamplingMode - Failed to create DSP object {0} for implant {1}",
                                              result, implantStatus.Implant.Name));
                        }
                        break;
                    case PowerMode.Standby:
                        dacssMode = ImplantSamplingMode.Idle;
                        break;
                    case PowerMode.DeepSleep:
                    case PowerMode.Idle:
                    case PowerMode.Sleep:
                        dacssMode = ImplantSamplingMode.StopSampling;
                        // All sleep-type modes send StopSampling and stop the signal processor at
                        // the requested start time rather than at once.
                        implantStatus.StopSignalProcessorAt(newStartTime);
                        implantStatus.DisableUtcTime = newStartTime;
                        break;
                }

                SystemLogger.Instance.LogInfo(StringTable.DecodeString(9644), ZalsavioName, implantSerial,
                                              powerMode,
                                              newStartTime.ToString("O"),
                                              startCount, implantStatus.ProductImplantInfo.PreSampleTime,
                                              stopTime == null ? "" : stopTime.Value.ToString("O"),
                                              postDuration);

                // if asked to stop sampling it will
                if (stopTime != null)
                {
                    implantStatus.StopSignalProcessorAt(stopTime.Value);
                }

                var request = new EDemCmdSetSamplingmode
                {
                    ImplantId = implantIdVariable,
                    Mode = (byte) dacssMode,
                    StartTime = startCount,
                    SamplingDuration = postDuration
                };
                // The command is queued on the implant's edem device config, not sent directly.
                implantStatus.EdemStatus.MyDeviceConfig.QueueSetImplantMode(request);
            }
            catch (DacssExceptionFail ex)
            {
                // Expected failures, such as an unknown implant or a failed signal processor
                // setup, become an error event tied to the data source. Other exceptions are
                // logged as fatal and rethrown as DacssException.
                PassEvent(666, ex.Message, StringTable.DecodeString(9874), dataSourceId);
            }
            catch (Exception ex)
            {
                SystemLogger.Instance.LogFatal(Messages.SetSampling_Exception, ex);
                throw new DacssException(Messages.SetSampling_Exception, ex);
            }
        }

        /// <summary>
        /// Takes the next packet from the queue that the signal processors fill. The client learns
        /// that data is there through the event given to Init.
        /// </summary>
        public void ReadDataPacket(out DataPacket dataPacket)
        {
            _dataQueue.GetItem(out dataPacket);
        }

        private void NewConfig()
        {
            NewConfig(_dacssConfiguration);
        }

        /// <summary>
        /// Closes all current devices before building new status, so old and new device configs
        /// never run together. RemoveInactiveImplants changes the given configuration object
        /// itself. One DeviceConfig is then created and started per edem in the new status.
        /// </summary>
        private void NewConfig(EdemConfigBag config)
        {
            SystemLogger.Instance.LogInfo(StringTable.DecodeString(9899),
                                          config.GetEdemSerials().Count, config.GetTotalImplants());

            CloseAllDevices();

            config.RemoveInactiveImplants();

            _dacssStatus = new DacssStatus(config);

            foreach (var edemStatus in _dacssStatus.Edems)
            {
                var aDevice = new DeviceConfig(_transformController, edemStatus, ThreadExceptionHandler);
                _dataForEachDevice.Add(aDevice);

                aDevice.Start();
            }
        }

        public override string ToString()
        {
            return Description;
        }

        /// <summary>
        /// Carries the receiver serial through the asynchronous status request to the connect and
        /// disconnect callbacks.
        /// </summary>
        private sealed class SerialContext
        {
            public uint SerialNumber { get; set; }
        }
    }
}
