/*
 * Writes a tagged binary waveform file: callers create channels and push 16-bit or scaled float
 * samples, and each channel's ChannelBuffer becomes a data block when it fills, when its time
 * moves or when a flush runs. Every record is an Int16 tag, an Int32 payload length and the
 * payload; begin records carry an Int64 placeholder that is later patched with the offset just
 * past their section. Data blocks are indexed by block lists, and block lists by super indexes.
 * Each channel list, block list and super index points back to the previous one, while the header,
 * written once at the start, is patched in place to point at the newest. The header must exist,
 * either written here or read from an existing file, before any patch takes effect; CloseFile
 * marks the acquisition complete, and Fix writes the trailing index of a file that is not marked
 * complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using App.Internal;

namespace Garrezo.WaveformFile
{
    /// <summary>
    /// Block writes triggered by full buffers, and the PartialAcqFlush, Flush and ReleaseResources
    /// paths, take mWriteLock; adding samples to a buffer and the CurrentTime setter do not.
    /// </summary>
    public class WaveformFileWriter : IDisposable
    {
        /// <summary>
        /// File offsets of the Int64 payloads inside the header's channel-list, block-list and
        /// super-index pointer records; the Update...InHeader methods seek here to overwrite them.
        /// They are set by WriteFileInitialization for a new file or read from an existing one.
        /// </summary>
        long mChannelListStartAddressPtrLocation;
        long mBlockListStartAddressPtrLocation;
        long mSuperIndexStartAddressPtrLocation;
        /// <summary>
        /// Offsets of the header's earliest and latest time payloads, rewritten by
        /// UpdateHeaderEarliestLastTime.
        /// </summary>
        long mEarliestTimeLocation;
        long mLatestTimeLocation;
        /// <summary>
        /// Offsets of the newest channel list, block list and super index, 0 until one exists; each
        /// new section of the same kind records the previous value, so the sections form backward
        /// chains that start at the header.
        /// </summary>
        long mChannelListStartAddressPtr;
        long mBlockListStartAddressPtr;
        long mSuperIndexStartAddressPtr;
        /// <summary>
        /// Offset of the header's Int32 completed flag, which holds 0 while the file is being
        /// written and 1 after CloseFile.
        /// </summary>
        long mHeaderAcqSuccessfullyCompletedLocation;
        BinaryWriter mStream;
        /// <summary>
        /// True once the header is in the file, whether written by WriteFileInitialization or found
        /// by OpenWaveformFile; every header patch is skipped while it is false.
        /// </summary>
        bool mHeaderStarted;
        /// <summary>
        /// True once the current channel definitions are in the file; ApplyChannelDefinitionChanges
        /// clears it so that the next write appends a fresh channel list.
        /// </summary>
        bool mChannelListStarted;
        /// <summary>
        /// A super index is forced once more than this many block lists have been written since the
        /// last one (see the post-increment in DoSignalBlockInformationStart).
        /// </summary>
        const int MAX_BLOCKS_BETWEEN_SUPERINDEXES = 500;
        /// <summary>
        /// A super index is also forced once more than this many time segments are pending.
        /// </summary>
        const int MAX_SUPER_SEGMENTS = 500;
        const int MAX_SUPER_ENTRIES_PER_SUPER = 500;
        /// <summary>
        /// Block lists written since the last super index; DoSignalSuperIndex writes nothing while
        /// this is 0.
        /// </summary>
        int mBlockListsSinceLastSuperIndex = 0;
        ICustomFileAccess mCustomFileAccess = null;
        DateTime mLatestTime;
        /// <summary>
        /// Once the newest block end lies more than this span after mBufferEarliestBlockTime, the
        /// pending block entries are written out as a block list.
        /// </summary>
        static readonly TimeSpan mMaxDataStorageTime = new TimeSpan(0, 10, 0);    // Max 10 min for each time secs of storage per channel

        private readonly DateTime mLastFixTime = DateTime.MinValue;
        /// <summary>
        /// Start of the window measured against mMaxDataStorageTime: the first pending block's
        /// start, and after each block list the latest end time among the entries that list wrote.
        /// </summary>
        DateTime mBufferEarliestBlockTime = DateTime.MinValue;
        string mFilePath = "";
        /// <summary>
        /// Buffer and definition for each channel, keyed by the caller's channel id; channel
        /// methods look the id up here and throw when it was never created.
        /// </summary>
        readonly Dictionary<long, ChannelBuffer> mConfiguredChannelList = new Dictionary<long, ChannelBuffer>();
        /// <summary>
        /// Data blocks written since the last block list; DoSignalBlockInformationStart writes them
        /// out and clears the list.
        /// </summary>
        List<BlockEntryInfo> mBlockEntryList = new List<BlockEntryInfo>();
        readonly DefaultFileAccess mDefaultFileAccess = new DefaultFileAccess();
        readonly object mWriteLock = new object();
        /// <summary>
        /// Contiguous time ranges per channel since the last super index; a block whose start
        /// equals a segment's end extends that segment instead of adding one.
        /// </summary>
        readonly List<ChannelTimeSegment> mSuperSegmentList = new List<ChannelTimeSegment>();
        /// <summary>
        /// One entry per channel for each written block list, giving that list's address and the
        /// time range its blocks cover; DoSignalSuperIndex writes and clears them.
        /// </summary>
        readonly List<SuperEntry> mSuperEntryList = new List<SuperEntry>();

        DateTime mCurrentTime = DateTime.MinValue;

        public WaveformFileWriter(string curTimezoneId)
        {
            // MaxValue and MinValue act as "no data yet" sentinels: the first written block lowers
            // EarliestTime, a super index raises LatestTime, and CloseFile deletes a file whose
            // values are both still sentinels.
            EarliestTime = DateTime.MaxValue;
            LatestTime = DateTime.MinValue;
            TimeZoneId = curTimezoneId;
        }

        /// <summary>
        /// Same as the other constructor, but records the machine's local time zone id.
        /// </summary>
        public WaveformFileWriter()
        {
            EarliestTime = DateTime.MaxValue;
            LatestTime = DateTime.MinValue;
            TimeZoneId = TimeZoneInfo.Local.Id;
        }

        public ICustomFileAccess CustomFileAccess { get { return mCustomFileAccess; } set { mCustomFileAccess = value; } }
        /// <summary>
        /// Falls back to the default file access when no custom one is set. It is used for the
        /// create and open calls and for Fix's reader, but not for the File.Exists check or the
        /// File.Delete in CloseFile.
        /// </summary>
        ICustomFileAccess InternalCustomFileAccess => CustomFileAccess ?? mDefaultFileAccess;

        internal DateTime EarliestTime { get; private set; }
        internal DateTime LatestTime
        {
            get { return mLatestTime; }
            private set { mLatestTime = value; }
        }
        /// <summary>
        /// Completed flag read from an existing file's header; Fix returns at once when it is 1.
        /// </summary>
        internal int LastAcqSuccessfullyCompletedFlagVal { get; private set; }
        public string TimeZoneId { get; private set; }

        public void CreateWaveformFile(string filePath)
        {
            // A subject id of -1 and an empty name are what the header records for this overload.
            CreateWaveformFile(filePath, -1, "");
        }

        public void CreateWaveformFile(string filePath, long subjectId, string subjectName)
        {
            // Only the stream is opened here. The header is written lazily by
            // WriteFileInitialization on the first data block or Flush, so the subject id and name
            // set now are what the header will record.
            Stream stream = InternalCustomFileAccess.CustomCreateFile(filePath, FileAccess.ReadWrite, FileShare.Read);
            mStream = new BinaryWriter(stream);
            SubjectId = subjectId;
            SubjectName = subjectName;
            mFilePath = filePath;
        }

        /// <summary>
        /// Resumes writing an existing file. Its header offsets and pointer values are read first,
        /// so that new sections chain onto the existing ones and header patches hit the right
        /// bytes.
        /// </summary>
        public void OpenWaveformFile(string filePath, bool doAppend = true)
        {
            var reader = new WaveformFileReader() { CustomFileAccess = InternalCustomFileAccess };
            // The reader is disposed at the end of this block, before the file is reopened for
            // writing.
            using (reader)
            {
                var success = reader.OpenWaveformFile(filePath);
                if (false == success)
                {
                    throw new FileNotFoundException("Cannot open requested waveform file!");
                }
                // Only the exact current format version is accepted.
                if (reader.FileVersion != FileFormatConstants.FormatVersion)
                {
                    throw new Exception(String.Format("Not the expected file version {0}, expected {1}", reader.FileVersion, FileFormatConstants.FormatVersion));
                }

                mFilePath = filePath;
                mChannelListStartAddressPtrLocation = reader.HeaderChannelListLocation;
                mBlockListStartAddressPtrLocation = reader.HeaderBlockListLocation;
                mSuperIndexStartAddressPtrLocation = reader.HeaderSuperIndexLocation;
                mChannelListStartAddressPtr = reader.HeaderChannelListPointerValue;
                mBlockListStartAddressPtr = reader.HeaderBlockListPointerValue;
                mSuperIndexStartAddressPtr = reader.HeaderSuperIndexPointerValue;
                mHeaderAcqSuccessfullyCompletedLocation = reader.HeaderAcqSuccessfullyCompletedLocation;
                LastAcqSuccessfullyCompletedFlagVal = reader.HeaderAcqSuccessfullyCompletedValue;
                mEarliestTimeLocation = reader.HeaderEarliestFileTimeLocation;
                mLatestTimeLocation = reader.HeaderLatestFileTimeLocation;
                // A zero tick count is the header's initial value, so EarliestTime then keeps its
                // MaxValue sentinel and the next written block sets it.
                EarliestTime = reader.EarliestFileTime.Ticks == 0 ? EarliestTime : reader.EarliestFileTime;
                LatestTime = reader.LatestFileTime ;
                SubjectId = reader.SubjectId;
                SubjectName = reader.SubjectName;
            }
            // Opened with FileShare.Read, so other handles may read the file but not write it
            // while this writer holds it.
            Stream stream = InternalCustomFileAccess.CustomOpenFile(filePath, FileAccess.ReadWrite, FileShare.Read);
            mStream = new BinaryWriter(stream);

            // New sections must follow the existing data; without append the position stays
            // wherever the opened stream left it, and Fix sets its own position.
            if (doAppend)
            {
                mStream.Seek(0, SeekOrigin.End);
            }

            // The header already exists, so WriteFileInitialization will not write a second one.
            // The channel list flag stays false, so the next data write appends a new channel list
            // that points back to the one read above.
            mHeaderStarted = true;
            // The flag goes back to 0 while the file is being extended; CloseFile sets it to 1
            // again.
            SetHeaderAcquistionCompletedFlag(0);
        }

        public void CreateOrOpenWaveformFile(string filePath)
        {
            // Existence is tested on the local file system with File.Exists, not through the file
            // access object.
            if (File.Exists(filePath))
            {
                OpenWaveformFile(filePath);
            }
            else
            {
                CreateWaveformFile(filePath);
            }
        }

        public bool IsOpen { get { return (mStream != null); } }

        /// <summary>
        /// A duplicate id throws. A channel created after the channel list was written reaches the
        /// file's definitions only after ApplyChannelDefinitionChanges.
        /// </summary>
        public void CreateChannel(Int64 channelId)
        {
            if (mConfiguredChannelList.ContainsKey(channelId))
            {
                throw new Exception("Channel already created!");
            }

            mConfiguredChannelList[channelId] = new ChannelBuffer();
        }

        /// <summary>
        /// The span is also the rounding step used by the CurrentTime setter; a span of zero ticks
        /// or less skips that rounding.
        /// </summary>
        public void SetChannelTicksPerSample(Int64 channelId, TimeSpan ticksPerSample)
        {
            if (!mConfiguredChannelList.ContainsKey(channelId))
            {
                throw new Exception("Channel was not previously created!");
            }

            mConfiguredChannelList[channelId].ChannelDef.InterSampleSpan = ticksPerSample;
        }

        /// <summary>
        /// Only channels whose storage info is a ScaledShortStorageInfo accept an AD range. Like
        /// the other definition setters, the change reaches the file only with the next channel
        /// list.
        /// </summary>
        public void SetChannelAdRange(Int64 channelId, Int16 adLow, Int16 adHigh)
        {
            if (!mConfiguredChannelList.ContainsKey(channelId))
            {
                throw new Exception("Channel was not previously created!");
            }

            var iDss = mConfiguredChannelList[channelId].ChannelDef.DataStorageInfo as ScaledShortStorageInfo;
            if( null == iDss )
            {
                throw new Exception("Invalid data type for channel!");
            }
            else
            {
                iDss.AdLow = adLow;
                iDss.AdHigh = adHigh;
            }
        }

        /// <summary>
        /// The values are stored on the channel's ScaledShortStorageInfo, which PutFloat and the
        /// scale and unscale helpers use for their conversions.
        /// </summary>
        public void SetChannelScalingInfo(Int64 channelId, float lowScale, float highScale)
        {
            if (!mConfiguredChannelList.ContainsKey(channelId))
            {
                throw new Exception("Channel was not previously created!");
            }

            var iDss = mConfiguredChannelList[channelId].ChannelDef.DataStorageInfo as ScaledShortStorageInfo;
            if( null == iDss )
            {
                throw new Exception("Invalid data type for channel!");
            }
            else
            {
                iDss.LowScale = lowScale;
                iDss.HighScale = highScale;
            }
        }
        /// <summary>
        /// Writes all buffered data and pending indexes under the old definitions, then clears the
        /// channel-list flag so the next data block is preceded by a new list holding the current
        /// definitions.
        /// </summary>
        public void ApplyChannelDefinitionChanges()
        {
            Flush();
            mChannelListStarted = false;
        }

        public IEnumerable<Int64> ChannelIds => mConfiguredChannelList.Keys;

        public TimeSpan GetChannelTicksPerSample(Int64 channelId)
        {
            if (!mConfiguredChannelList.ContainsKey(channelId))
            {
                throw new Exception("Channel was not previously created!");
            }
            return mConfiguredChannelList[channelId].ChannelDef.InterSampleSpan;
        }

        public Tuple<Int16, Int16> GetChannelAdRange(Int64 channelId)
        {
            if (!mConfiguredChannelList.ContainsKey(channelId))
            {
                throw new Exception("Channel was not previously created!");
            }
            var iDss = mConfiguredChannelList[channelId].ChannelDef.DataStorageInfo as ScaledShortStorageInfo;
            if( null == iDss )
            {
                throw new Exception("Invalid data type for channel!");
            }
            return Tuple.Create(iDss.AdLow, iDss.AdHigh);
        }

        public Tuple<float, float> GetChannelScalingInfo(Int64 channelId)
        {
            if (!mConfiguredChannelList.ContainsKey(channelId))
            {
                throw new Exception("Channel was not previously created!");
            }
            var iDss = mConfiguredChannelList[channelId].ChannelDef.DataStorageInfo as ScaledShortStorageInfo;
            if( null == iDss )
            {
                throw new Exception("Invalid data type for channel!");
            }
            return Tuple.Create(iDss.LowScale, iDss.HighScale);
        }

        public bool IsChannelCreated(Int64 index) { return mConfiguredChannelList.ContainsKey(index); }

        public Int64 SubjectId { get; private set; }
        public string SubjectName { get; private set; }

        public DateTime CurrentTime
        {
            get
            {
                return mCurrentTime;
            }
            set
            {
                if (mCurrentTime == value)
                {
                    return;     // No change
                }

                if (value < mLastFixTime)
                {
                    throw new Exception("Cannot write block data with a time prior to the last fix time!");
                }

                // Each channel's start is rounded up to its next sample instant. Example: with an
                // InterSampleSpan of 40,000 ticks and a requested time whose tick count leaves a
                // remainder of 10,000, the result is value - 10,000 + 40,000, i.e. 30,000 ticks
                // later; a time already on the grid is unchanged.
                foreach (var curChannel in mConfiguredChannelList)
                {
                    DateTime adjStartTime = value;
                    if (curChannel.Value.ChannelDef.InterSampleSpan.Ticks > 0)
                    {
                        Int64 remainderTicks = value.Ticks % curChannel.Value.ChannelDef.InterSampleSpan.Ticks;
                        if (remainderTicks > 0)
                        {
                            // Adjust to next sample tick
                            adjStartTime = value - (new TimeSpan(remainderTicks)) + curChannel.Value.ChannelDef.InterSampleSpan;
                        }
                    }

                    // Only a channel whose time actually moves has its buffer written out. The
                    // rounded time is used only for this comparison; the channel is then handed
                    // the requested value itself.
                    if( adjStartTime != curChannel.Value.CurrentTime )
                    {
                        // Save off any accumulated data on this channel from before this new time start point they requested
                        var frozen = TransmitBufferedData(curChannel.Key);
                        curChannel.Value.SetCurrentTime(value);
                    }
                }

                mCurrentTime = value;
            }
        }

        /// <summary>
        /// May differ from CurrentTime, since SetChannelCurrentTime changes one channel without
        /// touching the shared value.
        /// </summary>
        internal DateTime GetChannelCurrentTime( Int64 channelId)
        {
            if (!mConfiguredChannelList.ContainsKey(channelId))
            {
                throw new Exception("Channel was not previously created!");
            }
            return mConfiguredChannelList[channelId].CurrentTime;
        }

        /// <summary>
        /// Unlike the CurrentTime setter, this does not write out the channel's buffered samples
        /// first.
        /// </summary>
        internal void SetChannelCurrentTime(Int64 channelId, DateTime saveTime)
        {
            if (!mConfiguredChannelList.ContainsKey(channelId))
            {
                throw new Exception("Channel was not previously created!");
            }
            mConfiguredChannelList[channelId].SetCurrentTime(saveTime);
        }

        /// <summary>
        /// The sample goes into the channel's buffer; a block is written only when that buffer
        /// reports full.
        /// </summary>
        public void PutShort(Int64 channelId, Int16 sample)
        {
            if (!mConfiguredChannelList.ContainsKey(channelId))
            {
                throw new Exception("Connection was not created");
            }
            else
            {
                mConfiguredChannelList[channelId].AddSample(sample);
                CheckAndDoAdjacentCompletedTransmitBuffer(channelId);
            }
        }

        public void PutShorts(Int64 channelId, Int16[] samples)
        {
            if (!mConfiguredChannelList.ContainsKey(channelId))
            {
                throw new Exception("Connection was not created");
            }
            else
            {
                // AddSamples returns how many samples it took starting at index i. The buffer is
                // checked after each step, so when it fills partway through the array it is
                // written out as a block before the rest is added.
                int i = 0;
                while (i < samples.Length)
                {
                    i += mConfiguredChannelList[channelId].AddSamples(samples, i);
                    CheckAndDoAdjacentCompletedTransmitBuffer(channelId);
                }
            }
        }

        /// <summary>
        /// Shared by PutShort and PutShorts. The block write happens under mWriteLock, but the
        /// fullness check does not.
        /// </summary>
        private void CheckAndDoAdjacentCompletedTransmitBuffer(Int64 channelId)
        {
            // Check if full buffer
            if (mConfiguredChannelList[channelId].IsFull())
            {
                lock (mWriteLock)
                {
                    var frozen = TransmitBufferedData(channelId);
                }
            }
        }

        /// <summary>
        /// The float is converted to the channel's stored short with UnscaleValue and then handled
        /// exactly as PutShort.
        /// </summary>
        public void PutFloat(Int64 chanIndex, float sample)
        {
            if (!mConfiguredChannelList.ContainsKey(chanIndex))
            {
                throw new Exception("Connection was not created");
            }

            var iDss = mConfiguredChannelList[chanIndex].ChannelDef.DataStorageInfo as ScaledShortStorageInfo;
            if( null == iDss )
            {
                throw new Exception("Unsupported datatype for scaled valued PutFloat");
            }
            PutShort(chanIndex, iDss.UnscaleValue(sample));
        }

        public void PutFloats(Int64 channelId, float[] samples)
        {
            var unscaledShortValues = UnscaleFloats(channelId, samples);
            PutShorts(channelId, unscaledShortValues);
        }

        public void PutFloats(Int64 channelId, IntPtr samples, int count)
        {
            var unscaledShortValues = UnscaleFloats(channelId, samples, count);
            PutShorts(channelId, unscaledShortValues);
        }

        /// <summary>
        /// Returns the floats as they will read back from the file after the conversion to shorts,
        /// so callers see the stored values rather than their inputs.
        /// </summary>
        public float[] PutFloatsAndRescale(Int64 channelId, float[] samples)
        {
            var unscaledShortValues = UnscaleFloats(channelId, samples);
            PutShorts(channelId, unscaledShortValues);

            var rescaledValues = ScaleShorts(channelId, unscaledShortValues);
            return rescaledValues;
        }

        public Int16[] UnscaleFloats(Int64 channelId, float[] data)
        {
            if (!mConfiguredChannelList.ContainsKey(channelId))
            {
                throw new Exception("Channel not found: " + channelId);
            }
        
            var iDss = mConfiguredChannelList[channelId].ChannelDef.DataStorageInfo as ScaledShortStorageInfo;
            if( null == iDss )
            {
                throw new Exception("Channel not of type scaledValue: " + channelId);
            }
            Int16[] samples = new Int16[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                samples[i] = iDss.UnscaleValue(data[i]);
            }
            return samples;        
        }

        /// <summary>
        /// Reads count floats starting at the given address; the caller must ensure that the memory
        /// holds that many floats and stays valid for the whole call.
        /// </summary>
        unsafe public Int16[] UnscaleFloats(Int64 channelId, IntPtr samples, int count)
        {
            if (!mConfiguredChannelList.ContainsKey(channelId))
            {
                throw new Exception("Channel not found: " + channelId);
            }
        
            var iDss = mConfiguredChannelList[channelId].ChannelDef.DataStorageInfo as ScaledShortStorageInfo;
            if( null == iDss )
            {
                throw new Exception("Channel not of type scaledValue: " + channelId);
            }
            Int16[] outSamples = new Int16[count];
            float* pSamples = (float*)samples.ToPointer();
            for (int i = 0; i < count; i++)
            {
                outSamples[i] = iDss.UnscaleValue(pSamples[i]);
            }
            return outSamples;  
        }

        public float ScaleShort(Int64 channelId, Int16 sample)
        {
            if (!mConfiguredChannelList.ContainsKey(channelId))
            {
                throw new Exception("Channel configuration info was not found: ");
            }
            var iDss = mConfiguredChannelList[channelId].ChannelDef.DataStorageInfo as ScaledShortStorageInfo;
            if( null == iDss )
            {
                throw new Exception("Channel was not of correct data storage type: ");
            }
            return iDss.ScaleValue(sample);
        }

        public float[] ScaleShorts(Int64 channelId, Int16[] data)
        {
            if (!mConfiguredChannelList.ContainsKey(channelId))
            {
                throw new Exception("Channel configuration info was not found: ");
            }
            var iDss = mConfiguredChannelList[channelId].ChannelDef.DataStorageInfo as ScaledShortStorageInfo;
            if( null == iDss )
            {
                throw new Exception("Channel was not of correct data storage type: ");
            }
            float[] outValues = new float[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                outValues[i] = iDss.ScaleValue(data[i]);
            }
            return outValues;                       
        }

        /// <summary>
        /// Writes the raw sample bytes as one DataChunk record of length byteCount. Only the first
        /// byteCount bytes of bData are written, so a partly filled buffer writes no stale tail.
        /// </summary>
        void DoWriteShortBlock(byte[] bData, int byteCount)
        {
            mStream.Write((Int16)WaveformFileTag.DataChunk);
            mStream.Write((Int32)byteCount);
            mStream.Write(bData, 0, byteCount);
        }


        /// <summary>
        /// Writes each channel's buffered samples as data blocks, but no block list, super index or
        /// header times; returns whether any channel had samples to write.
        /// </summary>
        public bool PartialAcqFlush()
        {
            bool didSavedAtleastOne = false;
            lock (mWriteLock)
            {
                foreach (var curChannel in mConfiguredChannelList)
                {
                    if (TransmitBufferedData(curChannel.Key))
                    {
                        didSavedAtleastOne = true;
                    }
                }
            }
            return didSavedAtleastOne;
        }

        /// <summary>
        /// The order matters. Buffers become data blocks first, so their entries land in the block
        /// list written next, and the super index then covers that list. Header times are patched
        /// last, after the super index has raised LatestTime.
        /// </summary>
        public void Flush()
        {
            lock (mWriteLock)
            {
                foreach (var curChannel in mConfiguredChannelList)
                {
                    var frozen = TransmitBufferedData(curChannel.Key);
                }
                // These calls create the header and channel list even when no channel had samples.
                WriteFileInitialization();
                DoSignalChanInformation();

                DoSignalBlockInformationStart();
                DoSignalSuperIndex();

                UpdateHeaderEarliestLastTime();
            }
        }

        /// <summary>
        /// With doFlush false the stream is still closed, and block entries not yet in a block list
        /// are never indexed.
        /// </summary>
        public void CloseFile(bool doFlush = true)
        {
            // If not done before, flush out obsoleted data
            if (doFlush) { Flush(); }
            SetHeaderAcquistionCompletedFlag(1);    // On close mark this file as successfully completed!
            mStream.Close();
            mStream.Dispose();
            mStream = null;

            // Whenever we close a file, if no data was ever written, delete it
            if (DateTime.MaxValue == EarliestTime)
            {
                if (DateTime.MinValue == LatestTime)
                {
                    File.Delete(mFilePath);
                }
            }
        }

        /// <summary>
        /// Records one written data block for the next block list and folds its time range into the
        /// channel's segments. It may write the block list when the pending window grows too long
        /// or holds too many entries.
        /// </summary>
        private void DoWriteDataStoragedBlock(Int64 channelId, TimeSpan ticksForSample, DateTime bufferStartTime, DateTime bufferEndTime, long saveLocation)
        {
            //  Update the index collection
            BlockEntryInfo indexEntry = new BlockEntryInfo
            {
                ChannelId = channelId,
                BufferStartTime = bufferStartTime,
                BufferEndTime = bufferEndTime,
                FileLocation = saveLocation
            };
            mBlockEntryList.Add(indexEntry);
            if (mBufferEarliestBlockTime == DateTime.MinValue)
            {
                mBufferEarliestBlockTime = bufferStartTime;
            }

            // Extend an adjoining segment of this channel instead of adding a new one
            var curSuperSegment = mSuperSegmentList.FirstOrDefault(c => c.ChannelId == channelId && c.End == bufferStartTime);
            if (curSuperSegment != null)
            {
                curSuperSegment.End = bufferEndTime;
            }
            else
            {
                mSuperSegmentList.Add(new ChannelTimeSegment
                {
                    ChannelId = channelId,
                    TicksPerSample = ticksForSample.Ticks,
                    Start = bufferStartTime,
                    End = bufferEndTime
                });
            }

            // Example: a window start of 10:00:00 and a block ending at 10:10:01 give 10:01, which
            // exceeds the 10 minute limit. The count test fires when the 501st entry is pending.
            var workingDiffTime = bufferEndTime - mBufferEarliestBlockTime;
            // Write the block list when we get to the end of our time allottment per block list, or
            //      once we reach the max size of the block list
            if ( (workingDiffTime > mMaxDataStorageTime) ||
                (mBlockEntryList.Count > 500) )  // Arbitrary number to keep size small on disc!!
            {
                DoSignalBlockInformationStart();
            }
        }

        //
        //  WriteFileInitialization - When we first open, we must setup our special header info.
        //      If we are continueing an existing file, the extra info headers are already read and confirmed, and we just
        //      need to recover ongoing new data.
        //
        private void WriteFileInitialization()
        {
            // Make sure the header is open
            if (mHeaderStarted) { return; } // Nothing to do!
            
            mHeaderStarted = true;

            // The magic number precedes the header begin record; Fix checks for it at offset 0.
            mStream.Write(FileFormatConstants.MagicNumber);

            DoSignalHeaderBegin();
            // A begin record is an Int16 tag, an Int32 length and an Int64 placeholder, so the
            // position minus 8 is the placeholder's offset. UpdateDataLocation later stores the
            // header's end offset there.
            var startLocationForHeader = mStream.BaseStream.Position - 8;

            DoSignalFileVersion();
            if (TimeZoneId != null)
            {
                DoSignalLocalTimeZoneID(TimeZoneId);
            }
            else
            {
                DoSignalLocalTimeZoneID();
            }
            DoSignalSubjectInformation();
            // Each pointer record is written with the current pointer value, 0 for a new file, and
            // its payload offset is kept so the header can later be repointed to newer sections.
            DoSignalChannelListPtr();
            mChannelListStartAddressPtrLocation = mStream.BaseStream.Position - 8;
            DoSignalBlockListPtr();
            mBlockListStartAddressPtrLocation = mStream.BaseStream.Position - 8;
            DoSignalSuperIndexPtr();
            mSuperIndexStartAddressPtrLocation = mStream.BaseStream.Position - 8;
            // Earliest and latest time start at 0 ticks; Flush and Fix overwrite them through
            // UpdateHeaderEarliestLastTime.
            DoSignalHeaderEarliestBlockTime(DateTime.MinValue.Ticks);
            mEarliestTimeLocation = mStream.BaseStream.Position - 8;
            DoSignalHeaderLatestBlockTime(DateTime.MinValue.Ticks);
            mLatestTimeLocation = mStream.BaseStream.Position - 8;
            // The completed flag is an Int32, so its payload starts 4 bytes back rather than 8.
            DoSignalHeaderAcqSuccessfullyCompleted(0); mHeaderAcqSuccessfullyCompletedLocation = mStream.BaseStream.Position - 4;
            DoSignalHeaderEnd();
            UpdateDataLocation(startLocationForHeader);

        }

        /// <summary>
        /// Writes pos into the header's channel-list pointer. The stream position is restored
        /// afterwards, so appending continues where it left off.
        /// </summary>
        void UpdateLastFilePositionInHeader(long pos)
        {
            if (false == mHeaderStarted) { return; } // Nothing to do!

            long curLocation = mStream.BaseStream.Position;
            mStream.BaseStream.Position = mChannelListStartAddressPtrLocation;
            mStream.Write(pos);
            mStream.BaseStream.Position = curLocation;

        }

        /// <summary>
        /// Follows the same seek, write and restore pattern as the other header patches, here for
        /// the block list pointer.
        /// </summary>
        void UpdateBlockListStartAddressInHeader()
        {
            if (false == mHeaderStarted) { return; } // Nothing to do!

            long curLocation = mStream.BaseStream.Position;
            mStream.BaseStream.Position = mBlockListStartAddressPtrLocation;
            mStream.Write(mBlockListStartAddressPtr);
            mStream.BaseStream.Position = curLocation;

        }

        void UpdateSuperIndexAddressInHeader()
        {
            if (false == mHeaderStarted) { return; } // Nothing to do!

            long curLocation = mStream.BaseStream.Position;
            mStream.BaseStream.Position = mSuperIndexStartAddressPtrLocation;
            mStream.Write(mSuperIndexStartAddressPtr);
            mStream.BaseStream.Position = curLocation;

        }

        /// <summary>
        /// Does nothing until the header exists, for example on CloseFile(false) when no header was
        /// ever written.
        /// </summary>
        public void SetHeaderAcquistionCompletedFlag(int flagval)
        {
            if (false == mHeaderStarted) { return; } // Nothing to do!

            long curLocation = mStream.BaseStream.Position;
            mStream.BaseStream.Position = mHeaderAcqSuccessfullyCompletedLocation;
            mStream.Write(flagval);
            mStream.BaseStream.Position = curLocation;

        }

        /// <summary>
        /// Runs during Flush and Fix; on a file with no data it stores the ticks of the constructor
        /// sentinels.
        /// </summary>
        void UpdateHeaderEarliestLastTime()
        {
            if (false == mHeaderStarted) { return; } // Nothing to do!

            long curLocation = mStream.BaseStream.Position;
            mStream.BaseStream.Position = mEarliestTimeLocation;
            mStream.Write(EarliestTime.Ticks);
            mStream.BaseStream.Position = mLatestTimeLocation;
            mStream.Write(LatestTime.Ticks);
            mStream.BaseStream.Position = curLocation;

        }

        /// <summary>
        /// Writes the channel definitions once per definition set. With no channels nothing is
        /// written and the flag stays false, so a later call can still write them.
        /// </summary>
        void DoSignalChanInformation()
        {
            if (mConfiguredChannelList.Count < 1) { return; } // No configured channels!
            if (mChannelListStarted) { return; } // Already sent out our channel count info!
            mChannelListStarted = true;

            // curLoc is the offset of the list's begin record, which becomes the new channel-list
            // pointer.
            var curLoc = mStream.BaseStream.Position;
            DoSignalChanListBegin();
            var startLoc = mStream.BaseStream.Position - 8;
            // Points back to the previous channel list, or 0 if none, chaining the older
            // definitions.
            DoSignalChannelListPtr();
            foreach (var curVal in mConfiguredChannelList)
            {
                DoSignalChannelBegin();
                var curChannelStartLocation = mStream.BaseStream.Position - 8;
                DoSignalChannelId(curVal.Key);
                DoSignalChannelTicksPerSample(curVal.Value.ChannelDef.InterSampleSpan.Ticks);
                DoSignalDataStorageInfo(curVal.Value.ChannelDef.DataStorageInfo);
                DoSignalChannelEnd();
                UpdateDataLocation(curChannelStartLocation);
            }
            DoSignalChanListEnd();
            UpdateDataLocation(startLoc);
            mChannelListStartAddressPtr = curLoc;

            UpdateLastFilePositionInHeader(mChannelListStartAddressPtr);
        }

        /// <summary>
        /// Writes the block list and super index for a file not marked complete, using the entries
        /// a reader finds, and returns LatestTime. Nothing is written when the flag is already 1 or
        /// the super index pointer equals the file length.
        /// </summary>
        public DateTime Fix()
        {
            if (mStream.BaseStream.Length == 0)
            {
                throw new Exception("Cannot save superindexing when no data exists yet!");
            }
            if ((1 == LastAcqSuccessfullyCompletedFlagVal) || (mSuperIndexStartAddressPtr == mStream.BaseStream.Length))
            {
                return LatestTime;
            }

            // The super index begin record's payload holds the offset just past that index, so
            // this seeks to the end of the last complete super index.
            if (mSuperIndexStartAddressPtr != 0)
            {
                mStream.BaseStream.Position = mSuperIndexStartAddressPtr;
                mStream.BaseStream.Position = WaveformFileReader2.ReadRecord(mStream.BaseStream).PayloadToInt64();
            }
            else
            {
                // When there is no super index yet, only the magic number at the start of the file
                // is checked.
                mStream.BaseStream.Position = 0;
                if (new BinaryReader(mStream.BaseStream).ReadUInt32() != FileFormatConstants.MagicNumber)
                {
                    throw new Exception("File does not contain waveform format!");
                }
            }

            using (var reader = new WaveformFileReader() { CustomFileAccess = InternalCustomFileAccess })
            {
                // Marks the channel list as written, so data written after recovery gets no new
                // channel list and block lists refer to the pointer already known.
                mChannelListStarted = true;
                reader.OpenWaveformFile(mFilePath);
                reader.BuildHelperSuperBlockList();

                // The block entries the reader collected replace the pending list and are written
                // as one block list below.
                mBlockEntryList = reader.GetBlockEntries();

                var superSegments = reader.GetLastSuperBlockSegments();
                var superEntries = reader.GetLastSuperBlockEntries();
                if ((null != superSegments) && (null != superEntries))
                {
                    mBlockListsSinceLastSuperIndex = 1;     // Not true, but needed to force a save to updat the list in the FIX code!
                    mSuperSegmentList.AddRange(superSegments);
                    mSuperEntryList.AddRange(superEntries);
                    // Update the start and end times based on this new time!
                    LatestTime = reader.LatestFileTime;
                    EarliestTime = reader.EarliestFileTime;
                }

                // All recovery sections are appended after the existing data.
                mStream.BaseStream.Position = mStream.BaseStream.Length;
                if (mBlockEntryList.Count() != 0)
                {
                    DoSignalBlockInformationStart();
                }
                DoSignalSuperIndex();
                UpdateHeaderEarliestLastTime();
                mSuperEntryList.Clear();
                mBlockEntryList.Clear();
                mSuperEntryList.Clear();
                mBlockListsSinceLastSuperIndex = 0;
            }

            return LatestTime;
        }

        /// <summary>
        /// Storage type 1 is written for scaled shorts, followed by the AD range and the scales;
        /// any other method writes type 0 with no parameters.
        /// </summary>
        private void DoSignalDataStorageInfo(IDataStorageInfo info)
        {
            DoSignalStorageInfoBegin();
            var dataStorageLocation = mStream.BaseStream.Position - 8;

            if (info.Method == DataStorageMethod.ScaledShorts)
            {
                var infoAsScaledShorts = info as ScaledShortStorageInfo;
                if (infoAsScaledShorts == null) { throw new Exception("SignalDataStorageInfo: Error! Scaled shorts storage requires the passed definition to be of scaled shorts type!"); }
                DoSignalStorageInfoType(1);
                DoSignalStorageInfoAdLow(infoAsScaledShorts.AdLow);
                DoSignalStorageInfoAdHigh(infoAsScaledShorts.AdHigh);
                DoSignalStorageInfoLowScale(infoAsScaledShorts.LowScale);
                DoSignalStorageInfoHighScale(infoAsScaledShorts.HighScale);
            }
            else
            {
                DoSignalStorageInfoType(0);
            }
            DoSignalStorageInfoEnd();
            UpdateDataLocation(dataStorageLocation);
        }

        /// <summary>
        /// Writes all pending block entries as one block list at the end of the stream and derives
        /// one super entry per channel from them.
        /// </summary>
        void DoSignalBlockInformationStart()
        {
            if (mBlockEntryList.Count() < 1) { return; }   // Nothing to do!
            var curLocation = mStream.BaseStream.Position;
            DoSignalBlockListStart();
            var startLocation = mStream.BaseStream.Position - 8;
            // A back-pointer to the previous block list comes first, then the channel list in
            // force for these blocks.
            DoSignalBlockListPtr();
            DoSignalChannelListPtr();

            var beginBlockBlockMap = new Dictionary<Int64, SuperEntry>();
            foreach (var curBlock in mBlockEntryList)
            {
                DoSignalBlocKEntryBegin();
                var entryStartLocation = mStream.BaseStream.Position - 8;
                DoSignalChannelId(curBlock.ChannelId);
                DoSignalBlockPtr(curBlock.FileLocation);
                DoSignalBufferStartTime(curBlock.BufferStartTime.Ticks);
                DoSignalBufferEndTime(curBlock.BufferEndTime.Ticks);
                DoSignalBlocKEntryEnd();
                UpdateDataLocation(entryStartLocation);

                // One super entry per channel, covering the time range of its blocks in this list
                if (!beginBlockBlockMap.ContainsKey(curBlock.ChannelId))
                {
                    // Start and End begin at MaxValue and MinValue so the first block sets both.
                    // Example: blocks 10:00–10:01 and 10:01–10:02 on one channel give a super
                    // entry spanning 10:00–10:02, whose Address is this list's begin record.
                    beginBlockBlockMap[curBlock.ChannelId] = new SuperEntry
                    {
                        ChannelId = curBlock.ChannelId,
                        Address = curLocation,              // Start of this block list
                        Start = DateTime.MaxValue,
                        End = DateTime.MinValue
                    };
                }
                if (beginBlockBlockMap[curBlock.ChannelId].Start > curBlock.BufferStartTime)
                {
                    beginBlockBlockMap[curBlock.ChannelId].Start = curBlock.BufferStartTime;
                }
                if (beginBlockBlockMap[curBlock.ChannelId].End < curBlock.BufferEndTime)
                {
                    beginBlockBlockMap[curBlock.ChannelId].End = curBlock.BufferEndTime;
                }
            }
            DoSignalBlockListEnd();
            UpdateDataLocation(startLocation);

            mBlockListStartAddressPtr = curLocation;
            UpdateBlockListStartAddressInHeader();

            // The ten-minute window restarts from the newest block end written in this list.
            mBufferEarliestBlockTime = mBlockEntryList.Max(b => b.BufferEndTime);
            mBlockEntryList.Clear();
            foreach (var curIndex in beginBlockBlockMap.Values)
            {
                mSuperEntryList.Add(curIndex);
            }

            // The post-increment compares the count before this list, so starting from 0 the 502nd
            // block list since the last super index forces a new one; a large number of pending
            // segments forces one too.
            if ( (mBlockListsSinceLastSuperIndex++ > MAX_BLOCKS_BETWEEN_SUPERINDEXES) || (mSuperSegmentList.Count > MAX_SUPER_SEGMENTS) )
            {
                DoSignalSuperIndex();
            }
        }

        /// <summary>
        /// Writes the pending segments and super entries as one super index that points back to the
        /// previous one, then repoints the header and clears the pending state.
        /// </summary>
        void DoSignalSuperIndex()
        {
            // The counter rises with each written block list and is set to 1 by Fix; 0 means no
            // block list has been written since the last index.
            if (mBlockListsSinceLastSuperIndex < 1) { return; }   // Nothing new
            var curLocation = mStream.BaseStream.Position;
            DoSignalSuperIndexStart();
            var startLocation = mStream.BaseStream.Position - 8;
            DoSignalSuperIndexPtr();
            
            foreach (var curEntry in mSuperSegmentList)
            {
                if (curEntry.End > LatestTime) { LatestTime = curEntry.End; }  // Update the max block time incase we are appended onto another acq
                DoSignalSuperSegmentStart();
                var entryStartLocation = mStream.BaseStream.Position - 8;
                DoSignalChannelId(curEntry.ChannelId);
                DoSignalChannelTicksPerSample(curEntry.TicksPerSample);
                DoSignalStartTime(curEntry.Start.Ticks);
                DoSignalEndTime(curEntry.End.Ticks);
                DoSignalSuperSegmentEnd();
                UpdateDataLocation(entryStartLocation);
            }
            foreach (var curEntry in mSuperEntryList)
            {
                DoSignalSuperEntryBegin();
                var entryStartLocation = mStream.BaseStream.Position - 8;
                DoSignalChannelId(curEntry.ChannelId);
                DoSignalStartTime(curEntry.Start.Ticks);
                DoSignalEndTime(curEntry.End.Ticks);
                // Offset 0 cannot be a real block list, since the file begins with the magic
                // number, so such an entry takes the newest block list's offset.
                if (curEntry.Address == 0)
                {
                    curEntry.Address = mBlockListStartAddressPtr;
                }
                DoSignalBlockListPtr(curEntry.Address);
                DoSignalSuperEntryEnd();
                UpdateDataLocation(entryStartLocation);
            }

            DoSignalSuperIndexEnd();
            UpdateDataLocation(startLocation);

            mSuperIndexStartAddressPtr = curLocation;
            UpdateSuperIndexAddressInHeader();

            // Segments are cleared as well, so each super index covers only what happened since
            // the previous one.
            mBlockListsSinceLastSuperIndex = 0;
            mSuperSegmentList.Clear();
            mSuperEntryList.Clear();

        }

        /// <summary>
        /// Example: a 10,000 byte file, channels holding 100 and 0 samples, and 3 pending block
        /// entries give 10,000 + 250 + 50 + 150 + 500 = 10,950 bytes.
        /// </summary>
        public Int64 EstimateCurrentFileSize()
        {
            Int64 estSize = mStream.BaseStream.Length;
            foreach (var curChannel in mConfiguredChannelList.Values)
            {
                estSize += (curChannel.SampleCount * 2) + 50;   // 50 bytes is roughly the overhead of writing the samples to disc
            }
            estSize += (mBlockEntryList.Count * 50) + 500;      // This is the amount added for the block entries and the super indexes
            return estSize;
        }

        void DoSignalChanListBegin() { DoWriteTag(WaveformFileTag.ChanListBegin, 0L); }
        void DoSignalChanListEnd() { DoWriteTag(WaveformFileTag.ChanListEnd); }
        void DoSignalChannelBegin() { DoWriteTag(WaveformFileTag.ChannelBegin, 0L); }
        void DoSignalChannelEnd() { DoWriteTag(WaveformFileTag.ChannelEnd); }
        void DoSignalBlockListStart() { DoWriteTag(WaveformFileTag.BlockListBegin, 0L); }
        void DoSignalBlockListEnd() { DoWriteTag(WaveformFileTag.BlockListEnd); }
        void DoSignalBlocKEntryBegin() { DoWriteTag(WaveformFileTag.BlockEntryBegin, 0L); }
        void DoSignalBlocKEntryEnd() { DoWriteTag(WaveformFileTag.BlockEntryEnd); }
        void DoSignalFileVersion() { DoWriteTag(WaveformFileTag.FileVersion, FileFormatConstants.FormatVersion); }
        void DoSignalSubjectInformation()
        {
            DoWriteTag(WaveformFileTag.SubjectId, SubjectId);
            DoWriteTag(WaveformFileTag.SubjectName, SubjectName);
        }
        void DoSignalHeaderEarliestBlockTime(long value) { DoWriteTag(WaveformFileTag.EarliestFileTime, (Int64)value); }
        void DoSignalHeaderLatestBlockTime(long value) { DoWriteTag(WaveformFileTag.LatestFileTime, (Int64)value); }
        void DoSignalHeaderAcqSuccessfullyCompleted(int value) { DoWriteTag(WaveformFileTag.AcqSuccessfullyCompleted, (Int32)value); }
        void DoSignalLocalTimeZoneID() { DoWriteTag(WaveformFileTag.LocalTimeZoneID); }
        void DoSignalLocalTimeZoneID(string value) { DoWriteTag(WaveformFileTag.LocalTimeZoneID, (string)value); }
        void DoSignalChannelId(Int64 id) { DoWriteTag(WaveformFileTag.ChannelId, id); }
        void DoSignalStartTime(Int64 id) { DoWriteTag(WaveformFileTag.StartTime, id); }
        void DoSignalEndTime(Int64 id) { DoWriteTag(WaveformFileTag.EndTime, id); }
        void DoSignalBufferStartTime(Int64 id) { DoWriteTag(WaveformFileTag.StartTime, id); }
        void DoSignalBufferEndTime(Int64 id) { DoWriteTag(WaveformFileTag.EndTime, id); }
        void DoSignalBlockPtr(Int64 id) { DoWriteTag(WaveformFileTag.BlockPtr, id); }
        void DoSignalBlockListPtr(Int64 id) { DoWriteTag(WaveformFileTag.BlockListPtr, id); }
        void DoSignalBlockListPtr() { DoWriteTag(WaveformFileTag.BlockListPtr, mBlockListStartAddressPtr); }
        void DoSignalChannelListPtr() { DoWriteTag(WaveformFileTag.ChannelListPtr, mChannelListStartAddressPtr); }
        void DoSignalSuperSegmentStart() { DoWriteTag(WaveformFileTag.SuperSegmentBegin, 0L); }
        void DoSignalSuperSegmentEnd() { DoWriteTag(WaveformFileTag.SuperSegmentEnd); }
        void DoSignalSuperEntryBegin() { DoWriteTag(WaveformFileTag.SuperEntryBegin, 0L); }
        void DoSignalSuperEntryEnd() { DoWriteTag(WaveformFileTag.SuperEntryEnd); }
        void DoSignalChannelTicksPerSample(Int64 id) { DoWriteTag(WaveformFileTag.TicksPerSample, id); }
        void DoSignalHeaderBegin() { DoWriteTag(WaveformFileTag.HeaderBegin, 0L); }
        void DoSignalHeaderEnd() { DoWriteTag(WaveformFileTag.HeaderEnd); }
        void DoSignalDataBlockBegin() { DoWriteTag(WaveformFileTag.DataBlockBegin, 0L); }
        void DoSignalDataBlockEnd() { DoWriteTag(WaveformFileTag.DataBlockEnd); }
        void DoSignalStorageInfoBegin() { DoWriteTag(WaveformFileTag.StorageInfoBegin, 0L); }
        void DoSignalStorageInfoEnd() { DoWriteTag(WaveformFileTag.StorageInfoEnd); }
        void DoSignalStorageInfoType(Int32 tag) { DoWriteTag(WaveformFileTag.StorageInfoType, tag); }
        void DoSignalStorageInfoAdLow(Int16 tag) { DoWriteTag(WaveformFileTag.AdLow, tag); }
        void DoSignalStorageInfoAdHigh(Int16 tag) { DoWriteTag(WaveformFileTag.AdHigh, tag); }
        void DoSignalStorageInfoLowScale(float tag) { DoWriteTag(WaveformFileTag.LowScale, tag); }
        void DoSignalStorageInfoHighScale(float tag) { DoWriteTag(WaveformFileTag.HighScale, tag); }
        void DoSignalSuperIndexStart() { DoWriteTag(WaveformFileTag.SuperIndexBegin, 0L); }
        void DoSignalSuperIndexEnd() { DoWriteTag(WaveformFileTag.SuperIndexEnd); }
        void DoSignalSuperIndexPtr() { DoWriteTag(WaveformFileTag.SuperIndexPtr, mSuperIndexStartAddressPtr); }

        /// <summary>
        /// A zero-length record is 6 bytes, the tag and the length only; the end tags use this
        /// form.
        /// </summary>
        void DoWriteTag(WaveformFileTag tag)
        {
            mStream.Write((Int16)tag);
            mStream.Write((Int32)0);               // Always write 0 data length by default...
        }

        void DoWriteTag(WaveformFileTag tag, Int16 value)
        {
            mStream.Write((Int16)tag);
            mStream.Write((Int32)Constants.SIZE_OF_INT16);
            mStream.Write(value);
        }
        void DoWriteTag(WaveformFileTag tag, Int32 value)
        {
            mStream.Write((Int16)tag);
            mStream.Write((Int32)Constants.SIZE_OF_INT32);
            mStream.Write(value);
        }
        /// <summary>
        /// Begin records call this with 0L, and UpdateDataLocation later overwrites that payload in
        /// place.
        /// </summary>
        void DoWriteTag(WaveformFileTag tag, Int64 value)
        {
            mStream.Write((Int16)tag);
            mStream.Write((Int32)Constants.SIZE_OF_INT64);
            mStream.Write(value);
        }
        void DoWriteTag(WaveformFileTag tag, float value)
        {
            mStream.Write((Int16)tag);
            mStream.Write((Int32)Constants.SIZE_OF_FLOAT);
            mStream.Write(value);
        }

        /// <summary>
        /// The length is the byte count of the text as BinaryWriter writes it, in UTF-8.
        /// </summary>
        void DoWriteTag(WaveformFileTag tag, string value)
        {
            // Write(char[]) adds no length prefix of its own, unlike Write(string), so the Int32
            // written before it is the record's only length.
            mStream.Write((Int16)tag);
            mStream.Write((Int32)System.Text.Encoding.UTF8.GetByteCount(value));
            mStream.Write(value.ToCharArray());
        }

        /// <summary>
        /// Stores the current offset as an Int64 at location and returns to it. Begin records use
        /// this to hold the offset where their section ends, which Fix relies on when it seeks past
        /// the last super index.
        /// </summary>
        private void UpdateDataLocation(long location)
        {
            var currentPosition = mStream.BaseStream.Position;
            mStream.BaseStream.Position = location;
            mStream.Write(currentPosition);
            mStream.BaseStream.Position = currentPosition;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// If an IOException occurs while closing, the stream is still closed and dropped before
        /// the exception propagates, so a second Dispose does nothing.
        /// </summary>
        void Dispose(bool disposing)
        {
            if (!disposing) return;

            try
            {
                if (mStream != null)
                {
                    CloseFile();
                }
            }
            catch (IOException)
            {
                if (mStream != null)
                {
                    mStream.Close();
                    mStream.Dispose();
                }
                mStream = null;
                throw;
            }
        }

        /// <summary>
        /// Writes buffered samples as data blocks and closes the stream without Flush or CloseFile.
        /// No block list or super index covers those blocks and the completed flag stays 0, the
        /// state in which Fix does its work.
        /// </summary>
        internal void ReleaseResources()
        {
            if (mStream != null)
            {
                lock (mWriteLock)
                {
                    foreach (var curChannel in mConfiguredChannelList)
                    {
                        var frozen = TransmitBufferedData(curChannel.Key);
                    }
                    mStream.Dispose();
                    mStream = null;
                }
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Writes one channel's buffered samples as a data block and queues its index entry;
        /// returns false without writing anything when the buffer is empty. The header and channel
        /// list are written first if missing, so the first block of a session creates them.
        /// </summary>
        bool TransmitBufferedData(Int64 channelId)
        {
            ChannelBuffer curChannel = mConfiguredChannelList[channelId];

            if (curChannel.SampleCount == 0)
            {
                return false;
            }

            WriteFileInitialization();
            DoSignalChanInformation();
            // Offset of the block's begin record, which is stored in the block entry and later in
            // the block list.
            var beginBlockLocation = mStream.BaseStream.Position;
            DoSignalDataBlockBegin();
            var beginDataStorageBlockLocation = mStream.BaseStream.Position - 8;

            DoSignalChannelId(channelId);
            DoSignalStartTime(curChannel.StartTime.Ticks);
            // The end time is the time of the next sample, so consecutive blocks share a boundary
            // and DoWriteDataStoragedBlock can join them into one segment.
            DoSignalEndTime(curChannel.NextSampleTime.Ticks);
            // Example: 100 buffered samples of 2 bytes each write a 200-byte chunk.
            DoWriteShortBlock(curChannel.DataBuffer, curChannel.SampleCount * Constants.SIZE_OF_INT16);  // Write shorts are count bytes...

            DoSignalDataBlockEnd();

            UpdateDataLocation(beginDataStorageBlockLocation);

            DoWriteDataStoragedBlock(channelId, mConfiguredChannelList[channelId].ChannelDef.InterSampleSpan, curChannel.StartTime, curChannel.NextSampleTime, beginBlockLocation);
            // EarliestTime only moves back here; LatestTime is raised when a super index is
            // written.
            if (curChannel.StartTime < EarliestTime)
            {
                EarliestTime = curChannel.StartTime;
            }
            // The buffer is cleared only after the block is indexed, so an exception while writing
            // leaves the samples in the buffer.
            curChannel.ClearSamples();

            return true;   // We transmitted blocked data
        }

    }
}
