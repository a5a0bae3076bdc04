using EVRALIX.Common;
using EVRALIX.Common.Utilities;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
	/// <summary>
	/// Carries the protocol version as three 16-bit parts.
	/// </summary>
	[MxMessageDescription( MxMessageTypes.Response, MxMessageSets.EDem|MxMessageSets.TruSense, 0x01000006,
        "MATRIXCMD_GET_DACSS_VERSION - response, Dacss protocol version info", 0 )]
	public class MxRspGetDacssVersion : MxResponseMessage
	{
		private ushort majorVersion;
		private ushort minorVersion;
		private ushort buildVersion;
		public MxRspGetDacssVersion() : base( 0x01000006 ) {}
		/// <summary>
		/// Chains to the default constructor so the base still receives id 0x01000006.
		/// </summary>
		public MxRspGetDacssVersion( ushort majorVersion, ushort minorVersion, ushort buildVersion ) : this()
		{
			this.majorVersion = majorVersion;
			this.minorVersion = minorVersion;
			this.buildVersion = buildVersion;
		}

		/// <summary>
		/// Each part is a ushort, so values run from 0 to 65535.
		/// </summary>
		public ushort MajorVersion
		{
			get => majorVersion;
			set => majorVersion = value;
		}

		public ushort MinorVersion
		{
			get => minorVersion;
			set => minorVersion = value;
		}

		public ushort BuildVersion
		{
			get => buildVersion;
			set => buildVersion = value;
		}
	}
}
