namespace Garrezo.UI.SamplingControl
{
    /// <summary>
    /// Interface used for alerting the user if the samples they are click on exceed a max allowed. 
    /// </summary>
    public interface ISamplingCountRestrictions
    {
        /// <summary>
        /// The argument counts only the additional subjects, and the method returns a bool.
        /// </summary>
        bool AlertToSubjectLimitExceeded(int additionalSubjectsToStartSampling);
    }
}
