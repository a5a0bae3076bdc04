/*
 * Identifies a hardware channel by three values and gives it value equality. Two separately built
 * instances with the same three values compare equal and hash alike, so they can serve as
 * dictionary or set keys. All three properties are marked for data-contract serialization even
 * though their setters are private.
 */
using System;
using System.Runtime.Serialization;

namespace Garrezo.Objects
{
    [DataContract()]
    public class  HardwareChannelIdInfo : IEquatable<HardwareChannelIdInfo>
    {
        public HardwareChannelIdInfo(Guid zalsavioId, long sourceId, int zalsavioChannelIndex)
        {
            ZalsavioId = zalsavioId;
            SourceId = sourceId;
            ZalsavioChannelIndex = zalsavioChannelIndex;
        }

        [DataMember()]
        public Guid ZalsavioId { get; private set; }

        [DataMember()]
        public long SourceId { get; private set; }

        [DataMember()]
        public int ZalsavioChannelIndex { get; private set; }

        public override int GetHashCode()
        {
            // XOR of the three hashes keeps equal instances hashing alike, which Dictionary and
            // HashSet need; unequal instances may still collide.
            return ZalsavioId.GetHashCode() ^ SourceId.GetHashCode() ^ ZalsavioChannelIndex.GetHashCode();
        }

        // For IEquatable semantics
        public bool Equals(HardwareChannelIdInfo other)
        {
            return this.ZalsavioId.Equals(other.ZalsavioId) && this.SourceId.Equals(other.SourceId) && this.ZalsavioChannelIndex.Equals(other.ZalsavioChannelIndex);
        }

        // For overriding object.Equals()
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }

            // Requires the exact same runtime type, so a derived-type instance never equals a base
            // instance even with matching values.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            return Equals((HardwareChannelIdInfo)obj);
        }

        public static bool operator ==(HardwareChannelIdInfo a, HardwareChannelIdInfo b)
        {
            // Handles the same instance, including both operands being null, before any member is
            // read.
            if (object.ReferenceEquals(a, b))
            {
                return true;
            }

            // Casting to object makes this a reference check instead of calling this operator
            // again.
            if ((object)a == null || (object)b == null)
            {
                return false;
            }

            return a.Equals(b);
        }

        public static bool operator !=(HardwareChannelIdInfo a, HardwareChannelIdInfo b)
        {
            return !(a == b);
        }
    }
}
