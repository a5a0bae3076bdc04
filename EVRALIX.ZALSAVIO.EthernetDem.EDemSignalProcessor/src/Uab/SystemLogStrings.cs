namespace EVRALIX.Uab.Strings
{
    /// <summary>
    /// Log messages (String.Format patterns) of the eDEM packet processor.
    /// </summary>
    internal static class SystemLogStrings
    {
        internal const string LOG_0007_EdemPacketProcessorThreadName = "EdemPacketProcessor {0}";
        internal const string LOG_0008_PacketSumError = "Implant {0}: packet pulse sum {1} is not {2}";
        internal const string LOG_0009_FirstPacket = "First packet rejected ({0}): implant {1} at {2}.{3}";
        internal const string LOG_0010_EdemPacketDuplicateTimestamp = "{0}: duplicate packet at {1}.{2}";
        internal const string LOG_0011_FirstPacket = "{0}: first packet";
        internal const string LOG_0011_NextPacketGapize = "{0}: gap filled up to the packet at {1}.{2}";
        internal const string LOG_0012_NextPacket = "{0}: packet at {1}.{2} (timestamp {3}) is before the expected {4}";
        internal const string LOG_0013_NextPacketGapize = "Packet rejected ({0}): implant {1} at {2}.{3}";
        internal const string LOG_0014_NextPacketHead = "{0}: buffered packets drained";
        internal const string LOG_0016_EdemPacketProcessorTaskLoop = "{0}: pipeline stage did not start within {1} ms";
        internal const string LOG_0017_EdemPacketProcessorCalculatedSampleCollator = "{0}: collator did not start within {1} ms";
        internal const string LOG_0022_EdemSignalProcessor = "{0}: packet loop starting";
        internal const string LOG_0023_EdemPacketProcessor = "{0}: publishing";
        internal const string LOG_0023_FirstPacket = "{0}: first packet at {1}.{2}";
        internal const string LOG_0024_EdemPacketProcessorTaskLoop = "{0}: packet loop ended with {1}";
        internal const string LOG_0025_EdemPacketProcessorTaskLoopCompletion = "{0}: packet loop completed";
        internal const string LOG_0027_EdemPacketPacketProcessorCompletionTimeout = "{0}: completion timed out";
        internal const string LOG_0050_TerminatingExceededAttemptsPacketTimestamps = "{0}: terminating after {1} packet timestamp attempts";
        internal const string LOG_0051_StopEventReceived = "{0}: stop received";
        internal const string LOG_0052_StopEventReceived = "{0}: stop received while waiting";
        internal const string LOG_0053_OneTimeStartTimestampWaiting = "{0}: waiting for the start time";
        internal const string LOG_0054_OneTimeStartTimestampWaiting = "{0}: stop time {1} reached at {2}";
        internal const string LOG_0055_OneTimeStartTimestampWaiting = "{0}: waiting for {1}, now {2}";
        internal const string LOG_0056_OneTimeStartTimestampWaiting = "{0}: {1} s to the start time";
        internal const string LOG_0057_ExternalRequestStop = "{0}: stop requested";
        internal const string LOG_0058_OOM = "{0}: {1}";
        internal const string USER_0020_EdemPacketProcessor_Abortion = "{0}: aborted";
        internal const string USER_0050_PacketInReadFailure = "{0}: reading packets failed ({1})";
        internal const string USER_0059_EdemPacketProcessorExit = "{0}: exit";
        internal const string USER_0060_EdemPacketProcessorTaskLoop_Exit = "{0}: packet loop exit";
        internal const string USER_0066_EdemPacketProcessor_RequestPackets = "{0}: requesting packets";
        internal const string USER_0067_EdemPacketProcessor_Process = "{0}: processing";
        internal const string USER_0084_EdemPacketProcessor_SendPackets = "{0}: sending packets";
        internal const string USER_0179_FirstPacketTimeEarlierThanStartTime = "Source {0}: first packet is earlier than the start time {1}";
        internal const string USER_0180_Exception = "{0}: {1}";
        internal const string USER_0194_AddDataPacketStart = "Implant {0}, source {1}: ";
        internal const string USER_0196_AddDataPacketStartPreSample = "publishing from {2} (pre-sample)";
        internal const string USER_0197_PublishMissing0QueuedPackets = "{0}: {1} packets queued";
        internal const string USER_0198_PublishedMissing0EstimatedFromTimestamp = "Publish time estimated from the timestamp: {0}";
    }
}
