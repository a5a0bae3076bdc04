using System.Linq;
using EVRALIX.Common;
using EVRALIX.Common.Utilities;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
	/// <summary>
	/// Reset command, id 17; the device reboots after replying, so expect the link to drop right
	/// after the response.
	/// </summary>
	[MxMessageDescription( MxMessageTypes.Command, MxMessageSets.EDem|MxMessageSets.TruSense, 17,
        "MATRIXCMD_MATRIX_RESET - command. This command from the DACSS will instruct the MATRIX to perform a self reset.  All internal firmware will be reloaded the same as a cold boot.  After the response is sent, the MATRIX will reboot.  No payload."
        ,60 )]
	public class MxCmdMatrixReset : MxCommandMessage
	{
		/// <summary>
		/// Id 17 is 0x11, matching the response id 0x01000011.
		/// </summary>
		public MxCmdMatrixReset() : base( 17 ) {}
	}
}
