/*
 * Holds a search definition id, a channel context and a data-insights version as one immutable
 * value that can be used as a key. Equality, the == and != operators and the hash code all use
 * only ChannelContext and SearchDefId. Two instances that differ only in DataInsightsVersion
 * therefore count as equal.
 */
using System;

namespace Garrezo.Objects
{
    public class SearchDefinitionContextInfo
    {
        public SearchDefinitionContextInfo(Guid searchId, ChannelContextInfo channelContext, int dataInsightVersion)
        {
            ChannelContext = channelContext;
            SearchDefId = searchId;
            DataInsightsVersion = dataInsightVersion;
        }

        public int DataInsightsVersion { get; private set; }
        public ChannelContextInfo ChannelContext { get; private set; }

        public Guid SearchDefId { get; private set; }

        protected bool Equals(SearchDefinitionContextInfo other)
        {
            // ChannelContext is compared with ChannelContextInfo's own == operator, so that type
            // decides what counts as the same channel.
            return ChannelContext == other.ChannelContext && SearchDefId == other.SearchDefId;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact runtime type, so an instance of a derived class never equals a
            // base-class instance, even when the fields match.
            if (obj.GetType() != GetType()) return false;
            return Equals((SearchDefinitionContextInfo)obj);
        }

        public static bool operator ==(SearchDefinitionContextInfo a, SearchDefinitionContextInfo b)
        {
            if (ReferenceEquals(a, b)) return true;
            // The casts to object make these null checks plain reference comparisons, so they do
            // not call back into this operator.
            if ((object)a == null || (object)b == null) return false;
            return a.Equals(b);
        }

        public static bool operator !=(SearchDefinitionContextInfo a, SearchDefinitionContextInfo b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Leaves out DataInsightsVersion, which Equals ignores, so equal objects with different
        /// versions give the same hash in dictionaries and sets.
        /// </summary>
        public override int GetHashCode()
        {
            // Multiplying can overflow, and unchecked lets the value wrap instead of throwing in a
            // checked build.
            unchecked
            {
                var hashCode = 17;
                hashCode = (hashCode * 397) ^ ChannelContext.GetHashCode();
                hashCode = (hashCode * 397) ^ SearchDefId.GetHashCode();
                return hashCode;
            }
        }
    }
}
