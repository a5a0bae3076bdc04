using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using EVRALIX.Common;
using EVRALIX.Common.SafeCollections;
using EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol;

namespace EVRALIX.ZALSAVIO.TruSense.ProductDef
{
    /// <summary>
    ///     A simple data holder for Implant Description
    /// </summary>
    [Serializable]
    public class ImplantInfo : ConfigBase<ImplantInfo>
    {
        /// <summary>
        /// Models are compared by number here; ModelName is only used for display.
        /// </summary>
        private uint _model;
        private string _name = "Unknown";
        /// <summary>
        /// Starts at UNKNOWN, while FrequencyInfo starts at UNSPEC.
        /// </summary>
        private FreqRegion _region = FreqRegion.UNKNOWN;

        /// <summary>
        ///     Battery burn rate per active on time
        /// </summary>
        /// NOTE: The default is for Sprint, but its also good for all else.
        private float _battBurnAPerActiveOnUa = 80;

        /// <summary>
        ///     Battery burn rate per TX on time in uA
        /// </summary>
        /// NOTE: The default is for Sprint
        private float _battBurnBPerTxOnTimeUa = 2480f; //Sprint

        /// <summary>
        ///     Battery burn rate per Rx on time in uA
        /// </summary>
        /// NOTE: The default is for Sprint
        private float _battBurnCPerRxOnTimeUa = 1100f; //Sprint

        /// <summary>
        ///     Battery burn rate per StandByOnTime in uA
        /// </summary>
        /// NOTE: The default is fine for all carriers at this point.
        private float _battBurnDPerStandbyOnTimeUa = 80f;

        /// <summary>
        ///     Battery burn rate divisors
        /// </summary>
        private float _battBurnAActiveOnDivisor = 8f;

        /// <summary>
        /// Divides the TX counter before the TX rate is applied, so it must not be zero.
        /// </summary>
        private float _battBurnBTxOnTimeDivisor = 512;

        /// <summary>
        /// Divides the RX counter in the same way and must not be zero.
        /// </summary>
        private float _battBurnCRxOnTimeDivisor = 512;

        /// <summary>
        ///     Battery burn capacity in mah
        /// </summary>
        private float _battBurnCapacityMah;
        /// <summary>
        ///     Battery burn days
        /// </summary>
        private float _battBurnDays;

        /// <summary>
        /// Stored and serialized only; none of the shown calculations read it.
        /// </summary>
        private float _battTriggerMv;

        /// <summary>
        /// Created again by CreateSafeElements in the constructor and in Clone, so it is never null
        /// after either one.
        /// </summary>
        private SafeObservableCollection<ChannelInfo> _channels;

        private float _activityJetMultiplierConstant = 3.5347f;

        private uint _preSampleTime;

        private uint _postSampleTime;


        /// <summary>
        ///     Implant Info Default constructor
        /// </summary>
        public ImplantInfo()
        {
            // The channel collection has to exist before anything, the XML serializer included,
            // calls the Channels setter, because SetChannels clears it first.
            CreateSafeElements();
        }

        private void CreateSafeElements()
        {
            // The constructor flag is passed as given, with no further meaning applied here.
            _channels = new SafeObservableCollection<ChannelInfo>(true);
            // Registers the new collection with the base class. Clone repeats this for its own
            // copy so that it does not share the original's collection.
            CollectionInit(Channels);
        }

        /// <summary>
        /// Clones all the lists and refs inside this object
        /// </summary>
        public override object Clone()
        {
            // The base clone leaves the copy pointing at this object's collection, so a fresh one
            // is created before the channels are copied in.
            var ii = (ImplantInfo)base.Clone();
            ii.CreateSafeElements();
            // The channels are deep-copied, so editing a channel in the clone leaves the original
            // unchanged.
            ii.Channels.AddRange(CloneCollection(Channels));
            return ii;
        }

        /// <summary>
        ///     To the string.
        /// </summary>
        /// <returns>The to string.</returns>
        public override string ToString()
        {
            // ModelName shows first, then the numeric model.
            return $"Model={ModelName} (Type: {Model})";
        }

        /// <summary>
        /// Model number of the Implant
        /// </summary>
        [Category("1 - Identity")]
        [Description("Model number of the Implant")]
        [XmlAttribute]
        public uint Model
        {
            get { return _model; }
            set { _model = value; }
        }

        /// <summary>
        ///     Model name of the Implant
        /// </summary>
        [Description("Model name of the Implant")]
        [Category("2 - Properties")]
        [XmlAttribute]
        public string ModelName
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        ///     Region of this implant model
        /// </summary>
        [Description("Region of this implant model")]
        [Category("2 - Properties")]
        [XmlAttribute]
        public FreqRegion Region
        {
            get { return _region; }
            set { _region = value; }
        }

        /// <summary>
        ///     per Active on time multiplier
        /// </summary>
        [Description("Power use per Active on time")]
        [Category("2 - Properties")]
        [XmlElement]
        public float BattBurnAPerActiveOnMultiplier
        {
            get { return _battBurnAPerActiveOnUa; }
            set { _battBurnAPerActiveOnUa = value; }
        }

