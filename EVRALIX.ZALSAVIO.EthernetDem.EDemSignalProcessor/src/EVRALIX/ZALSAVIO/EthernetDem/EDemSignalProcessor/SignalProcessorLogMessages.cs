namespace EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor
{
    /// <summary>
    /// Log messages (String.Format patterns) of the telemetry channel processor.
    /// </summary>
    internal static class SignalProcessorLogMessages
    {
        internal const string DetectorMethodEnter = "Detector for implant {0} created";
        internal const string DetectorIOException = "Detector cannot write {0}: {1}";
        internal const string DetectorIdMismatch = "Pulse data of implant {0} given to the detector of {1}";
        internal const string DetectorThreadAbort = "Detector {0}: process thread aborted";
        internal const string FlushAuxChannelsEnter = "Detector {0}: flushing auxiliary channels ({1})";
        internal const string FlushSeparatorFailed = "Detector {0}: flushing the separator failed ({1})";
        internal const string FlushAuxChannelsFailed = "Detector {0}: flushing auxiliary channels failed ({1})";
        internal const string ProcessThreadStarting = "Detector {0}: process thread starting";
        internal const string ProcessThreadExiting = "Detector {0}: process thread exiting";
        internal const string ProcessThreadExitUnexpected = "Detector {0}: process thread ended with {1}";
        internal const string UnexpectedExceptionInProcessThread = "Detector {0}: unexpected exception in the process thread: {1}";
        internal const string ProcessHandleGap = "Detector {0}: gap {1} ({2})";
        internal const string ProcessHandleSig4 = "Detector {0}: end of data";
        internal const string ProcessBadSample = "Detector {0}: bad sample of {1} words";
        internal const string ProcessSkipGapFromZeroPulse = "Detector {0}: gap skipped after a zero pulse";
        internal const string ProcessSkipGapTooBig = "Detector {0}: gap {1} too big, skipped";
        internal const string ProcessProcessSampleErrorInSkip = "Detector {0}: sample error while skipping ({1})";
        internal const string ProcessProcessSampleError = "Detector {0}: sample error ({1})";
        internal const string ReadPipeFailed = "Detector {0}: reading the pipe failed ({1})";
        internal const string EnqueueTimestampInTheFuture = "Detector {0}: timestamp {1} is later than now {2}";
        internal const string EnqueueTimestampBadClock = "Detector {0}: timestamp {1} is before the earliest start {2}";
        internal const string EnqueueTimestampInitialState = "Detector {0}: start time {1}";
        internal const string UnexpectedTimestampSequence = "Detector {0}: packet {1}.{2} where {3}.{4} was expected";
        internal const string ImplantPacketLag = "Detector {0}: packets lag behind";
        internal const string SequenceGapOverflow = "Packet sequence gap too large";
        internal const string EnqueuePulseWriteFailed = "Detector {0}: writing pulses failed ({1})";
        internal const string EnqueuePulseFlushFailed = "Detector {0}: flushing pulses failed ({1})";
        internal const string ImplantAbortFailed = "Detector {0}: abort failed";
    }

    /// <summary>
    /// Exception messages of the packet processor.
    /// </summary>
    internal static class ExceptionStrings
    {
        internal const string EX_0005_aDemPacketProcessor_DataQueueNotDetectorInstance = "Packet processor {0}: the data queue is not the detector's";
    }
}
