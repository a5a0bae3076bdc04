using EVRALIX.Common;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
	/// <summary>
	/// Ping command, id 4, a loopback test with no payload; the last attribute argument is 3,
	/// against 0 on every response and 60 on reset.
	/// </summary>
	[MxMessageDescription( MxMessageTypes.Command, MxMessageSets.EDem|MxMessageSets.TruSense, 4,
        "MATRIXMSG_MATRIX_PING - query.  This command from the DACSS will ping the MATRIX as simple loop back test.  The response will be the Ping Response as defined in section 7.2.1.  The response shall include the serial number and model number of the device.  This will allow application software to quickly distinguish different types of EVRALIX Ethernet devices should we produce different models in the future.  No payload." 
		, 3 )]
	public class MxCmdMatrixPing : MxCommandMessage
	{
		/// <summary>
		/// The id passed to the base must equal the id in the attribute above.
		/// </summary>
		public MxCmdMatrixPing() : base( 4 ) {}
	}
}
