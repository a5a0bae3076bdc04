using EVRALIX.Common;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
	/// <summary>
	/// Set-name response, id 0x01000021 (command 33 plus 0x01000000), no payload.
	/// </summary>
	[MxMessageDescription( MxMessageTypes.Response, MxMessageSets.EDem|MxMessageSets.TruSense, 0x01000021, 
        "MATRIXCMD_SET_MATRIX_NAME - response. No payload."
        , 0 )]
	public class MxRspSetMatrixName : MxResponseMessage
	{
		public MxRspSetMatrixName() : base( 0x01000021 ) {}
	}
}
