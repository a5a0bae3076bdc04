using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

// Native types and helpers that the decompiled start-up code of this module names but that were not
// decompiled with it. Structures that the code only passes by pointer are opaque; where the code reads
// them at an offset, the size follows from that offset.

/// <summary>One 8-byte slot holding a GCHandle (the code reads *(long*)t).</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ObjectHandleSlot { }

/// <summary>GCHandle slot of a Dictionary&lt;long, ChannelDataSegments&gt;.</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct SegmentsHandleSlot { }

/// <summary>GCHandle slot of a Dictionary&lt;int, int&gt;.</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct IntMapHandleSlot { }

/// <summary>GCHandle slot of a Dictionary&lt;int, IntPtr&gt;.</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct PointerMapHandleSlot { }

/// <summary>GCHandle slot of a Dictionary&lt;int, long&gt;.</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct LongMapHandleSlot { }

/// <summary>GCHandle slot of a WaveformDatasetReader.</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ReaderHandleSlot { }

/// <summary>GCHandle slot of the load error message string.</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ErrorMessageHandleSlot { }

/// <summary>The native waveform loader; it starts with its reader's GCHandle slot (cast to ReaderHandleSlot*).</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct CWaveformDataLoader { }

/// <summary>Object whose constructor and destructor run the raw DLL entry point; it has no data.</summary>
[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct PostRawDllMain { }

[StructLayout(LayoutKind.Sequential)]
internal struct HINSTANCE__
{
    public int unused;
}

/// <summary>The C runtime's broken-down time.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct tm
{
    public int tm_sec;
    public int tm_min;
    public int tm_hour;
    public int tm_mday;
    public int tm_mon;
    public int tm_year;
    public int tm_wday;
    public int tm_yday;
    public int tm_isdst;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct __std_exception_data
{
    public sbyte* _What;
    public byte _DoFree;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct _EXCEPTION_POINTERS
{
    public void* ExceptionRecord;
    public void* ContextRecord;
}

[StructLayout(LayoutKind.Sequential, Size = 40)]
internal struct _RTL_CRITICAL_SECTION { }

/// <summary>Opaque: only pointers to it are passed.</summary>
[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct AFX_MODULE_STATE { }

/// <summary>Opaque: only pointers to it are passed.</summary>
[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct AFX_MAINTAIN_STATE2 { }

/// <summary>Opaque: only pointers to it are passed.</summary>
[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct CParserSetupInfo { }

/// <summary>Opaque: only pointers to it are passed.</summary>
[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct SEGMENT_TIME_STRUCT { }

internal enum __scrt_native_startup_state
{
    uninitialized,
    initializing,
    initialized
}

namespace ATL
{
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct CAtlComModule { }
}

namespace b
{
    internal enum Progress
    {
        NotStarted,
        Started,
        Finished
    }

    /// <summary>Holds the GCHandle slot of the load error message (cast to ErrorMessageHandleSlot*).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct LanguageSupport { }

    /// <summary>Marks this module for <c>typeof(ThisModule).Module</c>.</summary>
    internal class ThisModule { }

    [Serializable]
    internal class ModuleLoadException : Exception
    {
        public ModuleLoadException(string message) : base(message) { }
        public ModuleLoadException(string message, Exception innerException) : base(message, innerException) { }
    }

    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
            : base(message, innerException)
        {
            NestedException = nestedException;
        }

        public Exception NestedException { get; private set; }
    }

    /// <summary>
    /// Runs the handlers registered by the module, last registered first, when the application
    /// domain unloads or the process exits.
    /// </summary>
    internal class ModuleUninitializer : Stack
    {
        internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        private ModuleUninitializer()
        {
            EventHandler handler = SingletonDomainUnload;
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }

        internal void AddHandler(EventHandler handler)
        {
            lock (this)
            {
                Push(handler);
            }
        }

        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            lock (this)
            {
                while (Count > 0)
                {
                    ((EventHandler)Pop())(source, arguments);
                }
            }
        }
    }
}

internal partial class Module1
{
    // Start-up state of this module.
    internal static bool s_entered;                             // entered
    internal static bool s_nativePerProcessInitialized;         // per-process initialisation done
    internal static bool s_nativeStartedHere;                   // native start-up run from here
    internal static bool s_nativeInitialized;                   // native initialisation done
    internal static int s_appDomainCount;                       // application domains using the module
    internal static __scrt_native_startup_state __scrt_current_native_startup_state;
    internal static uint __scrt_native_dllmain_reason = uint.MaxValue;

    // The process exit list set up by _initatexit_m: encoded begin and end, and its size in entries.
    internal unsafe static delegate*<void>* __onexitbegin_m;
    internal unsafe static delegate*<void>* __onexitend_m;
    internal static ulong __exit_list_size;

    /// <summary>Stores the lock object behind a new GCHandle in s_lockHandle.</summary>
    [SecurityCritical]
    internal unsafe static void SetLockObject(object value)
    {
        s_lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
    }

    /// <summary>The lock object, or null while none exists.</summary>
    [SecurityCritical]
    internal static object GetLockObject()
    {
        ValueType handle = GetLockHandle();
        return handle == null ? null : ((GCHandle)handle).Target;
    }

    /// <summary>Frees the lock's handle.</summary>
    [SecurityCritical]
    internal unsafe static void FreeLockHandle()
    {
        ValueType handle = GetLockHandle();
        if (handle != null)
        {
            ((GCHandle)handle).Free();
            s_lockHandle = null;
        }
    }

    // Functions of the native module that the start-up code calls but nothing here defines.
    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static void hr();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe long ih(CWaveformDataLoader* t, int iChanIndex);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe long ii(CWaveformDataLoader* t);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void ja(CWaveformDataLoader* t);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal extern static bool ks();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal extern static bool kt();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static void kw();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void lk(b.LanguageSupport* t);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static void ln();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe int _atexit_m(delegate*<void> func);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static void _exit_callback();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static void _app_exit_callback();
}
