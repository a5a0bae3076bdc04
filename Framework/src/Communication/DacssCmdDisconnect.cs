using EVRALIX.Common;
using EVRALIX.Common.Utilities;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
    /// <summary>
    /// Disconnect command, id 0x0D04; the reply is DacssRspDisconnect, 0x01000D04.
    /// </summary>
    [MxMessageDescription( MxMessageTypes.Command, MxMessageSets.Dacss, 0x0D04, 
        "Disconnect command", 2 )]
	public class DacssCmdDisconnect  : MxCommandMessage
    {
	    private uint matrixId;
	    private string ipAddressStr = string.Empty;
	    private string userContextObject = string.Empty;
	    public DacssCmdDisconnect() : base(  0x0D04 ) {}
	    /// <summary>
	    /// Same fields as the connect command, so one request can be built for either.
	    /// </summary>
	    public DacssCmdDisconnect( string ipAddressStr, string userContextObject, uint matrixId ) : this()
	    {
		    this.ipAddressStr       = ipAddressStr;
		    this.userContextObject  = userContextObject;
		    this.matrixId           = matrixId;
	    }
	    public string IpAddressStr
	    {
		    get => ipAddressStr;
		    set => ipAddressStr = value;
	    }

	    public string UserContextObject
	    {
		    get => userContextObject;
		    set => userContextObject = value;
	    }
	    public uint MatrixId
	    {
		    get => matrixId;
		    set => matrixId = value;
	    }
	}
}
