using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using EVRALIX.Common;
using EVRALIX.ZalsavioEngine;
using log4net;

namespace Acquisition
{
    /// <summary>
    /// Class to organize the data produced from the applications that run connected to the ZALSAVIO. 
    /// We need to organize the data to be sent every 100 ms by using the time stamp on the data packets
    /// by source.
    /// </summary>
    internal class PacketQueue : IDisposable
    {
        #region Private Constants

        /// <summary>
        /// Warnings start once more than 500 packets are queued; the hard limit is checked before
        /// each enqueue, so the queue can hold MaximumPacketCount + 1 packets.
        /// </summary>
        private const Int32 MaximumPacketCount = 1000;

        #endregion Private Constants

        #region Fields  (6) 

        /// <summary>
        /// The logger is named after the declaring type.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // The expected interval between the time stamps of consecutive packets.
        private static readonly TimeSpan _zalsavioPacketCollectionInterval = new TimeSpan (0, 0, 0, 0, 100);

        //This value identifies the time stamp of the first packet that was received.
        private DateTime _firstTimeStamp = DateTime.MinValue;

        //This value identifies the time stamp for a packet that has been placed in to the queue
        //For transfer to the higher level processing and stored so that we can verify the time ordering
        //of the packets being received from the application processes.
        private DateTime _lastTimePeriodOfPacketEnqueued = DateTime.MinValue;
        /// <summary>
        /// Time stamp of the last packet handed out by TakeBatch; MinValue means nothing has been
        /// sent yet, so the next packet is accepted whatever its time stamp.
        /// </summary>
        private DateTime _lastTimeStampSent = DateTime.MinValue;

        // Define a queue where a client may place received packets for a packet ID
        private readonly Queue<ApplicationDataPacket> _outputQueue =  new Queue<ApplicationDataPacket>();

        /// <summary>
        /// Every read and write of the queue and the time stamp fields happens under this lock.
        /// </summary>
        private readonly Object _queueLock = new Object();

        //This flag controls logging of every packet that is being rejected.
        private Boolean _shouldLogRejectedPackets;

        #endregion Fields 

        #region Constructors (1) 

        /// <summary>
        /// Constructor for this class.
        /// </summary>
        public PacketQueue ()
        {
            Initialize ();
        }

        #endregion Constructors 

        #region Public Properties (3) 

        /// <summary>
        /// Property to get the last value of the time stamp that was placed into the queue.
        /// </summary>
        public DateTime LastTimeStamp
        {
            get
            {
                return _lastTimePeriodOfPacketEnqueued;
            }
        }

        #endregion Public Properties 

        #region Private Properties (1) 

        /// <summary>
        /// Property to get the time stamp of the first packet that was received.
        /// </summary>
        public DateTime FirstTimeStamp
        {
            get
            {
                return _firstTimeStamp;
            }

            private set
            {
                _firstTimeStamp = value;
            }
        }

        #endregion Private Properties 

        #region Public Methods (4) 

        /// <summary>
        /// Method to put data packets into the queue. The input to this method is all of the data
        /// for all of the data sources for a particular time period.
        /// </summary>
        /// <param name="packet">The data packet to be added to the queue.</param>
        public void Add (ApplicationDataPacket packet)
        {
            // The checks and the enqueue run under one lock, so two sources cannot both pass the
            // ordering check and then enqueue out of order.
            lock (_queueLock)
            {
                DateTime currentPacketTimeStamp = packet.TimeStamp;

                // DateTime.MinValue marks "no time stamp", because every time stamp field here
                // uses it to mean "not set yet".
                if (currentPacketTimeStamp == DateTime.MinValue)
                {
                    ZalsavioEngineException zalsavioException = new ZalsavioEngineException (String.Format ("Time stamp is missing on a package. Packets: {0} Last: {1}", packet.Sources.Count, GetFormattedDateTime (_lastTimePeriodOfPacketEnqueued)));
                    Log.Fatal (zalsavioException);
                    throw zalsavioException;
                }

                // Only the very first packet sets this value; Clear does not reset it.
                if (FirstTimeStamp == DateTime.MinValue)
                {
                    FirstTimeStamp = currentPacketTimeStamp;

                    Log.InfoFormat ("First packet was received. Timestamp: {0}", GetFormattedDateTime (currentPacketTimeStamp));
                }

                // After Clear the last enqueued time goes back to MinValue, so the next packet
                // skips the ordering check.
                if (_lastTimePeriodOfPacketEnqueued == DateTime.MinValue)
                {
                    Log.Info ("First data for a time point has been received.");
                }
                else if (currentPacketTimeStamp <= _lastTimePeriodOfPacketEnqueued)
                {
                    ZalsavioEngineException zalsavioException = new ZalsavioEngineException (String.Format ("Time ordering exception. Current: {0} Last: {1}", GetFormattedDateTime (currentPacketTimeStamp), GetFormattedDateTime (_lastTimePeriodOfPacketEnqueued)));
                    Log.Fatal (zalsavioException);
                    throw zalsavioException;
                }

                // Empty packets are refused only after the ordering checks, so an empty, out of
                // order packet is reported as an ordering error.
                if (packet.Sources.Count == 0)
                {
                    ZalsavioEngineException zalsavioException = new ZalsavioEngineException (String.Format ("A packet was received from an application that has no data in it. Timestamp: {0}.", GetFormattedDateTime (packet.TimeStamp)));
                    Log.Fatal (zalsavioException);
                    throw zalsavioException;
                }

                EnqueuePacketIntoOutputQueue (packet);
            }
        }

