namespace Garrezo.ProcessUtilities
{
	/// <summary>
	/// These calls are used while actively recording to disk.
	/// The Push() method will keep the system from sleeping for the duration of the recording.
	/// To use GarrezoSamplingMode, simply bracket your recording in a try / finally pair like so:
	///		try
	///		{
	///			GarrezoSamplingMode.Push();
	///			// recording
	///		}
	///		finally
	///		{
	///			// resume normal operation
	///			GarrezoSamplingMode.Pop();
	///		}
    /// </summary>
    public static class GarrezoSamplingMode
	{
		/// <summary>
		/// Holds the state returned by the last Push; a second Push without a Pop overwrites it, so
		/// nested pushes do not restore correctly.
		/// </summary>
		private static uint _previousState = 0;

		/// <summary>
		/// Use before recording to prevent the system from shutting down.
		/// </summary>
		public static void Push()
		{
			// ES_CONTINUOUS keeps the flag in force until the next call on this thread, so Pop
			// must run on the same thread.
			_previousState = NativeMethods.SetThreadExecutionState( (uint)(ThreadExecutionStateEnum.ES_CONTINUOUS | ThreadExecutionStateEnum.ES_SYSTEM_REQUIRED) );
		}
		/// <summary>
		/// Used to restore default operating conditions.
		/// </summary>
		public static void Pop()
		{
			NativeMethods.SetThreadExecutionState( _previousState );
		}
	}
}
