using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1
{
	/// <summary>
	/// Iterators compare equal only when they hold the same address. The owning vector is never
	/// consulted.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool FileInfoIteratorNotEquals(std.vl* self, std.vl* _Right) => ((sbyte) ((int) (*(long*) self == (long) *(long*) _Right ? 1 : 0) == 0 ? 1 : 0)) != (sbyte) 0;

	/// <summary>
	/// Steps to the next record by the 40-byte FileInfo size. For example, three increments from
	/// address A land on A + 120.
	/// </summary>
	internal static unsafe std.vl* FileInfoIteratorIncrement(std.vl* self)
	{
		*(long*) self += 40L;
		return self;
	}

	internal static unsafe EvralixVideoUtil.FileInfo* FileInfoIteratorDereference(std.vl* self) => (EvralixVideoUtil.FileInfo*) *(long*) self;

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool WmvInfoPtrIteratorNotEquals(std.uw* self, std.uw* _Right) => ((sbyte) ((int) (*(long*) self == (long) *(long*) _Right ? 1 : 0) == 0 ? 1 : 0)) != (sbyte) 0;

	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrConstIteratorDereference(std.va* self) => (EvralixVFile.WMVInfo**) *(long*) self;

	/// <summary>
	/// No range check is made, so _Pos must be below the element count. For example, _Pos 3 gives
	/// the base plus 24 bytes.
	/// </summary>
	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrVectorAt(std.vh* self, ulong _Pos) => (EvralixVFile.WMVInfo**) ((long) (_Pos * 8UL) + *(long*) self);

	internal static unsafe std.va* WmvInfoPtrVectorBegin(std.vh* self, std.va* result)
	{
		*(long*) result = *(long*) self;
		return result;
	}

	internal static unsafe void WmvInfoPtrVectorDestroy(std.vh* self) => fed(self);

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool StringIteratorNotEquals(std.vm* self, std.vm* _Right) => ((sbyte) ((int) (*(long*) self == (long) *(long*) _Right ? 1 : 0) == 0 ? 1 : 0)) != (sbyte) 0;

	/// <summary>
	/// Each string element is 32 bytes, so the stored address moves by 32 per step.
	/// </summary>
	internal static unsafe std.vm* StringIteratorIncrement(std.vm* self)
	{
		*(long*) self += 32L;
		return self;
	}

	internal static unsafe std.ex* StringIteratorDereference(std.vm* self) => (std.ex*) *(long*) self;

	internal static unsafe std.ex* StringIteratorPointer(std.vm* self) => (std.ex*) *(long*) self;

	internal static unsafe std.vo* FileInfoVectorBegin(std.vn* self, std.vo* result)
	{
		*(long*) result = *(long*) self;
		return result;
	}

	internal static unsafe void FileInfoVectorDestroy(std.vn* self) => fel(self);

	/// <summary>
	/// Same indexing at 24 bytes per record. For example, _Pos 2 gives the base plus 48. _Pos must
	/// be in range.
	/// </summary>
	internal static unsafe EvralixVFile.WMVInfo* WmvInfoVectorAt(std.vi* self, ulong _Pos) => (EvralixVFile.WMVInfo*) ((long) (_Pos * 24UL) + *(long*) self);

	internal static unsafe EvralixVFile.WMVInfo* WmvInfoVectorConstAt(std.vi* self, ulong _Pos) => (EvralixVFile.WMVInfo*) ((long) (_Pos * 24UL) + *(long*) self);

	internal static unsafe void WmvInfoVectorDestroy(std.vi* self) => fem(self);

	internal static unsafe std.vm* StringVectorBegin(std.gc* self, std.vm* result)
	{
		*(long*) result = *(long*) self;
		return result;
	}

	internal static unsafe void StringVectorDestroy(std.gc* self) => feq(self);

	internal static unsafe std.ex* StringAddressOf(std.ex* _Val) => _Val;

	internal static unsafe EvralixVideoUtil.FileInfo* FileInfoAddressOf(EvralixVideoUtil.FileInfo* _Val) => _Val;

	internal static unsafe EvralixVFile.WMVInfo* WmvInfoAddressOf(EvralixVFile.WMVInfo* _Val) => _Val;

	internal static unsafe EvralixVFile.WMVInfo** WmvInfoStorageFirst(std.vs* self) => (EvralixVFile.WMVInfo**) self;

	internal static unsafe EvralixVFile.WMVInfo** WmvInfoStorageFirstConst(std.vs* self) => (EvralixVFile.WMVInfo**) self;

	internal static unsafe std.vt* WmvInfoStorageValues(std.vs* self) => (std.vt*) self;

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool FileInfoIteratorEquals(std.vl* self, std.vl* _Right) => ((sbyte) ((int) (*(long*) self == (long) *(long*) _Right ? 1 : 0) != 0 ? 1 : 0)) != (sbyte) 0;

	internal static unsafe EvralixVideoUtil.FileInfo* FileInfoIteratorArrow(std.vl* self) => (EvralixVideoUtil.FileInfo*) *(long*) self;

	/// <summary>
	/// _Pvector is ignored; the iterator holds only the element address.
	/// </summary>
	internal static unsafe std.vo* FileInfoConstIteratorConstruct(std.vo* self, EvralixVideoUtil.FileInfo* _Parg, std._Container_base0* _Pvector)
	{
		*(long*) self = (long) _Parg;
		return self;
	}

	internal static unsafe EvralixVideoUtil.FileInfo** FileInfoStorageFirst(std.vu* self) => (EvralixVideoUtil.FileInfo**) self;

	internal static unsafe std.vv* FileInfoStorageValues(std.vu* self) => (std.vv*) self;

	internal static unsafe EvralixVFile.WMVInfo** WmvInfoAllocatorStorageFirst(std.vw* self) => (EvralixVFile.WMVInfo**) self;

	internal static unsafe EvralixVFile.WMVInfo** WmvInfoAllocatorStorageFirstConst(std.vw* self) => (EvralixVFile.WMVInfo**) self;

	internal static unsafe std.vx* WmvInfoAllocatorStorageAllocator(std.vw* self) => (std.vx*) self;

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool WmvInfoPtrIteratorEquals(std.uw* self, std.uw* _Right) => ((sbyte) ((int) (*(long*) self == (long) *(long*) _Right ? 1 : 0) != 0 ? 1 : 0)) != (sbyte) 0;

	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrIteratorDereference(std.uw* self) => (EvralixVFile.WMVInfo**) *(long*) self;

	/// <summary>
	/// A record-pointer slot is 8 bytes, so one step moves to the next pointer.
	/// </summary>
	internal static unsafe std.va* WmvInfoPtrConstIteratorIncrement(std.va* self)
	{
		*(long*) self += 8L;
		return self;
	}

	internal static unsafe std.va* WmvInfoPtrConstIteratorConstruct(std.va* self, EvralixVFile.WMVInfo** _Parg, std._Container_base0* _Pvector)
	{
		*(long*) self = (long) _Parg;
		return self;
	}

	internal static unsafe EvralixVFile.WMVInfo*** WmvInfoPtrStorageFirst(std.vz* self) => (EvralixVFile.WMVInfo***) self;

	internal static unsafe EvralixVFile.WMVInfo*** WmvInfoPtrStorageFirstConst(std.vz* self) => (EvralixVFile.WMVInfo***) self;

	internal static unsafe std.wa* WmvInfoPtrStorageValues(std.vz* self) => (std.wa*) self;

	internal static unsafe std.wb* WmvInfoPtrStorageAllocator(std.vz* self) => (std.wb*) self;

	/// <summary>
	/// Elements are raw pointers, so nothing runs for them here. The records they point to are not
	/// freed by this call.
	/// </summary>
	internal static unsafe void WmvInfoPtrStorageDestroy(std.vz* self) {}

	internal static unsafe void WmvInfoPtrVectorDestroyRange(std.vh* self, EvralixVFile.WMVInfo** first, EvralixVFile.WMVInfo** last) {}

	internal static unsafe void WmvInfoPtrVectorOrphanRange(std.vh* self, EvralixVFile.WMVInfo** _First, EvralixVFile.WMVInfo** _Last) {}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool StringIteratorEquals(std.vm* self, std.vm* _Right) => ((sbyte) ((int) (*(long*) self == (long) *(long*) _Right ? 1 : 0) != 0 ? 1 : 0)) != (sbyte) 0;

	internal static unsafe std.vm* StringIteratorConstruct(std.vm* self, std.ex* _Parg, std._Container_base0* _Pvector)
	{
		*(long*) self = (long) _Parg;
		return self;
	}

	internal static unsafe std.kc* StringGetAllocator(std.ex* self, std.kc* result) => result;

	/// <summary>
	/// Appends exactly one copy of _Ch.
	/// </summary>
	internal static unsafe std.ex* StringAppendChar(std.ex* self, sbyte _Ch) => evn(self, 1UL, _Ch);

	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrPairFirst(std.wd* self) => (EvralixVFile.WMVInfo**) self;

	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrPairFirstConst(std.wd* self) => (EvralixVFile.WMVInfo**) self;

	internal static unsafe std.vt* WmvInfoPtrPairValues(std.wd* self) => (std.vt*) self;

	internal static unsafe std.vv* FileInfoPairValues(std.we* self) => (std.vv*) self;

	internal static unsafe void FileInfoIteratorCompat(std.vl* self, std.vl* other) {}

	internal static unsafe std.vl* FileInfoIteratorConstruct(std.vl* self, EvralixVideoUtil.FileInfo* _Parg, std._Container_base0* _Pvector)
	{
		*(long*) self = (long) _Parg;
		return self;
	}

	/// <summary>
	/// Frees with the same 40-byte element size that FileInfoIteratorIncrement steps by. The two
	/// must change together.
	/// </summary>
	internal static unsafe void FileInfoDeallocate(std.wf* self, EvralixVideoUtil.FileInfo* _Ptr, ulong _Count) => dxc((void*) _Ptr, _Count, 40UL);

	internal static unsafe std.wf* FileInfoStorageAllocator(std.vu* self) => (std.wf*) self;

	internal static unsafe void FileInfoStorageDestroy(std.vu* self) {}

	internal static unsafe std.vx* WmvInfoPairAllocator(std.wh* self) => (std.vx*) self;

	/// <summary>
	/// Frees with the 24-byte size used for allocation; _Count should be the count that was
	/// allocated.
	/// </summary>
	internal static unsafe void WmvInfoDeallocate(std.vx* self, EvralixVFile.WMVInfo* _Ptr, ulong _Count) => dxc((void*) _Ptr, _Count, 24UL);

	internal static unsafe std.wi* WmvInfoAllocatorStorageValues(std.vw* self) => (std.wi*) self;

	internal static unsafe std.wi* WmvInfoAllocatorStorageValuesConst(std.vw* self) => (std.wi*) self;

	internal static unsafe void WmvInfoAllocatorStorageCopy(std.vw* self, std.vw* _Right) {}

	internal static unsafe void WmvInfoAllocatorStorageDestroy(std.vw* self) {}

	internal static unsafe std.wa* WmvInfoPtrAllocPairValues(std.wj* self) => (std.wa*) self;

	internal static unsafe std.wb* WmvInfoPtrAllocPairAllocator(std.wj* self) => (std.wb*) self;

	internal static unsafe void WmvInfoPtrIteratorCompat(std.uw* self, std.uw* other) {}

	internal static unsafe std.uw* WmvInfoPtrIteratorIncrement(std.uw* self)
	{
		*(long*) self += 8L;
		return self;
	}

	internal static unsafe std.uw* WmvInfoPtrIteratorConstruct(std.uw* self, EvralixVFile.WMVInfo** _Parg, std._Container_base0* _Pvector)
	{
		*(long*) self = (long) _Parg;
		return self;
	}

	internal static unsafe void WmvInfoPtrDeallocate(std.wb* self, EvralixVFile.WMVInfo** _Ptr, ulong _Count) => dxc((void*) _Ptr, _Count, 8UL);

	internal static unsafe std.wa* WmvInfoPtrStorageValuesConst(std.vz* self) => (std.wa*) self;

	/// <summary>
	/// Largest count whose byte size fits in 64 bits at 8 bytes per pointer: (2^64 - 1) / 8,
	/// rounded down, is 2^61 - 1 = 2305843009213693951.
	/// </summary>
	internal static unsafe ulong WmvInfoPtrVectorMaxSize(std.vh* self) => 2305843009213693951UL;

	internal static unsafe void StringIteratorCompat(std.vm* self, std.vm* other) {}

	internal static unsafe void StringVectorValuesCopy(std.jy* self, std.jy* _Right) {}

	/// <summary>
	/// Largest count whose byte size fits in 64 bits at 24 bytes per record: (2^64 - 1) / 24 =
	/// 768614336404564650.6, rounded down. Keep it in step with the 24 used in WmvInfoVectorAt and
	/// WmvInfoAllocate.
	/// </summary>
	internal static unsafe ulong WmvInfoVectorMaxSize(std.vi* self) => 768614336404564650UL;

	internal static unsafe std.wf* FileInfoPairAllocator(std.we* self) => (std.wf*) self;

	internal static unsafe std.wi* WmvInfoPairValues(std.wh* self) => (std.wi*) self;

	internal static unsafe std.wi* WmvInfoPairValuesConst(std.wh* self) => (std.wi*) self;

	internal static unsafe ulong WmvInfoAllocatorMaxSize(std.vx* self, std._Nil unused) => 768614336404564650UL;

	/// <summary>
	/// Asks dxb for _Count elements of 24 bytes. Counts above WmvInfoAllocatorMaxSize would
	/// overflow that byte size, so callers check against it first.
	/// </summary>
	internal static unsafe EvralixVFile.WMVInfo* WmvInfoAllocate(std.vx* self, ulong _Count) => (EvralixVFile.WMVInfo*) dxb(_Count, 24UL, true);

	internal static unsafe std.vx* WmvInfoAllocatorStorageAllocatorConst(std.vw* self) => (std.vx*) self;

	internal static unsafe std.wa* WmvInfoPtrAllocPairValuesConst(std.wj* self) => (std.wa*) self;

	internal static unsafe ulong WmvInfoPtrAllocatorMaxSize(std.wb* self, std._Nil unused) => 2305843009213693951UL;

	/// <summary>
	/// Asks dxb for _Count slots of 8 bytes each, one per record pointer.
	/// </summary>
	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrAllocate(std.wb* self, ulong _Count) => (EvralixVFile.WMVInfo**) dxb(_Count, 8UL, true);

	internal static unsafe std.wb* WmvInfoPtrStorageAllocatorConst(std.vz* self) => (std.wb*) self;

	internal static unsafe void WmvInfoPtrDeallocateRebound(std.wk* self, EvralixVFile.WMVInfo** _Ptr, ulong _Count) => dxc((void*) _Ptr, _Count, 8UL);

	internal static unsafe void FileInfoDeallocateRebound(std.wl* self, EvralixVideoUtil.FileInfo* _Ptr, ulong _Count) => dxc((void*) _Ptr, _Count, 40UL);

	internal static unsafe void WmvInfoDeallocateRebound(std.wm* self, EvralixVFile.WMVInfo* _Ptr, ulong _Count) => dxc((void*) _Ptr, _Count, 24UL);

	internal static unsafe std.vx* WmvInfoPairAllocatorConst(std.wh* self) => (std.vx*) self;

	internal static unsafe ulong WmvInfoReboundMaxSizeOf(std.wm* _Al) => 768614336404564650UL;

	internal static unsafe std.wb* WmvInfoPtrAllocPairAllocatorConst(std.wj* self) => (std.wb*) self;

	internal static unsafe ulong WmvInfoPtrReboundMaxSizeOf(std.wk* _Al) => 2305843009213693951UL;

	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrAllocateRebound(std.wk* self, ulong _Count) => (EvralixVFile.WMVInfo**) dxb(_Count, 8UL, true);

	internal static unsafe EvralixVFile.WMVInfo* WmvInfoAllocateRebound(std.wm* self, ulong _Count) => (EvralixVFile.WMVInfo*) dxb(_Count, 24UL, true);

	internal static unsafe ulong WmvInfoPtrReboundMaxSize(std.wk* self) => 2305843009213693951UL;

	internal static unsafe ulong WmvInfoReboundMaxSize(std.wm* self) => 768614336404564650UL;

	internal static unsafe std.hl* ReadLine(std.hl* _Istr, std.ex* _Str, sbyte _Delim) => hmk(_Istr, _Str, _Delim);

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool StringEquals(std.ex* _Left, sbyte* _Right) => ((sbyte) ((int) fcq(_Left, _Right) == 0 ? 1 : 0)) != (sbyte) 0;

	internal static unsafe void SwapInfoBasePointers(EvralixVFile.VFInfoBASE** _Left, EvralixVFile.VFInfoBASE** _Right)
	{
		// The old left value is held in temp before left is overwritten; without it both slots
		// would end up holding the right value.
		EvralixVFile.VFInfoBASE* temp = (EvralixVFile.VFInfoBASE*) *(long*) _Left;
		*(long*) _Left = *(long*) _Right;
		*(long*) _Right = (long) temp;
	}

	/// <summary>
	/// Returns _Right only when it is strictly smaller. On a tie, for example 5 and 5, _Left is
	/// returned.
	/// </summary>
	internal static unsafe ulong* Min(ulong* _Left, ulong* _Right) => *_Right < *_Left ? _Right : _Left;

	internal static unsafe std.vs* WmvInfoStorageConstruct(std.vs* self, EvralixVFile.WMVInfo* _Ptr)
	{
		*(long*) self = (long) _Ptr;
		return self;
	}

	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrAddressOf(EvralixVFile.WMVInfo** _Val) => _Val;

	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrUnfancy(EvralixVFile.WMVInfo** _Ptr) => _Ptr;

	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrForward(EvralixVFile.WMVInfo** _Arg) => _Arg;

	/// <summary>
	/// A null _Ptr writes nothing. Otherwise the 8-byte pointer value is copied into the slot.
	/// </summary>
	internal static unsafe void WmvInfoPtrConstruct(std.wb* self, EvralixVFile.WMVInfo** _Ptr, EvralixVFile.WMVInfo** value)
	{
		if ((IntPtr) (void*) _Ptr == IntPtr.Zero)
			return;
		*(long*) _Ptr = *(long*) value;
	}

	internal static unsafe void WmvInfoValueConstructRange(EvralixVFile.WMVInfo* _First, ulong _Count, std.vx* _Al)
	{
		// The tag is default-initialized; fiv gets no value from the caller through it.
		std.di tag = default(std.di);
		fiv(_First, _Count, _Al, tag);
	}

	internal static unsafe std.vx* WmvInfoAllocatorForward(std.vx* _Arg) => _Arg;

	internal static unsafe std.vi* WmvInfoVectorForward(std.vi* _Arg) => _Arg;

	internal static unsafe std.jz* StringAllocatorForward(std.jz* _Arg) => _Arg;

	internal static unsafe std.gc* StringVectorForward(std.gc* _Arg) => _Arg;

	internal static unsafe EvralixVideoUtil.FileInfo* FileInfoToAddress(EvralixVideoUtil.FileInfo* _Val) => _Val;

	internal static unsafe EvralixVFile.WMVInfo* WmvInfoToAddress(EvralixVFile.WMVInfo* _Val) => _Val;

	internal static unsafe void WmvInfoPtrDestroyRange(EvralixVFile.WMVInfo** _First, EvralixVFile.WMVInfo** _Last, std.wb* _Al) {}

	/// <summary>
	/// The vector pointer itself is passed as the allocator argument. fjf writes copies of [_First,
	/// _Last) starting at _Ptr.
	/// </summary>
	internal static unsafe EvralixVFile.WMVInfo* WmvInfoVectorUninitializedCopy(std.vi* self, EvralixVFile.WMVInfo* _First, EvralixVFile.WMVInfo* _Last, EvralixVFile.WMVInfo* _Ptr) => fjf(_First, _Last, _Ptr, (std.vx*) self);

	internal static unsafe std.vx* WmvInfoAllocatorConstruct(std.vx* self) => self;

	internal static unsafe std.wb* WmvInfoPtrAllocatorConstruct(std.wb* self) => self;

	internal static unsafe std.jz* StringAllocatorConstruct(std.jz* self) => self;

	/// <summary>
	/// Inserts all of _Right at _Off. Source offset 0 with a count of ulong.MaxValue means
	/// everything up to the end of _Right.
	/// </summary>
	internal static unsafe std.ex* StringInsert(std.ex* self, ulong _Off, std.ex* _Right) => fih(self, _Off, _Right, 0UL, ulong.MaxValue);

	internal static unsafe std.wk* WmvInfoPtrReboundAllocatorConstruct(std.wk* self) => self;

	internal static unsafe std.wm* WmvInfoReboundAllocatorConstruct(std.wm* self) => self;

	internal static unsafe std.ll* ProxyAllocatorConstruct(std.ll* self) => self;

	internal static unsafe std.hl* InputStreamForward(std.hl* _Arg) => _Arg;

	internal static unsafe EvralixVFile.VFInfoBASE** InfoBasePointerForward(EvralixVFile.VFInfoBASE** _Arg) => _Arg;

	internal static unsafe std.va* WmvInfoPtrRewrap(std.va* _Iter, EvralixVFile.WMVInfo** _Right)
	{
		*(long*) _Iter = (long) _Right;
		return _Iter;
	}

	/// <summary>
	/// The tag only selects this overload; the pair's first slot receives the pointer value.
	/// </summary>
	internal static unsafe std.wd* WmvInfoPtrPairConstruct(std.wd* self, std._Zero_then_variadic_args_t tag, EvralixVFile.WMVInfo** value)
	{
		*(long*) self = *(long*) value;
		return self;
	}

	internal static unsafe std._Really_trivial_ptr_iterator_tag* WmvInfoPtrIteratorCategory(std._Really_trivial_ptr_iterator_tag* self, EvralixVFile.WMVInfo*** first, EvralixVFile.WMVInfo*** last) => self;

	internal static unsafe void WmvInfoPtrReboundConstructOf(std.wk* _Al, EvralixVFile.WMVInfo** _Ptr, EvralixVFile.WMVInfo** value)
	{
		if ((IntPtr) (void*) _Ptr == IntPtr.Zero)
			return;
		*(long*) _Ptr = *(long*) value;
	}

	internal static unsafe std.vx* WmvInfoAllocatorMove(std.vx* _Arg) => _Arg;

	internal static unsafe std.jz* StringAllocatorMove(std.jz* _Arg) => _Arg;

	internal static unsafe void WmvInfoPtrDestroyRangeTagged(EvralixVFile.WMVInfo** first, EvralixVFile.WMVInfo** last, std.wb* allocator, std.dh tag) {}

	internal static unsafe std.kc* StringAllocatorReferenceForward(std.kc* _Arg) => _Arg;

	internal static unsafe void SentryDestroy(std.hl.sentry* self) => fjm((std.hl._Sentry_base*) self);

	internal static unsafe std.vx* WmvInfoAllocatorConstruct(std.vx* self, std.vx* _Right) => self;

	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrConstIteratorUnwrapped(std.va* self) => (EvralixVFile.WMVInfo**) *(long*) self;

	internal static unsafe std.va* WmvInfoPtrConstIteratorSeek(std.va* self, EvralixVFile.WMVInfo** _Right)
	{
		*(long*) self = (long) _Right;
		return self;
	}

	internal static unsafe std.jz* StringAllocatorConstruct(std.jz* self, std.jz* _Right) => self;

	[SpecialName]
	internal static unsafe std.wm* WmvInfoReboundAllocatorAssign(std.wm* self, std.wm* other) => self;

	[SpecialName]
	internal static unsafe std.ll* ProxyAllocatorAssign(std.ll* self, std.ll* other) => self;

	internal static unsafe EvralixVFile.WMVInfo* WmvInfoUnfancy(EvralixVFile.WMVInfo* _Ptr) => _Ptr;

	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrMove(EvralixVFile.WMVInfo** _Arg) => _Arg;

	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrIdentity(EvralixVFile.WMVInfo** _Arg) => _Arg;

	internal static unsafe void WmvInfoPtrReboundConstruct(std.wk* self, EvralixVFile.WMVInfo** _Ptr, EvralixVFile.WMVInfo** value)
	{
		if ((IntPtr) (void*) _Ptr == IntPtr.Zero)
			return;
		*(long*) _Ptr = *(long*) value;
	}

	internal static unsafe std.jn* ConvertingAllocatorConstruct(std.jn* self, std.kc* _Right) => self;

	internal static unsafe EvralixVFile.WMVInfo** WmvInfoPtrSource(EvralixVFile.WMVInfo** _Src) => _Src;

	internal static unsafe EvralixVFile.WMVInfo*** WmvInfoPtrStore(EvralixVFile.WMVInfo*** _Dest, EvralixVFile.WMVInfo** _Src)
	{
		*(long*) _Dest = (long) _Src;
		return _Dest;
	}

	internal static unsafe EvralixVideoUtil.FileInfo* FileInfoUnfancy(EvralixVideoUtil.FileInfo* _Ptr) => _Ptr;

	internal static unsafe EvralixVFile.WMVInfo* WmvInfoSource(EvralixVFile.WMVInfo* _Src) => _Src;

	internal static unsafe EvralixVFile.WMVInfo** WmvInfoStore(EvralixVFile.WMVInfo** _Dest, EvralixVFile.WMVInfo* _Src)
	{
		*(long*) _Dest = (long) _Src;
		return _Dest;
	}

	internal static unsafe EvralixVFile.WMVInfo* WmvInfoForward(EvralixVFile.WMVInfo* _Arg) => _Arg;

	internal static unsafe void SwapWmvInfoPointers(EvralixVFile.WMVInfo** _Left, EvralixVFile.WMVInfo** _Right)
	{
		EvralixVFile.WMVInfo* temp = (EvralixVFile.WMVInfo*) *(long*) _Left;
		*(long*) _Left = *(long*) _Right;
		*(long*) _Right = (long) temp;
	}

	/// <summary>
	/// If ezn throws, done stays false and the finally block passes the slot to delete before the
	/// exception leaves; a null _Ptr skips ezn and frees nothing.
	/// </summary>
	internal static unsafe void WmvInfoConstruct(std.vx* self, EvralixVFile.WMVInfo* _Ptr, EvralixVFile.WMVInfo* value)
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

	internal static unsafe void ExchangeWmvInfoPointers(EvralixVFile.WMVInfo** _Left, EvralixVFile.WMVInfo** _Right)
	{
		EvralixVFile.WMVInfo* temp = (EvralixVFile.WMVInfo*) *(long*) _Left;
		*(long*) _Left = *(long*) _Right;
		*(long*) _Right = (long) temp;
	}

	internal static unsafe EvralixVFile.WMVInfo*** WmvInfoPtrPtrForward(EvralixVFile.WMVInfo*** _Arg) => _Arg;

	internal static unsafe EvralixVFile.WMVInfo* WmvInfoMove(EvralixVFile.WMVInfo* _Arg) => _Arg;

	/// <summary>
	/// Same guarded pattern as WmvInfoConstruct: done is set only after ezn returns, so delete runs
	/// only on the exception path.
	/// </summary>
	internal static unsafe void WmvInfoReboundConstructOf(std.wm* _Al, EvralixVFile.WMVInfo* _Ptr, EvralixVFile.WMVInfo* value)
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
	/// Same guarded pattern as WmvInfoConstruct; a null _Ptr is a no-op.
	/// </summary>
	internal static unsafe void WmvInfoReboundConstruct(std.wm* self, EvralixVFile.WMVInfo* _Ptr, EvralixVFile.WMVInfo* value)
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
	/// fmx is queued with the managed exit list and runs when the process shuts down.
	/// </summary>
	internal static unsafe void RegisterExitHandler() => _atexit_m(&fmx);

	internal static unsafe void InfoBaseDump(EvralixVFile.VFInfoBASE* self, std.fg* @out) {}

	internal static unsafe void AttrVectorDestroy(std.gb* self) => fpi(self);

	/// <summary>
	/// Strings are 32 bytes apart, so _Pos 1 gives the base plus 32. _Pos must be in range.
	/// </summary>
	internal static unsafe std.ex* StringVectorAt(std.gc* self, ulong _Pos) => (std.ex*) ((long) (_Pos * 32UL) + *(long*) self);

	internal static unsafe void StringVectorValuesConstruct(std.jy* self, std.jz* _Al) {}

	internal static unsafe std.xx* AttrStorageAllocator(std.kb* self) => (std.xx*) self;

	/// <summary>
	/// No per-element cleanup runs for attribute records in this range.
	/// </summary>
	internal static unsafe void AttrVectorDestroyRange(std.gb* self, EvralixVFile.EvralixAttr_* first, EvralixVFile.EvralixAttr_* last) {}

	internal static unsafe std.xx* AttrPairAllocator(std.ld* self) => (std.xx*) self;

	/// <summary>
	/// Frees with the 16-byte size used by AttrAllocate.
	/// </summary>
	internal static unsafe void AttrDeallocate(std.xx* self, EvralixVFile.EvralixAttr_* _Ptr, ulong _Count) => dxc((void*) _Ptr, _Count, 16UL);

	internal static unsafe void AttrStorageDestroy(std.kb* self) {}

	internal static unsafe void AttrVectorOrphanRange(std.gb* self, EvralixVFile.EvralixAttr_* _First, EvralixVFile.EvralixAttr_* _Last) {}

	/// <summary>
	/// Largest count whose byte size fits in 64 bits at 16 bytes per attribute: (2^64 - 1) / 16,
	/// rounded down, is 2^60 - 1 = 1152921504606846975.
	/// </summary>
	internal static unsafe ulong AttrVectorMaxSize(std.gb* self) => 1152921504606846975UL;

	internal static unsafe ulong AttrAllocatorMaxSize(std.xx* self, std._Nil unused) => 1152921504606846975UL;

	/// <summary>
	/// Asks dxb for _Count elements of 16 bytes; the count must not exceed AttrAllocatorMaxSize.
	/// </summary>
	internal static unsafe EvralixVFile.EvralixAttr_* AttrAllocate(std.xx* self, ulong _Count) => (EvralixVFile.EvralixAttr_*) dxb(_Count, 16UL, true);

	internal static unsafe std.xx* AttrStorageAllocatorConst(std.kb* self) => (std.xx*) self;

	internal static unsafe void AttrDeallocateRebound(std.xz* self, EvralixVFile.EvralixAttr_* _Ptr, ulong _Count) => dxc((void*) _Ptr, _Count, 16UL);

	internal static unsafe std.xx* AttrPairAllocatorConst(std.ld* self) => (std.xx*) self;

	internal static unsafe ulong AttrReboundMaxSizeOf(std.xz* _Al) => 1152921504606846975UL;

	internal static unsafe EvralixVFile.EvralixAttr_* AttrAllocateRebound(std.xz* self, ulong _Count) => (EvralixVFile.EvralixAttr_*) dxb(_Count, 16UL, true);

	internal static unsafe ulong AttrReboundMaxSize(std.xz* self) => 1152921504606846975UL;

	internal static unsafe void SwapInt64(long* _Left, long* _Right)
	{
		long temp = *_Left;
		*_Left = *_Right;
		*_Right = temp;
	}

	internal static unsafe void GetXmpMetaVersionInfo(XMP_VersionInfo* info) => WXMPMeta_GetVersionInfo_1(info);

	/// <summary>
	/// Once terminated, the metadata toolkit must not be called again until it is initialized
	/// again.
	/// </summary>
	internal static void TerminateXmpMeta() => WXMPMeta_Terminate_1();

	/// <summary>
	/// clientPtr must point to a string object. The 32-bit length is widened to 64 bits before efm
	/// stores the text.
	/// </summary>
	internal static unsafe void SetClientStringMeta(void* clientPtr, sbyte* valuePtr, uint valueLen) => efm((std.ex*) clientPtr, valuePtr, (ulong) valueLen);

	internal static unsafe void SetClientStringIterator(void* clientPtr, sbyte* valuePtr, uint valueLen) => efm((std.ex*) clientPtr, valuePtr, (ulong) valueLen);

	internal static unsafe void SetClientStringUtils(void* clientPtr, sbyte* valuePtr, uint valueLen) => efm((std.ex*) clientPtr, valuePtr, (ulong) valueLen);

	internal static unsafe void GetXmpFilesVersionInfo(XMP_VersionInfo* versionInfo) => WXMPFiles_GetVersionInfo_1(versionInfo);

	/// <summary>
	/// Same rule for the file-handling part of the toolkit: make no calls into it after
	/// termination.
	/// </summary>
	internal static void TerminateXmpFiles() => WXMPFiles_Terminate_1();

	internal static unsafe void SetClientStringFiles(void* clientPtr, sbyte* valuePtr, uint valueLen) => efm((std.ex*) clientPtr, valuePtr, (ulong) valueLen);

	internal static unsafe void SwapStrings(std.ex* _Left, std.ex* _Right) => eay(_Left, _Right);

	internal static unsafe void SwapInt32(int* _Left, int* _Right)
	{
		int temp = *_Left;
		*_Left = *_Right;
		*_Right = temp;
	}

	internal static unsafe EvralixVFile.EvralixAttr_* AttrAddressOf(EvralixVFile.EvralixAttr_* _Val) => _Val;

	internal static unsafe EvralixVFile.EvralixAttr_* AttrUnfancy(EvralixVFile.EvralixAttr_* _Ptr) => _Ptr;

	internal static unsafe void StringAllocatorPropagateSwap(std.jz* _Left, std.jz* _Right) {}

	internal static unsafe void SwapStringPointers(std.ex** _Left, std.ex** _Right)
	{
		std.ex* temp = (std.ex*) *(long*) _Left;
		*(long*) _Left = *(long*) _Right;
		*(long*) _Right = (long) temp;
	}

	internal static unsafe void StringValueConstructRange(std.ex* _First, ulong _Count, std.jz* _Al)
	{
		std.di tag = default(std.di);
		fwi(_First, _Count, _Al, tag);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool StringAllocatorNotEquals(std.jz* _Left, std.jz* _Right) => false;

	internal static unsafe std.ex* StringVectorUninitializedCopy(std.gc* self, std.ex* _First, std.ex* _Last, std.ex* _Ptr) => fwm(_First, _Last, _Ptr, (std.jz*) self);

	internal static unsafe void StringAllocatorPropagateCopy(std.jz* _Left, std.jz* _Right) {}

	internal static unsafe void AttrDestroyRange(EvralixVFile.EvralixAttr_* _First, EvralixVFile.EvralixAttr_* _Last, std.xx* _Al) {}

	internal static unsafe std.xx* AttrAllocatorConstruct(std.xx* self) => self;

	internal static unsafe std.xz* AttrReboundAllocatorConstruct(std.xz* self) => self;

	internal static unsafe void ExchangeStringPointers(std.ex** _Left, std.ex** _Right)
	{
		std.ex* temp = (std.ex*) *(long*) _Left;
		*(long*) _Left = *(long*) _Right;
		*(long*) _Right = (long) temp;
	}

	internal static unsafe long* Int64Forward(long* _Arg) => _Arg;

	internal static unsafe _FILETIME* FileTimeForward(_FILETIME* _Arg) => _Arg;

	internal static unsafe int* Int32Forward(int* _Arg) => _Arg;

	internal static unsafe EvralixVFile.EvralixAttr_* AttrForward(EvralixVFile.EvralixAttr_* _Arg) => _Arg;

	internal static unsafe EvralixVFile.EvralixAttr_* AttrMove(EvralixVFile.EvralixAttr_* _Arg) => _Arg;

	internal static unsafe void StringAllocatorPropagateSwap(std.jz* _Left, std.jz* _Right, std.di tag) {}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool StringAllocatorEquals(std.jz* _Left, std.jz* _Right) => true;

	internal static unsafe void StringAllocatorPropagateCopy(std.jz* left, std.jz* right, std.di tag) {}

	internal static unsafe void AttrDestroyRangeTagged(EvralixVFile.EvralixAttr_* first, EvralixVFile.EvralixAttr_* last, std.xx* allocator, std.dh tag) {}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool ProxyAllocatorEquals(std.ll* left, std.ll* right) => true;

	internal static unsafe std.ex** StringPointerForward(std.ex** _Arg) => _Arg;

	internal static unsafe sbyte* CharSource(sbyte* _Src) => _Src;

	internal static unsafe EvralixVFile.EvralixAttr_* AttrSource(EvralixVFile.EvralixAttr_* _Src) => _Src;

	internal static unsafe EvralixVFile.EvralixAttr_** AttrStore(EvralixVFile.EvralixAttr_** _Dest, EvralixVFile.EvralixAttr_* _Src)
	{
		*(long*) _Dest = (long) _Src;
		return _Dest;
	}

	internal static unsafe std._Really_trivial_ptr_iterator_tag* AttrIteratorCategory(std._Really_trivial_ptr_iterator_tag* self, EvralixVFile.EvralixAttr_** first, EvralixVFile.EvralixAttr_** last) => self;

	/// <summary>
	/// The path is a narrow-character string. As with the Win32 call, nonzero means success and
	/// zero means failure.
	/// </summary>
	internal static unsafe int CreateDirectory(sbyte* lpPathName, _SECURITY_ATTRIBUTES* lpSecurityAttributes) => CreateDirectoryA(lpPathName, lpSecurityAttributes);

	/// <summary>
	/// Returns seconds since 1970-01-01 UTC, and also stores that value through _Time when _Time is
	/// not null.
	/// </summary>
	internal static unsafe long GetTime(long* _Time) => _time64(_Time);

	[SpecialName]
	internal static unsafe ATL.CFileTimeSpan* FileTimeSpanAssign(ATL.CFileTimeSpan* self, ATL.CFileTimeSpan* span)
	{
		*(long*) self = *(long*) span;
		return self;
	}

	/// <summary>
	/// Always reports 0.
	/// </summary>
	internal static int _AfxInitManaged() => 0;

	[SpecialName]
	internal static unsafe CDumpContext* DumpContextAssign(CDumpContext* self, CDumpContext* dcSrc) => self;
}
