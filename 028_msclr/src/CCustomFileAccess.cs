using System;
using System.IO;
using Garrezo.WaveformFile;

internal class CCustomFileAccess : ICustomFileAccess, IDisposable
{
	private const uint GENERIC_READ = 0x80000000u;
	private const uint GENERIC_WRITE = 0x40000000u;
	private const uint FILE_SHARE_READ = 0x1u;
	private const uint FILE_SHARE_WRITE = 0x2u;
	private const uint FILE_SHARE_DELETE = 0x4u;

	public CCustomFileAccess()
	{
	}

	/// 
	/// Translate FileStream's FileAccess value to the corresponding uint representation
	/// 
	private uint GetFileAccess(FileAccess fileAccess)
	{
		// Any value not listed maps to read access. This is also the starting default.
		uint desiredAccess = GENERIC_READ;
		switch (fileAccess)
		{
		case FileAccess.Read:
			desiredAccess = GENERIC_READ;
			break;
		case FileAccess.Write:
			desiredAccess = GENERIC_WRITE;
			break;
		case FileAccess.ReadWrite:
			desiredAccess = GENERIC_READ | GENERIC_WRITE;
			break;
		}
		return desiredAccess;
	}

	/// 
	/// Translate FileStream's FileShare value to corresponding uint representation
	/// 
	private uint GetFileShare(FileShare fileShare)
	{
		// Any share value not listed, including None and combined flags, maps to read sharing.
		// Example: FileShare.Read|FileShare.Delete gives 0x1.
		uint shareMode = FILE_SHARE_READ;
		switch (fileShare)
		{
		case FileShare.Read:
			shareMode = FILE_SHARE_READ;
			break;
		case FileShare.Write:
			shareMode = FILE_SHARE_WRITE;
			break;
		case FileShare.ReadWrite:
			shareMode = FILE_SHARE_READ | FILE_SHARE_WRITE;
			break;
		// Delete maps only to the delete bit, without read or write sharing.
		case FileShare.Delete:
			shareMode = FILE_SHARE_DELETE;
			break;
		}
		return shareMode;
	}

	protected virtual void Dispose(bool disposing)
	{
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
}
