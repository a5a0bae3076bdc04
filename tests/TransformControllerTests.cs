using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using EVRALIX.Common;
using EVRALIX.Common.Zalsavio;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.Interfaces;
using EVRALIX.ZALSAVIO.Common.TransformController;
using EVRALIX.ZALSAVIO.TruSense.AssessmentTransformer;
using EVRALIX.ZALSAVIO.TruSense.DataTransformer;
using EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol;
using EVRALIX.ZALSAVIO.TruSense.ZalsavioTransformer;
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
                    // a transformer command that asks for nothing is still answered
                    Assert.Equal(0, controller.Send(new DacssCmdGeneralMessage(0, 0, string.Empty), out rsp));
                    Assert.IsType<DacssRspGeneralMessage>(rsp);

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

        [Fact]
        public void WithAssessmentOnTheControllerRunsTheTruSenseAndAssessmentTransformers()
        {
            // The settings are read from the application's configuration: this run gets its own,
            // in an application domain of its own, with its data folder in a temporary one.
            string root = Path.Combine(Path.GetTempPath(), "AssessmentOn_" + Guid.NewGuid().ToString("N"));
            string config = Path.Combine(Directory.CreateDirectory(root).FullName, "assessment.config");
            File.WriteAllText(config, "<configuration><appSettings><add key=\"EnableTelemetryAssessment\" value=\"1\" />" +
                "<add key=\"SystemRootDataFolder\" value=\"" + root + "\" /></appSettings></configuration>");
            AppDomain domain = AppDomain.CreateDomain("AssessmentOn", null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                var run = (AssessmentOnRun)domain.CreateInstanceAndUnwrap(typeof(AssessmentOnRun).Assembly.FullName, typeof(AssessmentOnRun).FullName);
                const uint linkTime = 1000000000;   // 2001-09-09 01:46:40 UTC
                // 015's data arrives: a second of the hub's stream as ten packets
                Assert.Equal(10, run.Run(linkTime, linkTime + 8 * 86400));
                // 001 stored the link statistics of the two implants a week apart in two weekly files
                Assert.Equal(new[] { "20010909_014640_20010916_014640.db", "20010917_014640_20010924_014640.db" },
                    Directory.GetFiles(Path.Combine(root, "assmnts"), "2001*.db").Select(Path.GetFileName).OrderBy(f => f));
            }
            finally
            {
                // The domain is not unloaded: Mono 6.8 crashes later reflecting on the types it shared.
                try { Directory.Delete(root, true); } catch (IOException) { }
            }
        }

        /// <summary>015 started as the engine starts it (IZalsavioAcq.Init), beside the hub stand-in.</summary>
        public class AssessmentOnRun : MarshalByRefObject
        {
            /// <summary>The packets that 015 read; the hub sends link statistics of two implants at the given times.</summary>
            public int Run(uint firstLinkTime, uint secondLinkTime)
            {
                var transformer = new ZalsavioTransformer();
                using (var hub = new Hub(new HubSettings { Serial = 4715, Model = 1 }))
                {
                    hub.Start();
                    var dataEvent = new ManualResetEvent(false);
                    Assert.Null(transformer.SetConfiguration(ZalsavioTransformerTests.OneImplantBag(4715, 42)));
                    Assert.True(transformer.Init(dataEvent, (s, e) => { }));
                    transformer.StartTransformer("TruSense", false);
                    try
                    {
                        transformer.SetSampling(42, PowerMode.Sampling, null, null);
                        dataEvent.WaitOne(30000);
                        var counts = new ushort[12];
                        var trx = new[] { new NgDtaTrxData(1, 2), new NgDtaTrxData(3, 4), new NgDtaTrxData(5, 6) };
                        hub.Broadcast(new NgDtaImplantSensorData(7, firstLinkTime, 9, 200, trx, 0, 0, 0, 0, 0, (byte)OutputDataFormats.Floats, 0, counts, new byte[0]));
                        hub.Broadcast(new NgDtaImplantSensorData(8, secondLinkTime, 9, 180, trx, 0, 0, 0, 0, 0, (byte)OutputDataFormats.Floats, 0, counts, new byte[0]));

                        int packets = ZalsavioTransformerTests.ReadPackets(transformer, 10).Count;
                        string shards = Path.Combine(SystemUtil.GetSystemRootDataFolder(), "assmnts");
                        for (int i = 0; i < 100 && !(Directory.Exists(shards) && Directory.GetFiles(shards, "2001*.db").Length == 2); i++)
                            Thread.Sleep(100);
                        return packets;
                    }
                    finally
                    {
                        transformer.StopTransformer();
                        transformer.Dispose();
                    }
                }
            }
        }
    }
}
