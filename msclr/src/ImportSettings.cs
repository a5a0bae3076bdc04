/*
 * Collects the settings for importing recorded data into an experiment and maps each enabled
 * imported channel onto the experiment's subject channels and the subjects that own them. The
 * constructor sizes the lookup arrays. EnabledChannels must be filled before
 * MapImportSettingsToExperiment runs, and CurrentExperiment must be set for the subject lookup to
 * happen.
 */
using System.Collections.Generic;
using Garrezo.Objects;


internal class ImportSettings : IExperimentImportSettingsMapper
{
    public Experiment CurrentExperiment { get; set; }
    public string ProtocolPath { get; set; }

    // name of the raw datafile
    public string RawFilePath { get; set; }

    public string RvwFilePath { get; set; }
    public string MarksSection { get; set; }
    public string ArtFolderPath { get; set; }
    public string ArtSpecies { get; set; }
    public IEnumerable<string> ArtSubjects { get; set; }
    public bool TreatNegRailAsNan { get; set; }
    public bool AverageArtData { get; set; }
    public int SampleDelay { get; set; }

    public ImportSettings()
    {
        // Fixed capacity of 128 subjects and 512 channels, so channel numbers at or beyond 512
        // cannot be mapped.
        this.SubjectToSubjectMap = new Subject[128];
        this.ChannelToSubjectMap = new Subject[512];
        this.ChannelToChannelMap = new SubjectChannel[512];
        for (var i = 0; i < 128; i++) this.SubjectToSubjectMap[i] = null;
        for (var i = 0; i < 512; i++) this.ChannelToSubjectMap[i] = null;
        for (var i = 0; i < 512; i++) this.ChannelToChannelMap[i] = null;
        this.EnabledChannels = new List<int>();
    }

    public Subject[] SubjectToSubjectMap { get; set; }
    public Subject[] ChannelToSubjectMap { get; set; }
    public SubjectChannel[] ChannelToChannelMap { get; set; }
    public List<int> EnabledChannels { get; set; }

    /// <summary>
    /// The imported channel numbers are the positions in the experiment's channel map; each enabled
    /// channel takes the experiment channel at its position and the subject that owns it.
    /// </summary>
    public void MapImportSettingsToExperiment(List<SubjectChannel> chanMap)
    {
        foreach (int channel in EnabledChannels)
        {
            // Out-of-range channels are skipped silently; for example, channel 12 with a ten-entry
            // chanMap leaves slot 12 unmapped.
            if (channel < 0 || channel >= chanMap.Count || channel >= ChannelToChannelMap.Length)
            {
                continue;
            }
            ChannelToChannelMap[channel] = chanMap[channel];
            long subjectId;
            // Without a subject mapping, the subject slot keeps its previous value; Find yields
            // null if no subject has the id.
            if (CurrentExperiment != null && CurrentExperiment.SubjectChannelToSubjectMap.TryGetValue(chanMap[channel].SubjectChannelId, out subjectId))
            {
                ChannelToSubjectMap[channel] = CurrentExperiment.Subjects.Find(s => s.SubjectId == subjectId);
            }
        }
    }
}
