/*
 * Static helpers that connect managed code to native Win32, COM, MFC/ATL and C runtime routines
 * and to a sampling manager. Most methods take raw pointers to native layouts and do one of four
 * things: forward to a native routine, return the same address typed as another layout, read or
 * write the leading pointer-sized field, or hand an argument back unchanged. The checked
 * arithmetic helpers write through their result pointer only on success and otherwise return the
 * shared ArithmeticOverflowHresult. C runtime error codes become MFC exceptions through one fixed
 * mapping. A lazily built Acquire instance lives in acquireInstance between GetAcquireInstance and
 * ReleaseAcquireInstance, and the helpers that use ClrGlobal.g_SamplingManager test it for null
 * first.
 */
using Garrezo.SamplingManager.Wrapper;
using NativeInterop;

using uint32_t = System.UInt32;
using uint64_t = System.UInt64;
using int64_t = System.Int64;
using HRESULT = System.Int32;

partial class Module1
{
    /// <summary>
    /// Value returned by each checked add and multiply helper below when the exact result would not
    /// fit; unchecked lets a constant with its top bit set be stored as a negative int.
    /// </summary>
    private const int ArithmeticOverflowHresult = unchecked((int)0x80070216);

    /// <summary>
    /// Allocates nothing: the caller supplies the storage at _Where and gets the same pointer back,
    /// so _Size is ignored and construction happens in place.
    /// </summary>
    unsafe internal static void* PlacementNew(ulong _Size, void* _Where)
    {
        return _Where;
    }
    /// <summary>
    /// Builds an HRESULT from a Win32 error code. A value that is zero or negative when read as int
    /// passes through unchanged; any other value keeps its low 16 bits and gains facility 7 and the
    /// failure bit. Example: x = 2 gives 0x00000002 | 0x00070000 | 0x80000000 = 0x80070002.
    /// </summary>
    unsafe internal static int HRESULT_FROM_WIN32(uint x)
    {
        return ((int)(x)) <= ((int)0) ? ((HRESULT)(x)) : ((HRESULT)(((x) & 0x0000FFFF) | (((uint32_t)(7)) << 16) | 0x80000000));
    }
    /// <summary>
    /// Forwards to the ANSI form SendMessageA with the arguments unchanged and returns its result.
    /// </summary>
    unsafe internal static int64_t SendMessage(HWND__* hWnd, uint32_t Msg, uint64_t wParam, int64_t lParam)
    {
        return SendMessageA(hWnd, Msg, wParam, lParam);
    }
    /// <summary>
    /// Forwards to the ANSI form MessageBoxA, so lpText and lpCaption are byte strings.
    /// </summary>
    unsafe internal static int MessageBox(HWND__* hWnd, sbyte* lpText, sbyte* lpCaption,uint32_t uType)
    {
        return MessageBoxA(hWnd, lpText, lpCaption, uType);
    }
    /// <summary>
    /// Maps a C runtime error code to an MFC exception. 0 and 80 return normally, 12 raises the
    /// memory exception, and 22, 34 and every other value, negative ones included, raise the
    /// invalid-argument exception. The Afx throw functions do not return, so the only values this
    /// method can return are 0 and 80.
    /// </summary>
    unsafe internal static int AfxCrtErrorCheck(int error)
    {
        switch (error){
        case 0:
            break;
        case 12:
            AfxThrowMemoryException();
            break;
        case 22:
        case 34:
            AfxThrowInvalidArgException();
            break;
        case 80:
            break;
        default:
            AfxThrowInvalidArgException();
            break;
        }

        return error;
    }
    /// <summary>
    /// Multiplies in 64 bits so the true product always fits, then rejects anything wider than 32
    /// bits. Example: 0x10000 * 0x10000 = 0x100000000 exceeds 0xffffffff, so the overflow code is
    /// returned and *piResult is untouched. 0xFFFF * 0x10000 = 0xFFFF0000 fits, is written, and 0
    /// is returned.
    /// </summary>
    unsafe internal static int MultiplyUInt32Checked(uint32_t* piResult, uint32_t iLeft, uint32_t iRight)
    {
        uint64_t ulResult=((uint64_t)iLeft) * ((uint64_t)iRight);
        if(ulResult > 0xffffffff){
            return ArithmeticOverflowHresult;
        }

        *piResult = (uint32_t)ulResult;
        return 0;
    }
    /// <summary>
    /// Raises a structured exception with no arguments, passing zero as the argument count and null
    /// as the argument array.
    /// </summary>
    unsafe internal static void RaiseSehException(uint32_t dwExceptionCode, uint32_t dwExceptionFlags)
    {
        RaiseException(dwExceptionCode, dwExceptionFlags, 0, null);
    }
    /// <summary>
    /// Throws for whatever hr it receives. One specific HRESULT becomes the MFC memory exception,
    /// and every other value, zero included, becomes an OLE exception that carries hr. The caller
    /// must test for failure before calling it.
    /// </summary>
    unsafe internal static void ThrowIfFailedHresult(int hr)
    {
        if (hr == unchecked((int)0x8007000E)) {
            AfxThrowMemoryException();
        }
        else {
            AfxThrowOleException(hr);
        }
    }
    /// <summary>
    /// Copies _N bytes with memcpy_s into a destination of _S1max bytes, then converts the error
    /// code with the same mapping as AfxCrtErrorCheck. A result of 80 is accepted without a throw,
    /// and the code itself is not returned.
    /// </summary>
    unsafe internal static void CopyStringChecked(void* _S1, uint64_t _S1max, void* _S2, uint64_t _N)
    {
        switch (memcpy_s(_S1,_S1max,_S2,_N)){
        case 0:
            break;
        case 12:
            AfxThrowMemoryException();
            break;
        case 22:
        case 34:
            AfxThrowInvalidArgException();
            break;
        case 80:
            break;
        default:
            AfxThrowInvalidArgException();
            break;
        }
    }
    /// <summary>
    /// Does nothing, so the critical section is not initialized here; TryInitCriticalSection is the
    /// method that calls InitializeCriticalSectionEx.
    /// </summary>
    unsafe internal static void InitCriticalSection(ATL.CComCriticalSection* cs)
    {
        return;
    }
    unsafe internal static int TryInitCriticalSection(ATL.CComCriticalSection* cs)
    {
        int hr = 0;
        // The cast expects the Win32 critical section to sit at the start of the ATL object, and
        // spin count and flags are both 0. A zero return means failure, and the thread's last
        // error is converted through HRESULT_FROM_WIN32; on success hr stays 0.
        if (0==InitializeCriticalSectionEx((_RTL_CRITICAL_SECTION*)cs, 0u, 0u)) {
            hr = (int)(HRESULT_FROM_WIN32(GetLastError()));
        }
        return hr;
    }
    /// <summary>
    /// Deletes the critical section and always reports success with 0.
    /// </summary>
    unsafe internal static int DeleteCriticalSectionChecked(ATL.CComCriticalSection* cs)
    {
        DeleteCriticalSection((_RTL_CRITICAL_SECTION*)cs);
        return 0;
    }
    unsafe internal static char* CopyBstr(ATL.CComBSTR* src)
    {
        // The BSTR pointer is read from the first field of the CComBSTR; a null string yields null
        // and nothing is allocated.
        char* str = *(char**)src;
        if (str == null)
        {
            return null;
        }
        // Copying by byte length rather than character count keeps odd byte lengths and embedded
        // null characters. The new BSTR belongs to the caller, who frees it with SysFreeString.
        uint32_t nLen = SysStringByteLen(str);
        return SysAllocStringByteLen((sbyte*)str, nLen);
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    unsafe internal static bool IsBstrEmpty(ATL.CComBSTR* bSrc)
    {
        // Tests only for a null BSTR pointer, so an allocated zero-length string counts as not
        // empty.
        return *(char**)bSrc == null;
    }
    unsafe internal static int CopyVariant(ATL.CComVariant* dest, tagVARIANT* pSrc)
    {
        // Treats the CComVariant as a plain VARIANT at the same address and returns the HRESULT
        // from VariantCopy unchanged, so handling a failure is up to the caller.
        int hr = VariantCopy((tagVARIANT*)dest, pSrc);
        return hr;
    }
    /// <summary>
    /// Stores the manager pointer in the first pointer-sized field of dst, overwriting what was
    /// there.
    /// </summary>
    unsafe internal static void SetNilStringDataManager(ATL.CNilStringData* dst, ATL.IAtlStringMgr* pMgr)
    {
        *(ATL.IAtlStringMgr**)dst = pMgr;
    }
    /// <summary>
    /// Copies the span as a single 8-byte value and returns dest so assignments can be chained.
    /// </summary>
    unsafe internal static ATL.CFileTimeSpan* AssignFileTimeSpan(ATL.CFileTimeSpan* dest, ATL.CFileTimeSpan* span)
    {
        *(long*)dest = *(long*)span;
        return dest;
    }
    /// <summary>
    /// Always reports success with 0 and performs no work.
    /// </summary>
    unsafe internal static int _AfxInitManaged()
    {
        return 0;
    }
    unsafe internal static CObject* GetObjectSelf(CObject* src)
    {
        return src;
    }
    unsafe internal static void ReleaseObject(CObject* src)
    {
    }
    unsafe internal static void SerializeObject(CObject* This,CArchive *ar)
    {
    }
    /// <summary>
    /// Releases the memory through delete with a size argument of 0.
    /// </summary>
    unsafe internal static void DeleteRawMemory(void *p)
    {
        delete(p, 0ul);
    }
    unsafe internal static void DestructObject(CObject* src)
    {
    }
    unsafe internal static void DumpObject(CObject* src,CDumpContext *dc)
    {

    }
    /// <summary>
    /// Either reads exactly nCount bytes or throws an end-of-file archive exception, so a short
    /// read never reaches the caller as a partial result.
    /// </summary>
    unsafe internal static void ReadArchiveExact(CArchive* ar, void* lpBuf, uint nCount)
    {
        if (ReadHuge(ar, lpBuf, nCount) != nCount) {
            AfxThrowArchiveException(CArchiveException.endOfFile, null);
        }
    }
    /// <summary>
    /// Returns dest without copying anything from dcSrc.
    /// </summary>
    unsafe internal static CDumpContext* AssignDumpContext(CDumpContext* dest, CDumpContext* dcSrc)
    {
        return dest;
    }
    /// <summary>
    /// Moves ownership in three steps: read the source handle, clear the source, then store the
    /// handle in dest. Reading before clearing keeps the handle when dest and h are the same
    /// object, because the final write puts it back.
    /// </summary>
    unsafe internal static ATL.CHandle* MoveAssignHandle(ATL.CHandle* dest, ATL.CHandle* h)
    {
        void* hTemp = *(void**)h;
        *(void**)h = null;
        *(void**)dest = hTemp;
        return dest;
    }
    /// <summary>
    /// Takes over h by storing it in the first field, overwriting the previous value.
    /// </summary>
    unsafe internal static void AttachHandle(ATL.CHandle* dest, void* h)
    {
        *(void**)dest = h;
    }
    /// <summary>
    /// Hands the stored handle to the caller and clears the field so the CHandle no longer refers
    /// to it; an empty CHandle returns null.
    /// </summary>
    unsafe internal static void* DetachHandle(ATL.CHandle* src)
    {
        void* hTemp = *(void**)src;
        *(void**)src = null;
        return hTemp;
    }
    unsafe internal static ATL.CAtlReleaseManagedClassFactories* GetFactoryReleaserSelf(ATL.CAtlReleaseManagedClassFactories* src)
    {
        return src;
    }
    unsafe internal static void RegisterStaticExitHandler()
    {
        // Registers StaticExitHandler with _atexit_m through a managed function pointer.
        _atexit_m((delegate*<void>)(&StaticExitHandler));
    }
    unsafe internal static ATL.IAtlStringMgr* AsStringMgrInterface(ATL.CAtlStringMgr* src) {
        // A plain pointer reinterpretation, so it depends on the interface sitting at the start of
        // CAtlStringMgr.
        return (ATL.IAtlStringMgr*)src;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    unsafe internal static bool StartManagedRuntime()
    {
        // Returns true once InitializeManagedRuntime returns; if that call throws, the exception
        // propagates instead.
        InitializeManagedRuntime();
        return true;
    }
    unsafe internal static void MarkManagedRuntimeStarted()
    {
        // The flag is set only after initialization returns, so an exception from
        // InitializeManagedRuntime leaves ManagedRuntimeStarted unchanged.
        InitializeManagedRuntime();
        ManagedRuntimeStarted = true;
    }
    unsafe internal static void DestroyExceptionPtr(exception_ptr* eptr)
    {
        __ExceptionPtrDestroy(eptr);
    }
    unsafe internal static exception_ptr* AssignExceptionPtr(exception_ptr* _This, exception_ptr* _Rhs)
    {
        // Copies _Rhs into _This through the runtime helper and returns _This for chaining.
        __ExceptionPtrCopy(_This, _Rhs);
        return _This;
    }
    unsafe internal static sbyte* CopyBytesOverlapping(sbyte* _First1, sbyte* _First2, uint64_t _Count)
    {
        // A zero count skips memmove and returns _First1 directly. Otherwise memmove copies
        // correctly even when the ranges overlap, and its return value is passed back.
        sbyte* _Result = ((sbyte*)((_Count == 0) ? ((void*)(_First1)) : memmove(_First1, _First2, _Count)));
        return _Result;
    }
    unsafe internal static void AssignChar(sbyte* _Left, sbyte* _Right)
    {
        *_Left = *_Right;
    }
    unsafe internal static void DestroyContainerBase(_Container_base0* _Cont)
    {
    return;
    }
    unsafe internal static void DestroyIteratorBase(_Iterator_base0* _Iter, void* _Ptr)
    {
    return;
    }
    /// <summary>
    /// Does not copy A_0: it sets the first 8 bytes of the target to zero and returns the target.
    /// </summary>
    unsafe internal static _Container_base12* AssignContainerBase(_Container_base12* _This, _Container_base12* A_0)
    {
    *(long*)_This = 0;
    return _This;
    }
    unsafe internal static void ResetContainerBase(_Container_base12* _This)
    {
    return;
    }
    unsafe internal static void InitIteratorFromContainer(_Iterator_base12* _This, _Container_base12* _Parent)
    {
    // With a null parent the iterator keeps its current contents; otherwise it takes the parent's
    // first 8 bytes.
    if (_Parent != null) {
        *(long*)_This = *(long*)_Parent;
    }
    }
    unsafe internal static void CleanupContainerBase(_Container_base12* _This)
    {
    return;
    }
    unsafe internal static StdFrNode* AssignSelfFr(StdFrNode* a0, StdFrNode* A_0)
    {
        return a0;
    }
    unsafe internal static TrivialNativeClass* AssignSelfGb(TrivialNativeClass* _This, TrivialNativeClass* _Right)
    {
        return _This;
    }
    /// <summary>
    /// Creates the shared Acquire on first use and returns the same pointer on later calls. 336
    /// bytes are allocated before construction. If ConstructAcquire throws, constructed stays false
    /// and the finally block frees that raw block so it does not leak, after which the exception
    /// continues. If the allocation returns null, null is stored and the next call tries again.
    /// </summary>
    unsafe internal static Acquire* GetAcquireInstance()
    {
        if (acquireInstance == null) {
            Acquire* allocated = (Acquire*)@new(336ul);
            bool constructed = false;
            Acquire* instance;
            try
            {
                instance = allocated != null ? ConstructAcquire(allocated) : null;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    delete((void*)allocated, 336ul);
                }
            }
            acquireInstance = instance;
        }
        return acquireInstance;
    }
    unsafe internal static void ReleaseAcquireInstance()
    {
        // Deletes the shared instance and clears the pointer so a later GetAcquireInstance builds
        // a new one; it does nothing when no instance exists.
        if (acquireInstance != null) {
            DeleteAcquire(acquireInstance, 1u);
            acquireInstance = null;
        }
    }
    /// <summary>
    /// Picks the stop call from the sampling type. Anytime and asynchronous events stop continuous
    /// sampling, the stimulus program stops everything, and the two numbered schedules stop only
    /// that schedule. Any other type does nothing.
    /// </summary>
    unsafe internal static void StopSamplingSchedule(Acquire* e, SamplingTypeId iSamplingTypeID)
    {
        switch(iSamplingTypeID)
        {
        case SamplingTypeId.SAMPLING_SCHEDULE_ANYTIME:
        case SamplingTypeId.SAMPLING_ASYNCH_EVENTS:
            SamplingManagerStopContinuous();
            break;
        case SamplingTypeId.SAMPLING_STIMULUSPROGRAM:
            SamplingManagerStopAll();
            break;
        case SamplingTypeId.SAMPLING_SCHEDULE_SCHEDULE1:
        case SamplingTypeId.SAMPLING_SCHEDULE_SCHEDULE2:
            SamplingManagerStopSchedule(iSamplingTypeID);
            break;
        default:
            break;
        }
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    unsafe internal static bool AreAnySubjectsAssigned(Acquire* e, int scheduleID)
    {
        // Starts from the anytime schedule. scheduleID 1 and 2 select schedule 1 and schedule 2,
        // and any other value, such as 0 or 3, keeps the default.
        Garrezo.Objects.SamplingTypeID samplingScheduleIndex = Garrezo.Objects.SamplingTypeID.SAMPLING_SCHEDULE_ANYTIME;

        switch( scheduleID )
        {
            case 1:
            samplingScheduleIndex = Garrezo.Objects.SamplingTypeID.SAMPLING_SCHEDULE_SCHEDULE1;
            break;

            case 2:
            samplingScheduleIndex = Garrezo.Objects.SamplingTypeID.SAMPLING_SCHEDULE_SCHEDULE2;
            break;

            default:
            break;
        }
        // With no sampling manager nothing can be reported as assigned, so the result is false.
        if (ClrGlobal.g_SamplingManager == null)
            return false;

        return ClrGlobal.g_SamplingManager.AreAnySubjectsAssigned(samplingScheduleIndex);
    }
    unsafe internal static void FlushZalsavioEngineQueue(Acquire* e)
    {
        // Flushes only when a sampling manager exists; otherwise the call does nothing.
        if (ClrGlobal.g_SamplingManager != null)
            ClrGlobal.g_SamplingManager.FlushZalsavioEngineQueue();
    }
    unsafe internal static void DrainExperimentData(Acquire* e)
    {
        // Pulls packets and discards them until GetData returns null, which empties the manager's
        // pending data. The loop ends at once if no manager exists.
        while (ClrGlobal.g_SamplingManager != null)
        {
            Garrezo.Objects.ExperimentPacket xPacket = ClrGlobal.g_SamplingManager.GetData();
            if(xPacket == null)
            break;
        }
    }
    /// <summary>
    /// Gives up ownership: returns the stored pointer and nulls the field so the holder will not
    /// free it later.
    /// </summary>
    unsafe internal static sbyte* ReleaseOwnedPointer(msclr.interop.details.MarshalOwnedPointer* buf)
    {
        sbyte* retVal = *(sbyte**)buf;
        *(sbyte**)buf = null;
    return retVal;
    }
    /// <summary>
    /// Reads the stored pointer while the holder keeps ownership of it.
    /// </summary>
    unsafe internal static sbyte* GetOwnedPointer(msclr.interop.details.MarshalOwnedPointer* buf)
    {
        return *(sbyte**)buf;
    }
    /// <summary>
    /// Frees the stored pointer through FreeMemory; the field itself is not cleared.
    /// </summary>
    unsafe internal static void FreeOwnedPointer(msclr.interop.details.MarshalOwnedPointer* buf)
    {
        FreeMemory(*(sbyte**)buf);
    }
    /// <summary>
    /// Stores a block of _size bytes from AllocateMemory in the first field and returns This.
    /// </summary>
    unsafe internal static msclr.interop.details.MarshalOwnedPointer* AllocateOwnedPointer(msclr.interop.details.MarshalOwnedPointer* This, uint64_t _size)
    {
        *(sbyte**)This = (sbyte*)AllocateMemory(_size);
        return This;
    }
    unsafe internal static ATL.NativeHandleValue* GetElementAddress(LayoutBlock24A* _This, uint64_t _Pos)
    {
        // The first field holds the base address, and each element is 8 bytes wide. Example: base
        // 0x1000 with _Pos 3 gives 0x1000 + 24 = 0x1018. _Pos must lie within the storage.
        return (ATL.NativeHandleValue*)(*(long*)_This + (long)(_Pos * 8ul));
    }
    unsafe internal static void ClearStorage(LayoutBlock24A* _This)
    {
        // Passes all cleanup to TidyStorage.
        TidyStorage(_This);
    }
    /// <summary>
    /// Destroying this list needs no work here, and the same holds for the other empty Destroy and
    /// Noop helpers below.
    /// </summary>
    unsafe internal static void DestroyJp(StdJpList* _This)
    {

    }
    unsafe internal static void DestroyJt(StdJtList* _This)
    {

    }
    unsafe internal static void DestroyJx(StdJxList* _This)
    {

    }
    unsafe internal static void DeallocateKaNodes(StringHolder* _This)
    {
    // Frees the single 32-byte node that the first field points to.
    DeallocateElements(*(void**)_This, 1ul, 32ul);
    }
    /// <summary>
    /// Like every Cast helper here, returns the same address typed as another layout with no offset
    /// applied, so both layouts must start at that address.
    /// </summary>
    unsafe internal static ATL.NativeHandleValue** CastKcToBqPointers(StdKcContainer* _This)
    {
    return (ATL.NativeHandleValue**)_This;
    }
    /// <summary>
    /// Gives the same result as CastKcToBqPointers.
    /// </summary>
    unsafe internal static ATL.NativeHandleValue** CastKcToBqPointersView(StdKcContainer* _This)
    {
    return (ATL.NativeHandleValue**)_This;
    }
    unsafe internal static void DestroyBxty(StdJxList.StdJxBxty* _This)
    {
    return;
    }
    /// <summary>
    /// Returns _Right; neither _This nor _Val affects the result.
    /// </summary>
    unsafe internal static TraitsHolder* ReturnNodeFromNil(TraitsHolder* _This, TraitsHolder* _Right, _Nil _Val)
    {
    return _Right;
    }
    unsafe internal static TraitsHolder* CastJpToKn(StdJpList* _This)
    {
    return (TraitsHolder*)_This;
    }
    unsafe internal static TraitsHolder* CastJpToKnView(StdJpList* _This)
    {
    return (TraitsHolder*)_This;
    }
    unsafe internal static ATL.IAtlStringMgr* GetStringManager()
    {
        return AfxGetStringManager();
    }
    unsafe internal static void DestroyKw(StdKwIterator* _This)
    {
    return;
    }
    unsafe internal static void DestroyKx(StdKxIterator* _This)
    {
    return;
    }
    unsafe internal static NodeHandle** CastKaToKyPointers(StringHolder* _This)
    {
    return (NodeHandle**)_This;
    }
    unsafe internal static StdKzList* CastKaToKz(StringHolder* _This)
    {
    return (StdKzList*)_This;
    }
    unsafe internal static void DeallocateKyNode(StringHolder* _This, NodeHandle* _Pnode)
    {
    DeallocateElements(_Pnode, 1ul, 32ul);
    }
    /// <summary>
    /// Watch the direction: _This is the source and _Right is the destination. _Right receives the
    /// first 8 bytes of _This and is returned.
    /// </summary>
    unsafe internal static IteratorRef* CopyGfToDf(StringStorage* _This, IteratorRef* _Right)
    {
    *(long*)_Right = *(long*)_This;
    return _Right;
    }
    /// <summary>
    /// Frees _Count elements of 8 bytes each, the same width that GetElementAddress steps by.
    /// </summary>
    unsafe internal static void DeallocateBqBuffer(StdLaAllocator* _This, ATL.NativeHandleValue *_Ptr,uint64_t _Count)
    {
    DeallocateElements(_Ptr, _Count, 8ul);
    }
    unsafe internal static StdLcContainer* CastKcToLc(StdKcContainer* _This)
    {
    return (StdLcContainer*)_This;
    }
    unsafe internal static StdLcContainer* CastKcToLcView(StdKcContainer* _This)
    {
    return (StdLcContainer*)_This;
    }
    unsafe internal static StdLaAllocator* CastKcToLa(StdKcContainer* _This)
    {
    return (StdLaAllocator*)_This;
    }
    unsafe internal static void DestroyKc(StdKcContainer* _This)
    {
    return;
    }
    unsafe internal static void DeallocateLjBuffer(StdLiBuffer* _This, ByteBlock **_Ptr,uint64_t _Count)
    {
    DeallocateElements(_Ptr, _Count, 8ul);
    }
    unsafe internal static void DeallocateLjWideBuffer(StdLkBuffer* _This, ByteBlock* _Ptr,uint64_t _Count)
    {
    // The elements here are 16 bytes wide, unlike the 8-byte pointer buffers.
    DeallocateElements(_Ptr, _Count, 16ul);
    }
    unsafe internal static StdLkBuffer* CastKmToLk(StdKmContainer* _This)
    {
        return (StdLkBuffer*)_This;
    }
    unsafe internal static void ReleaseKmBuffer(StdKmContainer* _This)
    {
    // Frees the single 16-byte block held in the first field, then zeroes the field so later reads
    // see null rather than freed memory.
    DeallocateElements(*(void**)_This, 1ul, 16ul);
    *(long*)_This = 0;
    }
    unsafe internal static TraitsHolder* CastJtToKn(StdJtList* _This)
    {
    return (TraitsHolder*)_This;
    }
    unsafe internal static TraitsHolder* CastJtToKnView(StdJtList* _This)
    {
    return (TraitsHolder*)_This;
    }
    unsafe internal static RefHolder* AssignLw(RefHolder* _This, RefHolder* _Al)
    {
        return _This;
    }
    unsafe internal static void DeallocateKnBuffer(TraitsHolder* _This, sbyte *_Ptr,uint64_t _Count)
    {
    DeallocateElements(_Ptr, _Count, 1ul);
    }
    unsafe internal static StdJxList.StdJxBxty* CastJpToJxBxty(StdJpList* _This)
    {
    return (StdJxList.StdJxBxty*)_This;
    }
    unsafe internal static StdJxList* CastJpToJx(StdJpList* _This)
    {
    return (StdJxList*)_This;
    }
    unsafe internal static StdJxList* CastJpToJxView(StdJpList* _This)
    {
    return (StdJxList*)_This;
    }
    unsafe internal static void DeallocateProxyBuffer(StdMaAllocator* _This, _Container_proxy *_Ptr,uint64_t _Count)
    {
    DeallocateElements(_Ptr, _Count, 16ul);
    }
    unsafe internal static _Container_proxy* ReturnProxy(StdMaAllocator* _This, _Container_proxy* _Val)
    {
    return _Val;
    }
    unsafe internal static CharHolder* CastMbToMc(StdMbContainer* _This)
    {
        return (CharHolder*)_This;
    }
    unsafe internal static StdKzList* CastMcToKz(CharHolder* _This)
    {
    return (StdKzList*)_This;
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    unsafe internal static bool NotEqualDf(IteratorRef* _This, IteratorRef* _Right)
    {
    // Compares only the first 8 bytes, which InitDfFromNode fills with the node pointer; EqualDf
    // below is its exact negation.
    return *(long*)_This != *(long*)_Right;
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    unsafe internal static bool EqualDf(IteratorRef* _This, IteratorRef* _Right)
    {
    return *(long*)_This == *(long*)_Right;
    }
    /// <summary>
    /// Stores only the node pointer; _Plist is not recorded.
    /// </summary>
    unsafe internal static IteratorRef* InitDfFromNode(IteratorRef* _This, NodeHandle* _Pnode, StdKzList* _Plist)
    {
    *(NodeHandle**)_This = _Pnode;
    return _This;
    }
    unsafe internal static void DeallocateMdBuffer(CharAllocator* _This, NodeHandle *_Ptr,uint64_t _Count)
    {
    DeallocateElements(_Ptr, _Count, 32ul);
    }
    unsafe internal static StdKzList* CastKaToKzView(StringHolder* _This)
    {
    return (StdKzList*)_This;
    }
    unsafe internal static CharAllocator* CastKaToMd(StringHolder* _This)
    {
    return (CharAllocator*)_This;
    }
    /// <summary>
    /// Replaces the head pointer in the first field with a new one from CreateHeadNode.
    /// </summary>
    unsafe internal static void ResetKaHead(StringHolder* _This)
    {
    *(NodeHandle**)_This = CreateHeadNode(_This);
    }
    unsafe internal static NodeHandle** CastKyToKyPointer(NodeHandle* _Pnode)
    {
    return (NodeHandle**)_Pnode;
    }
    /// <summary>
    /// Reads the first field as a pointer to node-pointer slots; GfPlusOneSlot and GfPlusTwoSlot
    /// address the next two 8-byte slots after it.
    /// </summary>
    unsafe internal static NodeHandle** GetGfHead(StringStorage* _This)
    {
    return *(NodeHandle***)_This;
    }
    unsafe internal static StdLcContainer* CastMeToLc(StdMeContainer* _This)
    {
    return (StdLcContainer*)_This;
    }
    unsafe internal static StdLcContainer* CastMeToLcView(StdMeContainer* _This)
    {
    return (StdLcContainer*)_This;
    }
    unsafe internal static StdLaAllocator* CastMeToLa(StdMeContainer* _This)
    {
    return (StdLaAllocator*)_This;
    }
    unsafe internal static void DeallocateMhBuffer(ContainerAllocator* _This, ATL.NativeHandleValue* _Ptr,uint64_t _Count)
    {
    DeallocateElements(_Ptr, _Count, 8ul);
    }
    unsafe internal static StdLkBuffer* CastKwToLk(StdKwIterator* _This)
    {
    return (StdLkBuffer*)_This;
    }
    unsafe internal static void DeallocateMiBuffer(StdMiAllocator* _This, ByteBlock **_Ptr,uint64_t _Count)
    {
    DeallocateElements(_Ptr, _Count, 8ul);
    }
    unsafe internal static StdKxIterator* CastKmToKx(StdKmContainer* _This)
    {
    return (StdKxIterator*)_This;
    }
    unsafe internal static void DestroyKmNoop(StdKmContainer* _This)
    {
    }
    unsafe internal static _Container_proxy** CastKmToProxyPointers(StdKmContainer* _This)
    {
    return (_Container_proxy**)_This;
    }
    unsafe internal static void DeallocateMjBuffer(ByteAllocator* _This, ByteBlock *_Ptr,uint64_t _Count)
    {
    DeallocateElements(_Ptr, _Count, 16ul);
    }
    unsafe internal static StdJxList* CastJtToJx(StdJtList *_This)
    {
    return (StdJxList*)_This;
    }
    unsafe internal static StdJxList* CastJtToJxView(StdJtList *_This)
    {
    return (StdJxList*)_This;
    }
    /// <summary>
    /// Reports a maximum size one below ulong.MaxValue.
    /// </summary>
    unsafe internal static uint64_t MaxSizeFs(StringBuffer* _This)
    {
    return ulong.MaxValue - 1;
    }
    unsafe internal static StdLxAllocator* AssignLx(StdLxAllocator* _This, StdLxAllocator* _Al)
    {
        return _This;
    }
    unsafe internal static void DeallocateLwBuffer(RefHolder* _This, sbyte *_Ptr,uint64_t _Count)
    {
    DeallocateElements(_Ptr, _Count, 1ul);
    }
    unsafe internal static RefHolder* AssignLwSelf(RefHolder* _This, RefHolder *_Right)
    {
    return _This;
    }
    unsafe internal static _Container_proxy* ReturnProxyCopy(_Container_proxy* _Val)
    {
    return _Val;
    }
    unsafe internal static void DeallocateMnBuffer(StdMnAllocator* _This, _Container_proxy *_Ptr,uint64_t _Count)
    {
    DeallocateElements(_Ptr, _Count, 16ul);
    }
    unsafe internal static NodeHandle* GetMoNode(StdMoNode* _This)
    {
    return *(NodeHandle**)_This;
    }
    unsafe internal static StdMoNode* InitMoFromNode(StdMoNode* _This, NodeHandle* _Pnode, StdKzList* _Plist)
    {
    *(NodeHandle**)_This = _Pnode;
    return _This;
    }
    unsafe internal static CharHolder* CastMbToMcView(StdMbContainer* _This)
    {
    return (CharHolder*)_This;
    }
    unsafe internal static StdKzList* CastMcToKzView(CharHolder* _This)
    {
    return (StdKzList*)_This;
    }
    unsafe internal static CharAllocator* CastMcToMd(CharHolder* _This)
    {
    return (CharAllocator*)_This;
    }
    /// <summary>
    /// Moves the iterator on through IncrementMoNode, reading it as a StdMoNode at the same
    /// address, and returns it for chaining.
    /// </summary>
    unsafe internal static IteratorRef* ClearDf(IteratorRef* This)
    {
        IncrementMoNode((StdMoNode*)This);
        return This;
    }
    unsafe internal static NodeHandle** CastKyToKyPointers(NodeHandle *_Pnode)
    {
        return (NodeHandle**)_Pnode;
    }
    unsafe internal static void DeallocateMpBuffer(WideAllocator* _This, NodeHandle *_Ptr,uint64_t _Count)
    {
    DeallocateElements(_Ptr, _Count, 32ul);
    }
    unsafe internal static NodeHandle** CastKaToKyPointersView(StringHolder* _This)
    {
    return (NodeHandle**)_This;
    }
    unsafe internal static NodeHandle** GfPlusOneSlot(StringStorage* This)
    {
        // Example: a stored address of 0x2000 yields 0x2008, the second 8-byte slot.
        return (NodeHandle**)(*(long*)This + 8L);
    }
    unsafe internal static NodeHandle** GfPlusTwoSlot(StringStorage* This)
    {
        // Example: a stored address of 0x2000 yields 0x2010, the third 8-byte slot.
        return (NodeHandle**)(*(long*)This + 16L);
    }
    unsafe internal static StdKxIterator* CastKwToKx(StdKwIterator* p0)
    {
        return (StdKxIterator*)p0;
    }
    unsafe internal static StdKxIterator* CastKmToKxView(StdKmContainer* _This)
    {
        return (StdKxIterator*)_This;
    }
    unsafe internal static uint64_t MaxSizeKn(TraitsHolder* a0, _Nil A_0)
    {
        return ulong.MaxValue;
    }
    /// <summary>
    /// Allocates _Count single-byte elements, the same element size that DeallocateKnBuffer frees.
    /// </summary>
    unsafe internal static sbyte* AllocateKnBuffer(TraitsHolder* a0, uint64_t _Count)
    {
    return (sbyte*)AllocateElements(_Count, 1ul, true);
    }
    unsafe internal static NodeHandle* AllocateMdBuffer(CharAllocator* a0, uint64_t _Count)
    {
    // Allocates _Count 32-byte nodes, matching the size that DeallocateMdBuffer frees.
    return (NodeHandle*)AllocateElements(_Count, 32ul, true);
    }
    unsafe internal static StdKxIterator* CastKwToKxView(StdKwIterator* _This)
    {
        return (StdKxIterator*)_This;
    }
    unsafe internal static uint64_t MaxSizeLw(RefHolder* _Al)
    {
        return ulong.MaxValue;
    }
    unsafe internal static sbyte* AllocateLwBuffer(RefHolder* a0, uint64_t _Count)
    {
    return (sbyte*)AllocateElements(_Count, 1ul, true);
    }
    unsafe internal static NodeHandle* AllocateMpBuffer(WideAllocator* a0, uint64_t _Count)
    {
    return (NodeHandle*)AllocateElements(_Count, 32ul, true);
    }
    unsafe internal static uint64_t MaxSizeLwBytes(RefHolder* _This)
    {
    return ulong.MaxValue;
    }
    unsafe internal static void NoopInitialize()
    {
    }
    /// <summary>
    /// tLeft + tRight fits only when tRight is at most max - tLeft, so the check needs no wider
    /// type. Example: tLeft = max - 1 and tRight = 2 leave headroom 1 &lt; 2, so the overflow code
    /// is returned and *ptResult is untouched.
    /// </summary>
    unsafe internal static int AddUInt64Checked(uint64_t* ptResult, uint64_t tLeft, uint64_t tRight)
    {
        if ((0xffffffffffffffff - tLeft) < tRight) {
            return ArithmeticOverflowHresult;
        }
        *ptResult = tLeft + tRight;
        return 0;
    }
    /// <summary>
    /// Returns This unchanged and does not read pszCategoryName; each RegisterCategory helper below
    /// does the same for its own registrar type.
    /// </summary>
    unsafe internal static ATL.AtlCategoryRegistrarMt* RegisterCategoryMt(ATL.AtlCategoryRegistrarMt* This, sbyte *pszCategoryName)
    {
        return This;
    }
    unsafe internal static ATL.AtlCategoryRegistrarMv* RegisterCategoryMv(ATL.AtlCategoryRegistrarMv* This, sbyte *pszCategoryName)
    {
        return This;
    }
    unsafe internal static ATL.AtlCategoryRegistrarMx* RegisterCategoryMx(ATL.AtlCategoryRegistrarMx* This, sbyte *pszCategoryName)
    {
        return This;
    }
    unsafe internal static ATL.AtlCategoryRegistrarMz* RegisterCategoryMz(ATL.AtlCategoryRegistrarMz* This, sbyte *pszCategoryName)
    {
        return This;
    }
    unsafe internal static ATL.AtlCategoryRegistrarNb* RegisterCategoryNb(ATL.AtlCategoryRegistrarNb* This, sbyte *pszCategoryName)
    {
        return This;
    }
    unsafe internal static ATL.AtlCategoryRegistrarNd* RegisterCategoryNd(ATL.AtlCategoryRegistrarNd* This, sbyte *pszCategoryName)
    {
        return This;
    }
    unsafe internal static ATL.AtlCategoryRegistrarNf* RegisterCategoryNf(ATL.AtlCategoryRegistrarNf* This, sbyte *pszCategoryName)
    {
        return This;
    }
    unsafe internal static ATL.AtlCategoryRegistrarNh* RegisterCategoryNh(ATL.AtlCategoryRegistrarNh* This, sbyte *pszCategoryName)
    {
        return This;
    }
    unsafe internal static ATL.AtlCategoryRegistrarNj* RegisterCategoryNj(ATL.AtlCategoryRegistrarNj* This, sbyte *pszCategoryName)
    {
        return This;
    }
    unsafe internal static ATL.AtlCategoryRegistrarNl* RegisterCategoryNl(ATL.AtlCategoryRegistrarNl* This, sbyte *pszCategoryName)
    {
        return This;
    }
    unsafe internal static ATL.AtlCategoryRegistrarNn* RegisterCategoryNn(ATL.AtlCategoryRegistrarNn* This, sbyte *pszCategoryName)
    {
        return This;
    }
    unsafe internal static ATL.AtlCategoryRegistrarNp* RegisterCategoryNp(ATL.AtlCategoryRegistrarNp* This, sbyte *pszCategoryName)
    {
        return This;
    }
    unsafe internal static ATL.AtlCategoryRegistrarNr* RegisterCategoryNr(ATL.AtlCategoryRegistrarNr* This, sbyte *pszCategoryName)
    {
        return This;
    }
    unsafe internal static ATL.AtlCategoryRegistrarNt* RegisterCategoryNt(ATL.AtlCategoryRegistrarNt* This, sbyte *pszCategoryName)
    {
        return This;
    }
    unsafe internal static ATL.AtlCategoryRegistrarNv* RegisterCategoryNv(ATL.AtlCategoryRegistrarNv* This, sbyte *pszCategoryName)
    {
        return This;
    }
    unsafe internal static ATL.AtlCategoryRegistrarNx* RegisterCategoryNx(ATL.AtlCategoryRegistrarNx* This, sbyte *pszCategoryName)
    {
        return This;
    }
    unsafe internal static ATL.AtlCategoryRegistrarNz* RegisterCategoryNz(ATL.AtlCategoryRegistrarNz* This, sbyte *pszCategoryName)
    {
        return This;
    }
    unsafe internal static ATL.AtlCategoryRegistrarOb* RegisterCategoryOb(ATL.AtlCategoryRegistrarOb* This, sbyte *pszCategoryName)
    {
        return This;
    }
    unsafe internal static ATL.AtlCategoryRegistrarOd* RegisterCategoryOd(ATL.AtlCategoryRegistrarOd* This, sbyte *pszCategoryName)
    {
        return This;
    }
    unsafe internal static ATL.AtlCategoryRegistrarOf* RegisterCategoryOf(ATL.AtlCategoryRegistrarOf* This, sbyte *pszCategoryName)
    {
        return This;
    }
    unsafe internal static ATL.AtlCategoryRegistrarOh* RegisterCategoryOh(ATL.AtlCategoryRegistrarOh* This, sbyte *pszCategoryName)
    {
        return This;
    }
    unsafe internal static ATL.AtlCategoryRegistrarOj* RegisterCategoryOj(ATL.AtlCategoryRegistrarOj* This, sbyte *pszCategoryName)
    {
        return This;
    }
    unsafe internal static ATL.AtlCategoryRegistrarOl* RegisterCategoryOl(ATL.AtlCategoryRegistrarOl* This, sbyte *pszCategoryName)
    {
        return This;
    }
    /// <summary>
    /// A zero tLeft is handled first, which also avoids dividing by zero, and the product is then
    /// 0. Otherwise tRight may be at most max / tLeft. Example: tLeft = tRight = 2^32 gives max /
    /// 2^32 = 2^32 - 1 &lt; 2^32, so the overflow code is returned and nothing is written.
    /// </summary>
    unsafe internal static int MultiplyUInt64Checked(uint64_t* ptResult, uint64_t tLeft, uint64_t tRight)
    {
        if (0 == tLeft) {
        *ptResult = 0;
        }
        else if ((0xffffffffffffffff / tLeft) < tRight) {
            return ArithmeticOverflowHresult;
        }

        *ptResult = tLeft * tRight;
        return 0;
    }
    /// <summary>
    /// Uses the same headroom test as the unsigned helpers. Example: tLeft = 0x7FFFFFF0 and tRight
    /// = 0x20 leave headroom 0xF &lt; 0x20, so overflow is reported and *ptResult keeps its value.
    /// </summary>
    unsafe internal static int AddInt32Checked(int* ptResult, int tLeft, int tRight)
    {
        if ((0x7fffffff - tLeft) < tRight) {
            return ArithmeticOverflowHresult;
        }
        *ptResult = tLeft + tRight;
        return 0;
    }
    unsafe internal static void DestroyJa(ATL.AtlDestroyable* _Val_2)
    {
        DestroyAtlDestroyable(_Val_2);
    }

    /// <summary>
    /// Rounds n up to the next multiple of nAlign; the mask works only when nAlign is a power of
    /// two. Example: n = 13 and nAlign = 8 give (13 + 7) &amp; ~7 = 16, while n = 16 stays 16.
    /// </summary>
    unsafe internal static int AlignUp(int n, uint32_t nAlign)
    {
        return ((n + (int)nAlign - 1) & ~((int)nAlign - 1));
    }
    /// <summary>
    /// Example: tLeft = 0xFFFFFFF0 and tRight = 0x20 leave headroom 0xF &lt; 0x20, so the overflow
    /// code is returned. tRight = 0xF fits exactly and gives 0xFFFFFFFF.
    /// </summary>
    unsafe internal static int AddUInt32Checked(uint32_t* ptResult, uint32_t tLeft, uint32_t tRight)
    {
        if ((0xffffffff - tLeft) < tRight) {
            return ArithmeticOverflowHresult;
        }
        *ptResult = tLeft + tRight;
        return 0;
    }
    unsafe internal static void NoopCleanup()
    {
    }
    /// <summary>
    /// Copies the source into a destination treated as a 32-byte buffer and returns the error code
    /// from strcpy_s unchanged.
    /// </summary>
    unsafe internal static int CopyStringSafe(a.NativeStringBuffer* _Destination,sbyte* _Source)
    {
        return strcpy_s((sbyte*)_Destination, 32ul, _Source);
    }
    /// <summary>
    /// Builds the result through ConstructPk with false and a default _Nil, then returns _Result
    /// for chaining.
    /// </summary>
    unsafe internal static StdPkString* ConstructPkFromUShort(StringStorage* _This, StdPkString* _Result, ushort* _Val)
    {
        _Nil nil = default(_Nil);
        ConstructPk(_This, _Result, false, _Val, nil);
        return _Result;
    }
    unsafe internal static void SwapChars(sbyte* _Left, sbyte* _Right)
    {
        // A temporary holds the left value; when both pointers address the same byte, the value
        // ends up unchanged.
        sbyte _Val = *_Left;
        *_Left = *_Right;
        *_Right = _Val;
    }

    /// <summary>
    /// Returns its argument unchanged; the Return helpers below do the same for their own types.
    /// </summary>
    unsafe internal static TraitsHolder* ReturnKnArg(TraitsHolder* _Arg)
    {
        return _Arg;
    }
    unsafe internal static StdLiBuffer* AssignLi(StdLiBuffer* _This, StdLkBuffer* _Right)
    {
        return _This;
    }
    unsafe internal static ByteBlock** ReturnLjPointer(ByteBlock** _Val)
    {
        return _Val;
    }
    unsafe internal static void NoopLkDestroy(StdLkBuffer* _This, ByteBlock **_Ptr)
    {
        return;
    }
    unsafe internal static TraitsHolder* AssignKnFromLw(TraitsHolder* _This, RefHolder* _Al)
    {
        return _This;
    }
    unsafe internal static sbyte** ReturnCharPointer(sbyte **_Val)
    {
    return _Val;
    }
    unsafe internal static void NoopKnDestroy(TraitsHolder* _This, sbyte **_Ptr)
    {
    return;
    }

    unsafe internal static sbyte* ReturnCharPtr(sbyte *_Ptr)
    {
    return _Ptr;
    }

    /// <summary>
    /// A null destination skips the copy; otherwise the destination receives the pointer stored at
    /// _Val.
    /// </summary>
    unsafe internal static void CopyCharPointerIfNotNull(TraitsHolder* _This, sbyte **_Ptr, sbyte **_Val)
    {
    if (_Ptr != null) {
        *_Ptr = *_Val;
    }
    }

    unsafe internal static NodeHandle** ReturnKyPointer(NodeHandle** _Val)
    {
    return _Val;
    }

    unsafe internal static void NoopMdDestroy(CharAllocator* _This, NodeHandle **_Ptr)
    {
    return;
    }
    unsafe internal static StdMaAllocator* AssignMaFromLk(StdMaAllocator* This, StdLkBuffer* A_0)
    {
        return This;
    }
    unsafe internal static void NoopMaDestroy(StdMaAllocator* _This, _Container_proxy* _Ptr)
    {
        return;
    }
    unsafe internal static ByteBlock* ReturnLjValue(ByteBlock *_Ptr)
    {
    return _Ptr;
    }
    unsafe internal static void NoopLkRelease(StdLkBuffer* _This, ByteBlock *_Ptr)
    {
        return;
    }
    unsafe internal static ushort* ReturnUShortPointer(ushort *_Val)
    {
    return _Val;
    }
    unsafe internal static void NoopMdRelease(CharAllocator* _This, ushort *_Ptr)
    {
        return;
    }
    unsafe internal static _Container_proxy* ReturnProxyPtr(_Container_proxy* _Val)
    {
    return _Val;
    }

    unsafe internal static void CopyKyPointerIfNotNull(CharAllocator* _This, NodeHandle **_Ptr, NodeHandle **_Val)
    {
    if (_Ptr != null) {
        *_Ptr = *_Val;
    }
    }
    unsafe internal static StdLaAllocator* ReturnLaSelf(StdLaAllocator* e)
    {
        return e;
    }
    unsafe internal static ContainerAllocator* ReturnMhSelf(ContainerAllocator* e)
    {
        return e;
    }
    unsafe internal static StdJxList.StdJxBxty* ReturnBxtySelf(StdJxList.StdJxBxty *_Arg)
    {
    return _Arg;
    }
    unsafe internal static sbyte* ReturnCharArg(sbyte *_Arg)
    {
    return _Arg;
    }
    unsafe internal static TraitsHolder* ReturnKnSelf(TraitsHolder *_Arg)
    {
    return _Arg;
    }
    unsafe internal static StdLkBuffer* ReturnLkSelf(StdLkBuffer *_Arg)
    {
    return _Arg;
    }

    unsafe internal static StdMiAllocator* ReturnMiSelf(StdMiAllocator* _This,ByteAllocator* A_0)
    {
        return _This;
    }
    unsafe internal static void NoopMjRelease(ByteAllocator* A_0,ByteBlock **_Ptr)
    {
        return;
    }
    unsafe internal static RefHolder* ReturnLwSelf(RefHolder *_Arg)
    {
    return _Arg; 
    }
    unsafe internal static void NoopLwRelease(RefHolder* A_0, sbyte **_Ptr)
    {
        return;
    }
    unsafe internal static sbyte** ReturnCharPointerArg(sbyte **_Arg)
    {
    return _Arg; 
    }

    unsafe internal static void CopyLwCharPointerIfNotNull(RefHolder* _This, sbyte **_Ptr, sbyte **_Val)
    {
    if (_Ptr != null) {
        *_Ptr = *_Val;
    }
    }
    unsafe internal static void NoopMpRelease(WideAllocator* A_0, NodeHandle **_Ptr)
    {
        return;
    }
    unsafe internal static StdKbComparer* ReturnKbSelf(StdKbComparer* _Arg)
    {
        return _Arg;
    }
    unsafe internal static _Zero_then_variadic_args_t* ReturnZeroThenVariadicSelf(_Zero_then_variadic_args_t* _Arg)
    {
        return _Arg;
    }
    unsafe internal static StdMnAllocator* ReturnMnSelf(StdMnAllocator* _This, ByteAllocator* A_0)
    {
        return _This;
    }
    unsafe internal static void NoopMnRelease(StdMnAllocator* A_0,_Container_proxy *_Ptr)
    {
        return;
    }
    unsafe internal static void NoopMjReleaseValue(ByteAllocator* A_0,ByteBlock *_Ptr)
    {
        return;
    }
    unsafe internal static void NoopMpReleaseUShort(WideAllocator* A_0,ushort *_Ptr)
    {
        return;
    }
    unsafe internal static NodeHandle** ReturnKyPointerArg(NodeHandle **_Arg)
    {
    return _Arg;
    }

    unsafe internal static void CopyMpKyPointerIfNotNull(WideAllocator* _This, NodeHandle **_Ptr, NodeHandle **_Val)
    {
    if (_Ptr != null) {
        *_Ptr = *_Val;
    }
    }
    /// <summary>
    /// Resets the iterator through ResetMoNode at the same address and returns it.
    /// </summary>
    unsafe internal static IteratorRef* ResetDf(IteratorRef* e)
    {
        ResetMoNode((StdMoNode*)e);
        return e;
    }
    unsafe internal static CharAllocator* ReturnMdSelf(CharAllocator* e)
    {
        return e;
    }
    unsafe internal static StdKbComparer* CastKaToKb(StringHolder* e)
    {
        return (StdKbComparer*)e;
    }
    unsafe internal static ushort* ReturnUShortArg(StringStorage* _This, ushort *_Val)
    {
    return _Val;
    }
    unsafe internal static void NoopGfNil(StringStorage* _This, _Nil A_0)
    {
        return;
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    unsafe internal static bool LessThanUShort(StdKbComparer* _This, ushort *_Left, ushort *_Right)
    {
    // Compares the pointed-to values as unsigned 16-bit numbers.
    return *_Left < *_Right;
    }

    /// <summary>
    /// Returns _This; _Val does not affect the result.
    /// </summary>
    unsafe internal static TraitsHolder* ReturnKnFirst(TraitsHolder* _This, TraitsHolder* _Val)
    {
        return _This;
    }
    unsafe internal static StdKbComparer* CastMbToKb(StdMbContainer* e)
    {
        return (StdKbComparer*)e;
    }
    unsafe internal static WideAllocator* ReturnMpSelf(WideAllocator* This)
    {
        return This;
    }
    unsafe internal static ushort* ReturnUShortSelf(ushort *_Val)
    {
    return _Val;
    }

    unsafe internal static StdMgAllocator* AssignMg(StdMgAllocator* _This, StdMgAllocator *A_0)
    {
        return _This;
    }
    unsafe internal static ushort* ReturnUShortValue(ushort *_Arg)
    {
    return _Arg;
    }

    unsafe internal static void NoopMjDestroy(ByteAllocator* _This, ByteBlock **_Ptr)
    {
        return;
    }
    unsafe internal static void NoopLwDestroy(RefHolder* _This, sbyte **_Ptr)
    {
        return;
    }

    unsafe internal static void CopyLwPointerIfNotNull(RefHolder* _This, sbyte **_Ptr, sbyte **_Val)
    {
    if (_Ptr != null) {
        *_Ptr = *_Val;
    }
    }
    unsafe internal static void NoopMpDestroy(WideAllocator* _This, NodeHandle **_Ptr)
    {
        return;
    }
    unsafe internal static ATL.NativeHandleValue* ReturnBqSelf(ATL.NativeHandleValue *_Ptr)
    {
    return _Ptr;
    }

    /// <summary>
    /// Passes the element to DestroyNativeString; the storage that holds it is not freed here.
    /// </summary>
    unsafe internal static void FreeBq(StdLaAllocator* _This, ATL.NativeHandleValue *_Ptr)
    {
    DestroyNativeString(_Ptr);
    }

    unsafe internal static void NoopMnDestroy(StdMnAllocator* _This, _Container_proxy *_Ptr)
    {
        return;
    }
}
