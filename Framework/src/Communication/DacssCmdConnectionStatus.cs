using EVRALIX.Common;
using EVRALIX.Common.Utilities;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
    /// <summary>
    /// Connection status query, id 0x0D05; carries only the name of the requester.
    /// </summary>
    [MxMessageDescription( MxMessageTypes.Command, MxMessageSets.Dacss, 0x0D05,
        "Connect status", 2 )]
	public class DacssCmdConnectionStatus : MxCommandMessage
    {
		private string requesterName = string.Empty;
        public DacssCmdConnectionStatus() : base(0x0D05)
		{}
		public DacssCmdConnectionStatus( string requesterName ) : this()
		{
			this.requesterName = requesterName;
		}
		public string RequesterName
		{
			get => requesterName;
			set => requesterName = value;
		}
    }
}
