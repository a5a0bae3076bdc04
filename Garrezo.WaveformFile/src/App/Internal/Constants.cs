namespace App.Internal
{
    /// <summary>
    /// Byte sizes of the fixed-width values the writer records after each tag's length field.
    /// </summary>
    internal static class Constants
    {
        public const int SIZE_OF_INT16 = sizeof(short);
        public const int SIZE_OF_INT32 = sizeof(int);
        public const int SIZE_OF_INT64 = sizeof(long);
        public const int SIZE_OF_FLOAT = sizeof(float);
    }
}
