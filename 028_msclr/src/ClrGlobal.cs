/// <summary>
/// Shared static slots start null and are filled elsewhere. Readers must handle null.
/// </summary>
internal class ClrGlobal
{
	public ClrGlobal()
	{
	}

	public static Garrezo.Objects.ProcessMonitor g_Monitor = null;

	public static ProcMonLogger g_ProcMonLogger = null;

	public static Garrezo.Objects.BufferedResultsDatabase g_BufferedResultsDB = null;

	public static Garrezo.SamplingManager.SamplingManagerInstance g_SamplingManager = null;

	public static System.Windows.Application g_App = null;

	public static Garrezo.WaveformFile.WaveformDatasetReader ACQ_FileReader = null;
}
