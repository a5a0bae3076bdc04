/*
 * Module1 keeps the process-wide and per-app-domain lifetime state of a mixed native and managed
 * module, declares its Kernel32 and NativeCore imports, and lets unmanaged structs hold managed
 * objects through GCHandles. Every handle-slot family works the same way: Alloc stores a new
 * GCHandle with a null target in the slot's first 8 bytes, Set and Get replace and read that
 * target, and Free releases the handle and zeroes the slot, so Alloc must come first and Free
 * last. Initialize raises an app-domain count and runs setup. If setup fails, Initialize undoes
 * the count through Cleanup and throws a module-load exception that carries the stored error
 * message, while DomainUnload does the matching teardown at most once per reset. A
 * reference-counted lock object, read through GetLockObject, is set up before the _initatexit
 * methods allocate their exit-callback tables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using Garrezo.WaveformFile;

internal partial class Module1
{
    /// <summary>
    /// FixedAddressValueType keeps each of these static fields at one address for the life of the
    /// app domain. This field is DomainUnload's once-only flag: 0 means teardown has not run, and
    /// Interlocked.Exchange flips it to 1 for the first caller only.
    /// </summary>
    [FixedAddressValueType]
    internal static int s_uninitialized;

    [FixedAddressValueType]
    internal static b.Progress s_initializedVtables;

    [FixedAddressValueType]
    internal static b.Progress s_initializedNative;

    /// <summary>
    /// DomainUnload does nothing while this is 0, so an unload event that arrives before
    /// initialization has been marked complete skips teardown.
    /// </summary>
    [FixedAddressValueType]
    internal static int s_initialized;

    [FixedAddressValueType]
    internal static bool s_isDefaultDomain;

    [FixedAddressValueType]
    internal static b.Progress s_initializedPerProcess;

    [FixedAddressValueType]
    internal static b.Progress s_initializedPerAppDomain;

    /// <summary>
    /// The end pointer of the app-domain exit table; _initatexit_app_domain sets it equal to the
    /// begin pointer, which marks the table as empty.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// The raw GCHandle value of the lock object, or null when none is stored; GetLockHandle turns
    /// it back into a boxed GCHandle.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static void* s_lockHandle;

    /// <summary>
    /// The number of outstanding lock references; AddLockReference restarts it at 0 when it creates
    /// a new lock, and ReleaseLockReference frees the lock handle when it returns to exactly 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int s_lockRefCount;

    /// <summary>
    /// Capacity of the app-domain exit table in entries: 32 entries of 8-byte function pointers
    /// fill the 256 bytes allocated by _initatexit_app_domain.
    /// </summary>
    [FixedAddressValueType]
    internal static ulong __exit_list_size_app_domain;

    /// <summary>
    /// Stored in encoded form through EncodePointer, so it must go through DecodePointer before
    /// anything dereferences it.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitbegin_app_domain;

    /// <summary>
    /// Reverses EncodePointer; only a value encoded by EncodePointer in the same process decodes to
    /// the original pointer.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [SuppressUnmanagedCodeSecurity]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    public unsafe static extern void* DecodePointer(void* _Ptr);

    /// <summary>
    /// Mixes a pointer with a per-process secret; the _initatexit methods use it on the exit-table
    /// begin pointers before storing them.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    public unsafe static extern void* EncodePointer(void* _Ptr);

    /// <summary>
    /// The NativeCore imports use the cdecl convention and set SetLastError, so
    /// Marshal.GetLastWin32Error can read the native error code right after a call.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe int InitCriticalSectionEx(_RTL_CRITICAL_SECTION* p0, uint p1, uint p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void AtlComModuleTerm(ATL.CAtlComModule* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe AFX_MODULE_STATE* AfxGetModuleState();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe AFX_MODULE_STATE* AfxGetStaticModuleState();

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void free(void* p0);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void DestroyParserSetupInfo(CParserSetupInfo* p0, int p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe AFX_MAINTAIN_STATE2* ConstructMaintainState(AFX_MAINTAIN_STATE2* p0, AFX_MODULE_STATE* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static unsafe void DestructMaintainState(AFX_MAINTAIN_STATE2* p0);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void delete(void* p0, ulong p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void DataParser_GetParserDataTimes(int p0, int* p1, SEGMENT_TIME_STRUCT** p2);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void DeleteArray(void* p0, ulong p1);

    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static unsafe void __std_exception_destroy(__std_exception_data* p0);

    /// <summary>
    /// Takes a byte count; memory obtained here goes back through the matching free import, not
    /// through Marshal.FreeHGlobal.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void* malloc(ulong p0);

    /// <summary>
    /// Reads the tm fields as local time and returns seconds since the Unix epoch as a 64-bit
    /// value; _mkgmtime64 below reads the same fields as UTC.
    /// </summary>
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static unsafe long _mktime64(tm* p0);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe long _mkgmtime64(tm* p0);

    /// <summary>
    /// Returns nonzero when the argument is NaN and 0 otherwise.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static int _isnan(double p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static int AfxIsModuleDll();

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe int InternalDllMain(HINSTANCE__* p0, uint p1, void* p2);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static unsafe HINSTANCE__* AfxGetInstanceHandleHelper();

    /// <summary>
    /// ConstructPostRawDllMain and DestructPostRawDllMain call this with reason 1 and reason 0, the
    /// Windows values for process attach and process detach, passing null for both the instance and
    /// the reserved argument.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe int RawDllMain(HINSTANCE__* p0, uint p1, void* p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void* _getFiberPtrId();

    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static void _cexit();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static void Sleep(uint p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static void abort();

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static void __security_init_cookie();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void terminate();

    /// <summary>
    /// Does no work and returns 0 in every case.
    /// </summary>
    internal static int _AfxInitManaged()
    {
        return 0;
    }

    /// <summary>
    /// The callback is passed as a static function pointer rather than a delegate, so there is no
    /// delegate object that has to be kept alive for the callback to stay valid.
    /// </summary>
    internal unsafe static void RegisterExitCallback()
    {
        _atexit_m((delegate*<void>)(&hr));
    }

    internal static void ClrInit()
    {
    }

    /// <summary>
    /// Converts the value from ih into a per-second rate by dividing 1e9 by it. For example,
    /// 1,000,000 gives 1000.0. The value becomes a float before the division, so it loses precision
    /// above 2^24, and a value of 0 gives positive infinity instead of throwing.
    /// </summary>
    internal unsafe static float GetChannelSampleRate(CWaveformDataLoader* t, int iChanIndex)
    {
        return (float)(1000000000.0 / (float)ih(t, iChanIndex));
    }

    internal unsafe static float GetSampleRate(CWaveformDataLoader* t)
    {
        // Same arithmetic as GetChannelSampleRate, using the value from ii; for example, 250,000
        // gives 4000.0.
        return (float)(1000000000.0 / (float)ii(t));
    }

    internal unsafe static long GetChannelTimeOffset(CWaveformDataLoader* t, int iChanIndex)
    {
        // Returns 0 for every loader and every channel index; neither argument is read.
        return 0L;
    }

    internal unsafe static long GetTimeZeroTicks(CWaveformDataLoader* t)
    {
        // Reads the loader pointer as a ReaderHandleSlot, so the loader's first 8 bytes must hold
        // the reader's GCHandle. A zero slot makes the handle conversion throw
        // InvalidOperationException, and a null target throws when TimeZero is read.
        return GetReaderTarget((ReaderHandleSlot*)t).TimeZero.Ticks;
    }

    /// <summary>
    /// Leaves the loader untouched; only Close has an effect.
    /// </summary>
    internal unsafe static void Release(CWaveformDataLoader* t)
    {
    }

    internal unsafe static void Close(CWaveformDataLoader* t)
    {
        ja(t);
    }

    [SecuritySafeCritical]
    internal unsafe static object GetObjectTarget(ObjectHandleSlot* t)
    {
        // Reads the slot's first 8 bytes as a GCHandle value. A slot that is still zero, either
        // before Alloc or after Free, makes the cast on the next line throw
        // InvalidOperationException.
        IntPtr pointer = new IntPtr(*(long*)t);
        GCHandle handle = (GCHandle)pointer;
        return handle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static ObjectHandleSlot* SetObjectTarget(ObjectHandleSlot* t, object value)
    {
        // GCHandle is a struct, but setting Target on this local copy updates the shared handle
        // entry, so every later Get on the same slot sees the new object.
        IntPtr pointer = new IntPtr(*(long*)t);
        GCHandle handle = (GCHandle)pointer;
        handle.Target = value;
        return t;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void FreeObjectHandle(ObjectHandleSlot* t)
    {
        // Zeroing the slot after Free makes any later Get, Set or second Free throw on the zero
        // value rather than act on a released handle.
        IntPtr pointer = new IntPtr(*(long*)t);
        ((GCHandle)pointer).Free();
        *(long*)t = 0L;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static ObjectHandleSlot* AllocObjectHandle(ObjectHandleSlot* t)
    {
        // Creates a normal, unpinned handle with a null target, which keeps whatever object is
        // later set alive until Free. The slot's previous contents are overwritten without being
        // read, so this must run once per slot and be paired with one Free.
        IntPtr pointer = (IntPtr)GCHandle.Alloc(null);
        *(long*)t = (long)pointer;
        return t;
    }

    [SecuritySafeCritical]
    internal unsafe static Dictionary<long, ChannelDataSegments> GetSegmentsTarget(SegmentsHandleSlot* t)
    {
        IntPtr pointer = new IntPtr(*(long*)t);
        GCHandle handle = (GCHandle)pointer;
        // A null target returns null. A target of another type makes this cast throw
        // InvalidCastException.
        return (Dictionary<long, ChannelDataSegments>)handle.Target;
    }

    /// <summary>
    /// Performs the same steps as GetSegmentsTarget, so the two return the same dictionary.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static Dictionary<long, ChannelDataSegments> GetSegments(SegmentsHandleSlot* t)
    {
        IntPtr pointer = new IntPtr(*(long*)t);
        GCHandle handle = (GCHandle)pointer;
        return (Dictionary<long, ChannelDataSegments>)handle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static SegmentsHandleSlot* SetSegments(SegmentsHandleSlot* t, Dictionary<long, ChannelDataSegments> value)
    {
        // Replaces the dictionary held by the handle while the slot keeps the same handle value;
        // passing null lets the old dictionary be collected but leaves the handle allocated.
        IntPtr pointer = new IntPtr(*(long*)t);
        GCHandle handle = (GCHandle)pointer;
        handle.Target = value;
        return t;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeSegmentsHandle(SegmentsHandleSlot* t)
    {
        // After this call the slot must go through AllocSegmentsHandle again before any Get or
        // Set.
        IntPtr pointer = new IntPtr(*(long*)t);
        ((GCHandle)pointer).Free();
        *(long*)t = 0L;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static SegmentsHandleSlot* AllocSegmentsHandle(SegmentsHandleSlot* t)
    {
        IntPtr pointer = (IntPtr)GCHandle.Alloc(null);
        *(long*)t = (long)pointer;
        return t;
    }

    [SecuritySafeCritical]
    internal unsafe static Dictionary<int, int> GetIntMapTarget(IntMapHandleSlot* t)
    {
        // Uses the same slot layout as every other family: one 64-bit GCHandle value at the start
        // of the struct.
        IntPtr pointer = new IntPtr(*(long*)t);
        GCHandle handle = (GCHandle)pointer;
        return (Dictionary<int, int>)handle.Target;
    }

    [SecuritySafeCritical]
    internal unsafe static Dictionary<int, int> GetIntMap(IntMapHandleSlot* t)
    {
        IntPtr pointer = new IntPtr(*(long*)t);
        GCHandle handle = (GCHandle)pointer;
        return (Dictionary<int, int>)handle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static IntMapHandleSlot* SetIntMap(IntMapHandleSlot* t, Dictionary<int, int> value)
    {
        IntPtr pointer = new IntPtr(*(long*)t);
        GCHandle handle = (GCHandle)pointer;
        handle.Target = value;
        return t;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeIntMapHandle(IntMapHandleSlot* t)
    {
        IntPtr pointer = new IntPtr(*(long*)t);
        ((GCHandle)pointer).Free();
        *(long*)t = 0L;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static IntMapHandleSlot* AllocIntMapHandle(IntMapHandleSlot* t)
    {
        IntPtr pointer = (IntPtr)GCHandle.Alloc(null);
        *(long*)t = (long)pointer;
        return t;
    }

    /// <summary>
    /// The stored IntPtr values are plain numbers to the garbage collector, so whatever they point
    /// to is not kept alive by this dictionary.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static Dictionary<int, IntPtr> GetPointerMapTarget(PointerMapHandleSlot* t)
    {
        IntPtr pointer = new IntPtr(*(long*)t);
        GCHandle handle = (GCHandle)pointer;
        return (Dictionary<int, IntPtr>)handle.Target;
    }

    [SecuritySafeCritical]
    internal unsafe static Dictionary<int, IntPtr> GetPointerMap(PointerMapHandleSlot* t)
    {
        IntPtr pointer = new IntPtr(*(long*)t);
        GCHandle handle = (GCHandle)pointer;
        return (Dictionary<int, IntPtr>)handle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static PointerMapHandleSlot* SetPointerMap(PointerMapHandleSlot* t, Dictionary<int, IntPtr> value)
    {
        IntPtr pointer = new IntPtr(*(long*)t);
        GCHandle handle = (GCHandle)pointer;
        handle.Target = value;
        return t;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreePointerMapHandle(PointerMapHandleSlot* t)
    {
        IntPtr pointer = new IntPtr(*(long*)t);
        ((GCHandle)pointer).Free();
        *(long*)t = 0L;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal unsafe static PointerMapHandleSlot* AllocPointerMapHandle(PointerMapHandleSlot* t)
    {
        IntPtr pointer = (IntPtr)GCHandle.Alloc(null);
        *(long*)t = (long)pointer;
        return t;
    }

    [SecuritySafeCritical]
    internal unsafe static Dictionary<int, long> GetLongMapTarget(LongMapHandleSlot* t)
    {
        IntPtr pointer = new IntPtr(*(long*)t);
        GCHandle handle = (GCHandle)pointer;
        return (Dictionary<int, long>)handle.Target;
    }

    /// <summary>
    /// Performs the same steps as GetLongMapTarget.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static Dictionary<int, long> GetLongMap(LongMapHandleSlot* t)
    {
        IntPtr pointer = new IntPtr(*(long*)t);
        GCHandle handle = (GCHandle)pointer;
        return (Dictionary<int, long>)handle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static LongMapHandleSlot* SetLongMap(LongMapHandleSlot* t, Dictionary<int, long> value)
    {
        IntPtr pointer = new IntPtr(*(long*)t);
        GCHandle handle = (GCHandle)pointer;
        handle.Target = value;
        return t;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void FreeLongMapHandle(LongMapHandleSlot* t)
    {
        IntPtr pointer = new IntPtr(*(long*)t);
        ((GCHandle)pointer).Free();
        *(long*)t = 0L;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static LongMapHandleSlot* AllocLongMapHandle(LongMapHandleSlot* t)
    {
        IntPtr pointer = (IntPtr)GCHandle.Alloc(null);
        *(long*)t = (long)pointer;
        return t;
    }

    /// <summary>
    /// GetTimeZeroTicks reaches the reader through this method by casting the loader pointer to a
    /// ReaderHandleSlot.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static WaveformDatasetReader GetReaderTarget(ReaderHandleSlot* t)
    {
        IntPtr pointer = new IntPtr(*(long*)t);
        GCHandle handle = (GCHandle)pointer;
        return (WaveformDatasetReader)handle.Target;
    }

    [SecuritySafeCritical]
    internal unsafe static WaveformDatasetReader GetReader(ReaderHandleSlot* t)
    {
        IntPtr pointer = new IntPtr(*(long*)t);
        GCHandle handle = (GCHandle)pointer;
        return (WaveformDatasetReader)handle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static ReaderHandleSlot* SetReader(ReaderHandleSlot* t, WaveformDatasetReader value)
    {
        IntPtr pointer = new IntPtr(*(long*)t);
        GCHandle handle = (GCHandle)pointer;
        handle.Target = value;
        return t;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeReaderHandle(ReaderHandleSlot* t)
    {
        // Releases the handle that keeps the reader reachable; the reader object itself is not
        // closed or disposed here.
        IntPtr pointer = new IntPtr(*(long*)t);
        ((GCHandle)pointer).Free();
        *(long*)t = 0L;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal unsafe static ReaderHandleSlot* AllocReaderHandle(ReaderHandleSlot* t)
    {
        IntPtr pointer = (IntPtr)GCHandle.Alloc(null);
        *(long*)t = (long)pointer;
        return t;
    }

    /// <summary>
    /// Sends the attach reason to RawDllMain and returns t without writing to it, so the struct
    /// only marks where attach runs. DestructPostRawDllMain sends the detach reason and must come
    /// after this call.
    /// </summary>
    internal unsafe static PostRawDllMain* ConstructPostRawDllMain(PostRawDllMain* t)
    {
        RawDllMain(null, 1u, null);
        return t;
    }

    internal unsafe static void DestructPostRawDllMain()
    {
        RawDllMain(null, 0u, null);
    }

    internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
    {
        // Keeps both failures: the exception that stopped the load is passed as the inner
        // exception, and the one raised during cleanup is passed as the nested exception. The
        // nested exception may be null when a non-Exception object was thrown.
        throw new b.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void ThrowModuleLoadException(string errorMessage)
    {
        throw new b.ModuleLoadException(errorMessage);
    }

    internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
    {
        throw new b.ModuleLoadException(errorMessage, innerException);
    }

    /// <summary>
    /// Adds the handler to the uninitializer's event list; InitializeUninitializer uses this to
    /// hook DomainUnload.
    /// </summary>
    internal static void RegisterModuleUninitializer(EventHandler handler)
    {
        b.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code()
    {
        // Returns false for any reason value at or below 1, so 0 and 1 both give false while 2
        // gives true.
        if (__scrt_native_dllmain_reason <= 1)
        {
            return false;
        }
        return true;
    }

    [SecuritySafeCritical]
    internal unsafe static int DefaultDomainCallback(void* cookie)
    {
        // The cookie is ignored and the result is 0 in every case; KeepAlive on a boxed constant
        // has no effect on any live object.
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    [SecuritySafeCritical]
    internal static bool NeedsNativeInitialization()
    {
        // Returns true in two cases: when ks() holds and per-process native setup has not been
        // done, or when kt() holds, native setup has not been done and the startup state is still
        // uninitialized. For example, ks() true with s_nativePerProcessInitialized false gives
        // true whatever the second group says.
        if ((!ks() || s_nativePerProcessInitialized) && (!kt() || s_nativeInitialized || __scrt_current_native_startup_state != __scrt_native_startup_state.uninitialized))
        {
            return false;
        }
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsEntered()
    {
        return s_entered;
    }

    /// <summary>
    /// The Reset methods each put one flag back to its starting value, 0, false or NotStarted,
    /// without taking any lock, so a later initialization pass starts over.
    /// </summary>
    internal static void ResetInitialized()
    {
        s_initialized = 0;
    }

    internal static void ResetUninitialized()
    {
        s_uninitialized = 0;
    }

    internal static void ResetIsDefaultDomain()
    {
        s_isDefaultDomain = false;
    }

    internal static void ResetInitializedPerProcess()
    {
        s_initializedPerProcess = b.Progress.NotStarted;
    }

    internal static void ResetInitializedVtables()
    {
        s_initializedVtables = b.Progress.NotStarted;
    }

    internal static void ResetInitializedPerAppDomain()
    {
        s_initializedPerAppDomain = b.Progress.NotStarted;
    }

    internal static void ResetInitializedNative()
    {
        s_initializedNative = b.Progress.NotStarted;
    }

    [SecuritySafeCritical]
    internal unsafe static void InitializeDefaultAppDomain(b.LanguageSupport* t)
    {
        // The message is stored before the step that can fail, so if kw throws, Initialize's catch
        // reads this text through GetErrorMessage and reports the stage that was reached.
        SetErrorMessage((ErrorMessageHandleSlot*)t, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        kw();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void InitializeUninitializer(b.LanguageSupport* t)
    {
        // Follows the same pattern: the stage message is stored first, then DomainUnload is
        // registered to run on module unload.
        SetErrorMessage((ErrorMessageHandleSlot*)t, "The C++ module failed to load during registration for the unload events.\n");
        RegisterModuleUninitializer(DomainUnload);
    }

    [SecurityCritical]
    internal static void UninitializeAppDomain()
    {
        // Shared by DomainUnload and Cleanup, so normal unload and failed load run the same
        // app-domain exit step.
        _app_exit_callback();
    }

    [SecurityCritical]
    internal unsafe static int UninitializeDefaultDomainCallback(void* cookie)
    {
        // The order matters. Exit callbacks run first, then the per-process flag is cleared.
        // _cexit runs and the startup state returns to uninitialized only when this module started
        // the native runtime. With all flags cleared, NeedsNativeInitialization can report true
        // again.
        _exit_callback();
        s_nativePerProcessInitialized = false;
        if (s_nativeStartedHere)
        {
            _cexit();
            __scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
            s_nativeStartedHere = false;
        }
        s_nativeInitialized = false;
        return 0;
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [PrePrepareMethod]
    [SecurityCritical]
    internal static void DomainUnload(object source, EventArgs arguments)
    {
        // Teardown runs only when initialization was marked done and this caller is the first to
        // swap s_uninitialized from 0 to 1, so repeated or concurrent unload events do it once.
        // The decrement that reaches 0 identifies the last app domain, which alone calls ln.
        if (s_initialized != 0 && Interlocked.Exchange(ref s_uninitialized, 1) == 0)
        {
            bool lastDomain = Interlocked.Decrement(ref s_appDomainCount) == 0;
            UninitializeAppDomain();
            if (lastDomain)
            {
                ln();
            }
        }
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal unsafe static void Cleanup(b.LanguageSupport* t, Exception innerException)
    {
        // Does the same decrement and teardown as DomainUnload but without the once-only guard,
        // because Initialize calls it only after its own increment. A failure here is rethrown
        // together with the original load exception so neither is lost.
        try
        {
            bool lastDomain = Interlocked.Decrement(ref s_appDomainCount) == 0;
            UninitializeAppDomain();
            if (lastDomain)
            {
                ln();
            }
        }
        catch (Exception ex)
        {
            ThrowNestedModuleLoadException(innerException, ex);
        }
        catch
        {
            ThrowNestedModuleLoadException(innerException, null);
        }
    }

    [SecurityCritical]
    internal unsafe static b.LanguageSupport* ConstructLanguageSupport(b.LanguageSupport* t)
    {
        // The LanguageSupport struct begins with the error-message slot, so this must run before
        // Initialize, whose first step writes that slot. DestructLanguageSupport releases it.
        AllocErrorMessageHandle((ErrorMessageHandleSlot*)t);
        return t;
    }

    [SecurityCritical]
    internal unsafe static void DestructLanguageSupport(b.LanguageSupport* t)
    {
        FreeErrorMessageHandle((ErrorMessageHandleSlot*)t);
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void Initialize(b.LanguageSupport* t)
    {
        // Records whether the app-domain count was raised, so the catch undoes only a count that
        // really went up. For example, if SetErrorMessage throws, countRaised is still false and
        // Cleanup is skipped.
        bool countRaised = false;
        // Prepares the handlers of the following try ahead of time, so the catch blocks can still
        // run under low-resource conditions.
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            SetErrorMessage((ErrorMessageHandleSlot*)t, "The C++ module failed to load.\n");
            // The empty try with a finally makes the increment and the countRaised update run as one step
            // that a thread abort cannot split, which keeps the count and countRaised in agreement.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref s_appDomainCount);
                countRaised = true;
            }
            lk(t);
        }
        catch (Exception ex)
        {
            if (countRaised)
            {
                Cleanup(t, ex);
            }
            // If Cleanup itself fails, it throws a nested module-load exception and this line is
            // never reached. Otherwise the thrown exception carries the last stage message stored
            // in t.
            ThrowModuleLoadException(GetErrorMessage((ErrorMessageHandleSlot*)t), ex);
        }
        catch
        {
            if (countRaised)
            {
                Cleanup(t, null);
            }
            ThrowModuleLoadException(GetErrorMessage((ErrorMessageHandleSlot*)t), null);
        }
    }

    [SecuritySafeCritical]
    internal unsafe static string GetErrorMessage(ErrorMessageHandleSlot* t)
    {
        IntPtr pointer = new IntPtr(*(long*)t);
        GCHandle handle = (GCHandle)pointer;
        return (string)handle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static ErrorMessageHandleSlot* SetErrorMessage(ErrorMessageHandleSlot* t, string value)
    {
        IntPtr pointer = new IntPtr(*(long*)t);
        GCHandle handle = (GCHandle)pointer;
        handle.Target = value;
        return t;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void FreeErrorMessageHandle(ErrorMessageHandleSlot* t)
    {
        IntPtr pointer = new IntPtr(*(long*)t);
        ((GCHandle)pointer).Free();
        *(long*)t = 0L;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static ErrorMessageHandleSlot* AllocErrorMessageHandle(ErrorMessageHandleSlot* t)
    {
        IntPtr pointer = (IntPtr)GCHandle.Alloc(null);
        *(long*)t = (long)pointer;
        return t;
    }

    /// <summary>
    /// Returns the handle boxed so that null can stand for "no lock handle stored".
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static ValueType GetLockHandle()
    {
        if (s_lockHandle != null)
        {
            IntPtr value = new IntPtr(s_lockHandle);
            return (ValueType)GCHandle.FromIntPtr(value);
        }
        return null;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void CreateLock(object value)
    {
        // Clearing the raw handle first drops any earlier handle value, so it is not reused before
        // SetLockObject runs.
        s_lockHandle = null;
        SetLockObject(value);
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    [SecurityCritical]
    internal static bool IsLockInitialized()
    {
        // The lock counts as initialized only while GetLockObject returns a non-null object.
        if (GetLockObject() == null)
        {
            return false;
        }
        return true;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void AddLockReference()
    {
        // The first reference creates a fresh lock object and restarts the count at 0, and the
        // increment then makes it 1. Two calls leave the count at 2, and two matching
        // ReleaseLockReference calls bring it back to 0 and free the handle.
        if (!IsLockInitialized())
        {
            CreateLock(new object());
            s_lockRefCount = 0;
        }
        s_lockRefCount++;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ReleaseLockReference()
    {
        // Each call must match an earlier AddLockReference, because the handle is freed only when
        // the count lands exactly on 0. The decrement is not atomic.
        s_lockRefCount--;
        if (s_lockRefCount == 0)
        {
            FreeLockHandle();
        }
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void EnterLock()
    {
        // Monitor.Enter throws ArgumentNullException if no lock object exists; TryEnterLock checks
        // for the lock first.
        Monitor.Enter(GetLockObject());
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ExitLock()
    {
        Monitor.Exit(GetLockObject());
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryEnterLock()
    {
        // Returns false at once when no lock exists. Otherwise it blocks until the monitor is
        // entered and returns true; the caller must then call TryExitLock or ExitLock.
        bool result = false;
        if (IsLockInitialized())
        {
            EnterLock();
            result = true;
        }
        return result;
    }

    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    [DebuggerStepThrough]
    internal static bool TryExitLock()
    {
        bool result = false;
        if (IsLockInitialized())
        {
            ExitLock();
            result = true;
        }
        return result;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool InitializeLockReference()
    {
        // Adds one reference, creating the lock if needed, and then reports whether a lock object
        // now exists.
        AddLockReference();
        return IsLockInitialized();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ReleaseLock()
    {
        ReleaseLockReference();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static int _initatexit_m()
    {
        int result = 0;
        // Allocates 256 bytes, enough for 32 eight-byte function pointers, and stores the begin
        // pointer encoded. The end pointer copies that encoded value, which marks the table as
        // empty. The method returns 1 on success and 0 when no lock exists; AllocHGlobal throws
        // OutOfMemoryException if the allocation fails.
        if (InitializeLockReference() == true)
        {
            IntPtr intPtr = Marshal.AllocHGlobal(256);
            __onexitbegin_m = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size = 32uL;
            result = 1;
        }
        return result;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static int _initatexit_app_domain()
    {
        // Sets up the app-domain table the same way as _initatexit_m, but returns 1 even when the
        // lock check fails and no table was allocated.
        if (InitializeLockReference() == true)
        {
            IntPtr intPtr = Marshal.AllocHGlobal(256);
            __onexitbegin_app_domain = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32uL;
        }
        return 1;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        // Returns the handle of the module that defines b.ThisModule; ResolveMethodToken resolves
        // its tokens against this module.
        return typeof(b.ThisModule).Module.ModuleHandle;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static delegate*<void*> ResolveMethodToken(delegate*<void*> methodToken)
    {
        // The function-pointer value is treated as a metadata method token, and the int cast keeps
        // only its low 32 bits. The token is resolved in this module, and the method's native
        // entry point is returned as a function pointer.
        ModuleHandle moduleHandle = GetThisModuleHandle();
        RuntimeMethodHandle runtimeMethodHandle = moduleHandle.ResolveMethodHandle((int)methodToken);
        IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }
}
