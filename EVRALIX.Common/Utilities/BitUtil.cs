namespace EVRALIX.Common.Utilities
{
    public static class BitUtil
    {
        /// <summary>
        /// True when value and mask share a set bit.
        /// </summary>
        public static bool IsSet(this uint value, uint mask)
        {
            return (value & mask) != 0;
        }
    }
}
