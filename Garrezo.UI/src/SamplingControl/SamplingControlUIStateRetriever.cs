/*
 * Answers the sampling manager's questions about whether a schedule or continuous sampling has
 * subjects ready, by reading the state of the SamplingControlViewModel it was created with.
 */
namespace Garrezo.UI.SamplingControl
{
    class SamplingControlUIStateRetriever : SamplingManager.ISamplingControlStateRetriever
    {
        public SamplingControlUIStateRetriever( SamplingControlViewModel samplingControlViewModel )
        {
            SamplingControlViewModel = samplingControlViewModel;
        }

        private SamplingControlViewModel SamplingControlViewModel { get; set; }

        /// <summary>
        /// A schedule needs both assigned subjects and CanSwitchSampling. Continuous needs at least
        /// one continuous subject that is not sampling. Any other type gives false.
        /// </summary>
        public bool AreAnySubjectsAssigned( Objects.SamplingTypeID scheduleType )
        {
            switch ( scheduleType )
            {
                case Objects.SamplingTypeID.Schedule1:
                    return SamplingControlViewModel.Schedule1.AreAnySubjectsAssigned() && SamplingControlViewModel.Schedule1.CanSwitchSampling;
                case Objects.SamplingTypeID.Schedule2:
                    return SamplingControlViewModel.Schedule2.AreAnySubjectsAssigned() && SamplingControlViewModel.Schedule2.CanSwitchSampling;
                case Objects.SamplingTypeID.Continuous:
                    return SamplingControlViewModel.AreAnySubjectsContinuous();
                default: return false;
            }
        }
    }
}
