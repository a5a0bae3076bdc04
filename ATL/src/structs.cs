/*
 * Declares the opaque value types that the other files point at, each marked as a native C++ class
 * and given only a byte size and one private field. The StructLayout Size fixes how many bytes a
 * value, an array element or a pointer step covers. The field's type sets alignment: long gives 8,
 * int 4 and short 2. UnsafeValueType marks the types that hold a fixed native buffer that can
 * overrun.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

/// <summary>
/// The buffer and block types from here to PacketBlock take odd sizes from 30 to 38 bytes with a
/// long field, so their Size values are not multiples of the 8-byte alignment.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 30)]
[UnsafeValueType]
internal struct BufferHeader
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 31)]
[UnsafeValueType]
internal struct BufferTrailer
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 33)]
[UnsafeValueType]
internal struct ChannelBuffer
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 34)]
[UnsafeValueType]
internal struct ChannelHeader
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 35)]
[UnsafeValueType]
internal struct StatusBlock
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 36)]
[UnsafeValueType]
internal struct ConfigBlock
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 38)]
[UnsafeValueType]
internal struct PacketBlock
{
	private long _dummy;
}
/// <summary>
/// The Item types and ItemKey use an int field, so they align on 4 bytes and their sizes of 12 to
/// 44 bytes are multiples of 4.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct ItemRecord
{
	private int _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 28)]
internal struct ItemHeader
{
	private int _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 36)]
internal struct ItemDetail
{
	private int _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 44)]
internal struct ItemSummary
{
	private int _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct ItemKey
{
	private int _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 108)]
[UnsafeValueType]
internal struct ACCESS_LIST_ENTRY_STRUCT
{
	private int _dummy;
}
/// <summary>
/// At 43,204 bytes, a by-value copy or a local of this type moves that whole block, so pointers are
/// the practical way to pass it.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 43204)]
[UnsafeValueType]
internal struct ACCESS_LIST_STRUCT
{
	private int _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct AFX_EXCEPTION_LINK
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct AFX_MAINTAIN_STATE2
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 264)]
[UnsafeValueType]
internal struct AFX_MODULE_STATE
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct AFX_MSGMAP
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 1688)]
[UnsafeValueType]
internal struct ALARM_STRUCT
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 112)]
internal struct CArchive
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct CDBVariant
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 1296)]
[UnsafeValueType]
internal struct CDataxferApp
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct CDumpContext
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct CException
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct CExpLogs
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 192)]
[UnsafeValueType]
internal struct CHANNEL_DATA
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct CObject
{
	private long _dummy;
}
/// <summary>
/// SettingsHelperWrapper keeps a pointer to this 24-byte type and hands it to each Module1 settings
/// call.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct CSettingsHelper
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 40)]
internal struct CStringArray
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 376)]
internal struct CWinApp
{
	private long _dummy;
}
/// <summary>
/// At 1,217,592 bytes, this is by far the largest type here, and a local or by-value copy of it
/// would take over a megabyte of stack.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 1217592)]
[UnsafeValueType]
internal struct GRID_RECORD
{
	private int _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 9224)]
[UnsafeValueType]
internal struct GROUP_DATA
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 1312)]
[UnsafeValueType]
internal struct HEADER_LABELS
{
	private long _dummy;
}
/// <summary>
/// HINSTANCE__ and HWND__ are 4-byte types with an int field, so managed code can declare typed
/// pointers to them.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HINSTANCE__
{
	private int _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HWND__
{
	private int _dummy;
}
/// <summary>
/// The interface-named types below are 8 bytes with one long, which is room for a single pointer on
/// a 64-bit process.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct IAggregateSubjectManager
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ICLRRuntimeHost
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ICorRuntimeHost
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 104)]
internal struct INTERFACE_STRUCTURE
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct IUnknown
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 60)]
[UnsafeValueType]
internal struct ODBC_FIELD_STRUCT
{
	private int _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct PostDllMain
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 1032)]
[UnsafeValueType]
internal struct SECURITY_INFO
{
	private int _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 19360)]
[UnsafeValueType]
internal struct SYSTEM_DATA
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 2824)]
[UnsafeValueType]
internal struct SYSTEM_OPTIONS
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 80)]
[UnsafeValueType]
internal struct SYSTEM_TIME
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 104)]
[UnsafeValueType]
internal struct Species_Info
{
	private int _dummy;
}
/// <summary>
/// Explicit layout with FieldOffset(0) means that any member added later at offset 0 overlaps the
/// same 8 bytes, which is how a union behaves.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Explicit, Size = 8)]
[UnsafeValueType]
internal struct TimeUnion
{
	[FieldOffset(0)]
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _EXCEPTION_POINTERS
{
	private long _dummy;
}
/// <summary>
/// _GUID and __s_GUID are both 16 bytes with 4-byte alignment, so a pointer to one can address the
/// same memory as the other.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
[UnsafeValueType]
internal struct _GUID
{
	private int _dummy;
}
/// <summary>
/// The short field gives this 64-byte type 2-byte alignment, the smallest of all the types here.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 64)]
[UnsafeValueType]
internal struct _IMAGE_DOS_HEADER
{
	private short _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 40)]
internal struct _RTL_CRITICAL_SECTION
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
[UnsafeValueType]
internal struct __s_GUID
{
	private int _dummy;
}
/// <summary>
/// ObjectKey, ObjectRef, ObjectToken and ObjectStamp have the same 8-byte, long-aligned layout and
/// differ only in name.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ObjectKey
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ObjectRef
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ObjectToken
{
	private long _dummy;
}
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ObjectStamp
{
	private long _dummy;
}
namespace b
{
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct LanguageSupport
	{
		private long _dummy;
	}
}
namespace Interop.Filters
{
	/// <summary>
	/// This 8-byte layout matches the block that SubjectIdFilter allocates and the long it writes
	/// at offset 0, so m_subjectId lines up with that value.
	/// </summary>
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct SubjectIdHandle
	{
		private long m_subjectId;
	}
}
namespace Interop.Matchers
{
	/// <summary>
	/// Same layout as SubjectIdHandle, and SubjectIdFilterAlt uses it in the same way.
	/// </summary>
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct SubjectMatchHandle
	{
		private long m_subjectId;
	}
}
