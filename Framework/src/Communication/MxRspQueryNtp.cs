using System.Linq;
using System.Runtime.InteropServices;
using EVRALIX.Common;
using EVRALIX.Common.Utilities;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
	/// <summary>
	/// Response id 0x01000028 (40 is 0x28); carries the status text.
	/// </summary>
	[MxMessageDescription(MxMessageTypes.Response, MxMessageSets.TruSense|MxMessageSets.EDem, 0x01000028,
        "MATRIXCMD_QUERY_NTP - response. The response contains a string representing the status returned from ntpq.",
		0)]
	public class MxRspQueryNtp : MxResponseMessage
	{
		/// <summary>
		/// Fixed field of 81 characters, room for 80 plus a terminator.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
		private string ntpStatus = string.Empty;
		public MxRspQueryNtp() : base(0x01000028) {}
		public MxRspQueryNtp(string ntpStatus) : this() { this.ntpStatus = ntpStatus;}

		public string NtpStatus
		{
			get => ntpStatus;
			set => ntpStatus = value;
		}
	}
}
