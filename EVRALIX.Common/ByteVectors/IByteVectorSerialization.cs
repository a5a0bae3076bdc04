namespace EVRALIX.Common
{
    /// <summary>
    /// An object that reads and writes itself to a ByteVector. ByteVector.PeekObject without a
    /// target and the nested fields of serialized objects go through these methods.
    /// </summary>
    public interface IByteVectorSerialization
    {
        void ToObject(ByteVector bv, ref int startIndex);

        int ToByteVector(ByteVector bv);
    }
}
