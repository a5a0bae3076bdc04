/*
 * Read-only queries on the main UI's review, acquire and idle modes and on a subject's review
 * membership, plus conversion of subject channel ids to Garrezo channel ids.
 */
using System;
using System.Collections.Generic;

namespace Garrezo.Objects
{
    public interface IMainUIState
    {
        Boolean InReviewMode { get; }
        Boolean InAcquireMode { get; }
        Boolean InReviewOnlyMode { get; }
        Boolean IsSubjectPartOfReview (Int64 subjectID);
        Boolean InReviewOnlyIdleMode { get; }
        List<int> GetGarrezoChannelIds(IEnumerable<Int64> subjectChannelIds);
        Boolean InPureIdleMode { get; }
    }
}
