using System;

namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration {
    /// <summary>
    /// Packs a version as major in the upper 16 bits, minor in the next 8 and build in the low 8,
    /// so 2.11.2 becomes 0x00020B02 = 133890.
    /// </summary>
    public static class MatrixVersion {
        /// <summary>
        /// Turn the string "2.11.2" into the uint matrix version.  
        /// Major version is stored in the upper 16bits as that is the max allowed 64000, currently at 8, byte for minor version, byte for build number.
        /// </summary>
        /// <param name="versionString"></param>
        /// <returns></returns>
        public static uint ConvertVersionStringToMatrixVersion(string versionString) {
            // Needs at least three dot-separated parts and extra parts are ignored. A major above
            // 65535 or a minor or build above 255 throws OverflowException.
            string[] vers = versionString.Split('.');
            uint ret = (((uint)ushort.Parse(vers[0])) << 16) +
                       (((uint)byte.Parse(vers[1])) << 8) +
                       byte.Parse(vers[2]);
            return ret;
        }

        /// <summary>
        /// The reverse of the packing above, so 133890 gives "2.11.2".
        /// </summary>
        public static string ConvertMatrixVersionToVersionString(uint matrixVersion) {
            ushort major = (ushort)((matrixVersion & 0xFFFF0000) >> 16);
            byte minor = (byte)((matrixVersion & 0x0000FF00) >> 8);
            byte build = (byte)(matrixVersion & 0x000000FF);
            return String.Format("{0}.{1}.{2}", major, minor, build);
        }
    }
}
