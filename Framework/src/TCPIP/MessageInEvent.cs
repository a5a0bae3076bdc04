/*
 * Delegate for an incoming message: connection id, context and raw bytes.
 */
using EVRALIX.Common;

namespace EVRALIX.ZALSAVIO.Common.Framework.TCPIP
{
    public delegate void MessageInEvent(uint connectionId, object context, ByteVector data);
}
