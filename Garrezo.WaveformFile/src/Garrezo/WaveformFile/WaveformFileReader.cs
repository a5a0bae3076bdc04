using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using App.Internal;
using Garrezo.Logger;

namespace Garrezo.WaveformFile
{
    /// <summary>
    /// An object for reading from Waveform Files (*.dat)
    /// </summary>
    public class WaveformFileReader : IDisposable
    {
        #region Virtual formats and internal variables for the length of numbers

        private long m_headerChannelListLocation;

        internal long HeaderChannelListLocation
        {
            get { return m_headerChannelListLocation; }
            private set { m_headerChannelListLocation = value; }
        }
        private long m_headerBlockListLocation;

        internal long HeaderBlockListLocation
        {
            get { return m_headerBlockListLocation; }
            private set { m_headerBlockListLocation = value; }
        }

        private long m_headerSuperIndexLocation;

        internal long HeaderSuperIndexLocation
        {
            get { return m_headerSuperIndexLocation; }
            private set { m_headerSuperIndexLocation = value; }
        }

        private long m_headerEarliestFileTimeLocation;

        internal long HeaderEarliestFileTimeLocation
        {
            get { return m_headerEarliestFileTimeLocation; }
            private set { m_headerEarliestFileTimeLocation = value; }
        }

        private long m_headerLatestFileTimeLocation;

        internal long HeaderLatestFileTimeLocation
        {
            get { return m_headerLatestFileTimeLocation; }
            private set { m_headerLatestFileTimeLocation = value; }
        }

        private long m_headerChannelListPointerValue;

        internal long HeaderChannelListPointerValue
        {
            get { return m_headerChannelListPointerValue; }
            private set { m_headerChannelListPointerValue = value; }
        }

        private long m_headerBlockListPointerValue;

        internal long HeaderBlockListPointerValue
        {
            get { return m_headerBlockListPointerValue; }
            private set { m_headerBlockListPointerValue = value; }
        }

        private long m_headerSuperIndexPointerValue;

        internal long HeaderSuperIndexPointerValue
        {
            get { return m_headerSuperIndexPointerValue; }
            private set { m_headerSuperIndexPointerValue = value; }
        }

        private long m_headerAcqSuccessfullyCompletedLocation;

        internal long HeaderAcqSuccessfullyCompletedLocation
        {
            get { return m_headerAcqSuccessfullyCompletedLocation; }
            private set { m_headerAcqSuccessfullyCompletedLocation = value; }
        }

        private int m_headerAcqSuccessfullyCompletedValue;

        internal int HeaderAcqSuccessfullyCompletedValue
        {
            get { return m_headerAcqSuccessfullyCompletedValue; }
            private set { m_headerAcqSuccessfullyCompletedValue = value; }
        }

        #endregion

        private readonly Dictionary<long, ChannelDefinitions> _channelDefs = new Dictionary<long, ChannelDefinitions>();
        private readonly Dictionary<long, DataSegmentBuffer> _channelDataDescriptors = new Dictionary<long, DataSegmentBuffer>();

        /// <summary>
        /// This is a hook we can use to extend how the WaveformFileReader accesses its .dat file references
        /// To override the functionality of this class, set this accessor to point to a class that implements the
        /// ICustomFileAccess.  If we set this to null it will revert to normal .dat file access
        /// </summary>
        public ICustomFileAccess CustomFileAccess { get; set; }

        private ICustomFileAccess TheCustomFileAccess
        {
            // A null CustomFileAccess falls back to the default file access, so callers can clear
            // the hook to restore normal reading.
            get { return CustomFileAccess ?? notACustomFileAccess; }
        }

        /// <summary>
        /// WaveformFileReader class default initializer
        /// </summary>
        public WaveformFileReader()
        {
        }

