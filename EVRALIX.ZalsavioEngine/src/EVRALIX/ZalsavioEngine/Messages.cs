namespace EVRALIX.ZalsavioEngine
{
    /// <summary>
    /// Log and event texts of the sampling path (packet validation, buffering, rejections).
    /// Format items follow the arguments their callers pass.
    /// </summary>
    internal static class Messages
    {
        internal const string ErrorCodeSeparator = " - Error code: ";
        internal const string FirstPacketReceived = "The first data packet was received from the data source.";
        internal const string NoSourcesFound = "No configured data sources were found; sampling cannot start.";
        internal const string ErrorWritingPacket = "Error writing packet to writer '{0}', status {1}.";
        internal const string ProgramWorkerStarted = "Zalsavio sampling worker thread started.";
        internal const string ZalsavioLookupError = "No Zalsavio unit was found at index {0}.";

        internal const string NoActiveDataSource = "The data source is not active.";
        internal const string NoConfiguredDataSource = "The packet does not belong to a configured data source.";
        internal const string DataPacketTooOld = "The packet timestamp is too old.";
        internal const string DataPacketInFuture = "The packet timestamp is in the future.";
        internal const string DataPacketNotUnique = "The packet timestamp is the same as a previous packet.";
        internal const string NullsInPacket = "The packet holds nulls where channel data or ids should be.";
        internal const string TooManyTimeSacs = "Too many time slots are held.";
        internal const string MissingSubjectChannel = "The packet is missing a required channel.";
        internal const string NoMatchingSubjectChannel = "The packet holds a channel that is not configured.";
        internal const string SampleRateMismatch = "The channel sample count does not match its sample rate.";
        internal const string OneHzNotAlignedTOS = "A 1 Hz channel is not on the top of a second.";
        internal const string UnknownReason = "Unknown reason.";
        internal const string PacketRejectionLogEntry = "Packet rejected: {0} Source: {1} Timestamp: {2}";

        internal const string SampleRateMismatch1HzChnlMsg = " Channel {0}: rate {1} Hz expects 1 sample, got {2}.";
        internal const string SampleRateMismatchNon1HzChnlMsg = " Channel {0}: rate {1} Hz expects rate/10 samples, got {2}.";
        internal const string TopOfSecondMsg = " Channel {0}: 1 Hz sample is not on the top of a second.";

        internal const string PigPenFutureTimestampMsg = " Source {0}: timestamp {1:o} is in the future ({2:o}).";
        internal const string PigPenRecentTimestampMsg = " Source {0}: timestamp {1:o} is older than the latest held {2:o}.";
        internal const string PigPenLastSentTimestampMsg = " Source {0}: timestamp {1:o} is not later than the last sent {2:o}.";
        internal const string PigPenDataPacketsEmptyErrorMsg = "The time slot {0} has no data packets.";
        internal const string PigPenOldTimeSacErrorMsg = "The time slot {0} is not later than the last sent {1}.";
        internal const string PigPenBufferedPacketsUsed = "{0} buffered packets used; {1} packets sent from {2:o}.";
        internal const string ZalsavioEnginePackets_TooManyTimeSacsMsg = "Too many time slots held; dropping slot {0} with {1} packets.";
    }
}
