/*
 * Base for a transformer that links a message service host to a transform controller. Init stores
 * the controller, creates the incoming queue if none exists and runs the subclass hook.
 * StartTransformer then launches the worker thread and opens the host, and StopTransformer
 * disposes the queue, the diagnostics and the host. Send answers some general commands locally and
 * forwards all other commands to the controller. IncomingMessage filters events by message set,
 * device model and UPnP context, and queues them only while diagnostics are enabled. Enable and
 * disable events toggle diagnostics and are never queued themselves.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.Common.Framework.Interfaces;
using EVRALIX.Common.Logging;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.Common.Circ;
using System.Text;
using EVRALIX.ZALSAVIO.Common.Framework.UPnP;
using System.IO;

namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration
{
    /// <summary>
    /// T is used only to type the service host. The base constructor receives a handler that logs
    /// an unhandled worker exception as fatal.
    /// </summary>
    public abstract class ConfigTransformerBase<T> : ThreadableWait, ITransformer, ITransformSender where T : MxMessageServiceContract
    {
        #region fields
        private MxMessageSets myMessageSet;
        private ITransformController transformController;
        /// <summary>
        /// The list is readonly and has no setter, so subclasses fill it in place. When it is
        /// empty, IncomingMessage drops every discovery event.
        /// </summary>
        private readonly List<uint> validMatrixModels = new List<uint>();
        private CircMessageQueue incomingQueue;
        private CircMessageQueue incomingDiagnosticQueue;
        /// <summary>
        /// Diagnostics start off and change only through events in IncomingMessage. While off,
        /// nothing reaches IncomingQueue, and a device scan sends nothing to either queue.
        /// </summary>
        private bool enableDiagnostic;
        private string description;
        private string name;
        /// <summary>
        /// The host is created at field initialisation so the constructor can subscribe to its
        /// WriteLog. StopTransformer disposes the host and sets it to null.
        /// </summary>
        private MxMessageServiceHost<T> serviceHost = new MxMessageServiceHost<T>();
        #endregion fields

        protected ConfigTransformerBase() : base((sender, args) => SystemLogger.Instance.LogFatal("{0}", args.Exception))
        {
            ServiceHost.WriteLog += ThreadWorkerServiceHostWriteLog;
        }

        #region properties
        protected MxMessageSets MyMessageSet
        {
            get { return myMessageSet; }
            set { myMessageSet = value; }
        }

        protected ITransformController TransformController 
        {
            get { return transformController; }
            set { transformController = value; }
        }

        protected CircMessageQueue IncomingQueue 
        {
            get { return incomingQueue; }
            set { incomingQueue = value; }
        }

        protected CircMessageQueue IncomingDiagnosticQueue
        {
            get { return incomingDiagnosticQueue; }
            set { incomingDiagnosticQueue = value; }
        }

        public string Description
        {
            get { return description; }
            protected set { description = value; }
        }
        protected string Name
        {
            get { return name; }
            set { name = value; }
        }
        protected List<uint> ValidMatrixModels 
        {
            get { return validMatrixModels; }
        }
        protected MxMessageServiceHost<T> ServiceHost
        {
            get { return serviceHost; }
            set { serviceHost = value; }
        }
        #endregion properties

        private static void ThreadWorkerServiceHostWriteLog(string message)
        {
            SystemLogger.Instance.LogTrace("WCFServiceHost:{0}", message);
        }


        #region abstract methods
        /// <summary>
        /// Runs after TransformController and IncomingQueue are set, so an override can use both.
        /// </summary>
        protected abstract void SuperInit(); // called by method Init
        protected abstract void DiagnosticDispose();
        protected abstract void DiagnosticEnqueue(MxMessage msg);
        protected abstract void OpenServiceHost();
        public abstract void Show(object sender);
        #endregion abstract methods

        //This method allows the IConfigurationManager access to transform controller
        public void Init(ITransformController transformController, out MatrixMessageSetList matrixMessageSetList)
        {
            this.TransformController = transformController;
            // The queue name is built from Name, so a subclass must set Name before Init. A queue
            // the subclass assigned earlier is kept.
            if (IncomingQueue == null)
            {
                IncomingQueue = CircMessageQueue.FactoryGlobalWithLocalFallback(String.Format(DacssConstants.IncomingNameFormatter, Name),
                        10485760u);
            }
            this.SuperInit();
            // No message set list is ever produced here.
            matrixMessageSetList = null;
        }

        public void StartTransformer(string uiDescription, bool showAtStartup)
        {
            SystemLogger.Instance.LogInfo("{0} starting build - {1}", Name,  GetSemanticVersion()); 
            this.Description = uiDescription;
            // The thread is launched before the service host opens. Both need Init to have run
            // first, because Show and Send use TransformController.
            this.LaunchThread(Name, ApartmentState.MTA);

            this.OpenServiceHost();
            if (showAtStartup)
            {
                Show(TransformController);
            }
        }

        public void StopTransformer()
        {
            SystemLogger.Instance.LogInfo("{0} stopping build - {1}", Name, GetSemanticVersion());
            // Each resource is disposed and then set to null, so a repeated stop skips it.
            // DiagnosticDispose runs every time.
            if (IncomingQueue != null)
            {
                IncomingQueue.Dispose();
                IncomingQueue = null;
            }
            DiagnosticDispose();
            if (ServiceHost != null)
            {
                ServiceHost.Dispose();
                ServiceHost = null;
            }
            // Because ThreadWorker version requires another call to Start in order to restart
            // the thread, we'll need a variation utilising ThreadableWait.
            this.Done = true;
        }

        private static string GetSemanticVersion()
        {
            return string.Format("{0} v{1}", ClassAssemblyInformation.Product(), ClassAssemblyInformation.Version());
        }


        protected override void Work(Threadable.WorkContextInfo workContextInfo)
        {
        }

        public override string ToString()
        {
            return this.Description;
        }

        #region ITransformSender Members
        public void TransformerIncomingBroadcast(MxMessage mxMsg)
        {
            this.TransformController.TransformerIncomingBroadcast(mxMsg);
        }

        public void RescanUpnp()
        {
            TransformController.RescanUpnp();
        }

        public MxMessage DequeueIncomingDeviceMessage() { return null; }

        public IList<DeviceDescription> UpnpList(IEnumerable<uint> models = null)
        {
            return TransformController.UpnpList(models);
        }
        #endregion ITransformSender Members

        #region ITransformer Members
        /// <summary>
        /// The response is preset to a plain response with the command's Cmd and Seq. Paths that do
        /// not replace it (codes 1, 3 and 4, and unknown codes) return it with error 0.
        /// </summary>
        public int Send(MxMessage message, out MxMessage responseMessage)
        {
            int theErrorCode = 0;
            responseMessage = MxMessage.FactoryResponseOf(message.Header.Cmd, message.Header.Seq);
            try
            {
                if (message is DacssCmdGeneralMessage)
                {
                    switch (((DacssCmdGeneralMessage)message).UserCode)
                    {
                        case 1:  // device scan
                            // One discovery event is built per device. When a device fails, for
                            // example because Convert.ToUInt32 gets a non-numeric model or serial,
                            // it is logged with its XML and the loop moves on.
                            foreach (var device in this.UpnpList())
                            {
                                try
                                {
                                    var evtDeviceDiscovery = new DacssEvtGeneralMessage
                                    {
                                        MessageSet = (uint)MyMessageSet,
                                        MessageCode = 15210,  //DevicesDiscovered
                                        MatrixModel = Convert.ToUInt32(device.ModelNumber),
                                        MatrixSerial = Convert.ToUInt32(device.SerialNumber),
                                        Key = device.ToString(),
                                        Message = device.SaveToXmlString(),
                                        Description = device.ToString()
                                    };
                                    //Add to our internal queue for ourselves
                                    if (enableDiagnostic)
                                    {
                                        // The model filter applies only to IncomingQueue; the
                                        // diagnostic queue receives every device.
                                        if (ValidMatrixModels.Contains(evtDeviceDiscovery.MatrixModel))
                                            IncomingQueue.Enqueue(evtDeviceDiscovery);
                                        //Add to our diagnostic queue
                                        DiagnosticEnqueue(evtDeviceDiscovery);
                                    }
                                }
                                catch (Exception e)
                                {
                                    SystemLogger.Instance.LogError(
                                        string.Format(@"Error attempting process a device.  Data:{0}",
                                            device.SaveToXmlString()));
                                    SystemLogger.Instance.LogError(e);
                                }

                            }
                            // A rescan is requested only after the current list has been reported.
                            TransformController.RescanUpnp();
                            break;
                        case 2:  // device response request
                            using (var responseMessageBytes = new MemoryStream())
                            {
                                foreach (DeviceDescription device in this.UpnpList(ValidMatrixModels))
                                {
                                    // A separator byte goes between entries, so none comes before
                                    // the first.
                                    if (responseMessageBytes.Length > 0)
                                        responseMessageBytes.WriteByte(12);
                                    device.Save(responseMessageBytes);
                                }

                                // A fresh response is built so its MessageSet and ASCII-decoded
                                // Message can be set. Its ErrorCode becomes the return value.
                                var theMessage = (DacssRspGeneralMessage)MxMessage.FactoryResponseOf(
                                    message.Header.Cmd, message.Header.Seq);
                                theMessage.MessageSet = ((DacssCmdGeneralMessage)message).MessageSet;
                                theMessage.Message = Encoding.ASCII.GetString(responseMessageBytes.ToArray());
                                responseMessage = theMessage;
                                theErrorCode = theMessage.ErrorCode;
                            }
                            break;
                        case 3:  // show
                            Show(this);
                            break;
                        case 4:  // internal message
                            {
                                //Convert hexstring to MxMessage
                                var hexStringContainingMxMessage = ByteVector.FactoryParseHex(((DacssCmdGeneralMessage)message).Message);
                                var mxMsg = MxMessage.Factory(hexStringContainingMxMessage);
                                // The parsed vector is recycled once MxMessage.Factory has used
                                // it, and the message is then broadcast to the controller.
                                ByteVector.Recycle(ref hexStringContainingMxMessage);
                                this.TransformerIncomingBroadcast(mxMsg);
                            }
                            break;
                        case 6:
                            // The controller's error code and response replace the defaults.
                            theErrorCode = this.TransformController.Send(message, out responseMessage);
                            if (theErrorCode != 0)
                            {
                                SystemLogger.Instance.LogError("DACSS: {0} general command error {1}", Name, theErrorCode);
                            }
                            break;
                        default: break;
                    }
                }
                else
                {
                    // log unrecognized commands 
                    if (SystemLogger.Instance.IsLoggingVerbose)
                    {
                        // Seq is saved and restored around serialization. The logged bytes carry
                        // the fixed value, while the message sent afterwards keeps its own
                        // sequence.
                        uint saveSeq = message.Header.Seq;
                        message.Header.Seq = 0xBBBBBBBB;
                        ByteVector hexValue = message.ToByteVector();
                        message.Header.Seq = saveSeq;
                        SystemLogger.Instance.LogVerbose("{0} tx:{1}", Name, hexValue.ToHexString());
                        ByteVector.Recycle(ref hexValue);
                    }
                    // forward outgoing commands to the DACSS Transform Controller 
                    theErrorCode = this.TransformController.Send(message, out responseMessage);
                    if (theErrorCode != 0)
                    {
                        // A non-zero error and a missing response are logged at different levels,
                        // and the code is returned either way.
                        SystemLogger.Instance.LogError("DACSS: {0} error {1} transmitting message {2}", Name, theErrorCode, message);
                    }
                    else if (responseMessage == null)
                    {
                        SystemLogger.Instance.LogWarning("DACSS: {0} no response from {1}", Name, message);
                    }

                }
            }
            catch (Exception e)
            {
                SystemLogger.Instance.LogError(e);
                // An exception in any branch yields this fixed code. responseMessage keeps
                // whatever value it held when the exception was thrown.
                theErrorCode = 15009;
            }
            return theErrorCode;
        }
        #endregion ITransformer Members

        /// <summary>
        /// Events from other message sets are dropped first. Discovery events are then checked
        /// against ValidMatrixModels, and messages with a UPnP device context against the message
        /// set mask.
        /// </summary>
        public void IncomingMessage(DateTime timestamp, object context, MxMessage mxMsg, ByteVector data)
        {
            // all incoming messages should be from the same message set
            if (!mxMsg.IsMessageSet(MyMessageSet))
            {
                return;
            }

            var incomingEventMessage = mxMsg as DacssEvtGeneralMessage;
            if (incomingEventMessage != null)
            {
                // some incoming messages we specifically filter
                switch (incomingEventMessage.MessageCode)
                {
                    case 15210:  // DevicesDiscovered
                    case 15211:  // DeviceDiscovered
                        // The diagnostic queue receives discovery events before the model filter
                        // is applied.
                        if (enableDiagnostic)
                        {
                            DiagnosticEnqueue(mxMsg);
                        }
                        if (!ValidMatrixModels.Contains(incomingEventMessage.MatrixModel))
                        {
                            return;
                        }
                        break;
                    case 15222:  // GUIDiagnosticDisable
                        enableDiagnostic = false;
                        // IncomingDiagnosticQueue is dereferenced with no null check, so a
                        // subclass must assign it before a disable event arrives.
                        IncomingDiagnosticQueue.Clear();
                        IncomingQueue.Clear();
                        return;
                    case 15223:  // GUIDiagnosticEnable
                        enableDiagnostic = true;
                        return;
                }
            }
            var incomingUpnpContext = context as DeviceDescription;
            if (incomingUpnpContext != null)
            {
                // this filter order upnp devices that are part of broader generic message set 
                var mxContextAsMessageCodes =
                    (MxMessageSets)incomingUpnpContext.MessageSetCode & (MyMessageSet | MxMessageSets.Generic);
                if (mxContextAsMessageCodes == MxMessageSets.None)
                {
                    return;
                }
            }
            //Ensure that the incoming queue reaches the diagnostic GUI
            if (enableDiagnostic)
            {
                // A message that passes every filter is still discarded while diagnostics are off.
                IncomingQueue.Enqueue(mxMsg);
            }
        }

        public void OutgoingMessageEcho(DateTime timestamp, MxMessage mxMsg, ByteVector data)
        {
        }
    }

}
