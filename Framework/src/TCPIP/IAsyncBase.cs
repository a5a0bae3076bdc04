using EVRALIX.Common;

namespace EVRALIX.ZALSAVIO.Common.Framework.TCPIP
{
    /// <summary>
    /// Frames a TCP byte stream into messages: check for a whole message first, then extract it,
    /// then deliver it.
    /// </summary>
    public interface IAsyncBase
    {
        /// <summary>
        /// Determine if data is a buffered enough to return a meaningful message to the calling class.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        bool IsBufferWholeMessage(byte[] data, int length);

        /// <summary>
        /// Return a full message.
        /// </summary>
        /// <param name="accumulator"></param>
        ByteVector ExtractMessage(ByteVector accumulator);

        /// <summary>
        /// Event sink to receive messages.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="context"></param>
        /// <param name="data"></param>
        void OnMessageIn(uint connectionId, object context, ByteVector data);

        /// <summary>
        /// Event sink notification.
        /// </summary>
        /// <param name="connectionId"></param>
        void ConnectionClosed(uint connectionId);
    }
}
