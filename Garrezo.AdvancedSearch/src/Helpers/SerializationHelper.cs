/*
 * Converts between byte arrays and marshalable structs by staging the bytes in a block of
 * unmanaged memory sized by Marshal.SizeOf. The byte layout is therefore the type's marshaled
 * layout, which Deserialize reads and Serialize writes in the same form.
 */
using System;
using System.Runtime.InteropServices;

namespace Garrezo.AdvancedSearch.Helpers
{
    public class SerializationHelper
    {
        public static T Deserialize<T>(byte[] rawData, int position)
        {
            int rawsize = Marshal.SizeOf(typeof(T));
            // The bytes from position onward must cover the whole struct; for example, a 10-byte
            // array read at position 4 leaves 6 bytes, too few for an 8-byte struct.
            if (rawsize > rawData.Length - position)
                throw new ArgumentException("Not enough data to fill struct. Array length from position: " + (rawData.Length - position) + ", Struct length: " + rawsize);
            IntPtr buffer = Marshal.AllocHGlobal(rawsize);
            Marshal.Copy(rawData, position, buffer, rawsize);
            T retObj = (T)Marshal.PtrToStructure(buffer, typeof(T));
            Marshal.FreeHGlobal(buffer);
            return retObj;
        }

        public static byte[] Serialize(object anything)
        {
            int rawSize = Marshal.SizeOf(anything);
            IntPtr buffer = Marshal.AllocHGlobal(rawSize);
            // False because the buffer comes fresh from AllocHGlobal and holds no earlier
            // structure to release.
            Marshal.StructureToPtr(anything, buffer, false);
            byte[] rawDatas = new byte[rawSize];
            Marshal.Copy(buffer, rawDatas, 0, rawSize);
            Marshal.FreeHGlobal(buffer);
            return rawDatas;
        }
    }
}
