using System.Collections.Generic;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.UPnP;

namespace EVRALIX.ZALSAVIO.Common.Framework.Interfaces
{
    /// <summary>
    /// Provides what Transformers need to send data.
    /// </summary>
    public interface ITransformSender
    {
        /// <summary>
        /// Used by MxMessageFactory to fetch next device message. Clear incomingMessageQueue to it's flagDevMsgReady.
        /// </summary>
        MxMessage DequeueIncomingDeviceMessage();

        /// <summary>
        /// Synchronous; the return value is a status code and responseMessage receives the reply.
        /// </summary>
        int Send(MxMessage message, out MxMessage responseMessage);

        /// <summary>
        /// Broadcast messages.
        /// </summary>
        /// <param name="mxMsg"></param>
        void TransformerIncomingBroadcast(MxMessage mxMsg);

        /// <summary>
        /// Rescan network for devices.
        /// </summary>
        void RescanUpnp();

        /// <summary>
        /// Copy list of devices.
        /// </summary>
        /// <param name="models">null for all</param>
        /// <returns></returns>
        IList<DeviceDescription> UpnpList(IEnumerable<uint> models = null);
    }
}
