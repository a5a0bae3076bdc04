using System.Linq;
using System.Runtime.InteropServices;
using EVRALIX.Common;
using EVRALIX.Common.Utilities;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
	/// <summary>
	/// Set-name command, id 33 (0x21); the name goes out zero-terminated, at most 50 ASCII
	/// characters.
	/// </summary>
	[MxMessageDescription( MxMessageTypes.Command, MxMessageSets.EDem|MxMessageSets.TruSense, 33, 
		"MATRIXCMD_SET_MATRIX_NAME - command. This command from the DACSS will instruct the MATRIX to store a user defined name for the MATRIX.  The length of the name must be limited to 50 ASCII characters.  The name is included in the dynamic status structure for reading access.  The name is stored in non-volatile memory. The payload is the zero-terminated ASCII name to be assigned to the MATRIX."
        , 3 )]
	public class MxCmdSetMatrixName : MxCommandMessage
	{
		/// <summary>
		/// SizeConst 51 leaves room for 50 characters plus the terminating zero.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 51)]
		private string name = string.Empty;
		public MxCmdSetMatrixName() : base( 33 ) {}
		/// <summary>
		/// No length check here; a name over 50 characters is kept as given.
		/// </summary>
		public MxCmdSetMatrixName( string name ) : this() { this.name = name; }
		public string Name
		{
			get => name;
			set => name = value;
		}

	}
}
