/*
 * Reads a review file opened by path. It exposes the embedded protocol, the raw file path and
 * hash, and named mark sections that hold marks, events, bad data marks, notes, and per-channel
 * algorithm codes and versions. Sections are addressed by name and channels by integer index.
 */
using System.Collections.Generic;

namespace Garrezo.Objects
{
    public interface IReviewFileReader
    {
        void OpenFile(string filepath);
        void OpenFile(string filepath, string rawPathOverride);
        void ExtractProtocolToFile(string extractPath);
        string ExtractRawFilePath();
        byte[] ExtractRawFileHash();
        /// <summary>
        /// Hashes any given file, so its result can be compared byte for byte with the hash
        /// returned by ExtractRawFileHash.
        /// </summary>
        byte[] CalculateRawFileHash(string filePath);
        IEnumerable<string> GetMarkSections();
        string GetTimestamp(string sectionName);
        string GetLatestMarkSection();
        IEnumerable<long[]> ReadMarks(string sectionName, int channelIndex);
        IEnumerable<int> GetChannelsInMarksSection(string sectionName);
        IEnumerable<MarksEvent> ReadEvents(string sectionName);
        IEnumerable<MarksBdm> ReadBadDataMarks(string sectionName);
        IEnumerable<MarksNote> ReadNotes(string sectionName);
        int GetChannelAlgoCode(string sectionName, int channelIndex);
        int GetChannelAlgoVersion(string sectionName, int channelIndex);
        bool DoesChannelExistInRaw(int channelIndex);
    }
}
