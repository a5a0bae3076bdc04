using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using Garrezo.Log;
using Garrezo.Objects;
using Garrezo.UI;
using Garrezo.UI.SamplingControl;
using NativeInterop;

// Members of Module1 that its code calls but that were not decompiled with it. The functions of the
// lost native program and of the C runtime and Win32 are declared here against the stand-in library
// NativeCore; the module's own managed helpers and statics are written from their callers.
internal partial class Module1
{
    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", EntryPoint = "new", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void* @new(ulong size);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void delete(void* p, ulong size);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void free(void* p);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe int strncpy_s(sbyte* dest, ulong destSize, sbyte* src, ulong count);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe int strcpy_s(sbyte* dest, ulong destSize, sbyte* src);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe int strncat_s(sbyte* dest, ulong destSize, sbyte* src, ulong count);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void* memmove(void* dest, void* src, ulong count);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe int memcpy_s(void* dest, ulong destSize, void* src, ulong count);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe int asctime_s(sbyte* buffer, ulong size, tm* time);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe int _splitpath_s(sbyte* path, sbyte* drive, ulong driveSize, sbyte* dir, ulong dirSize, sbyte* name, ulong nameSize, sbyte* ext, ulong extSize);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe long _time64(long* time);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe int _localtime64_s(tm* result, long* time);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", EntryPoint = "strrchr", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe sbyte* FindLastCharBuiltin(sbyte* str, int ch);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", EntryPoint = "strchr", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe sbyte* FindFirstCharBuiltin(sbyte* str, int ch);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void _exit_callback();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void _cexit();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void _app_exit_callback();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void __ExceptionPtrDestroy(void* p);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void __ExceptionPtrCopy(void* dest, void* src);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void __ehvec_dtor(void* ptr, ulong size, ulong count, delegate*<void*, void> destructor);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void* EncodePointer(void* p);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe long SendMessageA(HWND__* hWnd, uint msg, ulong wParam, long lParam);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe int MessageBoxA(HWND__* hWnd, sbyte* text, sbyte* caption, uint type);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void RaiseException(uint code, uint flags, uint argc, ulong* args);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe int InitializeCriticalSectionEx(_RTL_CRITICAL_SECTION* cs, uint spinCount, uint flags);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void DeleteCriticalSection(_RTL_CRITICAL_SECTION* cs);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe uint GetLastError();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe uint SysStringByteLen(char* bstr);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe char* SysAllocStringByteLen(sbyte* psz, uint len);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe int VariantCopy(tagVARIANT* dest, tagVARIANT* src);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe int SetCurrentDirectoryA(sbyte* path);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe uint GetCurrentDirectoryA(uint size, sbyte* buffer);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe int DeleteFileA(sbyte* path);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe uint GetPrivateProfileIntA(sbyte* app, sbyte* key, int def, sbyte* file);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe uint GetPrivateProfileStringA(sbyte* app, sbyte* key, sbyte* def, sbyte* ret, uint size, sbyte* file);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe uint GetTempFileNameA(sbyte* path, sbyte* prefix, uint unique, sbyte* tempFileName);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe int MultiByteToWideChar(uint codePage, uint flags, sbyte* str, int count, long wideStr, int wideCount);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe int UnregisterClassA(sbyte* className, HINSTANCE__* instance);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe int SystemTimeToOleDate(_SYSTEMTIME* st, double* date);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe ATL.IAtlStringMgr* AfxGetStringManager();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void* AllocateMemory(ulong size);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void FreeMemory(void* p);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void* AllocateElements(ulong count, ulong size, [MarshalAs(UnmanagedType.U1)] bool tryNoThrow);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void DeallocateElements(void* p, ulong count, ulong size);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void ConstructNativeString(ATL.NativeHandleValue* str);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void DestroyNativeString(ATL.NativeHandleValue* str);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void hgu(ATL.NativeHandleValue* dest, ATL.NativeHandleValue* src);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe int CompareNativeString(ATL.NativeHandleValue* str, sbyte* psz);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void ReleaseModuleStatics();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void InitializeManagedRuntime();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe Acquire* ConstructAcquire(Acquire* acquire);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void DeleteAcquire(Acquire* acquire, uint flags);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal extern static unsafe bool epn(Acquire* acquire);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void epo(Acquire* acquire);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void epx(Acquire* acquire);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal extern static unsafe bool epr(Acquire* acquire);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void eps(Acquire* acquire);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void ept(Acquire* acquire);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe int epq(Acquire* acquire);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void epy(Acquire* acquire, long* subjectIds, int count, int isStart);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe CReviewFile* hjj(CReviewFile* reviewFile);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe int REVIEW_IsOpen();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void REVIEW_Acq_FlushMarksWriter();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void SetSaveVideo(int save);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void LaunchSubjectSetupWindow(long subjectId);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void VariabilityUIImpl_SaveData(VariabilityUIImpl* ui);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void LoadProtocolFile(sbyte* path);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void SaveProtocolFile(sbyte* path);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe sbyte* GetP3Version();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void LoadProtocol2(_iobuf* file, int reviewLoad, int third);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe int GetDerivedParameterCount(int algorithmId);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe sbyte* GetDerivedParameterName(int algorithmId, int index);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void SetDerivedParameterEnabled(int algorithmId, int index, int enabled);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void SetDerivedParameterPrecision(int algorithmId, int index, sbyte precision);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void SECURITY_Impersonate();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void SECURITY_RevertToSelf();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void ScanAcquisitionData(int* channels, int count, [MarshalAs(UnmanagedType.U1)] bool needFlush);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", EntryPoint = "ScanAcquisitionDataAll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void ScanAcquisitionData();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe float GetScaledDataValue(long subjectChannelId);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe float MinPossibleValue(int channel);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe float MaxPossibleValue(int channel);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe int ReadRawData(int channel, long startTicks, int numSamples, float* data);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void ReadSegmentTimes(int channel, int* numSegments, SEGMENT_TIME_STRUCT** segments);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void ReadBadSegmentTimes(int channel, long startTicks, long endTicks, int* numSegments, SEGMENT_TIME_STRUCT** segments);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void InsertEvent2(int eventNumber, int eventGroup, int eventCount, sbyte* eventString, int type, int timeOfEvent);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void UpdateHRVDefintions(ulong wParam);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void ODBCSetExpLog(CExpLogs* log);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void UnlockSingleLock(CSingleLock* lockObject);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe uint ReadHuge(CArchive* ar, void* buffer, uint count);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void TidyStorage(LayoutBlock24A* storage);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void ResetMoNode(StdMoNode* node);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void IncrementMoNode(StdMoNode* node);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void ResetBufferRange(SampleBufferInfo* info, long start, long end);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void ResetTreeHead(NativeInterop.TreeHeadBase* head);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void FreeLayoutBlockStorage(NativeInterop.LayoutBlock24N* storage);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void FreeIntBufferStorage(NativeInterop.LayoutBlock24M* storage);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe long FindKeyNode(NativeInterop.ListConstIterator* list, int* key);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void DestroyAtlDestroyable(ATL.AtlDestroyable* value);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe NodeHandle* CreateHeadNode(StringHolder* holder);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void ConstructPk(StringStorage* storage, StdPkString* result, [MarshalAs(UnmanagedType.U1)] bool flag, ushort* value, _Nil nil);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe NativeInterop.ListNode* ConstructNodeCopy(NativeInterop.ListNodeBase* list, NativeInterop.ListNodePointer* value);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void fwa(NativeInterop.TreeMap* map, NativeInterop.TreeEntry* result, int* key);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void fvg(NativeInterop.TreeHeadBase* head);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe NativeInterop.ListNode* fuv(NativeInterop.ListNodeBase* list);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void fox(NativeInterop.StringBuffer* buffer, ulong newSize, int ch);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe NativeInterop.NodeHandle* fbl(NativeInterop.StringHolder* holder, ushort* value);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal extern static unsafe bool heq();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal extern static unsafe bool her();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void heu();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void hfl();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void hfi(b.LanguageSupport* support);

