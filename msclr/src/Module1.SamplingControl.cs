internal partial class Module1
{
    /// <summary>
    /// Returns the argument unchanged and does nothing else. Many helpers below follow the same
    /// pattern: they return their input or retype it with a cast, and extra parameters are ignored.
    /// </summary>
    internal static unsafe NativeInterop.ListSentinel* ReturnAllocatorPointer(NativeInterop.ListSentinel* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// The body is empty, so calling this with any pointer values, null included, releases nothing
    /// and has no effect.
    /// </summary>
    internal static unsafe void DiscardBlockPointer(NativeInterop.ListSentinel* _Al, NativeInterop.ListNode** _Ptr)
    {
    }

    internal static unsafe NativeInterop.KeyIterator* PassThroughIteratorPointer(NativeInterop.KeyIterator* _Arg)
    {
        return _Arg;
    }

    internal static unsafe void DiscardValuePointer(NativeInterop.ListSentinel* _Al, NativeInterop.ListNodePointer* _Ptr)
    {
    }

    internal static unsafe NativeInterop.ListNode** PassThroughNodePointer(NativeInterop.ListNode** _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Copies the 8-byte value stored at e into the slot at _Ptr, treating both slots as raw 64-bit
    /// words rather than typed node pointers. The allocator argument _Al is not used.
    /// </summary>
    internal static unsafe void CopyNodePointer(
        NativeInterop.ListSentinel* _Al, 
        NativeInterop.ListNode** _Ptr,
        NativeInterop.ListNode** e)
    {
        // Only the destination is checked for null, so a null _Ptr makes the call a no-op. The
        // source e is always read, so it must point to readable memory.
        if (_Ptr != null)
        {
            *(long*)_Ptr = *(long*)e;
        }
    }

    internal static unsafe NativeInterop.ListAllocator* PassThroughPairPointer(NativeInterop.ListAllocator* e)
    {
        return e;
    }

    internal static unsafe NativeInterop.KeyIterator* CastToIteratorPointer(NativeInterop.ListNodeBase* e)
    {
        return (NativeInterop.KeyIterator*)e;
    }

    /// <summary>
    /// Writes the 64-bit result of FindKeyNode(e, _Keyval) into the first 8 bytes of h and returns
    /// h, so the caller gets back the same iterator it supplied, now filled in.
    /// </summary>
    internal static unsafe NativeInterop.ListIterator* StoreComputedHash(
        NativeInterop.ListConstIterator* e, 
        NativeInterop.ListIterator* h, 
        int* _Keyval)
    {
        *(long*)h = FindKeyNode(e, _Keyval);
        return h;
    }

    /// <summary>
    /// Returns true only when the left int is strictly smaller. For example, 3 and 5 gives true,
    /// while 5 and 3 or 3 and 3 gives false. The iterator e is not read. The U1 marshaling returns
    /// the bool to native callers as a single byte.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool LessThanIntPointers(
        NativeInterop.KeyIterator* e, 
        int* _Left,
        int* _Right)
    {
        return *_Left < *_Right;
    }

    internal static unsafe NativeInterop.KeyIterator* CastToIteratorBase(NativeInterop.TreeNodeBase* e)
    {
        return (NativeInterop.KeyIterator*)e;
    }

    internal static unsafe NativeInterop.ListSentinel* ReturnAllocatorReference(NativeInterop.ListSentinel* e)
    {
        return e;
    }

    /// <summary>
    /// Retypes the value address as an int pointer without moving it. This assumes the int sits at
    /// offset zero of the pointed-to value. The iterator e is ignored.
    /// </summary>
    internal static unsafe int* CastValueToIntPointer(
        NativeInterop.ListConstIterator* e,
        NativeInterop.ListNodePointer* _Val)
    {
        return (int*)_Val;
    }

    internal static unsafe int* PassThroughIntPointer(int* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Stores the pointer h itself, not the int it points to, in the tuple's first pointer-sized
    /// slot, and returns the tuple. ReadTupleIntPointer reads the same slot back.
    /// </summary>
    internal static unsafe NativeInterop.KeyReferenceTuple* StorePointerInTuple(NativeInterop.KeyReferenceTuple* e, int* h)
    {
        *(int**)e = h;
        return e;
    }

    internal static unsafe NativeInterop.TrivialNativeClass* PassThroughGbPointer(NativeInterop.TrivialNativeClass* e)
    {
        return e;
    }

    /// <summary>
    /// Empty body, so neither pointer is touched and nothing is released.
    /// </summary>
    internal static unsafe void DiscardNodeArrayPointer(
        NativeInterop.ListSentinel* e, 
        NativeInterop.ListNode** _Ptr)
    {
    }

    internal static unsafe void DiscardValueBlock(NativeInterop.ListSentinel* e, 
        NativeInterop.ListNodePointer* _Ptr)
    {
    }

    /// <summary>
    /// Same raw 8-byte copy as CopyNodePointer: it copies from h to _Ptr only when _Ptr is
    /// non-null, and it never checks h.
    /// </summary>
    internal static unsafe void CopyNodeArrayPointer(NativeInterop.ListSentinel* e, 
        NativeInterop.ListNode** _Ptr, 
        NativeInterop.ListNode** h)
    {
        if (_Ptr != null)
        {
            *(long*)_Ptr = *(long*)h;
        }
    }

    /// <summary>
    /// Reinterprets the value address as an int pointer at offset zero, with no read or write.
    /// </summary>
    internal static unsafe int* CastValueToIntPtr(NativeInterop.ListNodePointer* _Val)
    {
        return (int*)_Val;
    }

    /// <summary>
    /// Strict less-than on the two ints the pointers refer to, so equal values give false. The
    /// iterator argument is unused.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool CompareIntLess(
        NativeInterop.ListConstIterator* e, 
        int* _Left,
        int* _Right)
    {
        return *_Left < *_Right;
    }

    /// <summary>
    /// Puts the pointer _This_arg into the tuple's first slot and returns the tuple, exactly as
    /// StorePointerInTuple does.
    /// </summary>
    internal static unsafe NativeInterop.KeyReferenceTuple* StoreIntInTuple(
        NativeInterop.KeyReferenceTuple* e, 
        int* _This_arg)
    {
        *(int**)e = _This_arg;
        return e;
    }

    internal static unsafe NativeInterop.piecewise_construct_t* PassThroughPiecewiseTag(NativeInterop.piecewise_construct_t* _Arg)
    {
        return _Arg;
    }

    internal static unsafe NativeInterop.KeyReferenceTuple* PassThroughTupleReference(
        NativeInterop.KeyReferenceTuple* _Arg)
    {
        return _Arg;
    }

    internal static unsafe NativeInterop.TrivialNativeClass* PassThroughGbReference(
        NativeInterop.TrivialNativeClass* _Arg)
    {
        return _Arg;
    }

    internal static unsafe NativeInterop.ListIterator* PassThroughHashReference(NativeInterop.ListIterator* _Arg)
    {
        return _Arg;
    }

    internal static unsafe NativeInterop.ListIterator* PassThroughHashPointer(
        NativeInterop.ListIterator* _Arg)
    {
        return _Arg;
    }

    internal static unsafe NativeInterop._One_then_variadic_args_t* PassThroughOneThenVariadicTag(NativeInterop._One_then_variadic_args_t* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// The two tag parameters only pick this overload and are never read. The work is done by
    /// ConstructNodeCopy, which receives e retyped as a list-node base together with the value
    /// pointer, and its node pointer is returned as is.
    /// </summary>
    internal static unsafe NativeInterop.ListNode* CopyConstructNode(
        NativeInterop.ListConstIterator* e, 
        NativeInterop.ListNodePointer* _Val, 
        NativeInterop.ListConstIterator._Copy_tag __unnamed001, 
        NativeInterop.PlaceholderTag __unnamed002)
    {
        return ConstructNodeCopy(
            (NativeInterop.ListNodeBase*)e, 
            _Val);
    }

    /// <summary>
    /// Retypes the iterator as a tree-head base and lets ResetTreeHead reset it in place. The same
    /// address is then returned so the call can be chained.
    /// </summary>
    internal static unsafe NativeInterop.TreeIterator* ClearAndReturnPointer(
        NativeInterop.TreeIterator* e)
    {
        ResetTreeHead((NativeInterop.TreeHeadBase*)e);
        return e;
    }

    /// <summary>
    /// Zeroes only the first 8 bytes at e. Any later fields of the pointed-to structure are left as
    /// they were.
    /// </summary>
    internal static unsafe NativeInterop.TreeIterator* ZeroAndReturnPointer(NativeInterop.TreeIterator* e)
    {
        *(long*)e = 0L;
        return e;
    }

    internal static unsafe NativeInterop.ListAllocator* PassThroughPairPointerPair(
        NativeInterop.ListAllocator* e, 
        NativeInterop.ListAllocator* _Right)
    {
        return e;
    }

    /// <summary>
    /// Releases one node through DeallocateElements, passing a count of 1 and a size of 48. The e
    /// argument is not used. FreeNewNodeStorage makes the identical call, so any change to the node
    /// size must be made in both places.
    /// </summary>
    internal static unsafe void FreeNodeStorage(NativeInterop.ListNodeBase* e, 
        NativeInterop.ListNode* _Pnode)
    {
        DeallocateElements(
            _Pnode, 
            1ul, 
            48ul);
    }

    /// <summary>
    /// Identical in effect to FreeNodeStorage. Only the type of the ignored first argument differs.
    /// </summary>
    internal static unsafe void FreeNewNodeStorage(NativeInterop.ListConstIterator* e, 
        NativeInterop.ListNode* _Newnode)
    {
        DeallocateElements(
            _Newnode, 
            1ul, 
            48ul);
    }

    /// <summary>
    /// Clears the first 8 bytes of the tree head and returns it. Nothing the old value pointed to
    /// is released here.
    /// </summary>
    internal static unsafe NativeInterop.TreeHeadBase* ZeroOutPointer(
        NativeInterop.TreeHeadBase* e)
    {
        *(long*)e = 0L;
        return e;
    }

    /// <summary>
    /// The tag argument only selects this overload, and the object pointer is returned untouched.
    /// </summary>
    internal static unsafe NativeInterop.TrivialNativeClass* PassThroughExactArgsTag(
        NativeInterop.TrivialNativeClass* e, 
        NativeInterop._Exact_args_t A_0)
    {
        return e;
    }

    /// <summary>
    /// Stores the pointer _Arg, not the int it refers to, in the first slot of the key tuple.
    /// </summary>
    internal static unsafe NativeInterop.KeyTuple* StoreIntPointerValue(NativeInterop.KeyTuple* e, int* _Arg)
    {
        *(int**)e = _Arg;
        return e;
    }

    internal static unsafe NativeInterop.ListNodePointer* PassThroughValuePointer(NativeInterop.ListNodePointer* _Arg)
    {
        return _Arg;
    }

    internal static unsafe NativeInterop.ListAllocator* PassThroughPairHandle(NativeInterop.ListAllocator* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Same reset as ClearAndReturnPointer, applied to a list iterator by retyping it as a
    /// tree-head base.
    /// </summary>
    internal static unsafe NativeInterop.ListIterator* ClearAndReturnHash(NativeInterop.ListIterator* e)
    {
        ResetTreeHead((NativeInterop.TreeHeadBase*)e);
        return e;
    }

    /// <summary>
    /// Returns a fixed constant whatever the argument is. MaxSizeForNil, MaxAllocationCount and
    /// MaxElementCount return the same literal, so if the limit changes, all four must change
    /// together.
    /// </summary>
    internal static unsafe ulong MaxAllocatorSize(NativeInterop.ListConstIterator* e)
    {
        return 384307168202282325uL;
    }

    internal static unsafe ulong MaxSizeForNil(NativeInterop.ListAllocator* e, 
        NativeInterop._Nil A_0)
    {
        return 384307168202282325uL;
    }

    internal static unsafe ulong MaxAllocationCount(NativeInterop.ListSentinel* _Al)
    {
        return 384307168202282325uL;
    }

    internal static unsafe ulong MaxElementCount(NativeInterop.ListSentinel* e)
    {
        return 384307168202282325uL;
    }

    /// <summary>
    /// Returns the node pointer it was given. The value pointer and the iterator are ignored.
    /// </summary>
    internal static unsafe NativeInterop.ListNode* PassThroughNodeWithValue(
        NativeInterop.ListConstIterator* e, 
        NativeInterop.ListNode* _Node, 
        NativeInterop.ListNodePointer* __unnamed001)
    {
        return _Node;
    }

    internal static unsafe NativeInterop.KeyReferenceTuple* PassThroughTupleHandle(
        NativeInterop.KeyReferenceTuple* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Reads back the pointer stored in the tuple's first slot, as written by StorePointerInTuple
    /// or StoreIntInTuple. It is not dereferenced here.
    /// </summary>
    internal static unsafe int* ReadTupleIntPointer(
        NativeInterop.KeyReferenceTuple* _Tuple)
    {
        return *(int**)_Tuple;
    }

    /// <summary>
    /// Delegates to FindLastCharBuiltin with the same string and character. As with the C strrchr
    /// it appears to wrap, the result points into _String itself rather than to a copy.
    /// </summary>
    internal static unsafe sbyte* FindLastChar(sbyte* _String, int _Ch)
    {
        return FindLastCharBuiltin(_String, _Ch);
    }

    /// <summary>
    /// Forwards to the ANSI Win32 call, which returns nonzero on success and zero on failure.
    /// </summary>
    internal static unsafe int SetCurrentDirectory(sbyte* lpPathName)
    {
        return SetCurrentDirectoryA(lpPathName);
    }

    /// <summary>
    /// The Win32 call returns the number of characters written, excluding the terminator. If
    /// nBufferLength is too small, it returns the required size including the terminator instead,
    /// so callers must compare the result with the buffer length.
    /// </summary>
    internal static unsafe uint GetCurrentDirectory(uint nBufferLength, sbyte* lpBuffer)
    {
        return GetCurrentDirectoryA(nBufferLength, lpBuffer);
    }

    /// <summary>
    /// Registers MarkCleanupDoneA with _atexit_m, so it runs during module shutdown. The other
    /// RegisterCleanup/MarkCleanupDone pairs below follow the same pattern, each with its own
    /// handler.
    /// </summary>
    internal static unsafe void RegisterCleanupA()
    {
        _atexit_m(&MarkCleanupDoneA);
    }

    /// <summary>
    /// The shared statics are released first, and only then is moduleStaticsReleased set to true.
    /// As a result, the flag is never true while the release is still incomplete.
    /// </summary>
    internal static unsafe void MarkCleanupDoneA()
    {
        ReleaseModuleStatics();
        moduleStaticsReleased = true;
    }

    /// <summary>
    /// Yields a LicenseFile only when the name is non-null, the whole file can be read, and the
    /// decrypted content reports IsLicenseLoaded. Every other outcome returns null, and a read
    /// error additionally shows a popup.
    /// </summary>
    internal static unsafe Garrezo.License.LicenseFile OpenLicenseFile(sbyte* szFileName)
    {
        if (szFileName == null)
        {
            return null;
        }
        
        Garrezo.License.LicenseFile pLicenseFile = new Garrezo.License.LicenseFile();
        
        try
        {
            // The native name is turned into a managed string by reading up to the null
            // terminator, and the file is opened read-only with FileMode.Open, so a missing file
            // throws instead of creating one.
            var fs = new System.IO.FileStream(new string(szFileName), System.IO.FileMode.Open, System.IO.FileAccess.Read);
            
            // create a byte array
            var barray = new System.Byte[fs.Length];
            // The file length is cast to int for Read, and the returned byte count is not checked
            // before the array is handed to SetEncryptedLicense.
            fs.Read(barray, 0, (int)fs.Length);
            fs.Close();
            pLicenseFile.SetEncryptedLicense(barray);
        }
        catch (System.Exception ex)
        {
            // Any exception from opening, reading or decrypting ends up here. It shows the
            // exception message to the user and returns null without rethrowing.
            PopupMessage("Error reading License File: \n\n" + ex.Message, "License File");
            return null;
        }
        
        // Even when no exception occurs, a license that did not load successfully still produces
        // null.
        if (pLicenseFile.IsLicenseLoaded)
        {
            return pLicenseFile;
        }
        
        return null;
    }

    /// <summary>
    /// Returns the constant 1 (TRUE) without taking any input or performing any check.
    /// </summary>
    internal static int VerifyAttachedKey() => /*TRUE*/ 1;

    /* Checks the system license file to see if module is allowed. */
    internal static unsafe int IsAnalysisModuleAllowed(
        sbyte* szModuleName, 
        sbyte* szModuleVersion, 
        sbyte* szModuleDate)
    {
        // The license is read from the system store rather than from a named file. A load failure
        // and any thrown exception both produce 0.
        Garrezo.License.LicenseFile pLicenseFile = new Garrezo.License.LicenseFile();
        try
        {
            pLicenseFile.ReadLicenseFromSystem();
            if (!pLicenseFile.IsLicenseLoaded)
            {
                pLicenseFile = null;
                return /*FALSE*/ 0;
            }
        }
        catch (System.Exception)
        {
            return /*FALSE*/ 0;
        }

        // The checks run in a fixed order. A module name missing from the license rejects at once.
        // A version inside the license accepts without the date being checked. Only when the
        // version check fails does the date decide.
        if (!pLicenseFile.IsAlgorithmInLicense(new string(szModuleName)))
        {
            return /*FALSE*/ 0;
        }

        // For example, a listed module whose version is outside the license but whose date is
        // inside still returns 1 through the final branch.
        if (pLicenseFile.IsAlgorithmVersionWithinLicense(
            new string(szModuleName),
            new string(szModuleVersion)))
        {
            return /*TRUE*/ 1;
        }

        if (!pLicenseFile.IsDateWithinLicense(new string(szModuleDate)))
        {
            return /*FALSE*/ 0;
        }

        return /*TRUE*/ 1;
    }

    /// <summary>
    /// The 300 passed to strncpy_s is the destination capacity and must match CharBuffer300. The
    /// function always null-terminates and reports an error instead of truncating when _Count
    /// characters do not fit.
    /// </summary>
    internal static unsafe int CopyBoundedString300(FixedBuffers.CharBuffer300* _Destination, sbyte* _Source, ulong _Count)
    {
        return strncpy_s((sbyte*)_Destination, 300, _Source, _Count);
    }

    /// <summary>
    /// For strncat_s, 300 is the total buffer size, which includes the text already in the
    /// destination, not just the space left over.
    /// </summary>
    internal static unsafe int AppendBoundedString300(FixedBuffers.CharBuffer300* _Destination, sbyte* _Source, ulong _Count)
    {
        return strncat_s((sbyte*)_Destination, 300, _Source, _Count);
    }

    internal static unsafe void RegisterCleanupB()
    {
        _atexit_m(&MarkCleanupDoneB);
    }

    internal static unsafe void MarkCleanupDoneB()
    {
        ReleaseModuleStatics();
        moduleStaticsReleased = true;
    }

    /// <summary>
    /// Only forwards a close request to the log-viewer interop. This method does not wait for the
    /// window to close.
    /// </summary>
    internal static void CloseLogViewerControlModelessWindow() => Garrezo.UI.WPFLogViewerInterop.RequestCloseLogViewerWindow();

    internal static unsafe void RegisterCleanupC()
    {
        _atexit_m(&MarkCleanupDoneC);
    }

    internal static unsafe void MarkCleanupDoneC()
    {
        ReleaseModuleStatics();
        moduleStaticsReleased = true;
    }

    /// <summary>
    /// The implementation pointer e is unused, and the result depends only on the channel index.
    /// GetChannelMaxValue works the same way.
    /// </summary>
    internal static unsafe float GetChannelMinValue(CGarrezoImpl* e, int iChan)
    {
        return MinPossibleValue(iChan);
    }

    internal static unsafe float GetChannelMaxValue(CGarrezoImpl* e, int iChan)
    {
        return MaxPossibleValue(iChan);
    }

    /// <summary>
    /// Forwards to ReadRawData unchanged and returns its result. pfData must have room for
    /// iNumSamples floats.
    /// </summary>
    internal static unsafe int ReadChannelRawData(CGarrezoImpl* e, int iChan, long i64StartTimeTicks, int iNumSamples, float* pfData)
    {
        return ReadRawData(iChan, i64StartTimeTicks, iNumSamples, pfData);
    }

    /// <summary>
    /// Passes the out-parameters straight through, so ReadSegmentTimes fills the segment count and
    /// sets the array pointer.
    /// </summary>
    internal static unsafe void ReadChannelSegmentTimes(CGarrezoImpl* e, 
        int iChan, 
        int* piNumSegments, 
        SEGMENT_TIME_STRUCT** ppstrSegTimes)
    {
        ReadSegmentTimes(iChan, piNumSegments, ppstrSegTimes);
    }

    internal static unsafe void ScanAcquisitionDataForChannels(CGarrezoImpl* e, 
        int* pChannelIndex, 
        int numTotalChannels,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool bNeedFlush)
    {
        // The channel-specific scan runs only when both a nonzero count and a non-null index array
        // are given. For example, a count of 4 with a valid array scans those 4 entries with
        // bNeedFlush, while a count of 0 or a null array runs the parameterless scan, which
        // ignores bNeedFlush.
        if (numTotalChannels != 0 && pChannelIndex != null)
        {
            ScanAcquisitionData(pChannelIndex, numTotalChannels, bNeedFlush);
        }
        else
        {
            ScanAcquisitionData();
        }
    }

    /// <summary>
    /// The pointer e is not used, and the reader being destroyed is the one DestroyACQReader
    /// manages.
    /// </summary>
    internal static unsafe void ReleaseAcqReader(CGarrezoImpl* e)
    {
        DestroyACQReader();
    }

    internal static unsafe void ReadChannelBadSegmentTimes(CGarrezoImpl* e, int iChan, long i64StartTimeTicks, long i64EndTimeTicks, int* piNumBadSegments, SEGMENT_TIME_STRUCT** ppstrBadSegTimes)
    {
        // The marks writer is flushed before the bad segments are read. Keep this order if the
        // read is expected to see everything the flush writes.
        REVIEW_Acq_FlushMarksWriter();
        ReadBadSegmentTimes(iChan, i64StartTimeTicks, i64EndTimeTicks, piNumBadSegments, ppstrBadSegTimes);
    }

    internal static unsafe void RegisterCleanupD()
    {
        _atexit_m(&MarkCleanupDoneD);
    }

    internal static unsafe void MarkCleanupDoneD()
    {
        ReleaseModuleStatics();
        moduleStaticsReleased = true;
    }

    /// <summary>
    /// Asks the process manager singleton to resume processes. This method takes no input.
    /// </summary>
    internal static void RestoreEnvironment() => ProcessManagerSingleton.Instance().ResumeProcesses();

    internal static unsafe int DeleteFile(sbyte* lpFileName)
    {
        return DeleteFileA(lpFileName);
    }

    /// <summary>
    /// Returns the current time as a 64-bit value, and _time64 also stores it through _Time when
    /// that pointer is non-null.
    /// </summary>
    internal static unsafe long GetCurrentTime64(long* _Time)
    {
        return _time64(_Time);
    }

    /// <summary>
    /// Returns an errno_t, which is 0 on success, and fills *_Tm with the local-time breakdown of
    /// *_Time.
    /// </summary>
    internal static unsafe int ConvertTimeToLocal(tm* _Tm, long* _Time)
    {
        return _localtime64_s(_Tm, _Time);
    }

    internal static unsafe void RegisterCleanupE()
    {
        _atexit_m(&MarkCleanupDoneE);
    }

    internal static unsafe void MarkCleanupDoneE()
    {
        ReleaseModuleStatics();
        moduleStaticsReleased = true;
    }

    /// <summary>
    /// Returns 1 (TRUE) whatever the arguments are. The object and both extra arguments are not
    /// read.
    /// </summary>
    internal static unsafe int SyncObjectSignaled(CSyncObject* e, int A_0, int* A_1)
    {
        return /*TRUE*/ 1;
    }

    /// <summary>
    /// Unlocks through UnlockSingleLock and does not free the lock object itself.
    /// </summary>
    internal static unsafe void ReleaseSingleLock(CSingleLock* e)
    {
        UnlockSingleLock(e);
    }

    internal static unsafe void InsertEvent(
        int EventNumber, 
        int EventGroup, 
        int EventCount, 
        sbyte* EventString, 
        int iType, 
        int iTimeOfEvent)
    {
        // Forwards all six arguments unchanged, in the same order, to InsertEvent2.
        InsertEvent2(EventNumber, EventGroup, EventCount, EventString, iType, iTimeOfEvent);
    }

    /// <summary>
    /// Only moves the queue's front index back to 0. Existing entries are not cleared.
    /// </summary>
    internal static void SetupEvents() => iEventQueueFront = 0;

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsStringEqual(
        ATL.NativeHandleValue* str1,
        sbyte* psz2)
    {
        // Returns true when the comparison result is zero.
        return CompareNativeString(str1, psz2) == 0;
    }

    /// <summary>
    /// The buffer size of 32 passed to asctime_s must match CharBuffer32. asctime_s needs at least
    /// 26 bytes, which this buffer provides.
    /// </summary>
    internal static unsafe int FormatAscTime(FixedBuffers.CharBuffer32* _Buffer, tm* _Time)
    {
        return asctime_s((sbyte*)_Buffer, 32, _Time);
    }

    internal static unsafe void RegisterCleanupF()
    {
        _atexit_m(&MarkCleanupDoneF);
    }

    internal static unsafe void MarkCleanupDoneF()
    {
        ReleaseModuleStatics();
        moduleStaticsReleased = true;
    }

    /// <summary>
    /// Same delegation as FindLastChar, but to the first-occurrence builtin.
    /// </summary>
    internal static unsafe sbyte* FindFirstChar(sbyte* _String, int _Ch)
    {
        return FindFirstCharBuiltin(_String, _Ch);
    }

    /// <summary>
    /// If the key is missing from the INI file, the Win32 call returns nDefault.
    /// </summary>
    internal static unsafe uint GetPrivateProfileInt(sbyte* lpAppName, sbyte* lpKeyName, int nDefault, sbyte* lpFileName)
    {
        return GetPrivateProfileIntA(lpAppName, lpKeyName, nDefault, lpFileName);
    }

    /// <summary>
    /// Returns the number of characters copied, excluding the terminator. Long values are truncated
    /// to fit nSize.
    /// </summary>
    internal static unsafe uint GetPrivateProfileString(sbyte* lpAppName, sbyte* lpKeyName, sbyte* lpDefault, sbyte* lpReturnedString, uint nSize, sbyte* lpFileName)
    {
        return GetPrivateProfileStringA(lpAppName, lpKeyName, lpDefault, lpReturnedString, nSize, lpFileName);
    }

    /// <summary>
    /// With uUnique equal to 0, the Win32 call creates an empty file under a generated name. A
    /// nonzero uUnique only builds the name. lpTempFileName needs room for a full path.
    /// </summary>
    internal static unsafe uint GetTempFileName(sbyte* lpPathName, sbyte* lpPrefixString, uint uUnique, sbyte* lpTempFileName)
    {
        return GetTempFileNameA(lpPathName, lpPrefixString, uUnique, lpTempFileName);
    }

    internal static unsafe void RegisterCleanupG()
    {
        _atexit_m(&MarkCleanupDoneG);
    }

    internal static unsafe void MarkCleanupDoneG()
    {
        ReleaseModuleStatics();
        moduleStaticsReleased = true;
    }

    /// <summary>
    /// Calls the three-argument form with its last argument fixed at 0 (FALSE).
    /// </summary>
    internal static unsafe void LoadProtocol(_iobuf* read_file, int bReviewLoad)
    {
        LoadProtocol2(read_file, bReviewLoad, /*FALSE*/ 0);
    }

    internal static unsafe int CopyBoundedString80(FixedBuffers.CharBuffer80* _Destination, sbyte* _Source, ulong _Count)
    {
        return strncpy_s((sbyte*)_Destination, 80, _Source, _Count);
    }

    /// <summary>
    /// Each of the four output buffers is given a capacity of 260, which must match CharBuffer260.
    /// </summary>
    internal static unsafe int SplitPathComponents(sbyte* _Dest, FixedBuffers.CharBuffer260* _Drive, FixedBuffers.CharBuffer260* _Dir, FixedBuffers.CharBuffer260* _Name, FixedBuffers.CharBuffer260* _Ext)
    {
        return _splitpath_s(_Dest, (sbyte*)_Drive, 260, (sbyte*)_Dir, 260, (sbyte*)_Name, 260, (sbyte*)_Ext, 260);
    }

    /// <summary>
    /// Capacity 41 matches CharBuffer41. A source longer than the buffer causes an error rather
    /// than silent truncation, unless _Count is _TRUNCATE.
    /// </summary>
    internal static unsafe int CopyBoundedString41(FixedBuffers.CharBuffer41* _Destination, sbyte* _Source, ulong _Count)
    {
        return strncpy_s((sbyte*)_Destination, 41, _Source, _Count);
    }

    /// <summary>
    /// Capacity 7 matches CharBuffer7, so at most 6 characters plus the terminator fit.
    /// </summary>
    internal static unsafe int CopyBoundedString7(FixedBuffers.CharBuffer7* _Destination, sbyte* _Source, ulong _Count)
    {
        return strncpy_s((sbyte*)_Destination, 7, _Source, _Count);
    }

    internal static unsafe int CopyBoundedString260(FixedBuffers.CharBuffer260* _Destination, sbyte* _Source, ulong _Count)
    {
        return strncpy_s((sbyte*)_Destination, 260, _Source, _Count);
    }

    /// <summary>
    /// Unlike the strncpy_s variants, this copies the whole source string and reports an error if
    /// it needs more than 260 bytes including the terminator.
    /// </summary>
    internal static unsafe int CopyString260(FixedBuffers.CharBuffer260* _Destination, sbyte* _Source)
    {
        return strcpy_s((sbyte*)_Destination, 260, _Source);
    }

    internal static unsafe void RegisterCleanupH()
    {
        _atexit_m(&MarkCleanupDoneH);
    }

    internal static unsafe void MarkCleanupDoneH()
    {
        ReleaseModuleStatics();
        moduleStaticsReleased = true;
    }

    /// <summary>
    /// Flattens the channels of every subject in the current experiment into one list, subject by
    /// subject, keeping each subject's channel order. The capacity of 5 is only an initial size,
    /// and the list grows as needed.
    /// </summary>
    internal static System.Collections.Generic.List<Garrezo.Objects.SubjectChannel> GetMasterChannelList()
    {
        var channelList = new System.Collections.Generic.List<Garrezo.Objects.SubjectChannel>(5);

        // CurrExperiment must be non-null here, because it is dereferenced without a check.
        var experiment = Garrezo.Objects.Experiment.CurrExperiment;
        for(int i = 0; i < experiment.Subjects.Count; i++)
        {
            foreach(var subjectChannel in experiment.Subjects[i].Channels)
            {
                channelList.Add(subjectChannel);
            }
        }

        return channelList;
    }

    /// <summary>
    /// InitResultsDatabase is called every time, but the buffered wrapper is created only when none
    /// exists. A second call therefore keeps the first wrapper.
    /// </summary>
    internal static void InitBufferedResultsDatabase()
    {
        var resultsDb = InitResultsDatabase();

        if (ClrGlobal.g_BufferedResultsDB == null)
        {
            ClrGlobal.g_BufferedResultsDB = new Garrezo.Objects.BufferedResultsDatabase(resultsDb);
        }
    }

    /// <summary>
    /// The global is cleared after disposal, so a later InitBufferedResultsDatabase builds a new
    /// wrapper. Calling this twice is harmless because of the null check.
    /// </summary>
    internal static void DisposeBufferedResultsDatabase()
    {
        if (ClrGlobal.g_BufferedResultsDB != null)
        {
            ((System.IDisposable)ClrGlobal.g_BufferedResultsDB).Dispose();
        }

        ClrGlobal.g_BufferedResultsDB = null;
    }

    internal static unsafe void RegisterCleanupI()
    {
        _atexit_m(&MarkCleanupDoneI);
    }

    internal static unsafe void MarkCleanupDoneI()
    {
        ReleaseModuleStatics();
        moduleStaticsReleased = true;
    }

    internal static unsafe void RegisterCleanupJ()
    {
        _atexit_m(&MarkCleanupDoneJ);
    }

    internal static unsafe void MarkCleanupDoneJ()
    {
        ReleaseModuleStatics();
        moduleStaticsReleased = true;
    }

    /// <summary>
    /// Unregisters the window class named by szC_samplingControlwin for the hInst module.
    /// </summary>
    internal static unsafe void UnregisterSamplingControlWindowClass() => UnregisterClassA(szC_samplingControlwin, hInst);

    /// <summary>
    /// Saves the window placement into the current experiment whenever the window is resized. Both
    /// the window and the experiment must exist, otherwise nothing is saved. The location handler
    /// below stores the same value.
    /// </summary>
    internal static void OnSamplingControlWindowSizeChanged(object sender, System.Windows.SizeChangedEventArgs eArgs)
    {
        if (SamplingControlManagedGlobals.modelessWindow != null &&
            Garrezo.Objects.Experiment.CurrExperiment != null)
        {
            Garrezo.Objects.Experiment.CurrExperiment.SamplingControlUiWindowPlacement =
                SamplingControlManagedGlobals.modelessWindow.GetWindowPlacement();
        }
    }

    /// <summary>
    /// Same update as the size handler, so both moving and resizing keep the stored placement
    /// current.
    /// </summary>
    internal static void OnSamplingControlWindowLocationChanged(object sender, System.EventArgs eArgs)
    {
        if (SamplingControlManagedGlobals.modelessWindow != null &&
            Garrezo.Objects.Experiment.CurrExperiment != null)
        {
            Garrezo.Objects.Experiment.CurrExperiment.SamplingControlUiWindowPlacement =
                SamplingControlManagedGlobals.modelessWindow.GetWindowPlacement();
        }
    }

    /// <summary>
    /// The two placement handlers are detached before the close request. Any size or location
    /// events raised while closing therefore no longer write into the experiment.
    /// </summary>
    internal static void CloseSamplingControlModelessWindow()
    {
        if (SamplingControlManagedGlobals.modelessWindow != null)
        {
            SamplingControlManagedGlobals.modelessWindow.SizeChanged -= OnSamplingControlWindowSizeChanged;
            SamplingControlManagedGlobals.modelessWindow.LocationChanged -= OnSamplingControlWindowLocationChanged;
        }

        if (SamplingControlManagedGlobals.viewModel != null)
        {
            // The view model is asked to close but is not cleared here. Only the window reference
            // is reset afterward.
            SamplingControlManagedGlobals.viewModel.DoRequestClose(true);
        }

        SamplingControlManagedGlobals.modelessWindow = null;
    }

    /// <summary>
    /// Sends the destroy message to the MDI client only when a child handle exists. This method
    /// does not clear hwndSamplingControlMDI afterward.
    /// </summary>
    internal static unsafe void CloseSamplingControlMDI()
    {
        if (hwndSamplingControlMDI != null)
        {
            SendMessageA(hWndCorewinClient, /*WM_MDIDESTROY*/ 0x221, (ulong)hwndSamplingControlMDI, 0);
        }
    }

    internal static void DisplaySamplingControl() => DisplaySamplingControlModelessWindow();

    internal static void CloseSamplingControl() => CloseSamplingControlModelessWindow();

    /// <summary>
    /// viewModel is used without a null check, so the sampling control must already have been
    /// created before this runs.
    /// </summary>
    internal static void SyncSamplingControlWithCurrentExperiment()
    {
        //Have to set the samplingControlUiWindow position before calling WindowExtensions.EnsureFullyVisible
        SetSamplingControlUiWindowPosition();

        if (SamplingControlManagedGlobals.modelessWindow != null)
        {
            Garrezo.UI.Extensions.WindowExtensions.EnsureFullyVisible(SamplingControlManagedGlobals.modelessWindow);
        }
        
        SamplingControlManagedGlobals.viewModel.SyncWithCurrentExperiment();
    }

    /// <summary>
    /// Every channel of every subject is tested against both signal families. A matching channel
    /// pushes its scaled current value, looked up by SubjectChannelId, to the view model. Both
    /// CurrExperiment and viewModel must be non-null.
    /// </summary>
    internal static void UpdateSamplingControlBatteryInfo()
    {
        foreach(var subject in Garrezo.Objects.Experiment.CurrExperiment.Subjects)
        {
            foreach(var subjectChannel in subject.Channels)
            {
                if(subjectChannel.SignalFamily == Garrezo.Objects.KnownZalsavioSignalFamily.BatterVoltage)
                {
                    SamplingControlManagedGlobals.viewModel.UpdateBatteryVoltage(
                        subject,
                        subjectChannel,
                        GetScaledDataValue(subjectChannel.SubjectChannelId)
                    );
                }

                if(subjectChannel.SignalFamily == Garrezo.Objects.KnownZalsavioSignalFamily.BatteryOntime)
                {
                    SamplingControlManagedGlobals.viewModel.UpdateBatteryOnTime(
                        subject,
                        subjectChannel,
                        GetScaledDataValue(subjectChannel.SubjectChannelId)
                    );
                }
            }
        }
    }

    /// <summary>
    /// If Dispose throws, the jump to the catch skips both the clearing on the next line and
    /// DestroySamplingManager. The catch then clears the global, so g_SamplingManager is null after
    /// the call on every path.
    /// </summary>
    internal static void DestroySamplingManagerInstance()
    {
        //Dispose the managed object if there is one.
        try
        {
            if (ClrGlobal.g_SamplingManager != null)
            {
                ((System.IDisposable)ClrGlobal.g_SamplingManager).Dispose();
            }

            ClrGlobal.g_SamplingManager = null;

            Garrezo.SamplingManager.SamplingManagerInstance.DestroySamplingManager();
        }
        catch (System.Exception ex)
        {
            // The exception is logged and swallowed, so callers are never told that teardown
            // failed.
            Garrezo.Logger.GarrezoLogger.ErrorFormat("DestroySamplingManagerInstance: {0}", ex);
            ClrGlobal.g_SamplingManager = null;
        }
    }

    /// <summary>
    /// Initializes the native string held at the start of the descriptor in place and returns the
    /// same address.
    /// </summary>
    internal static unsafe strFAHIDESCRIPTOR* ClearZalsavioDescriptor(strFAHIDESCRIPTOR* e)
    {
        ConstructNativeString((ATL.NativeHandleValue*)e);
        return e;
    }

    internal static unsafe void DestroyZalsavioDescriptor(strFAHIDESCRIPTOR* e)
    {
        DestroyNativeString((ATL.NativeHandleValue*)e);
    }

    /// <summary>
    /// Does nothing when the sampling-control view model has not been created. Otherwise it sets
    /// GlobalVideoSave on its All object.
    /// </summary>
    internal static void SamplingManagerSetGlobalVideoSave(
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]bool bGlobalVideoSave)
    {
        if (SamplingControlManagedGlobals.viewModel != null)
        {
            SamplingControlManagedGlobals.viewModel.All.GlobalVideoSave = bGlobalVideoSave;
        }
    }

    /// <summary>
    /// Resets the buffer range using the fixed arguments 0 and -1.
    /// </summary>
    internal static unsafe void ResetOyWithDefaults(SampleBufferInfo* e)
    {
        ResetBufferRange(
            e, 
            0L, 
            -1L);
    }

    /// <summary>
    /// Always destroys the embedded native string. Bit 0 of A_0 decides whether the 24-byte block
    /// is also freed: for example, A_0 = 1 frees it and A_0 = 0 does not. The original address is
    /// returned in both cases.
    /// </summary>
    internal static unsafe void* DeleteZalsavioDescriptor(strFAHIDESCRIPTOR* e, uint A_0)
    {
        DestroyNativeString((ATL.NativeHandleValue*)e);
        if ((A_0 & /*0x01*/ 1) != 0)
        {
            delete(e, 24ul);
        }
        return e;
    }

    internal static unsafe void RegisterCleanupK()
    {
        _atexit_m(&MarkCleanupDoneK);
    }

    internal static unsafe void MarkCleanupDoneK()
    {
        ReleaseModuleStatics();
        moduleStaticsReleased = true;
    }

    internal static unsafe void RegisterCleanupL()
    {
        _atexit_m(&MarkCleanupDoneL);
    }

    internal static unsafe void MarkCleanupDoneL()
    {
        ReleaseModuleStatics();
        moduleStaticsReleased = true;
    }

    /// <summary>
    /// Zeroes both segment counts and frees both segment arrays when present. Setting the pointers
    /// to null afterward lets a later call, or CloseGarrezoData, see them as empty instead of
    /// freeing them again.
    /// </summary>
    internal static unsafe void InitGarrezoData()
    {
        g_iNumSegs = 0;

        if (g_pstrSegTimes != null)
        {
            free(g_pstrSegTimes);
        }

        g_pstrSegTimes = null;

        g_iNumBadSegs = 0;

        if (g_pstrBadSegTimes != null)
        {
            free(g_pstrBadSegTimes);
        }

        g_pstrBadSegTimes = null;

    }

    /// <summary>
    /// Leaves the same end state as InitGarrezoData: counts at 0 and both pointers null. Here each
    /// pointer is cleared inside its own null check.
    /// </summary>
    internal static unsafe void CloseGarrezoData()
    {
        g_iNumSegs = 0;

        if (g_pstrSegTimes != null)
        {
            free(g_pstrSegTimes);
            g_pstrSegTimes = null;
        }

        g_iNumBadSegs = 0;

        if (g_pstrBadSegTimes != null)
        {
            free(g_pstrBadSegTimes);
            g_pstrBadSegTimes = null;
        }
    }

    internal static unsafe void RegisterCleanupM()
    {
        _atexit_m(&MarkCleanupDoneM);
    }

    internal static unsafe void MarkCleanupDoneM()
    {
        ReleaseModuleStatics();
        moduleStaticsReleased = true;
    }

    /// <summary>
    /// Creates a new log window on each call and shows it modally, so the call blocks until the
    /// user closes the window.
    /// </summary>
    internal static unsafe void ShowApplicationLog()
    {
        var appLogWindow = new Garrezo.UI.ApplicationLog.ApplicationLogWindow();

        //Set Owner to the MDI host window
        var windowInteropHelper = new System.Windows.Interop.WindowInteropHelper(appLogWindow);
        // The native main-window handle becomes the WPF owner, which keeps the dialog above that
        // window. The owner must be set before ShowDialog is called.
        nint windowHandle = (nint)hWndCorewin;
        windowInteropHelper.Owner = windowHandle;

        // Open this window as a modal dialog.
        appLogWindow.ShowDialog();
    }

    internal static unsafe void RegisterCleanupN()
    {
        _atexit_m(&MarkCleanupDoneN);
    }

    internal static unsafe void MarkCleanupDoneN()
    {
        ReleaseModuleStatics();
        moduleStaticsReleased = true;
    }

    /// <summary>
    /// Stores the 64-bit time in the first 8 bytes of the CTime and returns the same object.
    /// </summary>
    internal static unsafe ATL.CTime* AssignCTime(ATL.CTime* e, long time)
    {
        *(long*)e = time;
        return e;
    }

    internal static unsafe void RegisterCleanupO()
    {
        _atexit_m(&MarkCleanupDoneO);
    }

    internal static unsafe void MarkCleanupDoneO()
    {
        ReleaseModuleStatics();
        moduleStaticsReleased = true;
    }

    /// <summary>
    /// The COleDateTime is treated as a double at offset zero, so the converted date is written
    /// straight into it. The return value is the conversion's status.
    /// </summary>
    internal static unsafe int ConvertSystemTimeToOleDate(ATL.COleDateTime* e, _SYSTEMTIME* systimeSrc)
    {
        return SystemTimeToOleDate(systimeSrc, (double*)(ATL.COleDateTime*)e);
    }

    internal static unsafe void DestroyAhpObject(NativeInterop.NativeStringEntry* e)
    {
        DestroyNativeString((ATL.NativeHandleValue*)e);
    }

    /// <summary>
    /// The owner window is not used. The manager is created before it is displayed, and the method
    /// returns 1 regardless of what those calls do.
    /// </summary>
    internal static unsafe int ShowFrequencyBinManager(VariabilityUIImpl* e, HWND__* hWndOwner)
    {
        Garrezo.UI.VariabilityUiInterop.Create_freqBinSetMgr();
        Garrezo.UI.VariabilityUiInterop.DisplayFeqBinSetManager();
        return /*TRUE*/ 1;
    }

    /// <summary>
    /// Reads a null-terminated ANSI string into a managed string. PtrToStringAnsi returns null for
    /// a null source.
    /// </summary>
    internal static unsafe string MarshalAnsiString(VariabilityUIImpl* e, sbyte* source)
    {
        return System.Runtime.InteropServices.Marshal.PtrToStringAnsi((System.IntPtr)source);
    }

    internal static unsafe int GetVariabilityPgCount(VariabilityUIImpl* e)
    {
        return Garrezo.UI.VariabilityUiInterop.GetTotalPgCount();
    }

    [System.Security.SecuritySafeCritical]
    internal static unsafe VariabilityMessageHandler GetVariabilityHandler(VariabilityMessageHandle* e)
    {
        // The first 8 bytes at e hold a GCHandle value, and the handle's target is cast to the
        // handler type. The slot must have been set up by AllocVariabilityHandle and not yet
        // released, because FromIntPtr throws on a zero value.
        return (VariabilityMessageHandler)
            System.Runtime.InteropServices.GCHandle.FromIntPtr(new System.IntPtr(*(long*)e)).Target;
    }

    /// <summary>
    /// Assign a new value to the MessageHandler delegate referenced at the specified address.
    /// </summary>
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe VariabilityMessageHandle* SetVariabilityHandler(VariabilityMessageHandle* e, 
        VariabilityMessageHandler t)
    {
        //Get referenced GC Handle which should have a delegated value from the storage location
        System.Runtime.InteropServices.GCHandle objHandle =
            System.Runtime.InteropServices.GCHandle.FromIntPtr(new System.IntPtr(*(long*)e));

        //Assign the new managed value to the storage location associated with the message
        objHandle.Target = t;

        return e;
    }

    /// <summary>
    /// Must be the last call for a given slot. After it runs, the slot is zero, and any further Get
    /// or Set call on it would throw from FromIntPtr.
    /// </summary>
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void FreeVariabilityHandle(VariabilityMessageHandle* e)
    {
        //Get a GC handle to the delegate contained in the message
        System.Runtime.InteropServices.GCHandle gcHandle =
            System.Runtime.InteropServices.GCHandle.FromIntPtr(new System.IntPtr(*(long*)e));

        //Free the GC Handle to our managed object
        gcHandle.Free();

        //Clear the msg handle to indicate the removal of this resource
        *(long*)e = 0;
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecuritySafeCritical]
    internal static unsafe VariabilityMessageHandle* AllocVariabilityHandle(VariabilityMessageHandle* e)
    {
        // Allocates a normal, non-pinned handle with no target yet. SetVariabilityHandler fills in
        // the delegate later, and FreeVariabilityHandle must eventually release it.
        System.IntPtr ptr = (System.IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(null);

        *(void**)e = ptr.ToPointer();

        return e;
    }

    /// <summary>
    /// Reads the analyses pointer kept in the block's first slot. ReadAnalysesValue performs the
    /// identical read.
    /// </summary>
    internal static unsafe CRvwAnalyses* GetAnalysesPointer(
        NativeInterop.LayoutBlock8A* e)
    {
        return *(CRvwAnalyses**)e;
    }

    /// <summary>
    /// Clears the stored pointer without releasing the object it pointed to, so ownership stays
    /// with whoever holds that object.
    /// </summary>
    internal static unsafe NativeInterop.LayoutBlock8A* ResetAnalysesPointer(NativeInterop.LayoutBlock8A* e)
    {
        *(long*)e = 0;
        return e;
    }

    /// <summary>
    /// Treats the first 8 bytes as the base address of an int array and advances it by _Pos
    /// elements. For example, _Pos = 3 gives base + 12 bytes. No bounds check is made.
    /// </summary>
    internal static unsafe int* GetIntElementAddress(NativeInterop.LayoutBlock24M* e, ulong _Pos)
    {
        return (int*)*(long*)e + _Pos;
    }

    /// <summary>
    /// Frees the whole int buffer held by the block through FreeIntBufferStorage.
    /// </summary>
    internal static unsafe void ReleaseIntBuffer(NativeInterop.LayoutBlock24M* e)
    {
        FreeIntBufferStorage(e);
    }

    internal static unsafe void ReleaseBcgBuffer(NativeInterop.LayoutBlock24N* e)
    {
        FreeLayoutBlockStorage(e);
    }

    internal static unsafe CRvwAnalyses* PassThroughAnalyses(CRvwAnalyses* _Val)
    {
        return _Val;
    }

    /// <summary>
    /// Reinterprets the list object's address as an array of analyses pointers, with no offset
    /// applied.
    /// </summary>
    internal static unsafe CRvwAnalyses** CastToAnalysesPointers(NativeInterop.AnalysesList* e)
    {
        return (CRvwAnalyses**)e;
    }

    internal static unsafe NativeInterop.AnalysesNodeAllocator* CastToBchPointer(NativeInterop.AnalysesList* e)
    {
        return (NativeInterop.AnalysesNodeAllocator*)e;
    }

    internal static unsafe CRvwAnalyses* ReadAnalysesValue(NativeInterop.LayoutBlock8A* e)
    {
        return *(CRvwAnalyses**)e;
    }

    internal static unsafe int** CastToIntPointers(NativeInterop.IntVectorProxy* e)
    {
        return (int**)e;
    }

    internal static unsafe int** CastToIntPointersAlt(NativeInterop.IntVectorProxy* e)
    {
        return (int**)e;
    }

    internal static unsafe NativeInterop.IntAllocator* CastToKkPointer(NativeInterop.IntVectorProxy* e)
    {
        return (NativeInterop.IntAllocator*)e;
    }

    /// <summary>
    /// Empty body, so the range is neither destroyed nor checked.
    /// </summary>
    internal static unsafe void NoOpIntRange(NativeInterop.LayoutBlock24M* e, int* A_0, int* A_1)
    {
    }

    /// <summary>
    /// Returns a fixed constant. MaxKkSize and MaxMgSize return the same literal, so a change must
    /// be applied to all three.
    /// </summary>
    internal static unsafe ulong MaxIntBufferSize(NativeInterop.LayoutBlock24M* e)
    {
        return 4611686018427387903uL;
    }

    internal static unsafe NativeInterop.NativeStringEntry** CastToAhpPointers(NativeInterop.EntryVectorPair* e)
    {
        return (NativeInterop.NativeStringEntry**)e;
    }

    internal static unsafe CRvwAnalyses** CastToAnalysesPointersAlt(NativeInterop.AnalysesListIterator* e)
    {
        return (CRvwAnalyses**)e;
    }

    internal static unsafe NativeInterop.AnalysesNodeAllocator* CastToBchFromAil(NativeInterop.AnalysesListIterator* e)
    {
        return (NativeInterop.AnalysesNodeAllocator*)e;
    }

    internal static unsafe NativeInterop.IntAllocator* CastToKkFromLg(NativeInterop.IntVectorProxyAlt* e)
    {
        return (NativeInterop.IntAllocator*)e;
    }

    internal static unsafe ulong MaxKkSize(
        NativeInterop.IntAllocator* e, 
        NativeInterop._Nil A_0)
    {
        return 4611686018427387903uL;
    }

    /// <summary>
    /// Passes the element count and an element size of 4 to DeallocateElements. The count must
    /// match the one used at allocation.
    /// </summary>
    internal static unsafe void DeallocateIntArray(NativeInterop.IntAllocator* e, int* _Ptr, ulong _Count)
    {
        DeallocateElements(_Ptr, _Count, 4);
    }

    /// <summary>
    /// Requests _Count elements of 4 bytes each from AllocateElements and retypes the result as an
    /// int array. The third argument is fixed at true.
    /// </summary>
    internal static unsafe int* AllocateIntArray(NativeInterop.IntAllocator* e, ulong _Count)
    {
        return (int*)AllocateElements(_Count, 4, true);
    }

    internal static unsafe NativeInterop.IntProxyAllocator* CastToLhPointer(NativeInterop.IntVectorProxy* e)
    {
        return (NativeInterop.IntProxyAllocator*)e;
    }

    internal static unsafe NativeInterop.IntProxyAllocator* CastToLhPointerAlt(NativeInterop.IntVectorProxy* e)
    {
        return (NativeInterop.IntProxyAllocator*)e;
    }

    internal static unsafe NativeInterop.IntAllocator* CastToKkPointerAlt(NativeInterop.IntVectorProxy* e)
    {
        return (NativeInterop.IntAllocator*)e;
    }

    internal static unsafe void NoOpKjCleanup(NativeInterop.IntVectorProxy* e)
    {
    }

    internal static unsafe void NoOpIntRangeBounds(NativeInterop.LayoutBlock24M* e, int* _First, int* _Last)
    {
    }

    /// <summary>
    /// Uses an element size of 16. DeallocateBcnArray passes the same size, so both must stay in
    /// step with the entry layout.
    /// </summary>
    internal static unsafe void DeallocateAhpArray(NativeInterop.EntryAllocator* e, NativeInterop.NativeStringEntry* _Ptr, ulong _Count)
    {
        DeallocateElements(_Ptr, _Count, 16ul);
    }

    internal static unsafe NativeInterop.NativeStringEntry** CastToAhpPointersAlt(NativeInterop.EntryVectorPair* e)
    {
        return (NativeInterop.NativeStringEntry**)e;
    }

    internal static unsafe NativeInterop.IteratorBaseAllocator* CastToBclPointer(NativeInterop.EntryVectorPair* e)
    {
        return (NativeInterop.IteratorBaseAllocator*)e;
    }

    internal static unsafe NativeInterop.EntryAllocator* CastToBcjPointer(NativeInterop.EntryVectorPair* e)
    {
        return (NativeInterop.EntryAllocator*)e;
    }

    internal static unsafe void NoOpBciCleanup(NativeInterop.EntryVectorPair* e)
    {
    }

    internal static unsafe NativeInterop.IntProxyAllocator* CastToLhFromLg(NativeInterop.IntVectorProxyAlt* e)
    {
        return (NativeInterop.IntProxyAllocator*)e;
    }

    internal static unsafe NativeInterop.IntProxyAllocator* CastToLhFromLgAlt(NativeInterop.IntVectorProxyAlt* e)
    {
        return (NativeInterop.IntProxyAllocator*)e;
    }

    internal static unsafe NativeInterop.IntAllocator* CastToKkFromLgAlt(NativeInterop.IntVectorProxyAlt* e)
    {
        return (NativeInterop.IntAllocator*)e;
    }

    internal static unsafe ulong MaxMgSize(NativeInterop.IntElementAllocator* _Al)
    {
        return 4611686018427387903uL;
    }

    /// <summary>
    /// Same allocation as AllocateIntArray. The allocator argument is ignored.
    /// </summary>
    internal static unsafe int* AllocateMgArray(NativeInterop.IntElementAllocator* e, ulong _Count)
    {
        return (int*)AllocateElements(_Count, 4, true);
    }

    /// <summary>
    /// Matches AllocateMgArray's element size of 4, and the count must equal the one used when
    /// allocating.
    /// </summary>
    internal static unsafe void DeallocateMgArray(NativeInterop.IntElementAllocator* e, int* _Ptr, ulong _Count)
    {
        DeallocateElements(_Ptr, _Count, 4);
    }

    internal static unsafe NativeInterop.IteratorBaseAllocator* CastToBclFromBcm(
        NativeInterop.IteratorBasePair* e)
    {
        return (NativeInterop.IteratorBaseAllocator*)e;
    }

    internal static unsafe NativeInterop.EntryAllocator* CastToBcjFromBcm(NativeInterop.IteratorBasePair* e)
    {
        return (NativeInterop.EntryAllocator*)e;
    }

    internal static unsafe NativeInterop.IteratorBaseAllocator* CastToBclFromBci(NativeInterop.EntryVectorPair* e)
    {
        return (NativeInterop.IteratorBaseAllocator*)e;
    }

    /// <summary>
    /// Same 16-byte element release as DeallocateAhpArray. The allocator e is not used.
    /// </summary>
    internal static unsafe void DeallocateBcnArray(NativeInterop.EntryArrayAllocator* e, NativeInterop.NativeStringEntry* _Ptr, ulong _Count)
    {
        DeallocateElements(_Ptr, _Count, 16ul);
    }
}
