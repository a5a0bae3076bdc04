using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using EVRALIX.Common;
using EVRALIX.Common.Logging;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.Configuration;
using EVRALIX.ZALSAVIO.Common.Framework.Interfaces;
using EVRALIX.ZALSAVIO.Common.Framework.UPnP;
using EVRALIX.ZALSAVIO.TruSense.ProductDef;
using EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol;

namespace EVRALIX.ZALSAVIO.TruSense.ZalsavioTransformer
{
    /// <summary>
    /// Connection and configuration of one CLC, run on its own thread: finds the CLC among the
    /// UPnP devices, connects, walks the configure stages of the ClcStatus (version, static
    /// status, name, NTP server, accept list, sensor data processing, implant modes, dynamic
    /// status) and then sends the implant mode changes queued by the transformer. A failed stage
    /// starts again from Reset on the next pass.
    /// </summary>
    public class DeviceConfig : DeviceConfigCommon
    {
        private const int LoopMilliseconds = 200;
        private const int MaxNameLength = 32;

        private readonly ClcStatus m_clcStatus;
        private readonly ThreadExceptionEventHandler m_onThreadException;
        private readonly Queue<NgCmdSetImplantMode> m_modeQueue = new Queue<NgCmdSetImplantMode>();
        private readonly ManualResetEvent m_wake = new ManualResetEvent(false);
        private Thread m_thread;
        private volatile bool m_stop;
        private volatile bool m_isShutdown = true;
        private DateTime m_lastTick = DateTime.UtcNow;

        public DeviceConfig(ITransformController transformController, ClcStatus clcStatus, ThreadExceptionEventHandler onThreadException)
            : base(transformController, clcStatus, MxMessageSets.ZalsavioSpecificMessages, ProductDefinitionResource.Resource.GetClcModels())
        {
            m_clcStatus = clcStatus;
            m_onThreadException = onThreadException;
            clcStatus.MyDeviceConfig = this;
        }

        /// <summary>True once the thread has ended (or was never started).</summary>
        public bool IsShutdown
        {
            get { return m_isShutdown; }
        }

        public void Start()
        {
            m_stop = false;
            m_isShutdown = false;
            m_thread = new Thread(Run) { IsBackground = true, Name = "DeviceConfig " + m_clcStatus.Name };
            m_thread.Start();
        }

        /// <summary>Asks the thread to end; it disconnects from the CLC on its way out.</summary>
        public void Stop()
        {
            m_stop = true;
            m_wake.Set();
        }

        /// <summary>
        /// Sends the mode change (standby of every implant) while still connected, then stops.
        /// </summary>
        public void CloseWithImplantModeChangeDispatch(NgCmdSetImplantMode msg)
        {
            if (m_clcStatus.IsConnected)
            {
                MxMessage rsp;
                Send<NgRspSetImplantMode>(msg, out rsp);
            }
            Stop();
        }

        /// <summary>
        /// Queues an implant mode change, and optionally the mode that follows it; the implant
        /// keeps both as its begin and end desired modes.
        /// </summary>
        public void QueueSetImplantMode(NgCmdSetImplantMode mode, NgCmdSetImplantMode endMode = null)
        {
            var implant = m_clcStatus.FindImplant(mode.ImplantId);
            if (implant != null)
            {
                implant.BeginDesiredImplantMode = mode;
                implant.EndDesiredImplantMode = endMode;
            }
            lock (m_modeQueue)
            {
                m_modeQueue.Enqueue(mode);
                if (endMode != null) m_modeQueue.Enqueue(endMode);
            }
            m_wake.Set();
        }

        /// <summary>Every message of this CLC keeps the link alive (no ping is needed).</summary>
        public void MessageTick(MxMessage message)
        {
            m_lastTick = DateTime.UtcNow;
            m_clcStatus.LastIncomingMessageTimestamp = m_lastTick;
        }

        public void StartNtpStatusWatchdog()
        {
            NtpStartWatchdog();
        }

        /// <summary>Stops the watchdog when forced or when no implant of the CLC is active.</summary>
        public void StopNtpStatusWatchdog(bool force)
        {
            if (force || !m_clcStatus.AreAnyImplantsActive())
            {
                NtpStopWatchdog();
            }
        }

        private void Run()
        {
            try
            {
                while (!m_stop)
                {
                    try
                    {
                        Step();
                    }
                    catch (Exception err)
                    {
                        if (m_onThreadException != null) m_onThreadException(this, new ThreadExceptionEventArgs(err));
                        m_clcStatus.ResetMachineState();
                    }
                    m_wake.WaitOne(LoopMilliseconds);
                    m_wake.Reset();
                }
                StopNtpStatusWatchdog(true);
                Disconnect(true);
            }
            catch (Exception err)
            {
                if (m_onThreadException != null) m_onThreadException(this, new ThreadExceptionEventArgs(err));
            }
            finally
            {
                m_isShutdown = true;
            }
        }

