/*
 * Gives native callers a set of static helpers that fall into three groups. Small pointer wrappers
 * view, copy, allocate and free raw container memory through AllocateElements and
 * DeallocateElements, with fixed element sizes of 16, 32 and 48 bytes. CRT wrappers handle time
 * and bounded ANSI string copies. Managed entry points forward to ExperimentGateway,
 * Experiment.CurrExperiment and the signal-type tables. Each use of ExperimentLogInstance.pLog is
 * preceded by GetExperimentLogHandle, which lazily creates the native handle cached in csb. Nine
 * Register/Run shutdown pairs queue exit handlers that call ReleaseModuleStatics and then set
 * moduleStaticsReleased.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using Garrezo.Log;
using Garrezo.Logger;
using Garrezo.Objects;

internal partial class Module1
{
    /// <summary>
    /// Empty, as is ReleaseWideSlot below, so releasing a slot neither reads nor frees the pointer
    /// passed in.
    /// </summary>
    internal static unsafe void ReleaseBlockSlot(NativeInterop.ByteAllocator* self, NativeInterop.ByteBlock* _Ptr)
    {
    }

    internal static unsafe void ReleaseWideSlot(NativeInterop.WideAllocator* self, ushort* _Ptr)
    {
    }

    /// <summary>
    /// Copies the 8-byte pointer held at value into the slot at _Ptr. A null destination makes the
    /// call a no-op, and value is read only when _Ptr is non-null.
    /// </summary>
    internal static unsafe void CopyNodeHandle(NativeInterop.WideAllocator* self, NativeInterop.NodeHandle** _Ptr, NativeInterop.NodeHandle** value)
    {
        if (_Ptr != null)
        {
            *(long*)_Ptr = *(long*)value;
        }
    }

    /// <summary>
    /// Returns a fixed element cap whatever self is. MaxCharElements, MaxWideElementsChecked and
    /// MaxWideElements return the same constant, so the string and wide-char limits stay identical.
    /// </summary>
    internal static unsafe ulong MaxStringElements(NativeInterop.StringStorage* self)
    {
        return 576460752303423487UL;
    }

    internal static unsafe ulong MaxCharElements(NativeInterop.CharAllocator* self, NativeInterop._Nil nil)
    {
        return 576460752303423487UL;
    }

    /// <summary>
    /// Reinterprets the holder address as an allocator with no offset. This relies on the allocator
    /// view starting at the holder's first byte; CharHolderAsAllocator does the same.
    /// </summary>
    internal static unsafe NativeInterop.CharAllocator* StringHolderAsCharAllocator(NativeInterop.StringHolder* self)
    {
        return (NativeInterop.CharAllocator*)self;
    }

    internal static unsafe NativeInterop.CharAllocator* CharHolderAsAllocator(NativeInterop.CharHolder* self)
    {
        return (NativeInterop.CharAllocator*)self;
    }

    internal static unsafe ulong MaxWideElementsChecked(NativeInterop.WideAllocator* _Al)
    {
        return 576460752303423487UL;
    }

    internal static unsafe ulong MaxWideElements(NativeInterop.WideAllocator* self)
    {
        return 576460752303423487UL;
    }

    /// <summary>
    /// Ignores the _Nil argument and forwards to fbl, viewing the storage as a StringHolder at the
    /// same address.
    /// </summary>
    internal static unsafe NativeInterop.NodeHandle* GetStringNode(NativeInterop.StringStorage* self, NativeInterop._Nil __unnamed000, ushort* _Val)
    {
        return fbl((NativeInterop.StringHolder*)self, _Val);
    }

    /// <summary>
    /// Returns its argument unchanged. IdentityBoolPointer and IdentityRefCopy below do the same,
    /// so only pointer identity passes through.
    /// </summary>
    internal static unsafe NativeInterop.IteratorRef* IdentityRef(NativeInterop.IteratorRef* _Arg)
    {
        return _Arg;
    }

    internal static unsafe bool* IdentityBoolPointer(bool* _Arg)
    {
        return _Arg;
    }

    internal static unsafe NativeInterop.IteratorRef* IdentityRefCopy(NativeInterop.IteratorRef* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// DestroyBlock and DestroyBlockChecked both ignore the allocator and only run
    /// DestroyNativeString on the element; neither frees the element's memory.
    /// </summary>
    internal static unsafe void DestroyBlock(NativeInterop.ContainerAllocator* _Al, ATL.NativeHandleValue* _Ptr)
    {
        DestroyNativeString(_Ptr);
    }

    internal static unsafe void DestroyBlockChecked(NativeInterop.ContainerAllocator* self, ATL.NativeHandleValue* _Ptr)
    {
        DestroyNativeString(_Ptr);
    }

    /// <summary>
    /// Always runs DestroyNativeString first. When bit 0 of flags is set, it also frees the 8-byte
    /// block through delete: flags 1 destroys and frees, while flags 0 only destroys. Self is
    /// returned in both cases.
    /// </summary>
    internal static unsafe void* DeallocateBlock(ATL.NativeHandleValue* self, uint flags)
    {
        DestroyNativeString(self);
        if ((flags & 1U) != 0)
        {
            delete(self, (void*)8UL);
        }

        return self;
    }

    /// <summary>
    /// Frees exactly one 32-byte node through DeallocateElements; the holder argument is not read.
    /// </summary>
    internal static unsafe void FreeNodeHandle(NativeInterop.StringHolder* self, NativeInterop.NodeHandle* _Pnode)
    {
        DeallocateElements(_Pnode, 1UL, 32UL);
    }

    /// <summary>
    /// Copies one 2-byte character from value to _Ptr, and a null _Ptr skips the write.
    /// AssignWideCharFromPointer and AssignWideValue behave the same way.
    /// </summary>
    internal static unsafe void AssignWideChar(NativeInterop.CharAllocator* self, ushort* _Ptr, ushort* value)
    {
        if (_Ptr != null)
        {
            *_Ptr = *value;
        }
    }

    internal static unsafe void AssignWideCharFromPointer(NativeInterop.WideAllocator* _Al, ushort* _Ptr, ushort* value)
    {
        if (_Ptr != null)
        {
            *_Ptr = *value;
        }
    }

    internal static unsafe void AssignWideValue(NativeInterop.WideAllocator* self, ushort* _Ptr, ushort* value)
    {
        if (_Ptr != null)
        {
            *_Ptr = *value;
        }
    }

    /// <summary>
    /// Queues RunFirstShutdown with _atexit_m so it runs at exit. Each of the nine
    /// Register*Shutdown methods queues its own handler the same way.
    /// </summary>
    internal static unsafe void RegisterFirstShutdown()
    {
        _atexit_m(&RunFirstShutdown);
    }

    /// <summary>
    /// The flag is set only after ReleaseModuleStatics returns, so an exception from the release
    /// leaves moduleStaticsReleased false.
    /// </summary>
    internal static unsafe void RunFirstShutdown()
    {
        ReleaseModuleStatics();
        moduleStaticsReleased = true;
    }

    internal static unsafe void RegisterSecondShutdown()
    {
        _atexit_m(&RunSecondShutdown);
    }

    internal static unsafe void RunSecondShutdown()
    {
        ReleaseModuleStatics();
        moduleStaticsReleased = true;
    }

    /// <summary>
    /// Builds a managed string from the null-terminated ANSI text at source;
    /// Marshal.PtrToStringAnsi gives null for a null pointer.
    /// </summary>
    internal static unsafe string PointerToAnsiString(sbyte* source)
    {
        return Marshal.PtrToStringAnsi((System.IntPtr)(void*)source);
    }

    internal static unsafe void RegisterThirdShutdown()
    {
        _atexit_m(&RunThirdShutdown);
    }

    internal static unsafe void RunThirdShutdown()
    {
        ReleaseModuleStatics();
        moduleStaticsReleased = true;
    }

    /// <summary>
    /// Returns other and ignores self, so the result always refers to the right-hand vector.
    /// </summary>
    internal static unsafe NativeInterop.PointerVector* SelectPointerVector(NativeInterop.PointerVector* self, NativeInterop.PointerVector* other, NativeInterop._Nil nil)
    {
        return other;
    }

    /// <summary>
    /// The VectorBase, VectorTraits and PointerVector views below all reinterpret the same address.
    /// Here the first slot of the base is read as a _GUID pointer.
    /// </summary>
    internal static unsafe _GUID** VectorBaseAsGuidPointers(NativeInterop.VectorBase* self)
    {
        return (_GUID**)self;
    }

    internal static unsafe NativeInterop.PointerVector* VectorBaseAsVector(NativeInterop.VectorBase* self)
    {
        return (NativeInterop.PointerVector*)self;
    }

    /// <summary>
    /// Copies the first 8 bytes of the layout block, its stored pointer, into result and returns
    /// result so the call can be chained.
    /// </summary>
    internal static unsafe NativeInterop.PointerHolder* CopyRangeHolder(NativeInterop.LayoutBlock24K* self, NativeInterop.PointerHolder* result)
    {
        *(long*)result = *(long*)self;
        return result;
    }

    internal static unsafe NativeInterop.PointerVector* AllocatorAsVector(NativeInterop.VectorAllocator* self)
    {
        return (NativeInterop.PointerVector*)self;
    }

    /// <summary>
    /// Stores _Parg in the holder's single pointer slot and does not read _Pvector.
    /// LoadHolderPointer reads the same slot back.
    /// </summary>
    internal static unsafe NativeInterop.PointerHolder* SetHolderPointer(NativeInterop.PointerHolder* self, _GUID* _Parg, NativeInterop._Container_base0* _Pvector)
    {
        *(_GUID**)self = _Parg;
        return self;
    }

    /// <summary>
    /// Returns self; the other allocator is not read.
    /// </summary>
    internal static unsafe NativeInterop.PointerVectorAllocator* SelectPointerAllocator(NativeInterop.PointerVectorAllocator* self, NativeInterop.PointerVectorAllocator* _Al)
    {
        return self;
    }

    /// <summary>
    /// Count and the 16-byte element size must match the allocation: 4 GUIDs are requested and
    /// released as 4 × 16 = 64 bytes.
    /// </summary>
    internal static unsafe void FreeGuidArray(NativeInterop.PointerVector* self, _GUID* _Ptr, ulong _Count)
    {
        DeallocateElements(_Ptr, _Count, 16UL);
    }

    /// <summary>
    /// Requests _Count × 16 bytes through AllocateElements. Every AllocateElements call in this
    /// class passes true as the third argument.
    /// </summary>
    internal static unsafe _GUID* AllocateGuidArray(NativeInterop.PointerVector* self, ulong _Count)
    {
        return (_GUID*)AllocateElements(_Count, 16UL, true);
    }

    internal static unsafe _GUID** VectorBaseGuidPointersView(NativeInterop.VectorBase* self)
    {
        return (_GUID**)self;
    }

    internal static unsafe NativeInterop.VectorTraits* VectorBaseTraits(NativeInterop.VectorBase* self)
    {
        return (NativeInterop.VectorTraits*)self;
    }

    internal static unsafe NativeInterop.VectorTraits* VectorBaseTraitsView(NativeInterop.VectorBase* self)
    {
        return (NativeInterop.VectorTraits*)self;
    }

    internal static unsafe NativeInterop.PointerVector* VectorBaseVectorView(NativeInterop.VectorBase* self)
    {
        return (NativeInterop.PointerVector*)self;
    }

    /// <summary>
    /// Empty. So are NoOpRangeRelease, DestroyGuidRange and ConstructGuidRange below, so those
    /// calls neither write nor free any GUID range.
    /// </summary>
    internal static unsafe void ResetVectorBase(NativeInterop.VectorBase* self)
    {
    }

    internal static unsafe void NoOpRangeRelease(NativeInterop.LayoutBlock24K* self, _GUID* _First, _GUID* _Last)
    {
    }

    /// <summary>
    /// Returns a fixed cap different from the string caps above. MaxVectorSize, MaxPointerArraySize
    /// and MaxPointerCount return this same value.
    /// </summary>
    internal static unsafe ulong MaxRangeSize(NativeInterop.LayoutBlock24K* self)
    {
        return 1152921504606846975UL;
    }

    internal static unsafe NativeInterop.VectorTraits* AllocatorTraits(NativeInterop.VectorAllocator* self)
    {
        return (NativeInterop.VectorTraits*)self;
    }

    internal static unsafe NativeInterop.VectorTraits* AllocatorTraitsView(NativeInterop.VectorAllocator* self)
    {
        return (NativeInterop.VectorTraits*)self;
    }

    internal static unsafe NativeInterop.PointerVector* AllocatorVectorView(NativeInterop.VectorAllocator* self)
    {
        return (NativeInterop.PointerVector*)self;
    }

    internal static unsafe ulong MaxVectorSize(NativeInterop.PointerVector* self, NativeInterop._Nil nil)
    {
        return 1152921504606846975UL;
    }

    /// <summary>
    /// Uses the same 16-byte element size as AllocateGuidArray. Arrays from either allocator
    /// therefore reach DeallocateElements with identical arguments when freed through FreeGuidArray
    /// or FreePointerArray.
    /// </summary>
    internal static unsafe _GUID* AllocatePointerArray(NativeInterop.PointerVectorAllocator* self, ulong _Count)
    {
        return (_GUID*)AllocateElements(_Count, 16UL, true);
    }

    internal static unsafe void FreePointerArray(NativeInterop.PointerVectorAllocator* self, _GUID* _Ptr, ulong _Count)
    {
        DeallocateElements(_Ptr, _Count, 16UL);
    }

    /// <summary>
    /// Assignment returns self without reading other, so no state is copied; AssignVector and
    /// AssignVectorCopy behave alike.
    /// </summary>
    [SpecialName]
    internal static unsafe NativeInterop.PointerVectorAllocator* AssignPointerAllocator(NativeInterop.PointerVectorAllocator* self, NativeInterop.PointerVectorAllocator* other)
    {
        return self;
    }

    internal static unsafe ulong MaxPointerArraySize(NativeInterop.PointerVectorAllocator* _Al)
    {
        return 1152921504606846975UL;
    }

    internal static unsafe ulong MaxPointerCount(NativeInterop.PointerVectorAllocator* self)
    {
        return 1152921504606846975UL;
    }

    internal static unsafe NativeInterop.PointerVector* AssignVector(NativeInterop.PointerVector* self, NativeInterop.PointerVectorAllocator* _Right)
    {
        return self;
    }

    internal static unsafe void DestroyGuidRange(_GUID* _First, _GUID* _Last, NativeInterop.PointerVector* _Al)
    {
    }

    internal static unsafe NativeInterop.PointerVector* IdentityVector(NativeInterop.PointerVector* _Arg)
    {
        return _Arg;
    }

    internal static unsafe NativeInterop.PointerVectorAllocator* IdentityPointerAllocator(NativeInterop.PointerVectorAllocator* _Arg)
    {
        return _Arg;
    }

    internal static unsafe void ConstructGuidRange(_GUID* first, _GUID* last, NativeInterop.PointerVector* allocator, NativeInterop.CopyPolicy policy)
    {
    }

    internal static unsafe NativeInterop.PointerVector* AssignVectorCopy(NativeInterop.PointerVector* self, NativeInterop.PointerVector* _Right)
    {
        return self;
    }

    internal static unsafe _GUID* IdentityGuidPointer(_GUID* _Src)
    {
        return _Src;
    }

    /// <summary>
    /// Writes _Src into *_Dest and returns _Dest, so the caller keeps a handle to the written slot.
    /// </summary>
    internal static unsafe _GUID** StoreGuidPointer(_GUID** _Dest, _GUID* _Src)
    {
        *_Dest = _Src;
        return _Dest;
    }

    internal static unsafe NativeInterop.PointerVector* IdentityVectorRef(NativeInterop.PointerVector* _Arg)
    {
        return _Arg;
    }

    internal static unsafe _GUID* LoadHolderPointer(NativeInterop.PointerHolder* self)
    {
        return *(_GUID**)self;
    }

    /// <summary>
    /// Returns self; neither range pointer is read.
    /// </summary>
    internal static unsafe NativeInterop._Really_trivial_ptr_iterator_tag* IgnoreIteratorTag(NativeInterop._Really_trivial_ptr_iterator_tag* self, _GUID** first, _GUID** last)
    {
        return self;
    }

    internal static unsafe void RegisterFourthShutdown()
    {
        _atexit_m(&RunFourthShutdown);
    }

    internal static unsafe void RunFourthShutdown()
    {
        ReleaseModuleStatics();
        moduleStaticsReleased = true;
    }

    /// <summary>
    /// Wraps _time64, which returns the current time in seconds since the epoch and also stores it
    /// in *_Time when that pointer is non-null.
    /// </summary>
    internal static unsafe long GetUnixTime64(long* _Time)
    {
        return _time64(_Time);
    }

    /// <summary>
    /// Wraps _localtime64_s, which fills *_Tm with the local broken-down time for *_Time and
    /// returns 0 on success or an error code otherwise.
    /// </summary>
    internal static unsafe int LocalTimeSafe64(tm* _Tm, long* _Time)
    {
        return _localtime64_s(_Tm, _Time);
    }

    internal static unsafe void RegisterFifthShutdown()
    {
        _atexit_m(&RunFifthShutdown);
    }

    internal static unsafe void RunFifthShutdown()
    {
        ReleaseModuleStatics();
        moduleStaticsReleased = true;
    }

    internal static unsafe void RegisterSixthShutdown()
    {
        _atexit_m(&RunSixthShutdown);
    }

    internal static unsafe void RunSixthShutdown()
    {
        ReleaseModuleStatics();
        moduleStaticsReleased = true;
    }

    /// <summary>
    /// length is the byte size of dest, so at most length - 1 characters are copied and the
    /// terminator fits. For example, length 16 with a 30-character source asks strncpy_s for 15
    /// characters plus the terminator.
    /// </summary>
    internal static unsafe sbyte* CopySysString(sbyte* dest, string source, int length)
    {
        // Converts source to a temporary ANSI copy in unmanaged memory, since strncpy_s needs a
        // native byte string.
        System.IntPtr hglobal = Marshal.StringToHGlobalAnsi(source);
        sbyte* ansi = (sbyte*)hglobal.ToPointer();
        ulong maxCount = (ulong)(length - 1);
        strncpy_s(dest, (ulong)length, ansi, maxCount);
        // The temporary copy came from StringToHGlobalAnsi, so it is released with FreeHGlobal
        // once it has been copied into dest.
        Marshal.FreeHGlobal((System.IntPtr)(void*)ansi);
        return dest;
    }

    internal static unsafe void RegisterSeventhShutdown()
    {
        _atexit_m(&RunSeventhShutdown);
    }

    internal static unsafe void RunSeventhShutdown()
    {
        ReleaseModuleStatics();
        moduleStaticsReleased = true;
    }

    /// <summary>
    /// Calls MultiByteToWideChar with a null output buffer and zero size, which only measures. The
    /// result is the number of UTF-16 units for _count bytes, plus one for a terminator.
    /// </summary>
    internal static unsafe ulong AnsiToWideLength(sbyte* _str, ulong _count)
    {
        // MultiByteToWideChar takes an int length, so counts above int.MaxValue are rejected
        // before the narrowing cast.
        if (_count > 2147483647)
        {
            throw new System.ArgumentOutOfRangeException("Size of string exceeds INT_MAX.");
        }

        ulong wideLength = (ulong)MultiByteToWideChar(3U, 0U, _str, (int)_count, 0L, 0);
        // A zero result counts as failure only for non-empty input: _count 0 returns 1, room for
        // the terminator alone. Five bytes decoding to five characters measure 5 and return 6.
        if (wideLength == 0 && _count != 0)
        {
            throw new System.ArgumentException("Conversion from MultiByte to WideChar failed.  Please check the content of the string and/or locale settings.");
        }

        return wideLength + 1;
    }

    /// <summary>
    /// Creates a WPF Application only when none is current and keeps it in ClrGlobal.g_App.
    /// OnExplicitShutdown keeps it alive when windows close. ExperimentGateway.Initialize runs on
    /// every call, even when an Application already existed.
    /// </summary>
    internal static void ClrInit()
    {
        if (null == Application.Current)
        {
            global::ClrGlobal.g_App = new Application();
            global::ClrGlobal.g_App.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }

        ExperimentGateway.Initialize(new WINAP.ExperimentNativeInterop(), new WINAP.WPFStateInterop(), new DerivedParameterFactory());
    }

    /// <summary>
    /// Forwards to ExperimentGateway, and the three MapExperimentConfig overloads below pass their
    /// arguments through unchanged.
    /// </summary>
    internal static void SaveAcquisitionState()
    {
        ExperimentGateway.SaveAcquisitionState();
    }

    internal static void MapExperimentConfig(IExperimentImportSettingsMapper settings)
    {
        ExperimentGateway.MapExperimentConfig(settings);
    }

    internal static void MapExperimentConfig()
    {
        ExperimentGateway.MapExperimentConfig();
    }

    /// <summary>
    /// MarshalAs U1 makes the bool a one-byte value for native callers.
    /// </summary>
    internal static void MapExperimentConfig([MarshalAs(UnmanagedType.U1)] bool isFromHwConfigOrSubjSetup)
    {
        ExperimentGateway.MapExperimentConfig(isFromHwConfigOrSubjSetup);
    }

    internal static void ApplyOlderStructChangesToExperiment()
    {
        ExperimentGateway.ApplyOlderStructChangesToExperiment();
    }

    internal static void ApplyExperimentChangesToOlderStructs()
    {
        ExperimentGateway.ApplyExperimentChangesToOlderStructs();
    }

    /// <summary>
    /// 12 is the value returned when no known signal type has sigTypeId.
    /// </summary>
    internal static ushort GetAlgoCodeFromSigType(Guid sigTypeId)
    {
        ushort algorithmCode = (ushort)12;
        // Every KnownZalsavioSignalType value is tried in declared order; the first whose info matches
        // wins.
        IEnumerator enumerator = Enum.GetValues(typeof(KnownZalsavioSignalType)).GetEnumerator();
        try
        {
            while (enumerator.MoveNext())
            {
                SignalTypeInfo signalTypeInfo = SignalTypeInfo.GetSignalTypeInfo((KnownZalsavioSignalType)enumerator.Current);
                // A null info from GetSignalTypeInfo is skipped rather than compared.
                if (null != signalTypeInfo && signalTypeInfo.SignalTypeId == sigTypeId)
                {
                    algorithmCode = (ushort)signalTypeInfo.AlgorithmCode;
                    break;
                }
            }
        }
        finally
        {
            // Disposes the enumerator when it supports IDisposable, the same cleanup a foreach
            // performs.
            if (enumerator is IDisposable)
            {
                (enumerator as IDisposable).Dispose();
            }
        }

        return algorithmCode;
    }

    /// <summary>
    /// Only ConditionedHardwareInput has a counterpart; every other source type maps to Unknown.
    /// </summary>
    internal static ZalsavioDeviceType MapZalsavioDataSourceType(EVRALIX.Common.Zalsavio.ZalsavioDataSourceType sourceType)
    {
        if (sourceType == EVRALIX.Common.Zalsavio.ZalsavioDataSourceType.ConditionedHardwareInput)
        {
            return ZalsavioDeviceType.ConditionedHardwareInput;
        }

        return ZalsavioDeviceType.Unknown;
    }

    /// <summary>
    /// EKG, WaveForm and BloodPress map through switch cases, and EventCount is checked in the
    /// default branch. Any other value maps to None.
    /// </summary>
    internal static KnownZalsavioSignalFamily MapZalsavioSignalFamily(EVRALIX.Common.Zalsavio.SignalFamily signalFamily)
    {
        switch (signalFamily)
        {
            case EVRALIX.Common.Zalsavio.SignalFamily.EKG:
                return KnownZalsavioSignalFamily.EKG;
            case EVRALIX.Common.Zalsavio.SignalFamily.WaveForm:
                return KnownZalsavioSignalFamily.WaveForm;
            case EVRALIX.Common.Zalsavio.SignalFamily.BloodPress:
                return KnownZalsavioSignalFamily.BloodPress;
            default:
                if (signalFamily == EVRALIX.Common.Zalsavio.SignalFamily.EventCount)
                {
                    return KnownZalsavioSignalFamily.EventCount;
                }

                return KnownZalsavioSignalFamily.None;
        }
    }

    /// <summary>
    /// Passes Experiment.CurrExperiment, as it stands at the time of the call, to the overload that
    /// takes an experiment.
    /// </summary>
    internal static void ConfigClrHardwareObjects()
    {
        ConfigClrHardwareObjects(Garrezo.Objects.Experiment.CurrExperiment);
    }

    /// <summary>
    /// Does nothing when no experiment is loaded.
    /// </summary>
    internal static void UnloadExperiment()
    {
        if (null != Garrezo.Objects.Experiment.CurrExperiment)
        {
            Garrezo.Objects.Experiment.CurrExperiment.UnloadExperiment();
        }
    }

    /// <summary>
    /// Returns 1 or 0 as an int for native callers, with 0 also when no experiment is loaded.
    /// IsExperimentInUseByAnyGarrezoInstance follows the same rule.
    /// </summary>
    internal static int IsExperimentReviewOnly()
    {
        if (null == Garrezo.Objects.Experiment.CurrExperiment)
        {
            return 0;
        }

        return Garrezo.Objects.Experiment.CurrExperiment.IsReviewOnlyMode() ? 1 : 0;
    }

    internal static int IsExperimentInUseByAnyGarrezoInstance()
    {
        if (null == Garrezo.Objects.Experiment.CurrExperiment)
        {
            return 0;
        }

        return Garrezo.Objects.Experiment.CurrExperiment.IsExperimentInUseByAnyGarrezoInstance() ? 1 : 0;
    }

    /// <summary>
    /// Expects a current experiment and returns the result of LockHardwareChanges as a one-byte
    /// bool.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool LockExperimentforHardwareChanges()
    {
        return Garrezo.Objects.Experiment.CurrExperiment.LockHardwareChanges();
    }

    internal static void UnLockExperimentforHardwareChanges()
    {
        Garrezo.Objects.Experiment.CurrExperiment.UnlockHardwareChanges();
    }

    /// <summary>
    /// Sets the flag to true; this method never clears it.
    /// </summary>
    internal static void SetInsertParameterUnitsFlag()
    {
        gbInsertParameterUnits = true;
    }

    /// <summary>
    /// For each subject, finds its virtual-acquisition channel and its channel with AlgorithmId 1.
    /// ExperimentHardwareChangeHandler.ReconcileBpr runs when exactly one of them exists, and a
    /// disabled virtual channel is enabled when the BP channel is enabled. If anything changed, the
    /// experiment is validated, mapped and saved.
    /// </summary>
    internal static void ReconcileBPR(int grandTotal, [MarshalAs(UnmanagedType.U1)] bool onLoadExperiment)
    {
        bool changed = false;
        // One factory instance is shared by every ReconcileBpr call in the loop.
        IDerivedParameterFactory _DerivedParameterFactory = new DerivedParameterFactory();
        // Once a reconcile happens with onLoadExperiment true, the channel scan is skipped for
        // every later subject. Each of those subjects is then reconciled without its channels
        // being checked.
        bool reconciledOnLoad = false;
        foreach (Subject item in Garrezo.Objects.Experiment.CurrExperiment.Subjects)
        {
            bool hasVirtualChannel = false;
            bool hasBpChannel = false;
            bool needsReconcile = true;
            SubjectChannel virtualChannel = null;
            SubjectChannel bpChannel = null;
            if (!reconciledOnLoad)
            {
                // When several channels qualify, the last virtual-device channel and the last
                // AlgorithmId 1 channel are the ones kept.
                foreach (SubjectChannel channel in item.Channels)
                {
                    if (channel.SourceDeviceType == ZalsavioDeviceType.VirtualAcquisitionDevice)
                    {
                        hasVirtualChannel = true;
                        virtualChannel = channel;
                    }

                    if (channel.AlgorithmInfo.AlgorithmId == 1)
                    {
                        hasBpChannel = true;
                        bpChannel = channel;
                    }
                }

                // Subjects with neither channel are left untouched.
                if (!hasBpChannel && !hasVirtualChannel)
                {
                    continue;
                }

                // A subject with both channels is not reconciled and is only checked for enable
                // state below. For example, a subject with a BP channel but no virtual channel
                // gets reconciled.
                needsReconcile = !(hasBpChannel && hasVirtualChannel);
            }

            if (needsReconcile)
            {
                // grandTotal is threaded through each call, so the value compared with 512
                // afterwards reflects every reconciled subject.
                grandTotal = ExperimentHardwareChangeHandler.ReconcileBpr(item, grandTotal, _DerivedParameterFactory);
                if (onLoadExperiment)
                {
                    reconciledOnLoad = true;
                }

                changed = true;
            }

            // For example, both channels exist, the BP channel is enabled and the virtual one
            // disabled: the virtual channel is enabled and changed is set. After a load-time
            // reconcile, both has* flags stay false, so this step is skipped.
            if (hasBpChannel && hasVirtualChannel && !virtualChannel.IsEnabled && bpChannel.IsEnabled)
            {
                virtualChannel.IsEnabled = true;
                changed = true;
            }
        }

        if (changed)
        {
            // Going over 512 channels only shows a warning; validation, mapping and saving still
            // run.
            if (grandTotal > 512)
            {
                System.Windows.Forms.MessageBox.Show(string.Format("A maximum of {0} channels can be configured", 512), "Channel Limit Exceeded", System.Windows.Forms.MessageBoxButtons.OK);
            }

            ValidateExperiment();
            // Mapping runs after validation and before the save, with isFromHwConfigOrSubjSetup
            // set to true.
            ExperimentGateway.MapExperimentConfig(isFromHwConfigOrSubjSetup: true);
            SaveExperiment();
        }
    }

    /// <summary>
    /// A zero wParam skips UpdateHRVDefintions and returns 0; any other value is passed on and 1 is
    /// returned.
    /// </summary>
    internal static unsafe int UpdateHRVDefs(ulong wParam)
    {
        if (wParam != 0)
        {
            UpdateHRVDefintions(wParam);
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Expects a current experiment and reads its HasChanges directly.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool DoesExperimentHasAnyChanges()
    {
        return Garrezo.Objects.Experiment.CurrExperiment.HasChanges;
    }

    /// <summary>
    /// Reads the CRvwAnalyses pointer stored in the first 8 bytes of the layout block.
    /// </summary>
    internal static unsafe CRvwAnalyses* GetAnalysisPointer(NativeInterop.LayoutBlock8A* self)
    {
        return *(CRvwAnalyses**)self;
    }

    /// <summary>
    /// MarshalHolder keeps one char pointer in its first slot. AllocateMarshalBuffer sets it, this
    /// method reads it, and ReleaseMarshalHandle hands it to FreeMemory.
    /// </summary>
    internal static unsafe char* GetMarshalChars(msclr.interop.details.MarshalHolder* self)
    {
        return *(char**)self;
    }

    internal static unsafe void ReleaseMarshalHandle(msclr.interop.details.MarshalHolder* self)
    {
        FreeMemory(*(char**)self);
    }

    internal static unsafe msclr.interop.details.MarshalHolder* AllocateMarshalBuffer(msclr.interop.details.MarshalHolder* self, ulong _size)
    {
        // Each char is 2 bytes, so _size 10 requests 20 bytes. A _size above long.MaxValue would
        // overflow when doubled, so ulong.MaxValue is requested instead of a wrapped-around value.
        ulong byteCount = ((_size > long.MaxValue) ? ulong.MaxValue : (_size * 2));
        *(char**)self = (char*)AllocateMemory(byteCount);
        return self;
    }

    /// <summary>
    /// Forwards the new size to fox with a zero third argument.
    /// </summary>
    internal static unsafe void ResizeStringBuffer(NativeInterop.StringBuffer* self, ulong _Newsize)
    {
        fox(self, _Newsize, 0);
    }

    internal static unsafe CRvwAnalyses** AnalysesListPointers(NativeInterop.AnalysesList* self)
    {
        return (CRvwAnalyses**)self;
    }

    internal static unsafe CRvwAnalyses** AnalysesIteratorPointers(NativeInterop.AnalysesListIterator* self)
    {
        return (CRvwAnalyses**)self;
    }

    /// <summary>
    /// The destination size is fixed at 21 bytes. strncpy_s copies at most _Count characters and
    /// always terminates, so the copied text plus terminator must fit, or an error code is returned
    /// instead of 0.
    /// </summary>
    internal static unsafe int CopyRecordBuffer(a.RecordBuffer* _Destination, sbyte* _Source, ulong _Count)
    {
        return strncpy_s((sbyte*)_Destination, 21, _Source, _Count);
    }

    /// <summary>
    /// Works the same way with a 20-byte destination; CopyLabelRecord uses 9 bytes and
    /// CopyDescriptionRecord 50.
    /// </summary>
    internal static unsafe int CopyChannelRecord(a.ChannelRecord* _Destination, sbyte* _Source, ulong _Count)
    {
        return strncpy_s((sbyte*)_Destination, 20, _Source, _Count);
    }

    internal static unsafe int CopyLabelRecord(a.LabelRecord* _Destination, sbyte* _Source, ulong _Count)
    {
        return strncpy_s((sbyte*)_Destination, 9, _Source, _Count);
    }

    internal static unsafe int CopyDescriptionRecord(a.DescriptionRecord* _Destination, sbyte* _Source, ulong _Count)
    {
        return strncpy_s((sbyte*)_Destination, 50, _Source, _Count);
    }

    internal static unsafe NativeInterop.StringBuffer* IdentityStringBuffer(NativeInterop.StringBuffer* _Arg)
    {
        return _Arg;
    }

    internal static unsafe NativeInterop.TraitsHolder* IdentityTraitsHolder(NativeInterop.TraitsHolder* self)
    {
        return self;
    }

    internal static unsafe NativeInterop.RefHolder* IdentityRefHolder(NativeInterop.RefHolder* self)
    {
        return self;
    }

    internal static unsafe void RegisterEighthShutdown()
    {
        _atexit_m(&RunEighthShutdown);
    }

    internal static unsafe void RunEighthShutdown()
    {
        ReleaseModuleStatics();
        moduleStaticsReleased = true;
    }

    /// <summary>
    /// Passes the handle, viewed as CExpLogs, to hjo.
    /// </summary>
    internal static unsafe void CloseExperimentLogHandle(ExperimentLogImpl* log)
    {
        hjo((CExpLogs*)log);
    }

    /// <summary>
    /// Makes sure the native handle exists, then returns the managed log; the handle itself is
    /// discarded.
    /// </summary>
    internal static unsafe IExperimentLog SafeGetLog()
    {
        GetExperimentLogHandle();
        return ExperimentLogInstance.pLog;
    }

    internal static unsafe ExperimentLogImpl* GetExperimentLogHandle()
    {
        if (csb == null)
        {
            ExperimentLogImpl* ptr = (ExperimentLogImpl*)@new(8UL);
            bool constructed = false;
            ExperimentLogImpl* result;
            try
            {
                if (ptr != null)
                {
                    result = frb(ptr);
                    constructed = true;
                }
                else
                {
                    result = null;
                    constructed = true;
                }
            }
            finally
            {
                if (!constructed)
                {
                    delete(ptr, (void*)8UL);
                }
            }

            // csb is assigned only after construction has finished without an exception.
            csb = result;
        }

        return csb;
    }

    /// <summary>
    /// If the log is already open, fri is called on the handle first. The path is then opened, the
    /// log recorded as the application-level one and the handle passed to ODBCSetExpLog, in that
    /// order.
    /// </summary>
    internal static unsafe void OpenExperimentLog(ExperimentLogImpl* log, sbyte* path)
    {
        // Copies the ANSI path into a managed string before any log call.
        string path2 = new string(path);
        GetExperimentLogHandle();
        if (ExperimentLogInstance.pLog.IsOpen())
        {
            fri(log);
        }

        GetExperimentLogHandle();
        ExperimentLogInstance.pLog.Open(path2);
        // The opened log is the application's current one, which 026's log viewer and split read.
        ExperimentLogInstanceTracker.CurrentAppLevelExperimentLog = ExperimentLogInstance.pLog as ExperimentLog;
        ODBCSetExpLog((CExpLogs*)log);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsExperimentLogOpen(ExperimentLogImpl* log)
    {
        GetExperimentLogHandle();
        return ExperimentLogInstance.pLog.IsOpen();
    }

    internal static unsafe void SetExperimentLogUser(ExperimentLogImpl* log, sbyte* szUser)
    {
        string text = new string(szUser);
        GetExperimentLogHandle();
        ExperimentLogInstance.pLog.SetUser(text);
    }

    /// <summary>
    /// The shorter overloads pass null for missing change values. new string on a null sbyte
    /// pointer gives an empty string, so those fields end up empty rather than null.
    /// </summary>
    internal static unsafe void WriteExperimentLogEntry(ExperimentLogImpl* log, sbyte* szOrigin, sbyte* szDescription)
    {
        WriteExperimentLogEntry(log, szOrigin, szDescription, null, null);
    }

    internal static unsafe void WriteExperimentLogEntry(ExperimentLogImpl* log, sbyte* szOrigin, sbyte* szDescription, sbyte* szChangeTo)
    {
        WriteExperimentLogEntry(log, szOrigin, szDescription, null, szChangeTo);
    }

    internal static unsafe void WriteExperimentLogEntry(ExperimentLogImpl* log, sbyte* szOrigin, sbyte* szDescription, sbyte* szChangeFrom, sbyte* szChangeTo)
    {
        ExperimentLogEntry experimentLogEntry = new ExperimentLogEntry();
        // The entry time is the local DateTime.Now, taken before the handle is touched.
        DateTime now = DateTime.Now;
        experimentLogEntry.Time = now;
        experimentLogEntry.Origin = new string(szOrigin);
        experimentLogEntry.Description = new string(szDescription);
        experimentLogEntry.ChangeFrom = new string(szChangeFrom);
        experimentLogEntry.ChangeTo = new string(szChangeTo);
        // Any exception from creating the handle or writing is logged through GarrezoLogger and
        // swallowed, so a failed write never reaches the caller.
        try
        {
            GetExperimentLogHandle();
            ExperimentLogInstance.pLog.WriteEntry(experimentLogEntry);
        }
        catch (Exception)
        {
            GarrezoLogger.Error("Caught exception writing to the experiment log");
        }
    }

    internal static unsafe void QueueExperimentLogEntry(ExperimentLogImpl* log, sbyte* szOrigin, sbyte* szDescription)
    {
        WriteExperimentLogEntry(log, szOrigin, szDescription, null, null);
    }

    internal static unsafe void QueueExperimentLogEntry(ExperimentLogImpl* log, sbyte* szOrigin, sbyte* szDescription, sbyte* szChangeTo)
    {
        QueueExperimentLogEntry(log, szOrigin, szDescription, null, szChangeTo);
    }

    /// <summary>
    /// Builds the same entry as WriteExperimentLogEntry but hands it to QueueEntry. There is no
    /// catch here, so exceptions reach the caller.
    /// </summary>
    internal static unsafe void QueueExperimentLogEntry(ExperimentLogImpl* log, sbyte* szOrigin, sbyte* szDescription, sbyte* szChangeFrom, sbyte* szChangeTo)
    {
        ExperimentLogEntry experimentLogEntry = new ExperimentLogEntry();
        DateTime now = DateTime.Now;
        experimentLogEntry.Time = now;
        experimentLogEntry.Origin = new string(szOrigin);
        experimentLogEntry.Description = new string(szDescription);
        experimentLogEntry.ChangeFrom = new string(szChangeFrom);
        experimentLogEntry.ChangeTo = new string(szChangeTo);
        GetExperimentLogHandle();
        ExperimentLogInstance.pLog.QueueEntry(experimentLogEntry);
    }

    internal static unsafe void FlushExperimentLogQueue(ExperimentLogImpl* log)
    {
        // Exceptions from the handle or from FlushQueue are logged and swallowed.
        try
        {
            ExperimentLogImpl* instance = GetExperimentLogHandle();
            ExperimentLogInstance.pLog.FlushQueue();
        }
        catch (Exception)
        {
            GarrezoLogger.Error("Caught exception flushing the experiment log");
        }
    }

    /// <summary>
    /// Only forwards to FlushExperimentLogQueue.
    /// </summary>
    internal static unsafe void FlushExperimentLog(ExperimentLogImpl* log)
    {
        FlushExperimentLogQueue(log);
    }

    /// <summary>
    /// Turns the size, passed in a pointer-sized value, into a ulong for the sized delete; the
    /// calls in this class pass 8.
    /// </summary>
    internal static unsafe void delete(void* pointer, void* size)
    {
        delete(pointer, (ulong)size);
    }

    internal static unsafe void RegisterNinthShutdown()
    {
        _atexit_m(&RunNinthShutdown);
    }

    internal static unsafe void RunNinthShutdown()
    {
        ReleaseModuleStatics();
        moduleStaticsReleased = true;
    }

    internal static double QuietNaNDouble()
    {
        // The bits 0x7FF8000000000000 set every exponent bit and the top mantissa bit, which an
        // IEEE 754 double reads as a quiet NaN. Test the result with double.IsNaN, since NaN never
        // equals itself.
        return BitConverter.Int64BitsToDouble(9221120237041090560L);
    }

    internal static unsafe NativeInterop.TrivialNativeClass* IdentityArrayProxy(NativeInterop.TrivialNativeClass* self)
    {
        return self;
    }

    /// <summary>
    /// A null progress makes this a no-op. percentage and result may be null and are passed on as
    /// given.
    /// </summary>
    internal static void ReportProgress(IProgress<ProgressStatus> progress, string statusText, int? percentage, int? result)
    {
        if (progress != null)
        {
            ProgressStatus progressStatus = new ProgressStatus();
            progressStatus.StatusText = statusText;
            progressStatus.Percentage = percentage;
            progressStatus.Result = result;
            ProgressStatus value = progressStatus;
            progress.Report(value);
        }
    }

    /// <summary>
    /// Samples at or below -32255 count as railed: -32255 returns 1, while -32254 returns 0.
    /// </summary>
    internal static int IsSampleNegativeRailed(short sample)
    {
        if (sample <= -32255)
        {
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Falls back to the EMG signal type. algoId 12 returns it without scanning, and a code that no
    /// enum value carries also ends with EMG. Paired with GetAlgoCodeFromSigType, an unknown
    /// sigTypeId gives 12 and then EMG.
    /// </summary>
    internal static SignalTypeInfo GetSigTypeFromAlgoCode(int algoId)
    {
        SignalTypeInfo signalTypeInfo = SignalTypeInfo.GetSignalTypeInfo(KnownZalsavioSignalType.EMG);
        if (algoId != 12)
        {
            IEnumerator enumerator = Enum.GetValues(typeof(KnownZalsavioSignalType)).GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    SignalTypeInfo candidate = SignalTypeInfo.GetSignalTypeInfo((KnownZalsavioSignalType)enumerator.Current);
                    // The first enum value whose AlgorithmCode equals algoId wins, and null infos
                    // are skipped.
                    if (null != candidate && candidate.AlgorithmCode == algoId)
                    {
                        signalTypeInfo = candidate;
                        break;
                    }
                }
            }
            finally
            {
                if (enumerator is IDisposable)
                {
                    (enumerator as IDisposable).Dispose();
                }
            }
        }

        return signalTypeInfo;
    }

    /// <summary>
    /// The iterator holds one node pointer in its first 8 bytes, and the result is the address 32
    /// bytes into that node. ListIteratorNodePointer and TreeIteratorNodePointer compute the same
    /// address.
    /// </summary>
    internal static unsafe NativeInterop.ListNodePointer* ListHeadNodePointer(NativeInterop.ListIterator* self)
    {
        return (NativeInterop.ListNodePointer*)(*(long*)self + 32);
    }

    /// <summary>
    /// Returns other and ignores self.
    /// </summary>
    internal static unsafe NativeInterop.ListAllocator* SelectListAllocator(NativeInterop.ListAllocator* self, NativeInterop.ListAllocator* other, NativeInterop._Nil nil)
    {
        return other;
    }

    internal static unsafe NativeInterop.ListAllocator* ListNodeAsAllocator(NativeInterop.ListNodeBase* self)
    {
        return (NativeInterop.ListAllocator*)self;
    }

    /// <summary>
    /// Frees the single 48-byte node whose pointer sits in the first slot of self.
    /// </summary>
    internal static unsafe void FreeListNodes(NativeInterop.ListNodeBase* self)
    {
        DeallocateElements(*(void**)self, 1UL, 48UL);
    }

    internal static unsafe NativeInterop.ListNodePointer* IdentityListNodePointer(NativeInterop.ListNodePointer* _Val)
    {
        return _Val;
    }

    internal static unsafe NativeInterop.TreeNode* TreeNodeBaseAsTreeNode(NativeInterop.TreeNodeBase* self)
    {
        return (NativeInterop.TreeNode*)self;
    }

    internal static unsafe NativeInterop.ListAllocator* TreeNodeAsListAllocator(NativeInterop.TreeNode* self)
    {
        return (NativeInterop.ListAllocator*)self;
    }

    internal static unsafe NativeInterop.ListNodePointer* ListIteratorNodePointer(NativeInterop.ListIterator* self)
    {
        return (NativeInterop.ListNodePointer*)(*(long*)self + 32);
    }

    internal static unsafe NativeInterop.ListSentinel* AssignListSentinel(NativeInterop.ListSentinel* self, NativeInterop.ListSentinel* _Al)
    {
        return self;
    }

    internal static unsafe NativeInterop.ListNode** ListNodePointers(NativeInterop.ListNodeBase* self)
    {
        return (NativeInterop.ListNode**)self;
    }

    /// <summary>
    /// List nodes are 48 bytes each; this frees one.
    /// </summary>
    internal static unsafe void FreeListNode(NativeInterop.ListNodeBase* self, NativeInterop.ListNode* _Pnode)
    {
        DeallocateElements(_Pnode, 1UL, 48UL);
    }

    /// <summary>
    /// Copies the 8-byte node pointer, so result and self then refer to the same node.
    /// </summary>
    internal static unsafe NativeInterop.ListIterator* CopyListIterator(NativeInterop.ListConstIterator* self, NativeInterop.ListIterator* result)
    {
        *(long*)result = *(long*)self;
        return result;
    }

    /// <summary>
    /// Stores _Pnode as the iterator's only state and does not record _Plist. InitTreeIterator and
    /// InitTreeHead do the same.
    /// </summary>
    internal static unsafe NativeInterop.ListIterator* InitListIterator(NativeInterop.ListIterator* self, NativeInterop.ListNode* _Pnode, NativeInterop.ListHead* _Plist)
    {
        *(NativeInterop.ListNode**)self = _Pnode;
        return self;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool TreeIteratorNotEqual(NativeInterop.TreeIterator* self, NativeInterop.TreeIterator* _Right)
    {
        // Iterators compare by node pointer alone, so two iterators on the same node are equal.
        return ((*(long*)self != *(long*)_Right) ? 1 : 0) != 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool TreeIteratorEqual(NativeInterop.TreeIterator* self, NativeInterop.TreeIterator* _Right)
    {
        return ((*(long*)self == *(long*)_Right) ? 1 : 0) != 0;
    }

    internal static unsafe NativeInterop.ListNodePointer* TreeIteratorNodePointer(NativeInterop.TreeIterator* self)
    {
        return (NativeInterop.ListNodePointer*)(*(long*)self + 32);
    }

    /// <summary>
    /// _Count must match the count given to AllocateListNodes or AllocateListSentinels, since all
    /// of them use 48-byte elements.
    /// </summary>
    internal static unsafe void FreeListNodeArray(NativeInterop.ListAllocator* self, NativeInterop.ListNode* _Ptr, ulong _Count)
    {
        DeallocateElements(_Ptr, _Count, 48UL);
    }

    [SpecialName]
    internal static unsafe NativeInterop.ListSentinel* AssignListSentinelCopy(NativeInterop.ListSentinel* self, NativeInterop.ListSentinel* other)
    {
        return self;
    }

    internal static unsafe NativeInterop.ListHead* ListNodeAsHead(NativeInterop.ListNodeBase* self)
    {
        return (NativeInterop.ListHead*)self;
    }

    internal static unsafe NativeInterop.ListAllocator* ListNodeAsAllocatorView(NativeInterop.ListNodeBase* self)
    {
        return (NativeInterop.ListAllocator*)self;
    }

    /// <summary>
    /// Fills the first slot of self with the node pointer returned by fuv.
    /// </summary>
    internal static unsafe void InitListNodeHead(NativeInterop.ListNodeBase* self)
    {
        *(NativeInterop.ListNode**)self = fuv(self);
    }

    internal static unsafe NativeInterop.ListNode** ListNodeAddress(NativeInterop.ListNode* _Pnode)
    {
        return (NativeInterop.ListNode**)_Pnode;
    }

    /// <summary>
    /// Reads the iterator's node pointer, typed as a pointer to a node pointer.
    /// </summary>
    internal static unsafe NativeInterop.ListNode** ListIteratorNode(NativeInterop.ListConstIterator* self)
    {
        return *(NativeInterop.ListNode***)self;
    }

    internal static unsafe NativeInterop.ListNode* TreeHeadNode(NativeInterop.TreeHeadBase* self)
    {
        return *(NativeInterop.ListNode**)self;
    }

    internal static unsafe NativeInterop.TreeNode* TreeNodeBaseView(NativeInterop.TreeNodeBase* self)
    {
        return (NativeInterop.TreeNode*)self;
    }

    internal static unsafe NativeInterop.ListHead* TreeNodeAsHead(NativeInterop.TreeNode* self)
    {
        return (NativeInterop.ListHead*)self;
    }

    internal static unsafe NativeInterop.ListAllocator* TreeNodeAsAllocator(NativeInterop.TreeNode* self)
    {
        return (NativeInterop.ListAllocator*)self;
    }

    /// <summary>
    /// Passes self, viewed as a tree head base, to fvg and returns it for chaining.
    /// </summary>
    internal static unsafe NativeInterop.TreeIterator* ResetTreeIterator(NativeInterop.TreeIterator* self)
    {
        fvg((NativeInterop.TreeHeadBase*)self);
        return self;
    }

    internal static unsafe NativeInterop.TreeIterator* InitTreeIterator(NativeInterop.TreeIterator* self, NativeInterop.ListNode* _Pnode, NativeInterop.ListHead* _Plist)
    {
        *(NativeInterop.ListNode**)self = _Pnode;
        return self;
    }

    internal static unsafe NativeInterop.ListNode** ListNodeAddressView(NativeInterop.ListNode* _Pnode)
    {
        return (NativeInterop.ListNode**)_Pnode;
    }

    internal static unsafe void FreeListNodeSentinelArray(NativeInterop.ListSentinel* self, NativeInterop.ListNode* _Ptr, ulong _Count)
    {
        DeallocateElements(_Ptr, _Count, 48UL);
    }

    internal static unsafe NativeInterop.ListNode** ListNodeSlots(NativeInterop.ListNodeBase* self)
    {
        return (NativeInterop.ListNode**)self;
    }

    internal static unsafe NativeInterop.ListNode** IteratorNextPointer(NativeInterop.ListConstIterator* self)
    {
        // Gives the address 8 bytes into the current node; IteratorPrevPointer gives the slot 16
        // bytes in.
        return (NativeInterop.ListNode**)(*(long*)self + 8);
    }

    internal static unsafe NativeInterop.ListNode** IteratorPrevPointer(NativeInterop.ListConstIterator* self)
    {
        return (NativeInterop.ListNode**)(*(long*)self + 16);
    }

    internal static unsafe NativeInterop.TreeHeadBase* InitTreeHead(NativeInterop.TreeHeadBase* self, NativeInterop.ListNode* _Pnode, NativeInterop.ListHead* _Plist)
    {
        *(NativeInterop.ListNode**)self = _Pnode;
        return self;
    }

    internal static unsafe NativeInterop.ListNode* AllocateListNodes(NativeInterop.ListAllocator* self, ulong _Count)
    {
        return (NativeInterop.ListNode*)AllocateElements(_Count, 48UL, true);
    }

    internal static unsafe NativeInterop.ListHead* ListNodeAsHeadView(NativeInterop.ListNodeBase* self)
    {
        return (NativeInterop.ListHead*)self;
    }

    internal static unsafe NativeInterop.ListHead* TreeNodeAsHeadView(NativeInterop.TreeNode* self)
    {
        return (NativeInterop.ListHead*)self;
    }

    internal static unsafe NativeInterop.ListNode* AllocateListSentinels(NativeInterop.ListSentinel* self, ulong _Count)
    {
        return (NativeInterop.ListNode*)AllocateElements(_Count, 48UL, true);
    }

    /// <summary>
    /// fwa fills result from the key, and result is returned so the call can be chained.
    /// </summary>
    internal static unsafe NativeInterop.TreeEntry* InsertTreeEntry(NativeInterop.TreeMap* self, NativeInterop.TreeEntry* result, int* _Keyval)
    {
        fwa(self, result, _Keyval);
        return result;
    }

    internal static unsafe NativeInterop.ListAllocator* SelectListSentinel(NativeInterop.ListAllocator* self, NativeInterop.ListSentinel* _Right)
    {
        return self;
    }

    internal static unsafe NativeInterop.ListNodePointer* IdentityNodePointer(NativeInterop.ListNodePointer* _Val)
    {
        return _Val;
    }

    internal static unsafe NativeInterop.ListNode** IdentityNodePointers(NativeInterop.ListNode** _Val)
    {
        return _Val;
    }

    /// <summary>
    /// This and NoOpReleaseNodeRef are empty, so releasing node pointer slots does no work.
    /// </summary>
    internal static unsafe void NoOpReleaseNodePointers(NativeInterop.ListAllocator* self, NativeInterop.ListNode** _Ptr)
    {
    }

    internal static unsafe void NoOpReleaseNodeRef(NativeInterop.ListAllocator* self, NativeInterop.ListNodePointer* _Ptr)
    {
    }

    /// <summary>
    /// Performs the same null-guarded 8-byte pointer copy as CopyNodeHandle.
    /// </summary>
    internal static unsafe void CopyNodePointer(NativeInterop.ListAllocator* self, NativeInterop.ListNode** _Ptr, NativeInterop.ListNode** value)
    {
        if (_Ptr != null)
        {
            *(long*)_Ptr = *(long*)value;
        }
    }

    /// <summary>
    /// Returns result without writing to it; self is not read.
    /// </summary>
    internal static unsafe NativeInterop.KeyIterator* IdentityKeyIterator(NativeInterop.ListConstIterator* self, NativeInterop.KeyIterator* result)
    {
        return result;
    }

    /// <summary>
    /// ListNodeAsKey and TreeNodeAsKey reinterpret the node address as a key iterator with no
    /// offset.
    /// </summary>
    internal static unsafe NativeInterop.KeyIterator* ListNodeAsKey(NativeInterop.ListNodeBase* self)
    {
        return (NativeInterop.KeyIterator*)self;
    }

    internal static unsafe NativeInterop.KeyIterator* TreeNodeAsKey(NativeInterop.TreeNodeBase* self)
    {
        return (NativeInterop.KeyIterator*)self;
    }

    internal static unsafe NativeInterop.ListAllocator* IdentityListAllocator(NativeInterop.ListAllocator* _Arg)
    {
        return _Arg;
    }
}
