/*
 * Stores a SignalType in a binary stream as a single byte, using SignalType's explicit byte
 * conversions in both directions. The nullable form writes a boolean flag first and adds the byte
 * only when a value is present.
 */
using System.IO;

namespace Garrezo.Objects
{
    public static class SignalTypeExtensions
    {
        public static SignalType ReadSignalType(this BinaryReader reader)
        {
            // A byte that matches no known type throws InvalidCastException.
            return (SignalType)reader.ReadByte();
        }
        public static void Write(this BinaryWriter writer, SignalType signalType)
        {
            writer.Write((byte)signalType);
        }

        public static SignalType? ReadNullableSignalType(this BinaryReader reader)
        {
            // The flag must be read before the byte, in the same order WriteNullable writes them.
            // When the flag is false, no byte follows in the stream.
            return reader.ReadBoolean() ? new SignalType?((SignalType)reader.ReadByte()) : null;
        }

        public static void WriteNullable(this BinaryWriter writer, SignalType? signalType)
        {
            writer.Write(signalType.HasValue);
            if (signalType.HasValue)
            {
                writer.Write((byte)signalType.Value);
            }
        }
    }
}
