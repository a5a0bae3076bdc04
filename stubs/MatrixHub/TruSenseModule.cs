// Stand-in for the receiver hub ("Matrix"): the TruSense CLC commands. The hub keeps the implant
// accept list and each implant's sensor data processing (output format, channel rates), and while
// an implant is in Active mode it broadcasts one NgDtaImplantSensorData a second laid out as that
// processing says (16-bit or float samples of a ramp; 12-bit packed).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol;

namespace MatrixHub
{
    public class TruSenseModule : IHubModule
    {
        private readonly Dictionary<uint, NgCmdSetSensorDataProcessing> _processing = new Dictionary<uint, NgCmdSetSensorDataProcessing>();
        private readonly Dictionary<uint, Timer> _sampling = new Dictionary<uint, Timer>();
        private uint[] _acceptList = new uint[0];

        public void Register(Hub hub)
        {
            hub.On<NgCmdGetMatrixStaticStatus>(cmd => new NgRspGetMatrixStaticStatus { ModelNumber = (ushort)hub.Settings.Model, SerialNumber = hub.Settings.Serial, MaxImplantCount = 4 });
            hub.On<NgCmdGetMatrixDynamicStatus>(cmd =>
            {
                lock (_processing)
                {
                    return new NgRspGetMatrixDynamicStatus(hub.Name, 0, 0, 0, 0, 0, 0, new uint[8], (ushort)_acceptList.Length, _acceptList.ToArray());
                }
            });
            hub.On<NgCmdSetImplantAcceptList>(cmd =>
            {
                lock (_processing) { _acceptList = cmd.ImplantIds.Take(cmd.ImplantCount).ToArray(); }
                return new NgRspSetImplantAcceptList();
            });
            hub.On<NgCmdSetSensorDataProcessing>(cmd =>
            {
                lock (_processing) { _processing[cmd.ImplantId] = cmd; }
                return new NgRspSetSensorDataProcessing();
            });
            hub.On<NgCmdGetImplantStatus>(cmd => new NgRspGetImplantStatus(0, new NgImplantStatus[0]));
            hub.On<NgCmdSetImplantMode>(cmd =>
            {
                SetMode(hub, cmd.ImplantId, cmd.ImplantMode);
                return new NgRspSetImplantMode();
            });
        }

        private void SetMode(Hub hub, uint implantId, byte mode)
        {
            lock (_sampling)
            {
                foreach (uint id in _acceptList.Where(i => implantId == uint.MaxValue || i == implantId))
                {
                    Timer timer;
                    if (_sampling.TryGetValue(id, out timer))
                    {
                        timer.Dispose();
                        _sampling.Remove(id);
                    }
                    if (mode == (byte)ImplantModes.Active)
                    {
                        uint sampled = id;
                        uint second = DateTimeUtil.ToTimeT(DateTime.UtcNow);
                        _sampling[id] = new Timer(state =>
                        {
                            var data = SensorData(sampled, second++);
                            if (data != null) hub.Broadcast(data);
                        }, null, 0, 1000);
                    }
                }
            }
        }

        /// <summary>One second of samples of the implant as its sensor data processing lays them out.</summary>
        private NgDtaImplantSensorData SensorData(uint implantId, uint time)
        {
            NgCmdSetSensorDataProcessing processing;
            lock (_processing) { _processing.TryGetValue(implantId, out processing); }
            if (processing == null) return null;

            // The reader (NgDtaImplantSensorData.ToObject) takes the lengths of its own arrays: 3 trx
            // entries and NumChannels item counts, so the hub lays out exactly those.
            var counts = new ushort[ImplantSensorDataAnalysis.NumChannels];
            var data = new MemoryStream();
            for (int ch = 0; ch < Math.Min(counts.Length, processing.ChannelCount); ch++)
            {
                NgChannelDetailedInformation channel = processing.Channels[ch];
                if (!channel.Enabled) continue;
                counts[ch] = channel.Rate;
                var samples = Enumerable.Range(0, channel.Rate).Select(i => (i + ch * 100) % 4096).ToArray();
                switch ((OutputDataFormats)processing.OutputDataFormat)
                {
                case OutputDataFormats.Enum_12bit:
                    for (int i = 0; i < samples.Length; i += 2)
                    {
                        int a = samples[i], b = i + 1 < samples.Length ? samples[i + 1] : 0;
                        data.WriteByte((byte)(a >> 4));
                        data.WriteByte((byte)(((a & 0xF) << 4) | (b >> 8)));
                        if (i + 1 < samples.Length) data.WriteByte((byte)b);
                    }
                    break;
                case OutputDataFormats.Enum_16bit:
                    foreach (int s in samples) data.Write(BitConverter.GetBytes((short)s), 0, 2);
                    break;
                default:
                    foreach (int s in samples) data.Write(BitConverter.GetBytes((float)s), 0, 4);
                    break;
                }
            }
            var trx = new[] { new NgDtaTrxData(0, 180), new NgDtaTrxData(0, 0), new NgDtaTrxData(0, 0) };
            return new NgDtaImplantSensorData(implantId, time, 1, 200, trx, 0, 0, 0, 0, 0, processing.OutputDataFormat, 0, counts, data.ToArray());
        }
    }
}
