using EVRALIX.Common;
using EVRALIX.Common.Utilities;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
    /// <summary>
    /// Connect command, id 0x0D03; the reply is DacssRspConnect, 0x01000D03.
    /// </summary>
    [MxMessageDescription( MxMessageTypes.Command, MxMessageSets.Dacss, 0x0D03, 
        "Connect command", 2 )]
	public class DacssCmdConnect  : MxCommandMessage
    {
	    private uint matrixId;
	    private string ipAddressStr = string.Empty;
	    private string userContextObject = string.Empty;
	    public DacssCmdConnect() : base(  0x0D03 ) {}
	    /// <summary>
	    /// The address is kept as text here; nothing is parsed or checked.
	    /// </summary>
	    public DacssCmdConnect( string ipAddressStr, string userContextObject, uint matrixId ) : this()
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
