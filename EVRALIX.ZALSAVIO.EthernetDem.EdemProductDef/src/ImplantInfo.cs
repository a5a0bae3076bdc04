/*
 * Holds one implant model's decode settings (identity, sync and edge detection, pulse timing, RF
 * type, battery and sampling times) together with two owned collections, its channels and its HD
 * calibration map entries. The constructor and Clone both go through Initialize, so every instance
 * gets its own collection objects. The collection setters never swap in the caller's collection;
 * they refill the existing one with clones of the incoming items. ValidateThisObject returns every
 * problem it finds, including channels that are not numbered 1, 2, 3 and so on in collection
 * order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using EVRALIX.Common;
using EVRALIX.Common.SafeCollections;

namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
    /// <summary>
    /// Provides a container for the main settings of an implant. Does not include settings for the
    /// session or the unit itself
    /// </summary>
    [Serializable]
    public class ImplantInfo : ConfigBase<ImplantInfo>
    {
        // default
        private string _modelName = "Noname";
        /// <summary>
        /// Defaults that differ from zero: IsImplant true, Refractory 50, DataPulses 1, PeriodBase
        /// true and MeanTimeSeconds 2. Enum fields start at their zero members: EdgeDetect None,
        /// SyncDecode Separate and RfType Freq455KHz.
        /// </summary>
        private bool _isImplant = true;
        private uint _model;
        private float _maxSync;
        private EdgeDetectEnum _edgeDetect;
        private SyncDecodeEnum _syncDecode;
        private RfTypeEnum _rfType;
        private uint _nominalPulse;
        private float _maxPulse;
        private uint _refractory = 50;
        private uint _dataPulses = 1;
        private bool _magnitudePrevious;
        private bool _periodBase = true;
        private uint _batteryWarrantyDays;
        private float _longSync;
        private float _shortSync;
        private float _minBatteryVoltage;
        private uint _meanTimeSeconds = 2;
        private uint _preSampleTime;
        private uint _postSampleTime;
        /// <summary>
        /// Both collections are created in Initialize, not here. The setters and GetChannelByIndex
        /// rely on them being non-null from construction on.
        /// </summary>
        private SafeObservableCollection<EDemChannelInfo> _channels;
        private SafeObservableCollection<HdCalibrationMapInfo> _hdCalibrationMap;

        // ************************************************************************************
        public ImplantInfo()
        {
            // Creates the collections before any property setter or deserializer can add items to
            // them.
            Initialize();
        }

        // ************************************************************************************
        private void Initialize()
        {
            // Each collection is created first and then passed through its property to the base
            // class's CollectionInit.
            _channels = new SafeObservableCollection<EDemChannelInfo>(true);
            CollectionInit(Channels);
            _hdCalibrationMap = new SafeObservableCollection<HdCalibrationMapInfo>(true);
            CollectionInit(HdCalibrationMap);
        }

        // ************************************************************************************
        /// <summary>
        /// smart cloning of class objects
        /// </summary>
        /// <returns></returns>
        public override object Clone()
        {
            // The copy starts from the base class clone of all fields. Initialize then gives it
            // new collection objects, so adding items to the copy leaves this instance's
            // collections untouched.
            var implantInfo = (ImplantInfo)base.Clone();
            implantInfo.Initialize();
            // The copy is filled with whatever CloneCollection returns for each source collection,
            // not with the source items themselves.
            implantInfo.Channels.AddRange(CloneCollection(Channels));
            implantInfo.HdCalibrationMap.AddRange(CloneCollection(HdCalibrationMap));
            return implantInfo;
        }

        // ************************************************************************************
        public override string ToString()
        {
            // Gives, for example, "Noname (0)" for a freshly constructed instance.
            return $"{ModelName} ({Model})";
        }

        /// <summary>
        /// Derived from SyncDecode rather than stored, so it is excluded from XML. It is true only
        /// when SyncDecode is HotRod.
        /// </summary>
        [XmlIgnore]
        public bool IsHdDevice => SyncDecode == SyncDecodeEnum.HotRod;
        [Category("1 - Identity"), Description("Model number of the Implant"), XmlAttribute]
        public uint Model
        {
            get => _model;
            set => _model = value;
        }

        [XmlAttribute, Description("Model name of the Implant"), Category("2 - Properties")]
        public string ModelName
        {
            get => _modelName;
            set => _modelName = value;
        }

        [XmlAttribute, Description("IsImplant"), Category("2 - Properties")]
        public bool IsImplant
        {
            get => _isImplant;
            set => _isImplant = value;
        }

        [Category("2 - Properties"), XmlAttribute, Description("EdgeDetect")]
        public EdgeDetectEnum EdgeDetect
        {
            get => _edgeDetect;
            set => _edgeDetect = value;
        }

        [Category("2 - Properties"), XmlAttribute, Description("MaxSync")]
        public float MaxSync
        {
            get => _maxSync;
            set => _maxSync = value;
        }

        [Category("2 - Properties"), XmlAttribute, Description("SyncDecode")]
        public SyncDecodeEnum SyncDecode
        {
            get => _syncDecode;
            set => _syncDecode = value;
        }

        [Category("2 - Properties"), XmlAttribute, Description("NominalPulse")]
        public uint NominalPulse
        {
            get => _nominalPulse;
            set => _nominalPulse = value;
        }

        [Category("2 - Properties"), XmlAttribute, Description("MaxPulse")]
        public float MaxPulse
        {
            get => _maxPulse;
            set => _maxPulse = value;
        }

        [Category("2 - Properties"), XmlAttribute, Description("Refractory")]
        public uint Refractory
        {
            get => _refractory;
            set => _refractory = value;
        }

        [Category("2 - Properties"), XmlAttribute, Description("DataPulses")]
        public uint DataPulses
        {
            get => _dataPulses;
            set => _dataPulses = value;
        }

        [Category("2 - Properties"), XmlAttribute, Description("MagnitudePrevious")]
        public bool MagnitudePrevious
        {
            get => _magnitudePrevious;
            set => _magnitudePrevious = value;
        }

        [Category("2 - Properties"), XmlAttribute, Description("PeriodBase")]
        public bool PeriodBase
        {
            get => _periodBase;
            set => _periodBase = value;
        }

        [Category("2 - Properties"), XmlAttribute, Description("BatteryWarrantyDays")]
        public uint BatteryWarrantyDays
        {
            get => _batteryWarrantyDays;
            set => _batteryWarrantyDays = value;
        }

        [Category("2 - Properties"), XmlAttribute, Description("RfType")]
        public RfTypeEnum RfType
        {
            get => _rfType;
            set => _rfType = value;
        }

        [Category("2 - Properties"), XmlAttribute, Description("LongSync")]
        public float LongSync
        {
            get => _longSync;
            set => _longSync = value;
        }

        [Category("2 - Properties"), XmlAttribute, Description("ShortSync")]
        public float ShortSync
        {
            get => _shortSync;
            set => _shortSync = value;
        }
        [Category("2 - Properties"), XmlAttribute, Description("MinBatteryVoltage")]
        public float MinBatteryVoltage
        {
            get => _minBatteryVoltage;
            set => _minBatteryVoltage = value;
        }

        [Category("2 - Properties"), XmlAttribute, Description("MeanTimeSeconds")]
        public uint MeanTimeSeconds
        {
            get => _meanTimeSeconds;
            set => _meanTimeSeconds = value;
        }

        [Description("Pre sample time"), Category("2 - Properties"), XmlElement]
        public uint PreSampleTime
        {
            get => _preSampleTime;
            set => _preSampleTime = value;
        }

        [Description("Post sample time"), Category("2 - Properties"), XmlElement]
        public uint PostSampleTime
        {
            get => _postSampleTime;
            set => _postSampleTime = value;
        }

        [Description("Edit the channel collection"), Category("2 - Properties")]
        public SafeObservableCollection<EDemChannelInfo> Channels
        {
            get => _channels;
            set
            {
                // The snapshot is taken before Clear. Without it, assigning the collection to
                // itself (Channels = Channels) would empty the source before anything was copied.
                // A null value just leaves the collection empty.
                var items = value?.ToList();
                _channels.Clear();
                if (items != null)
                {
                    foreach (var item in items)
                    {
                        // Each incoming item is stored as a CloneMe copy, so later edits to the
                        // caller's items do not reach this implant.
                        _channels.Add(item.CloneMe());
                    }
                }

                // A single change notification is raised after the whole refill, not one per item.
                OnPropertyChanged(nameof(Channels));
            }
        }

        [Category("2 - Properties"), Description("Edit the HdCalibrationMap collection")]
        public SafeObservableCollection<HdCalibrationMapInfo> HdCalibrationMap
        {
            get => _hdCalibrationMap;
            set
            {
                // Same snapshot-then-refill approach as Channels, for the HD calibration map. A
                // null value clears it.
                var items = value?.ToList();
                _hdCalibrationMap.Clear();
                if (items != null)
                {
                    foreach (var item in items)
                    {
                        _hdCalibrationMap.Add(item.CloneMe());
                    }
                }

                OnPropertyChanged(nameof(HdCalibrationMap));
            }
        }

        // ************************************************************************************
        public EDemChannelInfo GetChannelByIndex(uint idx)
        {
            // Returns the first channel whose ChannelIndex matches, or null if there is none.
            // Since validation expects indexes to start at 1, idx 0 normally finds nothing.
            return _channels.FirstOrDefault(x => x.ChannelIndex == idx);
        }

        // ************************************************************************************
        public override IList<string> ValidateThisObject()
        {
            // All checks run and each failure adds a message. An empty list means the object
            // passed.
            var validateErrors = new List<string>();
            if (Model == 0)
            {
                validateErrors.Add("Implants shouled have non zero model number");
            }

            // The empty check and the 15-character limit are independent, so a name can fail at
            // most one of them.
            if (ModelName.Length == 0)
            {
                validateErrors.Add("Implants must have a model name");
            }

            if (ModelName.Length > 15)
            {
                validateErrors.Add("Please keep the model name to 15 characters or less");
            }
            // An empty channel list gives this message and skips the per-channel loop below.
            if (Channels.Count == 0)
            {
                validateErrors.Add("No channels defined for Model " + ModelName);
            }

            // Channels must be numbered 1, 2, 3 and so on in their collection order. Indexes 1, 2,
            // 4 report the third item (4 compared with 3). Indexes 2, 3 report both items (2
            // compared with 1, 3 compared with 2), because the counter does not resynchronise
            // after a mismatch.
            var cnt = 1;
            foreach (var item in Channels)
            {
                if (item.ChannelIndex != cnt)
                {
                    validateErrors.Add($"Channel {item.ChannelIndex} of Model {ModelName} has an unexpected channel index");
                }

                // Each channel also needs at least one entry in EDemChannelFamilies. This is
                // checked whether or not its index matched.
                if (item.EDemChannelFamilies.Count == 0)
                {
                    validateErrors.Add($"Model {ModelName}, Channel Index {item.ChannelIndex} does not have any signal types selected in Operating Families");
                }

                // Counts by position in the collection, whatever ChannelIndex the item holds.
                cnt++;
            }
            return validateErrors;
        }

    }
}
