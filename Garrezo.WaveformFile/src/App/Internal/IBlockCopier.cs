using System;

namespace App.Internal
{
    /// <summary>
    /// Defines copying of a memory block.
    /// </summary>
    internal interface IBlockCopier
    {
        /// <summary>
        /// Copies a block.
        /// </summary>
        void CopyBlock(IntPtr source, int sourceOffset, IntPtr destination, int destinationOffset);
    }
}
