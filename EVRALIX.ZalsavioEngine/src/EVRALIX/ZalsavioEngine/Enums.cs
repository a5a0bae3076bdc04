namespace EVRALIX.ZalsavioEngine
{
	/// <summary>
	/// Returns a value stating data status of <see cref="ZalsavioUnit"/>.
	/// </summary>
	public enum ZalsavioUnitSourceStatus
	{
		/// <summary>ZalsavioUnit communicated with Physiological Data Source.</summary>
		Connected = 0,

		/// <summary>ZalsavioUnit could not communicate with Physiological Data Source.</summary>
		Disconnected = 1,
	}

    /// <summary>
    /// Enum that lists the severity of a log message sent to ZalsavioEngineLogMessage event
    /// </summary>
    public enum ZalsavioEngineSeverity
    {
        /// <summary>None.</summary>
        None = 0,
        /// <summary>Just some Info</summary>
        Info = 1,
        /// <summary>Warning logged - nothing is wrong though</summary>
        Warning = 2,
        /// <summary>Error logged - something is wrong</summary>
        Error = 3,
        /// <summary>An error which has caused a crash</summary>
        Fatal = 4,
        /// <summary>Not an error but possible notice of a potential issue</summary>
        Notify = 5,
    }

	/// <summary>
	/// Various enums used by ZalsavioEngine.
	/// </summary>
    public static class Enums
    {
		/// <summary>
		/// Specifies why a packet was rejected by the ZalsavioEngine.
		/// </summary>
		public enum PacketRejectionType
        {
            /// <summary>Packet timestamp is too old.</summary>
            PacketTooOld,
            /// <summary>Packet timestamp is in the future.</summary>
            PacketInFuture,
            /// <summary>Reserved - Packet timestamp is the same as previous.</summary>
            PacketNotUnique,
            /// <summary>Reserved - No data sources are active.</summary>
            NoActiveDataSource,
            /// <summary>The packet does not contain a channel map that matches a configured datasource.</summary>
            NoConfiguredDataSource,
            /// <summary>The packet contained nulls where channel data or channel ID should be.</summary>
            NullsInPacket,
            /// <summary>The packet was missing a required channel.</summary>
            MissingSubjectChannel,
            /// <summary>The packet contained a rogue channel, without a match to a configured NDR channel.</summary>
            NoMatchingSubjectChannel,
            /// <summary>The sample rate for each channel was wrong.</summary>
            SampleRateMismatch,
            /// <summary>The packet contained too many time sync packets in the packet. Only enabled when NDR data is on.</summary>
            TooManyTimeSacs,
			/// <summary>The packet contains a 1 Hz channel, but it does not represent a top of second.</summary>
			OneHzNotAlignedTos,
        }

		/// <summary>
		/// Used to communicate to consumers whether they should open/close a user dialog wait.
		/// </summary>
		public enum WaitUserDialogAction
        {
            /// <summary>The consumer should open a user wait dialog.</summary>
            Open,
            /// <summary>The consumer should close the open user wait dialog.</summary>
            Close
        };

    }
}
