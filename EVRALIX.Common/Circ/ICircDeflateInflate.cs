using System;

namespace EVRALIX.Common.Circ
{
    /// <summary>
    /// An object that can be stored in a CircMessageQueue: Deflate writes it, Inflate reads it
    /// back into an instance made for DeflateInflateObjectId.
    /// </summary>
    public interface ICircDeflateInflate
    {
        int DeflateInflateObjectId { get; }

        void Deflate(ICircWriter writer);

        void Inflate(ICircReader reader);
    }

    public interface ICircWriter
    {
        void Write(uint value);

        void Write(int value);

        void Write(DateTime value);

        /// <summary>
        /// Writes length bytes of buffer starting at offset.
        /// </summary>
        void Write(byte[] buffer, int length, uint offset);
    }

    public interface ICircReader
    {
        uint ReadUInt32();

        int ReadInt32();

        DateTime ReadDateTime();

        /// <summary>
        /// Reads a byte block written by ICircWriter.Write(byte[], int, uint).
        /// </summary>
        byte[] ReadBytes();
    }

    /// <summary>
    /// Makes the empty object to inflate for an object id.
    /// </summary>
    public delegate ICircDeflateInflate CircObjectFactory(int objectId);

    public enum CircResizeModes
    {
        /// <summary>
        /// The capacity stays; the oldest entries make room for new ones.
        /// </summary>
        Fixed = 0,

        /// <summary>
        /// The queue grows when an entry does not fit.
        /// </summary>
        Resize = 1
    }
}
