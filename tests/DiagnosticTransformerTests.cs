using System;
using EVRALIX.Common.Circ;
using EVRALIX.ZALSAVIO.Common.DiagnosticTransformer;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.UPnP;
using EVRALIX.ZALSAVIO.TruSense.ConfigTransformer;
using EVRALIX.ZALSAVIO.TruSense.ProductDef;
using Xunit;

namespace Garrezo.Tests
{
    public class DiagnosticTransformerTests
    {
        [Fact]
        public void ProxyHandsTheConfigTransformersDiagnosticQueueToTheViewerAndStopsAtASystemLog()
        {
            Func<short, string, DacssEvtGeneralMessage> discovery = (code, serial) => new DacssEvtGeneralMessage
            {
                MessageSet = (uint)MxMessageSets.TruSense, MessageCode = code,
                Message = new DeviceDescription { FriendlyName = "Hub", SerialNumber = serial, ModelNumber = "77" }.SaveToXmlString()
            };
            // the TruSense config transformer (002) writes discovery events to its diagnostic queue
            var config = new ConfigTransformer();
            MatrixMessageSetList sets;
            config.Init(null, out sets);
            try
            {
                using (var proxy = new DiagnosticProxy())
                {
                    // the TruSense plug-in (015 Diagnose) opens the proxy under the config transformer's name
                    proxy.Init("127.0.0.1", 45123, TruSenseConstants.ConfigTransformerName);

                    // nothing is queued until diagnostics are enabled (the release of hardware control)
                    config.IncomingMessage(DateTime.UtcNow, null, discovery(DacssDiagAppMessageCode.DiagsUpnpDiscRespAvailableEvt, "1"), null);
                    config.IncomingMessage(DateTime.UtcNow, null, new DacssEvtGeneralMessage { MessageSet = (uint)MxMessageSets.TruSense, MessageCode = 15223 }, null);
                    config.IncomingMessage(DateTime.UtcNow, null, discovery(DacssDiagAppMessageCode.DiagsUpnpDiscRespAvailableEvt, "4711"), null);

                    var first = Assert.IsType<DacssEvtGeneralMessage>(proxy.DequeueIncomingDeviceMessage());
                    Assert.Equal(DacssDiagAppMessageCode.DiagsUpnpDiscRespAvailableEvt, first.MessageCode);
                    Assert.Equal(2u, first.MessageSet);
                    // the viewer reads the device from the event's message
                    Assert.Equal("4711", DeviceDescription.LoadFromXmlString(first.Message).SerialNumber);
                    Assert.Null(proxy.DequeueIncomingDeviceMessage());

                    // a system log entry is consumed and ends the drain with null; the next tick goes on
                    using (var queue = CircMessageQueue.FactoryGlobalWithLocalFallback(
                               string.Format(DacssConstants.IncomingDiagnosticNameFormatter, TruSenseConstants.ConfigTransformerName), null))
                    {
                        queue.Enqueue(new DacssSystemLog(1, "log entry"));
                    }
                    config.IncomingMessage(DateTime.UtcNow, null, discovery(15211, "4711"), null);
                    Assert.Null(proxy.DequeueIncomingDeviceMessage());
                    Assert.Equal(15211, Assert.IsType<DacssEvtGeneralMessage>(proxy.DequeueIncomingDeviceMessage()).MessageCode);
                    Assert.Null(proxy.DequeueIncomingDeviceMessage());
                }
            }
            finally
            {
                config.StopTransformer();
            }
        }

        [Fact]
        public void ProxyWithoutInitRefusesToSendAndListsNoDevices()
        {
            using (var proxy = new DiagnosticProxy())
            {
                MxMessage rsp;
                Assert.Equal(15008, proxy.Send(new DacssCmdGeneralMessage(), out rsp));
                Assert.Null(rsp);
                Assert.Empty(proxy.UpnpList());
                Assert.Null(proxy.DequeueIncomingDeviceMessage());
            }
        }
    }
}
