using System;
using System.Runtime.InteropServices;

namespace Garrezo.ProcessUtilities
{
	/// <summary>
	/// Flags of kernel32 SetThreadExecutionState.
	/// </summary>
	[Flags]
	public enum ThreadExecutionStateEnum : uint
	{
		ES_SYSTEM_REQUIRED = 0x00000001,
		ES_CONTINUOUS = 0x80000000
	}

	internal static class NativeMethods
	{
		/// <summary>
		/// Returns the thread's previous execution state, or zero when the call fails.
		/// </summary>
		[DllImport( "kernel32.dll", SetLastError = true )]
		internal static extern uint SetThreadExecutionState( uint esFlags );
	}
}