        /// <summary>
        ///     per TX on time multiplier
        /// </summary>
        [Description("Power use per TX on time")]
        [Category("2 - Properties")]
        [XmlElement]
        public float BattBurnBPerTxOnTimeMultiplier
        {
            get { return _battBurnBPerTxOnTimeUa; }
            set { _battBurnBPerTxOnTimeUa = value; }
        }

        /// <summary>
        ///     per RX on time multiplier
        /// </summary>
        [Description("Power use per RX on time")]
        [Category("2 - Properties")]
        [XmlElement]
        public float BattBurnCPerRxOnTimeMultiplier
        {
            get { return _battBurnCPerRxOnTimeUa; }
            set { _battBurnCPerRxOnTimeUa = value; }
        }

        /// <summary>
        ///     per StandbyOnTime multiplier
        /// </summary>
        [Description("Power use per when on stand by")]
        [Category("2 - Properties")]
        [XmlElement]
        public float BattBurnDPerStandbyOnTimeMultiplier
        {
            get { return _battBurnDPerStandbyOnTimeUa; }
            set { _battBurnDPerStandbyOnTimeUa = value; }
        }

        /// <summary>
        ///     per Active on time divisor
        /// </summary>
        [Description("divisor")]
        [Category("2 - Properties")]
        [XmlElement]
        public float BattBurnAActiveOnDivisor
        {
            get { return _battBurnAActiveOnDivisor; }
            set { _battBurnAActiveOnDivisor = value; }
        }

        /// <summary>
        ///     per TX on time divisor
        /// </summary>
        [Description("divisor")]
        [Category("2 - Properties")]
        [XmlElement]
        public float BattBurnBTxOnTimeDivisor
        {
            get { return _battBurnBTxOnTimeDivisor; }
            set { _battBurnBTxOnTimeDivisor = value; }
        }

        /// <summary>
        ///     per Rx on time divisor
        /// </summary>
        [Description("divisor")]
        [Category("2 - Properties")]
        [XmlElement]
        public float BattBurnCRxOnTimeDivisor
        {
            get { return _battBurnCRxOnTimeDivisor; }
            set { _battBurnCRxOnTimeDivisor = value; }
        }

        /// <summary>
        ///     Total capacity of the battery in mah
        /// </summary>
        [Description("Total capacity of the battery in mah")]
        [Category("2 - Properties")]
        [XmlElement]
        public float BattBurnCapacityMah
        {
            get { return _battBurnCapacityMah; }
            set { _battBurnCapacityMah = value; }
        }

        /// <summary>
        ///     Total number of days that the battery will last if each element is on the full capacity
        /// </summary>
        [Description("Total number of days that the battery will last if 'full on'")]
        [Category("2 - Properties")]
        [XmlElement]
        public float BattBurnDays
        {
            get { return _battBurnDays; }
            set { _battBurnDays = value; }
        }

        /// <summary>
        ///     Battery trigger in millivolts
        /// </summary>
        [Description("Battery trigger in millivolts")]
        [Category("2 - Properties")]
        [XmlElement]
        public float BattTriggerMv
        {
            get { return _battTriggerMv; }
            set { _battTriggerMv = value; }
        }

        /// <summary>
        ///     Activity calculation delta time constant
        /// </summary>
        [Description("Activity calculation delta time constant")]
        [Category("2 - Properties")]
        [XmlElement]
        public float ActivityJetMultiplierConstant
        {
            get { return _activityJetMultiplierConstant; }
            set { _activityJetMultiplierConstant = value; }
        }

        /// <summary>
        ///     Pre sample time
        /// </summary>
        /// <remarks>
        ///     Pre sample Time for the sample on.
        /// </remarks>
        [Description("Pre sample time")]
        [Category("2 - Properties")]
        [XmlElement]
        public uint PreSampleTime
        {
            get { return _preSampleTime; }
            set { _preSampleTime = value; }
        }

        /// <summary>
        ///     Post sample time
        /// </summary>
        /// <remarks>
        ///     Post sample Time for the sample on.
        /// </remarks>
        [Description("Post sample time")]
        [Category("2 - Properties")]
        [XmlElement]
        public uint PostSampleTime
        {
            get { return _postSampleTime; }
            set { _postSampleTime = value; }
        }

        /// <summary>
        ///     Channel Collection of ChannelInfo
        /// </summary>
        [Description("Edit the channel collection")]
        [Category("2 - Properties")]
        public SafeObservableCollection<ChannelInfo> Channels
        {
            get { return _channels; }
            // Assigning never keeps the given collection; its items are copied into the existing
            // one.
            set { SetChannels(value); }
        }

        /// <summary>
        /// Called to set the channels to copies of the given channels
        /// </summary>
        /// <param name="infos"></param>
        private void SetChannels(IEnumerable<ChannelInfo> infos)
        {
            // Cleared before copying, so assigning null or an empty list leaves no channels, not
            // the old ones.
            var items = infos == null ? null : new List<ChannelInfo>(infos);
            _channels.Clear();

            if (items != null)
            {
                foreach (var i in items)
                {
                    // Each item is cloned so that later edits to the caller's list do not reach
                    // this implant.
                    _channels.Add(i.CloneMe());
                }
            }

            // Raised whether or not the content changed, including for a null assignment.
            OnPropertyChanged("Channels");
        }
    }
}
