namespace Garrezo.Objects
{
    /// <summary>
    /// Contextual metadata for SubjectChannels
    /// Now that we're supporting more than one algorithm type per input, we must include
    /// the AlgorithmId.
    /// </summary>
    public class ChannelContextInfo
    {
        #region Fields
        
        private long _subjectChannelId;
        private long _ticksPerSample;
        private int _algoMarkVersion;
        private int _cycleMarkIndex;
        private int _algorithmId;
        #endregion Fields

        #region Constructors

        /// <summary>
        /// All five values are fixed at construction and setters are private, so the hash cannot
        /// change while the instance sits in a dictionary or set.
        /// </summary>
        public ChannelContextInfo(long subjectChannelId, long ticksPerSample, int algoMarksVersion,
            int cycleMarkIndex, int algorithmId)
        {
            SubjectChannelId = subjectChannelId;
            TicksPerSample = ticksPerSample;
            AlgoMarkVersion = algoMarksVersion;
            CycleMarkIndex = cycleMarkIndex;
            AlgorithmId = algorithmId;
        }
        #endregion Constructors

        #region Public Properties

        public long SubjectChannelId
        {
            get { return _subjectChannelId; }
            private set { _subjectChannelId = value; }
        }

        public long TicksPerSample
        {
            get { return _ticksPerSample; }
            private set { _ticksPerSample = value; }
        }

        public int AlgoMarkVersion
        {
            get { return _algoMarkVersion; }
            private set { _algoMarkVersion = value; }
        }

        public int CycleMarkIndex
        {
            get { return _cycleMarkIndex; }
            private set { _cycleMarkIndex = value; }
        }

        public int AlgorithmId
        {
            get { return _algorithmId; }
            private set { _algorithmId = value; }
        }

        #endregion Public Properties

        #region Overrides

        /// <summary>
        /// Hash uses every field but AlgorithmId, which is still compared in Equals. Records
        /// differing only by algorithm stay unequal yet share a hash, so they land in the same
        /// bucket when used as dictionary keys.
        /// </summary>
        public override int GetHashCode()
        {
            // Ignore Algorithm Id
            unchecked
            {
                // Seed 17 and multiplier 397 mix fields in order; swapping two field values
                // usually changes the result. Overflow wraps silently inside unchecked.
                var hash = 17;
                hash = hash * 397 ^ SubjectChannelId.GetHashCode();
                hash = hash * 397 ^ TicksPerSample.GetHashCode();
                hash = hash * 397 ^ AlgoMarkVersion;
                hash = hash * 397 ^ CycleMarkIndex;
                return hash;
            }
        }

        protected bool Equals(ChannelContextInfo other)
        {
            // other must not be null; the public Equals and == screen null before reaching here.
            return (SubjectChannelId == other.SubjectChannelId) &&
                    (TicksPerSample == other.TicksPerSample) &&
                    (AlgoMarkVersion == other.AlgoMarkVersion) &&
                    (CycleMarkIndex == other.CycleMarkIndex) &&
                    (AlgorithmId == other.AlgorithmId);
        }

        public override bool Equals(object obj)
        {
            // Handle the case for null
            if (null == obj) { return false; }

            // Handle the case where objects are reference equals
            if (ReferenceEquals(this, obj)) { return true; }

            // Handle cases where the object is not of the same type
            if (obj.GetType() != GetType()) { return false; }

            return Equals((ChannelContextInfo)obj);
        }

        public static bool operator ==(ChannelContextInfo a, ChannelContextInfo b)
        {
            // if both objects are null or reference equals, then they are equal
            if (ReferenceEquals(a, b)) { return true; }

            // if only a is null (checked by the first statement), then they are not equal
            if (null == (object)a) { return false; }

            // if only b is null (chcked by the first statement), then they are not equal
            if (null == (object)b) { return false; }

            // at this point, a and b are both not null and not reference equals.
            // use the other equals method
            return a.Equals(b);
        }

        public static bool operator !=(ChannelContextInfo a, ChannelContextInfo b)
        {
            // use the above operator and negate the result
            return !(a == b);
        }

        #endregion Overrides
    }
}
