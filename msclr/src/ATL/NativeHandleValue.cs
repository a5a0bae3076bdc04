/*
 * An 8-byte native value whose copy and release are handed to Module1 routines through raw
 * pointers, so callers own the storage.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ATL
{
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	internal struct NativeHandleValue
	{
		private long m_value;

		public static unsafe void CopyNativeHandle(NativeHandleValue* destination, NativeHandleValue* source)
		{
			Module1.hgu(destination, source);
		}

		public static unsafe void ReleaseHandle(NativeHandleValue* handle)
		{
			Module1.DestroyNativeString(handle);
		}
	}
}
