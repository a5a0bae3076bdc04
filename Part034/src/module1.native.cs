using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// The native functions the Module1 glue calls, which no file declared: they live in the lost native
/// core, here the stand-in library NativeCore.
/// </summary>
internal partial class Module1
{
	[DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void fed(std.WmvInfoPtrVector* self);

	[DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void fel(std.FileInfoVector* self);

	[DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void fem(std.WmvInfoVector* self);

	[DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void feq(std.StringVector* self);

	[DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void fpi(std.EvralixAttrVector* self);

	[DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe std.basic_string* evn(std.basic_string* self, ulong _Count, sbyte _Ch);

	[DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe std.basic_string* efm(std.basic_string* self, sbyte* _Ptr, ulong _Count);

	[DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe std.basic_string* fih(std.basic_string* self, ulong _Off, std.basic_string* _Right, ulong _Roff, ulong _Count);

	[DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int fcq(std.basic_string* _Left, sbyte* _Right);

	[DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void eay(std.basic_string* _Left, std.basic_string* _Right);

	[DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe std.basic_string* fwi(std.basic_string* _First, ulong _Count, std.StringAllocator* _Al, std.false_type tag);

	[DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe std.basic_string* fwm(std.basic_string* _First, std.basic_string* _Last, std.basic_string* _Dest, std.StringAllocator* _Al);

	[DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe EvralixVFile.WMVInfo* ezn(EvralixVFile.WMVInfo* _Ptr, EvralixVFile.WMVInfo* value);

	[DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe EvralixVFile.WMVInfo* fiv(EvralixVFile.WMVInfo* _First, ulong _Count, std.WmvInfoAllocator* _Al, std.false_type tag);

	[DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe EvralixVFile.WMVInfo* fjf(EvralixVFile.WMVInfo* _First, EvralixVFile.WMVInfo* _Last, EvralixVFile.WMVInfo* _Dest, std.WmvInfoAllocator* _Al);

	[DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe std.basic_istream* hmk(std.basic_istream* _Istr, std.basic_string* _Str, sbyte _Delim);

	[DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void fjm(std.basic_istream._Sentry_base* self);

	/// <summary>
	/// The block allocator (028 calls it AllocateBlock): _Count elements of _Size bytes.
	/// </summary>
	[DllImport("NativeCore", EntryPoint = "AllocateBlock", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* dxb(ulong _Count, ulong _Size, [MarshalAs(UnmanagedType.U1)] bool _Try_aligned_allocation);

	/// <summary>
	/// Frees a block from dxb; the count and size are those it was allocated with.
	/// </summary>
	[DllImport("NativeCore", EntryPoint = "DeallocateBlock", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void dxc(void* _Ptr, ulong _Count, ulong _Size);

	[DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void fmx();

	[DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void WXMPMeta_GetVersionInfo_1(XMP_VersionInfo* info);

	[DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void WXMPMeta_Terminate_1();

	[DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void WXMPFiles_GetVersionInfo_1(XMP_VersionInfo* info);

	[DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void WXMPFiles_Terminate_1();

	[DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int CreateDirectoryA(sbyte* lpPathName, _SECURITY_ATTRIBUTES* lpSecurityAttributes);

	[DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe long _time64(long* _Time);

	/// <summary>
	/// Placement delete, called when constructing into caller-owned storage fails: the storage stays
	/// with its owner, so nothing is freed.
	/// </summary>
	internal static unsafe void delete(void* _Ptr, void* _Place) {}

	private static readonly List<IntPtr> exitFunctions = new List<IntPtr>();

	/// <summary>
	/// Managed atexit: the functions run when the process exits, the last registered first.
	/// </summary>
	internal static unsafe int _atexit_m(delegate*<void> func)
	{
		lock (exitFunctions)
		{
			if (exitFunctions.Count == 0)
				AppDomain.CurrentDomain.ProcessExit += RunExitFunctions;
			exitFunctions.Add((IntPtr) func);
		}
		return 0;
	}

	private static unsafe void RunExitFunctions(object sender, EventArgs e)
	{
		for (int i = exitFunctions.Count - 1; i >= 0; i--)
			((delegate*<void>) exitFunctions[i])();
	}
}
