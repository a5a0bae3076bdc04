using System.IO;

namespace App.Internal
{
    /// <summary>
    /// Reader of this assembly's encoded embedded resources. The resources and their coding are not
    /// part of this build and are not decoded here: every read gives the neutral empty result.
    /// </summary>
    internal static class EmbeddedResourceReader
    {
        public static byte[] ReadBytes(long offset, Stream stream)
        {
            return new byte[0];
        }
    }
}
