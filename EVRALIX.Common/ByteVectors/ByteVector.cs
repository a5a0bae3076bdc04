using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;

namespace EVRALIX.Common
{
    /// <summary>
    /// Growable byte buffer with a cursor: the binary codec of the MxMessage protocol.
    /// Values are little-endian and packed. Objects are written as their instance fields in
    /// declaration order, base class first; [XmlIgnore] fields are skipped; strings and arrays
    /// marked [MarshalAs(ByValArray/ByValTStr, SizeConst = N)] take exactly N elements, zero
    /// padded. Other strings are zero terminated; other arrays take as many elements as the array
    /// holds (when reading: as many as the target array already holds).
    /// </summary>
    public class ByteVector : PoolableObject<ByteVector>
    {
        private const int MinCapacity = 64;

        private static readonly Encoding TextEncoding = Encoding.UTF8;

        private byte[] _buffer = new byte[MinCapacity];
        private int _length;
        private int _cursor;

        public ByteVector()
        {
        }

        public static ByteVector Factory(byte[] data)
        {
            ByteVector bv = Factory();
            if (data != null)
            {
                bv.Append(data, 0, data.Length);
            }
            bv.Cursor = 0;
            return bv;
        }

        public static ByteVector Factory(ByteVector data)
        {
            ByteVector bv = Factory();
            if (data != null)
            {
                bv.Append(data._buffer, 0, data._length);
                bv.Cursor = data.Cursor;
            }
            return bv;
        }

