/*
 * A 24-byte native struct that is released by treating it as a NativeHandleValue and passing it to
 * Module1.DestroyNativeString.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
[UnsafeValueType]
internal struct strFAHIDESCRIPTOR
{
	private long m_data;

	public static unsafe void ReleaseDescriptor(strFAHIDESCRIPTOR* descriptor)
	{
		Module1.DestroyNativeString((ATL.NativeHandleValue*)descriptor);
	}
}
