/*
 * Describes one frequency as a serializable config record holding a name, a description, a region,
 * a group and an enum value. Equality and hashing rest only on the byte form of Value. Two
 * instances with different names but the same value therefore compare equal and hash alike. A
 * shared static instance stands for an unassigned frequency. IsUnknownFrequency checks either an
 * instance or a raw byte against UNSPEC.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol;

namespace EVRALIX.ZALSAVIO.TruSense.ProductDef
{
    /// <summary>
    /// Defines a unique frequency info.
    /// </summary>
    [Serializable]
    public class FrequencyInfo : ConfigBase<FrequencyInfo>
    {
        /// <summary>
        /// Has no initializer, so a new instance starts with the default value of FreqGroup, while
        /// the other fields start at "Unknown" or UNSPEC.
        /// </summary>
        private FreqGroup _group;
        private string _name = "Unknown";
        private string _description = "Frequency not assigned or unknown";
        private FreqRegion _region = FreqRegion.UNSPEC;
        private FreqValues _value = FreqValues.UNSPEC;

        /// <summary>
        /// FrequencyInfo Default constructor
        /// </summary>
        public FrequencyInfo()
        {
        }

        /// <summary>
        /// Returns a static obj that represents an unknown frequency value
        /// </summary>
        [XmlIgnore]
        public static FrequencyInfo UnknownFrequency
        {
            get { return _unknownFrequency; }
        }

        /// <summary>
        /// The initializer sets all five properties, including Group, explicitly. Every caller of
        /// UnknownFrequency gets this same instance, so a change made through its setters is seen
        /// everywhere.
        /// </summary>
        private static readonly FrequencyInfo _unknownFrequency = new FrequencyInfo
                                                                  {
                                                                      Name = "Unknown",
                                                                      Description =
                                                                          "Frequency not assigned or unknown",
                                                                      Region = FreqRegion.UNSPEC,
                                                                      Group = FreqGroup.UNSPEC,
                                                                      Value = FreqValues.UNSPEC
                                                                  };

        /// <summary>
        /// Name of the frequency
        /// </summary>
        [Description("Name of the frequency")]
        [Category("1 - Identity")]
        [XmlAttribute]
        public string Name
        {
            get { return _name; }
              set { _name = value; }
        }

        /// <summary>
        /// Description of the frequency
        /// </summary>
        [Description("Description of the frequency")]
        [Category("2 - Properties")]
        [XmlAttribute]
        public string Description
        {
            get { return _description; }
              set { _description = value; }
        }

        /// <summary>
        /// Region of the frequency
        /// </summary>
        [Description("Region of the frequency")]
        [Category("2 - Properties")]
        [XmlAttribute]
        public FreqRegion Region
        {
            get { return _region; }
              set { _region = value; }
        }

        /// <summary>
        /// Group of the frequency
        /// </summary>
        [Description("Group of the frequency")]
        [Category("2 - Properties")]
        [XmlAttribute]
        public FreqGroup Group
        {
            get { return _group; }
              set { _group = value; }
        }

        /// <summary>
        /// Value of the frequency
        /// </summary>
        [Description("Value of the frequency")]
        [Category("2 - Properties")]
        [XmlAttribute]
        public FreqValues Value
        {
            get { return _value; }
              set { _value = value; }
        }

        /// <summary>
        /// Return the freq value as a byte
        /// </summary>
        [XmlIgnore]
        public byte HexValue
        {
            // Equals and GetHashCode both key on this byte rather than on the enum itself.
            get { return (byte)_value; }
        }

        public override string ToString()
        {
            return $"Name={Name},Description={Description},Region={Region},Group={Group},Value={Value}";
        }

        public override bool Equals(object obj)
        {
            var otherObj = obj as FrequencyInfo;
            // A null obj or an object of another type makes the null-conditional yield null, and
            // comparing with true turns that into false. Name, Description, Region and Group play
            // no part in the comparison.
            return otherObj?.HexValue.Equals(HexValue) == true;
        }

        public bool IsUnknownFrequency()
        {
            return _value == FreqValues.UNSPEC;
        }

        public static bool IsUnknownFrequency(byte hexValue)
        {
            // Any byte can be cast to FreqValues, even one with no defined member. Only a byte
            // matching UNSPEC gives true.
            var freqValue = (FreqValues) hexValue;
            return freqValue == FreqValues.UNSPEC;
        }

        public override int GetHashCode()
        {
            // Hashes the same byte that Equals compares, so instances that are equal always
            // produce matching hash codes.
            return HexValue.GetHashCode();
        }
    }
}
