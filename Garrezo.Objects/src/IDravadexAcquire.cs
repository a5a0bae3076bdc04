/*
 * Switches between acquire and idle, updates group data for subject ids on start or stop, checks
 * overdue scheduled logging, and verifies, starts and stops video.
 */
using System.Collections.Generic;

namespace Garrezo.Objects
{
    public interface IDravadexAcquire
    {
        bool TransitionToAcquire();
        void TransitionToIdle();
        void UpdateGroupData(IList<long> subjectIds, bool isStart);
        void CheckForOverdueScheduledLoggingIntervals();
        bool VerifyVideoConfiguration();
        void StartVideo();
        void StopVideo();
    }
}
