using EVRALIX.Common.Circ;
using EVRALIX.ZALSAVIO.Common.DiagnosticTransformer;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.UPnP;
using Xunit;

namespace Garrezo.Tests
{
    public class DiagnosticTransformerTests
    {
        [Fact]
        public void ProxyHandsTheDiagnosticQueueToTheViewerAndStopsAtASystemLog()
        {
            const string transformer = "DiagTestTransformer";
            var device = new DeviceDescription { FriendlyName = "Hub", SerialNumber = "4711", ModelNumber = "77" };
            using (var proxy = new DiagnosticProxy())
            {
                proxy.Init("127.0.0.1", 45123, transformer);
                // the config transformer's side of the queue (002 ConfigTransformer.SuperInit / DiagnosticEnqueue)
                using (var queue = CircMessageQueue.FactoryGlobalWithLocalFallback(
                           string.Format(DacssConstants.IncomingDiagnosticNameFormatter, transformer), 1u << 20, null, CircResizeModes.Resize))
                {
                    queue.Enqueue(new DacssEvtGeneralMessage { MessageSet = 2, MessageCode = DacssDiagAppMessageCode.DiagsUpnpDiscRespAvailableEvt, Message = device.SaveToXmlString() });
                    queue.Enqueue(new DacssSystemLog(1, "log entry"));
                    queue.Enqueue(new DacssEvtGeneralMessage { MessageCode = 15211 });

                    var first = Assert.IsType<DacssEvtGeneralMessage>(proxy.DequeueIncomingDeviceMessage());
                    Assert.Equal(DacssDiagAppMessageCode.DiagsUpnpDiscRespAvailableEvt, first.MessageCode);
                    Assert.Equal(2u, first.MessageSet);
                    // the viewer reads the device from the event's message
                    Assert.Equal("4711", DeviceDescription.LoadFromXmlString(first.Message).SerialNumber);

                    // a system log entry is consumed and ends the drain with null; the next tick goes on
                    Assert.Null(proxy.DequeueIncomingDeviceMessage());
                    Assert.Equal(15211, Assert.IsType<DacssEvtGeneralMessage>(proxy.DequeueIncomingDeviceMessage()).MessageCode);
                    Assert.Null(proxy.DequeueIncomingDeviceMessage());
                }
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
