using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using EVRALIX.Common;
using EVRALIX.Common.SafeCollections;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.UPnP;

namespace EVRALIX.ZALSAVIO.Common.Framework.Interfaces
{
    /// <summary>
    /// Extends ITransformSender with connection tracking, async sends and transformer management.
    /// </summary>
    public interface ITransformController : ITransformSender
    {
        // Connection ID: Key is connectionId.
        SafeDictionary<uint, DeviceDescription> ConnectionIdDict { get; }

        /// <summary>
        /// Overloads: one carries raw data with the message, the other limits the broadcast to a
        /// given transformer type.
        /// </summary>
        void TransformerIncomingBroadcast(MxMessage mxMsg, ByteVector data);
        void TransformerIncomingBroadcast(Type transformerType, MxMessage mxMsg);

        /// <summary>
        /// A null MAC returns every interface; otherwise only the interfaces matching that address.
        /// </summary>
        IList<NetworkInterface> NicList(string macAddress = null);

        // Async commands: Matrix message (by thread).
        IAsyncResult BeginSend(MxMessage message, AsyncCallback callback = null, object state = null);
        /// <summary>
        /// Must get the IAsyncResult from BeginSend; returns the same integer status that Send
        /// returns.
        /// </summary>
        int EndSend(IAsyncResult ar);

        /// <summary>
        /// Show TransformController GUI
        /// </summary>
        /// 
        void TransformerShow();

        /// <summary>
        /// Remove given transformer from the list of transformers
        /// </summary>
        /// <param name="transformer"></param>
        void UnRegisterTransformer(ITransformer transformer);
    }
}
