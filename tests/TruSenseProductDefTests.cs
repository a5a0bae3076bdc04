using System;
using System.IO;
using System.Linq;
using System.Text;
using EVRALIX.ZALSAVIO.TruSense.ProductDef;
using Xunit;

namespace Garrezo.Tests
{
    public class TruSenseProductDefTests
    {
        [Fact]
        public void ProductDefinitionInstalledAndImplantFound()
        {
            string file = ProductDefinition.DefaultLoadFilespec();
            string folder = Path.GetDirectoryName(file);
            foreach (string f in Directory.GetFiles(folder, Path.GetFileName(file) + "*"))
                File.Delete(f);

            ProductDefinitionResource.ReloadInstance();
            Assert.True(File.Exists(file));
            ImplantInfo implant = ProductDefinitionResource.Resource.FindImplantInfo(1);
            Assert.NotNull(implant);
            Assert.Equal(12, implant.Channels.Count);
            Assert.Equal(ProductDefinitionDatabase.Version().ToString(), ProductDefinitionResource.Resource.Version);
            Assert.NotEqual(new Version(0, 0, 0, 0), ProductDefinitionDatabase.Version());

            // The installed file carries the embedded version, so a second start keeps it (no archive copy).
            ProductDefinitionResource.ReloadInstance();
            Assert.Single(Directory.GetFiles(folder, Path.GetFileName(file) + "*"));
            Assert.NotNull(ProductDefinitionResource.Resource.FindClc(1));
            Assert.NotNull(SignalTypeDefinitionResource.Resource.FindOrDefault(new Guid(SignalTypeGuids.EcgSignalType)));
        }

        [Fact]
        public void SignalTypeDefinitionsWrittenOnFirstStart()
        {
            string file = SignalTypeDefinitions.DefaultLoadFilespec();
            File.Delete(file);

            SignalTypeDefinitionResource.ReloadInstance();
            Assert.True(File.Exists(file));
            SignalTypeDefinitions written = SignalTypeDefinitions.Load(file);
            Assert.Equal(SignalTypeDefinitionResource.Resource.Version, written.Version);
            Assert.NotNull(written.FindOrDefault(new Guid(SignalTypeGuids.EcgSignalType)));
        }

        private static ConfigBag BagWithOneImplant()
        {
            var bag = new ConfigBag();
            var clc = new ConfigClc { Model = 1, Serial = 5 };
            clc.Implants.Add(new ConfigImplant { Model = 1, Serial = 42 });
            bag.Clcs.Add(clc);
            return bag;
        }

        [Fact]
        public void ConfigBagSavedThenLoaded()
        {
            using (var stream = new MemoryStream())
            {
                BagWithOneImplant().Save(stream);
                stream.Position = 0;
                Assert.Equal(ConfigBag.ConfigBagCodeVersion, ConfigBag.GetVersion(stream));

                ConfigBag loaded = ConfigBag.Load(stream);
                Assert.Equal(5u, loaded.FindClc(5).Serial);
                Assert.Equal(5u, loaded.GetClcFromImplantSn(42).Serial);
            }
        }

        [Fact]
        public void ClcsOnTheFrequenciesTheirHubsReportAreAcceptedUnlessTheyShareOne()
        {
            // the frequencies two hubs report over UPnP (GetDeviceFreq), looked up in the definition
            ProductDefinition definition = ProductDefinitionResource.Resource;
            var bag = new ConfigBag();
            bag.Clcs.Add(new ConfigClc { Model = 1, Serial = 5, Name = "Bench", Frequency = definition.FreqToObj("01") });
            var second = new ConfigClc { Model = 1, Serial = 6, Name = "Rack", Frequency = definition.FreqToObj("03") };
            bag.Clcs.Add(second);
            Assert.True(bag.Validate(), bag.ErrorsAndWarningsListText());

            second.Frequency = definition.FreqToObj("01");
            Assert.False(bag.Validate());
            Assert.Contains("\"Rack\" has a duplicate channel pair \"01\".", bag.Errors());
        }

        [Fact]
        public void RfPowerLevelAboveTheMaximumIsSetToTheMaximum()
        {
            var bag = new ConfigBag();
            var clc = new ConfigClc { Model = 1, Serial = 5, Name = "Bench", Frequency = ProductDefinitionResource.Resource.FreqToObj("01"), RfPowerLevel = 70 };
            bag.Clcs.Add(clc);
            bag.Validate();
            Assert.Contains("CLC \"5\" has an RF power level greater than 63. The maximum value was set.", bag.Warnings());
            Assert.Equal(63, clc.RfPowerLevel);
        }

        [Fact]
        public void OlderConfigBagIsUpgradedBeforeLoading()
        {
            string xml;
            using (var stream = new MemoryStream())
            {
                BagWithOneImplant().Save(stream);
                xml = Encoding.UTF8.GetString(stream.ToArray()).Replace("Version=\"6\"", "Version=\"5\"");
            }
            using (var old = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                Assert.Equal(5u, ConfigBag.GetVersion(old));
                Assert.Throws<EVRALIX.Common.DacssExceptionUpgradeError>(() => ConfigBag.Load(old));

                using (Stream upgraded = ConfigBag.UpgradeConfigBagVersion(old, 5))
                {
                    ConfigBag loaded = ConfigBag.Load(upgraded);
                    Assert.Equal(ConfigBag.ConfigBagCodeVersion, loaded.Version);
                    Assert.NotNull(loaded.FindClc(5));
                }
            }
        }
    }
}
