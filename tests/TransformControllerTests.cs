using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.Interfaces;
using EVRALIX.ZALSAVIO.Common.TransformController;
using EVRALIX.ZALSAVIO.TruSense.AssessmentTransformer;
using EVRALIX.ZALSAVIO.TruSense.DataTransformer;
using EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol;
using MatrixHub;
using Xunit;

namespace Garrezo.Tests
{
    [Collection("MatrixHub")]
    public class TransformControllerTests
    {
        [Fact]
        public void ControllerLoadsTheTransformersAndRoutesAHubMessageToThem()
        {
            string name = "TransformControllerTest_" + Guid.NewGuid().ToString("N");
            string folder = Path.Combine(SystemUtil.GetSystemRootDataFolder(), "Test.Tru-Sense", name);
            // The first transformer, with the settings its dialog (Show) would hand over: both logs on.
            var first = new ChannelDataTransformer();
            typeof(ChannelDataTransformer).GetField("_config", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(first, new DataTransformerConfig(true, true, 0, name));
            typeof(ChannelDataTransformer).GetMethod("UpdateDataFolder", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(first, null);

            using (var hub = new Hub(new HubSettings { Serial = 4713, Model = 78 }))
            {
                hub.Start();
                var controller = (TransformController)TransformController.Factory(first);
                try
                {
                    // connect once discovery has found the hub
                    int error = -1;
                    MxMessage rsp = null;
                    for (int i = 0; i < 100 && error != 0; i++)
                    {
                        Thread.Sleep(100);
                        try { error = controller.Send(new DacssCmdConnect("127.0.0.1", "test", 4713), out rsp); }
                        catch (DacssException) { }
                    }
                    Assert.Equal(0, error);
                    Assert.True(Assert.IsType<DacssRspConnect>(rsp).ConnectionMade);

                    // the transformers of the product found beside the controller, the first one kept
                    Assert.Contains(first, controller.Transformers);
                    Assert.Contains(controller.Transformers, t => t is AssessmentDataTransformer);

                    var counts = new ushort[12];
                    counts[2] = 2;
                    byte[] data = new[] { 3.5f, 4.5f }.SelectMany(BitConverter.GetBytes).ToArray();
                    var trx = new[] { new NgDtaTrxData(1, 2), new NgDtaTrxData(3, 4), new NgDtaTrxData(5, 6) };
                    hub.Broadcast(new NgDtaImplantSensorData(8, 1500000000, 9, 200, trx, 0, 0, 0, 0, 0, (byte)OutputDataFormats.Floats, 0, counts, data));

                    string csv = Path.Combine(folder, "ddsb-8-part-2.csv");
                    for (int i = 0; i < 100 && !File.Exists(csv); i++)
                        Thread.Sleep(50);
                    Thread.Sleep(100);
                    Assert.Equal(new[] { "3.5", "4.5" }, File.ReadAllLines(csv));
                }
                finally
                {
                    foreach (ITransformer t in controller.Transformers)
                        t.StopTransformer();
                    controller.UnRegisterTransformer(first);
                    try { Directory.Delete(folder, true); } catch (IOException) { }
                }
            }
        }
    }
}