        /// <summary>
        /// Method to take packets off of the queue.
        /// </summary>
        /// <returns>A list of dequeued packets.</returns>
        public IList<IAcqApplicationPacket> TakeBatch ()
        {
            // Returns null when nothing can be handed out, never an empty list.
            IList<IAcqApplicationPacket> retList;

            try
            {
                lock (_queueLock)
                {
                    if (_outputQueue.Count == 0)
                    {
                        return null;
                    }

                    retList = new List<IAcqApplicationPacket> ();

                    ApplicationDataPacket dequeuedPacket;
                    // The batch holds packets spaced exactly one 100 ms interval apart. After
                    // 10:00:00.100 was sent, a queue of .200, .300, .500 yields .200 and .300;
                    // .500 is left for the next call.
                    do
                    {
                        // A null result ends the loop, so each pass must clear it first.
                        dequeuedPacket = null;
                        
                        // Looking at packet time so we don't gain a lock on the primary queue.
                        ApplicationDataPacket peekPacket = _outputQueue.Peek ();
                        
                        // This detects if the packet retrieved from the queue follows normal processing.
                        if (peekPacket.TimeStamp == _lastTimeStampSent + _zalsavioPacketCollectionInterval || _lastTimeStampSent == DateTime.MinValue)
                        {
                            dequeuedPacket = _outputQueue.Dequeue ();
                            _lastTimeStampSent = dequeuedPacket.TimeStamp;
                        }
                        // This detects if there is a "hole" in the packets that are currently in the queue.
                        else if (peekPacket.TimeStamp > _lastTimeStampSent) 
                        {
                            // Nothing in our list yet so add from the main queue.
                            if (retList.Count == 0)
                            {
                                // A gap is stepped over only as the first packet of a batch, so a
                                // batch never contains a gap inside it.
                                dequeuedPacket = _outputQueue.Dequeue ();
                                _lastTimeStampSent = dequeuedPacket.TimeStamp; 
                            }
                        }
                        // An error condition has been detected
                        else
                        {
                            // A peeked time stamp that is not later than the last one sent means
                            // the queue order and the sent order disagree.
                            ZalsavioEngineException zalsavioException = new ZalsavioEngineException (String.Format ("Queue ordering problem detected. Current Time: {0}, Sent Time: {1}.", GetFormattedDateTime (peekPacket.TimeStamp), GetFormattedDateTime (_lastTimeStampSent)));
                            throw zalsavioException;
                        }

                        // This avoids including any time sequence holes in the output packet.
                        if (dequeuedPacket != null)
                        {
                            retList.Add (dequeuedPacket);
                        }
                    }
                    while (_outputQueue.Count > 0 && dequeuedPacket != null); // this loop continues until there are no more packets or there are errors in the packets.

                    if (retList.Count == 0)
                    {
                        return null;
                    }
                }
            }
            catch (Exception exc)
            {
                // Every failure is logged here and then rethrown to the caller.
                Log.Fatal (exc);
                throw;
            }

            return retList;
        }

        #endregion Public Methods 

        #region Private Methods (3) 

        /// <summary>
        /// Method to clear the queue.
        /// </summary>
        public void Clear ()
        {
            lock (_queueLock)
            {
                Log.InfoFormat ("The queue is being cleared.");
                _outputQueue.Clear ();
                // The enqueue ordering and the last sent time are reset; the first time stamp is
                // kept.
                _lastTimePeriodOfPacketEnqueued = DateTime.MinValue;
                _lastTimeStampSent = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Method to enqueue a packet.
        /// </summary>
        /// <param name="packet">Analysis Packet To Queue</param>
        private void EnqueuePacketIntoOutputQueue (ApplicationDataPacket packet)
        {
            // The lock is re-entrant, so taking it again when called from Add does no harm.
            lock (_queueLock)
            {
                if (_outputQueue.Count > 500)
                {
                    Log.WarnFormat ("The queue for application packets has reached have of maximum packet capacity: {0}, {1}.", MaximumPacketCount, _outputQueue.Count);
                }

                // The check runs before the enqueue, so the packet that would go past the limit is
                // refused and the queue stays as it was.
                if (_outputQueue.Count > MaximumPacketCount)
                {
                    Log.Fatal ("The capacity for queued application packets has been reached.");
                    throw new ZalsavioEngineException ("The capacity for queued application packets has been reached.");
                }

                _outputQueue.Enqueue (packet);

                // Copies only the ticks, so the stored value has DateTimeKind.Unspecified.
                _lastTimePeriodOfPacketEnqueued = new DateTime (packet.TimeStamp.Ticks);
            }
        }

        /// <summary>
        /// Method to get a formatted date.
        /// </summary>
        /// <param name="dateTime">Datetime to format</param>
        /// <returns>Formatted date</returns>
        private static String GetFormattedDateTime (DateTime dateTime)
        {
            // ToLocalTime treats an Unspecified value as UTC, so log text can be shifted from the
            // stored time.
            DateTime localDateTime = dateTime.ToLocalTime ();
            return localDateTime.ToString ("MM/dd/yyyy HH:mm:ss.ffffff", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Method to initialize this class.
        /// </summary>
        private void Initialize ()
        {
            // Only valueRetrieved gets the call's result; shouldLog is filled through the out
            // parameter.
            Boolean shouldLog, valueRetrieved = DacssConfigurationManager.GetLogAllRejectedPackets (out shouldLog);
            // Rejected packets are logged only if the setting was found and is true.
            _shouldLogRejectedPackets = valueRetrieved && shouldLog;

            Log.InfoFormat ("Value for logging all rejected packets: {0}", _shouldLogRejectedPackets);
        }

        #endregion Private Methods 

        #region IDisposable Implementation

        protected virtual void Dispose (bool disposing)
        {
        }

        public void Dispose ()
        {
            Dispose(true);
            // There is no finalizer, so this call only follows the usual dispose pattern.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
