using EVRALIX.Common;
using EVRALIX.Common.Utilities;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
    /// <summary>
    /// Status event in the Dacss set, not tied to a command; message codes are shown through
    /// DacssCommStatusCodes.
    /// </summary>
    [MxMessageDescription( MxMessageTypes.Response, MxMessageSets.Dacss, 0x10000D02, 
        "Communication status", 0 )]
	public class DacssCommunicationsStatusMessage : MxResponseMessage
	{
		/// <summary>
		/// The field and the property both carry the formatting attribute, so the code is shown by
		/// name whether read through the field or the property.
		/// </summary>
		[MxMessageValueDisplayFormatting(typeof(DacssCommStatusCodes))]
        private int messageCode;
		private bool implantSpecific;
		/// <summary>
		/// Defaults to 7 when the parameterless constructor is used.
		/// </summary>
		private uint messageSet      = 7;
		private string contextIdentifier = string.Empty;
		private string message       = string.Empty; 

		public DacssCommunicationsStatusMessage() : base( 0x10000D02 ) {}
		/// <summary>
		/// Chains to the default constructor so the base still receives id 0x10000D02.
		/// </summary>
		public DacssCommunicationsStatusMessage( uint messageSet, int messageCode, 
			string contextIdentifier, string message, bool implantSpecific ) : this()
		{
			this.messageSet        = messageSet; 
			this.messageCode       = messageCode; 
			this.contextIdentifier = contextIdentifier; 
			this.message           = message; 
			this.implantSpecific   = implantSpecific; 
		}

        public uint MessageSet
		{
			get => messageSet;
			set => messageSet = value;
		}

		[MxMessageValueDisplayFormatting(typeof(DacssCommStatusCodes))]
		public int MessageCode
		{
			get => messageCode;
			set => messageCode = value;
		}

		public string ContextIdentifier
		{
			get => contextIdentifier;
			set => contextIdentifier = value;
		}

		public string Message
		{
			get => message;
			set => message = value;
		}

		public bool ImplantSpecific
		{
			get => implantSpecific;
			set => implantSpecific = value;
		}
	}
}
