namespace Garrezo.WaveformFile
{
    internal enum WaveformFileTag
    {
        #region Define Headers
        /// <summary>
        /// The unknown
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// The header begin
        /// </summary>
        HeaderBegin = 5000,
        /// <summary>
        /// The header end
        /// </summary>
        HeaderEnd = 5001,
        /// <summary>
        /// The file version
        /// </summary>
        FileVersion = 5002,
        /// <summary>
        /// The channel list PTR
        /// </summary>
        ChannelListPtr = 5003,
        /// <summary>
        /// The block list PTR
        /// </summary>
        BlockListPtr = 5004,
        /// <summary>
        /// The chan list begin
        /// </summary>
        ChanListBegin = 5005,
        /// <summary>
        /// The chan list end
        /// </summary>
        ChanListEnd = 5006,
        /// <summary>
        /// The channel begin
        /// </summary>
        ChannelBegin = 5007,
        /// <summary>
        /// The channel end
        /// </summary>
        ChannelEnd = 5008,
        /// <summary>
        /// The channel id int
        /// </summary>
        ChannelIdInt = 5009,
        /// <summary>
        /// The data block begin
        /// </summary>
        DataBlockBegin = 5010,
        /// <summary>
        /// The data block end
        /// </summary>
        DataBlockEnd = 5011,
        /// <summary>
        /// The ticks per sample
        /// </summary>
        TicksPerSample = 5012,
        /// <summary>
        /// The start time
        /// </summary>
        StartTime = 5013,
        /// <summary>
        /// The end time
        /// </summary>
        EndTime = 5014,
        /// <summary>
        /// The data chunk
        /// </summary>
        DataChunk = 5015,
        /// <summary>
        /// The block list begin
        /// </summary>
        BlockListBegin = 5016,
        /// <summary>
        /// The block list end
        /// </summary>
        BlockListEnd = 5017,
        /// <summary>
        /// The block entry begin
        /// </summary>
        BlockEntryBegin = 5018,
        /// <summary>
        /// The block entry end
        /// </summary>
        BlockEntryEnd = 5019,
        /// <summary>
        /// The block PTR
        /// </summary>
        BlockPtr = 5020,
        /// <summary>
        /// The unused3
        /// </summary>
        Unused3 = 5021,
        /// <summary>
        /// The storage information begin
        /// </summary>
        StorageInfoBegin = 5022,
        /// <summary>
        /// The storage information type
        /// </summary>
        StorageInfoType = 5023,
        /// <summary>
        /// The storage information end
        /// </summary>
        StorageInfoEnd = 5024,
        /// <summary>
        /// The ad low
        /// </summary>
        AdLow = 5025,
        /// <summary>
        /// The ad high
        /// </summary>
        AdHigh = 5026,
        /// <summary>
        /// The unused1
        /// </summary>
        Unused1 = 5027,
        /// <summary>
        /// The unused2
        /// </summary>
        Unused2 = 5028,
        /// <summary>
        /// The low scale
        /// </summary>
        LowScale = 5029,
        /// <summary>
        /// The high scale
        /// </summary>
        HighScale = 5030,
        /// <summary>
        /// The super index begin
        /// </summary>
        SuperIndexBegin = 5031,
        /// <summary>
        /// The super segment begin
        /// </summary>
        SuperSegmentBegin = 5032,
        /// <summary>
        /// The super segment end
        /// </summary>
        SuperSegmentEnd = 5033,
        /// <summary>
        /// The super index PTR
        /// </summary>
        SuperIndexPtr = 5034,
        /// <summary>
        /// The super entry begin
        /// </summary>
        SuperEntryBegin = 5035,
        /// <summary>
        /// The super entry end
        /// </summary>
        SuperEntryEnd = 5036,
        /// <summary>
        /// The super index end
        /// </summary>
        SuperIndexEnd = 5037,
        /// <summary>
        /// The earliest file time
        /// </summary>
        EarliestFileTime = 5038,
        /// <summary>
        /// The latest file time
        /// </summary>
        LatestFileTime = 5039,
        /// <summary>
        /// The subject id int
        /// </summary>
        SubjectIdInt = 5040,
        /// <summary>
        /// The subject name
        /// </summary>
        SubjectName = 5041,
        /// <summary>
        /// The local time zone ID
        /// </summary>
        LocalTimeZoneID = 5042,
        /// <summary>
        /// The acq successfully completed
        /// </summary>
        AcqSuccessfullyCompleted = 5043,
        /// <summary>
        /// The subject id
        /// </summary>
        SubjectId = 5044,
        /// <summary>
        /// The channel id
        /// </summary>
        ChannelId = 5045,
        #endregion
    }
}