    // Start-up and shutdown state of the module.
    internal static bool efi, efk, efn, efo, efq;
    internal static int efd, efl, efm;
    internal static b.Progress eff, efh, efp, efr;
    internal static __scrt_native_startup_state __scrt_current_native_startup_state;
    internal static uint __scrt_native_dllmain_reason = uint.MaxValue;
    internal static bool ManagedRuntimeStarted;
    internal static bool moduleStaticsReleased;
    internal static int eht;
    internal unsafe static void* ehs;
    internal unsafe static delegate*<void>* __onexitbegin_m;
    internal unsafe static delegate*<void>* __onexitend_m;
    internal static ulong __exit_list_size;
    internal unsafe static delegate*<void>* __onexitbegin_app_domain;
    internal unsafe static delegate*<void>* __onexitend_app_domain;
    internal static ulong __exit_list_size_app_domain;

    // Globals of the native program.
    internal unsafe static Acquire* acquireInstance;
    internal unsafe static ExperimentLogImpl* csb;
    internal unsafe static HWND__* hWndCorewin;
    internal unsafe static HWND__* hWndCorewinClient;
    internal unsafe static HWND__* hwndSamplingControlMDI;
    internal unsafe static HINSTANCE__* hInst;
    internal unsafe static sbyte* szC_samplingControlwin;
    internal unsafe static SEGMENT_TIME_STRUCT* g_pstrSegTimes;
    internal unsafe static SEGMENT_TIME_STRUCT* g_pstrBadSegTimes;
    internal static int g_iNumSegs;
    internal static int g_iNumBadSegs;
    internal static int iEventQueueFront;
    internal static bool gbInsertParameterUnits;

