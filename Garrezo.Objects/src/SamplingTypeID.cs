/*
 * Sampling schedule ids: Continuous and two schedules, with SAMPLING_SCHEDULE_ names as
 * equal-valued aliases and Unspecified as -1, outside the 0 to 2 range.
 */
using System.ComponentModel.DataAnnotations;

namespace Garrezo.Objects
{
    public enum SamplingTypeID
    {
        Continuous = 0,
        [Display(Name = "Schedule 1")]
        Schedule1 = 1,
        [Display(Name = "Schedule 2")]
        Schedule2 = 2,
        SAMPLING_SCHEDULE_ANYTIME = Continuous,
        SAMPLING_SCHEDULE_SCHEDULE1 = Schedule1,
        SAMPLING_SCHEDULE_SCHEDULE2 = Schedule2,
        Unspecified = -1,
    }
}
