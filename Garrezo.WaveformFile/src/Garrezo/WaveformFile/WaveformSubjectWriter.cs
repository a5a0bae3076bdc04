using Garrezo.Logger;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garrezo.WaveformFile
{
    /// <summary>
    /// Provides interface to create and write Waveform files (continuously) for one subject
    /// </summary>
    public class WaveformSubjectWriter : IDisposable
    {
        /// <summary>
        /// Constructor that sets default values for file size and time limits
        /// </summary>
        public WaveformSubjectWriter()
        {
            // 100 * 1024 * 1024 = 104,857,600 bytes. A value of zero or less turns off every size
            // check in this class.
            FileSizeLimit = 100 * 1024 * 1024; // ie. 100 MB
            // One day. A value of zero or less turns off every time check, both when reusing a
            // file and when rolling over.
            FileTimeLimit = new TimeSpan(1, 0, 0, 0); // ie. 24 hrs long
        }

        /// <summary>
        /// File extension for a Waveform File
        /// Can also be used for the common file extension for all Waveform Files
        /// </summary>
        public string WaveformFileExtension
        {
            get { return "." + WaveformFileFixer.FileSearchExtension; }
        }

        /// <summary>
        /// Currently open experiment name for this subject
        /// </summary>
        public string ExperimentName { get; private set; }

        /// <summary>
        /// Currently open data set directory
        /// </summary>
        public string CurrentDirectory { get; private set; }

        /// <summary>
        /// Limit of Waveform File Size
        /// </summary>
        public long FileSizeLimit { get; set; }

        /// <summary>
        /// Time limit of Waveform File
        /// </summary>
        public TimeSpan FileTimeLimit { get; set; }

        /// <summary>
        /// Subject Id associated with this writer
        /// </summary>
        public long SubjectId { get; private set; }

        /// <summary>
        /// Subject Name for this writer
        /// </summary>
        public string SubjectName { get; private set; }

        /// <summary>
        /// Subject Time Zone Id for this writer
        /// </summary>
        public string TimeZoneId { get; private set; }

        /// <summary>
        /// Open an existing dataset where new Waveform files will be created in.  Must be called before CreateChannel.
        /// </summary>
        /// <param name="path">Directory of dataset</param>
        /// <param name="experimentName">Experiment Name for dataset</param>
        /// <param name="subjectId">Subject Id associated with data</param>
        /// <param name="subjectName">Subject name associated with data</param>
        public void OpenDataset(string path, string experimentName, long subjectId, string subjectName, string curTimeZoneId = "")
        {
            if (!System.IO.Directory.Exists(path))
            {
                throw new Exception(ExceptionText.Directory_Not_Found + path + " does not exist");
            }
            else
            {
                CurrentDirectory = path;
                ExperimentName = experimentName;
                SubjectId = subjectId;
                SubjectName = subjectName;
                // An empty time zone id falls back to the local machine zone for TimeZoneId, which
                // later rollover writers are created with.
                TimeZoneId = curTimeZoneId == "" ? TimeZoneInfo.Local.Id : curTimeZoneId;
                m_waveformWriter = new WaveformFileWriter(curTimeZoneId);
            }
        }

        /// <summary>
        /// Create a file name from the experiment name, the subject name and a time
        /// </summary>
        /// <param name="time"> Time to use for file name. </param>
        /// <returns> file name </returns>
        private string CreateWaveformFileName(DateTime time)
        {
            // The name carries only the hour, so a number is added when a file of that name
            // already exists in the current directory.
            string timeString = time.ToString(Util.Globalization_YYYY_MM_DD_HH);

            string baseName = ExperimentName + Util.Separator_Character + SubjectName + Util.Separator_Character + timeString;
            string fileName = baseName + Util.Separator_Character + WaveformFileExtension;
            int index = 1;
            while (System.IO.File.Exists(System.IO.Path.Combine(CurrentDirectory, fileName)))
            {
                fileName = baseName + Util.Separator_Character + index + Util.Separator_Character + WaveformFileExtension;
                index++;
            }

            return fileName;
        }  
        

        #region ChannelDefinition

        /// <summary>
        /// First call to define one channel's definition.  Can be called multiple times to create multiple channels of the internal Waveform directory's definition.
        /// </summary>
        /// <param name="channelId">Channel Id to create.  This will be the datablock Id in the Waveform file.</param>
        public void CreateChannel(long channelId)
        {
            // OpenDataset creates the writer, so every channel and write call before it throws
            // here.
            if (m_waveformWriter == null)
            {
                throw new Exception(ExceptionText.Open_Waveform_File_Non_Exist);
            }

            m_waveformWriter.CreateChannel(channelId);
        }

        /// <summary>
        /// Determines if the specified channelId already exists in the current set of channels
        /// </summary>
        /// <param name="channelId"> channelId to search for </param>
        /// <returns> true if channel already exists </returns>
        public bool IsChannelEnabled(long channelId)
        {
            if (m_waveformWriter == null)
            {
                throw new Exception(ExceptionText.Open_Waveform_File_Non_Exist);
            }

            return m_waveformWriter.IsChannelCreated(channelId);
        }

        /// <summary>
        /// Set the sampling interval for a channel
        /// </summary>
        /// <param name="channelId"> Channel to set ticks ( ie. sampling rate ) </param>
        /// <param name="ticksPerSample"></param>
        public void SetChannelTicksPerSample(long channelId, TimeSpan ticksPerSample)
        {
            if (m_waveformWriter == null)
            {
                throw new Exception(ExceptionText.Open_Waveform_File_Non_Exist);
            }
            m_waveformWriter.SetChannelTicksPerSample(channelId, ticksPerSample);
        }

        /// <summary>
        /// Set the AD Range for the Channel
        /// </summary>
        /// <param name="adLow"> minimum A/D Value</param>
        /// <param name="adHigh"> maximum A/D Value</param>
        public void SetChannelAdRange(long channelId, short adLow, short adHigh)
        {
            if (m_waveformWriter == null)
            {
                throw new Exception(ExceptionText.Open_Waveform_File_Non_Exist);
            }
            m_waveformWriter.SetChannelAdRange(channelId, adLow, adHigh);
        }

        /// <summary>
        /// Set the Low and High Scale for the Channel
        /// This refers to the input voltage range for the A/D Range
        /// </summary>
        /// <param name="lowScale"> minimum input voltage</param>
        /// <param name="highScale"> maximum input voltage</param>
        public void SetChannelScalingInfo(long channelId, float lowScale, float highScale)
        {
            if (m_waveformWriter == null)
            {
                throw new Exception(ExceptionText.Open_Waveform_File_Non_Exist);
            }
            m_waveformWriter.SetChannelScalingInfo(channelId, lowScale, highScale);
        }

        /// <summary>
        /// Gets A/D Low and High values associated with a Channel (min/max possible raw values of the the input)
        /// </summary>
        /// <param name="channelId"> channel to get A/D range from</param>
        /// <returns>Tuple of low and high values</returns>
        public Tuple<short, short> GetChannelAdRange(long channelId)
        {
            if (m_waveformWriter == null)
            {
                throw new Exception(ExceptionText.Open_Waveform_File_Non_Exist);
            }
            return m_waveformWriter.GetChannelAdRange(channelId);
        }

        /// <summary>
        /// Get the low and high input voltage range a channel
        /// </summary>
        /// <param name="channelId"> channel to get voltage range from </param>
        /// <returns> Tuple of low and high input voltage values</returns>
        public Tuple<float, float> GetChannelScalingInfo(long channelId)
        {
            if (m_waveformWriter == null)
            {
                throw new Exception(ExceptionText.Open_Waveform_File_Non_Exist);
            }
            return m_waveformWriter.GetChannelScalingInfo(channelId);
        }

        /// <summary>
        /// Apply all changes to the defined channels
        /// </summary>
        public void ApplyChannelDefinitionChanges()
        {
            if (m_waveformWriter == null)
            {
                throw new Exception(ExceptionText.Open_Waveform_File_Non_Exist);
            }
            m_waveformWriter.ApplyChannelDefinitionChanges();
        }

        #endregion

        #region WriteWaveformData

        /// <summary>
        /// Set the current time of the Waveform File.
        /// This will automatically open up the next Waveform File if time limits of current Waveform File are exceeded.
        /// </summary>
        /// <param name="time"></param>
        public void SetCurrentTime(DateTime time)
        {
            if (m_waveformWriter == null) { throw new Exception(ExceptionText.Open_Waveform_File_Non_Exist); }

            // The first call only opens or reuses a file and sets its time. Limit checks start on
            // later calls.
            if (!m_waveformWriter.IsOpen)
            {
                OpenDatasetWriteFile(time);
                return;
            }

            // we are writing data
            m_waveformWriter.CurrentTime = time;

            // if no write has happened yet, EarliestTime will be DateTime.MaxValue.
            if (m_waveformWriter.EarliestTime == DateTime.MaxValue) {return;}

            // The rollover happens one minute before the limit. For example, earliest 08:00 with a
            // 24 h limit rolls over once time reaches 07:59 the next day.
            if (FileTimeLimit.Ticks > 0)
            {
                DateTime endTime = m_waveformWriter.EarliestTime + FileTimeLimit - TimeSpan.FromMinutes(1);

                if (time >= endTime)
                {
                    // close the file and create a new one.
                    OpenNewWaveformFile(time);
                }
            }

        }

        /// <summary>
        /// Flushes existing data in the internal buffer if there are any to the file.
        /// If anything was flushed, the file size and time limits are checked.
        /// </summary>
        public void PartialAcqFlush()
        {
            if (m_waveformWriter == null)
            {
                throw new Exception(ExceptionText.Open_Waveform_File_Non_Exist);
            }

            // Limits are checked only when the flush actually wrote something, so an idle flush
            // never starts a new file.
            bool wasFlushed = m_waveformWriter.PartialAcqFlush();
            if (!wasFlushed) { return; }


            CheckFileSizeLimit();
            CheckFileTimeLimit();
        }

        /// <summary>
        /// Put one short (16-bit) sample of an Channel Id
        /// </summary>
        /// <param name="channelId">Channel Id to add the single sample to</param>
        /// <param name="sample">Sample to add</param>
        public void PutShort(long channelId, short sample)
        {
            if (m_waveformWriter == null) { throw new Exception(ExceptionText.Open_Waveform_File_Non_Exist); }

            m_waveformWriter.PutShort(channelId, sample);

            // file size limits
            CheckFileSizeLimit();

            // file time limits
            CheckFileTimeLimit();
        }

        /// <summary>
        /// Put a sample of array of shorts (16-bit) sample to a Channel Id
        /// </summary>
        /// <param name="channelId">Channel Id to add a sample of shorts to</param>
        /// <param name="samples">Array of shorts to add</param>
        public void PutShorts(long channelId, short[] samples)
        {
            if (m_waveformWriter == null) { throw new Exception(ExceptionText.Open_Waveform_File_Non_Exist); }

            m_waveformWriter.PutShorts(channelId, samples);

            // file size limits
            CheckFileSizeLimit();
            
            // file time limits
            CheckFileTimeLimit();
        }

        /// <summary>
        /// Put one float (single precision 32-bit) sample of a Channel Id
        /// </summary>
        /// <param name="channelId">Channel Id to add the single sample to</param>
        /// <param name="sample">Sample to add</param>
        public void PutFloat(long channelId, float sample)
        {
            if (m_waveformWriter == null) { throw new Exception(ExceptionText.Open_Waveform_File_Non_Exist); }
            m_waveformWriter.PutFloat(channelId, sample);

            CheckFileSizeLimit();
            
            CheckFileTimeLimit();
        }

        /// <summary>
        /// Put a sample arrays of floats (single precision 32-bit) to a Channel Id
        /// </summary>
        /// <param name="channelId">Channel Id to add a sample of values to</param>
        /// <param name="data">Array of values to add</param>
        public void PutFloats(long channelId, float[] data)
        {
            if (m_waveformWriter == null) { throw new Exception(ExceptionText.Open_Waveform_File_Non_Exist); }

            m_waveformWriter.PutFloats(channelId, data);

            CheckFileSizeLimit();
            
            CheckFileTimeLimit();
        }

        /// <summary>
        /// Put a sample arrays of floats (single precision 32-bit) to a Channel Id
        /// </summary>
        /// <param name="channelId">Channel Id to add a sample of values to</param>
        /// <param name="samples"> IntPtr to array of values to add</param>
        public void PutFloats(long channelId, System.IntPtr samples, int count)
        {
            if (m_waveformWriter == null) { throw new Exception(ExceptionText.Open_Waveform_File_Non_Exist); }

            // This overload passes straight through and does not run the size or time checks
            // itself.
            m_waveformWriter.PutFloats(channelId, samples, count);
        }

        /// <summary>
        /// Put a sample arrays of floats (single precision 32-bit) to a Channel Id
        /// This method will rescale the original float samples to match the original scale.
        /// </summary>
        /// <param name="channelId">Channel Id to add a sample of values to</param>
        /// <param name="data">Array of values to add</param>
        public float[] PutFloatsAndRescale(long channelId, float[] data)
        {
            if (m_waveformWriter == null) { throw new Exception(ExceptionText.Open_Waveform_File_Non_Exist); }

            // Here the limits are checked before the data is put, not after as in the other Put
            // methods.
            CheckFileSizeLimit();

            CheckFileTimeLimit();

            return m_waveformWriter.PutFloatsAndRescale(channelId, data);
        }

        #endregion

        #region HelperMethods

        /// <summary>
        /// Opens a WaveformFile for writing
        /// </summary>
        /// <param name="currentTime"> Time to open the file with. </param>
        private void OpenDatasetWriteFile(DateTime currentTime)
        {
            // try to search other files in this directory and see if any have write access and also
            // are within file time limits
            foreach (string fileName in System.IO.Directory.GetFiles(CurrentDirectory, Util.Wildcard + WaveformFileExtension))
            {
                // A failure on any one file is logged and the search moves on. If no file
                // qualifies, a new file is created after the loop.
                try
                {
                    DateTime earliestTime = DateTime.MaxValue;

                    using (var reader = new WaveformFileReader())
                    {
                        // Only files that open, belong to this subject and have a header
                        // completion value of exactly 1 are candidates for reuse.
                        if (!reader.OpenWaveformFile(fileName)) { continue; } // see if file is still not correct, keep trying others

                        //make sure subject matches this
                        if (reader.SubjectId != SubjectId || reader.HeaderAcqSuccessfullyCompletedValue != 1)
                        {
                            continue;
                        }

                        earliestTime = reader.EarliestFileTime;

                        // A file with no recorded time cannot be measured against the time limit,
                        // so it is logged and skipped.
                        if (DateTime.MaxValue == earliestTime)
                        {
                            GarrezoLogger.ErrorFormat(ExceptionText.CaughtException_Waveform_FileNoTimestamp, fileName);
                            continue;
                        }
                    }

                    // file size limits
                    if (FileSizeLimit > 0)
                    {
                        // A file is reused only below 95% of the limit, so it still has room
                        // before the 99% rollover check. For a 100 MB limit the cutoff is
                        // 99,614,720 bytes.
                        if ((long)(FileSizeLimit * 0.95) <= new System.IO.FileInfo(fileName).Length) 
                        {
                            continue;
                        }
                    }

                    // file time limits
                    if (FileTimeLimit.Ticks > 0)
                    {
                        // Reuse compares against the full limit with no one-minute margin, so a
                        // file within its last minute can still be reopened. It then rolls over on
                        // the next check.
                        DateTime fileEndTime = earliestTime + FileTimeLimit;

                        if (currentTime >= fileEndTime)
                        {
                            continue;
                        }
                    }

                    // we found a file that can still be written to, open the file
                    m_waveformWriter.OpenWaveformFile(fileName, true); // true specifies write access
                    m_waveformWriter.CurrentTime = currentTime;
                }
                catch(Exception e)
                {
                    GarrezoLogger.ErrorFormat(ExceptionText.CaughtException_Waveform_FileOpen, fileName, e);
                    continue; // unable to open a write file, so just keep trying.
                }
                // The first file that qualifies wins. Directory.GetFiles gives no fixed order, so
                // which one is picked among several candidates can vary.
                return; // we successfully opened a file file for writing, and set the current time
            }

            // create a new file and open it since we couldn't open one that already exists for writing
            m_waveformWriter.CreateWaveformFile(System.IO.Path.Combine(CurrentDirectory, CreateWaveformFileName(currentTime)), SubjectId, SubjectName);
            m_waveformWriter.CurrentTime = currentTime;
        }

        /// <summary>
        /// Opens a new WaveformFile with the same channel definitions as the current one.
        /// </summary>
        /// <param name="time"></param>
        private void OpenNewWaveformFile(Nullable<DateTime> time = null)
        {
            // This ends up as the earliest channel time and names the new file. With no channels
            // it stays DateTime.MaxValue.
            DateTime earliestTime = DateTime.MaxValue; // the earliest time for the new file

            var newWriter = new WaveformFileWriter(TimeZoneId); // create new wave file for for writing

            // create the new channel definitions based on the old waveform file
            foreach (long channelId in m_waveformWriter.ChannelIds)
            {

                // The channel must exist in the new writer before its time, rate, range or scaling
                // can be set.
                newWriter.CreateChannel(channelId); // do this first so that you can create the data and Ad Ranges

                DateTime channelTime; // use the given time, otherwise the channel's current time
                // An explicit time moves every channel to the same start. Without one, each
                // channel keeps its own position, so no samples are skipped or overlapped.
                if (time != null)
                {
                    channelTime = (DateTime)time;
                }
                else { channelTime = m_waveformWriter.GetChannelCurrentTime(channelId); }


                newWriter.SetChannelCurrentTime(channelId, channelTime);

                if (channelTime < earliestTime) { earliestTime = channelTime; }

                newWriter.SetChannelTicksPerSample(channelId, m_waveformWriter.GetChannelTicksPerSample(channelId));
                // This is file-wide, so the same value is copied on every iteration.
                newWriter.CustomFileAccess = m_waveformWriter.CustomFileAccess;
                Tuple<short, short> adRange = m_waveformWriter.GetChannelAdRange(channelId);
                Tuple<float, float> scalingInfo = m_waveformWriter.GetChannelScalingInfo(channelId);
                newWriter.SetChannelAdRange(channelId, adRange.Item1, adRange.Item2);
                newWriter.SetChannelScalingInfo(channelId, scalingInfo.Item1, scalingInfo.Item2);
            }

            // create a new file and open it
            string waveformFile = System.IO.Path.Combine(CurrentDirectory, CreateWaveformFileName(earliestTime));
            // The new file is created before the old writer is disposed, so an exception here
            // leaves the old writer still in use.
            newWriter.CreateWaveformFile(waveformFile, SubjectId, SubjectName);


            m_waveformWriter.Dispose(); // Deallocate the file and its channels

            // From here on, all writes go to the new file. The old writer was already released
            // above.
            m_waveformWriter = newWriter;

        }

        /// <summary>
        /// Wrapper function on the waveform file writer to check the file size limit
        /// </summary>
        private void CheckFileSizeLimit()
        {
            if (null == m_waveformWriter) { return; }
            if (FileSizeLimit <= 0) { return; } // no limits so don't perform any checks

            // get percentage of file size limit
            long currentWarningSizeLessOne = (long)(FileSizeLimit * 0.99);

            long currentWarningSizeLessOneP5 = (long)(FileSizeLimit * 0.995);

            long estimatedFileSize = m_waveformWriter.EstimateCurrentFileSize();

            // file it doesn't need to be switched yet
            if (estimatedFileSize < currentWarningSizeLessOne )
            {
                return;
            }

            // open a new file if the limit is nearly reached or all channels have caught up
            if(estimatedFileSize >= currentWarningSizeLessOneP5 
                || AllChannelsCaughtUp())
            {
                OpenNewWaveformFile();
            }

        }

        /// <summary>
        /// Checks if the file needs to be closed, and a new one opened
        /// </summary>
        private void CheckFileTimeLimit()
        {
            if (null == m_waveformWriter) { return; }
            if (FileTimeLimit.Ticks <= 0) { return; } // no limits so don't perform any checks
            // DateTime.MaxValue here means nothing has been written yet, so there is no start time
            // to measure from.
            if (m_waveformWriter.EarliestTime == DateTime.MaxValue) { return; } // file hasn't been written to yet

            // find the latest time of any channel, which will determine whether a new waveform file is needed
            DateTime latestTime = DateTime.MinValue;
            foreach (long channelId in m_waveformWriter.ChannelIds)
            {
                // The furthest-ahead channel decides, because that channel's data is what would
                // cross the limit first.
                if (m_waveformWriter.GetChannelCurrentTime(channelId) > latestTime)
                {
                    latestTime = m_waveformWriter.GetChannelCurrentTime(channelId);
                }
            }

            // have we come close to the file time limit?
            DateTime endTime = (m_waveformWriter.EarliestTime + this.FileTimeLimit - TimeSpan.FromMinutes(1));

            // With earliest 08:00 and a 24 h limit, the window opens at 07:59 and the forced
            // switch comes at 07:59:50.
            DateTime endTimeMinusTen = m_waveformWriter.EarliestTime + this.FileTimeLimit - TimeSpan.FromSeconds(10);

            if (latestTime < endTime)
            {
                return;
            }

            // close the current file and open a new waveform file with the same channel definition
            if (latestTime >= endTimeMinusTen || AllChannelsCaughtUp())
            {
                OpenNewWaveformFile();
            }

        }

        /// <summary>
        /// Checks that no channel is behind the latest channel time by less than thirty seconds
        /// </summary>
        /// <returns> false if some channel is behind the latest channel time by less than thirty seconds </returns>
        private bool AllChannelsCaughtUp()
        {
            // Max throws InvalidOperationException on an empty list, so this needs at least one
            // channel.
            List<DateTime> channelTimes = m_waveformWriter.ChannelIds.Select(channelId => m_waveformWriter.GetChannelCurrentTime(channelId)).ToList();
            DateTime latestTime = channelTimes.Max();
            IEnumerable<TimeSpan> timesBehindLatest = channelTimes.Select(channelTime => latestTime - channelTime);

            // This is false only when some channel lags the latest by more than zero and less than
            // 30 seconds. Channels that are level, or 30 seconds or more behind, do not hold up
            // the switch.
            return !timesBehindLatest.Where(behind => behind < TimeSpan.FromSeconds(30)).Where(behind => behind.Ticks > 0).Any();
        }

        /// <summary>
        /// Scale a sample of one channel to the desired scale range
        /// </summary>
        /// <param name="channelId"> Channel to grab A/D and scaling info from</param>
        /// <param name="sample"></param>
        /// <returns> scaled sample</returns>
        public float ScaleShort(long channelId, short sample)
        {
            if (m_waveformWriter == null) { throw new Exception(ExceptionText.Open_Waveform_File_Non_Exist); }
            return m_waveformWriter.ScaleShort(channelId, sample);
        }

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Closes the current waveform file
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Only managed cleanup is done and there is no finalizer, so the false path has
            // nothing to do.
            if (! disposing) { return; }

            // dispose of the managed and unmanaged objects
            if( m_waveformWriter != null)
            {
                m_waveformWriter.Dispose();
            }

            // After disposal the field is null, so public calls throw and the limit checks return
            // early.
            m_waveformWriter = null;
        }
        #endregion

        #region Private Fields

        private WaveformFileWriter m_waveformWriter = null;

        #endregion
    }
}
