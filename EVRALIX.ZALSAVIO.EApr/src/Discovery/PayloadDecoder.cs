using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Reflection;

namespace Discovery
{
	/// <summary>
	/// Reads back content that was stored with optional encryption and compression.
	/// </summary>
	class PayloadDecoder {

		/// <summary>
		/// Guards the two static buffers, which every encrypted or compressed decode overwrites.
		/// </summary>
		private readonly static object _syncRoot;
		/// <summary>
        /// memory stream for decrypted (still compressed) content
		/// </summary>
		private readonly static MemoryStream _compressedBuffer;
		/// <summary>
        /// memory stream for decompressed content
        /// </summary>
		private readonly static MemoryStream _decompressedBuffer;

		static PayloadDecoder() {
			_compressedBuffer = new MemoryStream(0);
			_decompressedBuffer = new MemoryStream(0);
			_syncRoot = new object();
		}

		/// <summary>
		/// returns the simple name of the given assembly
		/// </summary>
		private static string CustomName(Assembly execAsm) {

			string name = execAsm.FullName;
			int asmNamePos = name.IndexOf(',');

			if(asmNamePos >= 0) {
				name = name.Substring(0, asmNamePos);
			}

			return name;
		}

		/// <summary>
		/// parses the strong name from executing code (application assembly) by PublicKeyToken
		/// </summary>
		private static byte[] StrongName(Assembly execAsm) {
			// strong key may be null if the executing assembly isn't strong named
			try {
				string tempName = execAsm.FullName;
				// The marker is 15 characters long, so skipping 15 lands on the first hex digit.
				// Token "0123456789abcdef" parses to a long, and reversing its bytes gives 01 23
				// 45 ... ef in written order.
				int tokenPos = tempName.IndexOf("PublicKeyToken=");
				if (tokenPos < 0) {
					tokenPos = tempName.IndexOf("publickeytoken=");
				}
				// return a null value when the PublicKeyToken cannot be parsed
				if (tokenPos < 0) {
					return null;
				}
				// find the beginning of the token
				tokenPos += 15;
				// PublicKeyToken=null 
				if (tempName[tokenPos] == 'n' || tempName[tokenPos] == 'N') {
					return null;
				}
				// get the 16 character long substring for the token
				string keyString = tempName.Substring(tokenPos, 16);
				// parse the string for the token value
				long keyLong = long.Parse(keyString, System.Globalization.NumberStyles.HexNumber);
				// convert long value to a byte array of length 8
				byte[] keyByta = BitConverter.GetBytes(keyLong);
				// reverse the byte array
				Array.Reverse(keyByta);
				// return the strong key byte array
				return keyByta;
			}catch{
			}
			// Fewer than 16 characters after the marker, or non-hex digits, also end here with
			// null.
			return null;
		}

		/// <summary>
		/// decodes the stream content while holding the shared buffer lock
		/// </summary>
		internal static byte[] DecodeLocked(Stream strm) {
			byte[] uncompressedbuf;

			lock (_syncRoot) {
					uncompressedbuf = DecodePayload(97L, strm);
			}
			return uncompressedbuf;
		}

		/// <summary>
		/// decodes the stream content, falling back to an unlocked decode when locking is not permitted by the host
		/// </summary>
		internal static byte[] DecodeWithFallback(long reserved, Stream strm) {

			try {
				return DecodeLocked(strm);
			} catch (System.Security.HostProtectionException) {
				return DecodePayload(97L, strm);
			} 

		}

