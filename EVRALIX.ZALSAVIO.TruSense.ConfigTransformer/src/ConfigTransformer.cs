using System.Windows;
using System.Collections.Generic;
using System;

using EVRALIX.Common.Circ;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.Configuration;
using EVRALIX.ZALSAVIO.Common.Framework.Interfaces;
using EVRALIX.ZALSAVIO.TruSense.ProductDef;
using EVRALIX.ZALSAVIO.TruSense.ConfigPropertyEditorWpf.View;

namespace EVRALIX.ZALSAVIO.TruSense.ConfigTransformer
{
    /// <summary>
    /// This class is a service contract that lets you send us Config messages.
    /// </summary>
    public class MxMessageConfigServiceContract : MxMessageServiceContract
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public MxMessageConfigServiceContract()
            : base()
        {
        }

        /// <summary>
        /// Allows this class to access us.
        /// </summary>
        private static ITransformSender Sender;

        /// <summary>
        /// Sets the transform transformSender.
        /// </summary>
        /// <param name="transformSender"></param>
        public static void SetTransformSender(ITransformSender transformSender)
        {
            // The contract is created by the service host rather than by this plug-in, so the
            // sender is kept in a static field; one value is shared by every contract instance and
            // the last call wins.
            Sender = transformSender;
        }

        /// <summary>
        /// Implements our base class.
        /// </summary>
        public override ITransformSender TransformSender
        {
            get
            {
                // This stays null until SetTransformSender runs.
                return Sender;
            }
        }

    }

    /// <summary>
    /// Transforms Config Plugin.
    /// </summary>
    public class ConfigTransformer : ConfigTransformerBase<MxMessageConfigServiceContract>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ConfigTransformer()
            : base()
        {
            this.MyMessageSet = MxMessageSets.Cfg;
            this.Name = GetType().Name;
            this.Description = this.Name;
        }

        /// <summary>
        /// Creates the diagnostic queue and sets up the valid matrix models.
        /// </summary>
        protected override void SuperInit()
        {
            // Create up the message queue that we will use to send diagnostic messages.
            if (IncomingDiagnosticQueue == null)
            {
                string queueName = String.Format(DacssConstants.IncomingDiagnosticNameFormatter, TruSenseConstants.ConfigTransformerName);
                // The queue takes the incoming queue's capacity, so it must be created after
                // IncomingQueue exists.
                IncomingDiagnosticQueue = CircMessageQueue.FactoryGlobalWithLocalFallback(queueName, IncomingQueue.CircCapacity, null, CircResizeModes.Resize);
            }

            // Set up the valid matrix models.
            ValidMatrixModels.Clear();
            // The list is cleared first so that a repeated SuperInit does not add duplicate
            // models.
            ValidMatrixModels.AddRange(ProductDefinitionResource.Resource.GetClcModels());
        }

        /// <summary>
        /// Disposes the message queue holding the incoming diagnostic messages.
        /// </summary>
        protected override void DiagnosticDispose()
        {
            if (IncomingDiagnosticQueue != null)
            {
                IncomingDiagnosticQueue.Dispose();
                // Setting the field to null lets SuperInit create a new queue, and a second
                // dispose does nothing.
                IncomingDiagnosticQueue = null;
            }
        }

        /// <summary>
        /// Sends Diagnostic log messages.
        /// </summary>
        /// <param name="msg"></param>
        protected override void DiagnosticEnqueue(MxMessage msg)
        {
            // This relies on SuperInit having created the queue; after DiagnosticDispose the field
            // is null.
            IncomingDiagnosticQueue.Enqueue(msg);
        }

        /// <summary>
        /// Opens up the incoming WCF service.
        /// </summary>
        protected override void OpenServiceHost()
        {
            // Assign our static sender now.
            MxMessageConfigServiceContract.SetTransformSender(this);
            // The service name is built from this.Name, so each transformer class gets its own
            // endpoint.
            string serviceName = String.Format(DacssConstants.ServiceNameFormatter, this.Name);
            this.ServiceHost.Open(IpcBindingScheme.NET_MSMQ, TruSenseConstants.ConfigServicePort, serviceName, 1);
        }

        /// <summary>
        /// Shows the configuration property editor.
        /// </summary>
        /// <param name="sender"></param>
        public override void Show(object sender)
        {
            // Any sender that is not an ITransformController is passed on to TransformerShow; only
            // a controller sender opens the property editor here.
            if (!(sender is ITransformController))
            {
                this.TransformController.TransformerShow();
            }
            else
            {
                ConfigBag bag = null;
                // The bag starts as null and is passed by ref, so the editor call receives no
                // existing configuration.
                WpfConfigPropertyEditor.Edit(ref bag, false);
            }
        }
    }
}