    private static readonly List<IntPtr> exitFunctions = new List<IntPtr>();

    /// <summary>Registers a function to run when the process exits, last registered first.</summary>
    internal static unsafe int _atexit_m(delegate*<void> func)
    {
        lock (exitFunctions)
        {
            if (exitFunctions.Count == 0)
                AppDomain.CurrentDomain.ProcessExit += RunExitFunctions;
            exitFunctions.Add((IntPtr)func);
        }
        return 0;
    }

    private static unsafe void RunExitFunctions(object sender, EventArgs e)
    {
        for (int i = exitFunctions.Count - 1; i >= 0; i--)
            ((delegate*<void>)exitFunctions[i])();
    }

    internal static void StaticExitHandler()
    {
        ReleaseModuleStatics();
        moduleStaticsReleased = true;
    }

    /// <summary>Stores the lock object behind a new GCHandle in ehs.</summary>
    [SecurityCritical]
    internal unsafe static void hfx(object value)
    {
        ehs = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
    }

    /// <summary>The lock object, or null while none exists.</summary>
    [SecurityCritical]
    internal static object hfy()
    {
        ValueType handle = GetStoredValue();
        return handle == null ? null : ((GCHandle)handle).Target;
    }

    /// <summary>Frees the lock's handle.</summary>
    [SecurityCritical]
    internal unsafe static void hfz()
    {
        ValueType handle = GetStoredValue();
        if (handle != null)
        {
            ((GCHandle)handle).Free();
            ehs = null;
        }
    }

    // MFC exceptions, raised as their managed counterparts.
    internal static void AfxThrowMemoryException()
    {
        throw new OutOfMemoryException();
    }

    internal static void AfxThrowInvalidArgException()
    {
        throw new ArgumentException();
    }

    internal static void AfxThrowOleException(int hr)
    {
        throw new COMException(null, hr);
    }

    internal static unsafe void AfxThrowArchiveException(int cause, sbyte* fileName)
    {
        throw new System.IO.IOException(string.Format("Archive exception {0}: {1}", cause, fileName == null ? string.Empty : new string(fileName)));
    }

    internal static void PopupMessage(string text, string caption)
    {
        System.Windows.Forms.MessageBox.Show(text, caption);
    }

    internal static void ValidateExperiment()
    {
        Experiment.CurrExperiment.ValidateExperiment();
    }

    internal static void SaveExperiment()
    {
        Experiment.CurrExperiment.SaveExperiment(Experiment.CurrExperiment.IsReviewOnlyMode());
    }

    internal static ResultsDatabase InitResultsDatabase()
    {
        return new ResultsDatabase(Experiment.CurrExperiment);
    }

