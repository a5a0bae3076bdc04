using System.Collections.Generic;
using System.Linq;
using Garrezo.Objects;

namespace WINAP
{
    /// <summary>
    /// The main program's mode as the user interface sees it: acquiring when the native acquire
    /// object is in acquire, reviewing when the native review is open.
    /// </summary>
    public partial class WPFStateInterop
    {
        public unsafe bool InAcquireMode
        {
            get { return Module1.epq(Module1.GetAcquireInstance()) != 0; }
        }

        public bool InReviewMode
        {
            get { return Module1.REVIEW_IsOpen() != 0; }
        }

        public bool InReviewOnlyMode
        {
            get { return Module1.IsExperimentReviewOnly() != 0; }
        }

        public bool InReviewOnlyIdleMode
        {
            get { return InReviewOnlyMode && !InReviewMode; }
        }

        public bool InPureIdleMode
        {
            get { return !InAcquireMode && !InReviewMode; }
        }

        public bool IsSubjectPartOfReview(long subjectID)
        {
            return InReviewMode && Experiment.CurrExperiment != null && Experiment.CurrExperiment.Subjects.Any(s => s.SubjectId == subjectID);
        }

        /// <summary>
        /// A channel's id in the main program is its position in the master channel list; ids not
        /// found are left out.
        /// </summary>
        public List<int> GetGarrezoChannelIds(IEnumerable<long> subjectChannelIds)
        {
            List<long> master = Module1.GetMasterChannelList().Select(c => c.SubjectChannelId).ToList();
            return subjectChannelIds.Select(id => master.IndexOf(id)).Where(index => index >= 0).ToList();
        }
    }

    /// <summary>
    /// The mapping calls fill the native program's own channel, group, graph, alarm and algorithm
    /// tables, which are not rebuilt here; only the calls that reach managed state do work.
    /// </summary>
    public partial class ExperimentNativeInterop
    {
        public void MapDerivedParameters(Experiment experiment, IEnumerable<SubjectChannel> chanMap, bool isReviewMode) { }
        public void MapDigitalDisplays(Experiment experiment, IEnumerable<SubjectChannel> chanMap) { }
        public void MapAlarms(Experiment experiment, IEnumerable<SubjectChannel> chanMap) { }
        public void DoMasterChannelGroupMapProcessing(Experiment experiment, bool isReviewMode, bool getOldToNewMappings, List<int> oldToNewDravadexGroupIdMap, List<int> oldToNewDravadexChanIdMap) { }
        public void SetSampleRates(bool isReviewMode) { }
        public void InitializeAlgorithms() { }
        public void ClearUnusedGroupsAndChannels() { }
        public void DoReviewGraphStructuresDravadexChanSubjIdSync(bool bAnypnmIdChange, ref string setup, List<int> oldToNewDravadexChannelIdMap, List<int> oldToNewDravadexGroupIdMap) { }
        public void DoGraphStructuresDravadexChanSubjIdSync(bool bAnypnmIDChange, List<int> oldToNewDravadexChannelIdMap, List<int> oldToNewDravadexGroupIdMap) { }
        public void SaveAlgorithmAttributesToSubjectChannel(SubjectChannel subjectChannel, bool isReviewMode) { }
        public void MapTriggers(IEnumerable<Subject> subjects, bool isReviewMode) { }
        public void DoSubjectGraphSetupSync(bool isImported) { }
        public void ApplyOlderStructChangesToExperiment() { }
        public void ApplyExperimentChangesToOlderStructs() { }
        public void DoHRVSetupSync(List<int> oldToNewDravadexChannelIdMap) { }
        public void DoTemplateSetupSync(List<int> oldToNewDravadexChannelIdMap) { }
        public void DoDataParserSetupSync(List<int> oldToNewDravadexGroupIdMap) { }
        public void DoSubjectDataReductionSetupSync(List<int> oldToNewDravadexGroupIdMap) { }
        public void DoSubjectDataReductionReviewSetupSync(ref string setup, List<int> oldToNewDravadexGroupIdMap) { }
        public void MapSubjectCameras() { }

        /// <summary>The sampling control window, when it is open, shows the current experiment.</summary>
        public void SyncWithSamplingControl()
        {
            if (SamplingControlManagedGlobals.viewModel != null)
            {
                Module1.SyncSamplingControlWithCurrentExperiment();
            }
        }
    }

    /// <summary>The video settings of the native program (NativeCore here).</summary>
    internal static class P3VID
    {
        public static void SetSaveVideo(int value)
        {
            Module1.SetSaveVideo(value);
        }
    }
}

/// <summary>Opens the native program's subject setup for one subject.</summary>
internal partial class SubjectSetupLauncher
{
    public void LaunchSubjectSetup(long selectedSubjectId)
    {
        Module1.LaunchSubjectSetupWindow(selectedSubjectId);
    }
}
