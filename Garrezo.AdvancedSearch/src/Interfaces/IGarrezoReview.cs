using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Models.DomainModel;

namespace Garrezo.AdvancedSearch.Interfaces
{
    /// <summary>
    /// Filled by GetAlgoMarksInfo and marshalled to and from native code, so the field order and
    /// types must match the native layout.
    /// </summary>
    public struct MarkLabel
    {
        public UInt32 Type;

        /// <summary>
        /// Marshalled as an ANSI string pointer. Non-ANSI characters may not survive the round
        /// trip.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public string Label;

        public UInt32 Color;

        /// <summary>
        /// Marshalled as a 4-byte Win32 BOOL, not a one-byte bool.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool Enabled;
    }

    /// <summary>
    /// Interface to Garrezo Review
    /// One interpreted must be installed before making calls on the interface.
    /// The interpreter will set the Garrezo Review pointer used to route calls
    /// </summary>
    public interface IGarrezoReview
    {
        /// <summary>
        /// Load the passed configuration into Review
        /// </summary>
        /// <param name="reviewConfig"></param>
        /// <returns></returns>
        void LoadReviewConfig(IReviewConfig reviewConfig);

        /// <summary>
        /// Make the necessary index calls for Garrezo Review's Text Layout Services (TLS)
        /// If TLS is not used, then the return value has no effect (Review simply returns)
        /// </summary>
        /// <returns></returns>
        bool TlsSetThreadIndexValue();

        /// <summary>
        /// Force a data sync operation on this system (sync data to elapsed cursor time)
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="i64CursorTime"></param>
        /// <param name="i64StartTime"></param>
        /// <param name="i64EndTime"></param>
        void SyncData(long channelId, long i64CursorTime, long i64StartTime, long i64EndTime);

        /// <summary>
        /// Force channel in Garrezo to refresh and redraw its primary image
        /// List of channels is in this SearchConfig
        /// </summary>
        /// <param name="channelId"></param>
        void RedrawChannel(long channelId);

        /// <summary>
        /// Get logging rate in string form
        /// </summary>
        /// <returns>String dump of logging rate</returns>
        string GetLoggingRate();

        /// <summary>
        /// Return the original, unsampled data in a buffer
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="iPresentation"></param>
        /// <param name="lStartTime"></param>
        /// <param name="lEndTime"></param>
        /// <param name="afSampleData"></param>
        /// <returns>Return Number of samples in buffer, 0 if error</returns>
        long GetSampleData(long channelId, int iPresentation, long lStartTime, long lEndTime, [Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.R4)] float[] afSampleData);

        /// <summary>
        /// Get the Real World Time (time of day) associated with the specified Elapsed Time (continuous file time)
        /// </summary>
        /// <param name="elapsedTime"></param>
        /// <returns></returns>
        DateTime GetRealTimeFromElapsedTime(long elapsedTime);

        /// <summary>
        /// Get a textual representation of an elapsed time
        /// </summary>
        /// <param name="dElapsed"></param>
        /// <param name="managedTime"></param>
        /// <param name="managedMSec"></param>
        /// <param name="iPrecision"></param>
        /// <returns></returns>
        void GetElapsedTimeString(double dElapsed, out string managedTime, out string managedMSec, int iPrecision);

        /// <summary>
        /// Convert Elapsed Time to Linear Time (lin time is stripped of Pause segments)
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="elapsedRime"></param>
        /// <returns></returns>
        long GetLinearTimeFromElapsedTime(long channelId, long elapsedRime);

