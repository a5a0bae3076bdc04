using System;
using System.Collections.ObjectModel;

namespace EVRALIX.ZalsavioEngine
{
    /// <summary>
    /// This class contains the data for all of the data sources connected to our ZALSAVIO. 
    /// </summary>
    [Serializable ()]
    public class ApplicationDataPacket : IAcqApplicationPacket
    {
        #region Fields (2) 

        // Container for the data sources packets within this general data packet.
        private readonly Collection<IAcqSourcePacket> _sourcePackets = new Collection<IAcqSourcePacket> ();

        #endregion Fields 

        #region Constructors (1) 

        /// <summary>
        /// Constructor for this class.
        /// </summary>
        public ApplicationDataPacket ()
        {
        }

        #endregion Constructors 

        #region Public Properties (2) 

        /// <summary>
        /// This property will return the timestamp for this data packet. 
        /// </summary>
        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// This property returns a list of all of the source packets for a particular data packet.
        /// </summary>
        public Collection<IAcqSourcePacket> Sources
        {
            get
            {
                // Callers add sources to this live collection; the reference itself can never be
                // replaced.
                return _sourcePackets;
            }
        }

        #endregion Public Properties 

    }

    /// <summary>
    /// This class contains all of the individual channel data for a specific data source.
    /// </summary>
    [Serializable ()]
    public class ApplicationSourcePacket : IAcqSourcePacket
    {
        #region Private Fields (3) 

        /// <summary>
        /// Readonly means the collection object is never replaced; its contents still change.
        /// </summary>
        private readonly Collection<IAcqChannelPacket> _channels = new Collection<IAcqChannelPacket> ();

        // The property that returns the unique ID for the zalsavio. ADDED FOR ZALSAVIO
        private Guid _zalsavioId;

        // This identifies the data source: A/D board, Analysis, Cardio, etc.
        private Int64 _dataSourceId;

        #endregion Private Fields 

        #region Constructors (1) 

        /// <summary>
        /// Constructor for this class. 
        /// </summary>
        public ApplicationSourcePacket ()
        {
        }

        #endregion Constructors 

        #region Public Properties (3) 

        /// <summary>
        /// This property identifies a list of all of the channel packets for a specific data source.
        /// </summary>
        public Collection<IAcqChannelPacket> Channels
        {
            get
            {
                return _channels;
            }
        }

        /// <summary>
        /// This property will return the unique ID for the zalsavio. ADDED FOR ZALSAVIO
        /// </summary>
        public Guid ZalsavioId
        {
            get
            {
                return _zalsavioId;
            }

            set
            {
                _zalsavioId = value;
            }
        }

        /// <summary>
        /// This property returns a unique identifier for the data source. A data source might be: A/D board, Analysis, Cardio, etc. 
        /// </summary>
        public Int64 DataSourceIndex
        {
            get
            {
                return _dataSourceId;
            }

            set
            {
                _dataSourceId = value;
            }
        }

        #endregion Public Properties

        #region Public Methods (2)

        /// <summary>
        /// Method to create a shallow copy of the packet.
        /// </summary>
        /// <returns>The cloned packet.</returns>
        public IAcqSourcePacket ShallowClone ()
        {
            // MemberwiseClone copies the reference to the channel collection, so the clone and the
            // original share the same channel list and arrays.
            return (ApplicationSourcePacket) MemberwiseClone ();
        }

        /// <summary>
        /// Method to create a deep copy of the packet.
        /// </summary>
        /// <returns>The cloned packet</returns>
        public IAcqSourcePacket Clone ()
        {
            // The identity fields are copied by value; each channel gets a new packet object.
            ApplicationSourcePacket clone = new ApplicationSourcePacket {ZalsavioId = _zalsavioId, DataSourceIndex = _dataSourceId};

            foreach (IAcqChannelPacket packet in _channels)
            {
                // Each clone is an ApplicationChannelPacket whatever the source channel's type, so
                // any other members are lost.
                ApplicationChannelPacket channelPacket = new ApplicationChannelPacket
                {
                    ChannelIndex = packet.ChannelIndex,
                    ChannelData = (Single[]) packet.ChannelData.Clone ()
                };

                clone.Channels.Add (channelPacket);
            }
            // The clone owns its own collection and arrays, with nothing shared with the original.
            return clone;
        }

        #endregion Public Methods 
    }

    /// <summary>
    /// Container for all of the data that is acquired for a channel by the Acquisition Server.
    /// </summary>
    [Serializable ()]
    public class ApplicationChannelPacket : IAcqChannelPacket
    {
        #region Constructors (1) 

        /// <summary>
        /// Constructor for this class.
        /// </summary>
        public ApplicationChannelPacket ()
        {
        }

        #endregion Constructors 

        #region Public Properties (2) 

        /// <summary>
        /// This property will return the channel index.
        /// </summary>
        public Int32 ChannelIndex { get; set; }

        /// <summary>
        /// This property will return the array of data for the channel.
        /// </summary>
        public Single[] ChannelData { get; set; }

        #endregion Public Properties 
    }
}
