namespace Garrezo.AdvancedSearch.Interfaces
{
    /// <summary>
    /// representation of all the segments for a channel
    /// </summary>
    public interface IChannelSegments
    {
        /// <summary>
        /// get number of segments for this channel. -1 if error
        /// </summary>
        /// <returns></returns>
        long GetNumSegments();

        /// <summary>
        /// get the index'th element of segment. SegmentTime.Invalid if error.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        SegmentTime GetSegmentAt(long index);
    }
}
