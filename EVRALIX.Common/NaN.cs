using System;

namespace EVRALIX.Common
{
    /// <summary>
    /// Samples that carry a return code instead of a value: a quiet NaN whose low 16 bits hold the code.
    /// </summary>
    public static class NaN
    {
        private const Int32 QuietNaNBits = 0x7FC00000;

        /// <summary>The NaN carrying the code (its low 16 bits, so -898 comes back as -898).</summary>
        public static Single NaNFromRC(Int32 rc)
        {
            return BitConverter.ToSingle(BitConverter.GetBytes(QuietNaNBits | (rc & 0xFFFF)), 0);
        }

        /// <summary>The code a NaN carries; 0 for a number.</summary>
        public static Int16 RCFromNaN(Single value)
        {
            if (!Single.IsNaN(value))
            {
                return 0;
            }
            return unchecked((Int16)(BitConverter.ToInt32(BitConverter.GetBytes(value), 0) & 0xFFFF));
        }
    }
}
