/*
 * Turns an embedded resource stream into a byte array. After three skipped bytes, a flag byte,
 * stored inverted, chooses DES decryption and Deflate decompression, applied in that order.
 * Decryption fills one static buffer, and decompression reads from it into a second.
 * ReadResourceLocked runs the decode under syncRoot so callers do not interleave writes to these
 * shared buffers. With neither flag set, the rest of the stream is returned as it is.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;

namespace EmbeddedResources
{
	/// <summary>
	/// Unpacks an embedded resource that may be encrypted and compressed.
	/// </summary>
	internal class ResourceDecoder
	{
		/// <summary>
		/// Guards the two static buffers below, which every decode reuses by resetting their
		/// position to zero.
		/// </summary>
		private static readonly object syncRoot = new object();
		private static readonly MemoryStream decryptedBuffer = new MemoryStream(0);
		private static readonly MemoryStream inflatedBuffer = new MemoryStream(0);

		// Returns the eight bytes of the assembly's public key token, or null when it has none.
		private static byte[] GetPublicKeyToken(Assembly assembly)
		{
			try
			{
				string fullName = assembly.FullName;
				int start = fullName.IndexOf("PublicKeyToken=");
				if (start < 0)
				{
					start = fullName.IndexOf("publickeytoken=");
				}
				if (start < 0)
				{
					return null;
				}

				// The lowercase spelling has the same length, so this offset fits either match.
				start += "PublicKeyToken=".Length;
				// A token written as "null" means the assembly is unsigned.
				if (fullName[start] == 'n' || fullName[start] == 'N')
				{
					return null;
				}

				// The 16 hex digits become a long. On a little-endian machine the reverse puts the
				// bytes in written order, so "0123456789abcdef" yields 01 23 45 67 89 ab cd ef.
				long token = long.Parse(fullName.Substring(start, 16), NumberStyles.HexNumber);
				byte[] tokenBytes = BitConverter.GetBytes(token);
				Array.Reverse(tokenBytes);
				return tokenBytes;
			}
			catch
			{
			}
			return null;
		}

		internal static byte[] ReadResourceLocked(Stream stream)
		{
			lock (syncRoot)
			{
				return DecodeResource(97L, stream);
			}
		}

		/// <summary>
		/// If taking the lock raises HostProtectionException, the resource is decoded without the
		/// lock.
		/// </summary>
		internal static byte[] ReadResourceSafely(long seed, Stream stream)
		{
			try
			{
				return ReadResourceLocked(stream);
			}
			catch (HostProtectionException)
			{
				return DecodeResource(97L, stream);
			}
		}

		internal static byte[] DecodeResource(long seed, Stream stream)
		{
			Stream source = stream;
			MemoryStream result = null;

			// Skip the three header bytes that precede the flags.
			for (int i = 1; i < 4; i++)
			{
				stream.ReadByte();
			}

			ushort flags = (ushort)stream.ReadByte();
			// The byte is stored inverted. For example, 0xF5 inverts to low bits 0x0A, which sets
			// flags 2 and 8. At end of stream, ReadByte gives -1, which inverts to zero, so no
			// flag is set.
			flags = (ushort)~flags;

			if ((flags & 2) != 0)
			{
				DESCryptoServiceProvider des = new DESCryptoServiceProvider();

				byte[] iv = new byte[8];
				stream.Read(iv, 0, 8);
				des.IV = iv;

				byte[] key = new byte[8];
				stream.Read(key, 0, 8);

				bool keyIsEmpty = true;
				foreach (byte value in key)
				{
					if (value != 0)
					{
						keyIsEmpty = false;
						break;
					}
				}
				if (keyIsEmpty)
				{
					key = GetPublicKeyToken(Assembly.GetExecutingAssembly());
				}
				des.Key = key;

				decryptedBuffer.Position = 0L;

				ICryptoTransform decryptor = des.CreateDecryptor();
				int blockSize = decryptor.InputBlockSize;
				byte[] outputBlock = new byte[decryptor.OutputBlockSize];
				byte[] inputBlock = new byte[blockSize];

				int position = (int)stream.Position;
				// Whole blocks go through TransformBlock while more than one block remains. The
				// last block is left for TransformFinalBlock, which strips the padding.
				while (position + blockSize < stream.Length)
				{
					stream.Read(inputBlock, 0, blockSize);
					int written = decryptor.TransformBlock(inputBlock, 0, blockSize, outputBlock, 0);
					decryptedBuffer.Write(outputBlock, 0, written);
					position += blockSize;
				}

				int remaining = (int)(stream.Length - position);
				stream.Read(inputBlock, 0, remaining);
				byte[] finalBlock = decryptor.TransformFinalBlock(inputBlock, 0, remaining);
				decryptedBuffer.Write(finalBlock, 0, finalBlock.Length);

				// Decompression must read the decrypted bytes, not the original stream.
				source = decryptedBuffer;
				source.Position = 0L;
				result = decryptedBuffer;
			}

			if ((flags & 8) != 0)
			{
				inflatedBuffer.Position = 0L;

				DeflateStream inflater = new DeflateStream(source, CompressionMode.Decompress);
				byte[] chunk = new byte[1000];
				int read;
				do
				{
					read = inflater.Read(chunk, 0, chunk.Length);
					if (read > 0)
					{
						inflatedBuffer.Write(chunk, 0, read);
					}
				}
				while (read >= chunk.Length);

				result = inflatedBuffer;
			}

			// Result stays null only when neither flag was set.
			if (result != null)
			{
				return result.ToArray();
			}

			byte[] raw = new byte[stream.Length - stream.Position];
			stream.Read(raw, 0, raw.Length);
			return raw;
		}
	}
}
