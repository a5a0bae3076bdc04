namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
    /// <summary>
    /// Class defines a range of ints which can be linearily mapped to an alternate range which 
    /// does not overlap the input range.  If the input range is {start, start + 1, ... , start + n -1}, 
    /// the mapped range will be {f(start), f(start + 1), ..., f(start + n -1)}, where f is a mapping function 
    /// which returns an int within the mapped range, but outside of the input range.  To use this mapper, simply create a 
    /// MapRange object and pass it to the DacssEvtMap* object that is being reported via a EVRALIX.Utility.Logging function.
    /// </summary>
    public class MappedRange
    {
        /// <summary>
        /// The start of the range in actual code space
        /// </summary>
        private readonly int _start;

        /// <summary>
        /// The end of the range in actual code space
        /// </summary>
        private readonly int _end;

        /// <summary>
        /// The offset from the start of the range
        /// </summary>
        private readonly int? _offset;

        /// <summary>
        /// Constructor for the range of codes to map
        /// </summary>
        /// <param name="start"> start of contiguous actual source range </param>
        /// <param name="end"> end of contiguous actual source range </param>
        /// <param name="offset"> The distance between the end of the range and the start of the mapped region of codes </param>
        public MappedRange(int start, int end, int? offset = null)
        {
            // Start and end are not ordered or checked; Map assumes end is greater than start.
            this._start = start;
            this._end = end;

            if (offset != null)
            {
                // A null offset means codes are already zero-based within the range.
                this._offset = offset;
            }
        }

        /// <summary>
        /// Maps an actual byte code (from range start to end inclusive) to a linearly mapped code
        /// in a another contiguous range in which the first code maps to a value greater that end by
        /// the specified offset
        /// </summary>
        /// <param name="code"> code to map </param>
        /// <returns> Returns the mapped code, or the original code if offset is ill-formed </returns>
        public int Map(int code)
        {
            // Out-of-range codes map to end, so end itself is never reached by an in-range code;
            // the valid index runs from 0 to end - start - 1.
            var mapped = this._end;
            var unmapped = this._offset == null ? code : code - (int)this._offset;

            // E.g. start 100, end 110, offset 500: code 503 gives 3, mapped to 103; code 510 gives
            // 10, not below 10, so end 110 is returned.
            if (unmapped < (this._end - this._start) && unmapped >= 0)
            {
                mapped = this._start + unmapped;
            }

            return mapped;
        }

        /// <summary>
        /// Maps from the logical code to the original code, without range checking
        /// </summary>
        /// <param name="code"> code to map </param>
        /// <returns> Returns the mapped code, or the original code if offset is ill-formed </returns>
        public int MapToOriginal(int code)
        {
            // Not the inverse of Map: e.g. start 100, offset 500, code 3 gives 503 - 100 = 403,
            // and no range is checked.
            var mappedCode = this._offset == null ? code : code + (int)this._offset;
            return mappedCode - this._start;
        }

        /// <summary>
        /// Map start field
        /// </summary>
        public int Start
        {
            get { return this._start; }
        }

        /// <summary>
        /// Map end field
        /// </summary>
        public int End
        {
            get { return this._end; }
        }

        /// <summary>
        /// Gets Offset.
        /// </summary>
        public int? Offset
        {
            get { return this._offset; }
        }
    }
}
