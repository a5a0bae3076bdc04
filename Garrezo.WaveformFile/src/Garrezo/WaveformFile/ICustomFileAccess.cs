using System.IO;

namespace Garrezo.WaveformFile
{
    /// <summary>
    /// Defines custom file access interfaces.
    /// </summary>
    public interface ICustomFileAccess
    {
        /// <summary>
        /// Creates the file.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        Stream CustomCreateFile(string path);
        /// <summary>
        /// Creates the file.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="fileAccess">The file access.</param>
        /// <param name="fileShare">The file share.</param>
        /// <returns></returns>
        Stream CustomCreateFile(string path, FileAccess fileAccess, FileShare fileShare);
        /// <summary>
        /// Opens the file.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="access">The access.</param>
        /// <returns></returns>
        Stream CustomOpenFile(string path, FileAccess access);
        /// <summary>
        /// Opens the file.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="fileAccess">The file access.</param>
        /// <param name="fileShare">The file share.</param>
        /// <returns></returns>
        Stream CustomOpenFile(string path, FileAccess fileAccess, FileShare fileShare);
    }
}
