// Stand-in for the receiver hub ("Matrix") as an eDEM: static and dynamic status, the implant
// configurations and sampling modes it is sent, the mode-change events it answers with, and the
// implant datasets of every implant in full-data mode: every 100 ms one packet of pulse intervals
// (25 MHz ticks, 2,500,000 per packet) per implant, frames of a 0.1 ms sync and data pulses of
// 1 ms and 0.9 ms.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.EthernetDem.EDemProtocol;

namespace MatrixHub
{
    public class EDemModule : IHubModule
    {
        private readonly Dictionary<ulong, EDemImplantConfig> _implants = new Dictionary<ulong, EDemImplantConfig>();
        private readonly Dictionary<ulong, ImplantSamplingMode> _modes = new Dictionary<ulong, ImplantSamplingMode>();
        private Hub _hub;
        private Timer _timer;
        private uint _time;
        private byte _subSec;

        public void Register(Hub hub)
        {
            _hub = hub;
            hub.On<EDemCmdGetMatrixStaticStatus>(cmd => new EDemRspGetMatrixStaticStatus(
                (ushort)hub.Settings.Model, hub.Settings.Serial, DateTimeUtil.ToTimeT(new DateTime(2020, 1, 1)), 1, DateTimeUtil.ToTimeT(DateTime.UtcNow), 8));
            hub.On<EDemCmdGetMatrixDynamicStatus>(cmd => DynamicStatus());
            hub.On<EDemCmdImplantConfigurations>(cmd =>
            {
                lock (_implants)
                {
                    _implants.Clear();
                    foreach (EDemImplantConfig implant in cmd.ImplantConfigList.Where(i => i.ImplantId != 0))
                    {
                        _implants[implant.ImplantId] = implant;
                    }
                }
                return new EDemRspImplantConfigurations();
            });
            hub.On<EDemCmdSetSamplingmode>(cmd => SetSamplingMode(cmd));
        }

        /// <summary>The implant configurations last sent, by implant id.</summary>
        public IDictionary<ulong, EDemImplantConfig> Implants
        {
            get { lock (_implants) { return new Dictionary<ulong, EDemImplantConfig>(_implants); } }
        }

        private MxMessage DynamicStatus()
        {
            var rsp = new EDemRspGetMatrixDynamicStatus { MatrixName = _hub.Name };
            List<ulong> receivers;
            lock (_implants)
            {
                receivers = _implants.Values.SelectMany(i => i.Receivers).Where(r => r != 0).Distinct().ToList();
            }
            for (int i = 0; i < receivers.Count && i < rsp.RxInformation.Length; i++)
            {
                rsp.RxInformation[i] = new EDemRxInformation((uint)(receivers[i] >> 32), (uint)receivers[i], 0);
            }
            return rsp;
        }

        private IEnumerable<MxMessage> SetSamplingMode(EDemCmdSetSamplingmode cmd)
        {
            var rsp = new EDemRspSetSamplingmode();
            List<ulong> targets;
            lock (_implants)
            {
                targets = cmd.ImplantId == 0 ? _implants.Keys.ToList() : _implants.Keys.Where(id => id == cmd.ImplantId).ToList();
                if (cmd.ImplantId != 0 && targets.Count == 0)
                {
                    rsp.ErrorCode = (short)EdemResponseMsgErrorCodes.UnknownImplantId;
                    return new MxMessage[] { rsp };
                }
                foreach (ulong id in targets)
                {
                    _modes[id] = (ImplantSamplingMode)cmd.Mode;
                }
                StartOrStopData();
            }

            var answers = new List<MxMessage> { rsp };
            ushort code = (ushort)(cmd.Mode == (byte)ImplantSamplingMode.Full ? EdemEvtMxGenMsgCodes.ImplantSamplingModeChangedToFull
                : cmd.Mode == (byte)ImplantSamplingMode.ActivityOnly ? EdemEvtMxGenMsgCodes.ImplantSamplingModeChangedToActivityOnly
                : EdemEvtMxGenMsgCodes.ImplantSamplingModeChangedToOff);
            foreach (ulong id in targets)
            {
                // the event goes out after the response (events carry no sequence of their own)
                ThreadPool.QueueUserWorkItem(state => _hub.Broadcast(
                    new EDemEvtMatrixGeneralMessage(DateTimeUtil.ToTimeT(DateTime.UtcNow), code, id, ((EdemEvtMxGenMsgCodes)code).ToString())));
            }
            return answers;
        }

        /// <summary>Called under the lock.</summary>
        private void StartOrStopData()
        {
            bool sampling = _modes.Values.Any(m => m == ImplantSamplingMode.Full);
            if (sampling && _timer == null)
            {
                // packets stamped from the next whole second on, each sent once its 100 ms are over
                DateTime now = DateTime.UtcNow;
                _time = DateTimeUtil.ToTimeT(now) + 1;
                _subSec = 0;
                _timer = new Timer(SendDatasets, null, 1100 - now.Millisecond, 100);
            }
            else if (!sampling && _timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }
        }

        private void SendDatasets(object state)
        {
            EDemImplantDataPacket[] packets;
            lock (_implants)
            {
                if (_timer == null)
                {
                    return;
                }
                packets = _modes.Where(m => m.Value == ImplantSamplingMode.Full)
                    .Select(m => PulsePacket(m.Key, _time, _subSec)).ToArray();
                if (++_subSec == 10)
                {
                    _subSec = 0;
                    _time++;
                }
            }
            _hub.Broadcast(new EDemDtaImplantDatasets((uint)packets.Length, packets));
        }

        private static EDemImplantDataPacket PulsePacket(ulong implantId, uint time, byte subSec)
        {
            var words = new List<ushort>();
            for (int frame = 0; frame < 50; frame++)
            {
                words.Add(2500);
                words.Add(25000);
                words.Add(22500);
            }
            return new EDemImplantDataPacket(implantId, time, subSec, 1, 0, 0, (uint)words.Count, words.ToArray());
        }
    }
}
