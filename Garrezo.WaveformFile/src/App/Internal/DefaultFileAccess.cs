/*
 * Implements ICustomFileAccess directly on the local file system, with each method returning a
 * FileStream from System.IO.
 */
#region Using directives

using System.IO;
using Garrezo.WaveformFile;

#endregion

namespace App.Internal
	{
	class DefaultFileAccess: ICustomFileAccess
		{
		#region ICustomFileAccess Members

		public Stream CustomCreateFile(string path)
			{
			return File.Create(path);
			}

		public Stream CustomCreateFile(string path, FileAccess fileAccess, FileShare fileShare)
			{
			// FileMode.Create truncates an existing file at path or creates a new one, like
			// File.Create above, but also sets the access and sharing modes.
			return new FileStream(path, FileMode.Create, fileAccess, fileShare );
			}

		public Stream CustomOpenFile(string path, FileAccess access)
			{
			return File.Open(path, FileMode.Open, access);
			}

		public Stream CustomOpenFile(string path, FileAccess fileAccess, FileShare fileShare)
			{
			return File.Open(path, FileMode.Open, fileAccess, fileShare );
			}

		#endregion
		}
	}
