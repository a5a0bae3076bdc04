using System;

namespace EVRALIX.Common.Circ
{
    /// <summary>
    /// Reads back, in order, what an ICircWriter wrote for one queued object.
    /// </summary>
    public interface ICircReader
    {
        UInt32 ReadUInt32();
        DateTime ReadDateTime();
        /// <summary>The next block of bytes written by ICircWriter.Write(byte[], int, uint).</summary>
        Byte[] ReadBytes();
    }

    /// <summary>
    /// Writes the parts of one object into a circular message queue.
    /// </summary>
    public interface ICircWriter
    {
        void Write(UInt32 value);
        void Write(DateTime value);
        /// <summary>Writes length bytes of buffer starting at offset, as one block.</summary>
        void Write(Byte[] buffer, Int32 length, UInt32 offset);
    }

    /// <summary>
    /// An object that a circular message queue can store (Deflate) and rebuild (Inflate); the id tells the queue
    /// which kind of object a stored entry is.
    /// </summary>
    public interface ICircDeflateInflate
    {
        Int32 DeflateInflateObjectId { get; }
        void Inflate(ICircReader reader);
        void Deflate(ICircWriter writer);
    }

    /// <summary>
    /// The transport a service host is asked to open (see ServiceHostBase.Open).
    /// </summary>
    public enum IpcBindingScheme
    {
        NET_TCP,
        NET_PIPE,
        NET_MSMQ
    }
}
