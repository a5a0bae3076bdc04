/*
 * Opens and creates files through the Win32 CreateFile call and wraps the returned handle in a
 * FileStream. Each public overload picks a creation disposition (create-always or open-existing)
 * and, where not given, fixed access and share values, then calls OpenStream. OpenStream turns the
 * .NET FileAccess and FileShare enums into Win32 flag bits before the call. A failed open surfaces
 * as an IOException carrying the HRESULT of the last Win32 error. Dispose releases nothing; the
 * caller owns each returned stream.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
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
		// A value not matched below keeps read access as the default.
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
			// Combined access ORs both bits, e.g. 0x80000000 | 0x40000000 = 0xC0000000.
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
		case FileShare.Delete:
			shareMode = FILE_SHARE_DELETE;
			break;
		}
		return shareMode;
	}

	private const uint CREATE_ALWAYS = 2u;
	private const uint OPEN_EXISTING = 3u;
	private const uint FILE_ATTRIBUTE_NORMAL = 0x80u;

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

	/// 
	/// Opens the file through CreateFile with the translated access and share values
	/// 
	private Stream OpenStream(string path, FileAccess fileAccess, FileShare fileShare, uint creationDisposition)
	{
		SafeFileHandle handle = CreateFile(path, GetFileAccess(fileAccess), GetFileShare(fileShare), IntPtr.Zero, creationDisposition, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
		// CreateFile reports failure with an invalid handle rather than by throwing;
		// SetLastError=true on the import lets the error code be read right after.
		if (handle.IsInvalid)
		{
			throw new IOException("Cannot open " + path, Marshal.GetHRForLastWin32Error());
		}
		// The FileStream takes over the SafeFileHandle, so closing the stream closes the file.
		return new FileStream(handle, fileAccess);
	}

	public Stream CustomCreateFile(string path)
	{
		// Create-always truncates an existing file or makes a new one.
		return OpenStream(path, FileAccess.ReadWrite, FileShare.None, CREATE_ALWAYS);
	}

	public Stream CustomCreateFile(string path, FileAccess fileAccess, FileShare fileShare)
	{
		return OpenStream(path, fileAccess, fileShare, CREATE_ALWAYS);
	}

	public Stream CustomOpenFile(string path, FileAccess access)
	{
		return OpenStream(path, access, FileShare.None, OPEN_EXISTING);
	}

	public Stream CustomOpenFile(string path, FileAccess fileAccess, FileShare fileShare)
	{
		return OpenStream(path, fileAccess, fileShare, OPEN_EXISTING);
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
