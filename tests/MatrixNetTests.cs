using System;
using System.Net;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using System.Threading;
using EVRALIX.ZALSAVIO.Common.Framework.UPnP;
using EVRALIX.ZALSAVIO.Common.MatrixNet;
using MatrixHub;
using Xunit;

namespace Garrezo.Tests
{
    /// <summary>
    /// Tests that run the hub stand-in (stubs/MatrixHub) share its loopback ports, so they run one at a time.
    /// </summary>
    [CollectionDefinition("MatrixHub", DisableParallelization = true)]
    public class MatrixHubCollection
    {
    }

    [Collection("MatrixHub")]
    public class MatrixNetTests
    {
        [Fact]
        public void DiscoveryFindsTheHubOverSsdp()
        {
            using (var hub = new Hub(new HubSettings { Serial = 4711, Model = 77, Frequency = "03" }))
            using (var controller = new MatrixNetController())
            {
                hub.Start();
                DeviceDescription found = null;
                var added = new ManualResetEvent(false);
                controller.UpnpDiscoveryChanged += (isAdded, device) =>
                {
                    if (isAdded) { found = device; added.Set(); }
                };
                controller.InitMatrixDiscovery();

                Assert.True(added.WaitOne(10000));
                Assert.Equal("4711", found.SerialNumber);
                Assert.Equal("77", found.ModelNumber);
                Assert.Equal("eClinical Solutions", found.Manufacturer);
                Assert.Equal("127.0.0.1", found.IpAddressStr);
                Assert.Equal("03", found.FrequencyStr);       // asked from the device over UPnP control
                Assert.Equal("0.0.0.0", found.ConnectedIp);    // nobody connected yet
                Assert.Single(controller.UpnpList());
            }
        }

        [Fact]
        public void PingVersionAndNameAnsweredByTheHub()
        {
            using (var hub = new Hub(new HubSettings { MajorVersion = 2, MinorVersion = 3, BuildVersion = 4 }))
            using (var controller = new MatrixNetController())
            {
                hub.Start();
                var connected = new ManualResetEvent(false);
                uint connection = 0;
                controller.ConnectionChanged += (made, connectionId, requestId, detail) =>
                {
                    if (made) { connection = connectionId; connected.Set(); }
                };
                AsyncResponse pending = null;
                controller.MessageIn += (connectionId, context, data) => pending.MessageIn(MxMessage.Factory(data), data);
                controller.InitInstance();
                controller.Connect(null, IPAddress.Loopback, 1, "hub");
                Assert.True(connected.WaitOne(5000));

                Func<MxCommandMessage, uint, MxMessage> ask = (cmd, seq) =>
                {
                    cmd.Header.Seq = seq;
                    pending = new AsyncResponse(seq, 0, null, null, 5000);
                    controller.Send(connection, cmd.ToByteVector());
                    Assert.True(pending.AsyncWaitHandle.WaitOne(5000));
                    Assert.Equal(0, pending.ErrorCode);
                    return pending.ResponseMessage;
                };

                Assert.IsType<MxRspMatrixPing>(ask(new MxCmdMatrixPing(), 1));
                var version = Assert.IsType<MxRspGetDacssVersion>(ask(new MxCmdGetDacssVersion(), 2));
                Assert.Equal(new ushort[] { 2, 3, 4 }, new[] { version.MajorVersion, version.MinorVersion, version.BuildVersion });
                Assert.IsType<MxRspSetMatrixName>(ask(new MxCmdSetMatrixName("Bench 2"), 3));
                Assert.Equal("Bench 2", hub.Name);
                var ntp = Assert.IsType<MxRspQueryNtp>(ask(new MxCmdQueryNtp(), 4));
                Assert.True(new EVRALIX.ZALSAVIO.Common.Framework.Configuration.NtpqStatus(ntp.NtpStatus).IsValid);
            }
        }
    }
}
