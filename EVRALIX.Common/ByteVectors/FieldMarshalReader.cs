using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace EVRALIX.Common
{
    /// <summary>
    /// Reads a field's marshalling descriptor (the FieldMarshal metadata row) straight from its
    /// assembly file. Mono aborts the process when reflection is asked for the MarshalAs of a
    /// string field declared ByValArray, which the protocol messages do, so ByteVector reads the
    /// SizeConst of such fields from here.
    /// </summary>
    internal static class FieldMarshalReader
    {
        private const byte NativeTypeByValTStr = 0x17;
        private const byte NativeTypeFixedArray = 0x1E;

        private static readonly Dictionary<Module, Dictionary<int, byte[]>> Cache = new Dictionary<Module, Dictionary<int, byte[]>>();

        /// <summary>
        /// The SizeConst of a ByValArray/ByValTStr field, -1 when it has none or it can't be read.
        /// </summary>
        public static int SizeConstOf(FieldInfo field)
        {
            byte[] blob = NativeTypeOf(field);
            if (blob == null || blob.Length < 2 || (blob[0] != NativeTypeFixedArray && blob[0] != NativeTypeByValTStr))
            {
                return -1;
            }
            int pos = 1;
            return (int)ReadCompressed(blob, ref pos);
        }

        private static byte[] NativeTypeOf(FieldInfo field)
        {
            Dictionary<int, byte[]> rows;
            lock (Cache)
            {
                if (!Cache.TryGetValue(field.Module, out rows))
                {
                    try
                    {
                        rows = ReadFieldMarshals(field.Module.FullyQualifiedName);
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Trace.TraceWarning("FieldMarshalReader: {0}: {1}", field.Module.FullyQualifiedName, e.Message);
                        rows = new Dictionary<int, byte[]>();
                    }
                    Cache[field.Module] = rows;
                }
            }
            byte[] blob;
            return rows.TryGetValue(field.MetadataToken & 0xFFFFFF, out blob) ? blob : null;
        }

        private static uint ReadCompressed(byte[] data, ref int pos)
        {
            byte b = data[pos];
            if ((b & 0x80) == 0)
            {
                pos += 1;
                return b;
            }
            if ((b & 0xC0) == 0x80)
            {
                uint v = (uint)(((b & 0x3F) << 8) | data[pos + 1]);
                pos += 2;
                return v;
            }
            uint w = (uint)(((b & 0x1F) << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3]);
            pos += 4;
            return w;
        }

        /// <summary>
        /// Field row number to native type blob, for every FieldMarshal row of the file.
        /// </summary>
        private static Dictionary<int, byte[]> ReadFieldMarshals(string path)
        {
            var result = new Dictionary<int, byte[]>();
            byte[] pe = File.ReadAllBytes(path);
            int peHeader = BitConverter.ToInt32(pe, 0x3C);
            int sections = BitConverter.ToUInt16(pe, peHeader + 6);
            int optionalSize = BitConverter.ToUInt16(pe, peHeader + 20);
            int optional = peHeader + 24;
            bool pe32Plus = BitConverter.ToUInt16(pe, optional) == 0x20B;
            int cliDirectory = optional + (pe32Plus ? 112 : 96) + 14 * 8;
            int sectionTable = optional + optionalSize;
            Func<int, int> rvaToOffset = rva =>
            {
                for (int i = 0; i < sections; i++)
                {
                    int s = sectionTable + i * 40;
                    int va = BitConverter.ToInt32(pe, s + 12);
                    int size = Math.Max(BitConverter.ToInt32(pe, s + 8), BitConverter.ToInt32(pe, s + 16));
                    if (rva >= va && rva < va + size)
                    {
                        return rva - va + BitConverter.ToInt32(pe, s + 20);
                    }
                }
                throw new BadImageFormatException("RVA outside the sections");
            };
            int cli = rvaToOffset(BitConverter.ToInt32(pe, cliDirectory));
            int root = rvaToOffset(BitConverter.ToInt32(pe, cli + 8));
            int versionLength = BitConverter.ToInt32(pe, root + 12);
            int p = root + 16 + versionLength + 2;
            int streams = BitConverter.ToUInt16(pe, p);
            p += 2;
            int tables = -1, blobs = -1;
            for (int i = 0; i < streams; i++)
            {
                int offset = BitConverter.ToInt32(pe, p);
                p += 8;
                int nameStart = p;
                while (pe[p] != 0)
                {
                    p++;
                }
                string name = System.Text.Encoding.ASCII.GetString(pe, nameStart, p - nameStart);
                p = nameStart + ((p - nameStart + 4) & ~3);
                if (name == "#~" || name == "#-")
                {
                    tables = root + offset;
                }
                else if (name == "#Blob")
                {
                    blobs = root + offset;
                }
            }
            if (tables < 0 || blobs < 0)
            {
                return result;
            }

            byte heapSizes = pe[tables + 6];
            ulong valid = BitConverter.ToUInt64(pe, tables + 8);
            var rowCounts = new int[64];
            p = tables + 24;
            for (int t = 0; t < 64; t++)
            {
                if ((valid & (1UL << t)) != 0)
                {
                    rowCounts[t] = BitConverter.ToInt32(pe, p);
                    p += 4;
                }
            }
            if (rowCounts[0x0D] == 0)
            {
                return result;
            }
            int str = (heapSizes & 1) != 0 ? 4 : 2;
            int guid = (heapSizes & 2) != 0 ? 4 : 2;
            int blob = (heapSizes & 4) != 0 ? 4 : 2;
            Func<int, int> index = t => rowCounts[t] < 0x10000 ? 2 : 4;
            Func<int, int[], int> coded = (bits, ts) =>
            {
                int max = 0;
                foreach (int t in ts)
                {
                    max = Math.Max(max, rowCounts[t]);
                }
                return max < (1 << (16 - bits)) ? 2 : 4;
            };
            int typeDefOrRef = coded(2, new[] { 0x02, 0x01, 0x1B });
            int resolutionScope = coded(2, new[] { 0x00, 0x1A, 0x23, 0x01 });
            int memberRefParent = coded(3, new[] { 0x02, 0x01, 0x1A, 0x06, 0x1B });
            int hasConstant = coded(2, new[] { 0x04, 0x08, 0x17 });
            int hasCustomAttribute = coded(5, new[] { 0x06, 0x04, 0x01, 0x02, 0x08, 0x09, 0x0A, 0x00, 0x0E, 0x17, 0x14, 0x11, 0x1A, 0x1B, 0x20, 0x23, 0x26, 0x27, 0x28, 0x2A, 0x2C, 0x2B });
            int customAttributeType = coded(3, new[] { 0x06, 0x0A });
            int hasFieldMarshal = coded(1, new[] { 0x04, 0x08 });

            var rowSizes = new int[0x0D];
            rowSizes[0x00] = 2 + str + 3 * guid;
            rowSizes[0x01] = resolutionScope + 2 * str;
            rowSizes[0x02] = 4 + 2 * str + typeDefOrRef + index(0x04) + index(0x06);
            rowSizes[0x03] = index(0x04);
            rowSizes[0x04] = 2 + str + blob;
            rowSizes[0x05] = index(0x06);
            rowSizes[0x06] = 8 + str + blob + index(0x08);
            rowSizes[0x07] = index(0x08);
            rowSizes[0x08] = 4 + str;
            rowSizes[0x09] = index(0x02) + typeDefOrRef;
            rowSizes[0x0A] = memberRefParent + str + blob;
            rowSizes[0x0B] = 2 + hasConstant + blob;
            rowSizes[0x0C] = hasCustomAttribute + customAttributeType + blob;
            for (int t = 0; t < 0x0D; t++)
            {
                p += rowSizes[t] * rowCounts[t];
            }
            Func<int, int, int> read = (at, size) => size == 2 ? BitConverter.ToUInt16(pe, at) : BitConverter.ToInt32(pe, at);
            for (int r = 0; r < rowCounts[0x0D]; r++)
            {
                int parent = read(p, hasFieldMarshal);
                int blobIndex = read(p + hasFieldMarshal, blob);
                p += hasFieldMarshal + blob;
                if ((parent & 1) != 0)
                {
                    continue; // a parameter, not a field
                }
                int at = blobs + blobIndex;
                uint length = ReadCompressed(pe, ref at);
                var nativeType = new byte[length];
                Array.Copy(pe, at, nativeType, 0, (int)length);
                result[parent >> 1] = nativeType;
            }
            return result;
        }
    }
}
