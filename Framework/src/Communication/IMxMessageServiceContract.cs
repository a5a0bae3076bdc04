/*
 * WCF contract with one Send operation that takes a connection id, a timestamp and raw message
 * bytes.
 */
using System;
using System.ServiceModel;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
    [ServiceContract]
    public interface IMxMessageServiceContract
    {
        [OperationContract]
        MxMessageDataContract Send(uint connectionId, DateTime timestamp, byte[] message);
    }
}
