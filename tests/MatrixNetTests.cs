using System;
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
    }
}
