using System.IO;

namespace A
{
    /// <summary>
    /// Stands in for the hidden decoder of the embedded assembly resource that
    /// EmbeddedAssemblyLoader reads. Neither the resource nor its decoder is in the first commit:
    /// nothing is decoded, the loader gets no assembly bytes (null) as a neutral placeholder.
    /// </summary>
    internal static class cfd80ec12507037815eba549bd791c232
    {
        internal static byte[] c4ac6a9edd07d2b6d972de383aa658806(int key, Stream stream)
        {
            return null;
        }
    }
}
