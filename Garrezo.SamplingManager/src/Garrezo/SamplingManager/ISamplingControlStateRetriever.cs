using Garrezo.Objects;

namespace Garrezo.SamplingManager {
    /// <summary>
    /// interface to provide Sampling State info to support guarding reset of configuration
    /// while sampling
    /// </summary>
    public interface ISamplingControlStateRetriever {
        /// <summary>
        /// Used to refuse a configuration reset while sampling of this schedule type has subjects
        /// assigned.
        /// </summary>
        bool AreAnySubjectsAssigned(SamplingTypeID scheduleType);
    }
}
