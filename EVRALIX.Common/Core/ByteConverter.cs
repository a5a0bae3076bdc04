using System;
using System.Collections.Generic;

namespace EVRALIX.Common
{
    /// <summary>
    /// Reads little-endian values out of raw bytes.
    /// </summary>
    public sealed class ByteConverter
    {
        private readonly byte[] _bytes = new byte[8];

        /// <summary>
        /// A new converter holding zeros.
        /// </summary>
        public static ByteConverter New
        {
            get { return new ByteConverter(); }
        }

        /// <summary>
        /// Takes the first count bytes of data (at most 8).
        /// </summary>
        public ByteConverter SetBytes(byte[] data, int count)
        {
            Array.Clear(_bytes, 0, _bytes.Length);
            System.Buffer.BlockCopy(data, 0, _bytes, 0, Math.Min(Math.Min(count, _bytes.Length), data.Length));
            return this;
        }

        public uint UInt32Value0
        {
            get { return BitConverter.ToUInt32(_bytes, 0); }
        }

        public uint UInt32Value1
        {
            get { return BitConverter.ToUInt32(_bytes, 4); }
        }

        /// <summary>
        /// count 32-bit floats read from data at offset.
        /// </summary>
        public static IEnumerable<float> ToFloats(byte[] data, int offset, int count)
        {
            var result = new float[count];
            System.Buffer.BlockCopy(data, offset, result, 0, count * sizeof(float));
            return result;
        }
    }
}