        private void Step()
        {
            if (!m_clcStatus.IsConnected)
            {
                m_clcStatus.ResetMachineState();
                DeviceDescription devDesc = FindDeviceDescription();
                if (devDesc == null) return;
                m_clcStatus.ConnectAttemptCount++;
                if (SendConnect(devDesc) != (int)ErrorCodes.None) return;
                m_lastTick = DateTime.UtcNow;
            }

            if (!m_clcStatus.IsConfigured)
            {
                if (Configure() == (int)ErrorCodes.None)
                    m_clcStatus.MoveToNextConfigureMachineState();
                else
                    m_clcStatus.ResetMachineState();
                return;
            }

            SendQueuedModes();

            if ((DateTime.UtcNow - m_lastTick).TotalSeconds > SecondsOfDeadAirBeforePing)
            {
                m_lastTick = DateTime.UtcNow;
                if (SendPing() != (int)ErrorCodes.None) m_clcStatus.IsConnected = false;
            }
        }

        /// <summary>Runs the stage the CLC is in.</summary>
        private int Configure()
        {
            MxMessage rsp;
            int e = (int)ErrorCodes.None;
            switch (m_clcStatus.ConfigureMachineState)
            {
            case ClcStatus.MachineState.Reset:
                MxRspGetDacssVersion version;
                e = SendGetDacssVersion(out version);
                if (e == (int)ErrorCodes.None) m_clcStatus.LastRspGetDacssVersion = version;
                break;

            case ClcStatus.MachineState.Stage1:
                e = Send<NgRspGetMatrixStaticStatus>(new NgCmdGetMatrixStaticStatus(), out rsp);
                if (e == (int)ErrorCodes.None)
                {
                    m_clcStatus.LastNgRspGetClcStaticStatus = (NgRspGetMatrixStaticStatus)rsp;
                    m_clcStatus.HaveStatus = true;
                }
                break;

            case ClcStatus.MachineState.Stage2:
                e = Send<NgRspGetMatrixDynamicStatus>(new NgCmdGetMatrixDynamicStatus((byte)0), out rsp);
                if (e == (int)ErrorCodes.None)
                {
                    var dynamicStatus = (NgRspGetMatrixDynamicStatus)rsp;
                    m_clcStatus.LastNgRspGetClcDynamicStatus = dynamicStatus;
                    e = SendSetMatrixNameIfDiff(dynamicStatus.MatrixName, MaxNameLength);
                }
                break;

            case ClcStatus.MachineState.Stage3:
                // A CLC without a reachable NTP server still acquires; the failure is logged.
                SendSetNtpServerAddress();
                break;

            case ClcStatus.MachineState.Stage4:
                uint[] serials = m_clcStatus.Implants.Select(i => i.Implant.Serial).ToArray();
                e = Send<NgRspSetImplantAcceptList>(new NgCmdSetImplantAcceptList((ushort)serials.Length, serials), out rsp);
                break;

            case ClcStatus.MachineState.Stage5:
                foreach (ImplantStatus implant in m_clcStatus.Implants)
                {
                    var channels = implant.Implant.Channels
                        .Select(c => new NgChannelDetailedInformation(c.EnableChannel, (ushort)c.SampRateUser, (ushort)c.Filter, false, 0))
                        .ToArray();
                    var cmd = new NgCmdSetSensorDataProcessing(implant.Implant.Serial, (byte)implant.Implant.OutputDataFormat, (ushort)channels.Length, channels);
                    e = Send<NgRspSetSensorDataProcessing>(cmd, out rsp);
                    if (e != (int)ErrorCodes.None) break;
                    implant.ImplantConfigured = true;
                }
                break;

            case ClcStatus.MachineState.Stage6:
                foreach (ImplantStatus implant in m_clcStatus.Implants)
                {
                    e = SendMode(implant.BeginDesiredImplantMode);
                    if (e != (int)ErrorCodes.None) break;
                }
                break;

            case ClcStatus.MachineState.Stage7:
                e = Send<NgRspGetImplantStatus>(new NgCmdGetImplantStatus((byte)0), out rsp);
                if (e == (int)ErrorCodes.None) m_clcStatus.LastNgRspGetImplantStatus = (NgRspGetImplantStatus)rsp;
                break;

            case ClcStatus.MachineState.Stage8:
                SystemLogger.Instance.LogInfo("CLC '{0}' configured.", m_clcStatus.Name);
                break;
            }
            return e;
        }

        private void SendQueuedModes()
        {
            while (true)
            {
                NgCmdSetImplantMode mode;
                lock (m_modeQueue)
                {
                    if (m_modeQueue.Count == 0) return;
                    mode = m_modeQueue.Dequeue();
                }
                if (SendMode(mode) != (int)ErrorCodes.None)
                {
                    SystemLogger.Instance.LogError("CLC '{0}' refused mode {1} of implant {2}.", m_clcStatus.Name, mode.ImplantMode, mode.ImplantId);
                }
            }
        }

        private int SendMode(NgCmdSetImplantMode mode)
        {
            foreach (ImplantStatus implant in m_clcStatus.Implants.Where(i => mode.ImplantId == UInt32.MaxValue || i.Implant.Serial == mode.ImplantId))
            {
                implant.OutgoingModeChangeCmd(mode);
            }
            MxMessage rsp;
            return Send<NgRspSetImplantMode>(mode, out rsp);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Stop();
            base.Dispose(disposing);
        }
    }
}