		/// <summary>
		/// must provide a readable seekable stream.
		/// </summary>
		internal static byte[] DecodePayload(long reserved, Stream strm) {
			// Layout: three skipped header bytes, one inverted flag byte, then the payload. If
			// neither flag is set, the rest of strm is returned unchanged.
			Stream uncompressedMemoryStream = strm;
			MemoryStream readBuffer = null;
			// skip over the header check sum information
			for (int i = 1; i < 4; i++) {
				int anyHeaderByteCS = strm.ReadByte();
			}
			// the flag byte is stored inverted
			ushort flagByteCS = (ushort)strm.ReadByte();
			// ReadByte returns -1 at end of stream, so the cast gives 0xFFFF and inverting it
			// leaves no flags set. A stored 0xF5 inverts to 0x0A, which sets both bit 2
			// (encrypted) and bit 8 (deflated).
			flagByteCS = (ushort)~flagByteCS;
			// recall content format indicators 
			if ((flagByteCS & 2) != 0) {
				// encryption and decryption methods by symmetric class
				DESCryptoServiceProvider des = new DESCryptoServiceProvider();

				// prep the initial vector and des key
				byte[] iv = new byte[8];
				int numBytes = strm.Read(iv, 0, 8);
				des.IV = iv;
				byte[] key = new byte[8];
				strm.Read(key, 0, 8);
				// look for zero key
				bool nokey = true;
				foreach (byte b in key) {
					if (b != 0) {
						nokey = false;
						break;
					}
				}
				// use strong name key if no key is specified
				if (nokey) {
					// An all-zero stored key means the key comes from the executing assembly's
					// public key token.
					key = StrongName(Assembly.GetExecutingAssembly());
				}
				// setup DES key(s)
				des.Key = key;
				// set the stream position to the beginning of the stream just in case GetBuffer() wasn't the first method called
				_compressedBuffer.Position = 0;
				// Discards the previous call's content.
				_compressedBuffer.SetLength(0);
				// decrypt file contents
				int numBytesRead;
				using (ICryptoTransform ic = des.CreateDecryptor()) {
					int blockSize = ic.InputBlockSize;
					int outputBlockSize = ic.OutputBlockSize;
					byte[] outbuf = new byte[ic.OutputBlockSize];
					byte[] inbuf = new byte[ic.InputBlockSize];
					int ii;
					// The condition holds back the last block, even when the remainder is exactly
					// one block, for TransformFinalBlock to unpad. From position 20 with length
					// 44, two blocks are looped and bytes 36..43 are final.
					for (ii = (int)strm.Position; ii + blockSize < strm.Length; ii += blockSize) {
						int inbytes = strm.Read(inbuf, 0, blockSize);
						int noBytes = ic.TransformBlock(inbuf, 0, blockSize, outbuf, 0);
						// Write TransformBlock output contents to Output memory stream buffer
						_compressedBuffer.Write(outbuf, 0, noBytes);
					}
					// Filter (WRAP) final block (may be padded) prior to output. 
					numBytesRead = strm.Read(inbuf, 0, (int)(strm.Length - ii));
					byte[] outfinalbuf = ic.TransformFinalBlock(inbuf, 0, (int)(strm.Length - ii));
					// Write TransformFinalBlock output contents to Output memory stream buffer
					_compressedBuffer.Write(outfinalbuf, 0, outfinalbuf.Length);
				}
				// input stream accepts data needing decompression
				uncompressedMemoryStream = _compressedBuffer;
				// DeflateStream must start reading at the beginning of the decrypted data.
				uncompressedMemoryStream.Position = 0;
				readBuffer = _compressedBuffer;
			}
			// recall content format indicators 
			if ((flagByteCS & 8) != 0) {
				// set the stream position to the beginning of the stream just in case GetBuffer() wasn't the first method called
				_decompressedBuffer.Position = 0;
				_decompressedBuffer.SetLength(0);

				// use a 1k chunk buffer to contain the uncompressed data
				DeflateStream zs = new DeflateStream(uncompressedMemoryStream, CompressionMode.Decompress);
				int buflen = 1000;
				byte[] buffer = new byte[buflen];
				// read compressed data from input stream into buffer
				int hasRead;
				do {
					hasRead = zs.Read(buffer, 0, buflen);
					if (hasRead > 0) {
						// accumulate data buffer chunks in the output memory stream buffer
						_decompressedBuffer.Write(buffer, 0, hasRead);
					}
				} while (hasRead >= buflen);
				readBuffer = _decompressedBuffer;
			}
			if (readBuffer != null) {
				// ToArray copies the data, so the next call's reuse of the buffer cannot change
				// this result.
				return readBuffer.ToArray();
			} else {
				byte[] buffer = new byte[strm.Length - strm.Position];
				int noBytesRead = strm.Read(buffer, 0, buffer.Length);
				return buffer;
			}
		}
	}

}
