using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.Configuration;
using EVRALIX.ZALSAVIO.Common.Framework.TCPIP;
using Xunit;

namespace Garrezo.Tests
{
    public class FrameworkTests
    {
        static byte[] Bytes(MxMessage msg)
        {
            ByteVector bv = msg.ToByteVector();
            return bv.Buffer.Take(bv.Length).ToArray();
        }

        [Fact]
        public void MessageEncodesAndDecodesByteForByte()
        {
            var cmd = new MxCmdSetMatrixName("Hub-7");
            cmd.Header.Seq = 5;
            byte[] wire = Bytes(cmd);

            // u32 length, u32 command, u32 sequence, then the name zero padded to 51 bytes
            Assert.Equal(12 + 51, wire.Length);
            Assert.Equal(new byte[] { 63, 0, 0, 0, 33, 0, 0, 0, 5, 0, 0, 0, (byte)'H', (byte)'u', (byte)'b', (byte)'-', (byte)'7', 0 }, wire.Take(18));
            Assert.All(wire.Skip(17), b => Assert.Equal(0, b));

            MxMessage decoded = MxMessage.Factory(ByteVector.Factory(wire));
            Assert.Equal("Hub-7", Assert.IsType<MxCmdSetMatrixName>(decoded).Name);
            Assert.Equal(wire, Bytes(decoded));

            // the response pairs by command | 0x01000000 and the sequence; its error code sits at offset 12
            MxResponseMessage rsp = MxMessage.FactoryResponseOf(33, 5);
            rsp.ErrorCode = 2;
            Assert.IsType<MxRspSetMatrixName>(rsp);
            Assert.Equal(new byte[] { 14, 0, 0, 0, 0x21, 0, 0, 1, 5, 0, 0, 0, 2, 0 }, Bytes(rsp));
            Assert.True(MxMessage.IsErrorResponse(rsp.ToByteVector()));
        }

        [Fact]
        public void ScriptedSeriesSavesAndLoadsBack()
        {
            var series = new MxMessageSeries { Name = "script" };
            var begin = new MxMessageBeginScope { RepeatTimes = 3, Description = "loop" };
            series.Series.Add(begin);
            series.Series.Add(new MxCmdSetNtpAddress { IpAddress = "127.0.0.1" });
            series.Series.Add(new MxMessageEndScope(begin.ControlId));

            MxMessageSeries loaded = MxMessageSeries.LoadFromXmlString(series.SaveToXmlString());

            Assert.Equal(3, loaded.Series.Count);
            var loadedBegin = Assert.IsType<MxMessageBeginScope>(loaded.Series[0]);
            Assert.Equal(3u, loadedBegin.RepeatTimes);
            Assert.Equal("127.0.0.1", Assert.IsType<MxCmdSetNtpAddress>(loaded.Series[1]).IpAddress);
            Assert.Same(loaded.Series[2], loaded.FindMxMessageEndScope(loadedBegin.ControlId));
        }

        [Fact]
        public void ClientAndServerExchangeOnLoopbackAndMatchResponses()
        {
            const int port = 45123;
            var server = new AsyncServer(IPAddress.Loopback, port, null);
            // the server answers every command first with a stale sequence, then with the right one
            server.MessageIn += (connectionId, context, data) =>
            {
                MxMessage cmd = MxMessage.Factory(data);
                server.Send(connectionId, MxMessage.FactoryResponseOf(cmd.Header.Cmd, cmd.Header.Seq - 1).ToByteVector());
                server.Send(connectionId, MxMessage.FactoryResponseOf(cmd.Header.Cmd, cmd.Header.Seq).ToByteVector());
            };
            var client = new AsyncClient(null);
            var connected = new ManualResetEvent(false);
            uint connection = 0;
            client.Connected += (connectionId, requestId, context) => { connection = connectionId; connected.Set(); };
            AsyncResponse response = null;
            int matched = 0;
            client.MessageIn += (connectionId, context, data) =>
            {
                if (response.MessageIn(MxMessage.Factory(data), data)) Interlocked.Increment(ref matched);
            };
            try
            {
                server.LaunchThread("server", ApartmentState.MTA, true);
                client.LaunchThread("client", ApartmentState.MTA, true);
                // the server's listener starts inside its thread: retry until it accepts
                for (int i = 0; i < 25 && !connected.WaitOne(0); i++)
                {
                    client.Connect(null, IPAddress.Loopback, port, 1, null);
                    connected.WaitOne(200);
                }
                Assert.True(connected.WaitOne(5000));

                // its timeout runs from here
                response = new AsyncResponse(9, 0, null, null, 5000);
                var ping = new MxCmdMatrixPing();
                ping.Header.Seq = 9;
                client.Send(connection, ping.ToByteVector());

                Assert.True(response.AsyncWaitHandle.WaitOne(5000));
                Assert.Equal(0, response.ErrorCode);
                Assert.IsType<MxRspMatrixPing>(response.ResponseMessage);
                Assert.Equal(9u, response.ResponseMessage.Header.Seq);
                for (int i = 0; i < 100 && matched == 0; i++) Thread.Sleep(10); // counted after MessageIn completes the wait
                Assert.Equal(1, matched);
            }
            finally
            {
                client.Done = true;
                server.Done = true;
                client.WaitForShutdown(5000);
                server.WaitForShutdown(5000);
            }
        }