        /// <summary>
        /// Builds a vector from the text ToHexString gives; white space and '-' between the
        /// digit pairs are ignored.
        /// </summary>
        public static ByteVector FactoryParseHex(string hex)
        {
            ByteVector bv = Factory();
            if (string.IsNullOrEmpty(hex))
            {
                return bv;
            }
            string digits = new string(hex.Where(Uri.IsHexDigit).ToArray());
            if (digits.Length % 2 != 0)
            {
                throw new FormatException("Odd number of hex digits");
            }
            bv.EnsureCapacity(digits.Length / 2);
            for (int i = 0; i < digits.Length; i += 2)
            {
                bv._buffer[bv._length++] = byte.Parse(digits.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            bv.Cursor = 0;
            return bv;
        }

        protected override void ResetPoolable()
        {
            _length = 0;
            _cursor = 0;
        }

        #region Properties

        public int Cursor
        {
            get { return _cursor; }
            set
            {
                if (value < 0 || value > _length)
                {
                    throw new ArgumentOutOfRangeException("value", value, "Cursor beyond the vector (Length=" + _length + ")");
                }
                _cursor = value;
            }
        }

        public int Length
        {
            get { return _length; }
        }

        /// <summary>
        /// The underlying buffer; only its first Length bytes are valid.
        /// </summary>
        public byte[] Buffer
        {
            get { return _buffer; }
        }

        public byte this[int index]
        {
            get
            {
                CheckRange(index, 1);
                return _buffer[index];
            }
            set
            {
                CheckRange(index, 1);
                _buffer[index] = value;
            }
        }

        #endregion

        #region Buffer management

        private void EnsureCapacity(int extra)
        {
            int needed = _length + extra;
            if (needed > _buffer.Length)
            {
                int size = Math.Max(needed, Math.Max(MinCapacity, _buffer.Length * 2));
                Array.Resize(ref _buffer, size);
            }
        }

        private void CheckRange(int pos, int count)
        {
            if (pos < 0 || count < 0 || pos + count > _length)
            {
                throw new ArgumentOutOfRangeException("pos", pos, string.Format("Reading {0} bytes at {1} beyond the vector (Length={2})", count, pos, _length));
            }
        }

        /// <summary>
        /// Writes raw bytes at the cursor, overwriting and extending as needed; the cursor moves
        /// past them.
        /// </summary>
        private void WriteRaw(byte[] data, int offset, int count)
        {
            int end = _cursor + count;
            if (end > _length)
            {
                EnsureCapacity(end - _length);
                _length = end;
            }
            System.Buffer.BlockCopy(data, offset, _buffer, _cursor, count);
            _cursor = end;
        }

        private byte[] ReadRaw(int count)
        {
            CheckRange(_cursor, count);
            byte[] result = new byte[count];
            System.Buffer.BlockCopy(_buffer, _cursor, result, 0, count);
            _cursor += count;
            return result;
        }

        public ByteVector Clear()
        {
            _length = 0;
            _cursor = 0;
            return this;
        }

        public ByteVector Append(byte[] data, int offset, int count)
        {
            _cursor = _length;
            WriteRaw(data, offset, count);
            return this;
        }

        /// <summary>
        /// Serializes the value at the end of the vector.
        /// </summary>
        public ByteVector Append(object value)
        {
            _cursor = _length;
            return Replace(value);
        }

        /// <summary>
        /// Serializes the value at the cursor, overwriting what is there; the cursor moves past it.
        /// </summary>
        public ByteVector Replace(object value)
        {
            WriteValue(value == null ? typeof(object) : value.GetType(), value, null);
            return this;
        }

        /// <summary>
        /// Serializes the value at pos; the cursor is left after the value.
        /// </summary>
        public ByteVector Replace(object value, int pos)
        {
            Cursor = pos;
            return Replace(value);
        }

        /// <summary>
        /// Writes count bytes of data at pos; the cursor is left after them.
        /// </summary>
        public ByteVector ReplaceBytes(IEnumerable<byte> data, int pos, int count)
        {
            byte[] bytes = data.Take(count).ToArray();
            Cursor = pos;
            WriteRaw(bytes, 0, bytes.Length);
            return this;
        }

        /// <summary>
        /// Serializes the value and inserts its bytes at pos; the cursor is left after them.
        /// </summary>
        public ByteVector Insert(object value, int pos)
        {
            CheckRange(pos, 0);
            ByteVector tmp = Factory();
            tmp.Replace(value);
            EnsureCapacity(tmp._length);
            System.Buffer.BlockCopy(_buffer, pos, _buffer, pos + tmp._length, _length - pos);
            System.Buffer.BlockCopy(tmp._buffer, 0, _buffer, pos, tmp._length);
            _length += tmp._length;
            _cursor = pos + tmp._length;
            Recycle(ref tmp);
            return this;
        }

        /// <summary>
        /// Removes count bytes at pos; the cursor keeps its place in the remaining bytes.
        /// </summary>
        public ByteVector Remove(int pos, int count)
        {
            CheckRange(pos, count);
            System.Buffer.BlockCopy(_buffer, pos + count, _buffer, pos, _length - pos - count);
            _length -= count;
            if (_cursor > pos)
            {
                _cursor = Math.Max(pos, _cursor - count);
            }
            return this;
        }

        /// <summary>
        /// Cuts count bytes at pos out of this vector and returns them as a new vector.
        /// </summary>
        public ByteVector Subtract(int pos, int count)
        {
            CheckRange(pos, count);
            ByteVector result = Factory();
            result.Append(_buffer, pos, count);
            result.Cursor = 0;
            Remove(pos, count);
            return result;
        }

        #endregion

        #region Peek

        public byte PeekByte(int pos)
        {
            CheckRange(pos, 1);
            return _buffer[pos];
        }

        public short PeekInt16(int pos)
        {
            CheckRange(pos, 2);
            return BitConverter.ToInt16(_buffer, pos);
        }

        public ushort PeekUInt16(int pos)
        {
            CheckRange(pos, 2);
            return BitConverter.ToUInt16(_buffer, pos);
        }

        public int PeekInt32(int pos)
        {
            CheckRange(pos, 4);
            return BitConverter.ToInt32(_buffer, pos);
        }

        public uint PeekUInt32(int pos)
        {
            CheckRange(pos, 4);
            return BitConverter.ToUInt32(_buffer, pos);
        }

        public ulong PeekUInt64(int pos)
        {
            CheckRange(pos, 8);
            return BitConverter.ToUInt64(_buffer, pos);
        }

        public float PeekFloat(int pos)
        {
            CheckRange(pos, 4);
            return BitConverter.ToSingle(_buffer, pos);
        }

        /// <summary>
        /// A copy of all the bytes.
        /// </summary>
        public byte[] PeekBytes()
        {
            return PeekBytes(0, _length);
        }

        public byte[] PeekBytes(int pos, int count)
        {
            CheckRange(pos, count);
            byte[] result = new byte[count];
            System.Buffer.BlockCopy(_buffer, pos, result, 0, count);
            return result;
        }

        /// <summary>
        /// Decodes an object of the type at pos; the cursor is left after it. An object that
        /// decodes itself (IByteVectorSerialization) is asked to.
        /// </summary>
        public object PeekObject(int pos, Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }
            Cursor = pos;
            if (!type.IsArray && typeof(IByteVectorSerialization).IsAssignableFrom(type))
            {
                var obj = (IByteVectorSerialization)CreateInstance(type);
                int start = pos;
                obj.ToObject(this, ref start);
                return obj;
            }
            return ReadValue(type, null, null);
        }

        /// <summary>
        /// Decodes into target (an object, or an array whose length gives the element count) from
        /// pos by its fields; the cursor is left after it.
        /// </summary>
        public object PeekObject(int pos, Type type, object target)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }
            Cursor = pos;
            if (target == null)
            {
                return ReadValue(type, null, null);
            }
            if (type.IsArray)
            {
                return ReadArray(type.GetElementType(), (Array)target, ((Array)target).Length);
            }
            ReadFields(type, target);
            return target;
        }

