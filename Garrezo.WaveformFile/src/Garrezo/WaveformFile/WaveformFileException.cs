using System;

namespace Garrezo.WaveformFile
{
    /// <summary>
    /// Exception that is thrown right before an actual exception would be thrown in native code.
    /// i.e. writing to a file that is write protected.
    /// </summary>
    [Serializable]
    public class WaveformFileException : Exception
    {
        public WaveformFileException() { }
        public WaveformFileException(string message) : base(message) { }
        public WaveformFileException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// This constructor lets the Serializable exception be rebuilt when it is deserialized, for
        /// example across an application domain boundary.
        /// </summary>
        protected WaveformFileException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }
}
