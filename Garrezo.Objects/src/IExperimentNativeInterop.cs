/*
 * Maps an Experiment's subjects and channels onto derived parameters, digital displays, alarms,
 * triggers, cameras and sample rates. It also keeps graph, HRV, template, data parser and data
 * reduction setups in line with changed channel and group ids. Several members take an
 * isReviewMode flag, so the caller chooses review or non-review handling per call.
 */
using System.Collections.Generic;

namespace Garrezo.Objects
{
    public interface IExperimentNativeInterop
    {
        void MapDerivedParameters(Experiment experiment, IEnumerable<SubjectChannel> chanMap, bool isReviewMode);
        void MapDigitalDisplays(Experiment experiment, IEnumerable<SubjectChannel> chanMap);
        void MapAlarms(Experiment experiment, IEnumerable<SubjectChannel> chanMap);
        /// <summary>
        /// The two List&lt;int&gt; parameters carry old-to-new group and channel id maps, and
        /// getOldToNewMappings is passed alongside them. The same list types reappear in the sync
        /// methods below.
        /// </summary>
        void DoMasterChannelGroupMapProcessing(Experiment experiment, bool isReviewMode, bool getOldToNewMappings,
                                               List<int> oldToNewDravadexGroupIdMap, List<int> oldToNewDravadexChanIdMap);
        void SetSampleRates(bool isReviewMode);
        void InitializeAlgorithms();
        void ClearUnusedGroupsAndChannels();
        void SyncWithSamplingControl();
        /// <summary>
        /// Because setup is passed by ref, the implementation can replace the caller's setup
        /// string, not just read it. The same holds for DoSubjectDataReductionReviewSetupSync.
        /// </summary>
        void DoReviewGraphStructuresDravadexChanSubjIdSync(bool bAnypnmIdChange, ref string setup, List<int> oldToNewDravadexChannelIdMap,
                                                      List<int> oldToNewDravadexGroupIdMap);

        void DoGraphStructuresDravadexChanSubjIdSync(bool bAnypnmIDChange, List<int> oldToNewDravadexChannelIdMap, List<int> oldToNewDravadexGroupIdMap);
        void SaveAlgorithmAttributesToSubjectChannel(SubjectChannel subjectChannel, bool isReviewMode);
        void MapTriggers(IEnumerable<Subject> subjects, bool isReviewMode);
        void DoSubjectGraphSetupSync(bool isImported);
        void ApplyOlderStructChangesToExperiment();
        void ApplyExperimentChangesToOlderStructs();
        void DoHRVSetupSync(List<int> oldToNewDravadexChannelIdMap);
        void DoTemplateSetupSync(List<int> oldToNewDravadexChannelIdMap);
        void DoDataParserSetupSync(List<int> oldToNewDravadexGroupIdMap);
        void DoSubjectDataReductionSetupSync(List<int> oldToNewDravadexGroupIdMap);
        void DoSubjectDataReductionReviewSetupSync(ref string setup, List<int> oldToNewDravadexGroupIdMap);
        void MapSubjectCameras();
        void SetGlobalVideoSave(bool value);
    }
}
