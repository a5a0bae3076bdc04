/*
 * Records telemetry-assessment data from a CLC into a telemetry database, and does nothing when
 * that feature is switched off in configuration. Init subscribes to event message sets for every
 * CLC model, and StartTransformer opens the database and launches the queue's worker thread.
 * IncomingMessage runs on the caller's thread: it loads DSP configuration messages directly and
 * puts the accepted message types on the queue. ProcessItem later decodes each queued item on the
 * worker thread and writes sensor data, DSP statistics and selected general messages. The
 * in-assessment device list gates which status messages are stored.
 */
using AssemblyInfo;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using EVRALIX.Common;
using EVRALIX.Common.Logging;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.Interfaces;
using EVRALIX.ZALSAVIO.TruSense.ProductDef;
using static EVRALIX.ZALSAVIO.TruSense.ProductDef.ProductDefinitionResource;
using EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol;

namespace EVRALIX.ZALSAVIO.TruSense.AssessmentTransformer
{
    /// <summary>
    /// Queue items pair the arrival timestamp with the raw message bytes, so decoding happens on
    /// the worker thread rather than in IncomingMessage.
    /// </summary>
    public class AssessmentDataTransformer : ThreadableQueue<Pair<DateTime, ByteVector>>, ITransformer
    {
        #region Construction

        /// <summary>
        /// Leaves the controller null; Init must later supply a non-null one or it throws.
        /// </summary>
        public AssessmentDataTransformer () 
            : this (null) { }

        public AssessmentDataTransformer (ITransformController transformController) 
            : base (new ThreadExceptionEventHandler (ThreadExceptionHandler))
        {
            // Placeholder shown until StartTransformer replaces it with the UI description.
            Description = GetType().Name;

            _transformController = transformController;

            // Only forward Implant Sensor Data if this flag is true and telemetryAssessment is enabled
            // (Otherwise, AssessmentDataTransformer won't receive them anyway.)
            bool FilterFlag;
            // Both the configured enable value and its out flag must be true; if either is false,
            // every public entry point below returns early or does nothing.
            _enableTelemetryAssessment = DacssConfigurationManager.GetEnableTelemetryAssessment (out FilterFlag) && FilterFlag;
        }

        #endregion Construction
        #region Public properties

        /// <summary>
        /// Filled from the product definition by Init; each entry becomes one subscription.
        /// </summary>
        private readonly List<uint> _transparentModels = new List<uint>();
        /// <summary>
        /// Duplicates are possible because entry events are added without a check, and List.Remove
        /// drops only one occurrence. A device that entered twice therefore stays counted after one
        /// failure.
        /// </summary>
        private readonly List<uint> _devicesInAssessment = new List<uint> ();

        /// <summary>
        /// Produces "Product, Version" for the start and stop log lines.
        /// </summary>
        private static String PackageDescription()
        {
            return String.Format ("{0}, {1}",
                ClassAssemblyInformation.Product (), ClassAssemblyInformation.Version ());
        }

        public string Description { get; private set; }

        #endregion Public properties
        #region Public methods

        public override string ToString ()
        {
			return Description;
        }

        /// <summary>
        /// Rejects a null controller even when the feature is disabled. When disabled, it returns
        /// an empty subscription list, so no messages are requested.
        /// </summary>
        public void Init (ITransformController transformController, out MatrixMessageSetList matrixMessageSetList)
        {
            _transformController = transformController;
            if (_transformController == null)
                throw new ArgumentException ("TransformController is not set");
            
            if (!_enableTelemetryAssessment) 
            {
                matrixMessageSetList = new MatrixMessageSetList (Enumerable.Empty<MatrixMessageSet>());
                return;
            }

            // Clearing first keeps a repeated Init from doubling the model list.
            _transparentModels.Clear ();
            _transparentModels.AddRange (ProductDefinitionResource.Resource.GetClcModels ());
            // One MatrixMessageSet per model, each asking only for event messages; two model ids
            // from the product definition yield two sets.
            matrixMessageSetList = new MatrixMessageSetList (
                _transparentModels.Select (id => new MatrixMessageSet (id,
                                                                        MxMessageSets.Evt  // Events we want
                                                                        )));
        }

        /// <summary>
        /// The description is updated and the start is logged even when disabled, but the database
        /// and thread are only created when enabled.
        /// </summary>
        public void StartTransformer (String uiDescription, Boolean showAtStartup)
        {
            SystemLogger.Instance.LogInfo ("{0} started (Enabled={1}).", PackageDescription(), _enableTelemetryAssessment);
            Description = uiDescription;

            if (!_enableTelemetryAssessment)
                return;

            // Must exist before queued items are processed or a configuration message arrives,
            // because both paths write to it without a null check.
            _telemetryDatabase = new TelemetryDatabase(null);

            LaunchThread(ApartmentState.MTA);
        }

        /// <summary>
        /// The null-conditional covers the disabled case, where no database was created. Setting
        /// Done hands shutdown to the base queue.
        /// </summary>
        public void StopTransformer ()
        {
            SystemLogger.Instance.LogInfo ("{0} stopped.", PackageDescription());
            (_telemetryDatabase)?.Dispose();
            Done = true;
        }

