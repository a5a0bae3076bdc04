using System.Runtime.Serialization;

namespace Garrezo.Objects
{
    /// <summary>
    /// Defines an experiment sampling configuration.
    /// </summary>
    [DataContract]  // Note:  Don't remove, as this object is persisted (using XML serialization) in the experiment configuration table.
    public class Sampling
    {
        /// <summary>
        /// These fields back the serialized members. State has no DataMember, so it is not
        /// persisted and comes back as false after a load.
        /// </summary>
        private SamplingTypeID m_samplingId;
        private long m_interval;
        private long m_duration;
        private bool m_state;
        private int m_maxNumSubjects;

        /// <summary>
        /// Gets or sets the sampling type id that the experiment know / expects for samplings.
        /// </summary>
        [DataMember]
        public SamplingTypeID SamplingId { get { return m_samplingId; } set { m_samplingId = value; } }

        /// <summary>
        /// Gets or sets the sampling interval.
        /// </summary>
        [DataMember]
        public long Interval { get { return m_interval; } set { m_interval = value; } }

        /// <summary>
        /// Gets or sets the sampling duration.
        /// </summary>
        [DataMember]
        public long Duration { get { return m_duration; } set { m_duration = value; } }

        /// <summary>
        /// Gets or sets the config section state.
        /// </summary>
        public bool State { get { return m_state; } set { m_state = value; } }

        /// <summary>
        /// Gets or sets the maximum number of subjects that can be added to the sampling.
        /// </summary>
        [DataMember]
        public int MaxNumSubjects { get { return m_maxNumSubjects; } set { m_maxNumSubjects = value; } }
    }
}
