/*
 * Finds, confirms and clears data tied to algorithm changes, keyed by subject channel id. Clearing
 * takes its cancellation token by ref, a progress reporter and an untyped data argument.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Garrezo.Objects
{
    public interface IAlgorithmDependentData
    {
        IList<long> SubjectChannelIdsWithAlgoChange { get; }
        bool ShouldSaveExperiment();
        void AlgorithmChangeConfirmed(IEnumerable<long> subjectChannelIds);
        AlgorithmDependentDataResult CheckForAlgorithmDependentData(IEnumerable<long> subjectChannelIds);
        void ClearAlgorithmDependentData(ref CancellationToken cancellationToken, IProgress<ProgressStatus> progress, object data);
    }
}