        /// <summary>
        /// Keeps the in-assessment list current: an entry event adds the device and any of the
        /// three failure events removes it.
        /// </summary>
        private void HandleEvtMessage (NgEvtMatrixGeneralMessage message)
        {
            switch ((TruEvtMxGenMsgCodes)message.MessageCode)
            {
                case TruEvtMxGenMsgCodes.DeviceEnteredAssessment: // Device entering assessment connection
                    _devicesInAssessment.Add (message.DeviceId);
                    break;

                case TruEvtMxGenMsgCodes.AssociateDevice70Failure: // Device could not connect
                case TruEvtMxGenMsgCodes.DeviceCommandTimeout: // Target CLC got no response for command from the CLC
                case TruEvtMxGenMsgCodes.DeviceConnectionFailure: // The CLC could not connect to the target CLC
                    _devicesInAssessment.Remove (message.DeviceId);
                    break;
            }
        }

        // Take delegated messages and deal with them here
        protected override bool ProcessItem (Pair<DateTime, ByteVector> msgToProcess)
        {
            // Any failure while decoding or writing is logged and swallowed, so one bad item does
            // not stop the worker; the method returns true in every case.
            try
            {
                ByteVector data = msgToProcess.Second;
                switch (MxMessage.CommandIdOf (data))
                {
                    case NgDtaImplantSensorData.COMMAND_CODE:
                        NgDtaImplantSensorData SensorDataMsg = (NgDtaImplantSensorData)MxMessage.Factory (data);
                        // Exactly three transceiver entries are copied; a message carrying fewer
                        // makes the indexing throw, which lands in the catch below.
                        TrxRssiInfo[] TrxRssiInfoArray = new TrxRssiInfo[3];
                        TrxRssiInfoArray[0].TrxData  = SensorDataMsg.Trx[0].TrxData;
                        TrxRssiInfoArray[0].TrxRssi  = SensorDataMsg.Trx[0].TrxRssi;
                        TrxRssiInfoArray[1].TrxData  = SensorDataMsg.Trx[1].TrxData;
                        TrxRssiInfoArray[1].TrxRssi  = SensorDataMsg.Trx[1].TrxRssi;
                        TrxRssiInfoArray[2].TrxData  = SensorDataMsg.Trx[2].TrxData;
                        TrxRssiInfoArray[2].TrxRssi  = SensorDataMsg.Trx[2].TrxRssi;
                        TelemetryAssessmentInfo ImplantTelemetryInfo = new TelemetryAssessmentInfo(SensorDataMsg.ImplantId,
                                                                     SensorDataMsg.Time,
                                                                     SensorDataMsg.TrxBeaconId,
                                                                     SensorDataMsg.ImplantRssi,
                                                                     TrxRssiInfoArray,
                                                                     SensorDataMsg.RetryCounts,
                                                                     SensorDataMsg.TxOnTime,
                                                                     SensorDataMsg.RxOnTime,
                                                                     SensorDataMsg.ActiveOnTime,
                                                                     SensorDataMsg.StandbyOnTime);
                        
                        _telemetryDatabase.InsertImplantSensorData(ImplantTelemetryInfo);
                        break;

                    // Messages with other codes that reach this case are decoded and then ignored.
                    case NgEvtMatrixGeneralMessage.COMMAND_CODE:
                        NgEvtMatrixGeneralMessage evtMessage = (NgEvtMatrixGeneralMessage) MxMessage.Factory (data);

                        switch ((TruEvtMxGenMsgCodes)evtMessage.MessageCode)
                        {
                            case TruEvtMxGenMsgCodes.DeviceEnteredAssessment: // Device entering assessment connection
                            case TruEvtMxGenMsgCodes.AssociateDevice70Failure: // Device could not connect
                            case TruEvtMxGenMsgCodes.DeviceCommandTimeout: // Target CLC got no response for command from the CLC
                            case TruEvtMxGenMsgCodes.DeviceConnectionFailure: // The CLC could not connect to the target CLC
                                HandleEvtMessage (evtMessage);
                                break;

                            // Status and temperature are stored only while at least one device is
                            // in assessment; with an empty list they are dropped.
                            case TruEvtMxGenMsgCodes.CLCSnapshot: // CLC Status
                            case TruEvtMxGenMsgCodes.CLCTemperature: // CLC Temperature
                                if (_devicesInAssessment.Count <= 0)
                                    break;

                                _telemetryDatabase.InsertGeneralMessage (new GeneralMessage(evtMessage.Time,
                                                                        evtMessage.MessageCode,
                                                                        evtMessage.DeviceId,
                                                                        evtMessage.Message));
                                break;
                        }
                        break;

                    case NgDtaDspImplantStats.COMMAND_CODE:
                        NgDtaDspImplantStats ImplantsStatesDataMsg = (NgDtaDspImplantStats)MxMessage.Factory (data);
                        _telemetryDatabase.InsertDspImplantStats(new DspImplantStat(ImplantsStatesDataMsg.Time,
                                                                    ImplantsStatesDataMsg.ImplantId,
                                                                    ImplantsStatesDataMsg.SensorHeaderGood,
                                                                    ImplantsStatesDataMsg.SensorHeaderBad,
                                                                    ImplantsStatesDataMsg.NetSlotCountGood,
                                                                    ImplantsStatesDataMsg.NetSlotCountBad,
                                                                    ImplantsStatesDataMsg.NetNonSlotGood,
                                                                    ImplantsStatesDataMsg.NetNonSlotBad,
                                                                    ImplantsStatesDataMsg.RetriesRequested,
                                                                    ImplantsStatesDataMsg.RetriesGood,
                                                                    ImplantsStatesDataMsg.RetriesBad));
                        
                        break;
                }
            }
            catch (Exception e)
            {
                SystemLogger.Instance.LogError (e);
            }

            return true;
        }

