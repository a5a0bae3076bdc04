using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace EmbeddedResources
{
	/// <summary>
	/// Provides the program's text, which is kept in an embedded resource as a table of length-prefixed strings.
	/// </summary>
	internal class StringTable
	{
		/// <summary>
		/// Filled once by the static constructor; null when the resource is missing, and ReadString
		/// then returns the offset as text. A short resource fails on first use.
		/// </summary>
		internal static readonly byte[] StringData;

		static StringTable()
		{
			if (StringData == null)
			{
				// The resource name is stored in Base64 form.
				string encodedName = "UG9uZW1haC5MaWNlbnNlJA==";
				byte[] nameBytes = Convert.FromBase64String(encodedName);
				string resourceName = Encoding.UTF8.GetString(nameBytes, 0, nameBytes.Length);

				Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
				if (resource != null)
				{
					StringData = ResourceDecoder.ReadResourceSafely(97L, resource);
				}
			}
		}

		/// <summary>
		/// Reads the string that starts at the given offset of the table.
		/// </summary>
		/// <param name="offset">The position of the string's length prefix.</param>
		/// <returns>The interned string, or an empty string when the stored length is zero.</returns>
		internal static string ReadString(int offset)
		{
			byte[] data = StringData;
			if (data == null)
			{
				// The table is not shipped: the offset itself stands in for the hidden text.
				return offset.ToString();
			}
			byte lead = data[offset];
			int length;

			// The top two bits of the lead byte select the prefix size: 0x05 gives length 5 with a
			// one-byte prefix, and 0x81 0x02 gives (0x01 << 8) | 0x02 = 258 with a two-byte
			// prefix.
			if ((lead & 0x80) == 0)
			{
				// One byte length.
				length = lead;
				offset += 1;
			}
			else if ((lead & 0x40) == 0)
			{
				// Two byte length.
				length = ((lead & 0x7F) << 8) | data[offset + 1];
				offset += 2;
			}
			else
			{
				// Four byte length.
				length = ((lead & 0x3F) << 24)
					| (data[offset + 1] << 16)
					| (data[offset + 2] << 8)
					| data[offset + 3];
				offset += 4;
			}

			if (length < 1)
			{
				return string.Empty;
			}

			// The length counts bytes of UTF-16 text, not characters, so a length of 10 yields
			// five characters.
			return string.Intern(Encoding.Unicode.GetString(data, offset, length));
		}
	}
}
