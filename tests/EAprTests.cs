using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Discovery;
using EAprDevice;
using EVRALIX.Common.Zalsavio;
using EVRALIX.ZALSAVIO.EApr;
using EVRALIX.ZalsavioEngine;
using Xunit;

namespace Garrezo.Tests
{
    /// <summary>The EApr plug-in and the engine share the plug-in's static discovery state.</summary>
    [CollectionDefinition("EApr", DisableParallelization = true)]
    public class EAprCollection
    {
    }

    [Collection("EApr")]
    public class EAprTests
    {
        /// <summary>Points the plug-in's search and probe at a stand-in on loopback.</summary>
        internal static EAprDeviceStandIn StartDevice(uint serial, float level)
        {
            var device = new EAprDeviceStandIn(IPAddress.Loopback, 0, 0, 0x8001, serial) { Level = level };
            DiscoveryConfig.BroadcastAddress = IPAddress.Loopback;
            DiscoveryConfig.BroadcastPort = device.SearchPort;
            DiscoveryConfig.ProbePort = device.CommandPort;
            return device;
        }

        /// <summary>The plug-in's configuration XML with one source for the instrument.</summary>
        internal static MemoryStream Configuration(IFusion fusion, uint serial)
        {
            SourcesManager.SetSignalTypes(fusion.SignalTypes);
            var manager = new SourcesManager();
            manager.AddSource(new AmbientDevice(0x8001, serial, IPAddress.Loopback));
            var stream = new MemoryStream();
            new XmlSerializer(typeof(SourcesManager)).Serialize(stream, manager);
            stream.Position = 0;
            return stream;
        }

        internal static long SourceId(uint serial)
        {
            return new AmbientDevice(0x8001, serial, IPAddress.None).SourceId;
        }

        [Fact]
        public void SearchFindsTheInstrumentAndItsReadingsReachTheDataQueue()
        {
            using (StartDevice(4711, 42.5f))
            {
                var fusion = new FusionImplementor();
                var dataEvent = new ManualResetEvent(false);
                using (var acq = new ZalsavioAcqEApr { Application = fusion })
                using (var cfg = new ZalsavioCfgEApr { Application = fusion })
                {
                    Assert.True(acq.Init(dataEvent, (s, e) => { }));
                    cfg.Init();
                    Assert.Null(cfg.SetConfiguration(Configuration(fusion, 4711), true));
                    Assert.Single(cfg.EnumerateDataSources(ChannelsToBeReturnedType.EnabledOnly));
                    Assert.Null(acq.SetConfiguration(Configuration(fusion, 4711)));

                    acq.SetSampling(SourceId(4711), PowerMode.Sampling, null, null);

                    DataPacket packet = null;
                    var deadline = DateTime.UtcNow.AddSeconds(20);
                    while (packet == null && DateTime.UtcNow < deadline)
                    {
                        dataEvent.WaitOne(500);
                        acq.ReadDataPacket(out packet);
                        // Readings before the first one from the instrument carry the initial value.
                        if (packet != null && packet.ChannelPackets[0].ChannelData[0] != 42.5f)
                            packet = null;
                    }

                    Assert.NotNull(packet);
                    Assert.Equal(SourceId(4711), packet.DataSourceId);
                    Assert.Equal(0, packet.Timestamp.Millisecond);
                }
            }
        }

        [Fact]
        public void AMalformedConfigurationIsReportedAsAnError()
        {
            using (var acq = new ZalsavioAcqEApr())
            {
                var events = acq.SetConfiguration(new MemoryStream(Encoding.UTF8.GetBytes("<SourcesManager><Sources>")));

                Assert.NotNull(events);
                Assert.Equal(DiscoveryConfig.ServiceId, Assert.Single(events).ZalsavioId);
            }
        }
    }
}