    internal static void DestroyACQReader()
    {
        if (ClrGlobal.ACQ_FileReader != null)
        {
            ((IDisposable)ClrGlobal.ACQ_FileReader).Dispose();
            ClrGlobal.ACQ_FileReader = null;
        }
    }

    /// <summary>
    /// Creates the sampling manager for the experiment and hands it the acquire object.
    /// </summary>
    internal static unsafe void ConfigClrHardwareObjects(Experiment experiment)
    {
        if (ClrGlobal.g_SamplingManager == null)
        {
            ClrGlobal.g_SamplingManager = Garrezo.SamplingManager.SamplingManagerInstance.SamplingManager;
        }
        ClrGlobal.g_SamplingManager.Init(128, experiment, (IntPtr)hWndCorewin, DravadexAcquire.Instance);
    }

    internal static void SamplingManagerStopContinuous()
    {
        if (ClrGlobal.g_SamplingManager != null)
            ClrGlobal.g_SamplingManager.StopSchedule(SamplingTypeID.SAMPLING_SCHEDULE_ANYTIME);
    }

    internal static void SamplingManagerStopAll()
    {
        if (ClrGlobal.g_SamplingManager != null)
            ClrGlobal.g_SamplingManager.StopAll();
    }

    internal static void SamplingManagerStopSchedule(Garrezo.SamplingManager.Wrapper.SamplingTypeId samplingTypeId)
    {
        if (ClrGlobal.g_SamplingManager != null)
            ClrGlobal.g_SamplingManager.StopSchedule((SamplingTypeID)(int)samplingTypeId);
    }

    /// <summary>Opens the sampling control in its own window, placed where the experiment left it.</summary>
    internal static void DisplaySamplingControlModelessWindow()
    {
        if (SamplingControlManagedGlobals.modelessWindow == null)
        {
            SamplingControlManagedGlobals.viewModel = new SamplingControlViewModel(new SubjectSetupLauncher());
            SamplingControlView view = new SamplingControlView();
            view.DataContext = SamplingControlManagedGlobals.viewModel;
            SamplingControlManagedGlobals.modelessWindow = WpfWindow.Create("Sampling Control", view);
            SetSamplingControlUiWindowPosition();
            SamplingControlManagedGlobals.modelessWindow.SizeChanged += OnSamplingControlWindowSizeChanged;
            SamplingControlManagedGlobals.modelessWindow.LocationChanged += OnSamplingControlWindowLocationChanged;
        }
        SamplingControlManagedGlobals.modelessWindow.Show();
    }

    internal static void SetSamplingControlUiWindowPosition()
    {
        if (SamplingControlManagedGlobals.modelessWindow != null && Experiment.CurrExperiment != null
            && Experiment.CurrExperiment.SamplingControlUiWindowPlacement != null)
        {
            SamplingControlManagedGlobals.modelessWindow.SetWindowPlacement(Experiment.CurrExperiment.SamplingControlUiWindowPlacement);
        }
    }

    /// <summary>Constructs the experiment log object: the application's one experiment log.</summary>
    internal static unsafe ExperimentLogImpl* frb(ExperimentLogImpl* log)
    {
        if (ExperimentLogInstance.pLog == null)
        {
            ExperimentLogInstance.pLog = new ExperimentLog();
        }
        return log;
    }

    /// <summary>Closes the open log before another is opened.</summary>
    internal static unsafe void fri(ExperimentLogImpl* log)
    {
        ExperimentLogInstance.pLog.Close();
        ExperimentLogInstanceTracker.CurrentAppLevelExperimentLog = null;
    }

    /// <summary>Closes the log when the native log handle is closed.</summary>
    internal static unsafe void hjo(CExpLogs* log)
    {
        if (ExperimentLogInstance.pLog != null && ExperimentLogInstance.pLog.IsOpen())
        {
            ExperimentLogInstance.pLog.Close();
            ExperimentLogInstanceTracker.CurrentAppLevelExperimentLog = null;
        }
    }
}

/// <summary>The causes of an MFC archive exception.</summary>
internal static class CArchiveException
{
    public const int none = 0;
    public const int genericException = 1;
    public const int readOnly = 2;
    public const int endOfFile = 3;
}
