/*
 * Buffers implant sensor data messages on a worker-thread queue and writes them out as per-channel
 * CSV files and a tab-separated summary log per implant. IncomingMessage drops messages with
 * another command ID. It also drops them when neither output is enabled or the logging window has
 * run out, and enqueues the rest with their receive timestamp. ProcessItem then decodes each
 * message through the shared analysis object and appends to files under a folder named either by
 * date or by the user. Show swaps in a configuration edited in a dialog and restarts the logging
 * window. Show and IncomingMessage both lock the config object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using EVRALIX.Common;
using EVRALIX.Common.Logging;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.Interfaces;
using EVRALIX.ZALSAVIO.Common.Framework.UPnP;
using EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol;

namespace EVRALIX.ZALSAVIO.TruSense.DataTransformer
{
    public class ChannelDataTransformer : ThreadableQueue<Pair<DateTime, ByteVector>>, ITransformer
    {
        #region Data Members

        /// <summary>
        /// Fixed number of channels per message; it sizes _channelAverages, the per-channel file
        /// loop and the twelve chan columns of the summary.
        /// </summary>
        private const int ChannelCount = 12;
        private const uint ImplantSensorDataCommandId = NgDtaImplantSensorData.COMMAND_CODE;

        private ITransformController _transformController;
        private DataTransformerConfig _config = new DataTransformerConfig();
        private string _dataFolder;
        /// <summary>
        /// Serializes the file appends made in ProcessItem.
        /// </summary>
        private readonly object _fileLock = new object();
        private readonly string _systemRootDataFolder = SystemUtil.GetSystemRootDataFolder();
        /// <summary>
        /// One analysis object is reused for every message, so ProcessItem sets its Data before
        /// reading anything from it.
        /// </summary>
        private readonly ImplantSensorDataAnalysis _analysis = new ImplantSensorDataAnalysis();
        /// <summary>
        /// Reset to NaN for each message, so a channel with no items keeps NaN and the summary
        /// prints it as such.
        /// </summary>
        private readonly double[] _channelAverages = new double[ChannelCount];
        private DateTime _folderDate;
        /// <summary>
        /// MaxValue means logging never expires; Show sets a real end time when the configured
        /// duration is nonzero.
        /// </summary>
        private DateTime _loggingEndTime = DateTime.MaxValue;
        public string Description { get; private set; }

        #endregion

        #region Constructors

        public ChannelDataTransformer()
            : this( null )
        {
        }

        public ChannelDataTransformer( ITransformController transformController )
            : base( OnThreadException )
        {
            Description = GetType().Name;
            _transformController = transformController;
            UpdateDataFolder();
        }

        #endregion

        #region Private Methods

        private void UpdateDataFolder()
        {
            // Stamping today's date lets ProcessItem detect a day change and rebuild the folder.
            // With an empty BaseFilename the folder is named by the date in yyyy_MM_dd form. With
            // BaseFilename "run-1" it is {root}/Test.Tru-Sense/run-1, which stays the same across
            // days.
            _folderDate = DateTime.Today;

            _dataFolder = String.Format(
                "{0}/Test.Tru-Sense/{1}",
                _systemRootDataFolder,
                !String.IsNullOrWhiteSpace( _config.BaseFilename )
                    ? _config.BaseFilename
                    : _folderDate.ToString( "yyyy_MM_dd" ) );
            // CreateDirectory does nothing if the folder already exists, so repeated calls reuse
            // the existing folder.
            Directory.CreateDirectory( _dataFolder );
        }

        #endregion

        #region ITransformer 

        /// <summary>
        /// Only records the controller; no message sets are requested, so the out list is null.
        /// </summary>
        public void Init( ITransformController transformController, out MatrixMessageSetList matrixMessageSetList )
        {
            _transformController = transformController;
            matrixMessageSetList = null;
        }

        public override string ToString()
        {
            return Description;
        }

        /// <summary>
        /// Passed to the base queue as its thread exception handler; it only logs the exception as
        /// fatal.
        /// </summary>
        private static void OnThreadException( object sender, ThreadExceptionEventArgs e )
        {
            SystemLogger.Instance.LogFatal( e.Exception );
        }

        protected override bool ProcessItem( Pair<DateTime, ByteVector> pair )
        {
            ByteVector data = pair.Second;
            // Repeats the command filter of IncomingMessage before decoding; any other message is
            // skipped.
            if ( MxMessage.CommandIdOf( data ) != ImplantSensorDataCommandId )
                return true;

            try
            {
                _analysis.Data = data;
                // Messages whose OutputMode is 0 produce no output at all.
                if ( _analysis.NgMsg.OutputMode == 0 )
                    return true;

                NgDtaImplantSensorDataVector ism = _analysis.NgMsg;

                uint implantId = ism.ImplantId;

                // Checked per message so a run spanning midnight switches to the new day's folder.
                if ( _folderDate != DateTime.Today )
                    UpdateDataFolder();

                for ( int i = 0; i < ChannelCount; i++ )
                    _channelAverages[i] = double.NaN;

                lock ( _fileLock )
                {
                    for ( int channel = 0; channel < ChannelCount; channel++ )
                    {
                        if ( ism.ChannelItemCount( channel ) > 0 )
                        {
                            _channelAverages[channel] = _analysis.ChannelAverage( channel );

                            if ( _config.ChannelDataEnabled )
                            {
                                // One file per implant and channel, one sample per line; for
                                // example implant 7, channel 3 appends to ddsb-7-part-3.csv.
                                using ( StreamWriter sw = File.AppendText( String.Format( "{0}/ddsb-{1}-part-{2}.csv", _dataFolder, implantId, channel ) ) )
                                {
                                    foreach ( float f in _analysis.ChannelData( channel ) )
                                        sw.WriteLine( f );
                                }
                            }
                        }
                    }

                    if ( _config.SummaryDataEnabled )
                    {
                        _analysis.ChannelAverage( _channelAverages );

                        string filename = String.Format( "{0}/DataSummaries_{1}.txt", _dataFolder, implantId );
                        // Tested before AppendText creates the file, so the header row is written
                        // only when the file is new.
                        bool fileExists = File.Exists( filename );

                        using ( StreamWriter sw = File.AppendText( filename ) )
                        {
                            if ( !fileExists )
                                sw.WriteLine( "TimeStamp\tImplantID\tTime\tTrxBeaconID\tImplantRSSI\t"
                                    + "Trx0Rssi\tTrx0RSSI\tTrx1Rssi\tTrx1RSSI\tTrx2Rssi\tTrx2RSSI\tRetryCounts\t"
                                    + "TxOnTime\tRxOnTime\tActiveOnTime\tStandbyOnTime\tOutputMode\t"
                                    + "chan0\tchan1\tchan2\tchan3\tchan4\tchan5\tchan6\tchan7\tchan8\tchan9\tchan10\tchan11" );

                            // Twenty-nine tab-separated fields in header order: the queue
                            // timestamp, the message fields, then the chan0 to chan11 averages.
                            sw.WriteLine(
                                "{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\t{9}\t{10}\t{11}\t" + "{12}\t{13}\t{14}\t{15}\t" + "{16}\t" + "{17}\t{18}\t{19}\t{20}\t{21}\t{22}\t{23}\t{24}\t{25}\t{26}\t{27}\t{28}",
                                pair.First.ToString( "yyyy-MM-dd HH:mm:ss.ffff" ),

                                ism.ImplantId,
                                ism.Time.ToDateTime().ToString( "yyyy-MM-dd HH:mm:ss.ffff" ),
                                ism.TrxBeaconId,
                                ism.ImplantRssi,
                                ism.Trx( 0 ).TrxData,
                                ism.Trx( 0 ).TrxRssi,
                                ism.Trx( 1 ).TrxData,
                                ism.Trx( 1 ).TrxRssi,
                                ism.Trx( 2 ).TrxData,
                                ism.Trx( 2 ).TrxRssi,
                                ism.RetryCounts,

                                ism.TxOnTime,
                                ism.RxOnTime,
                                ism.ActiveOnTime,
                                ism.StandbyOnTime,
                                ism.OutputMode,

                                _channelAverages[0], _channelAverages[1], _channelAverages[2],
                                _channelAverages[3], _channelAverages[4], _channelAverages[5],
                                _channelAverages[6], _channelAverages[7], _channelAverages[8],
                                _channelAverages[9], _channelAverages[10], _channelAverages[11] );
                        }
                    }
                }
            }
            catch ( Exception ex )
            {
                // An error in one message is logged and the method still returns true, moving on
                // to the next item.
                SystemLogger.Instance.LogError( ex );
            }

            return true;
        }

        public void Show( object sender )
        {
            // A sender other than a controller is routed to the controller's TransformerShow
            // instead of opening the dialog here.
            if ( !( sender is ITransformController ) )
            {
                _transformController.TransformerShow();
                return;
            }

            // The dialog edits a clone, so the live config stays unchanged while the form is open.
            DataTransformerConfig dataTransformerConfig = (DataTransformerConfig) _config.Clone();

            using ( DataTransformerUi form = new DataTransformerUi( dataTransformerConfig ) )
            {
                form.ShowDialog();

                // The edited clone is adopted whatever the dialog returns, and the folder is
                // recomputed for a possibly new BaseFilename. The logging window restarts: 60
                // seconds gives an end time of now plus 60 seconds, and 0 gives no end.
                lock ( _config )
                {
                    _config = dataTransformerConfig;
                    UpdateDataFolder();
                    _loggingEndTime = _config.LoggingDurationSeconds <= 0
                        ? DateTime.MaxValue : DateTime.Now.AddSeconds( _config.LoggingDurationSeconds );
                }
            }
        }

        public void StartTransformer( string uiDescription, bool showAtStartup )
        {
            SystemLogger.Instance.LogInfo( "{0} is starting ...", ProductVersionInfo() );
            Description = uiDescription;
            LaunchThread( ApartmentState.MTA );
        }

        public void StopTransformer()
        {
            SystemLogger.Instance.LogInfo( "{0} is stopping ...", ProductVersionInfo() );
            // Sets the base queue's Done flag; no other cleanup happens here.
            Done = true;
        }

        private static string ProductVersionInfo()
        {
            return String.Format( "[{0} {1}]", ClassAssemblyInformation.Product(), ClassAssemblyInformation.Version() );
        }

        public void IncomingMessage( DateTime timestamp, object context, MxMessage message, ByteVector data )
        {
            if ( MxMessage.CommandIdOf( data ) != ImplantSensorDataCommandId )
                return;

            lock ( _config )
            {
                // Once the window has passed, both output flags are switched off in the current
                // config. Later messages then return early until Show enables them again.
                if ( DateTime.Now > _loggingEndTime )
                {
                    if ( _config.ChannelDataEnabled || _config.SummaryDataEnabled )
                    {
                        _config.ChannelDataEnabled = false;
                        _config.SummaryDataEnabled = false;
                    }
                }

                if ( !_config.ChannelDataEnabled && !_config.SummaryDataEnabled )
                    return;
            }

            // The receive timestamp travels with the data and becomes the first summary column.
            Enqueue( new Pair<DateTime, ByteVector>( timestamp, ByteVector.Factory( data ) ) );
        }

        protected override void Dequeue()
        {
            // Removes the next pair and recycles its vector through PoolableObject, matching the
            // ByteVector.Factory call in IncomingMessage.
            Pair<DateTime, ByteVector> dtBvPair = ProcessingQueue.Dequeue();

            ByteVector bv = dtBvPair.Second;
            PoolableObject<ByteVector>.Recycle( ref bv );
        }

        /// <summary>
        /// Outgoing messages are ignored.
        /// </summary>
        public void OutgoingMessageEcho( DateTime timestamp, MxMessage message, ByteVector data )
        {
        }

        /// <summary>
        /// No UPnP devices are exposed.
        /// </summary>
        public IList<DeviceDescription> UpnpList()
        {
            return new List<DeviceDescription>();
        }

        #endregion

    }
}
