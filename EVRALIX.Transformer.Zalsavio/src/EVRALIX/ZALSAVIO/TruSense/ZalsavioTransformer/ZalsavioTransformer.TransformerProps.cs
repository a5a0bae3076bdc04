using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using AssemblyMetadata;
using EVRALIX.Common;
using EVRALIX.Common.SafeCollections;
using EVRALIX.Common.Logging;
using EVRALIX.Common.Zalsavio;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.Configuration;
using EVRALIX.ZALSAVIO.Common.Framework.Interfaces;
using EVRALIX.ZALSAVIO.Common.Framework.UPnP;
using EVRALIX.ZALSAVIO.TruSense.ConfigPropertyEditorWpf.View;
using EVRALIX.ZALSAVIO.TruSense.ProductDef;
using EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol;
using System.Linq;

namespace EVRALIX.ZALSAVIO.TruSense.ZalsavioTransformer
{
    partial class ZalsavioTransformer : ITransformer
    {
        /// <summary>
        /// Stores the controller, then takes hardware control, which installs the configuration
        /// through that controller.
        /// </summary>
        public void Init(ITransformController transformController, out MatrixMessageSetList matrixMessageSetList)
        {
            m_transformController = transformController;

            // Recover control of the Matrix hardware.
            RegainHwControl( true );

            // Populate the list of CLC models whose messages this transformer is interested in.
            m_clcModels.Clear();
            // Throws if the product definition resource has not loaded.
            m_clcModels.AddRange( ProductDefinitionResource.Resource.GetClcModels() );
            matrixMessageSetList = new MatrixMessageSetList( m_clcModels.Select( c => new MatrixMessageSet( c, MxMessageSets.ZalsavioSpecificMessages ) ) );
        }
      
        /// <summary>
        /// This function brings up the WPF configuration editor (ConfigPropertyEditor).
        /// If the operator applies new settings, the settings are validated and
        /// loaded into the devices.
        /// </summary>
        /// <param name="sender">Object calling this Show routine.  If it is not the
        /// TransformController, the TransformController is asked to show as well.</param>
        public void Show( object sender )
        {
            try
            {
                ConfigBag editedBag = null;
                // Starts from null, so the editor is not seeded with the current configuration.
                bool? dialogResult = WpfConfigPropertyEditor.Edit( ref editedBag, false );

                // This construct is declared in the SDK as a null-able bool, so
                // we have to check that it is not null, and then check to see
                // if it is either true (an OK) or false (a cancel).
                if ( dialogResult.HasValue )
                {
                    switch ( dialogResult.Value )
                    {
                    case true:
                        if ( editedBag != null )
                        {
                            // Returns true or throws, so the else branch is not reached.
                            if ( SetConfigBag( editedBag ) )
                            {
                                // Sucessfully applied new settings...so...
                                LoadConfig();
                            }
                            else
                            {
                                throw new DacssExceptionInvalidCondition(
                                    "New configuration settings were invalid", 
                                    editedBag.ErrorsAndWarningsListText() );
                            }
                        }
                        break;

                    case false:
                        // Don't overwrite the previous m_cfgBag loaded before
                        // the config editor was brought up.
                        break;
                    }
                }

                // When the controller itself calls, it is not asked to show again, which would
                // loop.
                if ( !( sender is ITransformController ) ) 
                {
                    m_transformController.TransformerShow();
                }
            }
            catch ( Exception err)
            {
                SystemLogger.Instance.LogError( ResourceStrings.Show_Exception, err );
                throw new DacssException( ResourceStrings.Show_Exception, err );
            }
        }

