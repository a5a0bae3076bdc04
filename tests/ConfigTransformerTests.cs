using System;
using System.Threading;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.Common.DiagnosticTransformer;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.Interfaces;
using EVRALIX.ZALSAVIO.Common.TransformController;
using EVRALIX.ZALSAVIO.TruSense.ConfigTransformer;
using EVRALIX.ZALSAVIO.TruSense.ProductDef;
using MatrixHub;
using Xunit;

namespace Garrezo.Tests
{
    [Collection("MatrixHub")]
    public class ConfigTransformerTests
    {
        [Fact]
        public void ACommandSentToTheServiceHostIsRelayedToTheHubAndItsResponseReturned()
        {
            var first = new ConfigTransformer();
            using (var hub = new Hub(new HubSettings { Serial = 4714, Model = 1 }))
            {
                hub.Start();
                var controller = (TransformController)TransformController.Factory(first);
                // The client the product's diagnostic window uses, on the config service's port.
                var client = new DiagnosticProxy();
                client.Init("127.0.0.1", TruSenseConstants.ConfigServicePort, TruSenseConstants.ConfigTransformerName);
                try
                {
                    // connect once the service is open and discovery has found the hub
                    int error = -1;
                    MxMessage rsp = null;
                    for (int i = 0; i < 100 && error != 0; i++)
                    {
                        Thread.Sleep(100);
                        try { error = client.Send(new DacssCmdConnect("127.0.0.1", "test", 4714), out rsp); }
                        catch (SystemException) { } // WCF's CommunicationException until the host is open
                    }
                    Assert.Equal(0, error);
                    Assert.True(Assert.IsType<DacssRspConnect>(rsp).ConnectionMade);
                }
                finally
                {
                    client.Dispose();
                    foreach (ITransformer t in controller.Transformers)
                        t.StopTransformer();
                    controller.UnRegisterTransformer(first);
                }
            }
        }
    }
}
