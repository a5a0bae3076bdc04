using System;
using System.Collections;
using System.Runtime.InteropServices;

// Native types of the main program that its decompiled managed glue names but that were not
// decompiled with it. Structures that the code only passes by pointer are opaque; where the code reads
// them at an offset, or allocates or frees them with a size, the size follows from that.
/// <summary>The acquire engine object; GetAcquireInstance allocates and frees it with 336 bytes.</summary>
[StructLayout(LayoutKind.Sequential, Size = 336)]
internal struct Acquire { }
/// <summary>The native review-file object; CReviewFileImpl allocates and frees it with 88 bytes.</summary>
[StructLayout(LayoutKind.Sequential, Size = 88)]
internal struct CReviewFile { }
/// <summary>The native experiment-log object; GetExperimentLogHandle allocates it with 8 bytes.</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ExperimentLogImpl { }
/// <summary>Opaque: only pointers to it are passed.</summary>
[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct CGarrezoImpl { }
/// <summary>Opaque: only pointers to it are passed.</summary>
[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct CRvwAnalyses { }
/// <summary>Opaque: only pointers to it are passed.</summary>
[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct CSingleLock { }
/// <summary>Opaque: only pointers to it are passed.</summary>
[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct CSyncObject { }
/// <summary>Opaque: only pointers to it are passed.</summary>
[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct SEGMENT_TIME_STRUCT { }
/// <summary>The C runtime FILE; opaque.</summary>
[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct _iobuf { }
/// <summary>A sample range (start and end) that ResetBufferRange sets.</summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct SampleBufferInfo { }
/// <summary>Holds the GCHandle of a VariabilityMessageHandler.</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct VariabilityMessageHandle { }
/// <summary>The GCHandle slot of the module-load error message inside b.LanguageSupport.</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct bei { }
/// <summary>The OLE VARIANT.</summary>
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct tagVARIANT { }
/// <summary>MFC CObject: its vtable pointer.</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct CObject { }
/// <summary>Opaque: only pointers to it are passed.</summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct CDumpContext { }
/// <summary>Opaque: only pointers to it are passed.</summary>
[StructLayout(LayoutKind.Sequential, Size = 112)]
internal struct CArchive { }
/// <summary>Window handle tag; only pointers are passed.</summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HWND__ { }
/// <summary>The native GUID; 16-byte elements in the GUID vectors.</summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _GUID { }
/// <summary>The Win32 critical section.</summary>
[StructLayout(LayoutKind.Sequential, Size = 40)]
internal struct _RTL_CRITICAL_SECTION { }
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

/// <summary>The Win32 SYSTEMTIME.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct _SYSTEMTIME
{
    public ushort wYear;
    public ushort wMonth;
    public ushort wDayOfWeek;
    public ushort wDay;
    public ushort wHour;
    public ushort wMinute;
    public ushort wSecond;
    public ushort wMilliseconds;
}

/// <summary>The native variability window; SaveData is the lost native member.</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal unsafe struct VariabilityUIImpl
{
    public void SaveData()
    {
        fixed (VariabilityUIImpl* self = &this)
        {
            Module1.VariabilityUIImpl_SaveData(self);
        }
    }
}

internal enum __scrt_native_startup_state
{
    uninitialized,
    initializing,
    initialized
}
namespace NativeInterop
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct StdJxList
    {
        /// <summary>Opaque: only pointers to it are passed.</summary>
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        internal struct StdJxBxty { }
    }

    /// <summary>Iterator: the node pointer it holds.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct ListConstIterator
    {
        /// <summary>Tag type passed by value; it has no data.</summary>
        internal struct _Copy_tag { }
    }

    /// <summary>One 8-byte slot (the code reads or writes *(long*) at it).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct AnalysesList { }
    /// <summary>One 8-byte slot (the code reads or writes *(long*) at it).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct AnalysesListIterator { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct AnalysesNodeAllocator { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct ByteAllocator { }
    /// <summary>16-byte element of the byte-block buffers.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct ByteBlock { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct CharAllocator { }
    /// <summary>One 8-byte slot (the code reads or writes *(long*) at it).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CharHolder { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct ContainerAllocator { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct EntryAllocator { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct EntryArrayAllocator { }
    /// <summary>One 8-byte slot (the code reads or writes *(long*) at it).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct EntryVectorPair { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct IntAllocator { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct IntElementAllocator { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct IntProxyAllocator { }
    /// <summary>One 8-byte slot (the code reads or writes *(long*) at it).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct IntVectorProxy { }
    /// <summary>One 8-byte slot (the code reads or writes *(long*) at it).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct IntVectorProxyAlt { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct IteratorBaseAllocator { }
    /// <summary>One 8-byte slot (the code reads or writes *(long*) at it).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct IteratorBasePair { }
    /// <summary>Iterator: the node pointer it holds.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct IteratorRef { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct KeyIterator { }
    /// <summary>Holds one int pointer.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct KeyReferenceTuple { }
    /// <summary>Holds one int pointer.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct KeyTuple { }
    /// <summary>Vector of 8-byte handles: begin, last, end pointers.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct LayoutBlock24A { }
    /// <summary>Vector of GUIDs: begin, last, end pointers.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct LayoutBlock24K { }
    /// <summary>Vector of ints: begin, last, end pointers.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct LayoutBlock24M { }
    /// <summary>Vector: begin, last, end pointers.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct LayoutBlock24N { }
    /// <summary>Holds one CRvwAnalyses pointer.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct LayoutBlock8A { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct ListAllocator { }
    /// <summary>One 8-byte slot (the code reads or writes *(long*) at it).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct ListHead { }
    /// <summary>Iterator: the node pointer it holds.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct ListIterator { }
    /// <summary>List/tree node: links at 8 and 16, value at 32; nodes are allocated as 48-byte elements.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 48)]
    internal struct ListNode { }
    /// <summary>Holds the head node pointer.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct ListNodeBase { }
    /// <summary>The value stored in a node.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct ListNodePointer { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct ListSentinel { }
    /// <summary>16-byte string entry; ReleaseAndFree frees it with 16 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct NativeStringEntry { }
    /// <summary>32-byte node of the string lists.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    internal struct NodeHandle { }
    /// <summary>One 8-byte slot (the code reads or writes *(long*) at it).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct PointerHolder { }
    /// <summary>Vector of GUIDs: begin, last, end pointers.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct PointerVector { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct PointerVectorAllocator { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct RefHolder { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    internal struct StringBuffer { }
    /// <summary>Holds the head node pointer.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct StringHolder { }
    /// <summary>Holds the head node pointer.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct StringStorage { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct TraitsHolder { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct TreeEntry { }
    /// <summary>One 8-byte slot (the code reads or writes *(long*) at it).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct TreeHeadBase { }
    /// <summary>Iterator: the node pointer it holds.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct TreeIterator { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct TreeMap { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct TreeNode { }
    /// <summary>One 8-byte slot (the code reads or writes *(long*) at it).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct TreeNodeBase { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct VectorAllocator { }
    /// <summary>Vector: begin, last, end pointers.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct VectorBase { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct VectorTraits { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct WideAllocator { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct _Container_base0 { }
    /// <summary>Holds the container proxy pointer.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct _Container_base12 { }
    /// <summary>16-byte proxy element.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct _Container_proxy { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct _Iterator_base0 { }
    /// <summary>One 8-byte slot (the code reads or writes *(long*) at it).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct _Iterator_base12 { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct StdFrNode { }
    /// <summary>One 8-byte slot (the code reads or writes *(long*) at it).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct StdJpList { }
    /// <summary>One 8-byte slot (the code reads or writes *(long*) at it).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct StdJtList { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct StdKbComparer { }
    /// <summary>One 8-byte slot (the code reads or writes *(long*) at it).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct StdKcContainer { }
    /// <summary>One 8-byte slot (the code reads or writes *(long*) at it).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct StdKmContainer { }
    /// <summary>One 8-byte slot (the code reads or writes *(long*) at it).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct StdKwIterator { }
    /// <summary>One 8-byte slot (the code reads or writes *(long*) at it).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct StdKxIterator { }
    /// <summary>One 8-byte slot (the code reads or writes *(long*) at it).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct StdKzList { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct StdLaAllocator { }
    /// <summary>One 8-byte slot (the code reads or writes *(long*) at it).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct StdLcContainer { }
    /// <summary>One 8-byte slot (the code reads or writes *(long*) at it).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct StdLiBuffer { }
    /// <summary>One 8-byte slot (the code reads or writes *(long*) at it).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct StdLkBuffer { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct StdLxAllocator { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct StdMaAllocator { }
    /// <summary>One 8-byte slot (the code reads or writes *(long*) at it).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct StdMbContainer { }
    /// <summary>One 8-byte slot (the code reads or writes *(long*) at it).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct StdMeContainer { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct StdMgAllocator { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct StdMiAllocator { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct StdMnAllocator { }
    /// <summary>Iterator: the node pointer it holds.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct StdMoNode { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct StdPkString { }
    /// <summary>Tag type passed by value; it has no data.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct _Nil { }
    /// <summary>Tag type passed by value; it has no data.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct _Zero_then_variadic_args_t { }
    /// <summary>Tag type passed by value; it has no data.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct _One_then_variadic_args_t { }
    /// <summary>Tag type passed by value; it has no data.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct _Really_trivial_ptr_iterator_tag { }
    /// <summary>Tag type passed by value; it has no data.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct _Exact_args_t { }
    /// <summary>Tag type passed by value; it has no data.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct piecewise_construct_t { }
    /// <summary>Tag type passed by value; it has no data.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct PlaceholderTag { }
    /// <summary>Tag type passed by value; it has no data.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct CopyPolicy { }
}

namespace ATL
{
    /// <summary>Holds one handle.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CHandle { }
    /// <summary>One 64-bit time span.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CFileTimeSpan { }
    /// <summary>A Win32 critical section.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct CComCriticalSection { }
    /// <summary>One 64-bit time.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CTime { }
    /// <summary>Holds one BSTR.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CComBSTR { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct CAtlReleaseManagedClassFactories { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct AtlDestroyable { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CAtlStringMgr { }
    /// <summary>Starts with its string manager pointer.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CNilStringData { }
    /// <summary>An OLE date (double) and its status.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct COleDateTime { }
    /// <summary>A VARIANT.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct CComVariant { }
    /// <summary>Interface pointer: one vtable slot.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct IAtlStringMgr { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 72)]
    internal struct CAtlComModule { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct AtlCategoryRegistrarMt { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct AtlCategoryRegistrarMv { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct AtlCategoryRegistrarMx { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct AtlCategoryRegistrarMz { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct AtlCategoryRegistrarNb { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct AtlCategoryRegistrarNd { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct AtlCategoryRegistrarNf { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct AtlCategoryRegistrarNh { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct AtlCategoryRegistrarNj { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct AtlCategoryRegistrarNl { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct AtlCategoryRegistrarNn { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct AtlCategoryRegistrarNp { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct AtlCategoryRegistrarNr { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct AtlCategoryRegistrarNt { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct AtlCategoryRegistrarNv { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct AtlCategoryRegistrarNx { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct AtlCategoryRegistrarNz { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct AtlCategoryRegistrarOb { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct AtlCategoryRegistrarOd { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct AtlCategoryRegistrarOf { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct AtlCategoryRegistrarOh { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct AtlCategoryRegistrarOj { }
    /// <summary>Opaque: only pointers to it are passed.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct AtlCategoryRegistrarOl { }
}

namespace a
{
    /// <summary>Fixed character buffer of 21 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 21)]
    internal struct RecordBuffer { }
    /// <summary>Fixed character buffer of 20 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 20)]
    internal struct ChannelRecord { }
    /// <summary>Fixed character buffer of 9 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 9)]
    internal struct LabelRecord { }
    /// <summary>Fixed character buffer of 50 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 50)]
    internal struct DescriptionRecord { }
    /// <summary>Fixed character buffer of 32 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    internal struct NativeStringBuffer { }
}

namespace FixedBuffers
{
    /// <summary>Fixed character buffer of 7 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 7)]
    internal struct CharBuffer7 { }
    /// <summary>Fixed character buffer of 32 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    internal struct CharBuffer32 { }
    /// <summary>Fixed character buffer of 41 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 41)]
    internal struct CharBuffer41 { }
    /// <summary>Fixed character buffer of 80 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 80)]
    internal struct CharBuffer80 { }
    /// <summary>Fixed character buffer of 260 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 260)]
    internal struct CharBuffer260 { }
    /// <summary>Fixed character buffer of 300 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 300)]
    internal struct CharBuffer300 { }
}

namespace msclr.interop.details
{
    /// <summary>Holds one wide-character buffer pointer.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct MarshalHolder { }
    /// <summary>Holds one owned character buffer pointer.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct MarshalOwnedPointer { }
}

namespace Garrezo.SamplingManager.Wrapper
{
    /// <summary>The native sampling types; the schedules keep the values of Garrezo.Objects.SamplingTypeID.</summary>
    internal enum SamplingTypeId
    {
        SAMPLING_SCHEDULE_ANYTIME = 0,
        SAMPLING_SCHEDULE_SCHEDULE1 = 1,
        SAMPLING_SCHEDULE_SCHEDULE2 = 2,
        SAMPLING_ASYNCH_EVENTS = 3,
        SAMPLING_STIMULUSPROGRAM = 4
    }
}

namespace b
{
    internal enum Progress
    {
        NotStarted,
        Started,
        Finished
    }

    /// <summary>Holds the GCHandle slot of the load error message (cast to bei*).</summary>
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

/// <summary>The native experiment-log holder that the ODBC layer is handed.</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct CExpLogs { }

[StructLayout(LayoutKind.Sequential)]
internal struct HINSTANCE__
{
    public int unused;
}
