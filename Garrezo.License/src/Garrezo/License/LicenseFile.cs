/*
 * Loads an encrypted license blob from a binary value under HKEY_LOCAL_MACHINE and decrypts it
 * with RC2, using a key derived from the static RegKeyName. It then answers license checks by
 * reading fixed byte offsets of the decrypted buffer. SetEncryptedLicense must run first, either
 * directly or through ReadLicenseFromSystem, because every property and check reads
 * decryptedLicense. Before that they throw. The offsets are: version at 0, expiry day, month and
 * year at 4, 5 and 6, serial count at 8, P3Version text at 16, AlgorithmOptions at 32, option
 * masks at 40, a check value at 76, algorithm count at 80, serials from 88, and 80-byte algorithm
 * records from 92.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using EmbeddedResources;
using Microsoft.Win32;

namespace Garrezo.License
{
	public class LicenseFile
	{
		public static string RegKeyDirectory
		{
			get
			{
				return LicenseFile.regKeyDirectory;
			}
			set
			{
				LicenseFile.regKeyDirectory = value;
			}
		}

		/// <summary>
		/// This static value also feeds the decryption password, so changing it stops blobs made
		/// under the old value from decrypting.
		/// </summary>
		public static string RegKeyName
		{
			get
			{
				return LicenseFile.regKeyName;
			}
			set
			{
				LicenseFile.regKeyName = value;
			}
		}

		public static byte[] DecryptLicense(byte[] encrypted)
		{
			string text = "";
			// The password is every third character of regKeyName starting at index 2, Length / 3
			// characters in all. A 10-character name gives the characters at indexes 2, 5 and 8.
			while (text.Length < LicenseFile.regKeyName.Length / 3)
			{
				text += LicenseFile.regKeyName[text.Length * 3 + 2].ToString();
			}
			PasswordDeriveBytes passwordDeriveBytes = new PasswordDeriveBytes(text, new byte[11]);
			// Produces a 40-bit RC2 key. Decryption only works if the password, salt, sizes and IV
			// match those used when the blob was encrypted.
			byte[] array = passwordDeriveBytes.CryptDeriveKey(StringTable.ReadString(203), StringTable.ReadString(210), 40, new byte[8]);
			ICryptoTransform cryptoTransform = new RC2CryptoServiceProvider
			{
				Key = array,
				IV = new byte[8],
				UseSalt = true
			}.CreateDecryptor();
			// Decrypts the whole buffer in one call. A wrong key or corrupt input can raise
			// CryptographicException from the padding check.
			return cryptoTransform.TransformFinalBlock(encrypted, 0, encrypted.Length);
		}

		private string ReadAsciiString(int offset, int length)
		{
			string @string = Encoding.ASCII.GetString(this.decryptedLicense, offset, length);
			// Fields are fixed-width and padded with NUL. Text is cut at the first NUL, so bytes
			// "1.2\0\0" give "1.2". A field with no NUL is returned at full width.
			int num = @string.IndexOf('\0');
			if (num != -1)
			{
				return @string.Substring(0, num);
			}
			return @string;
		}

		public void SetEncryptedLicense(byte[] license)
		{
			// Clearing first means IsLicenseLoaded reports false if decryption throws.
			// encryptedLicense still holds the new bytes in that case.
			this.decryptedLicense = null;
			this.encryptedLicense = license;
			this.decryptedLicense = LicenseFile.DecryptLicense(license);
			uint num = BitConverter.ToUInt32(this.decryptedLicense, 76);
			// On a mismatch, bytes 44 to 79 are zeroed, covering option masks 1 to 9; mask 9
			// occupies the same four bytes as the check value. IsOptionEnabled then returns false
			// for options 32 and above, while mask 0 and the other fields are kept.
			if (num != LicenseFile.LicenseMagic)
			{
				Array.Clear(this.decryptedLicense, 44, 36);
			}
			// This check runs after the decrypted buffer is stored, so after the exception the
			// license still counts as loaded.
			if (this.Version > 1)
			{
				throw new Exception(StringTable.ReadString(217) + this.Version.ToString() + StringTable.ReadString(306));
			}
		}

		public int Version
		{
			get
			{
				return BitConverter.ToInt32(this.decryptedLicense, 0);
			}
		}

		public string P3Version
		{
			get
			{
				return this.ReadAsciiString(16, 10);
			}
		}

		public long AlgorithmOptions
		{
			get
			{
				return BitConverter.ToInt64(this.decryptedLicense, 32);
			}
		}

		public ReadOnlyCollection<AlgorithmInformation> AlgorithmInfo
		{
			get
			{
				int num = BitConverter.ToInt32(this.decryptedLicense, 80);
				AlgorithmInformation[] array = new AlgorithmInformation[num];
				for (int i = 0; i < num; i++)
				{
					array[i].Name = this.ReadAsciiString(i * 80 + 92, 20);
					array[i].Version = this.ReadAsciiString(i * 80 + 112, 10);
					array[i].Description = this.ReadAsciiString(i * 80 + 122, 50);
				}
				return new ReadOnlyCollection<AlgorithmInformation>(array);
			}
		}

		public ReadOnlyCollection<int> SerialNumbers
		{
			get
			{
				int num = BitConverter.ToInt32(this.decryptedLicense, 8);
				int[] array = new int[num];
				for (int i = 0; i < num; i++)
				{
					array[i] = BitConverter.ToInt32(this.decryptedLicense, 88 + i * 4);
				}
				return new ReadOnlyCollection<int>(array);
			}
		}

		public DateTime ExpirationDate
		{
			get
			{
				int num = (int)BitConverter.ToInt16(this.decryptedLicense, 6);
				int num2 = (int)this.decryptedLicense[5];
				int i = (int)this.decryptedLicense[4];
				// Year 0 yields DateTime ticks 0, which IsDateWithinLicense treats as earlier than
				// any later date.
				if (num == 0)
				{
					return new DateTime(0L);
				}
				num2 = Math.Max(num2, 1);
				num2 = Math.Min(num2, 12);
				i = Math.Max(i, 1);
				// Parsing uses the current culture. Each failed parse lowers the day by one, so
				// day 31 in a 30-day month falls to the first day that parses. If no day parses,
				// the result is ticks 0.
				while (i > 0)
				{
					DateTime result;
					if (DateTime.TryParse(string.Format(StringTable.ReadString(309), num, num2, i), out result))
					{
						return result;
					}
					i--;
				}
				return new DateTime(0L);
			}
		}

		internal ReadOnlyCollection<int> OptionMasks
		{
			get
			{
				int[] array = new int[10];
				for (int i = 0; i < 10; i++)
				{
					// Reads ten 32-bit masks from offsets 40 to 79, rebuilt on every access.
					array[i] = BitConverter.ToInt32(this.decryptedLicense, 40 + i * 4);
				}
				return new ReadOnlyCollection<int>(array);
			}
		}

		public ReadOnlyCollection<int> TestFixture_OptionMasks
		{
			get
			{
				return this.OptionMasks;
			}
		}

		public bool IsOptionEnabled(LicenseOption opt)
		{
			// Option 37 tests mask 37 / 32 = 1 at bit 37 % 32 = 5, a value of 32. Values outside 0
			// to 319 throw from the collection indexer.
			int index = (int)opt / 32;
			int num = (int)opt % 32;
			int num2 = 1 << num;
			return (this.OptionMasks[index] & num2) == num2;
		}

		public static string GetOptionName(LicenseOption opt)
		{
			// Looks up one of 45 entries by option value. Indexes 4 and 15, and also 31 and 32,
			// read the same string-table entry, so each pair returns the same name.
			return LicenseFile.optionNames[(int)opt];
		}

		public bool ReadLicenseFromSystem()
		{
			this.decryptedLicense = null;
			// Opens the subkey read-only. A missing subkey or value returns false, and a value
			// that is not binary throws InvalidCastException at the cast.
			RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(LicenseFile.regKeyDirectory);
			if (registryKey == null)
			{
				return false;
			}
			byte[] array = (byte[])registryKey.GetValue(StringTable.ReadString(332));
			if (array == null)
			{
				return false;
			}
			this.SetEncryptedLicense(array);
			return true;
		}

		public bool DoesLicenseMatchSystemKey()
		{
			LicenseKey licenseKey = new LicenseKey();
			int num = licenseKey.ReadKeyNumber();
			// Only the first serial is compared. With zero serials the indexer throws
			// ArgumentOutOfRangeException.
			return this.SerialNumbers[0] == num;
		}

		public bool IsLicenseLoaded
		{
			get
			{
				return this.decryptedLicense != null;
			}
		}

		public void WriteLicenseToSystem()
		{
			// CreateSubKey opens or creates the subkey. It stores the bytes last given to
			// SetEncryptedLicense under the value name that ReadLicenseFromSystem reads.
			using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(LicenseFile.regKeyDirectory))
			{
				if (registryKey != null)
				{
					registryKey.SetValue(StringTable.ReadString(332), this.encryptedLicense);
					registryKey.Close();
				}
			}
		}

		public bool IsSerialNumberInLicense(int serialNum)
		{
			foreach (int num in this.SerialNumbers)
			{
				if (num == serialNum)
				{
					return true;
				}
			}
			return false;
		}

		public bool IsDateWithinLicense(string date)
		{
			// An empty string counts as within the license; any other string is parsed with the
			// invariant culture.
			return date.Length == 0 || this.IsDateWithinLicense(DateTime.Parse(date, CultureInfo.InvariantCulture));
		}

		public bool IsDateWithinLicense(DateTime date)
		{
			// The comparison is inclusive, so a date equal to the expiration passes.
			return this.ExpirationDate >= date;
		}

		private static float ParseFloat(string str)
		{
			int i;
			// Keeps the leading run of digits and dots. "2.5b" gives 2.5, while "abc" (empty) and
			// "1.2.3" fail to parse and give 0.
			for (i = 0; i < str.Length; i++)
			{
				if (str[i] != '.' && (str[i] < '0' || str[i] > '9'))
				{
					break;
				}
			}
			string value = str.Substring(0, i);
			float result;
			try
			{
				result = float.Parse(value, CultureInfo.InvariantCulture);
			}
			catch (Exception)
			{
				result = 0f;
			}
			return result;
		}

		public bool IsAlgorithmInLicense(string algorithm)
		{
			using (IEnumerator<AlgorithmInformation> enumerator = this.AlgorithmInfo.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					// Matches names case-insensitively through ToUpper, and the first matching
					// record decides.
					if (enumerator.Current.Name.ToUpper() == algorithm.ToUpper())
					{
						return true;
					}
				}
			}
			return false;
		}

		public bool IsP3VersionWithinLicense(string version)
		{
			if (version == this.P3Version)
			{
				return true;
			}
			// Only the first three characters are compared: licensed "2.10" against requested
			// "2.1a" gives 2.1 >= 2.1, which is true. Strings shorter than three characters throw,
			// and non-numeric licensed text throws from float.Parse.
			string value = this.P3Version.Substring(0, 3);
			string value2 = version.Substring(0, 3);
			return float.Parse(value, CultureInfo.InvariantCulture) >= LicenseFile.ParseFloat(value2);
		}

		public bool IsAlgorithmVersionWithinLicense(string algorithm, string version)
		{
			using (IEnumerator<AlgorithmInformation> enumerator = this.AlgorithmInfo.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					AlgorithmInformation current = enumerator.Current;
					if (current.Name.ToUpper() == algorithm.ToUpper())
					{
						float num = LicenseFile.ParseFloat(version);
						// An empty version, or one whose leading number is 0, accepts any licensed
						// version. Otherwise the rule is an exact match or the same
						// three-character comparison as IsP3VersionWithinLicense.
						if (version.Length == 0)
						{
							return true;
						}
						if (num == 0f)
						{
							return true;
						}
						if (version == current.Version)
						{
							return true;
						}
						string value = current.Version.Substring(0, 3);
						string value2 = version.Substring(0, 3);
						return float.Parse(value, CultureInfo.InvariantCulture) >= LicenseFile.ParseFloat(value2);
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Expected value of the 32-bit field at offset 76; it is checked in SetEncryptedLicense.
		/// </summary>
		private const uint LicenseMagic = 2770400914U;

		private byte[] decryptedLicense;

		private byte[] encryptedLicense;

		private static string regKeyDirectory = StringTable.ReadString(357);

		private static string regKeyName = StringTable.ReadString(487);

		private static string[] optionNames = new string[]
		{
			StringTable.ReadString(711),
			StringTable.ReadString(746),
			StringTable.ReadString(811),
			StringTable.ReadString(852),
			StringTable.ReadString(879),
			StringTable.ReadString(902),
			StringTable.ReadString(923),
			StringTable.ReadString(946),
			StringTable.ReadString(969),
			StringTable.ReadString(992),
			StringTable.ReadString(1017),
			StringTable.ReadString(1034),
			StringTable.ReadString(1051),
			StringTable.ReadString(1062),
			StringTable.ReadString(1117),
			StringTable.ReadString(879),
			StringTable.ReadString(1210),
			StringTable.ReadString(1225),
			StringTable.ReadString(1248),
			StringTable.ReadString(1257),
			StringTable.ReadString(1288),
			StringTable.ReadString(1319),
			StringTable.ReadString(1352),
			StringTable.ReadString(1385),
			StringTable.ReadString(1408),
			StringTable.ReadString(1423),
			StringTable.ReadString(1434),
			StringTable.ReadString(1477),
			StringTable.ReadString(1520),
			StringTable.ReadString(1565),
			StringTable.ReadString(1592),
			StringTable.ReadString(1627),
			StringTable.ReadString(1627),
			StringTable.ReadString(1640),
			StringTable.ReadString(1679),
			StringTable.ReadString(1718),
			StringTable.ReadString(1759),
			StringTable.ReadString(1800),
			StringTable.ReadString(1839),
			StringTable.ReadString(1850),
			StringTable.ReadString(1861),
			StringTable.ReadString(1876),
			StringTable.ReadString(1883),
			StringTable.ReadString(1924),
			StringTable.ReadString(1969)
		};
	}
}
