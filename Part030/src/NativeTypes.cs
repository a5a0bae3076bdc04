using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;

// The native wrapper objects the bridge is handed: each begins with the 8-byte GCHandle slot of its
// managed object (the code casts them to the matching *Root and reads *(long*)self).

/// <summary>Holds the GCHandle of a BufferedMarksDatabaseWriter (cast to BufferedWriterRoot*).</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
unsafe struct BufferedMarksWriterWrapper { }

/// <summary>Holds the GCHandle of a MarksDatabase (cast to MarksDatabaseRoot*).</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
unsafe struct MarksDatabaseWrapper { }

/// <summary>Holds the GCHandle of a ResultsDatabase (cast to ResultsDatabaseRoot*).</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
unsafe struct ResultsWriterWrapper { }

/// <summary>Holds the GCHandle of the GarrezoDatabase (cast to GarrezoDatabaseRoot*).</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
unsafe struct CBinSetDB { }

/// <summary>Holds the GCHandle of an IEnumerator&lt;long[]&gt; (cast to MarksEnumeratorRoot*).</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
unsafe struct CMarksIterator { }

/// <summary>Holds the GCHandle of an IEnumerator&lt;MarksEvent&gt; (cast to EventsEnumeratorRoot*).</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
unsafe struct CEventsIterator { }

/// <summary>Holds the GCHandle of an IEnumerator&lt;MarksBdm&gt; (cast to BadDataEnumeratorRoot*).</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
unsafe struct CBadDataIterator { }

/// <summary>Holds the GCHandle of an IEnumerator&lt;MarksNote&gt; (cast to NotesEnumeratorRoot*).</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
unsafe struct CNotesIterator { }

internal partial class Module1
{
	/// <summary>Checks the native string before its characters are read (lost native helper).</summary>
	[DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void ry(CStringA* str);

	// The marks enumerator slot, written like the events, bad-data and notes slots.
	[SecuritySafeCritical]
	internal unsafe static IEnumerator<long[]> GetMarksEnumerator(MarksEnumeratorRoot* self)
	{
		IntPtr pointer = new IntPtr(*(long*)self);
		GCHandle handle = (GCHandle)pointer;
		return (IEnumerator<long[]>)handle.Target;
	}

	[SecuritySafeCritical]
	internal unsafe static IEnumerator<long[]> ToMarksEnumerator(MarksEnumeratorRoot* self)
	{
		return GetMarksEnumerator(self);
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static MarksEnumeratorRoot* SetMarksEnumerator(MarksEnumeratorRoot* root, IEnumerator<long[]> value)
	{
		IntPtr pointer = new IntPtr(*(long*)root);
		GCHandle handle = (GCHandle)pointer;
		handle.Target = value;
		return root;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void FreeMarksEnumeratorRoot(MarksEnumeratorRoot* self)
	{
		IntPtr pointer = new IntPtr(*(long*)self);
		GCHandle handle = (GCHandle)pointer;
		handle.Free();
		*(long*)self = 0L;
	}

	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal unsafe static MarksEnumeratorRoot* InitMarksEnumeratorRoot(MarksEnumeratorRoot* self)
	{
		IntPtr pointer = (IntPtr)GCHandle.Alloc(null);
		*(long*)self = (long)pointer;
		return self;
	}
}
