namespace Garrezo.License
{
	/// <summary>
	/// Wrapper over the SuperPro key API in sx32w.dll: holds the API packet that every call passes on
	/// to SuperproNativeApi, and returns the API's status code (SP_NO_ERROR on success).
	/// </summary>
	public class Superpro
	{
		public const int SP_NO_ERROR = 0;

		public const uint SPRO_APIPACKET_SIZE = 1028;

		private byte[] packet = new byte[SPRO_APIPACKET_SIZE];

		public int RNBOsproFormatPacket(uint packetSize)
		{
			if (packet.Length < packetSize)
			{
				packet = new byte[packetSize];
			}
			return SuperproNativeApi.RNBOsproFormatPacket(packet, packetSize);
		}

		public int RNBOsproInitialize()
		{
			return SuperproNativeApi.RNBOsproInitialize(packet);
		}

		public int RNBOsproCheckTerminalService(int termserv)
		{
			return SuperproNativeApi.RNBOsproCheckTerminalService(packet, termserv);
		}

		public int RNBOsproSetContactServer(string serverName)
		{
			return SuperproNativeApi.RNBOsproSetContactServer(packet, serverName);
		}

		public int RNBOsproFindFirstUnit(ushort developerID)
		{
			return SuperproNativeApi.RNBOsproFindFirstUnit(packet, developerID);
		}

		public int RNBOsproRead(ushort address, ref ushort data)
		{
			return SuperproNativeApi.RNBOsproRead(packet, address, ref data);
		}

		public int RNBOsproReleaseLicense(ushort address, ref ushort numSubLic)
		{
			return SuperproNativeApi.RNBOsproReleaseLicense(packet, address, ref numSubLic);
		}
	}
}