        /// <summary>
        /// This function starts the Transformer's processing thread and acquires
        /// hardware control. After this has been called, the Transformer will process
        /// incoming packets until Stop is called.
        /// </summary>
        /// <param name="uiDescription">name of this ZALSAVIO transformer.</param>
        /// <param name="showAtStartup">show this ZALSAVIO transformer at startup.</param>
        public void StartTransformer( string uiDescription, bool showAtStartup )
        {
            SystemLogger.Instance.LogInfo(ResourceStrings.DacssTrans_Start,
                                          GetDacssVersion());
            Description = uiDescription;

            // The processing thread must be running before hardware control is regained so queued
            // messages can be handled.
            LaunchThread( System.Threading.ApartmentState.MTA );
            // Does nothing more if control is already held, since setting the same value returns
            // early.
            RegainHwControl( false );
        }

        /// <summary>
        /// This function releases hardware control and stops the Transformer's
        /// processing thread.
        /// </summary>
        public void StopTransformer()
        {
            // Releasing first sends standby to implants while devices are still open.
            ReleaseHwControl();
            SystemLogger.Instance.LogInfo( ResourceStrings.DacssTransformer_Stop, GetDacssVersion() );

            // Marks the thread for shutdown; ThreadShuttingDown then closes any devices left.
            ThreadState = Threadable.ThreadStates.ReadyForShutdown;
            Done = true;
        }

        private static string GetDacssVersion()
        {
            return String.Format( ResourceStrings.DacssVersionMsg,
                                  ClassAssemblyInformation.Product(), 
                                  ClassAssemblyInformation.Version() );
        }

        protected override void ThreadShuttingDown()
        {
            CloseAllDevices();
            // Devices are closed before the base shuts the thread down.
            base.ThreadShuttingDown();
        }

        private static bool MxMessageIgnoreFilter( MxMessage msg )
        {
            if ( msg is DacssEvtGeneralMessage )
            {
                DacssEvtGeneralMessage evt = (DacssEvtGeneralMessage)msg;
                // An undefined event code throws out of IncomingMessage to the caller.
                if ( !Enum.IsDefined( typeof( DacssEvtGeneralMessageCode ), (DacssEvtGeneralMessageCode)evt.MessageCode ) )
                {
                    throw new DacssExceptionInvalidParameter
                            ( 
                                ResourceStrings.MxMessageIgnoreFilter_DacssEvt,
                                evt.MessageCode + " is not a valid DACSS Event Code!"
                            );
                }

                switch ( (DacssEvtGeneralMessageCode)evt.MessageCode )
                {
                    case DacssEvtGeneralMessageCode.RegainHwControl:
                    case DacssEvtGeneralMessageCode.ReleaseHwControl:
                    case DacssEvtGeneralMessageCode.DomErrInfoMatrixAddedToCommList:
                        // These control and list change events are dropped before queuing.
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// This function dumps an incoming message into the processing queue
        /// and figures out what to do with it later.
        /// This needs to run very quickly, please ensure that it does.
        /// </summary>
        /// <param name="timestamp">The time this message arrived.</param>
        /// <param name="context">User context; messages of a device without the minimum message set are ignored.</param>
        /// <param name="mxMsg">The payload message in object form.</param>
        /// <param name="data">(Ignored) the payload message in raw form.</param>
        public void IncomingMessage( DateTime timestamp, object context, MxMessage mxMsg, ByteVector data )
        {
            // If the device does not support the minimum message set, ignore this message.
            DeviceDescription deviceDesc = context as DeviceDescription;
            if ( deviceDesc != null )
            {
                // A device whose message set has neither of the two lowest bits is ignored; a
                // context that is not a DeviceDescription is not filtered here.
                if ( ( deviceDesc.MessageSetCode & 3u ) == 0 )
                    return;
            }

            // Throws if the message is null, because it is used without a check.
            if ( !mxMsg.IsMessageSet( MxMessageSets.ZalsavioSpecificMessages ) )
                return;

            if ( MxMessageIgnoreFilter( mxMsg ) ) return;

            // Only enqueues; all handling runs later on the processing thread.
            Enqueue( new Pair<MxMessage, DateTime>( mxMsg, timestamp ) );
        }

        public void OutgoingMessageEcho( DateTime timestamp, MxMessage message, ByteVector data ) { }
    }
}
