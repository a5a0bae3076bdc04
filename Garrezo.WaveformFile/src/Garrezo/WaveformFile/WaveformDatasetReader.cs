/*
 * Opens a directory of waveform files as one dataset, keeping one WaveformFileReader per file that
 * opened without error (optionally only files holding any requested channel id), and answers
 * queries by merging or searching across those readers. After opening, TimeZero is the earliest
 * file time with its millisecond part dropped. ScanForAvailableData later resets it to the
 * earliest time without that trimming. Sample reads walk forward in time, handing each stretch to
 * a reader whose file covers the current time, while a circular buffer of recently used readers
 * decides whose cache to clear. Dispose disposes every reader and resets that buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using App.Internal;
using Garrezo.Logger;

namespace Garrezo.WaveformFile
{
    public class WaveformDatasetReader : IDisposable
    {
        public string CurrentDirectory { get; private set; } = null;
        public DateTime TimeZero { get; private set; } = DateTime.MinValue;

        public static string WaveformFileExtension
        {
            get
            {
                return WaveformFileFixer.FileSearchExtension;
            }
        }

        private readonly List<WaveformFileReader> _waveReaders = new List<WaveformFileReader>();
        /// <summary>
        /// Readers recently used by GetSamples, capacity 100; when it is full and an unseen reader
        /// is used, KeepCached clears the cache of the last reader it enumerates.
        /// </summary>
        private readonly CircularBuffer<WaveformFileReader> _wavCache;

        public WaveformDatasetReader()
        {
            _wavCache = new CircularBuffer<WaveformFileReader>(100);
        }

        public void OpenDataset(string path)
        {
            if (!Directory.Exists(path))
            {
                // Thrown before any state changes, so CurrentDirectory and the reader list keep
                // their earlier values.
                throw new Exception("Directory does not exist " + path);
            }


            CurrentDirectory = path;
            // Readers are appended and the list is not cleared here, so a second OpenDataset call
            // adds to readers from earlier calls.
            ReadDataSetContents();
            if (_waveReaders.Count > 0)
            {
                TimeZero = _waveReaders.Min(x => x.EarliestFileTime);
                // Example: an earliest time of 10:00:05.250 becomes 10:00:05.000; ticks below one
                // millisecond are left as they are.
                if ( TimeZero.Millisecond != 0 )
                {
                    TimeZero = TimeZero.AddMilliseconds( -1 * TimeZero.Millisecond );
                }
            }
        }

        public void OpenDataset(string path, List<long> channelIDs)
        {
            if (!Directory.Exists(path))
            {
                throw new Exception("Directory does not exist " + path);
            }


            CurrentDirectory = path;
            // Same steps as the unfiltered overload, but files lacking every listed channel are
            // disposed rather than kept.
            ReadDataSetContents(channelIDs);
            if (_waveReaders.Count > 0)
            {
                TimeZero = _waveReaders.Min(x => x.EarliestFileTime);
                if (TimeZero.Millisecond != 0)
                {
                    TimeZero = TimeZero.AddMilliseconds(-1 * TimeZero.Millisecond);
                }
            }
        }

        private void ReadDataSetContents(List<long> channelIDs = null)
        {
            // The search pattern is "*." plus the shared extension, and only the top directory is
            // searched.
            foreach (var f in Directory.GetFiles(CurrentDirectory, "*." + WaveformFileExtension))
            {
                WaveformFileReader wfr = null;
                try
                {
                    wfr = new WaveformFileReader();

                    wfr.OpenWaveformFile(f);


                    if (channelIDs == null)
                    {
                        _waveReaders.Add(wfr);
                    }
                    else
                    {
                        // A file is kept if it holds at least one requested id; an empty list
                        // therefore keeps no file.
                        if (channelIDs.Any(channelId => wfr.GetChannelIds().Contains(channelId)))
                        {
                            _waveReaders.Add(wfr);
                        }
                        else
                        {
                            wfr.Dispose();
                        }
                    }
                }
                catch (Exception e)
                {
                    // wfr is still null if the constructor threw. The failing file is logged and
                    // skipped so the remaining files are still read.
                    wfr?.Dispose();

                    GarrezoLogger.ErrorFormat("Error reading Waveform file {0}, exception {1}", f, e);
                }
            }

            // The empty-result error is logged only when filtering; an unfiltered directory with
            // no readable files logs nothing here.
            if (channelIDs != null)
            {
                if (_waveReaders.Count <= 0)
                {
                    GarrezoLogger.ErrorFormat("No waveform files have any of the desired channelids");
                }
            }

        }

        #region GetterMethods
        //Run this after opening the dataset.
        public void ScanForAvailableData()
        {
            if (_waveReaders.Count > 0)
            {
                foreach (var wfr in _waveReaders)
                {
                    // Each reader computes its own segments; GetChannelTimeSegments later merges
                    // what they report.
                    wfr.CalculateAvailableSegments();
                }
            }
            if (_waveReaders.Count > 0)
            {
                // Unlike OpenDataset, this keeps the milliseconds, so TimeZero can move from a
                // whole second to the exact earliest time.
                TimeZero = _waveReaders.Min(x => x.EarliestFileTime);
            }
        }

        //get a list of subject ids
        public IEnumerable<long> GetSubjectIds()
        {
            // Distinct ids sorted ascending, copied to a list so later changes to the readers do
            // not affect the result.
            return _waveReaders.Select(y => y.SubjectId).Distinct().OrderBy(z => z).ToList();
        }

        public IDictionary<long, string> GetSubjectIdToNameDictionary()
        {
            var retVal = new Dictionary<long, string>();
            foreach (var wfr in _waveReaders)
            {
                // When several files share a subject id, the name from the first such reader in
                // the list is kept.
                if (!retVal.ContainsKey(wfr.SubjectId))
                {
                    retVal[wfr.SubjectId] = wfr.SubjectName;
                }
            }
            return retVal;
        }

        public IDictionary<string, long> GetFilePathToSubjectIdDictionary()
        {
            var retVal = new Dictionary<string, long>();
            foreach (var wfr in _waveReaders)
            {
                // A duplicate path overwrites the earlier entry, so the last reader wins.
                retVal[wfr.FilePath] = wfr.SubjectId;
            }
            return retVal;
        }


        public IEnumerable<long> GetChannelIds()
        {
            return _waveReaders.SelectMany(y => y.GetChannelIds()).Distinct().OrderBy(z => z).ToList();
        }

        //get a list of channels for a subject
        public IEnumerable<long> GetChannelIds(long subjectId)
        {
            return _waveReaders.Where(x => x.SubjectId == subjectId).SelectMany(y => y.GetChannelIds()).Distinct().OrderBy(z => z).ToList();
        }

        public IEnumerable<TimeSegment> GetChannelTimeSegments(long channelId)
        {
            // Segments from every file holding the channel are pooled, then sorted and joined into
            // one sequence.
            return TimeSegment.SortAndJoinSegments(_waveReaders.SelectMany(y => y.GetChannelTimeSegments(channelId)));
        }

        //get a list of possible timezones
        public IEnumerable<string> GetTimeZoneIds()
        {
            // Not sorted; ids appear in the order of the first reader that reports each one.
            return _waveReaders.Select(x => x.TimeZoneID).Distinct().ToList();
        }

        public TimeSpan GetTicksPerSample(long channelId, DateTime atTime)
        {
            // Only files whose span holds atTime are asked, start inclusive and end exclusive. The
            // first answer other than TimeSpan.MinValue wins, and MinValue is also returned when
            // no file answers.
            foreach (var wfr in _waveReaders.Where(wfr1 => wfr1.HasChannelID(channelId)).Where(wfr2 => wfr2.EarliestFileTime <= atTime && wfr2.LatestFileTime > atTime))
            {
                var retVal = wfr.GetTicksPerSample(channelId, atTime);
                if (retVal != TimeSpan.MinValue)
                {
                    return retVal;
                }
            }
            return TimeSpan.MinValue;
        }

        /// <summary>
        /// Returns the channel ad range (raw) in raw bits
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="time"></param>
        /// <returns></returns>
        public Tuple<short, short> GetChannelAdRange(long channelId, DateTime time)
        {
            // Same search as GetTicksPerSample, with null as the not-found result.
            foreach (var wfr in _waveReaders.Where(wfr1 => wfr1.HasChannelID(channelId)).Where(wfr2 => wfr2.EarliestFileTime <= time && wfr2.LatestFileTime > time))
            {
                var retVal = wfr.GetChannelAdRange(channelId, time);
                if (retVal != null)
                {
                    return retVal;
                }
            }
            return null;
        }

        /// <summary>
        /// Same as GetChannelADRange, but returns a tuple of scaling values
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="time"></param>
        /// <returns></returns>
        public Tuple<float, float> GetChannelScalingInfo(long channelId, DateTime time)
        {
            // Same file search again; null means no covering file had scaling info for the
            // channel.
            foreach (var wfr in _waveReaders.Where(wfr1 => wfr1.HasChannelID(channelId)).Where(wfr2 => wfr2.EarliestFileTime <= time && wfr2.LatestFileTime > time))
            {
                var retVal = wfr.GetChannelScalingInfo(channelId, time);
                if (retVal != null)
                {
                    return retVal;
                }
            }
            return null;
        }

        public unsafe int GetSamples(long chan, DateTime start, float[] buffer, int sampleCount)
        {
            // Pinning keeps the array from moving while the IntPtr overload writes 4-byte floats
            // from its first element.
            fixed ( float* pointer = buffer ) 
            {
                return GetSamples( chan, start, (IntPtr) pointer, sampleCount );
            }
        }

        private IEnumerable<WaveformFileReader> GetMatchingFileReaders(long channelId)
        {
            return _waveReaders.Where(y => { return y.HasChannelID(channelId); });
        }
        private IEnumerable<WaveformFileReader> GetMatchingFileReaders(long channelId, DateTime atTime)
        {
            return GetMatchingFileReaders(channelId).Where(y => y.EarliestFileTime <= atTime).Where(z => z.LatestFileTime > atTime).ToList();
        }

        public int GetSamples(long channelId, DateTime start, IntPtr data, int sampleCount)
        {
            int offset = 0;
            DateTime time = start;
            IntPtr destination = data;
            while (offset < sampleCount)
            {

                // Re-evaluated on each pass because time has advanced past the samples already
                // copied.
                var fileReaders = GetMatchingFileReaders(channelId, time);

                int found = 0;

                foreach (var fileReader in fileReaders)
                {
                    KeepCached(fileReader);
                    // Asks only for the samples still missing; the reader may return fewer, for
                    // example when its file ends.
                    found = fileReader.GetSamples(channelId, time, destination, sampleCount - offset);
                    if (found != 0)
                    {
                        TimeSpan actualTicksPerSample = fileReader.GetTicksPerSample(channelId, time);
                        offset += found;
                        // Example: with 40,000 ticks (4 ms) per sample and 250 samples found, time
                        // advances by 10,000,000 ticks, which is one second.
                        time += new TimeSpan(actualTicksPerSample.Ticks * found);
                        // Each sample is a 4-byte float, so the write position moves by 4 bytes
                        // per sample found.
                        destination = IntPtr.Add(destination, 4 * found);
                        break; //found it, so skip to the next offset.
                    }
                }
                // A time with no covering data ends the read, and the count filled so far is
                // returned. Buffer slots past that count are not written.
                if ( found == 0 ) // didn't find any hits
                {
                    return offset;
                }
            }
            return offset;
        }

        private void KeepCached(WaveformFileReader justUsedReader)
        {
            WaveformFileReader discardMe = null;
            // If the reader is already buffered, nothing changes; otherwise discardMe ends as the
            // last element enumerated.
            foreach (var wfr in _wavCache)
            {
                if (wfr == justUsedReader) //was in the cache, no need to recache.
                {
                    return;
                }
                discardMe = wfr; // keep a reference in case I need to push it out.
            }
            //not already in the cache, do I need to discard?
            if (_wavCache.IsFull && discardMe != null)
            {
                // Only that reader's cached data is cleared; the reader stays in _waveReaders and
                // can be used again.
                discardMe.ClearCache();
            }
            //add to cache
            _wavCache.Enqueue(justUsedReader);
        }

        public float GetScaledNanAlternative(long channelId)
        {
            // The smallest value over all files holding the channel; float.MaxValue if no file has
            // it.
            float minValue = float.MaxValue;
            foreach (var wfr in GetMatchingFileReaders(channelId))
            {
                minValue = Math.Min(minValue, wfr.GetScaledNanAlternative(channelId));
            }
            return minValue;
        }
        public float GetGlobalMaxPossibleValue(long channelId)
        {
            // The largest value over matching files; float.MinValue if no file has the channel.
            float maxValue = float.MinValue;
            foreach (var wfr in GetMatchingFileReaders(channelId))
            {
                maxValue = Math.Max(maxValue, wfr.GetGlobalMaxPossibleValue(channelId));
            }
            return maxValue;
        }

        #endregion

        #region Dispose
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // All cleanup happens only on the disposing path.
            if (!disposing)
            {
                return;
            }

            foreach (var wfr in _waveReaders)
            {
                wfr.Dispose();
            }
            // Clearing the list makes every getter return empty or not-found results afterwards.
            _waveReaders.Clear();


            _wavCache.Reset();
        }
        #endregion
    }
}
