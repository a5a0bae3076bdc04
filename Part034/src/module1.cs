/*
 * Provides static helpers that work on native memory holding FileInfo records (40 bytes), WMVInfo
 * records (24 bytes), WMVInfo pointers (8 bytes), strings (32 bytes) and EvralixAttr_ entries (16
 * bytes). Each iterator is a single 64-bit address, read and written through a long*. Incrementing
 * an iterator adds the element size, and comparing two iterators compares their addresses. A
 * vector keeps the address of its first element in its first eight bytes, which the begin, at and
 * storage-view helpers read directly. Allocation and release pass a count and an element size to
 * dxb and dxc, and the construct helpers copy one value into a raw slot, skipping null targets.
 * The last helpers forward to XMP toolkit entry points, Win32 CreateDirectoryA, the CRT _time64
 * and string routines.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1
{
	/// <summary>
	/// The iterator's only content is the address in its first eight bytes, so inequality is a raw
	/// address comparison. Two iterators are equal exactly when they point at the same byte,
	/// whichever vector they came from.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool FileInfoIteratorNotEquals(std.FileInfoIterator* self, std.FileInfoIterator* _Right) => *(long*) self != *(long*) _Right;

	/// <summary>
	/// Steps by the 40-byte FileInfo size, so an iterator at address 1000 moves to 1040. It returns
	/// the same pointer it was given, so calls can be chained like a prefix increment.
	/// </summary>
	internal static unsafe std.FileInfoIterator* FileInfoIteratorIncrement(std.FileInfoIterator* self)
	{
		*(long*) self += 40L;
		return self;
	}

	/// <summary>
	/// Returns the stored address as the element itself. Nothing compares it with an end position,
	/// so the caller must not dereference an end iterator.
	/// </summary>
	internal static unsafe EvralixVideoUtil.FileInfo* FileInfoIteratorDereference(std.FileInfoIterator* self) => (EvralixVideoUtil.FileInfo*) *(long*) self;

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool WmvInfoPtrIteratorNotEquals(std.WmvInfoPtrIterator* self, std.WmvInfoPtrIterator* _Right) => *(long*) self != *(long*) _Right;

	/// <summary>
	/// Yields the address of the slot that holds a WMVInfo pointer, not the record itself. Callers
	/// must dereference once more to reach the WMVInfo.
	/// </summary>
	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrConstIteratorDereference(std.WmvInfoPtrConstIterator* self) => (EvralixVFile.WMVInfo**) *(long*) self;

	/// <summary>
	/// Reads the first-element address from the vector's first eight bytes and adds _Pos times 8,
	/// so position 3 gives first + 24. The address is computed directly, so the caller must keep
	/// _Pos below the element count.
	/// </summary>
	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrVectorAt(std.WmvInfoPtrVector* self, ulong _Pos) => (EvralixVFile.WMVInfo**) ((long) (_Pos * 8UL) + *(long*) self);

	/// <summary>
	/// Writes the begin address into caller-owned storage instead of returning it by value. The
	/// pointer returned is result itself, which is filled with the vector's first eight bytes.
	/// </summary>
	internal static unsafe std.WmvInfoPtrConstIterator* WmvInfoPtrVectorBegin(std.WmvInfoPtrVector* self, std.WmvInfoPtrConstIterator* result)
	{
		*(long*) result = *(long*) self;
		return result;
	}

	/// <summary>
	/// Tearing down the whole pointer vector is left entirely to fed. The range-destroy helpers for
	/// pointer elements further down have empty bodies.
	/// </summary>
	internal static unsafe void WmvInfoPtrVectorDestroy(std.WmvInfoPtrVector* self) => fed(self);

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool StringIteratorNotEquals(std.StringIterator* self, std.StringIterator* _Right) => *(long*) self != *(long*) _Right;

	/// <summary>
	/// String elements are 32 bytes wide, so one step moves the iterator from address 2000 to 2032.
	/// </summary>
	internal static unsafe std.StringIterator* StringIteratorIncrement(std.StringIterator* self)
	{
		*(long*) self += 32L;
		return self;
	}

	/// <summary>
	/// This dereference and the arrow form below return the same stored address, so both call forms
	/// give identical results.
	/// </summary>
	internal static unsafe std.basic_string* StringIteratorDereference(std.StringIterator* self) => (std.basic_string*) *(long*) self;

	internal static unsafe std.basic_string* StringIteratorPointer(std.StringIterator* self) => (std.basic_string*) *(long*) self;

	/// <summary>
	/// Follows the same pattern as the other begin helpers: the vector's first eight bytes are
	/// copied into result, and result is returned.
	/// </summary>
	internal static unsafe std.FileInfoConstIterator* FileInfoVectorBegin(std.FileInfoVector* self, std.FileInfoConstIterator* result)
	{
		*(long*) result = *(long*) self;
		return result;
	}

	/// <summary>
	/// Each vector kind has its own teardown routine: fel for FileInfo, fem for WMVInfo and feq for
	/// strings. The pointer casts give no run-time type check, so the caller must pass the matching
	/// vector kind.
	/// </summary>
	internal static unsafe void FileInfoVectorDestroy(std.FileInfoVector* self) => fel(self);

	/// <summary>
	/// WMVInfo records are 24 bytes, so position 2 resolves to first + 48. The caller must keep
	/// _Pos below the element count, as with the pointer vector.
	/// </summary>
	internal static unsafe EvralixVFile.WMVInfo* WmvInfoVectorAt(std.WmvInfoVector* self, ulong _Pos) => (EvralixVFile.WMVInfo*) ((long) (_Pos * 24UL) + *(long*) self);

	/// <summary>
	/// Uses the same arithmetic as WmvInfoVectorAt; the two give identical addresses for the same
	/// position.
	/// </summary>
	internal static unsafe EvralixVFile.WMVInfo* WmvInfoVectorConstAt(std.WmvInfoVector* self, ulong _Pos) => (EvralixVFile.WMVInfo*) ((long) (_Pos * 24UL) + *(long*) self);

	internal static unsafe void WmvInfoVectorDestroy(std.WmvInfoVector* self) => fem(self);

	internal static unsafe std.StringIterator* StringVectorBegin(std.StringVector* self, std.StringIterator* result)
	{
		*(long*) result = *(long*) self;
		return result;
	}

	internal static unsafe void StringVectorDestroy(std.StringVector* self) => feq(self);

	/// <summary>
	/// These address-of helpers return their argument unchanged, with no lookup and no copy.
	/// </summary>
	internal static unsafe std.basic_string* StringAddressOf(std.basic_string* _Val) => _Val;

	internal static unsafe EvralixVideoUtil.FileInfo* FileInfoAddressOf(EvralixVideoUtil.FileInfo* _Val) => _Val;

	internal static unsafe EvralixVFile.WMVInfo* WmvInfoAddressOf(EvralixVFile.WMVInfo* _Val) => _Val;

	/// <summary>
	/// The holder's first eight bytes are the held WMVInfo pointer, so its own address is also the
	/// address of that pointer slot. The const view and the values view below reinterpret the same
	/// address.
	/// </summary>
	internal static unsafe EvralixVFile.WMVInfo** WmvInfoStorageFirst(std.WmvInfoPtrHolder* self) => (EvralixVFile.WMVInfo**) self;

	internal static unsafe EvralixVFile.WMVInfo** WmvInfoStorageFirstConst(std.WmvInfoPtrHolder* self) => (EvralixVFile.WMVInfo**) self;

	internal static unsafe std.WmvInfoHeldPointer* WmvInfoStorageValues(std.WmvInfoPtrHolder* self) => (std.WmvInfoHeldPointer*) self;

	/// <summary>
	/// Equality is true only when both iterators hold the identical address. It is the exact
	/// negation of FileInfoIteratorNotEquals.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool FileInfoIteratorEquals(std.FileInfoIterator* self, std.FileInfoIterator* _Right) => *(long*) self == *(long*) _Right;

	internal static unsafe EvralixVideoUtil.FileInfo* FileInfoIteratorArrow(std.FileInfoIterator* self) => (EvralixVideoUtil.FileInfo*) *(long*) self;

	/// <summary>
	/// The container argument is ignored, so the iterator stays a bare address with no link to its
	/// vector. If the vector reallocates, callers must rebuild the iterator from the new
	/// first-element address.
	/// </summary>
	internal static unsafe std.FileInfoConstIterator* FileInfoConstIteratorConstruct(std.FileInfoConstIterator* self, EvralixVideoUtil.FileInfo* _Parg, std._Container_base0* _Pvector)
	{
		*(long*) self = (long) _Parg;
		return self;
	}

	/// <summary>
	/// The FileInfo storage, its allocator view and its values block are all the same address
	/// reinterpreted, as with the WMVInfo storage views.
	/// </summary>
	internal static unsafe EvralixVideoUtil.FileInfo** FileInfoStorageFirst(std.FileInfoVectorStorage* self) => (EvralixVideoUtil.FileInfo**) self;

	internal static unsafe std.FileInfoVectorValues* FileInfoStorageValues(std.FileInfoVectorStorage* self) => (std.FileInfoVectorValues*) self;

	/// <summary>
	/// The first-element slot, the const slot and the allocator view of the WMVInfo storage all
	/// resolve to self, so a change through one is seen through the others.
	/// </summary>
	internal static unsafe EvralixVFile.WMVInfo** WmvInfoAllocatorStorageFirst(std.WmvInfoVectorStorage* self) => (EvralixVFile.WMVInfo**) self;

	internal static unsafe EvralixVFile.WMVInfo** WmvInfoAllocatorStorageFirstConst(std.WmvInfoVectorStorage* self) => (EvralixVFile.WMVInfo**) self;

	internal static unsafe std.WmvInfoAllocator* WmvInfoAllocatorStorageAllocator(std.WmvInfoVectorStorage* self) => (std.WmvInfoAllocator*) self;

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool WmvInfoPtrIteratorEquals(std.WmvInfoPtrIterator* self, std.WmvInfoPtrIterator* _Right) => *(long*) self == *(long*) _Right;

	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrIteratorDereference(std.WmvInfoPtrIterator* self) => (EvralixVFile.WMVInfo**) *(long*) self;

	/// <summary>
	/// The const iterator over WMVInfo pointers moves 8 bytes per step, matching
	/// WmvInfoPtrIteratorIncrement below.
	/// </summary>
	internal static unsafe std.WmvInfoPtrConstIterator* WmvInfoPtrConstIteratorIncrement(std.WmvInfoPtrConstIterator* self)
	{
		*(long*) self += 8L;
		return self;
	}

	/// <summary>
	/// As with the other iterator constructors, the container argument is dropped and only _Parg is
	/// stored.
	/// </summary>
	internal static unsafe std.WmvInfoPtrConstIterator* WmvInfoPtrConstIteratorConstruct(std.WmvInfoPtrConstIterator* self, EvralixVFile.WMVInfo** _Parg, std._Container_base0* _Pvector)
	{
		*(long*) self = (long) _Parg;
		return self;
	}

	/// <summary>
	/// Returns a WMVInfo*** because the first eight bytes of the storage hold the address of the
	/// first pointer slot.
	/// </summary>
	internal static unsafe EvralixVFile.WMVInfo*** WmvInfoPtrStorageFirst(std.WmvInfoPtrVectorStorage* self) => (EvralixVFile.WMVInfo***) self;

	internal static unsafe EvralixVFile.WMVInfo*** WmvInfoPtrStorageFirstConst(std.WmvInfoPtrVectorStorage* self) => (EvralixVFile.WMVInfo***) self;

	internal static unsafe std.WmvInfoPtrVectorValues* WmvInfoPtrStorageValues(std.WmvInfoPtrVectorStorage* self) => (std.WmvInfoPtrVectorValues*) self;

	internal static unsafe std.WmvInfoPtrAllocator* WmvInfoPtrStorageAllocator(std.WmvInfoPtrVectorStorage* self) => (std.WmvInfoPtrAllocator*) self;

	/// <summary>
	/// The body is empty, so tearing down the storage releases nothing. Memory goes back only
	/// through the deallocate helpers.
	/// </summary>
	internal static unsafe void WmvInfoPtrStorageDestroy(std.WmvInfoPtrVectorStorage* self) {}

	/// <summary>
	/// Range destroy and orphan for pointer elements do nothing, since each element is only an
	/// address with no cleanup of its own here.
	/// </summary>
	internal static unsafe void WmvInfoPtrVectorDestroyRange(std.WmvInfoPtrVector* self, EvralixVFile.WMVInfo** first, EvralixVFile.WMVInfo** last) {}

	internal static unsafe void WmvInfoPtrVectorOrphanRange(std.WmvInfoPtrVector* self, EvralixVFile.WMVInfo** _First, EvralixVFile.WMVInfo** _Last) {}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool StringIteratorEquals(std.StringIterator* self, std.StringIterator* _Right) => *(long*) self == *(long*) _Right;

	/// <summary>
	/// Only _Parg is stored; _Pvector is not read.
	/// </summary>
	internal static unsafe std.StringIterator* StringIteratorConstruct(std.StringIterator* self, std.basic_string* _Parg, std._Container_base0* _Pvector)
	{
		*(long*) self = (long) _Parg;
		return self;
	}

	/// <summary>
	/// Writes nothing into result, so the caller's allocator object is returned exactly as it was
	/// passed in.
	/// </summary>
	internal static unsafe std.CharAllocator* StringGetAllocator(std.basic_string* self, std.CharAllocator* result) => result;

	/// <summary>
	/// Appends a single copy of _Ch by passing a repeat count of 1 to evn, and returns whatever evn
	/// returns.
	/// </summary>
	internal static unsafe std.basic_string* StringAppendChar(std.basic_string* self, sbyte _Ch) => evn(self, 1UL, _Ch);

	/// <summary>
	/// The pair's first eight bytes are the WMVInfo pointer, so both the first-slot views and the
	/// values view resolve to self.
	/// </summary>
	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrPairFirst(std.WmvInfoDeleterPointerPair* self) => (EvralixVFile.WMVInfo**) self;

	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrPairFirstConst(std.WmvInfoDeleterPointerPair* self) => (EvralixVFile.WMVInfo**) self;

	internal static unsafe std.WmvInfoHeldPointer* WmvInfoPtrPairValues(std.WmvInfoDeleterPointerPair* self) => (std.WmvInfoHeldPointer*) self;

	internal static unsafe std.FileInfoVectorValues* FileInfoPairValues(std.FileInfoAllocatorValuesPair* self) => (std.FileInfoVectorValues*) self;

	/// <summary>
	/// The compatibility check has an empty body and accepts any pair of iterators.
	/// </summary>
	internal static unsafe void FileInfoIteratorCompat(std.FileInfoIterator* self, std.FileInfoIterator* other) {}

	internal static unsafe std.FileInfoIterator* FileInfoIteratorConstruct(std.FileInfoIterator* self, EvralixVideoUtil.FileInfo* _Parg, std._Container_base0* _Pvector)
	{
		*(long*) self = (long) _Parg;
		return self;
	}

	/// <summary>
	/// Passes the pointer, the count and the 40-byte FileInfo size to dxc. The rebound form further
	/// down sends identical arguments.
	/// </summary>
	internal static unsafe void FileInfoDeallocate(std.FileInfoAllocator* self, EvralixVideoUtil.FileInfo* _Ptr, ulong _Count) => dxc((void*) _Ptr, _Count, 40UL);

	internal static unsafe std.FileInfoAllocator* FileInfoStorageAllocator(std.FileInfoVectorStorage* self) => (std.FileInfoAllocator*) self;

	internal static unsafe void FileInfoStorageDestroy(std.FileInfoVectorStorage* self) {}

	internal static unsafe std.WmvInfoAllocator* WmvInfoPairAllocator(std.WmvInfoAllocatorValuesPair* self) => (std.WmvInfoAllocator*) self;

	/// <summary>
	/// Releases WMVInfo storage by passing the 24-byte record size to dxc.
	/// </summary>
	internal static unsafe void WmvInfoDeallocate(std.WmvInfoAllocator* self, EvralixVFile.WMVInfo* _Ptr, ulong _Count) => dxc((void*) _Ptr, _Count, 24UL);

	internal static unsafe std.WmvInfoVectorValues* WmvInfoAllocatorStorageValues(std.WmvInfoVectorStorage* self) => (std.WmvInfoVectorValues*) self;

	internal static unsafe std.WmvInfoVectorValues* WmvInfoAllocatorStorageValuesConst(std.WmvInfoVectorStorage* self) => (std.WmvInfoVectorValues*) self;

	/// <summary>
	/// Copying the storage does nothing, because the storage has no separate state beyond the views
	/// that reinterpret its address.
	/// </summary>
	internal static unsafe void WmvInfoAllocatorStorageCopy(std.WmvInfoVectorStorage* self, std.WmvInfoVectorStorage* _Right) {}

	internal static unsafe void WmvInfoAllocatorStorageDestroy(std.WmvInfoVectorStorage* self) {}

	internal static unsafe std.WmvInfoPtrVectorValues* WmvInfoPtrAllocPairValues(std.WmvInfoPtrAllocatorValuesPair* self) => (std.WmvInfoPtrVectorValues*) self;

	internal static unsafe std.WmvInfoPtrAllocator* WmvInfoPtrAllocPairAllocator(std.WmvInfoPtrAllocatorValuesPair* self) => (std.WmvInfoPtrAllocator*) self;

	internal static unsafe void WmvInfoPtrIteratorCompat(std.WmvInfoPtrIterator* self, std.WmvInfoPtrIterator* other) {}

	internal static unsafe std.WmvInfoPtrIterator* WmvInfoPtrIteratorIncrement(std.WmvInfoPtrIterator* self)
	{
		*(long*) self += 8L;
		return self;
	}

	internal static unsafe std.WmvInfoPtrIterator* WmvInfoPtrIteratorConstruct(std.WmvInfoPtrIterator* self, EvralixVFile.WMVInfo** _Parg, std._Container_base0* _Pvector)
	{
		*(long*) self = (long) _Parg;
		return self;
	}

	/// <summary>
	/// Releases pointer storage by passing the 8-byte slot size to dxc.
	/// </summary>
	internal static unsafe void WmvInfoPtrDeallocate(std.WmvInfoPtrAllocator* self, EvralixVFile.WMVInfo** _Ptr, ulong _Count) => dxc((void*) _Ptr, _Count, 8UL);

	internal static unsafe std.WmvInfoPtrVectorValues* WmvInfoPtrStorageValuesConst(std.WmvInfoPtrVectorStorage* self) => (std.WmvInfoPtrVectorValues*) self;

	/// <summary>
	/// Equals ulong.MaxValue / 8 rounded down. This is the largest element count whose byte size,
	/// count times 8, still fits in 64 bits. The same constant appears in the allocator and rebound
	/// max-size helpers for pointers.
	/// </summary>
	internal static unsafe ulong WmvInfoPtrVectorMaxSize(std.WmvInfoPtrVector* self) => 2305843009213693951UL;

	internal static unsafe void StringIteratorCompat(std.StringIterator* self, std.StringIterator* other) {}

	internal static unsafe void StringVectorValuesCopy(std.StringVectorValues* self, std.StringVectorValues* _Right) {}

	/// <summary>
	/// Equals ulong.MaxValue / 24 rounded down. 768614336404564650 × 24 = 18446744073709551600,
	/// which still fits, while one more element would pass 18446744073709551615.
	/// </summary>
	internal static unsafe ulong WmvInfoVectorMaxSize(std.WmvInfoVector* self) => 768614336404564650UL;

	internal static unsafe std.FileInfoAllocator* FileInfoPairAllocator(std.FileInfoAllocatorValuesPair* self) => (std.FileInfoAllocator*) self;

	internal static unsafe std.WmvInfoVectorValues* WmvInfoPairValues(std.WmvInfoAllocatorValuesPair* self) => (std.WmvInfoVectorValues*) self;

	internal static unsafe std.WmvInfoVectorValues* WmvInfoPairValuesConst(std.WmvInfoAllocatorValuesPair* self) => (std.WmvInfoVectorValues*) self;

	/// <summary>
	/// Returns the same 24-byte limit as the vector; the _Nil argument is not used.
	/// </summary>
	internal static unsafe ulong WmvInfoAllocatorMaxSize(std.WmvInfoAllocator* self, std._Nil unused) => 768614336404564650UL;

	/// <summary>
	/// Only obtains storage for _Count 24-byte slots from dxb, with the true flag passed through.
	/// Nothing here writes to the slots; values are placed by the construct helpers.
	/// </summary>
	internal static unsafe EvralixVFile.WMVInfo* WmvInfoAllocate(std.WmvInfoAllocator* self, ulong _Count) => (EvralixVFile.WMVInfo*) dxb(_Count, 24UL, true);

	internal static unsafe std.WmvInfoAllocator* WmvInfoAllocatorStorageAllocatorConst(std.WmvInfoVectorStorage* self) => (std.WmvInfoAllocator*) self;

	internal static unsafe std.WmvInfoPtrVectorValues* WmvInfoPtrAllocPairValuesConst(std.WmvInfoPtrAllocatorValuesPair* self) => (std.WmvInfoPtrVectorValues*) self;

	internal static unsafe ulong WmvInfoPtrAllocatorMaxSize(std.WmvInfoPtrAllocator* self, std._Nil unused) => 2305843009213693951UL;

	/// <summary>
	/// Obtains storage for _Count 8-byte pointer slots, using the same call shape as
	/// WmvInfoAllocate.
	/// </summary>
	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrAllocate(std.WmvInfoPtrAllocator* self, ulong _Count) => (EvralixVFile.WMVInfo**) dxb(_Count, 8UL, true);

	internal static unsafe std.WmvInfoPtrAllocator* WmvInfoPtrStorageAllocatorConst(std.WmvInfoPtrVectorStorage* self) => (std.WmvInfoPtrAllocator*) self;

	/// <summary>
	/// The rebound deallocators use the same element sizes as their non-rebound counterparts, so
	/// the arguments that reach dxc are identical either way.
	/// </summary>
	internal static unsafe void WmvInfoPtrDeallocateRebound(std.WmvInfoPtrReboundAllocator* self, EvralixVFile.WMVInfo** _Ptr, ulong _Count) => dxc((void*) _Ptr, _Count, 8UL);

	internal static unsafe void FileInfoDeallocateRebound(std.FileInfoReboundAllocator* self, EvralixVideoUtil.FileInfo* _Ptr, ulong _Count) => dxc((void*) _Ptr, _Count, 40UL);

	internal static unsafe void WmvInfoDeallocateRebound(std.WmvInfoReboundAllocator* self, EvralixVFile.WMVInfo* _Ptr, ulong _Count) => dxc((void*) _Ptr, _Count, 24UL);

	internal static unsafe std.WmvInfoAllocator* WmvInfoPairAllocatorConst(std.WmvInfoAllocatorValuesPair* self) => (std.WmvInfoAllocator*) self;

	/// <summary>
	/// Returns the same 24-byte-derived limit as WmvInfoVectorMaxSize, so both allocator forms cap
	/// counts alike.
	/// </summary>
	internal static unsafe ulong WmvInfoReboundMaxSizeOf(std.WmvInfoReboundAllocator* _Al) => 768614336404564650UL;

	internal static unsafe std.WmvInfoPtrAllocator* WmvInfoPtrAllocPairAllocatorConst(std.WmvInfoPtrAllocatorValuesPair* self) => (std.WmvInfoPtrAllocator*) self;

	internal static unsafe ulong WmvInfoPtrReboundMaxSizeOf(std.WmvInfoPtrReboundAllocator* _Al) => 2305843009213693951UL;

	/// <summary>
	/// Allocation through the rebound form matches WmvInfoPtrAllocate exactly: same size and same
	/// flag.
	/// </summary>
	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrAllocateRebound(std.WmvInfoPtrReboundAllocator* self, ulong _Count) => (EvralixVFile.WMVInfo**) dxb(_Count, 8UL, true);

	internal static unsafe EvralixVFile.WMVInfo* WmvInfoAllocateRebound(std.WmvInfoReboundAllocator* self, ulong _Count) => (EvralixVFile.WMVInfo*) dxb(_Count, 24UL, true);

	internal static unsafe ulong WmvInfoPtrReboundMaxSize(std.WmvInfoPtrReboundAllocator* self) => 2305843009213693951UL;

	internal static unsafe ulong WmvInfoReboundMaxSize(std.WmvInfoReboundAllocator* self) => 768614336404564650UL;

	/// <summary>
	/// Passes the stream, the target string and _Delim to hmk, and returns whatever stream pointer
	/// hmk returns.
	/// </summary>
	internal static unsafe std.basic_istream* ReadLine(std.basic_istream* _Istr, std.basic_string* _Str, sbyte _Delim) => hmk(_Istr, _Str, _Delim);

	/// <summary>
	/// Returns true only when fcq reports 0. Any nonzero result, positive or negative, counts as
	/// unequal.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool StringEquals(std.basic_string* _Left, sbyte* _Right) => fcq(_Left, _Right) == 0;

	/// <summary>
	/// Swaps with a temporary in three 8-byte moves. Passing the same slot for both arguments
	/// leaves it unchanged, because temp writes the original value back.
	/// </summary>
	internal static unsafe void SwapInfoBasePointers(EvralixVFile.VFInfoBASE** _Left, EvralixVFile.VFInfoBASE** _Right)
	{
		EvralixVFile.VFInfoBASE* temp = (EvralixVFile.VFInfoBASE*) *(long*) _Left;
		*(long*) _Left = *(long*) _Right;
		*(long*) _Right = (long) temp;
	}

	/// <summary>
	/// Returns _Right only when its value is strictly smaller, so ties return _Left: if both point
	/// at 7, the result is _Left. The result is one of the caller's own pointers, so writing
	/// through it changes that variable.
	/// </summary>
	internal static unsafe ulong* Min(ulong* _Left, ulong* _Right) => *_Right < *_Left ? _Right : _Left;

	/// <summary>
	/// Stores _Ptr in the holder's first eight bytes and does nothing else; the previous contents
	/// are overwritten without being read.
	/// </summary>
	internal static unsafe std.WmvInfoPtrHolder* WmvInfoStorageConstruct(std.WmvInfoPtrHolder* self, EvralixVFile.WMVInfo* _Ptr)
	{
		*(long*) self = (long) _Ptr;
		return self;
	}

	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrAddressOf(EvralixVFile.WMVInfo** _Val) => _Val;

	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrUnfancy(EvralixVFile.WMVInfo** _Ptr) => _Ptr;

	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrForward(EvralixVFile.WMVInfo** _Arg) => _Arg;

	/// <summary>
	/// A null target slot is skipped silently. Otherwise the 8-byte pointer value is copied, not
	/// the WMVInfo record it points to.
	/// </summary>
	internal static unsafe void WmvInfoPtrConstruct(std.WmvInfoPtrAllocator* self, EvralixVFile.WMVInfo** _Ptr, EvralixVFile.WMVInfo** value)
	{
		if ((IntPtr) (void*) _Ptr == IntPtr.Zero)
			return;
		*(long*) _Ptr = *(long*) value;
	}

	/// <summary>
	/// Passes a default-constructed false_type tag to fiv along with the start, count and
	/// allocator. The tag carries no data and only selects which overload is called.
	/// </summary>
	internal static unsafe void WmvInfoValueConstructRange(EvralixVFile.WMVInfo* _First, ulong _Count, std.WmvInfoAllocator* _Al)
	{
		std.false_type tag = default(std.false_type);
		fiv(_First, _Count, _Al, tag);
	}

	internal static unsafe std.WmvInfoAllocator* WmvInfoAllocatorForward(std.WmvInfoAllocator* _Arg) => _Arg;

	internal static unsafe std.WmvInfoVector* WmvInfoVectorForward(std.WmvInfoVector* _Arg) => _Arg;

	internal static unsafe std.StringAllocator* StringAllocatorForward(std.StringAllocator* _Arg) => _Arg;

	internal static unsafe std.StringVector* StringVectorForward(std.StringVector* _Arg) => _Arg;

	internal static unsafe EvralixVideoUtil.FileInfo* FileInfoToAddress(EvralixVideoUtil.FileInfo* _Val) => _Val;

	internal static unsafe EvralixVFile.WMVInfo* WmvInfoToAddress(EvralixVFile.WMVInfo* _Val) => _Val;

	/// <summary>
	/// Destroying a range of WMVInfo pointers has an empty body, so nothing runs per element.
	/// </summary>
	internal static unsafe void WmvInfoPtrDestroyRange(EvralixVFile.WMVInfo** _First, EvralixVFile.WMVInfo** _Last, std.WmvInfoPtrAllocator* _Al) {}

	/// <summary>
	/// The vector pointer is passed as its own allocator, since the allocator views of the storage
	/// resolve to the same address.
	/// </summary>
	internal static unsafe EvralixVFile.WMVInfo* WmvInfoVectorUninitializedCopy(std.WmvInfoVector* self, EvralixVFile.WMVInfo* _First, EvralixVFile.WMVInfo* _Last, EvralixVFile.WMVInfo* _Ptr) => fjf(_First, _Last, _Ptr, (std.WmvInfoAllocator*) self);

	internal static unsafe std.WmvInfoAllocator* WmvInfoAllocatorConstruct(std.WmvInfoAllocator* self) => self;

	internal static unsafe std.WmvInfoPtrAllocator* WmvInfoPtrAllocatorConstruct(std.WmvInfoPtrAllocator* self) => self;

	internal static unsafe std.StringAllocator* StringAllocatorConstruct(std.StringAllocator* self) => self;

	/// <summary>
	/// Inserts at _Off in self, passing start 0 and length ulong.MaxValue, the largest possible
	/// count, as the portion of _Right to use.
	/// </summary>
	internal static unsafe std.basic_string* StringInsert(std.basic_string* self, ulong _Off, std.basic_string* _Right) => fih(self, _Off, _Right, 0UL, ulong.MaxValue);

	internal static unsafe std.WmvInfoPtrReboundAllocator* WmvInfoPtrReboundAllocatorConstruct(std.WmvInfoPtrReboundAllocator* self) => self;

	internal static unsafe std.WmvInfoReboundAllocator* WmvInfoReboundAllocatorConstruct(std.WmvInfoReboundAllocator* self) => self;

	internal static unsafe std.ContainerProxyAllocator* ProxyAllocatorConstruct(std.ContainerProxyAllocator* self) => self;

	internal static unsafe std.basic_istream* InputStreamForward(std.basic_istream* _Arg) => _Arg;

	internal static unsafe EvralixVFile.VFInfoBASE** InfoBasePointerForward(EvralixVFile.VFInfoBASE** _Arg) => _Arg;

	/// <summary>
	/// Overwrites the iterator's stored address with _Right and returns the same iterator.
	/// </summary>
	internal static unsafe std.WmvInfoPtrConstIterator* WmvInfoPtrRewrap(std.WmvInfoPtrConstIterator* _Iter, EvralixVFile.WMVInfo** _Right)
	{
		*(long*) _Iter = (long) _Right;
		return _Iter;
	}

	/// <summary>
	/// The tag argument is ignored. The pointer held in value is copied into the pair's first slot.
	/// </summary>
	internal static unsafe std.WmvInfoDeleterPointerPair* WmvInfoPtrPairConstruct(std.WmvInfoDeleterPointerPair* self, std._Zero_then_variadic_args_t tag, EvralixVFile.WMVInfo** value)
	{
		*(long*) self = *(long*) value;
		return self;
	}

	/// <summary>
	/// Returns the tag object unchanged; the first and last arguments are not read.
	/// </summary>
	internal static unsafe std._Really_trivial_ptr_iterator_tag* WmvInfoPtrIteratorCategory(std._Really_trivial_ptr_iterator_tag* self, EvralixVFile.WMVInfo*** first, EvralixVFile.WMVInfo*** last) => self;

	/// <summary>
	/// Same null-skipping pointer copy as WmvInfoPtrConstruct, reached through the rebound
	/// allocator type.
	/// </summary>
	internal static unsafe void WmvInfoPtrReboundConstructOf(std.WmvInfoPtrReboundAllocator* _Al, EvralixVFile.WMVInfo** _Ptr, EvralixVFile.WMVInfo** value)
	{
		if ((IntPtr) (void*) _Ptr == IntPtr.Zero)
			return;
		*(long*) _Ptr = *(long*) value;
	}

	internal static unsafe std.WmvInfoAllocator* WmvInfoAllocatorMove(std.WmvInfoAllocator* _Arg) => _Arg;

	internal static unsafe std.StringAllocator* StringAllocatorMove(std.StringAllocator* _Arg) => _Arg;

	internal static unsafe void WmvInfoPtrDestroyRangeTagged(EvralixVFile.WMVInfo** first, EvralixVFile.WMVInfo** last, std.WmvInfoPtrAllocator* allocator, std.true_type tag) {}

	internal static unsafe std.CharAllocator* StringAllocatorReferenceForward(std.CharAllocator* _Arg) => _Arg;

	/// <summary>
	/// Passes the sentry to fjm as its base type. The cast assumes the base part starts at the
	/// sentry's own address.
	/// </summary>
	internal static unsafe void SentryDestroy(std.basic_istream.sentry* self) => fjm((std.basic_istream._Sentry_base*) self);

	internal static unsafe std.WmvInfoAllocator* WmvInfoAllocatorConstruct(std.WmvInfoAllocator* self, std.WmvInfoAllocator* _Right) => self;

	/// <summary>
	/// Unwrapping returns the stored address, and the Seek helper below writes a new address back,
	/// so the two round-trip.
	/// </summary>
	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrConstIteratorUnwrapped(std.WmvInfoPtrConstIterator* self) => (EvralixVFile.WMVInfo**) *(long*) self;

	internal static unsafe std.WmvInfoPtrConstIterator* WmvInfoPtrConstIteratorSeek(std.WmvInfoPtrConstIterator* self, EvralixVFile.WMVInfo** _Right)
	{
		*(long*) self = (long) _Right;
		return self;
	}

	internal static unsafe std.StringAllocator* StringAllocatorConstruct(std.StringAllocator* self, std.StringAllocator* _Right) => self;

	[SpecialName]
	internal static unsafe std.WmvInfoReboundAllocator* WmvInfoReboundAllocatorAssign(std.WmvInfoReboundAllocator* self, std.WmvInfoReboundAllocator* other) => self;

	[SpecialName]
	internal static unsafe std.ContainerProxyAllocator* ProxyAllocatorAssign(std.ContainerProxyAllocator* self, std.ContainerProxyAllocator* other) => self;

	internal static unsafe EvralixVFile.WMVInfo* WmvInfoUnfancy(EvralixVFile.WMVInfo* _Ptr) => _Ptr;

	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrMove(EvralixVFile.WMVInfo** _Arg) => _Arg;

	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrIdentity(EvralixVFile.WMVInfo** _Arg) => _Arg;

	/// <summary>
	/// Uses the same null check and single 8-byte copy as the other pointer construct helpers.
	/// </summary>
	internal static unsafe void WmvInfoPtrReboundConstruct(std.WmvInfoPtrReboundAllocator* self, EvralixVFile.WMVInfo** _Ptr, EvralixVFile.WMVInfo** value)
	{
		if ((IntPtr) (void*) _Ptr == IntPtr.Zero)
			return;
		*(long*) _Ptr = *(long*) value;
	}

	internal static unsafe std.ConvertingAllocator* ConvertingAllocatorConstruct(std.ConvertingAllocator* self, std.CharAllocator* _Right) => self;

	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrSource(EvralixVFile.WMVInfo** _Src) => _Src;

	/// <summary>
	/// Writes the address of _Src into *_Dest and returns _Dest, so the caller can keep storing at
	/// the next slot.
	/// </summary>
	internal static unsafe EvralixVFile.WMVInfo*** WmvInfoPtrStore(EvralixVFile.WMVInfo*** _Dest, EvralixVFile.WMVInfo** _Src)
	{
		*(long*) _Dest = (long) _Src;
		return _Dest;
	}

	internal static unsafe EvralixVideoUtil.FileInfo* FileInfoUnfancy(EvralixVideoUtil.FileInfo* _Ptr) => _Ptr;

	internal static unsafe EvralixVFile.WMVInfo* WmvInfoSource(EvralixVFile.WMVInfo* _Src) => _Src;

	/// <summary>
	/// Stores one WMVInfo address into a pointer slot, the same single write as WmvInfoPtrStore one
	/// level down.
	/// </summary>
	internal static unsafe EvralixVFile.WMVInfo** WmvInfoStore(EvralixVFile.WMVInfo** _Dest, EvralixVFile.WMVInfo* _Src)
	{
		*(long*) _Dest = (long) _Src;
		return _Dest;
	}

	internal static unsafe EvralixVFile.WMVInfo* WmvInfoForward(EvralixVFile.WMVInfo* _Arg) => _Arg;

	/// <summary>
	/// Exchanges two WMVInfo pointers with a temporary; the records they point to stay where they
	/// are.
	/// </summary>
	internal static unsafe void SwapWmvInfoPointers(EvralixVFile.WMVInfo** _Left, EvralixVFile.WMVInfo** _Right)
	{
		EvralixVFile.WMVInfo* temp = (EvralixVFile.WMVInfo*) *(long*) _Left;
		*(long*) _Left = *(long*) _Right;
		*(long*) _Right = (long) temp;
	}

	/// <summary>
	/// Construction is guarded: done becomes true only after ezn returns. If ezn throws, the
	/// finally block calls delete with the slot address, and the exception still propagates. A null
	/// _Ptr skips ezn and finishes normally. target and _Ptr hold the same address throughout.
	/// </summary>
	internal static unsafe void WmvInfoConstruct(std.WmvInfoAllocator* self, EvralixVFile.WMVInfo* _Ptr, EvralixVFile.WMVInfo* value)
	{
		EvralixVFile.WMVInfo* target = _Ptr;
		bool done = false;
		try
		{
			if (_Ptr != null)
				ezn(_Ptr, value);
			done = true;
		}
		finally
		{
			if (!done)
				delete((void*) target, (void*) _Ptr);
		}
	}

	/// <summary>
	/// Has the same effect as SwapWmvInfoPointers: both slots end up holding each other's original
	/// pointer.
	/// </summary>
	internal static unsafe void ExchangeWmvInfoPointers(EvralixVFile.WMVInfo** _Left, EvralixVFile.WMVInfo** _Right)
	{
		EvralixVFile.WMVInfo* temp = (EvralixVFile.WMVInfo*) *(long*) _Left;
		*(long*) _Left = *(long*) _Right;
		*(long*) _Right = (long) temp;
	}

	internal static unsafe EvralixVFile.WMVInfo*** WmvInfoPtrPtrForward(EvralixVFile.WMVInfo*** _Arg) => _Arg;

	internal static unsafe EvralixVFile.WMVInfo* WmvInfoMove(EvralixVFile.WMVInfo* _Arg) => _Arg;

	/// <summary>
	/// Follows the same guarded pattern as WmvInfoConstruct: a failure inside ezn reaches delete,
	/// and a null slot is skipped.
	/// </summary>
	internal static unsafe void WmvInfoReboundConstructOf(std.WmvInfoReboundAllocator* _Al, EvralixVFile.WMVInfo* _Ptr, EvralixVFile.WMVInfo* value)
	{
		EvralixVFile.WMVInfo* target = _Ptr;
		bool done = false;
		try
		{
			if (_Ptr != null)
				ezn(_Ptr, value);
			done = true;
		}
		finally
		{
			if (!done)
				delete((void*) target, (void*) _Ptr);
		}
	}

	/// <summary>
	/// This is the rebound-allocator entry point for the same guarded copy: null check, ezn, and
	/// delete only on failure.
	/// </summary>
	internal static unsafe void WmvInfoReboundConstruct(std.WmvInfoReboundAllocator* self, EvralixVFile.WMVInfo* _Ptr, EvralixVFile.WMVInfo* value)
	{
		EvralixVFile.WMVInfo* target = _Ptr;
		bool done = false;
		try
		{
			if (_Ptr != null)
				ezn(_Ptr, value);
			done = true;
		}
		finally
		{
			if (!done)
				delete((void*) target, (void*) _Ptr);
		}
	}

	/// <summary>
	/// Passes the address of fmx to _atexit_m so that fmx is registered to run at exit.
	/// </summary>
	internal static unsafe void RegisterExitHandler() => _atexit_m(&fmx);

	/// <summary>
	/// The body is empty, so nothing is written to out.
	/// </summary>
	internal static unsafe void InfoBaseDump(EvralixVFile.VFInfoBASE* self, std.basic_ostream* @out) {}

	/// <summary>
	/// Attribute-vector teardown is left entirely to fpi.
	/// </summary>
	internal static unsafe void AttrVectorDestroy(std.EvralixAttrVector* self) => fpi(self);

	/// <summary>
	/// The string vector uses a 32-byte stride, so position 1 gives first + 32. The caller must
	/// keep _Pos below the element count.
	/// </summary>
	internal static unsafe std.basic_string* StringVectorAt(std.StringVector* self, ulong _Pos) => (std.basic_string*) ((long) (_Pos * 32UL) + *(long*) self);

	internal static unsafe void StringVectorValuesConstruct(std.StringVectorValues* self, std.StringAllocator* _Al) {}

	internal static unsafe std.EvralixAttrAllocator* AttrStorageAllocator(std.EvralixAttrVectorStorage* self) => (std.EvralixAttrAllocator*) self;

	internal static unsafe void AttrVectorDestroyRange(std.EvralixAttrVector* self, EvralixVFile.EvralixAttr_* first, EvralixVFile.EvralixAttr_* last) {}

	internal static unsafe std.EvralixAttrAllocator* AttrPairAllocator(std.EvralixAttrAllocatorValuesPair* self) => (std.EvralixAttrAllocator*) self;

	/// <summary>
	/// EvralixAttr_ entries are 16 bytes; the rebound form below passes the same size to dxc.
	/// </summary>
	internal static unsafe void AttrDeallocate(std.EvralixAttrAllocator* self, EvralixVFile.EvralixAttr_* _Ptr, ulong _Count) => dxc((void*) _Ptr, _Count, 16UL);

	internal static unsafe void AttrStorageDestroy(std.EvralixAttrVectorStorage* self) {}

	internal static unsafe void AttrVectorOrphanRange(std.EvralixAttrVector* self, EvralixVFile.EvralixAttr_* _First, EvralixVFile.EvralixAttr_* _Last) {}

	/// <summary>
	/// Equals ulong.MaxValue / 16 rounded down, so count times 16 cannot overflow 64 bits. The
	/// allocator and rebound helpers repeat this limit.
	/// </summary>
	internal static unsafe ulong AttrVectorMaxSize(std.EvralixAttrVector* self) => 1152921504606846975UL;

	internal static unsafe ulong AttrAllocatorMaxSize(std.EvralixAttrAllocator* self, std._Nil unused) => 1152921504606846975UL;

	/// <summary>
	/// Obtains storage for _Count 16-byte attribute slots from dxb; nothing here writes to them.
	/// </summary>
	internal static unsafe EvralixVFile.EvralixAttr_* AttrAllocate(std.EvralixAttrAllocator* self, ulong _Count) => (EvralixVFile.EvralixAttr_*) dxb(_Count, 16UL, true);

	internal static unsafe std.EvralixAttrAllocator* AttrStorageAllocatorConst(std.EvralixAttrVectorStorage* self) => (std.EvralixAttrAllocator*) self;

	internal static unsafe void AttrDeallocateRebound(std.EvralixAttrReboundAllocator* self, EvralixVFile.EvralixAttr_* _Ptr, ulong _Count) => dxc((void*) _Ptr, _Count, 16UL);

	internal static unsafe std.EvralixAttrAllocator* AttrPairAllocatorConst(std.EvralixAttrAllocatorValuesPair* self) => (std.EvralixAttrAllocator*) self;

	internal static unsafe ulong AttrReboundMaxSizeOf(std.EvralixAttrReboundAllocator* _Al) => 1152921504606846975UL;

	internal static unsafe EvralixVFile.EvralixAttr_* AttrAllocateRebound(std.EvralixAttrReboundAllocator* self, ulong _Count) => (EvralixVFile.EvralixAttr_*) dxb(_Count, 16UL, true);

	internal static unsafe ulong AttrReboundMaxSize(std.EvralixAttrReboundAllocator* self) => 1152921504606846975UL;

	/// <summary>
	/// Exchanges two 64-bit values through a temporary; equal pointers leave the value as it was.
	/// </summary>
	internal static unsafe void SwapInt64(long* _Left, long* _Right)
	{
		long temp = *_Left;
		*_Left = *_Right;
		*_Right = temp;
	}

	/// <summary>
	/// Forwards the caller's struct to WXMPMeta_GetVersionInfo_1, which fills it in place.
	/// </summary>
	internal static unsafe void GetXmpMetaVersionInfo(XMP_VersionInfo* info) => WXMPMeta_GetVersionInfo_1(info);

	/// <summary>
	/// Forwards to WXMPMeta_Terminate_1 with no arguments.
	/// </summary>
	internal static void TerminateXmpMeta() => WXMPMeta_Terminate_1();

	/// <summary>
	/// The four SetClientString callbacks share one body. The opaque client pointer is treated as a
	/// string, and the 32-bit length is widened to 64 bits before efm is called. Nothing checks the
	/// pointer, so clientPtr must address a basic_string.
	/// </summary>
	internal static unsafe void SetClientStringMeta(void* clientPtr, sbyte* valuePtr, uint valueLen) => efm((std.basic_string*) clientPtr, valuePtr, (ulong) valueLen);

	internal static unsafe void SetClientStringIterator(void* clientPtr, sbyte* valuePtr, uint valueLen) => efm((std.basic_string*) clientPtr, valuePtr, (ulong) valueLen);

	internal static unsafe void SetClientStringUtils(void* clientPtr, sbyte* valuePtr, uint valueLen) => efm((std.basic_string*) clientPtr, valuePtr, (ulong) valueLen);

	/// <summary>
	/// Forwards to WXMPFiles_GetVersionInfo_1, mirroring the meta version helper above.
	/// </summary>
	internal static unsafe void GetXmpFilesVersionInfo(XMP_VersionInfo* versionInfo) => WXMPFiles_GetVersionInfo_1(versionInfo);

	internal static void TerminateXmpFiles() => WXMPFiles_Terminate_1();

	internal static unsafe void SetClientStringFiles(void* clientPtr, sbyte* valuePtr, uint valueLen) => efm((std.basic_string*) clientPtr, valuePtr, (ulong) valueLen);

	/// <summary>
	/// Exchanging two strings is delegated to eay.
	/// </summary>
	internal static unsafe void SwapStrings(std.basic_string* _Left, std.basic_string* _Right) => eay(_Left, _Right);

	internal static unsafe void SwapInt32(int* _Left, int* _Right)
	{
		int temp = *_Left;
		*_Left = *_Right;
		*_Right = temp;
	}

	internal static unsafe EvralixVFile.EvralixAttr_* AttrAddressOf(EvralixVFile.EvralixAttr_* _Val) => _Val;

	internal static unsafe EvralixVFile.EvralixAttr_* AttrUnfancy(EvralixVFile.EvralixAttr_* _Ptr) => _Ptr;

	internal static unsafe void StringAllocatorPropagateSwap(std.StringAllocator* _Left, std.StringAllocator* _Right) {}

	/// <summary>
	/// Swaps the two string addresses, not the strings themselves, so no string data moves.
	/// </summary>
	internal static unsafe void SwapStringPointers(std.basic_string** _Left, std.basic_string** _Right)
	{
		std.basic_string* temp = (std.basic_string*) *(long*) _Left;
		*(long*) _Left = *(long*) _Right;
		*(long*) _Right = (long) temp;
	}

	/// <summary>
	/// Passes a default false_type tag to fwi, as WmvInfoValueConstructRange does for WMVInfo
	/// records.
	/// </summary>
	internal static unsafe void StringValueConstructRange(std.basic_string* _First, ulong _Count, std.StringAllocator* _Al)
	{
		std.false_type tag = default(std.false_type);
		fwi(_First, _Count, _Al, tag);
	}

	/// <summary>
	/// Inequality is always false and StringAllocatorEquals always true, so any two string
	/// allocators count as interchangeable. The propagate-copy and propagate-swap helpers have
	/// empty bodies to match.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool StringAllocatorNotEquals(std.StringAllocator* _Left, std.StringAllocator* _Right) => false;

	/// <summary>
	/// Reinterprets the vector as its own allocator when calling fwm, as
	/// WmvInfoVectorUninitializedCopy does.
	/// </summary>
	internal static unsafe std.basic_string* StringVectorUninitializedCopy(std.StringVector* self, std.basic_string* _First, std.basic_string* _Last, std.basic_string* _Ptr) => fwm(_First, _Last, _Ptr, (std.StringAllocator*) self);

	internal static unsafe void StringAllocatorPropagateCopy(std.StringAllocator* _Left, std.StringAllocator* _Right) {}

	internal static unsafe void AttrDestroyRange(EvralixVFile.EvralixAttr_* _First, EvralixVFile.EvralixAttr_* _Last, std.EvralixAttrAllocator* _Al) {}

	internal static unsafe std.EvralixAttrAllocator* AttrAllocatorConstruct(std.EvralixAttrAllocator* self) => self;

	internal static unsafe std.EvralixAttrReboundAllocator* AttrReboundAllocatorConstruct(std.EvralixAttrReboundAllocator* self) => self;

	/// <summary>
	/// Performs the same three-move exchange as SwapStringPointers.
	/// </summary>
	internal static unsafe void ExchangeStringPointers(std.basic_string** _Left, std.basic_string** _Right)
	{
		std.basic_string* temp = (std.basic_string*) *(long*) _Left;
		*(long*) _Left = *(long*) _Right;
		*(long*) _Right = (long) temp;
	}

	internal static unsafe long* Int64Forward(long* _Arg) => _Arg;

	internal static unsafe _FILETIME* FileTimeForward(_FILETIME* _Arg) => _Arg;

	internal static unsafe int* Int32Forward(int* _Arg) => _Arg;

	internal static unsafe EvralixVFile.EvralixAttr_* AttrForward(EvralixVFile.EvralixAttr_* _Arg) => _Arg;

	internal static unsafe EvralixVFile.EvralixAttr_* AttrMove(EvralixVFile.EvralixAttr_* _Arg) => _Arg;

	internal static unsafe void StringAllocatorPropagateSwap(std.StringAllocator* _Left, std.StringAllocator* _Right, std.false_type tag) {}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool StringAllocatorEquals(std.StringAllocator* _Left, std.StringAllocator* _Right) => true;

	internal static unsafe void StringAllocatorPropagateCopy(std.StringAllocator* left, std.StringAllocator* right, std.false_type tag) {}

	/// <summary>
	/// Destroying a range of attributes with the true_type tag does nothing; neither the entries
	/// nor the allocator are touched.
	/// </summary>
	internal static unsafe void AttrDestroyRangeTagged(EvralixVFile.EvralixAttr_* first, EvralixVFile.EvralixAttr_* last, std.EvralixAttrAllocator* allocator, std.true_type tag) {}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool ProxyAllocatorEquals(std.ContainerProxyAllocator* left, std.ContainerProxyAllocator* right) => true;

	internal static unsafe std.basic_string** StringPointerForward(std.basic_string** _Arg) => _Arg;

	internal static unsafe sbyte* CharSource(sbyte* _Src) => _Src;

	internal static unsafe EvralixVFile.EvralixAttr_* AttrSource(EvralixVFile.EvralixAttr_* _Src) => _Src;

	/// <summary>
	/// Stores one attribute address into *_Dest and returns _Dest.
	/// </summary>
	internal static unsafe EvralixVFile.EvralixAttr_** AttrStore(EvralixVFile.EvralixAttr_** _Dest, EvralixVFile.EvralixAttr_* _Src)
	{
		*(long*) _Dest = (long) _Src;
		return _Dest;
	}

	internal static unsafe std._Really_trivial_ptr_iterator_tag* AttrIteratorCategory(std._Really_trivial_ptr_iterator_tag* self, EvralixVFile.EvralixAttr_** first, EvralixVFile.EvralixAttr_** last) => self;

	/// <summary>
	/// Forwards to the Win32 ANSI CreateDirectoryA and returns its result unchanged, which is
	/// nonzero on success. lpSecurityAttributes may be null to request default security.
	/// </summary>
	internal static unsafe int CreateDirectory(sbyte* lpPathName, _SECURITY_ATTRIBUTES* lpSecurityAttributes) => CreateDirectoryA(lpPathName, lpSecurityAttributes);

	/// <summary>
	/// _time64 returns the seconds elapsed since 1970 in UTC, and also stores that value through
	/// _Time when the pointer is not null.
	/// </summary>
	internal static unsafe long GetTime(long* _Time) => _time64(_Time);

	/// <summary>
	/// Copies the span's 8-byte value into self and returns self for chained assignment.
	/// </summary>
	[SpecialName]
	internal static unsafe ATL.CFileTimeSpan* FileTimeSpanAssign(ATL.CFileTimeSpan* self, ATL.CFileTimeSpan* span)
	{
		*(long*) self = *(long*) span;
		return self;
	}

	/// <summary>
	/// Always returns 0 and does nothing else.
	/// </summary>
	internal static int _AfxInitManaged() => 0;

	/// <summary>
	/// Returns self without reading dcSrc, so the assignment copies no state.
	/// </summary>
	[SpecialName]
	internal static unsafe CDumpContext* DumpContextAssign(CDumpContext* self, CDumpContext* dcSrc) => self;
}
