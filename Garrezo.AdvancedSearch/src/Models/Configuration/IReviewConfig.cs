using System.Collections.Generic;
using Garrezo.AdvancedSearch.Models.DomainModel;

namespace Garrezo.AdvancedSearch.Models.Configuration
{
    /// <summary>
    /// ReviewConfig
    /// </summary>
    public interface IReviewConfig
    {
        /// <summary>
        /// get a snapshot copy of the dictionary of algorithm infos, indexed by algorithm ids.
        /// </summary>
        /// <returns></returns>
        IDictionary<int, AlgorithmInfo> LoadedAlgorithmInfosDictionary { get; }

        /// <summary>
        /// get a snapshot copy of the dictionary of all subjects that have been loaded by review.
        /// </summary>
        /// <returns></returns>
        IDictionary<long, Subject> LoadedSubjectsDictionary { get; }

        /// <summary>
        /// The temporary directory used by Garrezo Review to store the 
        /// experiment file, and real time subscription data
        /// </summary>
        string TempDirectory { get; set; }

        /// <summary>
        /// Full pathname of Open review file
        /// </summary>
        string ReviewFilePath { get; set; }

        /// <summary>
        /// Full pathname for raw data file (contained in review file)
        /// </summary>
        string RawFilePath { get; set; }

        /// <summary>
        /// Parent experiment folder (subdirectory to what we use as our primary temp directory)
        /// </summary>
        string ExperimentFolderPath { get; set; }

        /// <summary>
        /// The experiment name used by Garrezo
        /// </summary>
        string ExperimentName { get; set; }

        /// <summary>
        /// The version information associated with Garrezo
        /// </summary>
        GarrezoVersion P3Version { get; set; }

        /// <summary>
        /// The login account associated with the current review session
        /// </summary>
        string UserName { get; set; }

        /// <summary>
        /// Retrieves the subjectid of the subject associated with a channel.
        /// It then populates the subjid variable with the value.
        /// </summary>
        /// <param name="chanId"></param>
        /// <param name="subjId"></param>
        /// <returns></returns>
        bool GetChannelsSubjectId(long chanId, out long subjId);

        /// <summary>
        /// Retrieves the code (as a number) from the Algorithm Abbreviation (as a string).
        /// Abbreviation is what is used by the Site config file.
        /// </summary>
        /// <param name="algoAbbreviation"></param>
        /// <returns></returns>
        int GetAlgorithmCodeFromAbbreviation(string algoAbbreviation);

        /// <summary>
        /// Return list of channels associated with this session
        /// </summary>
        /// <returns></returns>
        IList<Channel> GetChannels();

        /// <summary>
        /// Retrieves the subject object of the subject associated with a channel.
        /// It then populates the given variable with the subject object.
        /// </summary>
        /// <param name="chanId"></param>
        /// <returns>returns null if the review configuration does not contain the subject.</returns>
        Subject GetChannelsSubject(long chanId);

        /// <summary>
        /// Retrieves the channel instance of the channel associated with a channel Id.
        /// </summary>
        /// <param name="chanId"></param>
        /// <returns>returns null if the review configuration does not contain the channel.</returns>
        Channel GetChannel(long chanId);
    }
}
