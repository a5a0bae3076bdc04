using System;
using System.Linq;
using EmbeddedResources;

namespace Garrezo.License
{
	/// <summary>
	/// Provides the mechanism by which a computer's license key can be read, allowing verification of a license when Garrezo launches.
	/// </summary>
	public class LicenseKey
	{
		// Retains the license key number read by the last call to ReadKeyNumber. It is zero when that call failed.
		private UInt16 cachedKeyNumber = 0;

		/// <summary>
		/// Initializes a new instance of the LicenseKey class.
		/// </summary>
		public LicenseKey()
		{
		}

		private static UInt16 PRIVATE_CODE = 0xE21B;			// pass this to RNBOsproFindFirstUnit
		private static UInt16 CUSTOM_ADDRESS_KEY_NUM = 0x30;	// Custom address key number to create a unique security key for PonKeyChk

		/// <summary>
		/// Reads the key number from the license key that is on the computer. Throws an exception if there is any sort of error.
		/// </summary>
		/// <returns>A positive number that is the unique number on this computer's license key.</returns>
		public UInt16 ReadKeyNumber()
		{
			// Zeroed before any call so that CachedKeyNumber reads zero after every failed read,
			// including one that throws.
			this.cachedKeyNumber = 0;		// Default to zero

			// Each step below runs only while result is still SP_NO_ERROR, so the first failing
			// call's code is the one reported by the switch.
			var result = Superpro.SP_NO_ERROR;
			try
			{
				UInt16 care = 0;			// read only the door-lock number from the key
				UInt16 serial_number = 0;	// serial number of the released license

				Superpro spPointer = new Superpro();


				//
				// Format the API packet
				//
				if (result == Superpro.SP_NO_ERROR)
				{
					// The packet must be formatted before RNBOsproInitialize and every later call
					// that uses spPointer.
					result = spPointer.RNBOsproFormatPacket(Superpro.SPRO_APIPACKET_SIZE);
				}

				//
				// Initialize the API
				//
				if (result == Superpro.SP_NO_ERROR)
				{
					result = spPointer.RNBOsproInitialize();
				}

				//
				// Check the terminal service
				//
				if (result == Superpro.SP_NO_ERROR)
				{
					result = spPointer.RNBOsproCheckTerminalService(0);
				}

				//
				// Set the contact server
				//
				if (result == Superpro.SP_NO_ERROR)
				{
					// The contact server string comes from the embedded table at offset 2055, so
					// changing that table moves the value read here.
					result = spPointer.RNBOsproSetContactServer(StringTable.ReadString(2055));
				}

				//
				// Look for the first key
				//
				if (result == Superpro.SP_NO_ERROR)
				{
					// PRIVATE_CODE selects which key family is searched for; a key with a
					// different code is not found here.
					result = spPointer.RNBOsproFindFirstUnit(PRIVATE_CODE);
				}

				//
				// Read door number
				//
				if (result == Superpro.SP_NO_ERROR)
				{
					// Only the word at CUSTOM_ADDRESS_KEY_NUM is read into care, and that word
					// becomes the returned key number.
					result = spPointer.RNBOsproRead(CUSTOM_ADDRESS_KEY_NUM, ref care);
				}

				//
				// Release the unit found
				//
				if (result == Superpro.SP_NO_ERROR)
				{
					// The licence is released before the number is returned, so each call finds,
					// reads and releases the unit once.
					result = spPointer.RNBOsproReleaseLicense(0, ref serial_number);
				}

				if (result == Superpro.SP_NO_ERROR)
				{
					// Cached only after every step, including the release, has succeeded.
					this.cachedKeyNumber = care;
					return care;
				}
			}
			catch (System.DllNotFoundException)
			{
				// -1 marks a missing native library, so it must stay distinct from every code the
				// key API returns.
				result = -1;
			}

			// Every path that reaches here throws; the method returns only from inside the try.
			switch (result)
			{
				case -1:
					{
						throw new KeyException(StringTable.ReadString(2086));
					}
				case 1:
					{
						throw new KeyException(StringTable.ReadString(2157));
					}
				case 2:
					{
						throw new KeyException(StringTable.ReadString(2234));
					}
				case 3:
					{
						throw new KeyException(StringTable.ReadString(2307));
					}
				case 4:
					{
						throw new KeyException(StringTable.ReadString(2384));
					}
				case 5:
					{
						throw new KeyException(StringTable.ReadString(2411));
					}
				case 18:
					{
						throw new KeyException(StringTable.ReadString(2464));
					}
				case 19:
					{
						throw new KeyException(StringTable.ReadString(2579));
					}
				case 70:
					{
						throw new KeyException(StringTable.ReadString(2656));
					}
				default:
					{
						// Codes with no message of their own are reported with the raw number
						// between two fixed texts.
						throw new KeyException(StringTable.ReadString(2697) + result.ToString() + StringTable.ReadString(306));
					}
			}
		}

		/// <summary>
		/// Gets the last computer license key number that was read.
		/// </summary>
		public UInt16 CachedKeyNumber
		{
			// Returns zero until a read has succeeded, and again after any later read fails.
			get
			{
				return this.cachedKeyNumber;
			}
		}
	}
}
