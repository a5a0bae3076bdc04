/*
 * Turns a resource stream that starts with a short header into its payload bytes, decrypting it
 * with DES and/or inflating it with Deflate as the header's flag bits say. Decode holds a static
 * lock around DecodeCore, because DecodeCore writes into two static MemoryStreams that every call
 * shares. DecodeSafe calls Decode and, if that throws HostProtectionException, calls DecodeCore
 * directly. The header is three skipped bytes and one flag byte, then, for DES, an 8-byte IV and
 * an 8-byte key. Decryption, if flagged, runs first, and inflation then reads its output.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Obfuscation {
    internal class ResourceDecryptor {
        /// <summary>
        /// Lock object for Decode; the static constructor assigns it.
        /// </summary>
        static readonly object SyncRoot = null;

        /// <summary>
        /// Creates the two shared buffers empty, so the null checks in DecodeCore find them already
        /// set.
        /// </summary>
        static ResourceDecryptor() {
            ResourceDecryptor.DecryptBuffer = null;
            ResourceDecryptor.InflateBuffer = null;
            ResourceDecryptor.DecryptBufferCapacity = Int32.MaxValue;
            ResourceDecryptor.InflateBufferCapacity = Int32.MinValue;
            ResourceDecryptor.DecryptBuffer = new MemoryStream(0);
            ResourceDecryptor.InflateBuffer = new MemoryStream(0);
            ResourceDecryptor.SyncRoot = new object();
        }

        public ResourceDecryptor() {
        }

        private static string GetAssemblyShortName(Assembly assembly) {
            string fullName = assembly.FullName;
            int index = fullName.IndexOf(',');
            if (index >= 0) {
                fullName = fullName.Substring(0, index);
            }

            return fullName;
        }

        /// <summary>
        /// Reads the 16 hex digits after "PublicKeyToken=" as bytes in text order, so
        /// "0123456789abcdef" gives 01 23 45 67 89 AB CD EF. It returns null when the name has no
        /// token, when the token is "null", or when parsing throws.
        /// </summary>
        private static byte[] GetPublicKeyToken(Assembly assembly) {
            try {
                string fullName = assembly.FullName;
                int index = fullName.IndexOf("PublicKeyToken=");
                if (index < 0) {
                    // If it's not the same case, try another
                    index = fullName.IndexOf("publickeytoken=");
                }

                if (index < 0) {
                    return null;
                }

                // 15 is the length of "PublicKeyToken=", so index now points at the token's first
                // character.
                index += 15;
                if (fullName[index] == 'n' || fullName[index] == 'N') {
                    return null;
                }

                string tokenText = fullName.Substring(index, 16);
                long tokenValue = Int64.Parse(tokenText, NumberStyles.HexNumber);
                byte[] tokenBytes = System.BitConverter.GetBytes(tokenValue);
                // On a little-endian machine GetBytes puts the lowest byte first, so the reversal
                // restores the digits' order.
                Array.Reverse(tokenBytes);
                return tokenBytes;
            } catch {
            }

            return null;
        }

        static readonly int DecryptBufferCapacity;

        static readonly int InflateBufferCapacity;
        static readonly MemoryStream DecryptBuffer;
        static readonly MemoryStream InflateBuffer;
        internal static byte[] Decode(Stream stream) {
            lock (ResourceDecryptor.SyncRoot) {              
                return ResourceDecryptor.DecodeCore(97, stream);
            }
        }

        internal static byte[] DecodeSafe(long marker, Stream stream) {

            try {
                return ResourceDecryptor.Decode(stream);
            }
            catch (System.Security.HostProtectionException) {
                return ResourceDecryptor.DecodeCore(0x61L, stream);
            }

        }

        internal static byte[] DecodeCore(long marker, Stream stream) {
            Stream source = stream;
            MemoryStream result = null;

            // Three passes, so the three header bytes before the flag byte are dropped.
            for (int index = 1; index < 4; index++) {
                int skipped = stream.ReadByte();
            }

            ushort flags = (ushort)stream.ReadByte();
            // The flag byte is stored inverted. Stored 0xF5 becomes 0xFF0A, which sets both 0x02
            // and 0x08. If the stream is already at its end, ReadByte gives -1, which inverts to
            // 0, so no branch runs and an empty array is returned.
            flags = (ushort)~flags;
            if ((flags & 0x02) != 0) {
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                byte[] iv = new byte[8];
                // With DES the header is 20 bytes in total, so the ciphertext starts at position
                // 20.
                int ivRead = stream.Read(iv, 0, 8);
                des.IV = iv;
                byte[] key = new byte[8];
                int keyRead = stream.Read(key, 0, 8);
                bool keyIsEmpty = true;
                foreach (byte keyByte in key) {
                    if (keyByte != 0) {
                        keyIsEmpty = false;
                        break;
                    }
                }

                if (keyIsEmpty) {
                    // An all-zero key means the public key token
                    // of the executing assembly is used as the key
                    key = GetPublicKeyToken(Assembly.GetExecutingAssembly());
                }

                des.Key = key;
                if (ResourceDecryptor.DecryptBuffer == null) {
                    if (ResourceDecryptor.DecryptBufferCapacity == Int32.MaxValue) {
                        ResourceDecryptor.DecryptBuffer.Capacity = (int)stream.Length;
                    } else {
                        ResourceDecryptor.DecryptBuffer.Capacity = ResourceDecryptor.DecryptBufferCapacity;
                    }
                }

                // The buffer is rewound so that this call's output is written from its start.
                ResourceDecryptor.DecryptBuffer.Position = 0;
                using (ICryptoTransform decryptor = des.CreateDecryptor()) {
                    int inputBlockSize = decryptor.InputBlockSize;
                    int outputBlockSize = decryptor.OutputBlockSize;
                    byte[] outputBlock = new byte[decryptor.OutputBlockSize];
                    byte[] inputBlock = new byte[decryptor.InputBlockSize];
                    int position = (int)stream.Position;
                    // Whole 8-byte blocks are decrypted here only while more than one block
                    // remains, so the last 1 to 8 bytes always reach TransformFinalBlock, which
                    // removes the padding. With Length 44 from position 20, blocks start at 20 and
                    // 28, and the final block is bytes 36 to 43.
                    while (position + inputBlockSize < stream.Length) {
                        int bytesRead = stream.Read(inputBlock, 0, inputBlockSize);
                        int bytesWritten = decryptor.TransformBlock(inputBlock, 0, inputBlockSize, outputBlock, 0);
                        ResourceDecryptor.DecryptBuffer.Write(outputBlock, 0, bytesWritten);
                        position += inputBlockSize;
                    }

                    stream.Read(inputBlock, 0, (int)(stream.Length - position));
                    byte[] finalBlock = decryptor.TransformFinalBlock(inputBlock, 0, (int)(stream.Length - position));
                    ResourceDecryptor.DecryptBuffer.Write(finalBlock, 0, finalBlock.Length);
                }

                // The decrypted buffer is rewound so that the inflate step below reads it from its
                // start.
                source = ResourceDecryptor.DecryptBuffer;
                source.Position = 0L;
                result = ResourceDecryptor.DecryptBuffer;
            }
            // Inflates whatever source now holds: the decrypted buffer, or the input stream just
            // past the flag byte when DES was not flagged.
            if ((flags & 0x08) != 0) {
                if (ResourceDecryptor.InflateBuffer == null) {
                    if (ResourceDecryptor.InflateBufferCapacity == Int32.MinValue) {
                        ResourceDecryptor.InflateBuffer.Capacity = (int)source.Length * 2;
                    } else {
                        ResourceDecryptor.InflateBuffer.Capacity = ResourceDecryptor.InflateBufferCapacity;
                    }
                }

                ResourceDecryptor.InflateBuffer.Position = 0;
                DeflateStream inflater = new DeflateStream(source, CompressionMode.Decompress);
                int chunkSize = 1000;
                byte[] chunk = new byte[chunkSize];
                int bytesInflated;
                // Reads 1000-byte chunks and stops after the first read that returns fewer bytes.
                do {
                    bytesInflated = inflater.Read(chunk, 0, chunkSize);
                    if (bytesInflated > 0) {
                        ResourceDecryptor.InflateBuffer.Write(chunk, 0, bytesInflated);
                    }
                } while (bytesInflated >= chunkSize);
                result = ResourceDecryptor.InflateBuffer;
            }
            // result is null only when neither flag bit was set, and then the stream's remaining
            // bytes are returned unchanged.
            if (result != null) {
                return result.ToArray();
            } else {
                byte[] remaining = new byte[stream.Length - stream.Position];
                stream.Read(remaining, 0, remaining.Length);
                return remaining;
            }
        }
        static readonly byte Marker;
    }
}
