using EVRALIX.Common;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
	/// <summary>
	/// Asks for the time server status, id 40 (0x28), no payload.
	/// </summary>
	[MxMessageDescription(MxMessageTypes.Command, MxMessageSets.TruSense|MxMessageSets.EDem, 40,
		"MATRIXCMD_QUERY_NTP - command. This command will query the MATRIX for the results fo the ntpq utility program.",
		10)]
	public class MxCmdQueryNtp : MxCommandMessage
	{
		public MxCmdQueryNtp() : base(40) {}
	}
}
