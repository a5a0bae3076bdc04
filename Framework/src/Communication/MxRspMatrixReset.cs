using EVRALIX.Common;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
	/// <summary>
	/// Reset response, id 0x01000011 (command 17 plus 0x01000000), no payload.
	/// </summary>
	[MxMessageDescription( MxMessageTypes.Response, MxMessageSets.EDem|MxMessageSets.TruSense, 0x01000011,
        "MATRIXCMD_MATRIX_RESET - response. No payload." 
        , 0 )]
	public class MxRspMatrixReset : MxResponseMessage
	{
		public MxRspMatrixReset() : base( 0x01000011 ) {}
	}
}
