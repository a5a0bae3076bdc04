using System;
using System.IO;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor
{
    /// <summary>
    /// Make it easy to write dump files.
    /// </summary>
    public class DebugDump
    {
        #region Private Data Members
        /// <summary>
        /// A null value means no file is open, and in that state every Dump call is a no-op.
        /// </summary>
        private StreamWriter fOut; // The file to dump to.
        #endregion

        #region Constructor

        /// <summary>
        /// Create the DebugDump object.
        /// Call Open to start.
        /// </summary>
        public DebugDump()
        {
            fOut = null;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Open the dump file.
        /// </summary>
        /// <param name="filename">Name of the file.</param>
        public void Open(String filename)
        {
            // Opening again without Close replaces the writer without closing the previous one.
            fOut = new StreamWriter(filename);
        }
        /// <summary>
        /// Close the dump file.
        /// </summary>
        public void Close()
        {
            if (fOut != null)
            {
                fOut.Close();
            }
            // Close can be called more than once, or before Open.
            fOut = null;
        }

        /// <summary>
        /// Implement Dump functions.
        /// </summary>
        /// <param name="item">Item to dump.</param>
        public void Dump(uint item)
        {
            if (fOut != null)
            {
                // When the high bit is set, the low 16 bits are treated as a run length. For
                // example, 0x80000003 is written as "80000003(NaN (3 NaNs in a row))) ".
                if ((item & 0x80000000) != 0)
                {
                    uint countOfNaNs = item & 0x0000FFFF;
                    fOut.WriteLine("{0}(NaN ({1} NaNs in a row))) ", item.ToString("X8"), countOfNaNs);
                }
                else
                {
                    fOut.WriteLine(item);
                }
            }
        }

        public void Dump(float item)
        {
            if (fOut != null)
            {
                if (Single.IsNaN(item))
                {
                    fOut.WriteLine("NaN");
                }
                else
                {
                    // Non-NaN values are written in the "E" exponential format.
                    fOut.WriteLine(item.ToString("E"));
                }
            }
        }

        public void Dump(float item1, float item2)
        {
            if (fOut != null)
            {
                if (Single.IsNaN(item2))
                {
                    // item1 is already a string at this point, so the D5 specifier has no effect
                    // on it.
                    fOut.WriteLine("{0:D5} NaN", item1.ToString("E"));
                }
                else
                {
                    fOut.WriteLine("{0:D5} {1}", item1.ToString("E"), item2.ToString("E"));
                }
            }
        }

        #endregion
    }
}
