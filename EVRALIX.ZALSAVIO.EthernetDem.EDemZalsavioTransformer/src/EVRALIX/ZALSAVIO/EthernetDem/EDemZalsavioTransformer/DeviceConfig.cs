using System;
using System.Linq;
using System.Threading;
using EVRALIX.Common;
using EVRALIX.Common.Logging;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.Configuration;
using EVRALIX.ZALSAVIO.Common.Framework.Interfaces;
using EVRALIX.ZALSAVIO.Common.Framework.UPnP;
using EVRALIX.ZALSAVIO.EthernetDem.EdemCommon;
using EVRALIX.ZALSAVIO.EthernetDem.EDemProtocol;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemZalsavioTransformer
{
    /// <summary>
    /// The connection and configuration state machine of one eDEM: its own thread finds the eDEM in the
    /// UPnP list and connects, then walks EdemStatus.ConfigureMachineStates (version, NTP server, static and
    /// dynamic status, implant configurations, implant sampling modes) and afterwards sends the queued
    /// sampling-mode commands and pings the eDEM when it has been quiet.
    /// </summary>
    public class DeviceConfig : EdemDeviceConfigCommon
    {
        private const int LoopMilliseconds = 100;
        private const int ReconnectSeconds = 5;
        private const int MaxMatrixNameLength = 50;

        private readonly EdemStatus _edemStatus;
        private readonly ThreadExceptionEventHandler _threadExceptionHandler;
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private Thread _thread;
        private volatile bool _isShutdown = true;
        private volatile bool _disposed;
        private DateTime _nextConnectAttempt = DateTime.MinValue;

        public DeviceConfig(ITransformController transformController, EdemStatus edemStatus, ThreadExceptionEventHandler threadExceptionHandler)
            : base(transformController, edemStatus)
        {
            _edemStatus = edemStatus;
            _threadExceptionHandler = threadExceptionHandler;
            _edemStatus.MyDeviceConfig = this;
        }

        public string Name
        {
            get { return _edemStatus.Name; }
        }

        public bool IsConnected
        {
            get { return _edemStatus.IsConnected; }
        }

        /// <summary>
        /// True once the thread has ended (or before it was started).
        /// </summary>
        public bool IsShutdown
        {
            get { return _isShutdown; }
        }

        public void Start()
        {
            if (_thread != null)
            {
                return;
            }

            _isShutdown = false;
            _thread = new Thread(Run) { IsBackground = true, Name = "eDEM " + Name };
            _thread.Start();
        }

        /// <summary>
        /// Asks the thread to end; it disconnects from the eDEM on its way out.
        /// </summary>
        public void Stop()
        {
            _stop.Set();
        }

        /// <summary>
        /// Called for every message from this eDEM's connection.
        /// </summary>
        public void MessageTick(MxMessage message)
        {
            _edemStatus.LastIncomingMessageTimestamp = DateTime.UtcNow;
        }

        /// <summary>
        /// Remembers the mode as the implant's desired one and queues the command; it is sent once the eDEM is
        /// configured (and again whenever the eDEM is configured anew).
        /// </summary>
        public void QueueSetImplantMode(EDemCmdSetSamplingmode request)
        {
            var implant = _edemStatus.FindImplant(request.ImplantId);
            if (implant == null)
            {
                throw new DacssExceptionRequestedItemNotFound("ImplantStatus", request.ImplantId.ToString());
            }

            lock (implant.LatentMessageQueue.SyncRoot)
            {
                implant.DesiredImplantMode = request;
                implant.LatentMessageQueue.Enqueue(new Pair<DateTime, MxMessage>(DateTime.UtcNow, request));
            }
        }

        /// <summary>
        /// Sets the mode of every implant of the eDEM at once (implant id zero).
        /// </summary>
        public int SendCmdSetAllImplantModes(byte mode, uint startTime, uint samplingDuration)
        {
            MxMessage rsp;
            return Send<EDemRspSetSamplingmode>(new EDemCmdSetSamplingmode(0, mode, startTime, samplingDuration), out rsp);
        }

        public void StartNtpStatusWatchdog()
        {
            if (!_disposed)
            {
                NtpStartWatchdog();
            }
        }

        /// <summary>
        /// Stops the NTP watchdog; unless forced, only when no implant of this eDEM is still sampling.
        /// </summary>
        public void StopNtpStatusWatchdog(bool force)
        {
            if (!force && _edemStatus.Implants.Any(i => i.CurrentPowerMode == EVRALIX.Common.Zalsavio.PowerMode.Active))
            {
                return;
            }

            NtpStopWatchdog();
        }

        private void Run()
        {
            try
            {
                while (!_stop.WaitOne(LoopMilliseconds))
                {
                    try
                    {
                        Step();
                    }
                    catch (Exception ex)
                    {
                        if (_threadExceptionHandler != null)
                        {
                            _threadExceptionHandler(this, new ThreadExceptionEventArgs(ex));
                        }
                        else
                        {
                            SystemLogger.Instance.LogError(ex);
                        }
                    }
                }

                try
                {
                    Disconnect(true);
                }
                catch (Exception ex)
                {
                    SystemLogger.Instance.LogError(ex);
                }
            }
            finally
            {
                _isShutdown = true;
            }
        }

        private void Step()
        {
            if (!_edemStatus.IsConnected)
            {
                TryConnect();
                return;
            }

            if (!_edemStatus.IsConfigured)
            {
                Configure();
                return;
            }

            SendLatentMessages();
            PingIfQuiet();
        }

        private void TryConnect()
        {
            if (DateTime.UtcNow < _nextConnectAttempt)
            {
                return;
            }

            _nextConnectAttempt = DateTime.UtcNow.AddSeconds(ReconnectSeconds);
            DeviceDescription devDesc = FindDeviceDescription();
            if (devDesc == null)
            {
                return;
            }

            _edemStatus.ConnectAttemptCount++;
            lock (_edemStatus.SyncRoot)
            {
                if (SendConnect(devDesc) != (int)ErrorCodes.None)
                {
                    SystemLogger.Instance.LogWarning("Connect to eDEM '{0}' failed (attempt {1}).", Name, _edemStatus.ConnectAttemptCount);
                    return;
                }

                _edemStatus.ResetMachineState();
                _edemStatus.LastIncomingMessageTimestamp = DateTime.UtcNow;
                foreach (ImplantStatus implant in _edemStatus.Implants)
                {
                    implant.ImplantConfigured = false;
                }
            }

            SystemLogger.Instance.LogInfo("Connected to eDEM '{0}', connection {1}.", Name, _edemStatus.ConnectionId);
        }

        /// <summary>
        /// One step of the configuration; a step that fails is tried again on the next pass.
        /// </summary>
        private void Configure()
        {
            MxMessage rsp;
            int e;
            switch (_edemStatus.ConfigureMachineState)
            {
                case EdemStatus.ConfigureMachineStates.ConfigurationStart:
                    MxRspGetDacssVersion version;
                    e = SendGetDacssVersion(out version);
                    if (e == (int)ErrorCodes.None)
                    {
                        _edemStatus.UpdateDacssVersion(version);
                        if (_edemStatus.IsConfirmedBadDacssProtocolVersion)
                        {
                            SystemLogger.Instance.LogError("eDEM '{0}' reports protocol version {1}.{2}.{3}; this program speaks {4}.{5}.{6}.",
                                Name, version.MajorVersion, version.MinorVersion, version.BuildVersion,
                                (int)EdemProtocolVersionInfo.MajorVersion, (int)EdemProtocolVersionInfo.MinorVersion, (int)EdemProtocolVersionInfo.BuildVersion);
                        }
                    }
                    break;
                case EdemStatus.ConfigureMachineStates.SetNtpServerAddress:
                    e = SendSetNtpServerAddress();
                    break;
                case EdemStatus.ConfigureMachineStates.GetEdemStatuses:
                    e = Send<EDemRspGetMatrixStaticStatus>(new EDemCmdGetMatrixStaticStatus(), out rsp);
                    if (e != (int)ErrorCodes.None)
                    {
                        break;
                    }

                    _edemStatus.UpdateStaticStatus((EDemRspGetMatrixStaticStatus)rsp);
                    e = Send<EDemRspGetMatrixDynamicStatus>(new EDemCmdGetMatrixDynamicStatus(0), out rsp);
                    if (e != (int)ErrorCodes.None)
                    {
                        break;
                    }

                    _edemStatus.UpdateDynamicStatus((EDemRspGetMatrixDynamicStatus)rsp);
                    _edemStatus.HaveStatus = true;
                    e = SendSetMatrixNameIfDiff(_edemStatus.MatrixName, MaxMatrixNameLength);
                    break;
                case EdemStatus.ConfigureMachineStates.SetConfigurations:
                    e = SendImplantConfigurations(_edemStatus.Edem);
                    if (e == (int)ErrorCodes.None)
                    {
                        foreach (ImplantStatus implant in _edemStatus.Implants)
                        {
                            implant.ImplantConfigured = true;
                        }
                    }
                    break;
                case EdemStatus.ConfigureMachineStates.SetSampling:
                    e = (int)ErrorCodes.None;
                    foreach (ImplantStatus implant in _edemStatus.Implants)
                    {
                        // Implants with queued commands get them after configuration; the others are put
                        // back into the mode last asked of them.
                        if (implant.LatentMessageQueue.Count != 0)
                        {
                            continue;
                        }

                        e = Send<EDemRspSetSamplingmode>(implant.DesiredImplantMode, out rsp);
                        if (e != (int)ErrorCodes.None)
                        {
                            break;
                        }

                        implant.OutgoingModeChangeCmd(implant.DesiredImplantMode);
                    }
                    break;
                default:
                    e = (int)ErrorCodes.None;
                    break;
            }

            if (e == (int)ErrorCodes.None)
            {
                _edemStatus.MoveToNextConfigureMachineState();
                if (_edemStatus.IsConfigured)
                {
                    SystemLogger.Instance.LogInfo("eDEM '{0}' configured.", Name);
                }
            }
            else
            {
                SystemLogger.Instance.LogError("eDEM '{0}' configuration step {1} failed: {2}", Name, _edemStatus.ConfigureMachineState, e);
            }
        }

        /// <summary>
        /// Sends the queued sampling-mode commands that are due; a failed one is tried again after
        /// ImplantStatus.LatentMessageRetryTime seconds.
        /// </summary>
        private void SendLatentMessages()
        {
            foreach (ImplantStatus implant in _edemStatus.FindAllLatentImplant().ToList())
            {
                Pair<DateTime, MxMessage> item;
                lock (implant.LatentMessageQueue.SyncRoot)
                {
                    item = implant.LatentMessageQueue.Dequeue();
                }

                MxMessage rsp;
                var e = Send<EDemRspSetSamplingmode>(item.Second, out rsp);
                if (e == (int)ErrorCodes.None)
                {
                    var cmd = item.Second as EDemCmdSetSamplingmode;
                    if (cmd != null)
                    {
                        implant.OutgoingModeChangeCmd(cmd);
                    }
                }
                else
                {
                    SystemLogger.Instance.LogError("Sending {0} to implant {1} failed: {2}", item.Second.GetType().Name, implant.Implant.Serial, e);
                    lock (implant.LatentMessageQueue.SyncRoot)
                    {
                        implant.LatentMessageQueue.Enqueue(new Pair<DateTime, MxMessage>(
                            DateTime.UtcNow.AddSeconds(ImplantStatus.LatentMessageRetryTime), item.Second));
                    }
                }
            }
        }

        /// <summary>
        /// After SecondsOfDeadAirBeforePing seconds without a message the eDEM is pinged; a failed ping drops
        /// the connection, so the eDEM is connected and configured anew.
        /// </summary>
        private void PingIfQuiet()
        {
            if ((DateTime.UtcNow - _edemStatus.LastIncomingMessageTimestamp).TotalSeconds < SecondsOfDeadAirBeforePing)
            {
                return;
            }

            _edemStatus.LastIncomingMessageTimestamp = DateTime.UtcNow;
            var e = SendPing();
            if (e == (int)ErrorCodes.None)
            {
                return;
            }

            SystemLogger.Instance.LogError("eDEM '{0}' did not answer a ping: {1}", Name, e);
            lock (_edemStatus.SyncRoot)
            {
                _edemStatus.IsConnected = false;
                _edemStatus.ResetMachineState();
            }

            BroadcastMsgToTransformers(new DacssCommunicationsStatusMessage((uint)MxMessageSets.EDem,
                (int)DacssCommStatusCodes.DeviceCommunicationsError, Name,
                string.Format("eDEM '{0}' does not answer.", Name), false));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _disposed = true;
                _stop.Set();
                if (_thread == null)
                {
                    _isShutdown = true;
                }
            }

            base.Dispose(disposing);
        }
    }
}
