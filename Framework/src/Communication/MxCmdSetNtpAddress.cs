using System.Runtime.InteropServices;
using EVRALIX.Common;
using EVRALIX.Common.Utilities;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
	/// <summary>
	/// Sets the time server address, id 39 (0x27); the last attribute argument is 10.
	/// </summary>
	[MxMessageDescription(MxMessageTypes.Command, MxMessageSets.TruSense|MxMessageSets.EDem, 39,
		"MATRIXCMD_SET_NTP_ADDRESS - command. This command is used set the NTP address on the matrix.",
		10)]
	public class MxCmdSetNtpAddress : MxCommandMessage
	{
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
		private string ipAddress = string.Empty;

		private byte[] unused = new byte[16];
		public MxCmdSetNtpAddress() : base(39) {}
		/// <summary>
		/// The given array is cloned, so later changes by the caller do not reach this message; a
		/// null array throws.
		/// </summary>
		public MxCmdSetNtpAddress(string ipAddress, byte[] unused) : this()
		{
			this.ipAddress = ipAddress;
			this.unused = (byte[])unused.Clone();
		}

		public string IpAddress
		{
			get => ipAddress;
			set => ipAddress = value;
		}

		public byte[] Unused
		{
			get => unused;
			set => unused = value;
		}
	}
}
