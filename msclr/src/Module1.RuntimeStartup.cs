/*
 * Holds module-level runtime support: pointer pass-through and store helpers used by native
 * container code, helpers that release native strings and handles, and the startup and shutdown
 * sequence of the mixed-mode module. Loading goes through InitializeModule, which stores an error
 * message in a GCHandle-backed slot, counts the module reference in efl and calls hfi. On failure
 * it undoes the count and rethrows as a load exception carrying that message. Domain unload runs
 * the app exit callback once, guarded by efm and efd, and calls hfl when the reference count
 * reaches zero. A reference-counted lock object, created on first acquire, guards exit-list setup.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using ATL;
using NativeInterop;

internal partial class Module1
{
	/// <summary>
	/// Returns a fixed maximum regardless of the allocator argument.
	/// </summary>
	internal static unsafe ulong GetMaxAllocationSize(IntElementAllocator* allocator)
	{
		return 0x3FFFFFFFFFFFFFFFul;
	}

	internal static unsafe IteratorBaseAllocator* CastToBclPointer(IteratorBasePair* value)
	{
		return (IteratorBaseAllocator*)value;
	}

	/// <summary>
	/// Writes the pointer into the first pointer-sized field of the list storage and returns the
	/// list for chaining.
	/// </summary>
	internal static unsafe AnalysesList* StorePointerValue(AnalysesList* list, CRvwAnalyses* pointer)
	{
		*(CRvwAnalyses**)list = pointer;
		return list;
	}

	internal static unsafe int* PassThroughIntPointer2(int* value)
	{
		return value;
	}

	internal static unsafe int* PassThroughIntAddress(int* pointer)
	{
		return pointer;
	}

	/// <summary>
	/// The allocator is ignored; a null target skips the copy, and value is dereferenced only when
	/// target is non-null.
	/// </summary>
	internal static unsafe void AssignIfNotNull(IntAllocator* allocator, int* target, int* value)
	{
		if (target != null)
		{
			*target = *value;
		}
	}

	internal static unsafe void AssignIfNotNullAlternate(IntAllocator* allocator, int* target, int* value)
	{
		if (target != null)
		{
			*target = *value;
		}
	}

	internal static unsafe CRvwAnalyses* PassThroughReviewPointer(CRvwAnalyses* value)
	{
		return value;
	}

	/// <summary>
	/// Takes a range and an allocator but frees nothing, since int elements need no teardown.
	/// </summary>
	internal static unsafe void NoOpDeallocateRange(int* first, int* last, IntAllocator* allocator)
	{
	}

	internal static unsafe IntAllocator* PassThroughKkPointer(IntAllocator* value)
	{
		return value;
	}

	internal static unsafe IntElementAllocator* PassThroughMgPointer(IntElementAllocator* value)
	{
		return value;
	}

	internal static unsafe int* PassThroughArgPointer(int* argument)
	{
		return argument;
	}

	/// <summary>
	/// The tag parameter only selects this overload; the stored pointer is read from source.
	/// </summary>
	internal static unsafe AnalysesListIterator* StorePointerFromAddress(AnalysesListIterator* iterator, _Zero_then_variadic_args_t tag, CRvwAnalyses** source)
	{
		*(CRvwAnalyses**)iterator = *source;
		return iterator;
	}

	internal static unsafe void AssignIfNotNullMg(IntElementAllocator* allocator, int* target, int* value)
	{
		if (target != null)
		{
			*target = *value;
		}
	}

	internal static unsafe void AssignIfNotNullMgAlternate(IntElementAllocator* allocator, int* target, int* value)
	{
		if (target != null)
		{
			*target = *value;
		}
	}

	internal static unsafe void NoOpDeallocate(int* first, int* last, IntAllocator* allocator, CopyPolicy policy)
	{
	}

	internal static unsafe CRvwAnalyses** PassThroughReviewAddress(CRvwAnalyses** argument)
	{
		return argument;
	}

	internal static unsafe void AssignIfNotNullMgThird(IntElementAllocator* allocator, int* target, int* value)
	{
		if (target != null)
		{
			*target = *value;
		}
	}

	internal static unsafe void AssignIfNotNullMgFourth(IntElementAllocator* allocator, int* target, int* value)
	{
		if (target != null)
		{
			*target = *value;
		}
	}

	internal static unsafe int* PassThroughSourcePointer(int* source)
	{
		return source;
	}

	internal static unsafe int** StorePointerAddress(int** destination, int* source)
	{
		*destination = source;
		return destination;
	}

	internal static unsafe NativeStringEntry* PassThroughAhpPointer(NativeStringEntry* pointer)
	{
		return pointer;
	}

	/// <summary>
	/// Treats the entry as a NativeHandleValue and releases it; the allocator is unused.
	/// </summary>
	internal static unsafe void ReleaseBcjHandle(EntryAllocator* allocator, NativeStringEntry* pointer)
	{
		DestroyNativeString((NativeHandleValue*)pointer);
	}

	internal static unsafe _Really_trivial_ptr_iterator_tag* PassThroughIteratorTag(_Really_trivial_ptr_iterator_tag* tag, int** first, int** last)
	{
		return tag;
	}

	internal static unsafe void ReleaseBcnHandle(EntryArrayAllocator* allocator, NativeStringEntry* pointer)
	{
		DestroyNativeString((NativeHandleValue*)pointer);
	}

	internal static unsafe void ReleaseBcnHandleAlternate(EntryArrayAllocator* allocator, NativeStringEntry* pointer)
	{
		DestroyNativeString((NativeHandleValue*)pointer);
	}

	/// <summary>
	/// Always releases the string contents; bit 0 of flags also frees the 16-byte entry itself, and
	/// the pointer is returned either way.
	/// </summary>
	internal static unsafe void* ReleaseAndFree(NativeStringEntry* pointer, uint flags)
	{
		DestroyNativeString((NativeHandleValue*)pointer);
		if ((flags & 1u) != 0u)
		{
			delete((void*)pointer, 16ul);
		}
		return (void*)pointer;
	}

	internal static unsafe void RegisterExitHandler()
	{
		// Registers FinalizeRuntime with _atexit_m so module statics are released at exit.
		_atexit_m(&FinalizeRuntime);
	}

	internal static void FinalizeRuntime()
	{
		ReleaseModuleStatics();
		// The flag is set after the release, so it becomes true only once ReleaseModuleStatics has
		// returned.
		moduleStaticsReleased = true;
	}

	internal static void ThrowNestedLoadFailure(Exception innerException, Exception nestedException)
	{
		throw new b.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
	}

	internal static void ThrowLoadFailure(string errorMessage)
	{
		throw new b.ModuleLoadException(errorMessage);
	}

	internal static void ThrowLoadFailure(string errorMessage, Exception innerException)
	{
		throw new b.ModuleLoadException(errorMessage, innerException);
	}

	internal static void AddUninitializeHandler(EventHandler handler)
	{
		b.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
	}

	internal static bool __scrt_is_safe_for_managed_code()
	{
		return __scrt_native_dllmain_reason > 1u;
	}

	[SecuritySafeCritical]
	internal static unsafe int ExitCallbackNoOp(void* cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	[SecuritySafeCritical]
	internal static bool IsNativeStartupActive()
	{
		return (heq() && !efk) || (her() && !efq && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized);
	}

	internal static bool IsInitialized()
	{
		return efi;
	}

	internal static void ResetPendingCount()
	{
		efm = 0;
	}

	internal static void ResetRetryCount()
	{
		efd = 0;
	}

	internal static void ClearPendingFlag()
	{
		efo = false;
	}

	internal static void ResetProgressP()
	{
		efp = b.Progress.NotStarted;
	}

	internal static void ResetProgressF()
	{
		eff = b.Progress.NotStarted;
	}

	internal static void ResetProgressR()
	{
		efr = b.Progress.NotStarted;
	}

	internal static void ResetProgressH()
	{
		efh = b.Progress.NotStarted;
	}

	[SecuritySafeCritical]
	internal static unsafe void InitializeDefaultDomain(b.LanguageSupport* support)
	{
		// The stored text is what GetGCHandleTarget later returns as the load-failure message, so
		// it is set before the step it describes.
		SetGCHandleTarget((bei*)support, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		heu();
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe void RegisterUnloadEvents(b.LanguageSupport* support)
	{
		SetGCHandleTarget((bei*)support, "The C++ module failed to load during registration for the unload events.\n");
		AddUninitializeHandler(new EventHandler(OnDomainUnload));
	}

	[SecurityCritical]
	internal static void RunAppExitCallback()
	{
		_app_exit_callback();
	}

	[SecurityCritical]
	internal static unsafe int ExitCallbackCleanup(void* cookie)
	{
		// The _cexit branch is guarded by efn and clears it, so native teardown runs at most once
		// even if this callback runs again.
		_exit_callback();
		efk = false;
		if (efn)
		{
			_cexit();
			__scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
			efn = false;
		}
		efq = false;
		return 0;
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	[PrePrepareMethod]
	internal static void OnDomainUnload(object sender, EventArgs e)
	{
		// Interlocked.Exchange lets only the first caller that finds efd at 0 run the exit path,
		// so repeated unload events do nothing; ResetRetryCount re-arms it.
		if (efm != 0 && Interlocked.Exchange(ref efd, 1) == 0)
		{
			// Decrementing first decides atomically whether this is the last reference, e.g. efl
			// going 1 -> 0 runs hfl after the callback, while 2 -> 1 does not.
			bool isLastReference = Interlocked.Decrement(ref efl) == 0;
			RunAppExitCallback();
			if (isLastReference)
			{
				hfl();
			}
		}
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe void HandleUnloadFailure(b.LanguageSupport* support, Exception innerException)
	{
		// Mirrors the unload path for a load that failed after efl was incremented; an exception
		// here is wrapped together with the original one in a nested load failure.
		try
		{
			bool isLastReference = Interlocked.Decrement(ref efl) == 0;
			RunAppExitCallback();
			if (isLastReference)
			{
				hfl();
			}
		}
		catch (Exception nestedException)
		{
			ThrowNestedLoadFailure(innerException, nestedException);
		}
	}

	[SecurityCritical]
	internal static unsafe b.LanguageSupport* AllocateLanguageHandle(b.LanguageSupport* support)
	{
		AllocateGCHandle((bei*)support);
		return support;
	}

	[SecurityCritical]
	internal static unsafe void FreeLanguageHandle(b.LanguageSupport* support)
	{
		FreeGCHandle((bei*)support);
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe void InitializeModule(b.LanguageSupport* support)
	{
		bool countIncremented = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			SetGCHandleTarget((bei*)support, "The C++ module failed to load.\n");
			// The increment sits in the finally of an empty try inside a constrained region, so it
			// cannot be interrupted between incrementing efl and setting countIncremented, which
			// tells the catch whether to undo it.
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref efl);
				countIncremented = true;
			}
			hfi(support);
		}
		catch (Exception exception)
		{
			if (countIncremented)
			{
				HandleUnloadFailure(support, exception);
			}
			// Reads back the stage message last stored by SetGCHandleTarget, so the thrown load
			// exception names the step that failed.
			ThrowLoadFailure(GetGCHandleTarget((bei*)support), exception);
		}
	}

	[SecuritySafeCritical]
	internal static unsafe string GetGCHandleTarget(bei* handle)
	{
		// The first eight bytes of the struct hold the GCHandle as an integer; casting the IntPtr
		// to GCHandle recovers it.
		IntPtr pointer = new IntPtr(*(long*)handle);
		GCHandle gcHandle = (GCHandle)pointer;
		return (string)gcHandle.Target;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static unsafe bei* SetGCHandleTarget(bei* handle, string target)
	{
		IntPtr pointer = new IntPtr(*(long*)handle);
		GCHandle gcHandle = (GCHandle)pointer;
		gcHandle.Target = target;
		return handle;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static unsafe void FreeGCHandle(bei* handle)
	{
		IntPtr pointer = new IntPtr(*(long*)handle);
		GCHandle gcHandle = (GCHandle)pointer;
		// Frees the handle and zeroes the stored value so the slot no longer refers to a freed
		// handle.
		gcHandle.Free();
		*(long*)handle = 0L;
	}

	[DebuggerStepThrough]
	[SecuritySafeCritical]
	internal static unsafe bei* AllocateGCHandle(bei* handle)
	{
		// Allocates a normal handle with no target; SetGCHandleTarget later fills in the message
		// string.
		IntPtr pointer = (IntPtr)GCHandle.Alloc(null);
		*(void**)handle = pointer.ToPointer();
		return handle;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static unsafe ValueType GetStoredValue()
	{
		// ehs is null until set, and then null is returned; otherwise the pointer is rewrapped as
		// a boxed GCHandle.
		if (ehs != null)
		{
			IntPtr pointer = new IntPtr(ehs);
			return GCHandle.FromIntPtr(pointer);
		}
		return null;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static unsafe void SetStoredValue(object value)
	{
		ehs = null;
		hfx(value);
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static bool HasStoredValue()
	{
		return hfy() != null;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void IncrementLockCount()
	{
		// The first acquire creates the lock object and starts the count at zero before
		// incrementing, so the count runs 1, 2, ... per acquire; DecrementLockCount calls hfz when
		// it returns to 0.
		if (!HasStoredValue())
		{
			SetStoredValue(new object());
			eht = 0;
		}
		eht = eht + 1;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void DecrementLockCount()
	{
		eht = eht - 1;
		if (eht == 0)
		{
			hfz();
		}
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void EnterMonitor()
	{
		Monitor.Enter(hfy());
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void ExitMonitor()
	{
		Monitor.Exit(hfy());
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static bool TryEnterMonitor()
	{
		// Enters the monitor only if a lock object exists, and reports whether it did so the
		// caller knows whether to exit.
		bool entered = false;
		if (HasStoredValue())
		{
			EnterMonitor();
			entered = true;
		}
		return entered;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static bool TryExitMonitor()
	{
		bool exited = false;
		if (HasStoredValue())
		{
			ExitMonitor();
			exited = true;
		}
		return exited;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static bool TryAcquireLock()
	{
		IncrementLockCount();
		return HasStoredValue();
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void ReleaseLock()
	{
		DecrementLockCount();
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe int _initatexit_m()
	{
		int result = 0;
		if (TryAcquireLock())
		{
			// A 256-byte block is recorded as room for 32 exit entries; begin and end start equal,
			// meaning the list is empty, and begin is stored encoded through EncodePointer.
			IntPtr buffer = Marshal.AllocHGlobal(256);
			__onexitbegin_m = (delegate*<void>*)EncodePointer(buffer.ToPointer());
			__onexitend_m = __onexitbegin_m;
			__exit_list_size = 32ul;
			result = 1;
		}
		return result;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static unsafe int _initatexit_app_domain()
	{
		if (TryAcquireLock())
		{
			IntPtr buffer = Marshal.AllocHGlobal(256);
			__onexitbegin_app_domain = (delegate*<void>*)EncodePointer(buffer.ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32ul;
		}
		return 1;
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	internal static unsafe void __ehvec_dtor(void* ptr, ulong size, int count, delegate*<void*, void> destructor)
	{
		// Widens count to ulong and forwards to the ulong overload.
		__ehvec_dtor(ptr, size, (ulong)count, destructor);
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		return typeof(b.ThisModule).Module.ModuleHandle;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
	{
		ModuleHandle moduleHandle = GetThisModuleHandle();
		// The pointer's numeric value is used as a metadata token, resolved against this module
		// and turned into a callable function pointer.
		RuntimeMethodHandle methodHandle = moduleHandle.ResolveMethodHandle((int)(nint)methodToken);
		IntPtr functionPointer = methodHandle.GetFunctionPointer();
		return (delegate*<void*>)functionPointer.ToPointer();
	}
}
