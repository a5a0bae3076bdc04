using System;
using System.IO;

namespace EVRALIX.Common.Circ
{
    internal sealed class CircWriter : ICircWriter
    {
        private readonly BinaryWriter _writer;

        public CircWriter(Stream stream)
        {
            _writer = new BinaryWriter(stream);
        }

        public void Write(uint value) { _writer.Write(value); }

        public void Write(int value) { _writer.Write(value); }

        public void Write(DateTime value) { _writer.Write(value.ToBinary()); }

        public void Write(byte[] buffer, int length, uint offset)
        {
            _writer.Write(length);
            _writer.Write(buffer, (int)offset, length);
        }

        public void Write(string value)
        {
            _writer.Write(value ?? string.Empty);
        }

        public void Flush() { _writer.Flush(); }
    }

    internal sealed class CircReader : ICircReader
    {
        private readonly BinaryReader _reader;

        public CircReader(Stream stream)
        {
            _reader = new BinaryReader(stream);
        }

        public uint ReadUInt32() { return _reader.ReadUInt32(); }

        public int ReadInt32() { return _reader.ReadInt32(); }

        public DateTime ReadDateTime() { return DateTime.FromBinary(_reader.ReadInt64()); }

        public byte[] ReadBytes()
        {
            int length = _reader.ReadInt32();
            return _reader.ReadBytes(length);
        }

        public string ReadString() { return _reader.ReadString(); }
    }
}
