/*
 * Holds the native interop, UI mode state and derived-parameter factory that Initialize stores,
 * and pushes the current experiment's configuration to the native side. Initialize has to run
 * first, because every other member uses the references it stores. All four MapExperimentConfig
 * overloads lead to one method, which stops early when there is no current experiment, or in
 * review or acquire mode after a partial mapping. Otherwise it runs the full mapping, where two
 * subject lists filled by channel group processing decide whether the parser, data reduction,
 * template and HRV sync steps run.
 */
using Garrezo.Objects;
using System.Collections.Generic;
using System.Linq;

namespace Garrezo.Objects
{
    /// <summary>
    /// Class used to group all common gateways between native and c#  
    /// </summary>
    public static class ExperimentGateway
    {
        #region Properties

        private static IMainUIState MainUIState { get; set; }
        private static IExperimentNativeInterop NativeInterop { get; set; }
        public static IDerivedParameterFactory DerivedParameterFactory { get; private set; }

        #endregion

        #region Publics

        /// <summary>
        /// Stores the references without null checks, and a later call replaces them.
        /// </summary>
        public static void Initialize(IExperimentNativeInterop nativeInterop, IMainUIState mainUIState, IDerivedParameterFactory derivedParameterFactory)
        {
            NativeInterop = nativeInterop;
            MainUIState = mainUIState;
            DerivedParameterFactory = derivedParameterFactory;
        }

        public static void MapExperimentConfig()
        {
            // The cast picks the settings overload, since a bare null would match both
            // single-argument overloads.
            MapExperimentConfig((IExperimentImportSettingsMapper)null);
        }

        public static void MapExperimentConfig(bool isFromHwConfigOrSubjSetup)
        {
            MapExperimentConfig(null, isFromHwConfigOrSubjSetup);
        }

        public static void MapExperimentConfig(IExperimentImportSettingsMapper settings)
        {
            MapExperimentConfig(settings, false);
        }

