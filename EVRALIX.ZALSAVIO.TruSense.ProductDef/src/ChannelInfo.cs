/*
 * Holds the settings of one channel (id, description, implemented and low-power flags, hardware
 * sample rate in Hz, and two editable lists of signal families and bio-potential gains) as an
 * XML-serializable config object built on ConfigBase. Scalar values are XML attributes. Both lists
 * are created in Init, which the constructor and Clone both run, so each instance works on its own
 * list objects. BioPotentialGains can be replaced as a whole through its setter, which refills the
 * existing list and raises a change notification; ChannelFamilies is only edited in place.
 */
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
namespace EVRALIX.ZALSAVIO.TruSense.ProductDef
{
    [Serializable]
    public class ChannelInfo : ConfigBase<ChannelInfo>
    {
        private uint _channelId;

        private bool _isLowPower;

        /// <summary>
        /// Hardware sample rate in Hz; stays 0 until set.
        /// </summary>
        private float _sampRateHardware;

        /// <summary>
        /// Assigned only in Init, and the property has no setter, so callers and serialization fill
        /// this same list object.
        /// </summary>
        private ObservableCollection<ChannelSignalFamilys> _channelFamilies;

        private ObservableCollection<BioPotentialGain> _bioPotentialGains;

        /// <summary>
        /// Starts as a resource string rather than null; ToString also falls back to a resource
        /// string when this is null or whitespace.
        /// </summary>
        private string _description = Bootstrap.StringResources.GetString(58);

        /// <summary>
        /// New channels count as implemented unless set otherwise.
        /// </summary>
        private bool _isImplemented = true;

        [Category("2 - Properties"), XmlAttribute, Description("Channel ID")]
        public uint ChannelId
        {
            get
            {
                return _channelId;
            }
            set
            {
                _channelId = value;
            }
        }

        [Category("2 - Properties"), Description("Channel Description"), XmlAttribute]
        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                _description = value;
            }
        }

        [Category("2 - Properties"), Description("Set 'True' if the channel is implemented"), XmlAttribute]
        public bool IsImplemented
        {
            get
            {
                return _isImplemented;
            }
            set
            {
                _isImplemented = value;
            }
        }

        [Category("2 - Properties"), XmlAttribute, Description("Set 'True' if the channel is a low power channel")]
        public bool IsLowPower
        {
            get
            {
                return _isLowPower;
            }
            set
            {
                _isLowPower = value;
            }
        }

        [Category("2 - Properties"), XmlAttribute, Description("Hardware sample rate in HZ")]
        public float SampRateHardware
        {
            get
            {
                return _sampRateHardware;
            }
            set
            {
                _sampRateHardware = value;
            }
        }

        [Description("Edit the collection"), Category("2 - Properties")]
        public ObservableCollection<ChannelSignalFamilys> ChannelFamilies
        {
            get
            {
                return _channelFamilies;
            }
        }

        [Category("2 - Properties"), Description("Edit the collection")]
        public ObservableCollection<BioPotentialGain> BioPotentialGains
        {
            get
            {
                return _bioPotentialGains;
            }
            set
            {
                // Snapshot the incoming items before clearing: if value is this same collection,
                // clearing first would empty it and the loop would re-add nothing. A null value
                // leaves the list empty.
                BioPotentialGain[] items = value == null ? null : value.ToArray();
                _bioPotentialGains.Clear();
                if (items != null)
                {
                    foreach (BioPotentialGain current in items)
                    {
                        _bioPotentialGains.Add(current);
                    }
                }
                // Raised once after the refill, in addition to the collection's own change events
                // for Clear and each Add.
                OnPropertyChanged(Bootstrap.StringResources.GetString(23));
            }
        }

        public ChannelInfo()
        {
            Init();
        }

        /// <summary>
        /// Creates both lists and registers them with ConfigBase through CollectionInit; must run
        /// before any list is read or added to.
        /// </summary>
        private void Init()
        {
            _channelFamilies = new ObservableCollection<ChannelSignalFamilys>();
            CollectionInit(_channelFamilies);
            _bioPotentialGains = new ObservableCollection<BioPotentialGain>();
            CollectionInit(_bioPotentialGains);
        }

        public override object Clone()
        {
            // Init replaces the clone's list fields with new empty lists before copying, so adds
            // to the clone do not reach this instance's lists. Elements are added as they are, not
            // cloned.
            ChannelInfo channelInfo = (ChannelInfo)base.Clone();
            channelInfo.Init();
            foreach (ChannelSignalFamilys family in _channelFamilies)
            {
                channelInfo.ChannelFamilies.Add(family);
            }
            foreach (BioPotentialGain gain in _bioPotentialGains)
            {
                channelInfo.BioPotentialGains.Add(gain);
            }
            return channelInfo;
        }

        /// <summary>
        /// Compares each entry with ==; an empty list gives false.
        /// </summary>
        public bool IsFamily(ChannelSignalFamilys family)
        {
            return ChannelFamilies.Any((ChannelSignalFamilys c) => c == family);
        }

        public override string ToString()
        {
            return string.Format(Bootstrap.StringResources.GetString(1), string.IsNullOrWhiteSpace(Description) ? Bootstrap.StringResources.GetString(8) : Description);
        }
    }
}
