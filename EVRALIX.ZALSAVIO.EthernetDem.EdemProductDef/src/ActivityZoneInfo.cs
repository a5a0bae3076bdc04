/*
 * Holds a pair of unsigned values, Boundary and Delta, serialized as XML attributes and grouped
 * for a property grid, and formats them as text such as "Boundary = 5, Delta = 2" for display.
 */
using EVRALIX.Common;
using System.ComponentModel;
using System.Xml.Serialization;

namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
    public class ActivityZoneInfo : ConfigBase<ActivityZoneInfo>
    {
        public ActivityZoneInfo() : base()
        {
        }

        public override string ToString()
        {
            return string.Format("Boundary = {0}, Delta = {1}", Boundary, Delta);
        }

        [Category("1 - Identity")]
        [Description("Boundary")]
        [XmlAttribute]
        public uint Boundary { get; set; }

        [Category("1 - Identity")]
        [Description("Delta")]
        [XmlAttribute]
        public uint Delta { get; set; }
    }
}
