/*
 * Wraps a native exception pointer and a trivial native class as fixed-layout structs; copying and
 * destroying an exception_ptr go to Module1 routines, while copying a TrivialNativeClass does
 * nothing.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NativeInterop
{
	[StructLayout(LayoutKind.Sequential, Size = 16)]
	[NativeCppClass]
	internal struct exception_ptr
	{
		private long m_data;

		public static unsafe void CopyExceptionPtr(exception_ptr* destination, exception_ptr* source)
		{
			Module1.__ExceptionPtrCopy((void*)destination, (void*)source);
		}

		public static unsafe void DestroyExceptionPtr(exception_ptr* pointer)
		{
			Module1.__ExceptionPtrDestroy((void*)pointer);
		}
	}

	[NativeCppClass]
	internal struct TrivialNativeClass
	{
		public static unsafe void CopyNoOp(TrivialNativeClass* destination, TrivialNativeClass* source)
		{
		}
	}
}
