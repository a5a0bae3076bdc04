namespace EVRALIX.ZALSAVIO.EthernetDem.EDemProtocol
{
    public partial struct EDemImplantDataPacket
    {
        /// <summary>
        /// Data indexes of the auxiliary channels a packet feeds besides its pulses (Aux2: the packet's activity
        /// count). They are the two indexes above the data pulses that the signal processor's channel mapping
        /// hands through and its argument check admits.
        /// </summary>
        public enum DataTypeIndex : uint
        {
            Aux1 = 240,
            Aux2 = 241,
        }
    }
}
