/*
 * Bridges managed experiment state and native code. It reports whether a subject channel is
 * currently sampling and toggles global video saving. It also holds process-wide single instances
 * of the process manager and of the sampling-control view model, window and host, which stay null
 * until assigned.
 */
using System.Runtime.CompilerServices;
using Garrezo.Log;
using Garrezo.Objects;
using Garrezo.ProcessUtilities;
using Garrezo.UI;
using Garrezo.UI.SamplingControl;

namespace WINAP
{
    public partial class WPFStateInterop : IMainUIState
    {
    }

    public partial class ExperimentNativeInterop : IExperimentNativeInterop
    {
        /// <summary>
        /// A channel with no subject mapping never counts as sampling. For the matched subject, a
        /// scheduled sampling id defers to the sampling manager; otherwise the subject's own
        /// enabled state decides.
        /// </summary>
        public bool IsSubjectChannelSampling(SubjectChannel subjectChannel)
        {
            //Check first if there is subject or subject channel mapping 
            if (!Experiment.CurrExperiment.SubjectChannelToSubjectMap.ContainsKey(subjectChannel.SubjectChannelId))
                return false;
            foreach (var subject in Experiment.CurrExperiment.Subjects)
            {
                if (Experiment.CurrExperiment.SubjectChannelToSubjectMap[subjectChannel.SubjectChannelId] == subject.SubjectId)
                {
                    if (subject.SamplingId != SamplingTypeID.Unspecified)
                        return ClrGlobal.g_SamplingManager.IsScheduleSamplingInProgress(subject.SamplingId);

                    return subject.SamplingState == SamplingStateEnum.Enabled ? true : false;
                }
            }
            return false;
        }
        public void SetGlobalVideoSave(bool value)
        {
            // The native side takes an int flag: 1 saves video, 0 does not.
            P3VID.SetSaveVideo(value == true ? 1 : 0);
        }
    }
}

internal class ProcessManagerSingleton
{
    private static ProcessManager m_ProcessManager = null;

    /// <summary>
    /// Created lazily on the first call and reused afterwards.
    /// </summary>
    public static ProcessManager Instance()
    {
        if (null == m_ProcessManager)
        {
            m_ProcessManager = new ProcessManager();
        }
        return m_ProcessManager;
    }
}

internal class SamplingControlManagedGlobals
{
    public static SamplingControlViewModel viewModel = null;
    public static WpfWindow modelessWindow = null;
    public static WpfWin32Host mdiHost = null;
}

internal partial class SubjectSetupLauncher : ISubjectSetupLauncher
{
}