        // Two adjacent packet types store general things
        static private bool IsGeneralMessageType (ByteVector b)
        {
            switch (MxMessage.CommandIdOf (b))
            {
                case NgDtaImplantSensorData.COMMAND_CODE: // Implant Sensor Data
                // Accepted here, but ProcessItem has no case for it, so such items leave the queue
                // without a database write.
                case 0x02000502u: // Packet type adjacent to Implant Sensor Data
                case NgDtaDspImplantStats.COMMAND_CODE: // DSP Statistic Data
                case NgEvtMatrixGeneralMessage.COMMAND_CODE: // General Message
                    return true;
            }
            return false;
        }

        // Called from some place that has received a message from the CLC
        public void IncomingMessage (DateTime timestamp, Object context, MxMessage message, ByteVector data)
        {
            // check if AssessmentTransformer is enabled
            if (!_enableTelemetryAssessment)
                return;
            
			// When the CLC (re)connects to the Transform Console, the CLC sends its Dspconfig.dxml file as a
			// "General Message" in a DacssEvtGeneralMessage (where NgEvtMatrixGeneralMessage reads the same bytes) 
            if (MxMessage.CommandIdOf (data) == DacssEvtGeneralMessage.COMMAND_CODE)
            {
                // This path bypasses the queue, so the configuration is parsed and stored on the
                // calling thread.
                DacssEvtGeneralMessage generalMsg = (DacssEvtGeneralMessage)MxMessage.Factory (data);
                // Other general-message codes fall through to the return below and are neither
                // stored nor enqueued.
                if (generalMsg.MessageCode == (Int64)DacssEvtGeneralMessageCode.DspConfigFileConfirmation)
                {
                    // The message text is treated as an XML document encoded as UTF-8 and parsed
                    // into a ConfigBag, replacing any earlier one.
                    using (MemoryStream dspconfigStream = new MemoryStream(Encoding.UTF8.GetBytes(generalMsg.Message)))
                    {
                        _configBag = ConfigBag.Load(dspconfigStream);
                    }

                    // LOG config
                    _telemetryDatabase.InsertConfigurationIfChanged(timestamp, _configBag.OutputAsString());
                }

                return;
            }

            // Enqueue telemetry and CLC info for processing later
            if (!IsGeneralMessageType (data))
                return;
            
            // Uses a ByteVector taken from the pool, which Dequeue later recycles.
            Enqueue (new Pair<DateTime, ByteVector> (timestamp, ByteVector.Factory (data)));
        }

        // Dequeue msg off of the Monitor object's Queue (base class), and process it
        protected override void Dequeue()
        {
            // Only the byte vector is kept; the timestamp half of the pair is discarded here.
            ByteVector msg = ProcessingQueue.Dequeue().Second;

            // To potentially save time allocating a new one below ...
            PoolableObject<ByteVector>.Recycle (ref msg);
        }

        /// <summary>
        /// Outgoing traffic is ignored; only incoming messages feed the database.
        /// </summary>
        public void OutgoingMessageEcho (DateTime timestamp, MxMessage message, ByteVector data)
        {
            // We don't use this
        }

		/// <summary>
		/// Passed to the base queue in the constructor; worker-thread exceptions end up here and
		/// are logged as fatal.
		/// </summary>
		private static void ThreadExceptionHandler (object Sender, ThreadExceptionEventArgs e)
        { SystemLogger.Instance.LogFatal (e.Exception); }

        /// <summary>
        /// Left empty, so a request to show this transformer has no effect.
        /// </summary>
        public void Show(object sender)
        {
        }

        #endregion Public methods
        #region Private properties

        /// <summary>
        /// Set by the constructor or by Init; Init throws when it is still null.
        /// </summary>
        private ITransformController _transformController;
        /// <summary>
        /// Holds the most recently received DSP configuration and is null until one arrives.
        /// </summary>
        private ConfigBag _configBag = null;
		/// <summary>
		/// Created in StartTransformer only when the feature is enabled; otherwise it stays null,
		/// and StopTransformer allows for that.
		/// </summary>
		private TelemetryDatabase _telemetryDatabase = null;
        /// <summary>
        /// Fixed at construction, so changing the configuration takes effect only for a new
        /// instance.
        /// </summary>
        private readonly bool _enableTelemetryAssessment;

        #endregion Private properties
        #region Private methods
        #endregion Private methods
    }
}
