/*
 * Counts the digital displays used by a whole experiment: the sum over its subjects, plus one when
 * the timer is active. Example: subjects with 10 and 5 displays and an Up timer give 16.
 */
using System.Linq;
using Garrezo.Objects;

namespace Garrezo.UI.SubjectConfig
{
    public static class ExperimentExtensions
    {
        public static int GetDigitalDisplayCount(this Experiment experiment)
        {
            int digitalDisplayCount = experiment.Subjects.Sum(s => s.GetDigitalDisplayCount());
            if (experiment.DigitalDisplayParameters.TimerCondition != TimerCondition.None)
            {
                ++digitalDisplayCount;
            }
            return digitalDisplayCount;
        }
    }
}
