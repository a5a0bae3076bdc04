using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.Configuration;
using EVRALIX.ZALSAVIO.Common.Framework.Interfaces;

namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration
{
    /// <summary>
    /// Callback  to handle response messages.
    /// </summary>
    /// <param name="ngRspMsg"></param>
    /// <param name="state">Transformer specific state.</param>
    public delegate void MxResponseCallback(MxResponseMessage ngRspMsg, object state);
}
