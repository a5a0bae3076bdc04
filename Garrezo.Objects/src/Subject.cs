using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Linq;

namespace Garrezo.Objects
{
    /// <summary>
    /// A sampling object
    /// </summary>
    [DataContract]
    public class Subject
    {
        [DataMember]
        public long SubjectId { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Species { get; set; }
        /// <summary>
        /// Kept sorted by SubjectChannel.Compare; channels that compare equal count as duplicates
        /// and are dropped from the set.
        /// </summary>
        [DataMember]
        public SortedSet<SubjectChannel> Channels { get; private set; }
        [DataMember]
        public SamplingTypeID SamplingId { get; set; }
        [DataMember]
        public short PriorityIndex { get; set; }
        [DataMember]
        public Gender? Gender { get; set; }
        [DataMember]
        public SamplingStateEnum SamplingState { get; set; }
        [DataMember]
        public string CameraName { get; set; }

        /// <summary>
        /// The defaults stand for a subject that has not been stored yet: the id is -1 and the
        /// state is Error until something sets it.
        /// </summary>
        public Subject()
        {
            SubjectId = -1;
            SamplingId = SamplingTypeID.Continuous;
            PriorityIndex = 0;
            Channels = new SortedSet<SubjectChannel>();
            SamplingState = SamplingStateEnum.Error;
        }

        /// <summary>
        /// Return if is the subject enabled or not. Based on the channel states.
        /// </summary>
        /// <returns>True if it could sample</returns>
        public bool IsEnabled()
        {
            // True only when at least one channel is enabled; no channels, or a null set, gives
            // false.
            return Channels != null && Channels.Count > 0 ? Channels.Count(c => c.IsEnabled) > 0 : false;
        }

        /// <summary>
        /// Returns a subject channel with the provided id, or null if it doesn't exist.
        /// </summary>
        /// <param name="subjectChannelId"></param>
        /// <returns></returns>
        public SubjectChannel GetChannel(long subjectChannelId)
        {
            // Searches all channels in order; when ids repeat, the first one in sort order wins.
            return Channels.FirstOrDefault(c => c.SubjectChannelId == subjectChannelId);
        }
    }

}
