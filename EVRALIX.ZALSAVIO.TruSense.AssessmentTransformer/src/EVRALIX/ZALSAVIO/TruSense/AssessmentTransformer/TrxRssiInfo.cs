/*
 * Holds a TrxData and TrxRssi byte pair as a mutable struct, set through the constructor or
 * properties.
 */
namespace EVRALIX.ZALSAVIO.TruSense.AssessmentTransformer
{
    public struct TrxRssiInfo
    {
        public TrxRssiInfo(byte trxData, byte trxRssi)
            : this()
        {
            TrxData = trxData;
            TrxRssi = trxRssi;
        }

        public byte TrxData { get; set; }
        public byte TrxRssi { get; set; }
    }
}