        class DescriptionMap : ErrorMapBase
        {
            public DescriptionMap() { Init(); }
            protected override void AddDescriptionMap() { }
        }

        [Fact]
        public void UnansweredRequestTimesOutWithItsDescribedErrorCode()
        {
            int callbacks = 0;
            var response = new AsyncResponse(3, 0, r => Interlocked.Increment(ref callbacks), null, 100);
            Assert.True(response.AsyncWaitHandle.WaitOne(5000));
            Assert.Equal(15003, response.ErrorCode);
            Assert.Null(response.ResponseMessage);
            for (int i = 0; i < 100 && callbacks == 0; i++) Thread.Sleep(10); // the callback runs after the wait is released

            // a reply that comes after the timeout neither reruns the callback nor replaces the result
            response.MessageIn(MxMessage.FactoryResponseOf(new MxCmdMatrixPing().Header.Cmd, 3));
            Assert.Equal(1, callbacks);
            Assert.Equal(15003, response.ErrorCode);
            Assert.Null(response.ResponseMessage);

            var map = new DescriptionMap();
            Assert.Equal("E15003: The operation timed out.", map.GetDescription(response.ErrorCode));
            Assert.Equal("E42: Unknown error code", map.GetDescription(42));
        }

        [Fact]
        public void NtpqLineParsesPolledAndNotYetPolledPeers()
        {
            var polled = new NtpqStatus("*10.0.0.1       .GPS.            1 u   20   64  377    0.123   -1.456   0.012");
            Assert.True(polled.IsValid);
            Assert.Equal("10.0.0.1", polled.Remote);
            Assert.Equal(20u, polled.When);
            Assert.Equal(-1.456f, polled.Offset);
            Assert.Equal(44000u, polled.EstimatedMillisecToNextSync);

            var notYetPolled = new NtpqStatus(" 10.0.0.1       .INIT.          16 u    -   64    0    0.000    0.000   0.000");
            Assert.True(notYetPolled.IsValid);
            Assert.Equal(0u, notYetPolled.When);
            Assert.Equal(64000u, notYetPolled.EstimatedMillisecToNextSync);

            Assert.False(new NtpqStatus("     remote           refid      st t when poll reach   delay   offset  jitter").IsValid);
        }

        [Fact]
        public void RefusedConnectIsReportedUnderItsRequestId()
        {
            // a loopback port that was just free has no listener
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            var client = new AsyncClient(null);
            var reported = new ManualResetEvent(false);
            bool connected = false;
            uint connection = 99, request = 0;
            object reportedContext = null;
            client.Connected += (connectionId, requestId, context) => { connected = true; reported.Set(); };
            client.Disconnected += (connectionId, requestId, context) =>
            {
                connection = connectionId; request = requestId; reportedContext = context; reported.Set();
            };

            client.BeginConnect(null, IPAddress.Loopback, port, 7, "hub");
            Assert.True(reported.WaitOne(5000));
            Assert.False(connected);
            Assert.Equal(0u, connection);
            Assert.Equal(7u, request);
            Assert.Equal("hub", reportedContext);
            Assert.Empty(client.ConnectionStatuses());
        }
    }
}

namespace Garrezo.Tests
{
    using System.Collections.Generic;
    using EVRALIX.ZALSAVIO.Common.Framework.Interfaces;
    using EVRALIX.ZALSAVIO.Common.Framework.UPnP;
    using EVRALIX.ZALSAVIO.Common.TransformController;
    using EVRALIX.ZALSAVIO.TruSense.AssessmentTransformer;
    using EVRALIX.ZALSAVIO.TruSense.DataTransformer;
    using MatrixHub;

    [Collection("MatrixHub")]
    public class DeviceConfigCommonTests
    {
        /// <summary>The status a product transformer hands in (connected while it holds a connection id, as ClcStatus).</summary>
        class HubStatus : IMatrixStatus
        {
            public string Name { get; set; }
            public uint Serial { get; set; }
            public uint Model { get; set; }
            public bool IsConnected { get { return ConnectionId != 0; } set { if (!value) ConnectionId = 0; } }
            public uint ConnectionId { get; set; }
            public bool HaveStatus { get; set; }
            public MatrixSynchronizationStatus SynchronizationStatus { get; set; }
            public int Resets;
            public void ResetMachineState() { Resets++; }
            public object SyncRoot { get; } = new object();
        }

