using EVRALIX.Common;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
	/// <summary>
	/// Response to id 39: 39 is 0x27, so the id is 0x01000027; no payload.
	/// </summary>
	[MxMessageDescription(MxMessageTypes.Response, MxMessageSets.TruSense|MxMessageSets.EDem, 0x01000027,
		"MATRIXCMD_SET_NTP_ADDRESS - response. No payload.", 0)]
	public class MxRspSetNtpAddress : MxResponseMessage
	{
		public MxRspSetNtpAddress() : base(0x01000027) {}
	}
}