        /// <summary>
        /// Opens the Waveform file pointed to by <paramref name="filePath"/>
        /// </summary>
        /// <param name="filePath">The full path to the Waveform file to open</param>
        /// <returns>True if the file was successfully opened, False if there was a problem with the file or the file does not exist</returns>
        public bool OpenWaveformFile(string filePath)
        {
            // Initialize members
            LatestFileTime = DateTime.MinValue;
            EarliestFileTime = DateTime.MaxValue;
            HeaderChannelListLocation = 0;
            HeaderBlockListLocation = 0;
            HeaderChannelListPointerValue = 0;
            HeaderBlockListPointerValue = 0;

            // Open file
            _waveFile = TheCustomFileAccess.CustomOpenFile(filePath, FileAccess.Read, FileShare.ReadWrite);
            FilePath = filePath;

            // If the length is zero then we've got an error
            if (_waveFile.Length == 0)
            {
                HeaderAcqSuccessfullyCompletedValue = 0;
                _waveFile.Close();
                return false;
            }

            //******** Find all the header sections in the file 
            LoadFileHeader();

            //******** Get information from channel list
            LoadChannelDefinitions();

            // Only versions 1 and 2 count as success. Other versions return false even though the
            // header and channels were loaded and the stream stays open.
            if (FileVersion == 2)
            {
                return true;
            }
            if (FileVersion == 1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the file version of the Waveform file
        /// </summary>
        /// <remarks>At present, there will be either version 0 and 1 or version 2</remarks>
        public int FileVersion { get; set; }

        /// <summary>
        /// Gets the Earliet time stored in the file
        /// </summary>
        public DateTime EarliestFileTime { get; private set; }

        /// <summary>
        /// Gets the Latest time stored in the file
        /// </summary>
        public DateTime LatestFileTime { get; private set; }

        /// <summary>
        /// Gets the Subject Id
        /// </summary>
        public long SubjectId { get; private set; }

        /// <summary>
        /// Gets the Subject Name
        /// </summary>
        public string SubjectName { get; private set; }

        /// <summary>
        /// Gets the TimeZone Id of the timezone the file was recorded in
        /// </summary>
        public string TimeZoneID { get; private set; }

        /// <summary>
        /// Gets the full path to the waveform file
        /// </summary>
        public string FilePath { get; private set; }

        /// <summary>
        /// Gets the channel definition for <paramref name="channelID"/>. This does not necessarily describe all data in the file, but is used for converting values in
        /// the file to physical values.
        /// </summary>
        /// <param name="channelID"></param>
        /// <param name="time">The data time we are interested in. There is the possibility of a single file (if the acquisition software had both "Visible" and "Invisible" channels
        /// for the same ID) having two channel definitions for a single channel ID, so we need to know that information in case we don't have the proper ChannelDefinition
        /// for the data</param>
        /// <returns><c>null</c> if <paramref name="channelID"/> is undefined</returns>
        internal ChannelDefinition FindChannelDefinition(long channelID, DateTime time)
        {
            // If we found a block and channel list for this channel and time, we can use the ChannelListLocation to pick the correct set of ChannelDefinitions
            BlockEntryInfo theBlock = GetChannelBlockFromFile(channelID, time);
            if (theBlock == null)
            {
                return null;
            }
            // A block whose ChannelListLocation has no loaded list makes this indexer throw
            // instead of returning null.
            return _channelDefs[theBlock.ChannelListLocation].GetChannelDef(channelID);
        }

        #region API Functions

        /// <summary>
        /// This will return the AD values that is used for scaling the stored shorts in the file
        /// to physical values, or null if no such values are found
        /// </summary>
        /// <param name="channelId">Id of channel to find scaling info for</param>
        /// <param name="time">The data time we are interested in. There is the possibility of a single file (if the acquisition software had both "Visible" and "Invisible" channels
        /// for the same ID) having two channel definitions for a single channel ID, so we need to know that information in case we don't have the proper ChannelDefinition
        /// for the data</param>
        /// <returns></returns>
        public Tuple<short, short> GetChannelAdRange(long channelId, DateTime time)
        {
            ChannelDefinition channelDefinition = FindChannelDefinition(channelId, time);
            if (channelDefinition == null)
            {
                return null;
            }
            ScaledShortStorageInfo scaleShortStorageInfo = channelDefinition.DataStorageInfo as ScaledShortStorageInfo;
            if (scaleShortStorageInfo == null)
            {
                return null;
            }
            return new Tuple<short, short>(scaleShortStorageInfo.AdLow, scaleShortStorageInfo.AdHigh);
        }

        /// <summary>
        /// This will return the scalers (to scale AD values)
        /// </summary>
        /// <param name="channelId">Id of channel to find scaling info for</param>
        /// <param name="time">The data time we are interested in. There is the possibility of a single file (if the acquisition software had both "Visible" and "Invisible" channels
        /// for the same ID) having two channel definitions for a single channel ID, so we need to know that information in case we don't have the proper ChannelDefinition
        /// for the data</param>
        /// <returns></returns>
        public Tuple<float, float> GetChannelScalingInfo(long channelId, DateTime time)
        {
            ChannelDefinition channelDefinition = FindChannelDefinition(channelId, time);
            if (channelDefinition == null)
            {
                return null;
            }
            ScaledShortStorageInfo scaleShortStorageInfo = channelDefinition.DataStorageInfo as ScaledShortStorageInfo;
            if (scaleShortStorageInfo == null)
            {
                return null;
            }
            return new Tuple<float, float>(scaleShortStorageInfo.LowScale, scaleShortStorageInfo.HighScale);
        }

        /// <summary>
        /// Returns the number of ticks (100ns) between samples for the given channel and date
        /// </summary>
        /// <param name="chan">Id of the channel to get the ticks per sample</param>
        /// <param name="time">The date to get the Ticks Per Sample for</param>
        /// <remarks>This value is necessary for converting from ticks to samples and vice/versa</remarks>
        /// <returns>Returns the interval between samples in <see cref="T:TimeSpan.Ticks"/> or <see cref="T:TimeSpan.MinValue"/> if the time period did
        /// not fall within the bounds of a valid recorded channel block.</returns>
        public TimeSpan GetTicksPerSample(long chan, DateTime time)
        {
            // The first superblock whose range holds the time wins. If none does, MinValue is
            // returned instead of an exception.
            foreach (TimeSegmentIndex info in _superBlockList)
            {
                if (info.HasSegmentAt(chan, time))
                {
                    return new TimeSpan(info.GetLatestTicksPerSample(chan));
                }
            }

            return TimeSpan.MinValue;
        }

        /// <summary>
        /// Loads the file header and the Waveform file header globals
        /// </summary>
        private void LoadFileHeader()
        {
            BinaryReader wfRdr = new BinaryReader(_waveFile);

            // Magic number check. Any other first 4 bytes mean the stream is not a waveform file.
            if (wfRdr.ReadUInt32() != FileFormatConstants.MagicNumber)
            {
                throw new Exception("EVRALIX_WaveformFileError_InvalidHeader");
            }
            // Read all the tags in the file header
            foreach (WaveformRecord we in WaveformFileReader2.ReadRecordTree(_waveFile, WaveformFileTag.HeaderBegin))
            {
                if (we.Tag == WaveformFileTag.FileVersion)
                {
                    FileVersion = we.PayloadToInt32();
                }
                // Channel list location tags
                if (we.Tag == WaveformFileTag.ChannelListPtr)
                {
                    HeaderChannelListLocation = we.DataLocation;
                    HeaderChannelListPointerValue = we.PayloadToInt64();
                }
                // Location of the block list
                if (we.Tag == WaveformFileTag.BlockListPtr)
                {
                    HeaderBlockListLocation = we.DataLocation;
                    HeaderBlockListPointerValue = we.PayloadToInt64();
                }
                // Location of the superindex
                if (we.Tag == WaveformFileTag.SuperIndexPtr)
                {
                    HeaderSuperIndexLocation = we.DataLocation;
                    HeaderSuperIndexPointerValue = we.PayloadToInt64();
                }
                // Earliest and latest times
                if (we.Tag == WaveformFileTag.EarliestFileTime)
                {
                    HeaderEarliestFileTimeLocation = we.DataLocation;
                    EarliestFileTime = we.PayloadToDateTime();
                }
                if (we.Tag == WaveformFileTag.LatestFileTime)
                {
                    HeaderLatestFileTimeLocation = we.DataLocation;
                    LatestFileTime = we.PayloadToDateTime();
                }
                // Subject/TimeZone info
                if (we.Tag == WaveformFileTag.SubjectIdInt)
                {
                    // Both id tags set the same property. Whichever comes later in the header
                    // wins.
                    SubjectId = we.PayloadToInt32();
                }
                if (we.Tag == WaveformFileTag.SubjectId)
                {
                    SubjectId = we.PayloadToInt64();
                }
                if (we.Tag == WaveformFileTag.SubjectName)
                {
                    SubjectName = we.PayloadToString();
                }
                if (we.Tag == WaveformFileTag.LocalTimeZoneID)
                {
                    TimeZoneID = we.PayloadToString();
                }
                // Successfully completed marker flag location
                if (we.Tag == WaveformFileTag.AcqSuccessfullyCompleted)
                {
                    HeaderAcqSuccessfullyCompletedLocation = we.DataLocation;
                    HeaderAcqSuccessfullyCompletedValue = we.PayloadToInt32();
                }
            }
        }

        /// <summary>
        /// Goes through the file starting at HEADER_CHANNELLIST_PTR and loads all the channel information into
        /// _channelDefinitions descriptors
        /// </summary>
        private void LoadChannelDefinitions()
        {
            // If the channel list pointer value in the header is bad, stop now
            if (HeaderChannelListPointerValue == 0)
            {
                throw new Exception("EVRALIX_WaveformFileError_ChannelPointer");
            }
            long channelListPositionFromTag = HeaderChannelListPointerValue; //can be channel the actual location of the beginning of the channel list tag or 0 if no more channels
            do
            {
                // Follows the chain of channel lists until one has no next pointer (0). A cycle in
                // the pointers would never end.
                channelListPositionFromTag = GetChannelsFromChannelList(channelListPositionFromTag);
            } while (channelListPositionFromTag != 0);
        }

        /// <summary>
        /// Gets channel information about one channel from the file
        /// </summary>
        /// <param name="pointerToListAtPositionOfThisTag">Position of the tag pointing to the list we are using to get our channel information</param>
        /// <returns>Location of the next channel list pointer tag if it exists</returns>
        private long GetChannelsFromChannelList(long pointerToListAtPositionOfThisTag)
        {
            long returnTheNextChanListPointerTagIfItExists = 0;
            _waveFile.Position = pointerToListAtPositionOfThisTag;
            ChannelDefinitions defs = new ChannelDefinitions();

            //Set all these for the first time they are used
            ChannelDefinition cdef = null;
            ScaledShortStorageInfo processingstorageinfo = null;

            long channelID = -1;
            long chanEndTag = -1;
            long scaleInfoEndTag = -1;
            // Now read all the channel info
            foreach (WaveformRecord third in WaveformFileReader2.ReadRecordTree(_waveFile, WaveformFileTag.ChanListBegin))
            {
                if (third.Tag == WaveformFileTag.ChannelListPtr)
                {
                    returnTheNextChanListPointerTagIfItExists = third.PayloadToInt64();
                }
                if (third.Tag == WaveformFileTag.ChannelBegin)
                {
                    cdef = new ChannelDefinition();
                    chanEndTag = third.PayloadToInt64();
                }
                //******* Individual channel information
                if ((cdef != null) && (third.DataLocation <= chanEndTag))
                {
                    // Get Chan ID
                    if (third.Tag == WaveformFileTag.ChannelIdInt)
                    {
                        channelID = third.PayloadToInt32();
                    }
                    if (third.Tag == WaveformFileTag.ChannelId)
                    {
                        channelID = third.PayloadToInt64();
                    }
                    if (third.Tag == WaveformFileTag.TicksPerSample)
                    {
                        cdef.InterSampleSpan = third.PayloadToTimeSpan();
                    }

                    // Gather storage info for this channel
                    if (third.Tag == WaveformFileTag.StorageInfoBegin)
                    {
                        // Scaling values are written into the storage info object owned by cdef,
                        // so they land on the channel definition with no separate assignment.
                        processingstorageinfo = cdef.DataStorageInfo as ScaledShortStorageInfo;
                        scaleInfoEndTag = third.PayloadToInt64();
                    }
                    if (processingstorageinfo != null)
                    {
                        // Storage fields are taken only up to the end location given by
                        // StorageInfoBegin. StorageInfoEnd resets the state so later tags cannot
                        // overwrite the scaling.
                        if (third.DataLocation <= scaleInfoEndTag)
                        {
                            if (third.Tag == WaveformFileTag.StorageInfoType)
                            {
                                int method = third.PayloadToInt32();
                                // Undefined numeric methods become enum value 0 instead of an
                                // unnamed enum value. Anything that is not ScaledShorts then fails
                                // on the next check.
                                DataStorageMethod sM = (DataStorageMethod)(Enum.IsDefined(typeof(DataStorageMethod), method) ? method : 0);
                                // Make sure we get the proper storage method
                                if (sM != DataStorageMethod.ScaledShorts)
                                {
                                    throw new Exception("EVRALIX_WaveformFileError_ScaleShortFormat");
                                }
                            }
                            if (third.Tag == WaveformFileTag.AdLow)
                            {
                                processingstorageinfo.AdLow = third.PayloadToInt16();
                            }
                            if (third.Tag == WaveformFileTag.AdHigh)
                            {
                                processingstorageinfo.AdHigh = third.PayloadToInt16();
                            }
                            if (third.Tag == WaveformFileTag.LowScale)
                            {
                                processingstorageinfo.LowScale = third.PayloadToSingle();
                            }
                            if (third.Tag == WaveformFileTag.HighScale)
                            {
                                processingstorageinfo.HighScale = third.PayloadToSingle();
                            }
                            if (third.Tag == WaveformFileTag.StorageInfoEnd)
                            {
                                processingstorageinfo = null;
                                scaleInfoEndTag = -1;
                            }
                        }
                    }

                    if (third.Tag == WaveformFileTag.ChannelEnd)
                    {
                        // A channel with neither id tag is added under -1. The id and end marker
                        // are reset so records before the next ChannelBegin are ignored.
                        defs.AddChannelDef(channelID, cdef);
                        cdef = null;
                        channelID = -1;
                        chanEndTag = -1;
                    }
                    //******* End of individual channel information
                }
            } 
            // Definitions are keyed by the file position of their channel list, matching the
            // ChannelListLocation stored on block entries.
            _channelDefs[pointerToListAtPositionOfThisTag] = defs;
            if (returnTheNextChanListPointerTagIfItExists == 0)
            {
                // The last list in the chain is also stored under key 0, so blocks that carry no
                // channel list pointer still find definitions.
                _channelDefs[0] = defs;
            }
            return returnTheNextChanListPointerTagIfItExists;
        }

        /// <summary>
        /// Does the file contain a channel with <paramref name="channelID"/>
        /// </summary>
        /// <param name="channelID">Channel Id to look for</param>
        /// <returns>True if channelId is found in the file</returns>
        public bool HasChannelID(long channelID)
        {
            if (m_uniquechannelids == null)
            {
                // Built on first call and never refreshed. It would only go stale if channel
                // definitions were reloaded without CloseFile resetting this list.
                m_uniquechannelids = _channelDefs.Values.SelectMany(c => c.ChannelIds).Distinct().ToList();
            }

            return m_uniquechannelids.Contains(channelID);
        }

        /// <summary>
        /// Returns a list of channel Ids
        /// </summary>
        /// <returns>List of channel ids</returns>
        public IEnumerable<long> GetChannelIds()
        {
            return _channelDefs.Values.SelectMany(c => c.ChannelIds).Distinct().OrderBy(cc => cc);
        }

        /// <summary>
        /// Returns the float value NaN in the waveform files virtual format
        /// </summary>
        public float GetScaledNanAlternative(long channelId)
        {
            float minPossibleValue = float.MaxValue;

            foreach (ChannelDefinition definition in _channelDefs.Values.Select(c => c.GetChannelDef(channelId)))
            {
                if (definition != null)
                {
                    ScaledShortStorageInfo storageInfo = definition.DataStorageInfo as ScaledShortStorageInfo;
                    if (storageInfo != null)
                    {
                        // The scaled value of the lowest short is the smallest value storage can
                        // yield. It stays float.MaxValue if the channel has no scaled short
                        // definition.
                        minPossibleValue = Math.Min(minPossibleValue, storageInfo.ScaleSample(Int16.MinValue));
                    }
                }
            }

            return minPossibleValue;
        }

        /// <summary>
        /// Return the largest float number that virtual data storage method can return (for this channel)
        /// </summary>
        public float GetGlobalMaxPossibleValue(long channelId)
        {
            float maxPossibleValue = float.MinValue;

            foreach (ChannelDefinition definition in _channelDefs.Values.Select(c => c.GetChannelDef(channelId)))
            {
                if (definition != null)
                {
                    ScaledShortStorageInfo storageInfo = definition.DataStorageInfo as ScaledShortStorageInfo;
                    if (storageInfo != null)
                    {
                        // Stays float.MinValue if no definition for the channel uses scaled
                        // shorts.
                        maxPossibleValue = Math.Max(maxPossibleValue, storageInfo.ScaleSample(Int16.MaxValue));
                    }
                }
            }

            return maxPossibleValue;
        }


        /// <summary>
        /// Evaluates entire list of waveform data in the file and determines time segments for which data exists (for all channels in file)
        /// </summary>
        public void CalculateAvailableSegments()
        {
            long nextSuperIndex = HeaderSuperIndexPointerValue;
            // Walks the superindex chain. On a read error the chain is abandoned and the header
            // pointer zeroed, so BuildHelperSuperBlockList falls back to scanning blocks.
            while (nextSuperIndex != 0)
            {
                try
                {
                    nextSuperIndex = ReadSuperIndex(nextSuperIndex);
                }
                catch (Exception ex)
                {
                    GarrezoLogger.ErrorFormat("Error reading waveform file at location {0} {1}", FilePath, ex);

                    nextSuperIndex = 0;
                    HeaderSuperIndexPointerValue = 0;
                }
            }

            BuildHelperSuperBlockList();
        }

        /// <summary>
        /// Evaluates entire list of waveform data in the file and determines time segments for
        /// which data exists  (for all channels in file)
        /// </summary>
        /// <remarks>If a superindex is not available, will try to use blocklist instead</remarks>
        public bool BuildHelperSuperBlockList()
        {
            try
            {
                //This means the buffer is empty so we don't need to build any segments
                if (_waveFile.Length == 0)
                {
                    throw new Exception("The file has no data");
                }

                // If earlier reads left the position at or past the end, there is nothing after
                // the indexed data to scan.
                if (_waveFile.Length <= _waveFile.Position)
                {
                    return true;
                }

                //Grab the earliest and latest times
                HashSet<long> channels = new HashSet<long>(_channelDefs.Values.SelectMany(c => c.ChannelIds).Distinct());

                foreach (long channelId in channels)
                {
                    foreach(var superBlockEntry in _superBlockList)
                    {
                        DateTime eft = superBlockEntry.GetEarliestStart(channelId);
                        DateTime lft = superBlockEntry.GetLatestEnd(channelId);
                        if (LatestFileTime < lft)
                        {
                            LatestFileTime = lft;
                        }
                        // The MinValue check covers an EarliestFileTime reset by an earlier pass
                        // as well as the MaxValue set on open.
                        if (EarliestFileTime > eft || EarliestFileTime == DateTime.MinValue)
                        {
                            EarliestFileTime = eft;
                        }
                    }
                }

                // If there is no superindex pointer value we need to go through and use the segments in the header section
                if (HeaderSuperIndexPointerValue != 0)
                {
                    // Go to the superindex
                    _waveFile.Position = HeaderSuperIndexPointerValue;
                    WaveformRecord superIndexPtr = WaveformFileReader2.ReadRecord(_waveFile);
                    // The superindex pointer record's payload gives where the indexed data ends.
                    // Scanning resumes there for blocks written after the last superindex.
                    _waveFile.Position = superIndexPtr.PayloadToInt64();

                    // Now we're at the end of the file, return true
                    if (_waveFile.Length <= _waveFile.Position)
                    {
                        return true;
                    }
                }
                else
                {
                    // With no superindex the times come only from the scanned blocks, so the
                    // bounds are reset for the tsegs comparison below.
                    LatestFileTime = DateTime.MinValue;
                    EarliestFileTime = DateTime.MaxValue;
                }

                // Find out how far we should keep looping
                long oLastWFE = _waveFile.Position;
                WaveformRecord aWfi = WaveformFileReader2.ReadRecord(_waveFile);
                // End of the file
                if (aWfi.DataLocation == _waveFile.Length)
                {
                    // We haven't gone through the superindex
                    return false;
                }

                // This value is equal to the data location of the last item in the data_block, which
                //		is the location which we want to stop searching if we find another data_block within this area
                _waveFile.Position = aWfi.PayloadToInt64();

                // We need to resynchronize where we are in the file in case we've stored bogus values
                while (_waveFile.Position < _waveFile.Length && aWfi.Tag != WaveformFileTag.DataBlockBegin)
                {
                    oLastWFE = _waveFile.Position;
                    aWfi = WaveformFileReader2.ReadRecord(_waveFile);
                    // End of the file
                    if (aWfi.DataLocation == _waveFile.Length)
                    {
                        // We haven't gone through the superindex
                        return false;
                    }
                    _waveFile.Position = aWfi.PayloadToInt64();
                }
                if (aWfi.Tag != WaveformFileTag.DataBlockBegin)
                {
                    // We haven't gone through the superindex, but we still want any segments read in from the blocks that we don't have in the SI
                    return true;
                }

                // oLastWFE is where we want to stop if we find another DATA_BLOCK
                long stopBlockListQueryAt = oLastWFE;

                // Segments are built against the definitions stored under the largest key, i.e.
                // the channel list at the highest file position.
                WaveformIndex tsegs = new WaveformIndex(_channelDefs[_channelDefs.Keys.Max()]);

                _completeBlockList.Clear();
                // Read the block list
                if (HeaderBlockListPointerValue != 0)
                {
                    // A block list at or before the superindex is already covered by it, so
                    // scanning starts straight at the first unindexed data block.
                    if (HeaderBlockListPointerValue > HeaderSuperIndexPointerValue)
                    {
                        _waveFile.Position = HeaderBlockListPointerValue;
                        // Follows the block list chain backwards while it stays at or after the
                        // first unindexed data block; a 0 pointer ends it.
                        while (_waveFile.Position != 0 && _waveFile.Position >= stopBlockListQueryAt)
                        {
                            _waveFile.Position = ReadBlockListChain(_waveFile.Position, tsegs);
                        }
                        _waveFile.Position = HeaderBlockListPointerValue;
                        WaveformRecord blocklistPositionPointer = WaveformFileReader2.ReadRecord(_waveFile);
                        _waveFile.Position = blocklistPositionPointer.PayloadToInt64();
                    }
                    else
                    {
                        _waveFile.Position = stopBlockListQueryAt;
                    }
                }
                else
                {
                    _waveFile.Position = stopBlockListQueryAt;
                }

                if (_waveFile.Position < _waveFile.Length)
                {
                    _waveFile.Position = ReadDataBlockChain(_waveFile.Position, tsegs);
                }

                // Now add any times that are unique
                if (tsegs.EarliestTime < EarliestFileTime)
                {
                    EarliestFileTime = tsegs.EarliestTime;
                }
                if (tsegs.LatestTime > LatestFileTime)
                {
                    LatestFileTime = tsegs.LatestTime;
                }

                // The unindexed blocks are added as one more TimeSegmentIndex, so lookups and
                // segment queries treat them like indexed data.
                _superBlockList.Add(tsegs.SuperEntry);
                return true;
            }
            catch (Exception ex)
            {
                GarrezoLogger.ErrorFormat("Error reading waveform file at location {0} {1}", FilePath, ex);
                return false;
            }
        }

        /// <summary>
        /// Gets all the <see cref="TimeSegment">time segments</see> available for the channel given the <paramref name="channelID"/> parameter
        /// </summary>
        /// <param name="channelID">Channle ID</param>
        /// <returns>List of segments</returns>
        public IEnumerable<TimeSegment> GetChannelTimeSegments(long channelID)
        {
            var times = from sup in _superBlockList from sbe in sup.EnumerateLatestSegments(channelID) select sbe;
            return TimeSegment.SortAndJoinSegments(times.Select(segment => new TimeSegment(segment.Start, segment.End)));
        }

        #endregion

        #region Internal functions

        /// <summary>
        /// Internal method for getting block information from a file starting at <paramref name="startOfBlockList"/>
        /// </summary>
        /// <param name="startOfBlockList">Position in the filestream we should start looking in the block list (the location the position pointer tag for the block list)</param>
        /// <param name="descriptor"></param>
        /// <returns>The block list pointer tag to look at next</returns>
        internal long ReadBlockListChain(long startOfBlockList, WaveformIndex descriptor = null)
        {
            long rtnVal = 0;
            long chanList = 0;
            long endTag = 0;
            BlockEntryInfo blockEntry = null;

            _waveFile.Position = startOfBlockList;
            foreach (WaveformRecord wfe in WaveformFileReader2.ReadRecordTree(_waveFile, WaveformFileTag.BlockListBegin))
            {
                if (wfe.Tag == WaveformFileTag.BlockListPtr)
                {
                    rtnVal = wfe.PayloadToInt64();
                }

                if (wfe.Tag == WaveformFileTag.ChannelListPtr)
                {
                    chanList = wfe.PayloadToInt64();
                }

                if (wfe.Tag == WaveformFileTag.BlockEntryBegin)
                {
                    endTag = wfe.PayloadToInt64();
                    blockEntry = new BlockEntryInfo();
                }

                if (blockEntry != null)
                {
                    if (wfe.Tag == WaveformFileTag.ChannelIdInt)
                    {
                        blockEntry.ChannelId = wfe.PayloadToInt32();
                    }
                    if (wfe.Tag == WaveformFileTag.ChannelId)
                    {
                        blockEntry.ChannelId = wfe.PayloadToInt64();
                    }
                    if (wfe.Tag == WaveformFileTag.BlockPtr)
                    {
                        blockEntry.FileLocation = wfe.PayloadToInt64();
                    }
                    if (wfe.Tag == WaveformFileTag.StartTime)
                    {
                        blockEntry.BufferStartTime = wfe.PayloadToDateTime();
                    }
                    if (wfe.Tag == WaveformFileTag.EndTime)
                    {
                        blockEntry.BufferEndTime = wfe.PayloadToDateTime();
                    }
                    if (wfe.Tag == WaveformFileTag.BlockEntryEnd)
                    {
                        // An entry is kept only if its end record falls inside the range from
                        // BlockEntryBegin. Records after a truncated entry are ignored until the
                        // next begin.
                        if (wfe.DataLocation <= endTag)
                        {
                            if (!_channelDataDescriptors.ContainsKey(blockEntry.ChannelId))
                            {
                                _channelDataDescriptors[blockEntry.ChannelId] = new DataSegmentBuffer {ChannelId = blockEntry.ChannelId};
                            }

                            blockEntry.ChannelListLocation = chanList;
                            // Remembering the list position lets a later lookup re-read or
                            // attribute this entry to its block list.
                            blockEntry.BlockListLocation = startOfBlockList;

                            _channelDataDescriptors[blockEntry.ChannelId].AddSegmentInfo(blockEntry);

                            if (descriptor != null)
                            {
                                descriptor.AddBlockEntry(blockEntry);
                            }
                            blockEntry = null;
                            endTag = 0;
                        }
                    }
                }
            }
            
            if (descriptor != null)
            {
                descriptor.Reset();
            }

            return rtnVal;
        }

        /// <summary>
        /// Goes through the file (assuming <see cref="OpenWaveformFile"/> has already been called) starting at
        /// <paramref name="startFileLocationAtDataBlockBegin"/> and gets BlockEntryInfo data from them and adds the information
        /// to SegDescriptor
        /// </summary>
        /// <param name="startFileLocationAtDataBlockBegin">The file position to start at, this location should be the DATA_BLOCK_BEGIN tag position</param>
        /// <param name="descriptor"></param>
        /// <returns>The file position reached after the last data block that was read</returns>
        internal long ReadDataBlockChain(long startFileLocationAtDataBlockBegin, WaveformIndex descriptor = null)
        {
            _waveFile.Position = startFileLocationAtDataBlockBegin;
            // If we're at the end of the file, nothing is left to do
            if (startFileLocationAtDataBlockBegin >= _waveFile.Length)
            {
                return startFileLocationAtDataBlockBegin;
            }

            long prev = startFileLocationAtDataBlockBegin;

            // Make sure we are at the right spot
            while (WaveformFileReader2.ReadRecord(_waveFile).Tag == WaveformFileTag.DataBlockBegin)
            {                
                _waveFile.Position = startFileLocationAtDataBlockBegin;
                BlockEntryInfo block = new BlockEntryInfo();
                block.FileLocation = startFileLocationAtDataBlockBegin;
                foreach (WaveformRecord wfe in WaveformFileReader2.ReadRecordTree(_waveFile, WaveformFileTag.DataBlockBegin))
                {
                    if (wfe.Tag == WaveformFileTag.ChannelIdInt)
                    {
                        block.ChannelId = wfe.PayloadToInt32();
                    }
                    if (wfe.Tag == WaveformFileTag.ChannelId)
                    {
                        block.ChannelId = wfe.PayloadToInt64();
                    }
                    if (wfe.Tag == WaveformFileTag.StartTime)
                    {
                        block.BufferStartTime = wfe.PayloadToDateTime();
                    }
                    if (wfe.Tag == WaveformFileTag.EndTime)
                    {
                        block.BufferEndTime = wfe.PayloadToDateTime();
                    }
                    if (wfe.Tag == WaveformFileTag.DataBlockBegin)
                    {
                        // The DataBlockBegin payload is the end of this block, which is where the
                        // next one starts.
                        startFileLocationAtDataBlockBegin = wfe.PayloadToInt64();
                    }
                }

                // Blocks found by scanning have no list of their own. They use the header's
                // channel list and a block list location of 0.
                block.ChannelListLocation = HeaderChannelListPointerValue;
                block.BlockListLocation = 0;
                    
                if (descriptor != null)
                {
                    descriptor.AddBlockEntry(block);
                    // Scanned blocks are kept for the last-resort lookup in
                    // GetChannelBlockFromFile, but only when a descriptor is passed.
                    _completeBlockList.Add(block);
                }

                prev = _waveFile.Position = startFileLocationAtDataBlockBegin;
                // If we are at the end of the file, return
                if (startFileLocationAtDataBlockBegin >= _waveFile.Length)
                {
                    break;
                }
            }
            if (descriptor != null)
            {
                descriptor.Reset();
            }

            // Returns the start of the last block boundary reached, i.e. where the next block
            // would begin.
            return prev;
        }

        /// <summary>
        /// Internal function to get super index information 
        /// </summary>
        /// <param name="startFileLocationAtSuperIndex">Where to start in the file</param>
        /// <returns>The location of the next SuperIndex entry in the file, if it exists, or 0</returns>
        internal long ReadSuperIndex(long startFileLocationAtSuperIndex)
        {
            long superIdiLoc = 0;
            long superSegEndTag = 0, superEntryEndTag = 0;
            TimeSegmentIndex indexInfo = new TimeSegmentIndex();
            ChannelTimeSegment superSeg = null;
            SuperEntry superEntry = null;

            _waveFile.Position = startFileLocationAtSuperIndex;
            foreach (WaveformRecord wfe in WaveformFileReader2.ReadRecordTree(_waveFile, WaveformFileTag.SuperIndexBegin))
            {
                // Get the next Superindex in the file
                if (wfe.Tag == WaveformFileTag.SuperIndexPtr)
                {
                    superIdiLoc = wfe.PayloadToInt64();
                }
                if (wfe.Tag == WaveformFileTag.SuperSegmentBegin)
                {
                    superSegEndTag = wfe.PayloadToInt64();
                    superSeg = new ChannelTimeSegment();
                }
                if ((wfe.Tag == WaveformFileTag.ChannelIdInt) && (superSeg != null))
                {
                    superSeg.ChannelId = wfe.PayloadToInt32();
                }
                if ((wfe.Tag == WaveformFileTag.ChannelId) && (superSeg != null))
                {
                    superSeg.ChannelId = wfe.PayloadToInt64();
                }

                //The ticks per sample for the superindex...gotten once
                if ((wfe.Tag == WaveformFileTag.TicksPerSample) && (superSeg != null))
                {
                    superSeg.TicksPerSample = wfe.PayloadToInt64();
                }

                // The start/end times
                if ((wfe.Tag == WaveformFileTag.StartTime) && (superSeg != null))
                {
                    superSeg.Start = wfe.PayloadToDateTime();
                }
                if ((wfe.Tag == WaveformFileTag.EndTime) && (superSeg != null))
                {
                    superSeg.End = wfe.PayloadToDateTime();
                }
                if (wfe.Tag == WaveformFileTag.SuperSegmentEnd)
                {
                    if (superSeg != null)
                    {
                        // A segment is kept only if its end record lies inside the declared range.
                        // Otherwise it is dropped and later tags may fill it.
                        if (wfe.DataLocation <= superSegEndTag)
                        {
                            indexInfo.AddSegment(superSeg);
                            superSeg = null;
                            superSegEndTag = 0;
                        }
                    }
                }
                // Get start/end time/blocklist addresses
                if (wfe.Tag == WaveformFileTag.SuperEntryBegin)
                {
                    superEntryEndTag = wfe.PayloadToInt64();
                    superEntry = new SuperEntry();
                }
                if ((wfe.Tag == WaveformFileTag.ChannelIdInt) && (superEntry != null))
                {
                    superEntry.ChannelId = wfe.PayloadToInt32();
                }
                if ((wfe.Tag == WaveformFileTag.ChannelId) && (superEntry != null))
                {
                    superEntry.ChannelId = wfe.PayloadToInt64();
                }
                if ((wfe.Tag == WaveformFileTag.StartTime) && (superEntry != null))
                {
                    superEntry.Start = wfe.PayloadToDateTime();
                }
                if ((wfe.Tag == WaveformFileTag.EndTime) && (superEntry != null))
                {
                    superEntry.End = wfe.PayloadToDateTime();
                }
                if ((wfe.Tag == WaveformFileTag.BlockListPtr) && (superEntry != null))
                {
                    superEntry.Address = wfe.PayloadToInt64();
                }
                if (wfe.Tag == WaveformFileTag.SuperEntryEnd)
                {
                    if (superEntry != null)
                    {
                        if (wfe.DataLocation <= superEntryEndTag)
                        {
                            //*****  Save the entry
                            indexInfo.AddBlockEntry(superEntry);
                            superEntry = null;
                            superEntryEndTag = 0;
                        }
                    }
                }
            }

            // Every superindex read is appended, so a chain of superindexes gives one entry each,
            // in the order the chain was walked.
            _superBlockList.Add(indexInfo);
            return superIdiLoc;
        }

        /// <summary>
        /// Gets the superindex segments for the file
        /// </summary>
        /// <remarks>We only need the latest super index entries for the file, so only return the last one</remarks>
        internal List<ChannelTimeSegment> GetLastSuperBlockSegments()
        {
            // Only the last superindex read is used; the list is appended in chain order.
            return _superBlockList.Count() == 0 ? null : _superBlockList[_superBlockList.Count - 1].GetAllLatestSegments().ToList();
        }

        internal List<SuperEntry> GetLastSuperBlockEntries()
        {
            return _superBlockList.Count() == 0 ? null : _superBlockList[_superBlockList.Count - 1].GetAllBlockEntries().ToList();
        }

        /// <summary>
        /// Gets the complete list of block information built from scanning the block list
        /// </summary>
        /// <returns></returns>
        internal List<BlockEntryInfo> GetBlockEntries()
        {
            return _completeBlockList;
        }

        #endregion

        #region Private work functions

        /// <summary>
        /// Gets block entry info from the super blocks
        /// </summary>
        private BlockEntryInfo GetChannelBlockFromFile(long channelID, DateTime sampleStartTimeStamp)
        {
            //Do we have a data descriptor for this channel
            if (_channelDataDescriptors.ContainsKey(channelID))
            {
                //We do, now see if we have block entry info for the time and channel
                //This tells us the address of the waveform chunk
                BlockEntryInfo infoFromSampleChunkDescriptor = _channelDataDescriptors[channelID].GetBlockEntryForTime(sampleStartTimeStamp);
                if (infoFromSampleChunkDescriptor != null)
                {
                    return infoFromSampleChunkDescriptor;
                }
            }

            //There is no block entry info that we have saved for this channel/time, so try find a superindex for it now
            foreach(TimeSegmentIndex info in _superBlockList)
            {
                // Loading the block list on demand fills the per-channel descriptors that the
                // earlier lookup reads.
                long address = info.GetBlockAddress(channelID, sampleStartTimeStamp);
                if(address > 0)
                {
                    ReadBlockListChain(address);
                    // This indexer throws if the loaded list has no entry for the channel.
                    return _channelDataDescriptors[channelID].GetBlockEntryForTime(sampleStartTimeStamp);
                }
            }

            //Still don't have it, so try to find it in the complete block list
            foreach (BlockEntryInfo info in _completeBlockList)
            {
                // Start is inclusive and end exclusive, so a time on a shared boundary belongs to
                // the later block.
                if ((sampleStartTimeStamp >= info.BufferStartTime) && (sampleStartTimeStamp < info.BufferEndTime))
                {
                    if (info.ChannelId == channelID)
                    {
                        return info;
                    }                        
                }
            }

            return null;
        }

        public unsafe int GetSamples(long chan,
            DateTime start,
            float[] buffer,
            int sampleCount)
        {
            // Pins the managed array so its address stays valid while the pointer overload writes
            // into it.
            fixed (float* fixedBuffer = buffer)
            {
                return GetSamples(chan, start, (IntPtr)fixedBuffer, sampleCount);
            }
        }

        /// <summary>
        /// Gets interpolated samples between AD values for the specified channel at the specified time (approximately)
        /// </summary>
        /// <param name="chan">The channel to fill from</param>
        /// <param name="start">The time to fill from</param>
        /// <param name="buffer">The buffer to fill</param>
        /// <param name="sampleCount">The number of samples to fill (the size of the buffer)</param>
        /// <returns>The number of samples filled in this buffer (the number of samples beginning with the requested time)</returns>
        public int GetSamples(long chan,
            DateTime start,
            IntPtr buffer,
            int sampleCount)
        {
            // The number of samples we got
            int curSamples = 0;
            long lastSamplespan = -1;
            // First index too far
            DateTime tnow = start;
            int numcop;

            do
            {
                //********** Find a block for this time and channel
                BlockEntryInfo theBlock = GetChannelBlockFromFile(chan, tnow);
                if (theBlock == null)
                {
                    return curSamples;
                }

                long channelListPos = theBlock.ChannelListLocation;
                // The number of expected ticks in this block/channel
                long samplespan = _channelDefs[channelListPos].GetChannelDef(chan).InterSampleSpan.Ticks;
                // Make sure the samplespan does not change in the file
                if (lastSamplespan != -1)
                {
                    // Samples are written back to back with no timestamps, so a change of rate
                    // partway through would make the output times wrong. The method stops and
                    // returns what it has so far.
                    if (lastSamplespan != samplespan)
                    {
                        return curSamples;
                    }
                }
                lastSamplespan = samplespan;
                // Load the data for this buffer at the requested time
                WaveformSnapshot thedata = _completeChannelDataChunks.FindBlock(chan, tnow);
                if (thedata == null)
                {
                    thedata = LoadChannelDataChunk(theBlock);
                }

                if (thedata == null)
                {
                    // Unlike the other exits, this one returns 0 and discards any count from
                    // earlier passes.
                    return 0;
                }

                // At this point we have all the time we need to focus on copying the data over
                // Get the number of needed samples
                int nsamp = sampleCount - curSamples;
                // Sample offset of tnow inside the chunk, e.g. chunk starting 10,000 ticks before
                // tnow with a 1,000 tick sample span gives index 10. A request before the chunk
                // start would go negative, so it is clamped to the first sample.
                int tocopy = (int)((tnow - thedata.Start).Ticks / samplespan);
                if (tocopy < 0)
                {
                    tocopy = 0;
                }
                // Copies whatever is smaller: the samples still wanted, or the samples left in the
                // chunk after the offset. Example: a 100 sample chunk, offset 10 and 200 samples
                // wanted gives min(100, 210) - 10 = 90.
                numcop = Math.Min((int)((thedata.End - thedata.Start).Ticks / samplespan), tocopy + nsamp) - tocopy;

                // The destination offset is 4 bytes per float already written, so each pass
                // appends right after the previous one.
                Marshal.Copy(thedata.Data, tocopy, IntPtr.Add(buffer, 4 * curSamples), numcop);
                // Moves tnow to the first sample not yet copied, so the next pass finds the block
                // that follows this one.
                tnow = tnow.AddTicks(numcop * samplespan);
                curSamples = curSamples + numcop;
            } while ((numcop != 0) && (curSamples != sampleCount));

            // Return the total number of samples
            return curSamples;
        }

        /// <summary>
        /// Loads data from the file at the DATA_BLOCK described by the BlockEntryInfo class
        /// </summary>
        private unsafe WaveformSnapshot LoadChannelDataChunk(BlockEntryInfo blockDef)
        {
            long chan = blockDef.ChannelId;
            long chanlist = blockDef.ChannelListLocation;
            // Retreive the time span between samples
            TimeSpan ticksPerSample = _channelDefs[chanlist].GetChannelDef(chan).InterSampleSpan;
            long span = ticksPerSample.Ticks;

            byte[] buffer = null;
            // The start time of this buffer
            DateTime cstart = DateTime.MinValue;
            // The end time of this buffer
            DateTime cend = DateTime.MinValue;

            _waveFile.Position = blockDef.FileLocation;

            foreach (WaveformRecord wfe in WaveformFileReader2.ReadRecordTree(_waveFile, WaveformFileTag.DataBlockBegin))
            {
                if (wfe.Tag == WaveformFileTag.ChannelIdInt)
                {
                    if (chan != wfe.PayloadToInt32())
                    {
                        // The block table and the block's own header must agree on the channel;
                        // otherwise the wrong channel's data would be returned.
                        throw new Exception("The channel doesn't match the block table");
                    }
                }
                if (wfe.Tag == WaveformFileTag.ChannelId)
                {
                    if (chan != wfe.PayloadToInt64())
                    {
                        throw new Exception("The channel doesn't match the block table");
                    }
                }
                if (wfe.Tag == WaveformFileTag.StartTime)
                {
                    cstart = wfe.PayloadToDateTime();
                }
                if (wfe.Tag == WaveformFileTag.EndTime)
                {
                    cend = wfe.PayloadToDateTime();
                }
                if (wfe.Tag == WaveformFileTag.DataChunk)
                {
                    buffer = wfe.GetPayloadBytes();
                }
            }
            if (buffer == null || buffer.Length == 0)
            {
                // A block with no DataChunk payload cannot be converted, so it is treated as an
                // error and not as an empty block.
                throw new Exception("Invalid block used, no data for channel");
            }

            // Convert between the file space (generally shorts) and float
            // Number of float output buffer bytes (our memory requirement)
            long doutputbuffersize = (cend - cstart).Ticks;//get the number of ticks between these two values
            // Rejects a zero or negative span, which would divide by zero or go negative, and a
            // reversed time range. It also rejects sample counts whose byte size (count * 4) would
            // overflow an int below.
            if (span <= 0 || doutputbuffersize < 0 || doutputbuffersize / span > int.MaxValue / sizeof(float))
            {
                throw new Exception("Invalid block used, sample count out of range");
            }
            // Example: a block 10,000,000 ticks long with a 10,000 tick span holds 1,000 samples,
            // which is 4,000 output bytes.
            int numElements = (int)(doutputbuffersize / span);
            int num_out_arr = numElements * sizeof(float);

            //create a buffer to marshall the data into
            float[] marshalled = new float[numElements];
            //Convert
            fixed (byte* bff = buffer)
            {
                fixed(float* floatbuffer = marshalled)
                {
                    GetDataConverter(_channelDefs[chanlist].GetChannelDef(chan)).CopyBlock((IntPtr)bff, buffer.Length, (IntPtr)floatbuffer, num_out_arr);
                }
            }

            // The converted block is cached, so later GetSamples calls for the same channel and
            // time skip the file read.
            return _completeChannelDataChunks.AddBlock(chan, cstart, cend, marshalled);
        }

        private IBlockCopier GetDataConverter(ChannelDefinition chanDef)
        {
            // Only scaled shorts can be converted. Any other storage method is rejected before the
            // cast.
            if (chanDef.DataStorageInfo.Method != DataStorageMethod.ScaledShorts) //scaled shorts
            {
                throw new Exception("EVRALIX_WaveformFileError_NotSupportedDataType");
            }
            var conv = chanDef.DataStorageInfo as ScaledShortStorageInfo;
            if (conv == null)
            {
                throw new Exception("EVRALIX_WaveformFileError_NotSupportedDataType");
            }
            return new ScaledShortConverter(conv);
           
        }

        #endregion

        #region Cache management

        public void ClearCache()
        {
            _completeChannelDataChunks.Clear();
        }

        #endregion
        
        #region IDisposable Members

        public void CloseFile()
        {
            if (_waveFile != null)
            {
                _waveFile.Dispose();
            }
            // The file, channel data, superindex, block list and cached chunks are all dropped.
            _waveFile = null;
            _channelDefs.Clear();
            _channelDataDescriptors.Clear();
            m_uniquechannelids = null;
            _superBlockList.Clear();
            _completeBlockList.Clear();
            _completeChannelDataChunks.Clear();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }
            CloseFile();
        }

        #endregion

        #region Testing functions

        /// <summary>
        /// Does not write a listing of the tags in the file
        /// </summary>
        /// <param name="listingFilepath">The file the list of tags would be written to</param>
        /// <returns>Always 0</returns>
        public int DumpTagsInFile(string listingFilepath)
        {
            return 0;
        }

        /// <summary>
        /// <see cref="DumpTagsInFile"/> for description
        /// </summary>
        /// <param name="listingFilepath">the path to the output file</param>
        public void DumpTagsInFileCompressed(string listingFilepath)
        {
        }

        #endregion

        #region Internal vars

        //Internal vars
        private Stream _waveFile;
        private List<long> m_uniquechannelids;
        private readonly List<TimeSegmentIndex> _superBlockList = new List<TimeSegmentIndex>();
        private readonly BlockIndex _completeChannelDataChunks = new BlockIndex();
        private readonly List<BlockEntryInfo> _completeBlockList = new List<BlockEntryInfo>();

        #endregion

        private readonly DefaultFileAccess notACustomFileAccess = new DefaultFileAccess();
    }
}
