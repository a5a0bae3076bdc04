using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// Opaque native types that the Module1 glue names. Each keeps the size that the glue's own offsets,
// strides and allocation sizes show; the glue reads them only through pointers.

namespace std
{
	/// <summary>
	/// Iterator over FileInfo records: one element address, stepped by 40.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	internal struct FileInfoIterator
	{
		private long m_data;
	}

	/// <summary>
	/// Const iterator over FileInfo records: one element address.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	internal struct FileInfoConstIterator
	{
		private long m_data;
	}

	/// <summary>
	/// Iterator over WMVInfo pointers: one slot address, stepped by 8.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	internal struct WmvInfoPtrIterator
	{
		private long m_data;
	}

	/// <summary>
	/// Const iterator over WMVInfo pointers: one slot address, stepped by 8.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	internal struct WmvInfoPtrConstIterator
	{
		private long m_data;
	}

	/// <summary>
	/// Iterator over strings: one element address, stepped by 32.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	internal struct StringIterator
	{
		private long m_data;
	}

	/// <summary>
	/// Vector of WMVInfo pointers: first, last and end addresses.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	[NativeCppClass]
	internal struct WmvInfoPtrVector
	{
		private long m_data;
	}

	/// <summary>
	/// Vector of 24-byte WMVInfo records: first, last and end addresses.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	[NativeCppClass]
	internal struct WmvInfoVector
	{
		private long m_data;
	}

	/// <summary>
	/// Vector of 40-byte FileInfo records: first, last and end addresses.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	[NativeCppClass]
	internal struct FileInfoVector
	{
		private long m_data;
	}

	/// <summary>
	/// Vector of 32-byte strings: first, last and end addresses.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	[NativeCppClass]
	internal struct StringVector
	{
		private long m_data;
	}

	/// <summary>
	/// Vector of 16-byte EvralixAttr_ records: first, last and end addresses.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	[NativeCppClass]
	internal struct EvralixAttrVector
	{
		private long m_data;
	}

	/// <summary>
	/// FileInfo vector storage: its allocator and the three addresses, first at offset 0.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	[NativeCppClass]
	internal struct FileInfoVectorStorage
	{
		private long m_data;
	}

	/// <summary>
	/// FileInfo vector values: first, last and end addresses.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	[NativeCppClass]
	internal struct FileInfoVectorValues
	{
		private long m_data;
	}

	/// <summary>
	/// WMVInfo vector storage: its allocator and the three addresses, first at offset 0.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	[NativeCppClass]
	internal struct WmvInfoVectorStorage
	{
		private long m_data;
	}

	/// <summary>
	/// WMVInfo vector values: first, last and end addresses.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	[NativeCppClass]
	internal struct WmvInfoVectorValues
	{
		private long m_data;
	}

	/// <summary>
	/// WMVInfo pointer vector storage: its allocator and the three addresses, first at offset 0.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	[NativeCppClass]
	internal struct WmvInfoPtrVectorStorage
	{
		private long m_data;
	}

	/// <summary>
	/// WMVInfo pointer vector values: first, last and end addresses.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	[NativeCppClass]
	internal struct WmvInfoPtrVectorValues
	{
		private long m_data;
	}

	/// <summary>
	/// FileInfo allocator and values pair, values at offset 0.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	[NativeCppClass]
	internal struct FileInfoAllocatorValuesPair
	{
		private long m_data;
	}

	/// <summary>
	/// WMVInfo allocator and values pair, values at offset 0.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	[NativeCppClass]
	internal struct WmvInfoAllocatorValuesPair
	{
		private long m_data;
	}

	/// <summary>
	/// WMVInfo pointer allocator and values pair, values at offset 0.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	[NativeCppClass]
	internal struct WmvInfoPtrAllocatorValuesPair
	{
		private long m_data;
	}

	/// <summary>
	/// String vector values: first, last and end addresses.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	[NativeCppClass]
	internal struct StringVectorValues
	{
		private long m_data;
	}

	/// <summary>
	/// EvralixAttr_ vector storage: its allocator and the three addresses.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	[NativeCppClass]
	internal struct EvralixAttrVectorStorage
	{
		private long m_data;
	}

	/// <summary>
	/// EvralixAttr_ allocator and values pair.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	[NativeCppClass]
	internal struct EvralixAttrAllocatorValuesPair
	{
		private long m_data;
	}

	/// <summary>
	/// Holder of one WMVInfo pointer at offset 0.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	internal struct WmvInfoPtrHolder
	{
		private long m_data;
	}

	/// <summary>
	/// The WMVInfo pointer held at offset 0 of its holder.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	internal struct WmvInfoHeldPointer
	{
		private long m_data;
	}

	/// <summary>
	/// Pair of an empty deleter and one WMVInfo pointer at offset 0.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	internal struct WmvInfoDeleterPointerPair
	{
		private long m_data;
	}

	/// <summary>
	/// Narrow string: 32 bytes, the stride of the string vectors.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 32)]
	[NativeCppClass]
	internal struct basic_string
	{
		private long m_data;
	}