        #endregion

        #region Read (at the cursor; each returns the cursor after the value)

        public int Read(ref byte value) { value = ReadRaw(1)[0]; return _cursor; }

        public int Read(ref sbyte value) { value = unchecked((sbyte)ReadRaw(1)[0]); return _cursor; }

        public int Read(ref bool value) { value = ReadRaw(1)[0] != 0; return _cursor; }

        public int Read(ref short value) { value = BitConverter.ToInt16(ReadRaw(2), 0); return _cursor; }

        public int Read(ref ushort value) { value = BitConverter.ToUInt16(ReadRaw(2), 0); return _cursor; }

        public int Read(ref int value) { value = BitConverter.ToInt32(ReadRaw(4), 0); return _cursor; }

        public int Read(ref uint value) { value = BitConverter.ToUInt32(ReadRaw(4), 0); return _cursor; }

        public int Read(ref long value) { value = BitConverter.ToInt64(ReadRaw(8), 0); return _cursor; }

        public int Read(ref ulong value) { value = BitConverter.ToUInt64(ReadRaw(8), 0); return _cursor; }

        public int Read(ref float value) { value = BitConverter.ToSingle(ReadRaw(4), 0); return _cursor; }

        public int Read(ref double value) { value = BitConverter.ToDouble(ReadRaw(8), 0); return _cursor; }

        /// <summary>
        /// Reads a zero-terminated string.
        /// </summary>
        public int Read(ref string value)
        {
            value = ReadString(-1);
            return _cursor;
        }

        /// <summary>
        /// Reads a fixed-width string field of size bytes (zero padded).
        /// </summary>
        public int Read(ref string value, int size)
        {
            value = ReadString(size);
            return _cursor;
        }

        /// <summary>
        /// Fills the array: as many elements as it holds.
        /// </summary>
        public int Read<T>(ref T[] values)
        {
            if (values == null)
            {
                values = new T[0];
            }
            ReadArray(typeof(T), values, values.Length);
            return _cursor;
        }

        /// <summary>
        /// Reads a struct, enum or object by its fields.
        /// </summary>
        public int Read<T>(ref T value)
        {
            value = (T)ReadValue(typeof(T), value, null);
            return _cursor;
        }

        #endregion

        #region Enumerate

        public IEnumerable<short> EnumerateInt16(int offset, int count)
        {
            CheckRange(offset, count * 2);
            for (int i = 0; i < count; i++)
            {
                yield return BitConverter.ToInt16(_buffer, offset + i * 2);
            }
        }

        public IEnumerable<float> EnumerateFloats(int offset, int count)
        {
            CheckRange(offset, count * 4);
            for (int i = 0; i < count; i++)
            {
                yield return BitConverter.ToSingle(_buffer, offset + i * 4);
            }
        }

        public IEnumerable<byte> EnumerateBytes(int offset, int count)
        {
            CheckRange(offset, count);
            for (int i = 0; i < count; i++)
            {
                yield return _buffer[offset + i];
            }
        }

        #endregion

        #region Hex

        public string ToHexString()
        {
            return ToHexString(0, _length);
        }

