/*
 * Connects a modal diagnostic viewer to a transformer through a message-service client and a
 * circular message queue. Init must run first, because it builds the client and queue from the
 * transformer name, and every send depends on that client. LaunchUi shows the viewer and starts a
 * timer that keeps draining the queue into it until the window closes, and closing the window
 * disposes the proxy. Send serializes an MxMessage, passes it through a short-lived proxy and
 * rebuilds the reply. RescanUpnp, UpnpList and TransformerIncomingBroadcast are thin command
 * wrappers around Send.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using EVRALIX.Common;
using EVRALIX.Common.Circ;
using EVRALIX.Common.Logging;

using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.Interfaces;
using EVRALIX.ZALSAVIO.Common.Framework.UPnP;

using Timer = System.Threading.Timer;

namespace EVRALIX.ZALSAVIO.Common.DiagnosticTransformer
{
    public class DiagnosticProxy : ITransformSender, IDisposable
    {
        #region Protected/Private Members

        /// <summary>
        /// Stays null until Init runs and is set back to null on Dispose, so
        /// DequeueIncomingDeviceMessage returns null outside that window.
        /// </summary>
        private CircMessageQueue mCircMsgQ = null;

        private MxMessageServiceClient mCommunicationsClient;
        private Timer mMessageTimer;

        private DiagnosticViewer mDiagViewer;

        #endregion

        #region Public Events
        /// <summary>
        /// Forwards the viewer's app-log text to subscribers, and is only raised when a handler is
        /// attached.
        /// </summary>
        public event StringDelegate SendDacssAppLogMessage;
        #endregion

        #region Public Methods

        public void Init(string ipAddress, int portNumber, string transformerName)
        {
            var max2DacssServiceName = string.Format(DacssConstants.ServiceNameFormatter, transformerName);
            mCommunicationsClient = new MxMessageServiceClient(ipAddress, portNumber, max2DacssServiceName);
            mCommunicationsClient.WriteLog += SystemLogger.Instance.LogTrace;

            var max2DacssQueueName = string.Format(DacssConstants.IncomingDiagnosticNameFormatter, transformerName);
            // The queue is created globally or locally, and items are rebuilt as MxMessage objects
            // by object id.
            mCircMsgQ = CircMessageQueue.FactoryGlobalWithLocalFallback(max2DacssQueueName,
                        MxMessage.FactoryByObjectId);
        }

        public void LaunchUi(MxMessageSets messageSet)
        {
            try
            {
                mDiagViewer = new DiagnosticViewer(messageSet);
                // Closing the viewer disposes this whole proxy, which stops the timer and releases
                // the queue and viewer.
                mDiagViewer.FormClosed += delegate(object sender, FormClosedEventArgs e) { Dispose(); };
                mDiagViewer.RescanUpnp += () => RescanUpnp();
                mDiagViewer.SendAppLogMessageToDacss += delegate(string message)
                                                        { if (SendDacssAppLogMessage != null) SendDacssAppLogMessage(message); };

                var timerDelegate = new TimerCallback(sender =>
                {
                    try
                    {
                        MxMessage incomingMessage;
                        do
                        {
                            incomingMessage = DequeueIncomingDeviceMessage();
                            if (incomingMessage == null) break;
                            mDiagViewer.IncomingMessage(incomingMessage);
                        } while (incomingMessage != null);


                    }
                    catch (Exception ex)
                    {
                        SystemLogger.Instance.LogError(ex);
                    }
                });
                // The first tick comes after 1000 ms and then one every 250 ms; ticks run on
                // thread-pool threads, not the UI thread.
                mMessageTimer = new Timer(timerDelegate, null, 1000, 250);
            }
            catch (Exception ex)
            {
                SystemLogger.Instance.LogError(ex);
                throw;
            }
            // Blocks until the window closes, so LaunchUi returns only after the FormClosed
            // handler has already disposed the proxy.
            mDiagViewer.ShowDialog();
        }

        

        public MxMessage DequeueIncomingDeviceMessage()
        {
            if (mCircMsgQ == null) return null;
            var incomingMessage = mCircMsgQ.Dequeue() as MxMessage;
            // Returns null for an empty queue and also for a dequeued DacssSystemLog, which is
            // dropped; the polling loop ends its pass either way.
            return incomingMessage is DacssSystemLog ? null : incomingMessage;
        }


        public DacssRspGeneralMessage RescanUpnpGetRsp()
        {
            var mxMessage = new DacssCmdGeneralMessage(DacssCmdMessageOperations.MessageTarget.TransformerMessageTarget,
                (int)DacssCmdMessageOperations.RouterCommand.RescanUPnPNetwork, string.Empty);
            // The cast yields null if the reply is any other response type.
            var rsp = Send(mxMessage) as DacssRspGeneralMessage;
            return rsp;
        }


        public void RescanUpnp()
        {
            RescanUpnpGetRsp();
        }


        public void TransformerIncomingBroadcast(MxMessage mxMsg)
        {
            var byteVector = mxMsg.ToByteVector();
            // The original message is serialized and sent as a hex string inside a general command
            // aimed at the transformer.
            mxMsg = new DacssCmdGeneralMessage(DacssCmdMessageOperations.MessageTarget.TransformerMessageTarget,
                (int)DacssCmdMessageOperations.TransformerCommand.ReceiveDeviceMessage, byteVector.ToHexString());
            MxMessage mxRsp;
            var errorCode = Send(mxMsg, out mxRsp);
            // we do not need the response here but adding the code if needed down the road
        }

        /**
        * list of all devices that were found on the network by scan; it builds DeviceDescriptions
        * which will have Resource Paths to build urls for interaction
        * if no models are suppied {null} the list is a comprehensive list of what the router sees (devices, services, etc)
        */
        public IList<DeviceDescription> UpnpList(IEnumerable<uint> models = null)
        {
            var deviceList = new List<DeviceDescription>();
            var mxMessage = new DacssCmdGeneralMessage(
                DacssCmdMessageOperations.MessageTarget.RouterMessageTarget,
                (int)DacssCmdMessageOperations.RouterCommand.GetUpnpDeviceInfoXML, string.Empty);
            MxMessage mxRsp;
            var errorCode = Send(mxMessage, out mxRsp);
            var rsp = mxRsp as DacssRspGeneralMessage;
            // A zero error code counts as success; any other code, or an empty reply, gives an
            // empty list rather than null.
            if (errorCode == 0)
            {
                if (rsp != null)
                {
                    if(!String.IsNullOrWhiteSpace(rsp.Message))
                    {
                        // The reply holds several XML device descriptions separated by form feeds.
                        // For example, with models {7}, only entries whose model number parses to
                        // 7 are kept, while null models keeps every entry.
                        var list = rsp.Message.Split('\x0c').Select(DeviceDescription.LoadFromXmlString)
                                                            .Select(device => new { device, modelNo = device.ModelNumberAsUint() })
                                                            .Where(c => models == null || models.Any(m => m == c.modelNo))
                                                            .Select(c => c.device).ToList();
                        deviceList.AddRange(list);
                    }
                }
            }
            return deviceList;
        }
        /// <summary>
        /// Returns 15008 with a null response when Init has not run; otherwise it returns the
        /// ErrorCode of the decoded response.
        /// </summary>
        public int Send(MxMessage mxMsg, out MxMessage mxRsp)
        {
            if (mCommunicationsClient == null)
            {
                mxRsp = null;
                SystemLogger.Instance.LogError("Communication Client not initialized. Could not send message to router - {0}", mxMsg.GetType().Name);
                return 15008;
            }
            var byteVector = mxMsg.ToByteVector();

            // A new proxy is taken for each call and released right after the send, before the
            // reply is decoded.
            var proxy = mCommunicationsClient.ProxyFactory();
            var rspDataContract = proxy.Send(mxMsg.ConnectionId, DateTime.UtcNow, byteVector.PeekBytes());
            if (mCommunicationsClient != null)
            {
                mCommunicationsClient.ProxyDispose(ref proxy);
            }

            // Convert returned message type into a common MxMessage to hand back to caller.
            byteVector.Clear();
            byteVector.Append(rspDataContract.MessageData);
            mxRsp = MxMessage.Factory(byteVector);
            mxRsp.ConnectionId = rspDataContract.ConnectionId;
            mxRsp.Timestamp = rspDataContract.Timestamp;
            // Assumes the factory produced an MxResponseMessage; any other type makes this cast
            // throw.
            return ((MxResponseMessage)mxRsp).ErrorCode;
        }

        /// <summary>
        /// Convenience overload that drops the error code and returns only the response.
        /// </summary>
        public MxMessage Send(MxMessage mxMsg)
        {
            MxMessage mxRsp;
            var errorCode = Send(mxMsg, out mxRsp);
            return mxRsp;
        }
        #endregion

        #region Private Methods

        #endregion
        #region IDisposable
        protected virtual void Dispose(bool disposing)
        {
            // Nothing is released when called with false, since only managed objects are held.
            if (!disposing) return;

            #region Free Unmanaged Resources
            if (mCircMsgQ != null)
            {
                mCircMsgQ.Dispose();
                mCircMsgQ = null;
            }
            if (mMessageTimer != null)
            {
                // stop polling timer and dispose it
                mMessageTimer.Change(-1, -1);
                mMessageTimer.Dispose();
                mMessageTimer = null;
            }

            if (mDiagViewer != null)
            {
                mDiagViewer.Dispose();
            }
            #endregion

        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
