using System.Linq;
using EVRALIX.Common;
using EVRALIX.Common.Utilities;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
	/// <summary>
	/// Version query, id 6, no payload; answered by id 0x01000006.
	/// </summary>
	[MxMessageDescription( MxMessageTypes.Command, MxMessageSets.EDem|MxMessageSets.TruSense, 6,
        "MATRIXCMD_GET_DACSS_VERSION - command from the DACSS requests the DACSS communication version." 
        ,2 )]
	public class MxCmdGetDacssVersion : MxCommandMessage
	{
		public MxCmdGetDacssVersion() : base( 6 ) {}
	}
}
