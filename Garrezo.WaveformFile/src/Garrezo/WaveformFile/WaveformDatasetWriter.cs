/*
 * Routes the writing of one dataset to a separate WaveformSubjectWriter per subject id, all kept
 * in one dictionary. OpenDataset has to run before CreateSubject, because each new subject writer
 * is opened with the directory, experiment name and time zone id stored there. The file size
 * limit, file time limit and current time are pushed to every subject writer that exists when they
 * are set. Every per-subject call first checks that the id exists, throws if it does not, and then
 * forwards its arguments unchanged. CloseDataset (also reached through Dispose) disposes all
 * subject writers, empties the map and reports I/O failures as a single exception.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Garrezo.WaveformFile
{
    public class WaveformDatasetWriter : IDisposable
    {
        #region Public properties
        public string CurrentDirectory { get; private set; }
        public string ExperimentName { get; private set; }
        public string TimeZoneId { get; private set; }

        public DateTime CurrentTime { get; private set; }
        /// <summary>
        /// The setter copies the new limit into every subject writer created so far; subjects
        /// created afterwards take it in CreateSubject.
        /// </summary>
        public long FileSizeLimit
        {
            get { return _fileSizeLimit; }
            set
            {
                _fileSizeLimit = value;
                foreach (var writer in _waveformSubjectWriters.Values)
                {
                    writer.FileSizeLimit = value;
                }
            }
        }

        /// <summary>
        /// Works like FileSizeLimit: the value goes to existing subject writers now and to later
        /// ones in CreateSubject.
        /// </summary>
        public TimeSpan FileTimeLimit
        {
            get { return _fileTimeLimit; }
            set
            {
                _fileTimeLimit = value;
                foreach (var writer in _waveformSubjectWriters.Values)
                {
                    writer.FileTimeLimit = value;
                }
            }
        }
        #endregion Public properties

        /// <summary>
        /// Keyed by subject id. Each writer stays here until CloseDataset disposes it and clears
        /// the map.
        /// </summary>
        private readonly Dictionary<long, WaveformSubjectWriter> _waveformSubjectWriters = new Dictionary<long, WaveformSubjectWriter>();
        /// <summary>
        /// This is the default size limit. CreateSubject hands it to each subject writer unless
        /// FileSizeLimit has been set first.
        /// </summary>
        private long _fileSizeLimit = 104857600L;
        /// <summary>
        /// The default time limit is one day (1 day, 0 hours, 0 minutes, 0 seconds).
        /// </summary>
        private TimeSpan _fileTimeLimit = new TimeSpan(1, 0, 0, 0);

        /// <summary>
        /// Built from the same constant that WaveformFileFixer uses to search with "*." plus that
        /// constant, so written files match its scan.
        /// </summary>
        public string WaveformFileExtension => "." + WaveformFileFixer.FileSearchExtension;

        /// <summary>
        /// This only validates and stores values and opens no files. A null or empty time zone id
        /// falls back to the local zone's id. CurrentTime is not set here.
        /// </summary>
        public void OpenDataset(string path, string experimentName, string curTimeZoneId)
        {
            if (!Directory.Exists(path))
            {
                throw new Exception("OpenDataset: directory of name " + path + "does not exist.");
            }
            CurrentDirectory = path;
            ExperimentName = experimentName;
            TimeZoneId = string.IsNullOrEmpty(curTimeZoneId) ? TimeZoneInfo.Local.Id : curTimeZoneId;
        }

        /// <summary>
        /// Like every per-subject method below, an unknown subject id throws instead of being
        /// created on demand.
        /// </summary>
        public void PartialAcqFlush(long subjectId)
        {
            if (!_waveformSubjectWriters.ContainsKey(subjectId))
            {
                throw new Exception("PartialAcqFlush: There is no subjectId: ");
            }
            _waveformSubjectWriters[subjectId].PartialAcqFlush();
        }

        public bool DoesSubjectExist(long subjectId)
        {
            return _waveformSubjectWriters.ContainsKey(subjectId);
        }

        /// <summary>
        /// The answer comes from the subject writer's IsChannelEnabled for that channel id.
        /// </summary>
        public bool IsChannelCreated(long subjectId, long channelId)
        {
            if (!_waveformSubjectWriters.ContainsKey(subjectId))
            {
                throw new Exception("IsChannelCreated: There is no subjectId: ");
            }
            return _waveformSubjectWriters[subjectId].IsChannelEnabled(channelId);
        }

        /// <summary>
        /// A duplicate id throws rather than replacing the existing writer. The limits are copied
        /// in before the subject writer's OpenDataset is called.
        /// </summary>
        public void CreateSubject(long subjectId, string subjectName)
        {
            if (_waveformSubjectWriters.ContainsKey(subjectId))
            {
                throw new Exception("CreateSubject: There already exists a subject of id: ");
            }
            // CurrentDirectory, ExperimentName and TimeZoneId are still null here if OpenDataset
            // has not been called.
            _waveformSubjectWriters[subjectId] = new WaveformSubjectWriter();
            _waveformSubjectWriters[subjectId].FileSizeLimit = FileSizeLimit;
            _waveformSubjectWriters[subjectId].FileTimeLimit = FileTimeLimit;
            _waveformSubjectWriters[subjectId].OpenDataset(CurrentDirectory, ExperimentName, subjectId, subjectName, TimeZoneId);
        }

        public void CreateChannel(long subjectId, long channelId)
        {
            if (!_waveformSubjectWriters.ContainsKey(subjectId))
            {
                throw new Exception("CreateChannel: There is no subjectId: ");
            }
            _waveformSubjectWriters[subjectId].CreateChannel(channelId);
        }

        /// <summary>
        /// This setter and the channel setters and getters after it only look up the subject; the
        /// channel id is checked, if at all, by the subject writer.
        /// </summary>
        public void SetChannelTicksPerSample(long subjectId, long channelId, TimeSpan ticksPerSample)
        {
            if (!_waveformSubjectWriters.ContainsKey(subjectId))
            {
                throw new Exception("SetChannelTicksPerSample: There is no subjectId: ");
            }
            _waveformSubjectWriters[subjectId].SetChannelTicksPerSample(channelId, ticksPerSample);
        }

        public void SetChannelAdRange(long subjectId, long channelId, short adLow, short adHigh)
        {
            if (!_waveformSubjectWriters.ContainsKey(subjectId))
            {
                throw new Exception("SetChannelAdRange: There is no subjectId: ");
            }
            _waveformSubjectWriters[subjectId].SetChannelAdRange(channelId, adLow, adHigh);
        }

        public void SetChannelScalingInfo(long subjectId, long channelId, float lowScale, float highScale)
        {
            if (!_waveformSubjectWriters.ContainsKey(subjectId))
            {
                throw new Exception("SetChannelScalingInfo: There is no subjectId: ");
            }
            _waveformSubjectWriters[subjectId].SetChannelScalingInfo(channelId, lowScale, highScale);
        }

        public Tuple<short, short> GetChannelAdRange(long subjectId, long channelId)
        {
            if (!_waveformSubjectWriters.ContainsKey(subjectId))
            {
                throw new Exception("GetChannelAdRange: There is no subjectId: ");
            }
            return _waveformSubjectWriters[subjectId].GetChannelAdRange(channelId);
        }

        public Tuple<float, float> GetChannelScalingInfo(long subjectId, long channelId)
        {
            if (!_waveformSubjectWriters.ContainsKey(subjectId))
            {
                throw new Exception("GetChannelScalingInfo: There is no subjectId: ");
            }
            return _waveformSubjectWriters[subjectId].GetChannelScalingInfo(channelId);
        }

        /// <summary>
        /// Forwards to the subject writer, after the SetChannel calls above have been made for that
        /// subject.
        /// </summary>
        public void ApplyChannelDefinitionChanges(long subjectId)
        {
            if (!_waveformSubjectWriters.ContainsKey(subjectId))
            {
                throw new Exception("ApplyChannelDefinitionChanges: There is no subjectId: ");
            }
            _waveformSubjectWriters[subjectId].ApplyChannelDefinitionChanges();
        }

        public float ScaleShort(long subjectId, long channelId, short sample)
        {
            if (!_waveformSubjectWriters.ContainsKey(subjectId))
            {
                throw new Exception("ScaleShort: There is no subjectId: ");
            }
            return _waveformSubjectWriters[subjectId].ScaleShort(channelId, sample);
        }

        /// <summary>
        /// Each existing subject writer receives the time before it is recorded here. CreateSubject
        /// does not pass CurrentTime, so subjects added later do not get this value from this
        /// class.
        /// </summary>
        public void SetCurrentTime(DateTime time)
        {
            foreach (var writer in _waveformSubjectWriters.Values)
            {
                writer.SetCurrentTime(time);
            }

            CurrentTime = time;
        }
        /// <summary>
        /// The put methods all take the same route: the subject id must exist, and the channel id
        /// and samples go to its writer unchanged.
        /// </summary>
        public void PutShort(long subjectId, long channelId, short sample)
        {
            if (!_waveformSubjectWriters.ContainsKey(subjectId))
            {
                throw new Exception("PartialAcqFlush: There is no subjectId: ");
            }
            _waveformSubjectWriters[subjectId].PutShort(channelId, sample);
        }

        public void PutShorts(long subjectId, long channelId, short[] samples)
        {
            if (!_waveformSubjectWriters.ContainsKey(subjectId))
            {
                throw new Exception("PartialAcqFlush: There is no subjectId: ");
            }
            _waveformSubjectWriters[subjectId].PutShorts(channelId, samples);
        }

        public void PutFloat(long subjectId, long channelId, float sample)
        {
            if (!_waveformSubjectWriters.ContainsKey(subjectId))
            {
                throw new Exception("PartialAcqFlush: There is no subjectId: ");
            }
            _waveformSubjectWriters[subjectId].PutFloat(channelId, sample);
        }

        public void PutFloats(long subjectId, long channelId, float[] data)
        {
            if (!_waveformSubjectWriters.ContainsKey(subjectId))
            {
                throw new Exception("PartialAcqFlush: There is no subjectId: ");
            }
            _waveformSubjectWriters[subjectId].PutFloats(channelId, data);
        }

        /// <summary>
        /// The pointer and count are passed straight through, so the caller must keep at least
        /// count floats readable at that address for the call.
        /// </summary>
        public void PutFloats(long subjectId, long channelId, IntPtr samples, int count)
        {
            if (!_waveformSubjectWriters.ContainsKey(subjectId))
            {
                throw new Exception("PartialAcqFlush: There is no subjectId: ");
            }
            _waveformSubjectWriters[subjectId].PutFloats(channelId, samples, count);
        }

        /// <summary>
        /// Returns the array produced by the subject writer's PutFloatsAndRescale.
        /// </summary>
        public float[] PutFloatsAndRescale(long subjectId, long channelId, float[] data)
        {
            if (!_waveformSubjectWriters.ContainsKey(subjectId))
            {
                throw new Exception("PartialAcqFlush: There is no subjectId: ");
            }
            return _waveformSubjectWriters[subjectId].PutFloatsAndRescale(channelId, data);
        }

        /// <summary>
        /// An IOException from one writer is counted and the loop goes on to the rest. Any other
        /// exception type leaves the loop at once, before Clear.
        /// </summary>
        public void CloseDataset()
        {
            int numIoErrors = 0;
            foreach (var writer in _waveformSubjectWriters.Values)
            {
                try
                {
                    writer.Dispose();
                }
                catch (IOException)
                {
                    numIoErrors++;
                }
            }
            // The map is cleared before the summary is thrown, so later calls find no subjects.
            // For example, two failing writers give "Encountered 2 I/O errors…".
            _waveformSubjectWriters.Clear();
            if (numIoErrors > 0)
            {
                throw new Exception($"Encountered {numIoErrors} I/O errors during file close process: Files may not have closed properly.");
            }
        }

        #region IDisposable Support
        /// <summary>
        /// A second Dispose after a close finds an empty map, so it throws nothing and disposes
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!disposing) return;

            CloseDataset();
        }
        #endregion IDisposable Support
    }
}
