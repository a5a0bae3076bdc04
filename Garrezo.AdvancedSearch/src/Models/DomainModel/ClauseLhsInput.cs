/*
 * Holds one operand of a clause: which algorithm instance (id and index) and which parameter to
 * read, over which range and at what offset. It compares and hashes by all five values, and its
 * memberwise Clone yields a fully independent copy because every property is a value type.
 */
using System.Runtime.Serialization;

namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    [DataContract]
    public class ClauseLhsInput
    {
        [DataMember]
        public int AlgoId { get; set; }
        [DataMember]
        public int AlgoIndex { get; set; }
        [DataMember]
        public int ParamId { get; set; }
        [DataMember]
        public ERange Range { get; set; }
        [DataMember]
        public int RangeOffset { get; set; }


        /// <summary>
        /// Only the algo id is required; the defaults are index 0, parameter 0, the cycle range and
        /// offset 0.
        /// </summary>
        public ClauseLhsInput(int algoId, int algoIndex = 0, int paramId = 0, ERange range = ERange.ECycle, int rangeOffset = 0)
        {
            AlgoId = algoId;
            AlgoIndex = algoIndex;
            ParamId = paramId;
            Range = range;
            RangeOffset = rangeOffset;
        }

        /// <summary>
        /// Assumes other is not null, which the public Equals checks.
        /// </summary>
        protected bool Equals(ClauseLhsInput other)
        {
            return (AlgoId == other.AlgoId)
                && (AlgoIndex == other.AlgoIndex) && (ParamId == other.ParamId) && (Range == other.Range) && (RangeOffset == other.RangeOffset);
        }

        public object Clone()
        {
            return MemberwiseClone();
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((ClauseLhsInput)obj);
        }

        public override int GetHashCode()
        {
            return (((((((AlgoId * 397) ^ AlgoIndex) * 397) ^ ParamId) * 397) ^ (int)Range) * 397) ^ RangeOffset;
        }
    }
}
