using System.Collections.Generic;
using Garrezo.AdvancedSearch.Models.DomainModel;

namespace Garrezo.AdvancedSearch.Models.Configuration
{
    /// <summary>
    /// Lookups search all loaded subjects and their channels on every call, so the cost grows with
    /// the number of channels.
    /// </summary>
    public class ReviewConfig : IReviewConfig
    {
        #region IReviewConfig Implementation

        /// <summary>
        /// Algorithms are imported when the file is loaded.
        /// </summary>
        public IDictionary<int, AlgorithmInfo> LoadedAlgorithmInfosDictionary { get; private set; }

        /// <summary>
        /// Subjects are imported when the file is loaded.
        /// </summary>
        public IDictionary<long, Subject> LoadedSubjectsDictionary { get; private set; }

        /// <summary>
        /// The associated review folder's TEMP folder. This is where intermediate and result files will be stored.
        /// </summary>
        public string TempDirectory { get; set; }

        /// <summary>
        /// The file path for the loaded review file.
        /// </summary>
        public string ReviewFilePath { get; set; }

        /// <summary>
        /// The study root folder for our raw files, usually stored in the Garrezo Study Data folder
        /// </summary>
        public string RawFilePath { get; set; }

        /// <summary>
        /// The folder chosen as the base of the experiment. This is used to map to other
        /// data folders for motion and video use.
        /// </summary>
        public string ExperimentFolderPath { get; set; }

        /// <summary>
        /// A displayed name for the loaded experiment.
        /// </summary>
        public string ExperimentName { get; set; }

        /// <summary>
        /// Version of the running Garrezo run-time
        /// </summary>
        public GarrezoVersion P3Version { get; set; }

        /// <summary>
        /// User name of the review currently loaded. Used to match UserRecord
        /// when writing out results.
        /// </summary>
        public string UserName { get; set; }

        #endregion

        public ReviewConfig()
        {
            LoadedAlgorithmInfosDictionary = new Dictionary<int, AlgorithmInfo>();
            LoadedSubjectsDictionary = new Dictionary<long, Subject>();
        }

        /// <summary>
        /// Returns false and sets subjId to -1 when no loaded subject owns the channel. When
        /// several match, the first found wins, in dictionary enumeration order.
        /// </summary>
        public bool GetChannelsSubjectId(long chanId, out long subjId)
        {
            subjId = -1;
            foreach (var subject in LoadedSubjectsDictionary.Values)
            {
                foreach (var channel in subject.Channels)
                {
                    if (channel.Id == chanId)
                    {
                        subjId = subject.Id;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Matching is exact and case-sensitive. Returns -1 when nothing matches, so callers must
        /// check for it before using the code as a key.
        /// </summary>
        public int GetAlgorithmCodeFromAbbreviation(string algoAbbreviation)
        {
            foreach (var algoInfo in LoadedAlgorithmInfosDictionary.Values)
            {
                if (algoInfo.AbbreviatedName == algoAbbreviation)
                {
                    return algoInfo.Id;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns a new list on each call, so changes to it do not affect the subjects. The
        /// channel objects are the same ones the subjects hold.
        /// </summary>
        public IList<Channel> GetChannels()
        {
            var channels = new List<Channel>();
            foreach (var subject in LoadedSubjectsDictionary.Values)
            {
                foreach (Channel chan in subject.Channels)
                {
                    channels.Add(chan);
                }
            }

            return channels;
        }

        /// <summary>
        /// Returns null when no loaded subject has the channel.
        /// </summary>
        public Subject GetChannelsSubject(long chanId)
        {
            foreach (var subject in LoadedSubjectsDictionary.Values)
            {
                foreach (var channel in subject.Channels)
                {
                    if (channel.Id == chanId)
                    {
                        return subject;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null when the channel is not found, including when no subjects are loaded.
        /// </summary>
        public Channel GetChannel(long chanId)
        {
            foreach (var subject in LoadedSubjectsDictionary.Values)
            {
                foreach (var channel in subject.Channels)
                {
                    if (channel.Id == chanId)
                    {
                        return channel;
                    }
                }
            }
            return null;
        }
    }
}
