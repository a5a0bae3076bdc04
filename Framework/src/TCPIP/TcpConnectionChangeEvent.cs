/*
 * Delegate reporting a connection change with connection id, request id and context.
 */
namespace EVRALIX.ZALSAVIO.Common.Framework.TCPIP
{
    public delegate void TcpConnectionChangeEvent(uint connectionId, uint requestId, object context);
}
