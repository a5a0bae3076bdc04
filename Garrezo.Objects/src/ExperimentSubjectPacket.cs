using System.Collections.ObjectModel;

namespace Garrezo.Objects
{
    /// <summary>
    /// Stores data for a specific subject related to an experiment.
    /// </summary>
    public class ExperimentSubjectPacket
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExperimentSubjectPacket"/> class.
        /// </summary>
        /// <param name="subjectId">The current subject identifier.</param>
        public ExperimentSubjectPacket(long subjectId)
        {
            // store off the specific subject
            SubjectId = subjectId;
            // instantiate the collection of channel packets
            ExperimentChannelPackets = new Collection<ExperimentChannelPacket>();
        }
        /// <summary>
        /// Gets the current subject identifier.
        /// </summary>
        /// <value>The current subject identifier.</value>
        public long SubjectId { get; private set; }
        /// <summary>
        /// Gets the collection of experiment channel packets.
        /// </summary>
        /// <value>The experiment channel packets.</value>
        public Collection<ExperimentChannelPacket> ExperimentChannelPackets
        {
            // The collection starts empty and cannot be swapped out, but callers may still add or
            // remove channel packets.
            get;
            private set;
        }
    }
}
