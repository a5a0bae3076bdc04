using EVRALIX.Common;
using EVRALIX.Common.Utilities;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
    /// <summary>
    /// Disconnect reply; it carries no success flag, unlike the connect reply.
    /// </summary>
    [MxMessageDescription( MxMessageTypes.Response, MxMessageSets.Dacss, 0x01000D04, 
        "Disconnect status", 0 )]
	public class DacssRspDisconnect : MxResponseMessage
    {
	    private uint matrixId;
	    private string userContextObject = string.Empty;
	    public DacssRspDisconnect() : base(  0x01000D04 ) {}
	    /// <summary>
	    /// Chains to the default constructor so the base still receives id 0x01000D04.
	    /// </summary>
	    public DacssRspDisconnect( string userContextObject, uint matrixId ) : this()
	    {
		    this.userContextObject  = userContextObject;
		    this.matrixId              = matrixId;
	    }

	    public string UserContextObject
	    {
		    get => userContextObject;
		    set => userContextObject = value;
	    }
	    public uint   MatrixId
	    {
		    get => matrixId;
		    set => matrixId = value;
	    }
	}
}
