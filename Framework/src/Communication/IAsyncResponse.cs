using System;
using System.Linq;
using EVRALIX.Common;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
    public interface IAsyncResponse : IAsyncResult
    {
        /// <summary>
        /// Integer status of the completed send; compare against the enum codes used by the sender.
        /// </summary>
        int ErrorCode { get; }
        MxMessage ResponseMessage { get; }
        ByteVector ResponseMessageData { get; }
    }

    /// <summary>
    /// Implemented by objects waiting for a specific response; matched by ResponseId.
    /// </summary>
    public interface IAsyncResponseMonitor 
    {
        /// <summary>
        /// Returns ResponseId of the object.
        /// </summary>
        uint ResponseId { get; } 

        /// <summary>
        /// Method to receive messageIn from.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="data"></param>
        /// <returns>returns true if we consumed the message.</returns>
        bool MessageIn(MxMessage message, ByteVector data); 
    }
}