        public string ToHexString(int start, int count)
        {
            if (start < 0)
            {
                start = 0;
            }
            if (start + count > _length)
            {
                count = Math.Max(0, _length - start);
            }
            var sb = new StringBuilder(count * 2);
            for (int i = start; i < start + count; i++)
            {
                sb.Append(_buffer[i].ToString("X2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        public override string ToString()
        {
            return ToHexString();
        }

        #endregion

        #region Field layout

        private static readonly Dictionary<Type, FieldInfo[]> LayoutCache = new Dictionary<Type, FieldInfo[]>();

        /// <summary>
        /// Instance fields in declaration order, base class first, [XmlIgnore] left out.
        /// </summary>
        private static FieldInfo[] SerializedFields(Type type)
        {
            lock (LayoutCache)
            {
                FieldInfo[] fields;
                if (LayoutCache.TryGetValue(type, out fields))
                {
                    return fields;
                }
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                {
                    chain.Insert(0, t);
                }
                fields = chain
                    .SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .OrderBy(f => f.MetadataToken))
                    .Where(f => (IsMarshalledString(f) || !f.IsDefined(typeof(XmlIgnoreAttribute), false)) && !f.IsNotSerialized
                                && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                    .ToArray();
                LayoutCache[type] = fields;
                return fields;
            }
        }

        /// <summary>
        /// A string field with a marshalling descriptor: Mono aborts when reflection reads the
        /// attributes of one declared ByValArray, so its attributes are not read.
        /// </summary>
        private static bool IsMarshalledString(FieldInfo field)
        {
            return field.FieldType == typeof(string) && (field.Attributes & FieldAttributes.HasFieldMarshal) != 0;
        }

        private static readonly Dictionary<FieldInfo, int> SizeConstCache = new Dictionary<FieldInfo, int>();

        /// <summary>
        /// N of [MarshalAs(ByValArray/ByValTStr, SizeConst = N)], else -1.
        /// </summary>
        private static int SizeConstOf(FieldInfo field)
        {
            if (field == null || (field.Attributes & FieldAttributes.HasFieldMarshal) == 0)
            {
                return -1;
            }
            lock (SizeConstCache)
            {
                int size;
                if (!SizeConstCache.TryGetValue(field, out size))
                {
                    size = FieldMarshalReader.SizeConstOf(field);
                    SizeConstCache[field] = size;
                }
                return size;
            }
        }

        private static object CreateInstance(Type type)
        {
            if (type.IsValueType)
            {
                return Activator.CreateInstance(type);
            }
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                return Activator.CreateInstance(type, true);
            }
            return System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
        }

        #endregion

        #region Writing values

        private void WriteBytes(byte[] bytes)
        {
            WriteRaw(bytes, 0, bytes.Length);
        }

        private void WriteValue(Type type, object value, FieldInfo field)
        {
            if (type.IsEnum)
            {
                type = Enum.GetUnderlyingType(type);
                value = value == null ? Activator.CreateInstance(type) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: WriteBytes(new[] { (byte)((bool)value ? 1 : 0) }); return;
                case TypeCode.Byte: WriteBytes(new[] { (byte)value }); return;
                case TypeCode.SByte: WriteBytes(new[] { unchecked((byte)(sbyte)value) }); return;
                case TypeCode.Char: WriteBytes(new[] { unchecked((byte)(char)value) }); return;
                case TypeCode.Int16: WriteBytes(BitConverter.GetBytes((short)value)); return;
                case TypeCode.UInt16: WriteBytes(BitConverter.GetBytes((ushort)value)); return;
                case TypeCode.Int32: WriteBytes(BitConverter.GetBytes((int)value)); return;
                case TypeCode.UInt32: WriteBytes(BitConverter.GetBytes((uint)value)); return;
                case TypeCode.Int64: WriteBytes(BitConverter.GetBytes((long)value)); return;
                case TypeCode.UInt64: WriteBytes(BitConverter.GetBytes((ulong)value)); return;
                case TypeCode.Single: WriteBytes(BitConverter.GetBytes((float)value)); return;
                case TypeCode.Double: WriteBytes(BitConverter.GetBytes((double)value)); return;
                case TypeCode.DateTime: WriteBytes(BitConverter.GetBytes(((DateTime)value).ToBinary())); return;
                case TypeCode.String: WriteString((string)value, SizeConstOf(field)); return;
            }

            if (type == typeof(Guid))
            {
                WriteBytes(((Guid)value).ToByteArray());
                return;
            }
            if (typeof(ByteVector).IsAssignableFrom(type))
            {
                var other = (ByteVector)value;
                if (other != null)
                {
                    WriteRaw(other._buffer, 0, other._length);
                }
                return;
            }
            if (type.IsArray)
            {
                WriteArray(type.GetElementType(), (Array)value, SizeConstOf(field));
                return;
            }
            if (value == null)
            {
                if (type == typeof(object) || type.IsInterface || type.IsAbstract)
                {
                    return;
                }
                value = CreateInstance(type);
            }
            if (field != null && value is IByteVectorSerialization)
            {
                ((IByteVectorSerialization)value).ToByteVector(this);
                return;
            }
            Type actual = value.GetType();
            foreach (FieldInfo f in SerializedFields(actual))
            {
                WriteValue(f.FieldType, f.GetValue(value), f);
            }
        }

        private void WriteString(string value, int size)
        {
            byte[] text = TextEncoding.GetBytes(value ?? string.Empty);
            if (size < 0)
            {
                WriteBytes(text);
                WriteBytes(new byte[1]);
                return;
            }
            // Fixed width: room for size-1 bytes of text and the terminating zero.
            byte[] fixedField = new byte[size];
            System.Buffer.BlockCopy(text, 0, fixedField, 0, Math.Min(text.Length, Math.Max(0, size - 1)));
            WriteBytes(fixedField);
        }

        private void WriteArray(Type elementType, Array values, int size)
        {
            int available = values == null ? 0 : values.Length;
            int count = size < 0 ? available : size;
            if (elementType == typeof(byte))
            {
                byte[] bytes = new byte[count];
                if (values != null)
                {
                    System.Buffer.BlockCopy(values, 0, bytes, 0, Math.Min(count, available));
                }
                WriteBytes(bytes);
                return;
            }
            for (int i = 0; i < count; i++)
            {
                object element = i < available ? values.GetValue(i) : null;
                if (element == null && elementType.IsValueType)
                {
                    element = Activator.CreateInstance(elementType);
                }
                WriteValue(element == null ? elementType : element.GetType(), element, null);
            }
        }

        #endregion

        #region Reading values

        private object ReadValue(Type type, object existing, FieldInfo field)
        {
            if (type.IsEnum)
            {
                return Enum.ToObject(type, ReadValue(Enum.GetUnderlyingType(type), null, null));
            }

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return ReadRaw(1)[0] != 0;
                case TypeCode.Byte: return ReadRaw(1)[0];
                case TypeCode.SByte: return unchecked((sbyte)ReadRaw(1)[0]);
                case TypeCode.Char: return (char)ReadRaw(1)[0];
                case TypeCode.Int16: return BitConverter.ToInt16(ReadRaw(2), 0);
                case TypeCode.UInt16: return BitConverter.ToUInt16(ReadRaw(2), 0);
                case TypeCode.Int32: return BitConverter.ToInt32(ReadRaw(4), 0);
                case TypeCode.UInt32: return BitConverter.ToUInt32(ReadRaw(4), 0);
                case TypeCode.Int64: return BitConverter.ToInt64(ReadRaw(8), 0);
                case TypeCode.UInt64: return BitConverter.ToUInt64(ReadRaw(8), 0);
                case TypeCode.Single: return BitConverter.ToSingle(ReadRaw(4), 0);
                case TypeCode.Double: return BitConverter.ToDouble(ReadRaw(8), 0);
                case TypeCode.DateTime: return DateTime.FromBinary(BitConverter.ToInt64(ReadRaw(8), 0));
                case TypeCode.String: return ReadString(SizeConstOf(field));
            }

            if (type == typeof(Guid))
            {
                return new Guid(ReadRaw(16));
            }
            if (typeof(ByteVector).IsAssignableFrom(type))
            {
                // A nested vector takes the rest of the bytes.
                ByteVector rest = Factory(ReadRaw(_length - _cursor));
                return rest;
            }
            if (type.IsArray)
            {
                int size = SizeConstOf(field);
                Array array = existing as Array;
                int count = size >= 0 ? size : (array == null ? 0 : array.Length);
                if (array == null || array.Length != count)
                {
                    array = Array.CreateInstance(type.GetElementType(), count);
                }
                return ReadArray(type.GetElementType(), array, count);
            }
            if (type == typeof(object) || type.IsInterface || type.IsAbstract)
            {
                if (existing == null)
                {
                    return null;
                }
                type = existing.GetType();
            }

            object target = existing ?? CreateInstance(type);
            if (field != null && target is IByteVectorSerialization && !type.IsValueType)
            {
                int start = _cursor;
                ((IByteVectorSerialization)target).ToObject(this, ref start);
                _cursor = start;
                return target;
            }
            ReadFields(target.GetType(), target);
            return target;
        }

        private void ReadFields(Type type, object target)
        {
            foreach (FieldInfo f in SerializedFields(type))
            {
                f.SetValue(target, ReadValue(f.FieldType, f.GetValue(target), f));
            }
        }

        private Array ReadArray(Type elementType, Array array, int count)
        {
            if (elementType == typeof(byte))
            {
                System.Buffer.BlockCopy(ReadRaw(count), 0, array, 0, count);
                return array;
            }
            for (int i = 0; i < count; i++)
            {
                array.SetValue(ReadValue(elementType, array.GetValue(i), null), i);
            }
            return array;
        }

        private string ReadString(int size)
        {
            if (size >= 0)
            {
                byte[] field = ReadRaw(size);
                int end = Array.IndexOf(field, (byte)0);
                return TextEncoding.GetString(field, 0, end < 0 ? size : end);
            }
            int zero = Array.IndexOf(_buffer, (byte)0, _cursor, _length - _cursor);
            int count = (zero < 0 ? _length : zero) - _cursor;
            string text = TextEncoding.GetString(_buffer, _cursor, count);
            _cursor += count;
            if (zero >= 0)
            {
                _cursor++;
            }
            return text;
        }

        #endregion
    }
}
