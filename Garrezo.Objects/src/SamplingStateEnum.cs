/*
 * Sampling states. DataAnnotations Display attributes give SamplingError the display name "Error"
 * and Waiting the display name "Waiting...".
 */
using System.ComponentModel.DataAnnotations;

namespace Garrezo.Objects
{
    public enum SamplingStateEnum
    {
        Inactive,
        Sampling,
        [Display(Name = "Error")]
        SamplingError,
        [Display(Name = "Waiting...")]
        Waiting,
        Error,
        Enabled,
        // States the sampling manager (025) gives a subject.
        Ready,
        Discovering,
        Producing,
        Unable,
        NotSampling,
        InProgress,
        Completed
    }
}
