using System;
using System.Linq;
using System.Threading;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.Interfaces;
using EVRALIX.ZALSAVIO.Common.TransformController;
using EVRALIX.ZALSAVIO.EthernetDem.EdemCommon;
using EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef;
using EVRALIX.ZALSAVIO.EthernetDem.EDemZalsavioTransformer;
using MatrixHub;
using Xunit;

namespace Garrezo.Tests
{
    [Collection("MatrixHub")]
    public class EdemCommonTests
    {
        /// <summary>
        /// The controller is a singleton that a test before may still be shutting down; a transformer handed to
        /// it then would never connect.
        /// </summary>
        /// <summary>The controller singleton, or null.</summary>
        private static TransformController Controller()
        {
            return (TransformController)typeof(TransformController)
                .GetField("_instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
        }

        internal static void AwaitNoController()
        {
            var controller = Controller();
            if (controller != null)
            {
                controller.WaitForShutdown(10000);
            }
        }

        /// <summary>The controller starts (and configures) the transformer on its own thread.</summary>
        internal static void AwaitStarted(EDemZalsavioTransformer transformer)
        {
            var controller = Controller();
            for (int i = 0; i < 100 && !controller.Transformers.Contains(transformer); i++)
            {
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void ImplantConfigurationsAreBuiltAndSentToTheEdem()
        {
            var implant = EdemDataFolder.Implant(6161);
            var ignored = EdemDataFolder.Implant(6162);
            ignored.IsIgnored = true;
            var bag = EDemZalsavioTransformerTests.Bag(4715, implant);
            bag.Edems[0].Implants.Add(ignored);

            using (var hub = new Hub(new HubSettings { Serial = 4715, Model = 2 }))
            {
                hub.Start();
                AwaitNoController();
                var first = new EDemZalsavioTransformer();
                var controller = (TransformController)TransformController.Factory(first);
                try
                {
                    int error = -1;
                    MxMessage rsp = null;
                    for (int i = 0; i < 100 && error != 0; i++)
                    {
                        Thread.Sleep(100);
                        try { error = controller.Send(new DacssCmdConnect("127.0.0.1", "test", 4715), out rsp); }
                        catch (DacssException) { }
                    }
                    Assert.Equal(0, error);

                    var status = new EdemStatus(bag.Edems[0], Enumerable.Empty<ImplantStatus>()) { ConnectionId = ((DacssRspConnect)rsp).ConnectionId };
                    var device = new EdemDeviceConfigCommon(controller, status);
                    Assert.Equal(0, device.SendImplantConfigurations(bag.Edems[0]));

                    var sent = hub.Module<EDemModule>().Implants;
                    var config = Assert.Single(sent.Values);
                    Assert.Equal(implant.AggregateImplantId, config.ImplantId);
                    Assert.Equal((10ul << 32) | 77, config.Receivers[0]);
                    Assert.Equal(0ul, config.Receivers[1]);
                    Assert.Equal(20 / 5, config.RefractorySetting);
                    Assert.Equal(1, config.UwNumZones);
                    Assert.Equal(100, config.AuwBoundary[0]);
                    Assert.Equal(10, config.AuwDelta[0]);

                    Assert.Throws<DacssExceptionNullValue>(() => device.SendImplantConfigurations((ConfigEdem)null));
                }
                finally
                {
                    first.StopTransformer();
                    controller.UnRegisterTransformer(first);
                    AwaitNoController();
                }
            }
        }
    }
}
