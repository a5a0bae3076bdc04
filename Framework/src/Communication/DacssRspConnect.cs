using EVRALIX.Common;
using EVRALIX.Common.Utilities;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
    /// <summary>
    /// Reply to connect; ConnectionMade is false unless set.
    /// </summary>
    [MxMessageDescription( MxMessageTypes.Response, MxMessageSets.Dacss, 0x01000D03, 
        "Connection status", 0 )]
	public class DacssRspConnect  : MxResponseMessage
    {
	    private bool connectionMade        = false;
	    private uint matrixId;
	    private string userContextObject  = string.Empty;
	    public DacssRspConnect() : base(  0x01000D03 ) {}
	    /// <summary>
	    /// UserContextObject and MatrixId let the reply be matched to the connect that caused it.
	    /// </summary>
	    public DacssRspConnect( bool connectionMade, string userContextObject, uint matrixId ) : this()
	    {
		    this.connectionMade        = connectionMade;
		    this.userContextObject  = userContextObject;
		    this.matrixId              = matrixId;
	    }
	    public bool   ConnectionMade 
	    {
		    get => connectionMade;
		    set => connectionMade = value;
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
