/*
 * Holds display labels for one channel parameter, whose identity rests only on parameter id and
 * subject channel id, so labels can be compared or used as hash keys.
 */
namespace Garrezo.Objects
{
    public class ChannelParameterLabel
    {
        public ChannelParameterLabel()
        {
        }

        public long SubjectChannelId { get; set; }

        public string ChannelLabel { get; set; }

        public string AlgorithmLabel { get; set; }

        public long ParameterId { get; set; }

        public string ParameterName { get; set; }

        public string ParameterUnit { get; set; }

        /// <summary>
        /// Channel, algorithm, parameter name and unit text are ignored, so two labels with
        /// different text but the same ids are equal.
        /// </summary>
        protected bool Equals(ChannelParameterLabel other) =>
            ParameterId == other.ParameterId && SubjectChannelId == other.SubjectChannelId;

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requiring an exact type match means a derived instance never equals a base instance.
            if (obj.GetType() != GetType()) return false;
            return Equals((ChannelParameterLabel) obj);
        }

        public override int GetHashCode() { return ParameterId.GetHashCode() * 397 ^ SubjectChannelId.GetHashCode(); }
    }
}
