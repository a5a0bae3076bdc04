/*
 * Describes one transceiver model as a serializable configuration record with a model number, a
 * display name and a frequency region, each written as an XML attribute. The Category and
 * Description attributes give property editors grouping and help text.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol;

namespace EVRALIX.ZALSAVIO.TruSense.ProductDef
{
    [Serializable]
    public class TrxInfo : ConfigBase<TrxInfo>
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor. The field initializers stay in
        /// place for any attribute missing from the XML.
        /// </summary>
        public TrxInfo() { }

        public override string ToString()
        {
            // For example, name "SensUS_Trx" with model 5 gives "SensUS_Trx (5)".
            return string.Format("{0} ({1})", ModelName, Model);
        }

        uint _model;
        [Description("Model number of the Trx")]
        [Category("1 - Identity")]
        [XmlAttribute]
        public uint Model
        {
            set
            {
                _model = value;
            }
            get
            {
                return _model;
            }
        }

        string _name = "SensUS_Trx";
        [Category("2 - Properties")]
        [Description("Model Name of the Trx")]
        [XmlAttribute]
        public string ModelName
        {
            set
            {
                _name = value;
            }
            get
            {
                return _name;
            }
        }

        /// <summary>
        /// Stays Any when the XML has no Region attribute.
        /// </summary>
        FreqRegion _region = FreqRegion.Any;
        [XmlAttribute]
        [Description("Frequency region of this TRX model")]
        [Category("1 - Identity")]
        public FreqRegion Region
        {
            set
            {
                _region = value;
            }
            get
            {
                return _region;
            }
        }

    }
}
