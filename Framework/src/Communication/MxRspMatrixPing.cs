using EVRALIX.Common;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
	/// <summary>
	/// Response id is the command id 4 with bit 0x01000000 set.
	/// </summary>
	[MxMessageDescription( MxMessageTypes.Response, MxMessageSets.EDem | MxMessageSets.TruSense , 0x01000004, 
		"MATRIXMSG_MATRIX_PING - response. No payload.", 0 )]
	public class MxRspMatrixPing : MxResponseMessage
	{
		/// <summary>
		/// Must match the attribute id 0x01000004.
		/// </summary>
		public MxRspMatrixPing() : base( 0x01000004 ) {}
	}
}