        /// <summary>
        /// Review mode is checked before acquire mode, so if both flags are set, only the
        /// review-only mapping runs.
        /// </summary>
        public static void MapExperimentConfig(IExperimentImportSettingsMapper settings, bool isFromHwConfigOrSubjSetup)
        {
            if (Experiment.CurrExperiment == null)
                return;

            if (FromReviewOnlyMapping())
                return;

            if (FromAcquireOnlyMapping())
                return;

            // Both lists are passed empty to the native call, and only entries it adds can make
            // needs_parser_setup true later.
            List<int> subj_needing_parser_setup = new List<int>();
            List<int> subj_needing_template_or_hrv_setup = new List<int>();
            NativeInterop.DoMasterChannelGroupMapProcessing(Experiment.CurrExperiment, false, isFromHwConfigOrSubjSetup,
                                                            subj_needing_parser_setup, subj_needing_template_or_hrv_setup);

            // Settings are null when reached from the parameterless or bool overloads, so import
            // settings are applied only when a mapper is supplied, and against the channel map as
            // it stands after group processing.
            if (settings != null)
            {
                settings.MapImportSettingsToExperiment(Experiment.CurrExperiment.GetChannelMap());
            }

            // The query is deferred, so each native call that enumerates it walks the subjects'
            // channels again.
            IEnumerable<SubjectChannel> subjectChannels = Experiment.CurrExperiment.Subjects.SelectMany(client => client.Channels);
            NativeInterop.MapDerivedParameters(Experiment.CurrExperiment, subjectChannels, MainUIState.InReviewMode);

            NativeInterop.MapDigitalDisplays(Experiment.CurrExperiment, subjectChannels);
            NativeInterop.MapAlarms(Experiment.CurrExperiment, subjectChannels);
            NativeInterop.SetSampleRates(false);
            NativeInterop.InitializeAlgorithms();
            NativeInterop.MapSubjectCameras();
            NativeInterop.SetGlobalVideoSave(Experiment.CurrExperiment.GlobalSettings.GlobalVideoSave);
            NativeInterop.ClearUnusedGroupsAndChannels();
            NativeInterop.SyncWithSamplingControl();

            // An empty parser list skips both review-section rewrites and every parser, data
            // reduction, template and HRV sync below.
            bool needs_parser_setup = subj_needing_parser_setup.Count > 0;

            NativeInterop.DoGraphStructuresDravadexChanSubjIdSync(needs_parser_setup, subj_needing_template_or_hrv_setup, subj_needing_parser_setup);

            string reviewSetupConfigSection = Experiment.CurrExperiment.GraphSetup3ReviewConfigSection;

            if (needs_parser_setup == true)
            {
                // The review graph section is passed by ref and copied back, but only when it is
                // non-empty, so an empty section stays as it was.
                if (!string.IsNullOrEmpty(reviewSetupConfigSection))
                {
                    NativeInterop.DoReviewGraphStructuresDravadexChanSubjIdSync(needs_parser_setup, ref reviewSetupConfigSection,
                                                                           subj_needing_template_or_hrv_setup, subj_needing_parser_setup);

                    Experiment.CurrExperiment.GraphSetup3ReviewConfigSection = reviewSetupConfigSection;
                }
            }


            if (needs_parser_setup)
            {
                // The template and HRV syncs get the template list yet run only inside this block,
                // so a template-only subject with an empty parser list gets neither.
                NativeInterop.DoSubjectDataReductionSetupSync(subj_needing_parser_setup);

                reviewSetupConfigSection = Experiment.CurrExperiment.DataReductionSetupReviewConfigSection;

                if (!string.IsNullOrEmpty(reviewSetupConfigSection))
                {
                    NativeInterop.DoSubjectDataReductionReviewSetupSync(ref reviewSetupConfigSection, subj_needing_parser_setup);

                    Experiment.CurrExperiment.DataReductionSetupReviewConfigSection = reviewSetupConfigSection;
                }

                NativeInterop.DoDataParserSetupSync(subj_needing_parser_setup);

                NativeInterop.DoTemplateSetupSync(subj_needing_template_or_hrv_setup);
               
                NativeInterop.DoHRVSetupSync(subj_needing_template_or_hrv_setup);
            }

            // This step and the post-mapping operations run on every full mapping, whether or not
            // parser setup was needed.
            NativeInterop.DoSubjectGraphSetupSync(Experiment.CurrExperiment.GlobalSettings.IsImported);

            Experiment.CurrExperiment.DoPostMappingOperations();
        }

        public static void SaveAcquisitionState()
        {
            Experiment.CurrExperiment.SaveExperiment(MainUIState.InReviewMode);
        }


        public static void ApplyOlderStructChangesToExperiment()
        {
            NativeInterop.ApplyOlderStructChangesToExperiment();
        }

        public static void ApplyExperimentChangesToOlderStructs()
        {
            NativeInterop.ApplyExperimentChangesToOlderStructs();
        }

        #endregion

        #region Privates

        /// <summary>
        /// Returning true makes the caller stop, so review mode only remaps derived parameters and
        /// triggers and syncs graph structures with null lists and no parser setup.
        /// </summary>
        private static bool FromReviewOnlyMapping()
        {
            if (MainUIState.InReviewMode == true)
            {
                IEnumerable<SubjectChannel> subjectChannels = Experiment.CurrExperiment.Subjects.SelectMany(client => client.Channels);
                NativeInterop.MapDerivedParameters(Experiment.CurrExperiment, subjectChannels, true);
                NativeInterop.MapTriggers(Experiment.CurrExperiment.Subjects, true);

                NativeInterop.DoGraphStructuresDravadexChanSubjIdSync(false, null, null);

                return true;
            }

            return false;
        }

        /// <summary>
        /// In acquire mode, only digital displays and alarms are remapped, and true ends the
        /// caller's mapping.
        /// </summary>
        private static bool FromAcquireOnlyMapping()
        {
            if (MainUIState.InAcquireMode == true)
            {
                IEnumerable<SubjectChannel> subjectChannels = Experiment.CurrExperiment.Subjects.SelectMany(client => client.Channels);
                NativeInterop.MapDigitalDisplays(Experiment.CurrExperiment, subjectChannels);
                NativeInterop.MapAlarms(Experiment.CurrExperiment, subjectChannels);
                return true;
            }

            return false;
        }

        #endregion
    }
}
