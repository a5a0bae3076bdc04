/*
 * Declares opaque value types marked as native C++ classes, so managed code can hold and point at
 * them without seeing their members. In each, the StructLayout Size sets the byte count, and the
 * one private field only sets alignment and gives the layout a field; nothing here reads or writes
 * those fields.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace ATL
{
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 96)]
	internal struct CAtlBaseModule
	{
		private long _m_hInst;
	}
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 72)]
	internal struct CAtlComModule
	{
		private long _m_pStringMgr;
	}
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct AtlEntryRef
	{
		private long _m_pFT;
	}
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct AtlEntryToken
	{
		private long _dummy;
	}
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct IAtlStringMgr
	{
		private long __vfptr;
	}
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 64)]
	internal struct _ATL_OBJMAP_ENTRY110
	{
		private long _m_pfnUpdateRegistry;
	}
}
/// <summary>
/// UnsafeValueType flags this 144-byte type as holding a fixed native buffer that can overrun, and
/// it means the same on the other types that carry it.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 144)]
[UnsafeValueType]
internal struct EVENT_GRID
{
	private long row_height;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct __std_exception_data
{
	private long _data;
}
/// <summary>
/// The three RTTI-named types use an int field, so they align on 4 bytes rather than the 8 bytes of
/// the long-field types around them.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 36)]
[UnsafeValueType]
internal struct _s__RTTIBaseClassDescriptor2
{
	private int pTypeDescriptor;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct _s__RTTIClassHierarchyDescriptor
{
	private int baseClassArray;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 36)]
internal struct _s__RTTICompleteObjectLocator2
{
	private int pTypeDescriptor;
}
namespace std
{
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	internal struct exception
	{
		private long _Data;
	}
}
