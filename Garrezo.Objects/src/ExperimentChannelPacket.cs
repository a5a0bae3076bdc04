namespace Garrezo.Objects
{
    /// <summary>
    /// Stores data for a specific channel related to an experiment.
    /// </summary>
    public class ExperimentChannelPacket
    {
        /// <summary>
        /// initializes a new instance of the <see cref="ExperimentChannelPacket"/> class.
        /// </summary>
        /// <param name="subjectChannelId">The current subject channel identifier.</param>
        /// <param name="channelData">The channel data.</param>
        public ExperimentChannelPacket(long subjectChannelId, float[] channelData)
        {
            // The identifier is fixed at construction; only the sample array can be replaced later
            // through its public setter.
            SubjectChannelId = subjectChannelId;
            // The array is stored as passed, so the caller and this packet share the same samples.
            ChannelData = channelData;
            // when this constructor used, it is assumed it is just processing data that was collected during garrezo experiment.
            IsSoftChannel = false;
        }
        /// <summary>
        /// initializes a new instance of the <see cref="ExperimentChannelPacket"/> class.
        /// </summary>
        /// <param name="subjectChannelId">The current subject channel identifier.</param>
        /// <param name="channelData">The channel data.</param>
        /// <param name="isSoftChannel">Indicates whether or not this is a derived channel.</param>
        public ExperimentChannelPacket(long subjectChannelId, float[] channelData, bool isSoftChannel)
        {
            // Unlike the two-argument constructor, this one lets the caller mark the packet as a
            // derived channel.
            SubjectChannelId = subjectChannelId;
            ChannelData = channelData;
            IsSoftChannel = isSoftChannel;
        }
        /// <summary>
        /// Gets or sets the channel data.
        /// </summary>
        /// <value>The channel data.</value>
        public float[] ChannelData { get; set; }
        /// <summary>
        /// Gets the current subject channel identifier.
        /// </summary>
        /// <value>The current subject channel identifier.</value>
        public long SubjectChannelId
        {
            // The private setter means the channel identifier never changes once the packet is
            // built.
            get;
            private set;
        }
        /// <summary>
        /// Gets a value indicating whether this instance is soft channel.
        /// </summary>
        /// <value><c>true</c> if this instance is soft channel; otherwise, <c>false</c>.</value>
        public bool IsSoftChannel { get; private set; }
    }
}