        /// <summary>Receives what the controller routes to its transformers.</summary>
        class ProbeTransformer : ITransformer
        {
            public readonly List<DacssEvtGeneralMessage> GeneralMessages = new List<DacssEvtGeneralMessage>();
            public bool IsShutdown { get; private set; }
            public void Init(ITransformController transformController, out MatrixMessageSetList matrixMessageSetList) { matrixMessageSetList = null; }
            public void Show(object sender) { }
            public void StartTransformer(string uiDescription, bool showAtStartup) { }
            public void StopTransformer() { IsShutdown = true; }
            public string Description { get { return "probe"; } }
            public void IncomingMessage(DateTime timestamp, object context, MxMessage message, ByteVector data)
            {
                var general = message as DacssEvtGeneralMessage;
                if (general != null) lock (GeneralMessages) GeneralMessages.Add(general);
            }
            public void OutgoingMessageEcho(DateTime timestamp, MxMessage message, ByteVector data) { }

            public DacssEvtGeneralMessage WaitFor(Func<DacssEvtGeneralMessage, bool> match)
            {
                DacssEvtGeneralMessage found = null;
                for (int i = 0; i < 100 && found == null; i++)
                {
                    Thread.Sleep(100);
                    lock (GeneralMessages) found = GeneralMessages.FirstOrDefault(match);
                }
                return found;
            }
        }

        [Fact]
        public void DeviceCommandsAndNtpWatchdogReachTheHubThroughTheController()
        {
            var probe = new ProbeTransformer();
            using (var hub = new Hub(new HubSettings { Serial = 4715, Model = 78, MajorVersion = 3, MinorVersion = 2, BuildVersion = 17 }))
            {
                hub.Start();
                var first = new ChannelDataTransformer();
                var controller = (TransformController)TransformController.Factory(first);
                var status = new HubStatus { Name = "Ward-3", Serial = 4715, Model = 78 };
                var config = new DeviceConfigCommon(controller, status, MxMessageSets.TruSense, new uint[] { 78 });
                try
                {
                    // once the product's transformers are loaded, another one registers with the
                    // running controller and learns the hub from discovery's found event
                    for (int i = 0; i < 100 && !controller.Transformers.Any(t => t is AssessmentDataTransformer); i++)
                        Thread.Sleep(100);
                    Assert.Same(controller, TransformController.Factory(probe));
                    DacssEvtGeneralMessage found = probe.WaitFor(m => m.MessageCode == (short)DacssEvtGeneralMessageCode.UpnpDeviceFound && m.MatrixSerial == 4715);
                    Assert.NotNull(found);
                    DeviceDescription device = DeviceDescription.LoadFromXmlString(found.Message);
                    Assert.Equal("127.0.0.1", device.IpAddressStr);

                    Assert.Equal(0, config.SendConnect(device));
                    Assert.True(status.IsConnected);

                    Assert.Equal(0, config.SendPing());
                    for (int i = 0; i < 50 && hub.ConnectionCount == 0; i++)
                        Thread.Sleep(100);
                    Assert.Equal(1, hub.ConnectionCount);

                    MxRspGetDacssVersion version;
                    Assert.Equal(0, config.SendGetDacssVersion(out version));
                    Assert.Equal(new[] { 3, 2, 17 }, new int[] { version.MajorVersion, version.MinorVersion, version.BuildVersion });

                    // the name is sent only where it differs from the hub's
                    Assert.Equal(0, config.SendSetMatrixNameIfDiff("MatrixHub", 51));
                    Assert.Equal("Ward-3", hub.Name);

                    Assert.Equal(0, config.SendSetNtpServerAddress("127.0.0.1"));

                    // the first poll goes out at once; the verdict depends on whether the hub's peer
                    // 127.0.0.1 is one of the addresses this machine reports for its own name
                    config.NtpStartWatchdog();
                    DacssEvtGeneralMessage reported = probe.WaitFor(m => m.MessageCode == (short)DacssEvtGeneralMessageCode.MatrixTimeSyncUnacceptable
                                                                        || m.MessageCode == (short)DacssEvtGeneralMessageCode.MatrixTimeSyncAcceptable);
                    config.NtpStopWatchdog();
                    Assert.NotNull(reported);
                    Assert.Equal((uint)MxMessageSets.TruSense, reported.MessageSet);
                    Assert.Equal(4715u, reported.MatrixSerial);
                    if (reported.MessageCode == (short)DacssEvtGeneralMessageCode.MatrixTimeSyncUnacceptable)
                    {
                        Assert.Contains("Matrix is not set to use local time", reported.Message);
                        Assert.EndsWith("[127.0.0.1]", reported.Message);
                    }

                    config.Disconnect(true);
                    Assert.False(status.IsConnected);
                    Assert.Equal(1, status.Resets);
                    for (int i = 0; i < 50 && hub.ConnectionCount > 0; i++)
                        Thread.Sleep(100);
                    Assert.Equal(0, hub.ConnectionCount);
                }
                finally
                {
                    config.Dispose();
                    foreach (ITransformer t in controller.Transformers)
                        t.StopTransformer();
                    controller.UnRegisterTransformer(probe);
                    controller.UnRegisterTransformer(first);
                }
            }
        }
    }
}
