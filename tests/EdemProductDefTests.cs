using System;
using System.IO;
using System.Linq;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef;
using Xunit;

namespace Garrezo.Tests
{
    /// <summary>
    /// Points the system data folder (product definition, bags) at a folder of its own.
    /// </summary>
    public class EdemDataFolder
    {
        private static readonly object Sync = new object();
        private static string _folder;

        public static string Use()
        {
            lock (Sync)
            {
                if (_folder == null)
                {
                    // Without the SystemRootDataFolder setting the folder is EVRALIX/Dacss under the
                    // application data folder, which Mono takes from XDG_CONFIG_HOME.
                    var home = Path.Combine(Path.GetTempPath(), "edem-tests-" + Guid.NewGuid().ToString("N"));
                    Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
                    _folder = SystemUtil.GetSystemRootDataFolder();
                }
                return _folder;
            }
        }

        /// <summary>A configured implant of the shipped definition: model 100 with its default channels and one receiver.</summary>
        public static ConfigImplant Implant(uint serial)
        {
            Use();
            var implant = new ConfigImplant { Name = "Rat " + serial, Model = 100, Serial = serial, BatteryAlarmDays = 30 };
            implant.ReInitChannels();
            foreach (var channel in implant.Channels)
            {
                EDemProductDefinition.InitializeChannelCalibrationsToDefault(channel);
            }
            implant.Rxs.Add(new ConfigRx { Model = 10, Serial = 77 });
            return implant;
        }
    }

    public class EdemProductDefTests
    {
        [Fact]
        public void ProductDefinitionIsInstalledLoadedAndLookedUp()
        {
            var folder = EdemDataFolder.Use();
            var definition = EDemProductDefinitionResource.Resource;

            Assert.True(File.Exists(Path.Combine(folder, "EDemProductDefinition.xml")));
            Assert.Equal(new[] { 2u }, definition.GetEDemModels());
            var implant = definition.FindImplantInfo(100);
            Assert.Equal("PT2", implant.ModelName);
            Assert.Equal(2, implant.Channels.Count);
            var signalType = definition.GetSignalTypeByTypeId(implant.Channels[0].SignalTypeIdDefault);
            Assert.Equal(100u, signalType.SampleRate);
            Assert.Null(definition.FindImplantInfo(999));

            // a second start finds the installed file of the same version and keeps it
            var reloaded = EDemProductDefinitionResource.ReloadInstance();
            Assert.Equal(definition.Version, EDemProductDefinitionResource.Resource.Version);
            Assert.False(Directory.Exists(Path.Combine(folder, "Archive")));
        }

        [Fact]
        public void OlderInstalledDefinitionIsArchivedAndReplaced()
        {
            var folder = EdemDataFolder.Use();
            var file = EDemProductDefinition.DefaultLoadFilespec();
            var old = EDemProductDefinitionResource.Resource.CloneMe();
            old.Version = "0.9";
            old.Save(file);

            EDemProductDefinitionResource.ReloadInstance();

            Assert.True(File.Exists(Path.Combine(folder, "Archive", "EDemProductDefinition.xml")));
            Assert.Equal(EDemProductDefinitionDatabase.Version().ToString(), EDemProductDefinitionResource.Resource.Version);
        }

        [Fact]
        public void ClonedDefinitionKeepsItsChannelTypes()
        {
            EdemDataFolder.Use();
            var definition = EDemProductDefinitionResource.Resource;
            var clone = definition.CloneMe();
            Assert.NotEmpty(definition.EDemChannelTypes);
            Assert.Equal(definition.EDemChannelTypes.Count, clone.EDemChannelTypes.Count);
            Assert.True(clone.Validate(), clone.ErrorListText());
        }

        [Fact]
        public void ReceiverZonesSurviveBeingSetToThemselves()
        {
            EdemDataFolder.Use();
            var receiver = EDemProductDefinitionResource.Resource.Receivers.First(r => r.ActivityZones.Count > 0).CloneMe();
            var zones = receiver.ActivityZones.Select(z => z.ToString()).ToList();
            receiver.ActivityZones = receiver.ActivityZones;
            Assert.Equal(zones, receiver.ActivityZones.Select(z => z.ToString()));
        }

        [Fact]
        public void UnknownImplantModelIsStillAnErrorWhenValidatedAgain()
        {
            var implant = EdemDataFolder.Implant(5);
            implant.Model = 999;
            Assert.Contains(EDemConfigValidationErrors.PropNameModelUnknownError, implant.ValidateThisObject(false));
            Assert.Contains(EDemConfigValidationErrors.PropNameModelUnknownError, implant.ValidateThisObject(false));
        }

        [Fact]
        public void ChannelCalibrationsTakeTheSignalTypeDefaults()
        {
            var implant = EdemDataFolder.Implant(5);
            Assert.Equal(new[] { 0f, 100f, 100f, 1100f }, implant.Channels[0].Calibrations.Take(4));
            var display = ConfigChannelCalsDisplay.NewArray(5);
            var constants = new System.Collections.Generic.List<ConfigChannelCalConstant>();
            EDemProductDefinition.GetChannelCalibrations(implant.Channels[0], display, new float[10], constants);
            Assert.Equal(2, display.Count(d => d.IsCalDisplayed));
            Assert.Equal(new uint[] { 2, 3 }, constants.Select(c => c.CalIndex));
        }