        /// <summary>
        /// Retrieve all visible log marks by cycle in chronological order
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="begCycle"></param>
        /// <param name="endCycle"></param>
        /// <param name="alMarkOffsets"></param>
        /// <param name="iNumMarks"></param>
        /// <returns></returns>
        bool GetMarkOffsetsByCycle(long channelId, int begCycle, int endCycle, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4, ArraySubType = UnmanagedType.U4)] UInt32[] alMarkOffsets, int iNumMarks);

        /// <summary>
        /// Return channel-relative cycle number based on linear log-line offset
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="lLogMarkOffset"></param>
        /// <returns></returns>
        long GetCycleFromLogMarkOffset(long channelId, long lLogMarkOffset);

        /// <summary>
        /// Return linear log-line offset based on channel-relative cycle number.
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="lCycleId"></param>
        /// <returns></returns>
        long GetLogMarkOffsetFromCycle(long channelId, long lCycleId);

        /// <summary>
        /// Return count of labels and associated color for algorithm
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="algoType"></param>
        /// <param name="labels"></param>
        /// <param name="showCycleNum"></param>
        /// <returns></returns>
        int GetAlgoMarksInfo(long channelId, int algoType, [In, Out] MarkLabel[] labels, [MarshalAs(UnmanagedType.Bool)] out bool showCycleNum);

        /// <summary>
        /// The page background color
        /// </summary>
        /// <returns></returns>
        uint GetGraphPageBackgroundColor();

        /// <summary>
        /// Return cycle identifier based on Channel-relative offset
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="lCycleId"></param>
        /// <returns></returns>
        int GetDisplayCycleNum(long channelId, long lCycleId);

        /// <summary>
        /// Return either beat count or avg count, whichever is more.
        /// </summary>
        /// <param name="channelId"></param>
        /// <returns></returns>
        long GetCyclesCount(long channelId);

        /// <summary>
        /// Return cycle offset based on Log-Line offset
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="lLogMarkTime"></param>
        /// <returns></returns>
        long GetCycleFromLogMarkTime(long channelId, long lLogMarkTime);

        /// <summary>
        /// Return log-line offset based on cycle
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="lCycleId"></param>
        /// <returns></returns>
        long GetLogMarkTimeFromCycle(long channelId, long lCycleId);

        /// <summary>
        /// Helper function for cursor to next/previous cycle
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="refTime"></param>
        /// <param name="cycleId"></param>
        /// <returns></returns>
        bool GetPreviousCycle(long channelId, long refTime, out long cycleId);

        /// <summary>
        /// Helper function for cursor to next/previous cycle
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="refTime"></param>
        /// <param name="cycleId"></param>
        /// <returns></returns>
        bool GetNextCycle(long channelId, long refTime, out long cycleId);

        /// <summary>
        /// Return a cycle's log line time, start time, and end time.
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="cycleId"></param>
        /// <param name="logTime"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        bool GetCycleTimes(long channelId, long cycleId, out long logTime, out long startTime, out long endTime);

        /// <summary>
        /// Get the matching beat cycle in the requested channel that corresponds to a beat cycle in a different channel
        /// </summary>
        /// <param name="origChannelId"></param>
        /// <param name="cycleId"></param>
        /// <param name="matchChannelId"></param>
        /// <returns></returns>
        long GetMatchingCycle(long origChannelId, long cycleId, long matchChannelId);

        /// <summary>
        /// Delete cycles in the given Segments. Current IChannel interface is being passed around currently.
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="segments">list of SegmentTime representing the segments to be deleted.</param>
        void DeleteCycles(long channelId, IList<SegmentTime> segments);

        /// <summary>
        /// Add bad data marks in the given Segments. Current IChannel interface is being passed around currently.
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="segments">list of SegmentTime representing the segments to be added/filled with bad data marks.</param>
        void AddBadDataMarks(long channelId, IList<SegmentTime> segments);

        /// <summary>
        /// Return the GarrezoP3Reviews<datum>.BMD Mark section's name
        /// </summary>
        /// <returns></returns>
        string GetMarksSectionName();

        /// <summary>
        /// Get the beat data based upon the specified cycle
        /// The cycle number is the beat cycle number (channel specific)
        /// This call only supports one cycle
        /// The caller is responsible for allocating an array large enough to support
        /// the number of data points requested, and desired data types
        /// Return the number of data points added to the array
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="lCycleId"></param>
        /// <param name="afBeatData"></param>
        /// <returns></returns>
        bool GetBeatData(long channelId, long lCycleId, [Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.R4)] float[] afBeatData);

        /// <summary>
        /// Return the ave data originating from log line lLogLine
        /// (The log line is not included. Use log line+1 to get the 'fist' datum sample)
        /// The caller is responsible for allocating an array large enough to support
        /// the number of data points requested, and the desired data types
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="lLogLine"></param>
        /// <param name="afAvgData"></param>
        /// <returns></returns>
        bool GetAvgData(long channelId, long lLogLine, [Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.R4)] float[] afAvgData);

        /// <summary>
        /// Return the Standard Deviation data originating from log line lLogLine
        /// (The log line is not included. Use log line+1 to get the 'fist' datum sample)
        /// The caller is responsible for allocating an array large enough to support
        /// the number of data points requested, and the desired data types
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="lLogLine"></param>
        /// <param name="afSdData"></param>
        /// <returns></returns>
        bool GetStdDevData(long channelId, long lLogLine, [Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.R4)] float[] afSdData);

        /// <summary>
        /// Return the ave and Standard Deviation data originating from log line lLogLine
        /// (The log line is not included. Use log line+1 to get the 'fist' datum sample)
        /// The caller is responsible for allocating an array large enough to support
        /// the number of data points requested, and the desired data types
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="lLogLine"></param>
        /// <param name="afAvgData"></param>
        /// <param name="afSdData"></param>
        /// <returns></returns>
        bool GetAvgAndStdDevData(long channelId, long lLogLine, [Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.R4)] float[] afAvgData, [Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.R4)] float[] afSdData);

        /// <summary>
        /// return the number of avg results on the given subject.
        /// </summary>
        /// <param name="subjectId"></param>
        /// <returns></returns>
        long GetAvgResultsCount(long subjectId);

        /// <summary>
        /// Return the next available LogTime, for the given logLine.
        /// The logLine value is ignored at the moment, as there are no associated log-time values for avgs.
        /// If logLine is > 0, an incremental value for log time will be returned.
        /// Otherwise, log time 0 will be returned
        /// </summary>
        /// <param name="subjectId"></param>
        /// <param name="logLine"></param>
        /// <param name="logTime"></param>
        /// <returns></returns>
        bool GetLogTimeFromLogLine(long subjectId, long logLine, out long logTime);

        /// <summary>
        /// Return the next available LogTime, for the given subject.
        /// The logMarkTime value is ignored at the moment, as there are no associated log-time values for avgs.
        /// If logMarkTime is 0, then the initial (index = 0) log-line value is 0
        /// Otherwise, a sequential value for log line is returned.
        /// </summary>
        /// <param name="subjectId"></param>
        /// <param name="logMarkTime"></param>
        /// <param name="logLine"></param>
        /// <returns></returns>
        bool GetLogLineFromLogTime(long subjectId, long logMarkTime, out long logLine);

        /// <summary>
        /// Return the previous available LogTime, for the given subject and time.
        /// In the case of Avgs, the time is simply a fabricated index, and not an
        /// actual reference to a real time. The refTime value is ignored
        /// </summary>
        /// <param name="subjectId"></param>
        /// <param name="refTime"></param>
        /// <param name="logLine"></param>
        /// <returns></returns>
        bool GetPreviousLogLine(long subjectId, long refTime, out long logLine);

        /// <summary>
        /// Return the next available LogTime, for the given subject and time.
        /// In the case of Avgs, the time is simply a fabricated index, and not an
        /// actual reference to a real time. The refTime value is ignored.
        /// </summary>
        /// <param name="subjectId"></param>
        /// <param name="refTime"></param>
        /// <param name="logLine"></param>
        /// <returns></returns>
        bool GetNextLogLine(long subjectId, long refTime, out long logLine);

        /// <summary>
        /// Return the LogTime and Avg times for a given log line
        /// In the case of Avgs, the LogTime element is simply a fabricated index
        /// and will have a return value identical to the log line request.
        /// Refer to the Garrezo User Manual for an explanation of 'LineAvg' times
        /// </summary>
        /// <param name="subjectId"></param>
        /// <param name="logLineIndex"></param>
        /// <param name="logTime"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        bool GetLogLineTimes(long subjectId, long logLineIndex, out long logTime, out long startTime, out long endTime);

        /// <summary>
        /// get the value that represents whether there are parameter calculations in progress
        /// for any sub-analyses. true = parameter calculations are happening. false = no current calculations.
        /// </summary>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.Bool)]
        bool AreParameterCalculationsInProgress();

        /// <summary>
        /// return true if both elapsed times are in the same file analysis segment.
        /// </summary>
        /// <param name="time1"></param>
        /// <param name="time2"></param>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.Bool)]
        bool AreBothTimesInSameAnalysisSegment(long channelId, long time1, long time2);

        /// <summary>
        /// return true if both elapsed times are in the same file analysis segment.
        /// </summary>
        /// <param name="time1"></param>
        /// <param name="time2"></param>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.Bool)]
        bool AreBothTimesInSameSegment(long channelId, long time1, long time2);

        /// <summary>
        /// get the implementation of the IChannelSegments interface representing the data segments for this channel.
        /// just a wrapper around native call.
        /// </summary>
        /// <param name="channelId"></param>
        /// <returns></returns>
        IChannelSegments GetDataSegments(long channelId);

        /// <summary>
        /// get the implementation of the IChannelSegments interface representing the analysis segments for this channel.
        /// just a wrapper around native call.
        /// </summary>
        /// <param name="channelId"></param>
        /// <returns></returns>
        IChannelSegments GetAnalysisSegments(long channelId);

        /// <summary>
        /// get the analysis segment that contains the given time and place it in seg.  True if the segment was retrieved, false otherwise
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="time"></param>
        /// <param name="seg"></param>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.Bool)]
        bool GetAnalysisSegmentThatHasTime(long channelId, long time, out SegmentTime seg);

        /// <summary>
        /// get the data segment that contains the given time and place it in seg.  True if the segment was retrieved, false otherwise
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="time"></param>
        /// <param name="seg"></param>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.Bool)]
        bool GetDataSegmentThatHasTime(long channelId, long time, out SegmentTime seg);

        /// <summary>
        /// Normal data length for a channel. The difference between the channel's data start time and data end time, in nanoseconds.
        /// </summary>
        /// <param name="channelId"></param>
        /// <returns></returns>
        long GetChannelDataLength(long channelId);

        /// <summary>
        /// Good data length for a channel. The difference between the channel's data start time and data end time, in nanoseconds,
        /// when ignoring bad data and gaps.
        /// </summary>
        /// <param name="channelId"></param>
        /// <returns></returns>
        long GetChannelGoodDataLength(long channelId);

        /// <summary>
        /// Get the total length of a subject's data in nanoseconds (without merging field/analysis channels).
        /// </summary>
        /// <param name="subjectId"></param>
        /// <returns></returns>
        long GetSubjectDataLength(long subjectId);

        /// <summary>
        /// get the total data's length in nanoseconds.
        /// </summary>
        /// <returns></returns>
        long GetDataLength();

        /// <summary>
        /// get the total data start time for all channels/subjects in review.
        /// </summary>
        /// <returns></returns>
        long GetDataStartTime();

        /// <summary>
        /// get the total data end time for all channels/subjects in review.
        /// </summary>
        /// <returns></returns>
        long GetDataEndTime();

        /// <summary>
        /// The way to tell if we are in paused mode or not. If this is true, we are not paused (just in the parser with segments).
        /// </summary>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.Bool)]
        bool IsReviewParserSegmentsOnly();

        /// <summary>
        /// Returns whether the cycle is tagged with ADI extension or not.
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="iCycle"></param>
        /// <param name="netGuid"></param>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.Bool)]
        bool IsCycleTagged(long channelId, int iCycle, Guid netGuid);

        /// <summary>
        /// Returns the name of the template library that is currently set for the subject's algorithm.
        /// </summary>
        /// <param name="channelId"></param>
        /// <returns></returns>
        string GetTemplateLibraryName(long channelId);

        /// <summary>
        /// Gets flag bits representing allowed features that are controlled by smart card in Garrezo.
        /// </summary>
        /// <param name="featureMask">The permissions mask used</param>
        /// <returns>Garrezo feature mask for whether the feature is allowed or restricted.</returns>
        long GetFeatureMask(EControlledFeatures featureMask);

        /// <summary>
        /// call SmImpersonate for you to get user/security manager's permissions.
        /// </summary>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.Bool)]
        bool SecurityImpersonate();

        /// <summary>
        /// call SmRevert for you to get user's privileges back.
        /// </summary>
        void SecurityRevertToSelf();

        /// <summary>
        /// call SmCreateSigFile to help verify we're allowed to create a sig file.
        /// </summary>
        /// <param name="filename">name of new file</param>
        /// <returns>true if allowed, false otherwise</returns>
        [return: MarshalAs(UnmanagedType.Bool)]
        bool SecurityCreateSigFile(string filename);
    }
}
