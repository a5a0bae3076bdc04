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

	// Held in a nested class: a type with a WPF-typed field does not load where WPF is missing (Mono),
	// and the non-WPF entry points use the other slots.
	public static System.Windows.Application g_App { get { return WpfSlot.App; } set { WpfSlot.App = value; } }

	private static class WpfSlot
	{
		public static System.Windows.Application App = null;
	}

	public static Garrezo.WaveformFile.WaveformDatasetReader ACQ_FileReader = null;
}