        [Fact]
        public void ConfigBagIsSavedLoadedAndValidated()
        {
            var folder = EdemDataFolder.Use();
            var bag = new EdemConfigBag();
            var edem = new ConfigEdem { Name = "Rack 1", Model = 2, Serial = 1234 };
            edem.Implants.Add(EdemDataFolder.Implant(7));
            bag.Edems.Add(edem);
            var file = Path.Combine(folder, "bag.xml");

            bag.Save(file);
            var loaded = EdemConfigBag.Load(file);

            Assert.True(loaded.Validate(), loaded.ErrorListText());
            var implant = loaded.FindImplant(100, 7);
            Assert.NotNull(implant);
            Assert.Same(loaded.FindEdem(1234), loaded.GetEdemFromImplantSn(100, 7));
            Assert.Equal(new ulong[] { (10ul << 32) + 77 }, implant.Rxs.Select(r => r.DeviceId()));
            Assert.Equal(2u, EdemConfigBag.GetVersion(File.OpenRead(file)));
        }

        [Fact]
        public void ConfigBagLoadsFromAFileThatAnotherReaderSharesOnlyForReading()
        {
            var folder = EdemDataFolder.Use();
            var bag = new EdemConfigBag();
            bag.Edems.Add(new ConfigEdem { Name = "Rack 4", Model = 2, Serial = 4321 });
            var file = Path.Combine(folder, "shared-bag.xml");
            bag.Save(file);

            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Assert.Equal(4321u, EdemConfigBag.Load(file).Edems.Single().Serial);
            }
        }

        [Fact]
        public void ConfigBagValidationAcceptsAnOrdinaryTwoPointCalibration()
        {
            var implant = EdemDataFolder.Implant(8);
            implant.Channels[0].Calibrations[0] = 5;
            implant.Channels[0].Calibrations[1] = 205;
            var bag = new EdemConfigBag();
            var edem = new ConfigEdem { Name = "Rack", Model = 2, Serial = 2 };
            edem.Implants.Add(implant);
            bag.Edems.Add(edem);

            Assert.True(bag.Validate(), bag.ErrorListText());
            Assert.Empty(bag.Warnings());
        }

        [Fact]
        public void ConfigBagValidationReportsAnUnknownModelAndAZeroSerial()
        {
            EdemDataFolder.Use();
            var bag = new EdemConfigBag();
            var edem = new ConfigEdem { Name = "Rack", Model = 2, Serial = 1 };
            var implant = EdemDataFolder.Implant(0);
            implant.Rxs[0].Model = 99;
            edem.Implants.Add(implant);
            bag.Edems.Add(edem);

            Assert.False(bag.Validate());
            Assert.Contains(bag.Errors(), e => e.Contains(EDemConfigValidationErrors.PropNameSerialZeroError));
            Assert.Contains(bag.Errors(), e => e.Contains(EDemConfigValidationErrors.PropNameModelUnknownError));
        }

        [Fact]
        public void Version1ConfigBagIsUpgraded()
        {
            EdemDataFolder.Use();
            var bag = new EdemConfigBag { Version = 1 };
            var edem = new ConfigEdem { Name = "Rack", Model = 2, Serial = 3 };
            bag.Edems.Add(edem);
            var stream = new MemoryStream();
            bag.Save(stream);

            Assert.Throws<DacssExceptionUpgradeError>(() => EdemConfigBag.Load(new MemoryStream(stream.ToArray())));
            var upgraded = EdemConfigBag.Load(EdemConfigBag.UpgradeConfigBagVersion(new MemoryStream(stream.ToArray()), 1));
            Assert.Equal(2u, upgraded.Version);
            Assert.Equal(3u, upgraded.Edems.Single().Serial);
        }

        [Fact]
        public void InventoryBagUpsertsSavesAndImports()
        {
            var folder = EdemDataFolder.Use();
            var inventory = new InventoryBag();
            inventory.UpsertImplant(EdemDataFolder.Implant(11));
            var newer = EdemDataFolder.Implant(11);
            newer.Name = "Renamed";
            newer.LastModifiedDate = DateTime.UtcNow.AddMinutes(1);
            inventory.UpsertImplant(newer);
            Assert.Equal("Renamed", inventory.FindImplant(100, 11).Name);

            var file = Path.Combine(folder, "inventory.xml");
            inventory.Save(file);
            var loaded = InventoryBag.Load(file);
            Assert.Equal(new uint[] { 11 }, loaded.EnumerateImplants().Select(i => i.Serial));
            Assert.Empty(loaded.FindImplant(100, 11).Rxs);

            var other = new InventoryBag();
            other.UpsertImplant(EdemDataFolder.Implant(12));
            var otherStream = new MemoryStream();
            other.Save(otherStream);
            loaded.SimpleImportInventory(new MemoryStream(otherStream.ToArray()));
            Assert.Equal(new uint[] { 11, 12 }, loaded.EnumerateImplants().Select(i => i.Serial).OrderBy(s => s));
        }
    }
}
