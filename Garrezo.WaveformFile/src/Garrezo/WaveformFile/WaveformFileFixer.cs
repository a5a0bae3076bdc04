/*
 * Scans a directory for waveform files and opens each with a reader to learn its time span and
 * time zone and the earliest start over all files (TimeZero). IsAnyBroken then marks the files
 * whose acquisition-completed header value is not 1 and closes their readers. Fix reopens each
 * marked file with a writer, keeps a .bak copy and repairs it; a file that cannot be opened or
 * repaired is deleted. From the times returned by the repairs it builds NonAvailableTimesList,
 * which runs from each such time to the next later file start. The calls go in this order:
 * OpenWaveformFiles, IsAnyBroken, Fix; Dispose releases the readers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garrezo.Logger;

namespace Garrezo.WaveformFile
{
    public class WaveformFileFixer : IDisposable
    {
        /// <summary>
        /// Used both in the directory search pattern and in the backup file names made by Fix.
        /// </summary>
        internal const string FileSearchExtension = "DravadexWav";
        /// <summary>
        /// Gaps as (start, end) pairs; they are filled only by Fix.
        /// </summary>
        private IList<Tuple<DateTime, DateTime>> _nonAvailableTimesList;
        /// <summary>
        /// Holds (earliest, latest) spans of readable files whose bounds are not MinValue or
        /// MaxValue, plus the span of each repaired file.
        /// </summary>
        private IList<Tuple<DateTime, DateTime>> _availableTimesList;
        /// <summary>
        /// Holds one entry per successful repair: the non-MinValue DateTime returned by the
        /// writer's Fix.
        /// </summary>
        private IList<DateTime> _zeroTimeSecondsList;
        private DateTime _timeZero;
        private string _timeZoneId;
        /// <summary>
        /// Readers stay here after opening; broken ones are closed by IsAnyBroken but only removed
        /// by Dispose.
        /// </summary>
        private readonly List<WaveformFileReader> _trackedFiles = new List<WaveformFileReader>();
        /// <summary>
        /// Paths are added by IsAnyBroken. Each call appends again, even for paths already listed.
        /// </summary>
        private readonly List<string> _brokenFileNames = new List<string>();

        /// <summary>
        /// With a null id, each file's check in OpenWaveformFiles throws inside the per-file try
        /// and is only logged. By then the file's reader and span have already been recorded.
        /// </summary>
        public WaveformFileFixer(string curTimezoneId)
        {
            TimeZoneId = curTimezoneId;
        }
        public WaveformFileFixer()
        {
            TimeZoneId = TimeZoneInfo.Local.Id;
        }

        public IList<Tuple<DateTime, DateTime>> NonAvailableTimesList
        {
            get { return _nonAvailableTimesList; }
            private set { _nonAvailableTimesList = value; }
        }

        public DateTime TimeZero
        {
            get { return _timeZero; }
            private set { _timeZero = value; }
        }

        public string TimeZoneId
        {
            get { return _timeZoneId; }
            private set { _timeZoneId = value; }
        }

        /// <summary>
        /// The three time lists are replaced on each call, but _trackedFiles is not, so readers
        /// from earlier calls remain.
        /// </summary>
        public void OpenWaveformFiles(string directory)
        {
            NonAvailableTimesList = new List<Tuple<DateTime, DateTime>>();
            _availableTimesList = new List<Tuple<DateTime, DateTime>>();
            _zeroTimeSecondsList = new List<DateTime>();

            // Starts at MaxValue so the first file's real earliest time always replaces it; with no
            // readable files TimeZero stays MaxValue.
            TimeZero = DateTime.MaxValue;
            var   fileNames = Directory.GetFiles(directory, "*." + FileSearchExtension);
            foreach (var fileName in fileNames)
            {
                try
                {
                    var tmpWaveformFileReader = new WaveformFileReader();
                    tmpWaveformFileReader.OpenWaveformFile(fileName);
                    // A file with an unknown bound (MinValue or MaxValue) gives no span, but its
                    // reader is still tracked.
                    if (tmpWaveformFileReader.EarliestFileTime != DateTime.MinValue && 
                        tmpWaveformFileReader.EarliestFileTime != DateTime.MaxValue &&
                        tmpWaveformFileReader.LatestFileTime != DateTime.MinValue && 
                        tmpWaveformFileReader.LatestFileTime != DateTime.MaxValue)
                    {
                        _availableTimesList.Add(new Tuple<DateTime, DateTime>(tmpWaveformFileReader.EarliestFileTime, tmpWaveformFileReader.LatestFileTime));
                    }
                    _trackedFiles.Add(tmpWaveformFileReader);
                    if (TimeZoneId == null)
                    {
                        GarrezoLogger.ErrorFormat("Time zone id of the existing file is null", new object[0]);
                        throw new Exception(string.Format("Time zone id of the existing file is null"));
                    }
                    // A mismatched time zone is only logged and the file is kept. A file with a
                    // null time zone passes without a log.
                    if (TimeZoneId != tmpWaveformFileReader.TimeZoneID && tmpWaveformFileReader.TimeZoneID != null)
                    {
                        GarrezoLogger.ErrorFormat( "Time zone id of the existing file {0} does not match current file's time zone id" , tmpWaveformFileReader.FilePath);
                                }
                    // Example: files starting at 10:00 and then 09:30 leave TimeZero at 09:30.
                    if (TimeZero > tmpWaveformFileReader.EarliestFileTime && tmpWaveformFileReader.EarliestFileTime != DateTime.MinValue)
                    {
                        TimeZero = tmpWaveformFileReader.EarliestFileTime;
                    }
                }
                catch (Exception exc)
                {
                    GarrezoLogger.ErrorFormat("Failed to read header in this file {0} due to {1}. ", fileName, exc);
                    // A reader whose OpenWaveformFile threw is never tracked. One that threw at
                    // the time zone check was already added.
                    continue;
                }
            }
        }
        /// <summary>
        /// Returns true if any tracked reader's acquisition-completed value is not 1. Those readers
        /// are closed but stay in _trackedFiles.
        /// </summary>
        public bool IsAnyBroken()
        {
            var result = false;
            foreach (var fileReader in _trackedFiles.Where(c => c.HeaderAcqSuccessfullyCompletedValue != 1))
            {
                result= true;
                _brokenFileNames.Add(fileReader.FilePath);
                fileReader.CloseFile();
            }
            return result;
        }
        public string GetBrokenFileNames()
        {
            // Joins the bare file names with single spaces; the
            // trailing space is then dropped, and an empty list gives "".
            var result = _brokenFileNames.Aggregate("", (c, e) => c + Path.GetFileName(e) + " ");
            return result.Length > 0 ? result.Substring(0, result.Length - 1) : "";
        }
        /// <summary>
        /// Requires OpenWaveformFiles first, because it adds to its lists, and IsAnyBroken, which
        /// supplies the paths. Returns false only when deleting an unopenable or unrepairable file
        /// fails. Errors from the backup copy or its earlier deletion propagate out.
        /// </summary>
        public bool Fix()
        {
            //We should fix each broken files
            foreach (var brokenFileName in _brokenFileNames)
            {
                // The copy sits next to the original, e.g. "a.DravadexWav" becomes "a_fixed.DravadexWav.bak", a
                // name the waveform scans do not take for data; an older copy with that name is deleted first.
                string newFile = brokenFileName.Substring(0, brokenFileName.LastIndexOf(".", StringComparison.Ordinal)) + "_fixed." + FileSearchExtension + ".bak";

                using (var waveformFile = new WaveformFileWriter(TimeZoneId))
                {
                    try
                    {
                         // If the writer cannot open the file, the file is deleted with no backup
                         // and the loop moves on.
                         waveformFile.OpenWaveformFile(brokenFileName, false);
                    }
                    catch (Exception)
                    {
                        try
                        {
                        if (File.Exists(brokenFileName))
                        {
                            File.Delete(brokenFileName);
                        }
                            continue;
                        }
                        catch (Exception)
                        {
                            return false;
                    }
                }
                if (File.Exists(newFile))
                {
                    File.Delete(newFile);
                }
                    // The copy is taken after a successful open and before the writer's Fix, so it
                    // keeps the content as it was before the repair.
                    File.Copy(brokenFileName, newFile);
                
                var fixResult = waveformFile.Fix();
                    // MinValue from the writer's Fix means the repair failed: the writer is closed
                    // and both the original and its backup are deleted.
                    if (fixResult == DateTime.MinValue)
                    {
                        waveformFile.CloseFile(false);
                        try
                        {
                            if (File.Exists(brokenFileName))
                            {
                                File.Delete(brokenFileName);
                            }

                            if (File.Exists(newFile))
                            {
                                File.Delete(newFile);
                            }
                        }
                        catch (Exception)
                        {
                            return false;
                        }
                        continue;
                    }
                
                // The repaired span is added so that it counts in the gap search below.
                _availableTimesList.Add(new Tuple<DateTime, DateTime>(waveformFile.EarliestTime, waveformFile.LatestTime));
                    _zeroTimeSecondsList.Add(fixResult);
                }
            }

            // For each repair time inside a span (the first matching span wins), the gap ends at
            // the smallest start among spans beginning after that span. Example: spans
            // 08:00–09:00, 10:00–11:00 and 12:00–13:00 with a time of 08:40 give the gap (08:40,
            // 10:00). With no later span the end stays MaxValue, and a time that lies in no span
            // adds nothing.
            foreach (var time in _zeroTimeSecondsList)
            {
                var curr = _availableTimesList.FirstOrDefault(c => c.Item1 <= time && c.Item2 >= time);
                if (curr != null)
                {
                    DateTime  latestValidStartTime = DateTime.MaxValue;
                    foreach (var item in _availableTimesList)
                    {
                        if (curr.Item1 < item.Item1)
                        {
                            if (latestValidStartTime > item.Item1)
                            {
                                latestValidStartTime = item.Item1;
                            }
                        }
                    }
                    NonAvailableTimesList.Add(new Tuple<DateTime, DateTime>(time, latestValidStartTime));
                }
            }

            return true;
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!disposing) return;

            // Every tracked reader is disposed, including the broken ones that IsAnyBroken already
            // closed.
            foreach (var trackedFile in _trackedFiles)
            {
                trackedFile.Dispose();
            }
            _trackedFiles.Clear();
        }
        #endregion IDisposable Support
    }
}
