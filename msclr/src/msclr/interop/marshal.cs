using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace msclr.interop
{
	// Marshals a managed string to a wide character buffer on the global heap.
	internal class MarshaledString : context_node_base, IDisposable
	{
		private IntPtr _ip;

		public unsafe MarshaledString(char** _to_object, string _from_object)
		{
			// The buffer is freed in do_dispose. The pointer handed out becomes invalid after
			// Dispose.
			IntPtr ip = Marshal.StringToHGlobalUni(_from_object);
			_ip = ip;
			*_to_object = (char*)_ip.ToPointer();
		}

		private void do_dispose()
		{
			// A zero pointer is skipped; _ip is reset so a second Dispose frees nothing.
			if (_ip != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(_ip);
				_ip = IntPtr.Zero;
			}
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose(bool disposing)
		{
			do_dispose();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	internal class UnmanagedBufferHandle : context_node_base, IDisposable
	{
		private unsafe sbyte* _ptr;

		public unsafe UnmanagedBufferHandle(sbyte* ptr)
		{
			_ptr = ptr;
		}

		private unsafe void do_dispose()
		{
			Module1.FreeMemory((void*)_ptr);
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual unsafe void Dispose(bool disposing)
		{
			// Both branches call hid with the same pointer.
			if (disposing)
			{
				Module1.FreeMemory((void*)_ptr);
			}
			else
			{
				do_dispose();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
