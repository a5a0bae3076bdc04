using System;
using System.Collections.ObjectModel;

namespace Garrezo.Objects
{
    /// <summary>
    /// stores all subject data for a single experiment at a given timestamp
    /// </summary>
    public class ExperimentPacket
    {
        /// <summary>
        /// initializes a new instance of the <see cref="ExperimentPacket"/> class.
        /// </summary>
        /// <param name="timeStamp">The time stamp.</param>
        public ExperimentPacket(DateTime timeStamp)
        {
            // store off the timestamp for which this packet belongs
            TimeStamp = timeStamp;
            // instantiate the collection of subjects
            ExperimentSubjectPackets = new Collection<ExperimentSubjectPacket>();
        }
        /// <summary>
        /// Gets the collection of ExperimentSubjectPacket objects for a given experiment and timestamp.
        /// </summary>
        /// <value>The subject packets.</value>
        public Collection<ExperimentSubjectPacket> ExperimentSubjectPackets
        {
            // Only the contents change; the collection instance created in the constructor is kept
            // for the packet's lifetime.
            get;
            private set;
        }
        /// <summary>
        /// Gets or sets the time stamp for which this packet of data belongs.
        /// </summary>
        /// <value>The time stamp.</value>
        public DateTime TimeStamp { get; set; }
    }
}
