/*
 * Describes a time span on one subject channel, serializable through DataContract, with a copy
 * constructor and value equality on channel id, start and end only.
 */
using System;
using System.Runtime.Serialization;

namespace Garrezo.Objects
{
    [DataContract]
    public class ChannelSegment : IEquatable<ChannelSegment>
    {
        public ChannelSegment() { }

        /// <summary>
        /// Copies each property one by one; the string properties end up sharing references, which
        /// is harmless because strings are immutable.
        /// </summary>
        public ChannelSegment(ChannelSegment seg)
        {
            SubjectChannelID = seg.SubjectChannelID;
            ChannelId = seg.ChannelId;
            Label = seg.Label;
            Start = seg.Start;
            End = seg.End;
            InterSampleSpan = seg.InterSampleSpan;
            SubjectId = seg.SubjectId;
            SubjectName = seg.SubjectName;
            SignalTypeId = seg.SignalTypeId;
        }

        [DataMember]
        public long SubjectChannelID { get; set; }

        [DataMember]
        public long ChannelId { get; set; }

        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public DateTime Start { get; set; }

        [DataMember]
        public DateTime End { get; set; }

        [DataMember]
        public TimeSpan InterSampleSpan { get; set; }

        [DataMember]
        public long SubjectId { get; set; }

        [DataMember]
        public string SubjectName { get; set; }

        [DataMember]
        public Guid SignalTypeId { get; set; }
        /// <summary>
        /// Equal when channel id and time span match, regardless of label or subject; throws on a
        /// null argument; GetHashCode is overridden to match.
        /// </summary>
        public bool Equals(ChannelSegment other) => ChannelId == other.ChannelId && Start == other.Start && End == other.End;

        /// <summary>
        /// Combines the same three fields Equals compares, so equal segments always produce equal
        /// hashes; unchecked lets the multiplication by 397 wrap around instead of throwing when
        /// overflow checking is enabled.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = ChannelId.GetHashCode();
                hash = (hash * 397) ^ Start.GetHashCode();
                hash = (hash * 397) ^ End.GetHashCode();
                return hash;
            }
        }
    }
}
