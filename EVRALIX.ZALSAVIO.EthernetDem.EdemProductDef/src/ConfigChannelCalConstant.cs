/*
 * Pairs a calibration index with its float value as a plain settable holder.
 */
namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
    public class ConfigChannelCalConstant
    {
        public ConfigChannelCalConstant() : base()
        {
        }

        public uint CalIndex { get; set; }
        public float Value { get; set; }
    }
}