	/// <summary>
	/// Output stream; used only by address.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 104)]
	[NativeCppClass]
	internal struct basic_ostream
	{
		private long m_data;
	}

	/// <summary>
	/// Empty container base.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 1)]
	[NativeCppClass]
	internal struct _Container_base0
	{
	}

	/// <summary>
	/// Empty tag.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 1)]
	[NativeCppClass]
	internal struct _Nil
	{
	}

	/// <summary>
	/// Empty iterator category tag.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 1)]
	[NativeCppClass]
	internal struct _Really_trivial_ptr_iterator_tag
	{
	}

	/// <summary>
	/// Empty constructor tag.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 1)]
	[NativeCppClass]
	internal struct _Zero_then_variadic_args_t
	{
	}

	/// <summary>
	/// Empty dispatch tag.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 1)]
	[NativeCppClass]
	internal struct true_type
	{
	}

	/// <summary>
	/// Empty dispatch tag.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 1)]
	[NativeCppClass]
	internal struct false_type
	{
	}

	/// <summary>
	/// Empty converting allocator.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 1)]
	[NativeCppClass]
	internal struct ConvertingAllocator
	{
	}

	/// <summary>
	/// Empty string allocator.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 1)]
	[NativeCppClass]
	internal struct StringAllocator
	{
	}

	/// <summary>
	/// Empty character allocator.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 1)]
	[NativeCppClass]
	internal struct CharAllocator
	{
	}

	/// <summary>
	/// Empty container-proxy allocator.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 1)]
	[NativeCppClass]
	internal struct ContainerProxyAllocator
	{
	}

	/// <summary>
	/// Empty WMVInfo allocator.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 1)]
	[NativeCppClass]
	internal struct WmvInfoAllocator
	{
	}

	/// <summary>
	/// Empty WMVInfo pointer allocator.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 1)]
	[NativeCppClass]
	internal struct WmvInfoPtrAllocator
	{
	}

	/// <summary>
	/// Empty FileInfo allocator.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 1)]
	[NativeCppClass]
	internal struct FileInfoAllocator
	{
	}

	/// <summary>
	/// Empty rebound WMVInfo pointer allocator.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 1)]
	[NativeCppClass]
	internal struct WmvInfoPtrReboundAllocator
	{
	}

	/// <summary>
	/// Empty rebound FileInfo allocator.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 1)]
	[NativeCppClass]
	internal struct FileInfoReboundAllocator
	{
	}

	/// <summary>
	/// Empty rebound WMVInfo allocator.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 1)]
	[NativeCppClass]
	internal struct WmvInfoReboundAllocator
	{
	}

	/// <summary>
	/// Empty EvralixAttr_ allocator.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 1)]
	[NativeCppClass]
	internal struct EvralixAttrAllocator
	{
	}

	/// <summary>
	/// Empty rebound EvralixAttr_ allocator.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 1)]
	[NativeCppClass]
	internal struct EvralixAttrReboundAllocator
	{
	}

	/// <summary>
	/// Input stream; used only by address.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 112)]
	[NativeCppClass]
	internal struct basic_istream
	{
		private long m_data;

		/// <summary>
		/// Stream sentry: its base (the stream address) and the ok flag.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Size = 16)]
		[NativeCppClass]
		internal struct sentry
		{
			private long m_data;
		}

		/// <summary>
		/// Sentry base: the stream address.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Size = 8)]
		[NativeCppClass]
		internal struct _Sentry_base
		{
			private long m_data;
		}
	}
}

namespace EvralixVFile
{
	/// <summary>
	/// Video file record: 24 bytes, the stride and allocation size the glue uses.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	[NativeCppClass]
	internal struct WMVInfo
	{
		private long m_data;
	}

	/// <summary>
	/// Base of the video file records; used only by address.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	internal struct VFInfoBASE
	{
		private long m_data;
	}

	/// <summary>
	/// File attribute record: 16 bytes, the allocation size the glue uses.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 16)]
	[NativeCppClass]
	internal struct EvralixAttr_
	{
		private long m_data;
	}
}

namespace EvralixVideoUtil
{
	/// <summary>
	/// Video file entry: 40 bytes, the iterator step and allocation size the glue uses.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 40)]
	[NativeCppClass]
	internal struct FileInfo
	{
		private long m_data;
	}
}

namespace ATL
{
	/// <summary>
	/// Time span: one 64-bit count, copied as a whole.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	internal struct CFileTimeSpan
	{
		private long m_data;
	}
}

/// <summary>
/// Diagnostic dump context; used only by address.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct CDumpContext
{
	private long m_data;
}

/// <summary>
/// Metadata toolkit version: major, minor, micro, debug flag, build, flags and message address.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct XMP_VersionInfo
{
	private long m_data;
}

/// <summary>
/// Two 32-bit halves of a file time.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct _FILETIME
{
	private long m_data;
}

/// <summary>
/// Length, descriptor address and inherit flag.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct _SECURITY_ATTRIBUTES
{
	private long m_data;
}
