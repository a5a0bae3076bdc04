using System;
using System.Linq;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.Common;

namespace EVRALIX.ZALSAVIO.Common.Framework.Interfaces
{
    /// <summary>
    /// Transform describes an interface to an entity that translates between an MxMessage and the wire-level protocol
    /// (e.g., InternalTransformer, raw TCP/IP, SOAP/HTTP etc.)
    /// </summary>
    public interface ITransformer
    {
        /// <summary>
        /// Returns true if the transformer is shut down.
        /// </summary>
        bool IsShutdown { get; }

        /// <summary>
        /// Supply our controller and have us return a matrixMessageSetList of the MxMessages we implement.
        /// </summary>
        /// <param name="transformController"></param>
        /// <param name="matrixMessageSetList"></param>
        void Init(ITransformController transformController,
                 out MatrixMessageSetList matrixMessageSetList);

        /// <summary>
        /// Called by TransformController to show the main Transform window.
        /// </summary>
        /// <param name="sender"></param>
        void Show(object sender);

        /// <summary>
        /// The description is shown in the UI; showAtStartup opens the window immediately.
        /// </summary>
        void StartTransformer(string uiDescription, bool showAtStartup);

        /// <summary>
        /// Afterwards IsShutdown should report true.
        /// </summary>
        void StopTransformer();

        /// <summary>
        /// Text shown to the user for this transformer.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Inform an object that a new MxMessage, with data (if present), has landed.
        /// </summary>
        /// <param name="context">the implementation-specific context from the device the message was received from. Generally a string, opaque at the MxMessage level. 
        /// Example: "10.0.0.38" for a NetInterface. </param>
        /// <param name="message"> the MxMessage.</param>
        /// <param name="data">the associated data, which is a NOOSS-specific encoding of the actual device command. If the MxMessage has only one way of carrying the data, then this parameter can be null.</param>
        void IncomingMessage(DateTime timestamp, object context, MxMessage message, ByteVector data);

        /// <summary>
        /// Inform an object that one of its messages got sent or broadcast.
        /// </summary>
        /// <param name="message"> the MxMessage sent.</param>
        /// <param name="data">the associated data, which is a product-specific encoding of the actual device command. If the MxMessage has only one way of carrying the data, then this parameter can be null.</param>
        void OutgoingMessageEcho(DateTime timestamp, MxMessage message, ByteVector data);
    }
}
