#region Using directives

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Xml;

using Garrezo.WaveformFile;
using Garrezo.Logger;
using System.Collections;
using System.Security;

#endregion

namespace Garrezo.Objects
{
    /// <summary>
    /// The Experiment object is the top level object in the object model.
    /// 
    /// It holds the subjects, samplings and configuration sections of an experiment,
    /// guards the experiment folder with lock files and persists the configuration
    /// and the protocol files to the experiment database.
    /// </summary>
    public class Experiment
    {
        private readonly IProtocolSupporter _protocolSupporter;
        private const string AmpFileSection = "AmpFile";
        private const string MdbFileSection = "MdbFile";

        private static Experiment _currExperiment;
        public const int MaxSubjects = 128;
        public const int MaxChannels = 512;
        public const int MaxDigitalDisplays = 33;
        public const int MaxAlarms = 32;

        private Dictionary<long, long> _subjectChannelToSubjectMap;

        private static List<Func<IExperimentConfigSection>> _configSectionFactories = new List<Func<IExperimentConfigSection>>();

        private const string ExperimentLockFileName = "~TempExpLockFile.tmp";
        private const string ReviewLockFileName = "~TempRvwLockFile.tmp";
        private const string HardwareLockFileName = "~TempHwLockFile.tmp";

        private string _hardwareLockFile;
        private string _lockFile;
        private Stream _experimentStream;
        private Stream _hardwareStream;
        private bool _experimentIsLocked;
        private bool _hasChanges;

        private string _experimentFilePath; //File path for this experiment
        private List<HardwareSlot> _slots;
        private List<IDravadexAlgorithm> _algorithms;
        private List<string> _species;
        private DateTime _timeZero;
        private List<ChannelSegment> _reviewSegments;

        private readonly ExperimentPersistenceConfigSection _persistenceSection = new ExperimentPersistenceConfigSection();
        private readonly SubjectConfigSection _subjectSection = new SubjectConfigSection();
        private readonly SamplingConfigSection _samplingSection = new SamplingConfigSection();
        private readonly SubjectUIConfigSection _subjectUiSection = new SubjectUIConfigSection();
        private readonly DigitalDisplayParametersConfigSection _digitalDisplaySection = new DigitalDisplayParametersConfigSection();
        private readonly SamplingControlUiConfigSection _samplingControlUiSection = new SamplingControlUiConfigSection();
        private readonly AdvancedSearchConfigSection _advancedSearchSection = new AdvancedSearchConfigSection();
        private readonly List<IExperimentConfigSection> _configSections = new List<IExperimentConfigSection>();
        private readonly IDictionary<string, string> _reviewConfigSections = new Dictionary<string, string>();

        public Experiment()
        {
            HasChanges = false;
            Slots = new List<HardwareSlot>();
            Algorithms = new List<IDravadexAlgorithm>();
            Species = new List<string>();

            //build the config section objects list
            _configSections.Add(_persistenceSection);
            _configSections.Add(_subjectSection);
            _configSections.Add(_samplingSection);
            _configSections.Add(_subjectUiSection);
            _configSections.Add(_digitalDisplaySection);
            _configSections.Add(_samplingControlUiSection);
            _configSections.Add(_advancedSearchSection);

            _reviewConfigSections["Graph Setup 3 Review"] = string.Empty;
            _reviewConfigSections["DataReductionSetup Review"] = string.Empty;

            foreach (var f in _configSectionFactories)
                _configSections.Add(f());
        }

        public Experiment(IProtocolSupporter protocolSupporter)
            : this()
        {
            _protocolSupporter = protocolSupporter;
        }

        public static int ExperimentPathLimit = 250; 
        public static Experiment CurrExperiment
        {
            get { return _currExperiment; }
            set { _currExperiment = value; }
        }

        /// <summary>
        /// Builds a dictionary mapping SubjectChannelId to SubjectId
        /// </summary>
        public Dictionary<long, long> SubjectChannelToSubjectMap
        {
            // The map is built once and cached; any change to subjects or channels must be
            // followed by clearing _subjectChannelToSubjectMap, or lookups return stale ids. A
            // duplicate SubjectChannelId maps to the subject seen last.
            get
            {
                if (_subjectChannelToSubjectMap == null)
                {
                    _subjectChannelToSubjectMap = new Dictionary<long, long>();
                    foreach (var subject in Subjects)
                    {
                        foreach (var channel in subject.Channels)
                        {
                            _subjectChannelToSubjectMap[channel.SubjectChannelId] = subject.SubjectId;
                        }
                    }
                }
                return _subjectChannelToSubjectMap;
            }
        }

        public void DoPostMappingOperations()
        {
            _subjectChannelToSubjectMap = null;
        }

        public bool IsExperimentLocked()
        {
            return _experimentIsLocked;
        }

        private void OpenExperimentLockFile(bool isReviewOnlyInstance)
        {
            if (false == isReviewOnlyInstance)
            {
                //open or create experiment file
                try
                {
                    _lockFile = ExperimentLockFileName;
                    // FileMode.Create with FileShare.Read fails while another process holds this
                    // file open, so only one instance can own the edit lock; a failure drops to
                    // review-only mode below.
                    _experimentStream = new FileStream(System.IO.Path.Combine(ExperimentFolder, _lockFile), System.IO.FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                    _experimentIsLocked = false;
                }
                catch (Exception)
                {
                    // Reaching here means another instance already holds the experiment lock file,
                    // so this instance opens the experiment as locked and uses the review lock
                    // file instead.
                    _experimentIsLocked = true;		//Set review-only mode
                    _lockFile = ReviewLockFileName;

                    try
                    {
                        // OpenOrCreate keeps an existing review lock file, so several review
                        // instances can share the same file name; if this open also fails,
                        // _experimentStream stays null and loading goes on.
                        _experimentStream = new FileStream(System.IO.Path.Combine(ExperimentFolder, _lockFile), System.IO.FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                    }
                    catch (Exception) //Could be stale lock files in directory
                    {
                        GarrezoLogger.InfoFormat("Stale lock files detected and deleted {0} ", Path.Combine(ExperimentFolder, ReviewLockFileName));
                    }
                }
            }
            else
            {
                // A review-only instance never tries the edit lock, so it is not reported as
                // locked and IsReviewOnlyMode depends only on the imported flag.
                _experimentIsLocked = false;
                _lockFile = ReviewLockFileName;

                try
                {
                    _experimentStream = new FileStream(System.IO.Path.Combine(ExperimentFolder, _lockFile), System.IO.FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                }
                catch (Exception) //Could be stale lock files in directory
                {
                    GarrezoLogger.InfoFormat("Stale lock files detected and deleted {0} ", Path.Combine(ExperimentFolder, ReviewLockFileName));
                }
            }
        }

        /// <summary>
        /// Locks the Experiment for hardware changes in the event
        /// that Sampling is currently running.
        /// </summary>
        /// <returns>True if the lock succeeds - Sampling is not running, False if it fails - Sampling is active</returns>
        public bool LockHardwareChanges()
        {
            try
            {
                _hardwareLockFile = HardwareLockFileName;
                // The open fails while another holder keeps the hardware lock file open, so a
                // false return means the lock is held elsewhere; on success the stream stays open
                // until UnlockHardwareChanges.
                _hardwareStream = new FileStream(System.IO.Path.Combine(ExperimentFolder, _hardwareLockFile), System.IO.FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Unlocks the Experiment for hardware changes
        /// after Sampling is finished.
        /// </summary>
        public void UnlockHardwareChanges()
        {
            // The stream is closed before the delete, because the file cannot be deleted while
            // this process still holds it open.
            if (_hardwareStream != null)
            {
                _hardwareStream.Close();
                _hardwareStream.Dispose();
                _hardwareStream = null;
            }

            try
            {
                if (string.IsNullOrEmpty(ExperimentFolder) == false && string.IsNullOrEmpty(_hardwareLockFile) == false)
                {
                    // The delete can fail when another instance has the file open; that failure is
                    // only logged and the file is left on disk.
                    System.IO.File.Delete(System.IO.Path.Combine(ExperimentFolder, _hardwareLockFile));
                }
            }
            catch (Exception)
            {
                GarrezoLogger.InfoFormat("Stale lock file removing on Unload or Close {0}", System.IO.Path.Combine(ExperimentFolder, _hardwareLockFile));
            }
        }

        private void CloseExperimentLockFile()
        {
            if (_experimentStream != null)
            {
                _experimentStream.Close();
                _experimentStream.Dispose();
                _experimentStream = null;
            }

            try
            {
                if (string.IsNullOrEmpty(ExperimentFolder) == false && string.IsNullOrEmpty(_lockFile) == false)
                {
                    System.IO.File.Delete(System.IO.Path.Combine(ExperimentFolder, _lockFile));
                }
            }
            catch (Exception)
            {
                GarrezoLogger.InfoFormat("Stale lock file removing on Unload or Close {0}", System.IO.Path.Combine(ExperimentFolder, _lockFile));
            }
        }

        /// <summary>
        /// Returns false when the file is still held open by another process, which callers read as
        /// "that instance is still alive" rather than as a stale leftover.
        /// </summary>
        private static bool TryDeleteFile(string filePath)
        {
            try
            {
                System.IO.File.Delete(filePath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool ValidateAmbientPressure()
        {
            // True when every subject that has an enabled pressure channel also has an enabled
            // ambient channel; subjects with no enabled pressure channel are ignored, so an empty
            // subject list yields true.
            return Subjects.Where(subject => subject.Channels.Count(channel => channel.SignalFamily == KnownZalsavioSignalFamily.Pressure && channel.IsEnabled) > 0).All(subject => subject.Channels.Count(channel => channel.SignalFamily == KnownZalsavioSignalFamily.Ambient && channel.IsEnabled) > 0);
        }

        /// <summary>
        /// Changes have been made to the Experiment that have
        /// not yet been saved.
        /// </summary>
        public bool HasChanges
        {
            get
            {
                return _hasChanges;
            }
            set
            {
                _hasChanges = value;
            }
        }

        /// <summary>
        /// Collect the Subject, SubjectUI and DigitalDisplay config section items to a state object
        /// </summary>
        /// <returns>state object holding the serialized Subject, SubjectUI and DigitalDisplay config sections</returns>
        public Object SaveSubjectConfigState()
        {
            // The cached channel-to-subject map is dropped here so that it is rebuilt from the
            // subject list on its next use.
            _subjectChannelToSubjectMap = null;

            return new SubjectConfigState
                {
                    SubjectConfig = _subjectSection.SaveConfigSection(),
                    SubjectUiConfig = _subjectUiSection.SaveConfigSection(),
                    DigitalDisplayConfig = _digitalDisplaySection.SaveConfigSection()
                };
        }

        /// <summary>
        /// Restore the Subject, SubjectUI and DigitalDisplay config section items 
        /// from the given state object
        /// </summary>
        /// <param name="obj">state object containing the Subject, SubjectUI and DigitalDisplay config sections</param>
        public void RestoreSubjectConfigState(Object obj)
        {
            var ss = obj as SubjectConfigState;
            if (null == ss)
                throw new InvalidOperationException("Corrupt state object");

            _subjectSection.LoadConfigSection(ss.SubjectConfig);
            _subjectUiSection.LoadConfigSection(ss.SubjectUiConfig);
            _digitalDisplaySection.LoadConfigSection(ss.DigitalDisplayConfig);
            _subjectChannelToSubjectMap = null;
        }

        /// <summary>
        /// Restores only the algorithm info's derived parameters of the channels in the saved state.
        /// This method shall be used when Changing Algorithm in acquire mode to preserve the factor and offset
        /// </summary>
        /// <param name="obj">saved-state</param>
        public void RestoreSubjectConfigStateForAcquireMode(Object obj)
        {
            var ss = obj as SubjectConfigState;
            if (null == ss)
                throw new InvalidOperationException("Corrupt state object");

            using (var stringReader = new StringReader(ss.SubjectConfig))
            {
                using (var xmlReader = new XmlTextReader(stringReader))
                {
                    // A null resolver stops the reader from fetching external entities or DTDs
                    // while it parses the saved state string.
                    xmlReader.XmlResolver = null;
                    var serializer = new DataContractSerializer(typeof(List<Subject>));
                    var subjects = (List<Subject>)serializer.ReadObject(xmlReader);

                    // Only channels that still exist in the current configuration, matched by
                    // SubjectChannelId, get their derived parameters back; saved channels that
                    // have no match are skipped.
                    foreach (var channel in subjects.SelectMany(subject => subject.Channels))
                    {
                        var channel1 = channel;
                        var currChannel = Subjects.SelectMany(subject => subject.Channels).Where(current => current.SubjectChannelId == channel1.SubjectChannelId).FirstOrDefault();

                        if (currChannel != null)
                        {
                            using (var derivedParamStr = channel.AlgorithmInfo.SerializeDerivedParameters())
                            {
                                currChannel.AlgorithmInfo.RestoreDerivedParameters(derivedParamStr);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A state object of the wrong type counts as changed. The SubjectUI section is left out of
        /// the comparison, so UI-only edits do not count as a change.
        /// </summary>
        public bool HasSubjectConfigChanged(Object state)
        {
            var ss = state as SubjectConfigState;
            if (null == ss)
                return true;

            return !_subjectSection.SaveConfigSection().Equals(ss.SubjectConfig) ||
                    !_digitalDisplaySection.SaveConfigSection().Equals(ss.DigitalDisplayConfig);
        }

        private class SubjectConfigState
        {
            private string _subjectConfig;
            private string _subjectUiConfig;
            private string _digitalDisplayConfig;
            public string SubjectConfig { get { return _subjectConfig; } set { _subjectConfig = value; } }
            public string SubjectUiConfig { get { return _subjectUiConfig; } set { _subjectUiConfig = value; } }
            public string DigitalDisplayConfig { get { return _digitalDisplayConfig; } set { _digitalDisplayConfig = value; } }
        }

        /// <summary>
        /// The file extension of the experiment database file.
        /// </summary>
        public static string ExperimentDatabaseExtension
        {
            get { return ".DravadexExp"; }
        }

        public string ExperimentFilePath                    //Fullpath of the experiment
        {
            get { return _experimentFilePath; }
            private set { _experimentFilePath = value; }
        }

        /// <summary>
        /// The path to the folder containing the experiment database and hardware configuration data - used to look for changes for experiment save prompts
        /// </summary>
        public string ExperimentFolder
        {
            get { return Path.GetDirectoryName(ExperimentFilePath); }
        }

        /// <summary>
        /// The name of the experiment - used to look for changes for experiment save prompts
        /// </summary>
        public string ExperimentName
        {
            get { return Path.GetFileNameWithoutExtension(ExperimentFilePath); }
        }

        /// <summary>
        /// The list of the sampling definitions for this experiment.
        /// </summary>
        public List<Sampling> Samplings { get { return _samplingSection.Samplings; } }

        /// <summary>
        /// The list of subject that are being recorded in the experiment. Each subject may
        /// have one or more channels. 
        /// </summary>
        /// <see cref="Subject"/>
        public List<Subject> Subjects { get { return _subjectSection.Subjects; } }

        public object SubjectUiState
        {
            get { return _subjectUiSection.UiState; }
            set { _subjectUiSection.UiState = value; }
        }

        public DigitalDisplayParameters DigitalDisplayParameters { get { return _digitalDisplaySection._digitalDisplayParameters; } }
        public List<HardwareSlot> Slots
        {
            get { return _slots; }
            private set { _slots = value; }
        }
        public List<IDravadexAlgorithm> Algorithms
        {
            get { return _algorithms; }
            private set { _algorithms = value; }
        }
        public List<string> Species
        {
            get { return _species; }
            private set { _species = value; }
        }

        public DateTime TimeZero
        {
            get { return _timeZero; }
            private set { _timeZero = value; }
        }

        /// <summary>
        /// Minutes from TimeZero until now.
        /// </summary>
        public double Duration { get { return (DateTime.UtcNow - TimeZero.ToUniversalTime()).TotalMinutes; } }

        public ExperimentPersistence GlobalSettings { get { return _persistenceSection.Persistence; } }
        public WindowPlacement SamplingControlUiWindowPlacement
        {
            get { return _samplingControlUiSection.WindowPlacement; }
            set { _samplingControlUiSection.WindowPlacement = value; }
        }
        public string AdvancedSearchConfiguration
        {
            get { return _advancedSearchSection.AdvancedSearchConfig; }
            set { _advancedSearchSection.AdvancedSearchConfig = value; }
        }

        public string GraphSetup3ReviewConfigSection
        {
            get { return _reviewConfigSections["Graph Setup 3 Review"]; }
            set { _reviewConfigSections["Graph Setup 3 Review"] = value; }
        }

        public string DataReductionSetupReviewConfigSection
        {
            get { return _reviewConfigSections["DataReductionSetup Review"]; }
            set { _reviewConfigSections["DataReductionSetup Review"] = value; }
        }

        /// <summary>
        /// Returns the next distinct ID number to be used for a subject, data stream, or segment file
        /// ids are unique across all those entit types.
        /// </summary>
        /// <returns>
        /// The next integer ID.
        /// </returns>
        public long GenerateId()
        {
            // Ids come from a counter kept in the persisted settings, so they stay unique across
            // saves only if that section is saved after the counter moves, e.g. NextId 41 returns
            // 41 and stores 42.
            var p = GlobalSettings;
            long result = p.NextId;
            p.NextId = result + 1;
            return result;
        }

        public SubjectChannel GetChannelById(long channelId)
        {
            return Subjects.SelectMany(subject => subject.Channels).FirstOrDefault(channel => channel.SubjectChannelId == channelId);
        }

        public void UnloadExperiment()
        {
            CloseExperimentLockFile();
        }

        public bool IsReviewOnlyMode()
        {
            return IsExperimentLocked() || GlobalSettings.IsImported;
        }

        /// <summary>
        /// An open lock file from the other mode that cannot be deleted means another instance is
        /// still using the experiment; a deletable one is treated as stale and removed.
        /// </summary>
        public bool IsExperimentInUseByAnyGarrezoInstance()
        {
            // This throws when no lock file was ever opened, so it must only be called after a
            // load or a create.
            if (_lockFile.Equals(ExperimentLockFileName))
            {
                var otherInstanceFile = System.IO.Path.Combine(ExperimentFolder, ReviewLockFileName);
                if (File.Exists(otherInstanceFile))
                {
                    return !TryDeleteFile(otherInstanceFile);
                }
                return false;
            }

            if (_lockFile.Equals(ReviewLockFileName))
            {
                var otherInstanceFile = System.IO.Path.Combine(ExperimentFolder, ExperimentLockFileName);
                if ((File.Exists(otherInstanceFile) && (!TryDeleteFile(otherInstanceFile)))) 
                {
                    return true; //very strange case where we originally open the experiment in an open state, but someone else has authored the experiment
                }
                otherInstanceFile = Path.Combine(ExperimentFolder, ReviewLockFileName);
                // The review lock file is closed first so that the delete below fails only if some
                // other review instance holds it open.
                _experimentStream?.Close();
                _experimentStream?.Dispose();									//Close the review lock file
                var experimentIdFileExisted = (File.Exists(otherInstanceFile) && (!TryDeleteFile(otherInstanceFile)));
                // The review lock is reopened at once so that this instance keeps announcing
                // itself to others. While another review instance holds the file open this open
                // fails, as it did at load, and the stream stays null.
                try
                {
                    _experimentStream = new FileStream(otherInstanceFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);  //Restore the review lock file
                }
                catch (Exception)
                {
                    _experimentStream = null;
                }
                return experimentIdFileExisted;
            }

            return false;
        }

        public List<SubjectChannel> GetChannelMap()
        {
            return Subjects.SelectMany(subject => subject.Channels).ToList();
        }

        /// <summary>
        /// Determines if the experiment database file needs to be upgraded before it is opened
        /// This allows all other loaded modules to have the most recent copy of the database
        /// </summary>
        /// <returns>True if the database version in the Experiment file is older than the supported one.</returns>
        /// <exception cref="Exception">The Experiment file is newer than the supported database version.</exception>
        public bool IsUpgradeNeeded(string experimentFilePath)
        {
            using (var db = new ExperimentDatabase())
            {
                db.OpenDatabase(experimentFilePath);
                int databaseVersion = db.GetDatabaseVersion();
                // Version 3 is the only version handled here; newer files are rejected and older
                // ones are reported for upgrade.
                if (databaseVersion > 3)   //currently supported database version
                {
                    throw new Exception("The Experiment file is newer than the currently supported database version and will not be loaded.");
                }

                return (databaseVersion < 3); //currently supported database version
            }
        }

        /// <summary>
        /// Upgrades the DB version of the Experiment file
        /// </summary>
        /// <returns></returns>
        public int UpgradeDatabase(string experimentFilePath)
        {
            var newExpDb = new ExperimentDatabase();

            try
            {
                newExpDb.OpenDatabase(experimentFilePath);
                return newExpDb.UpgradeDatabase();
            }
            finally
            {
                newExpDb?.Dispose();
            }
        }

        /// <summary>
        /// Loads the experiment configuration data from an Experiment file
        /// </summary>
        /// <param name="experimentFilePath">The path the the Experiment file to be loaded.</param>
        /// <param name="reviewMode">Passed on when the protocol file is read from the database.</param>
        /// <returns>False if a needed database upgrade was declined, otherwise true.</returns>
        /// <exception cref="Exception">
        /// The Experiment file is newer than the supported database version or could not be loaded.
        /// </exception>
        public bool LoadExperiment(string experimentFilePath, bool reviewMode, bool isReviewOnlyInstance, Func<bool> upgradeAction)
        {
            try
            {
                // ExperimentFilePath is used in the db.OpenDatabase call in the inner try
                ExperimentFilePath = experimentFilePath;
                GarrezoLogger.InfoFormat("Loading Experiment {0}", ExperimentFilePath);
                OpenExperimentLockFile(isReviewOnlyInstance);

                //First load the default values for all config sections
                foreach (var snl in _configSections)
                    snl.LoadDefaults();

            }
            catch (Exception x)
            {
                x.Data[0] = "Loading Experiment Failed";
                GarrezoLogger.InfoFormat("Exception thrown in code: \r\n{0}\r\n", x);

                // A temp protocol file left over from a failed load is removed so that a later
                // load cannot pick it up.
                var ampFilename = Path.Combine(Path.GetTempPath(), "TmpAmpFile.amp");
                if (File.Exists(ampFilename))
                {
                    File.Delete(ampFilename);
                }

                throw;
            }

            try
            {
                using (var db = new ExperimentDatabase())
                {
                    db.OpenDatabase(ExperimentFilePath);
                    int databaseVersion = db.GetDatabaseVersion();
                    if (databaseVersion > 3) //currently supported database version
                    {
                        throw new Exception("The Experiment file is newer than the latest supported version");
                    }

                    if (databaseVersion < 3) //currently supported database version
                    {
                        // Returning false leaves the file at its old version while the lock file
                        // stays open; callers would need to unload.
                        if (!upgradeAction())
                        {
                            return false;
                        }
                        db.UpgradeDatabase();

                        GarrezoLogger.InfoFormat("Database Upgraded From Version 1 to {0}", 3); //currently supported database version
                    }


                    if (!db.IsVersionSupported())
                    {
                        throw new Exception("The Experiment file is newer than the latest supported version");
                    }

                    foreach (var snc in db.GetConfigSections())
                    {
                        var snc1 = snc;
                        var configSn = _configSections.FirstOrDefault(section => section.SectionName == snc1.SectionName);
                        if (configSn != null)
                        {
                            GarrezoLogger.InfoFormat("Loading section {0}", snc.SectionName);
                            configSn.LoadConfigSection(snc.Payload);
                        }
                        else if (null != snc.SectionName)
                        {
                            // Sections with no owner are kept only if they are one of the known
                            // review section names; all other unknown sections are dropped.
                            if (_reviewConfigSections.ContainsKey(snc.SectionName))
                                _reviewConfigSections[snc.SectionName] = snc.Payload;
                        }
                    }
                }
            }
            catch (Exception x)
            {
                x.Data[0] = string.Format("Loading Experiment Failed File={0}", ExperimentFilePath);
                GarrezoLogger.InfoFormat("Exception thrown in code: \r\n{0}\r\n", x);

                var ampFilename = Path.Combine(Path.GetTempPath(), "TmpAmpFile.amp");
                if (File.Exists(ampFilename))
                {
                    File.Delete(ampFilename);
                }

                throw;
            }

            try
            {
                // when the experiment is loaded any old sampling state must be cleared
                // old code just left the sampling state set in the db
                // but it makes more sense that the user should have to check that a sampling is really running
                // whenever an experiment is loaded
                foreach (var s in Subjects)
                {
                    // Every subject starts in the Error state after a load, so any sampling that
                    // is still running has to be confirmed again instead of being trusted from the
                    // saved state.
                    s.SamplingState = SamplingStateEnum.Error;
                }


                if (_protocolSupporter != null)
                {
                    // LoadProtocol uses a file not a stream so we must save the p3file stream to a file
                    var tmpAmpFileName = Path.Combine(Path.GetTempPath(), "TmpAmpFile.amp");
                    var tmpMdbFileName = Path.Combine(Path.GetTempPath(), "TmpMdbFile.mdb");

                    // a new experiment does not contain blob data for the mdb file
                    // previously in this case the tempfile would not be created
                    // but the LoadMdbFile below would use the file anyhow
                    var tmpAmpFileName1 = Path.Combine(Path.GetTempPath(), "TmpMdbFile1.mdb");

                    // The stale temp files are removed first, so the existence checks after
                    // extraction reflect only this database's blobs.
                    if (File.Exists(tmpAmpFileName))
                    {
                        File.Delete(tmpAmpFileName);
                    }

                    if (File.Exists(tmpMdbFileName))
                    {
                        File.Delete(tmpMdbFileName);
                    }

                    if (File.Exists(tmpAmpFileName1))
                    {
                        File.Delete(tmpAmpFileName1);
                    }

                    //Load the Protocol file data from Database Blob field and save to temporary file location
                    using (var db = new ExperimentDatabase())
                    {
                        db.OpenDatabase(ExperimentFilePath);

                        db.ExtractProtocolFile(tmpAmpFileName, reviewMode);
                        // The database key names and the temp file names are crossed here: the
                        // AmpFile section goes to the .mdb temp file and the MdbFile section to
                        // TmpMdbFile1.mdb. CreateExperimentInternal stores them with the same
                        // crossing, so the pairs must be changed together.
                        db.ExtractAuxiliaryFile(AmpFileSection, tmpMdbFileName);
                        db.ExtractAuxiliaryFile(MdbFileSection, tmpAmpFileName1);
                    }

                    _protocolSupporter.LoadProtocol(tmpAmpFileName);
                    File.Delete(tmpAmpFileName);
                    // A new experiment may have no blob for this section, in which case no file is
                    // written and LoadMdbFile is skipped.
                    if (File.Exists(tmpAmpFileName1))
                    {
                        _protocolSupporter.LoadMdbFile(tmpAmpFileName1);
                        File.Delete(tmpAmpFileName1);
                    }
                }

                // Validation runs before the data scan, because the scan looks channels up by
                // SubjectChannelId and validation assigns any id that is still missing.
                ValidateExperiment();

                RefreshAcquiredData();
                HasChanges = false;        //Clear the abort change state
            }
            catch (Exception x)
            {
                x.Data[0] = "Loading Experiment Failed after loading Experiment Configuration Data";
                GarrezoLogger.InfoFormat("Exception thrown in code: \r\n{0}\r\n", x);

                var ampFilename = Path.Combine(Path.GetTempPath(), "TmpAmpFile.amp");
                if (File.Exists(ampFilename))
                {
                    File.Delete(ampFilename);
                }

                throw;
            }
            return true; //Experiment loaded successfully
        }

        public static int IsExperimentFolderValid(string experimentPath, bool IsFullpath)
        {
            //This checks if the folder name will exceed the Windows path limit.  
            //If we try to exceed this, or even get close to reaching it,
            //we will be unable to delete the experiment in the future.

            if (string.IsNullOrEmpty(experimentPath))
                return 0;

            // The return value is the offending length, or 0 when the path is within the limit; an
            // empty path also returns 0.
            if (IsFullpath)
            {
                if (experimentPath.Length >= ExperimentPathLimit)
                {
                    return experimentPath.Length;
                }
            }
            else
            {
                var di = new DirectoryInfo(experimentPath);
                var fileName = di.Name;
                // This builds the same path that CreateExperimentInternal builds:
                // folder\name.DravadexExp. For "C:\X\Exp1" that is "C:\X\Exp1\Exp1.DravadexExp".
                var tempFullPath = Path.Combine(experimentPath, fileName + ExperimentDatabaseExtension);
                if (tempFullPath.Length >= ExperimentPathLimit)
                {
                    return tempFullPath.Length;
                }
            }
            return 0;
        }

        /// <summary>
        /// Creates an initial experiment DB and an initial Hardware file if such a file does not exist.
        /// </summary>
        /// <param name="experimentPath"></param>
        /// <exception cref="Exception">The experiment folder already exists.</exception>
        public void CreateExperiment(string experimentPath, bool isReviewOnlyInstance)
        {
            CreateExperimentInternal(experimentPath, null, isReviewOnlyInstance);
        }

        public void CreateImportedExperiment(string experimentPath, string protocolPath, bool isReviewOnlyInstance)
        {
            CreateExperimentInternal(experimentPath, protocolPath, isReviewOnlyInstance, true);
        }

        public void CreateImportedExperiment(string experimentPath, bool isReviewOnlyInstance)
        {
            CreateExperimentInternal(experimentPath, null, isReviewOnlyInstance, true);
        }

        public void CreateExperiment(string experimentPath, string protocolPath, bool isReviewOnlyInstance)
        {
            CreateExperimentInternal(experimentPath, protocolPath, isReviewOnlyInstance);
        }

        private void CreateExperimentInternal(string experimentPath,
                                string protocolPath, bool isReviewOnlyInstance, bool isImported = false)
        {
            if (protocolPath != null && !File.Exists(protocolPath))
            {
                throw new Exception("P3File " + protocolPath + " does not exist.");
            }

            //The experiment FOLDER is always the same as the experiment NAME 
            var di = new DirectoryInfo(experimentPath);
            var name = di.Name;
            // The database sits in the experiment folder and is named after it, e.g.
            // "C:\X\Exp1\Exp1.DravadexExp".
            ExperimentFilePath = System.IO.Path.Combine(experimentPath, name + ExperimentDatabaseExtension);

            if (System.IO.Directory.Exists(ExperimentFolder)) //The folder already exists - probably cancelled an experiment out, try again...
            {
                throw new Exception("Datastream source folder already exists");
            }

            var dir = System.IO.Directory.CreateDirectory(ExperimentFolder); //Create the folder that this experiment will reside in...

            //First load the default values for all config sections
            foreach (var snl in _configSections)
                snl.LoadDefaults();

            OpenExperimentLockFile(isReviewOnlyInstance);

            using (var db = new ExperimentDatabase())
            {
                db.CreateDatabase(ExperimentFilePath);

                if (false == isImported)
                {
                    if (_protocolSupporter != null)
                    {
                        GlobalSettings.OriginalP3Version = _protocolSupporter.GetP3Version();
                        GlobalSettings.SavedP3Version = GlobalSettings.OriginalP3Version;
                    }
                }
                else
                {
                    GlobalSettings.IsImported = true;
                }

                if (protocolPath != null)
                {
                    db.StoreProtocolFile(protocolPath, false);

                    // also check for a MDB file with the same base name as the amp file
                    var p3ParameterFileFolder = Path.GetDirectoryName(protocolPath);
                    var p3ParameterFileName = Path.GetFileNameWithoutExtension(protocolPath);

                    if (p3ParameterFileFolder != null && p3ParameterFileName != null)
                    {
                        var otherFilename = Path.Combine(p3ParameterFileFolder, p3ParameterFileName + ".mdb");
                        if (File.Exists(otherFilename))
                        {
                            // The same crossed section names as in LoadExperiment: the .mdb file
                            // is stored under the AmpFile key and the .amp file under the MdbFile
                            // key.
                            db.StoreAuxiliaryFile(AmpFileSection, otherFilename);
                        }

                        otherFilename = Path.Combine(p3ParameterFileFolder, p3ParameterFileName + ".amp");
                        if (File.Exists(otherFilename))
                        {
                            db.StoreAuxiliaryFile(MdbFileSection, otherFilename);
                        }
                    }
                }

                // This runs while the creating db handle is still open; SaveExperiment opens its
                // own handle for writing.
                SaveExperiment(false);
            }

            HasChanges = false;        //Clear the abort change state
        }

        /// <summary>
        /// SaveExperiment saves the current experiment to the specified experiment
        /// </summary>
        public void SaveExperiment(string saveAsPath, bool reviewMode)
        {
            if (Directory.Exists(saveAsPath)) //The folder already exists - do not overwrite it
            {
                throw new Exception("Datastream source folder already exists");
            }

            #region Save Current Experiment
            var di = Directory.CreateDirectory(saveAsPath); //Create the folder that this experiment/ directory
            // The lock on the old folder is released before the path moves, so
            // CloseExperimentLockFile deletes the lock file from the old folder and not from the
            // new one.
            UnloadExperiment();
            ExperimentFilePath = Path.Combine(saveAsPath, di.Name + ExperimentDatabaseExtension);

            #region Remove experiment timezone
            if (!reviewMode)
            {
                GlobalSettings.ExperimentTimeZoneID = "";
            }
            #endregion

            #region Remove subjects with no channels

            List<Subject> toBeRemovedSubjects = new List<Subject>();
            // This acts on CurrExperiment rather than on this instance, so it assumes this
            // instance is the current experiment.
            foreach (var subject in CurrExperiment.Subjects)
            {
                int numEnabledChannels = subject.Channels.Count(channel => channel.IsEnabled);
                if (numEnabledChannels == 0)
                {
                    toBeRemovedSubjects.Add(subject);
                }
                else
                {
                    // Every channel of a kept subject starts out with no acquired data in the new
                    // folder, since no waveform files are copied.
                    foreach (var channel in subject.Channels)
                    {
                        channel.HasAcquiredData = false;
                        channel.AuxiliaryAlgorithmData = "";
                    }
                }
            }

            foreach (var subject in toBeRemovedSubjects)
            {
                bool worked = CurrExperiment.Subjects.Remove(subject);
                // not sure what to do in case of error here
            }

            #endregion
            
            // No lock file is opened in the new folder here.
            TimeZero = DateTime.MinValue;
            SaveExperiment(reviewMode);
            #endregion
        }

        public void SaveExperiment(bool reviewMode)
        {
            GarrezoLogger.InfoFormat("Saving Experiment {0}", ExperimentFilePath);

            ValidateExperiment();

            if (_protocolSupporter != null)
            {
                GlobalSettings.SavedP3Version = _protocolSupporter.GetP3Version();
            }

            using (var db = new ExperimentDatabase())
            {
                db.OpenForWrite(ExperimentFilePath);
                // All sections are cleared before they are rewritten, so a section that now
                // serializes to empty disappears from the database.
                db.ClearConfigSections();

                // an order of the loop iterations must remain the same always
                // logic to parse just the config sections based on db table schema relies on the iteraton order
                foreach (var snl in _configSections)
                {
                    string configsection = snl.SaveConfigSection();
                    if (!string.IsNullOrEmpty(configsection))
                        db.WriteConfigSection(snl.SectionName, configsection);
                }


                //Save the Protocol file data to Database Blob field
                if (_protocolSupporter != null)
                {
                    //Save _p3File to a temp file for storing in the database
                    const string protocolNewSaveTemp = "TmpAmpFile.amp";
                    //Delete Existing _p3File if it exists - this prevents accidental reloading of data
                    const string protocolExistingSaveTemp = protocolNewSaveTemp;
                    var saveToFileLocation = System.IO.Path.Combine(System.IO.Path.GetTempPath(), protocolExistingSaveTemp);

                    if (System.IO.File.Exists(saveToFileLocation))
                    {
                        System.IO.File.Delete(saveToFileLocation);
                    }
                    // SaveProtocol writes to a file, so the protocol passes through a temp file
                    // before it is stored as a blob; it shares the name that LoadExperiment uses.
                    _protocolSupporter.SaveProtocol(saveToFileLocation);
                    db.StoreProtocolFile(saveToFileLocation, reviewMode);

                    //Delete the File because we already have saved it to the database
                    System.IO.File.Delete(saveToFileLocation);
                }

            }
            HasChanges = false;        //Clear the abort change state
        }

        /// <summary>
        /// Performs additional processing of the loaded configuration-data to ensure validity when used in code
        /// </summary>
        public void ValidateExperiment()
        {
            foreach (var subject in Subjects)
            {
                if (subject.SubjectId <= 0)
                    subject.SubjectId = GenerateId();

                foreach (var channel in subject.Channels)
                {
                    if (channel.SubjectChannelId <= 0)
                        channel.SubjectChannelId = GenerateId();

                    // The review copy of the algorithm info is replaced only when its AlgorithmId
                    // differs, so a review copy with the same algorithm keeps its own parameters.
                    if (channel.AlgorithmInfo.AlgorithmId != channel.AlgorithmInfoReview.AlgorithmId)
                        channel.AlgorithmInfoReview = (AlgorithmInfo)channel.AlgorithmInfo.Clone();
                }	
            }
        }

        public bool SplitExperiment(string saveAsPath, List<string> subjectList)
        {
            return false;
        }


        /// <summary>
        /// Registers the given configuration section factory to create sections whenever an experiment is loaded/created.
        /// The factory must be re-registered after each Experiment instance is created.
        /// </summary>
        public static void RegisterConfigSection(Func<IExperimentConfigSection> sectionFactory)
        {
            // The factory is also applied to the current experiment at once; instances created
            // later pick it up in their constructor.
            _configSectionFactories.Add(sectionFactory);
            if (CurrExperiment != null)
                CurrExperiment._configSections.Add(sectionFactory());
        }

        /// <summary>
        /// Unregisters the given configuration section factory to shutdown sections till it's registered again.
        /// </summary>
        public static void UnRegisterConfigSection(Func<IExperimentConfigSection> sectionFactory)
        {
            _configSectionFactories.Remove(sectionFactory);
            if (CurrExperiment != null)
                CurrExperiment._configSections.Remove(sectionFactory());
        }

        public void StoreReviewSegmentConfig(List<ChannelSegment> reviewSegments)
        {
            _reviewSegments = reviewSegments;
        }

        public bool GetSubjectChannelExistsWithinReviewSegments(long subjectChannelId)
        {
            return _reviewSegments != null && _reviewSegments.Any(segment => segment.SubjectChannelID == subjectChannelId);
        }

        /// <summary>
        /// Clears and rescans the files on disk to find the data streams available for analysis
        /// </summary>
        public void RefreshAcquiredData()
        {
            // The flags and TimeZero are reset first, so channels with no data files found end up
            // false.
            TimeZero = DateTime.MinValue;

            foreach (var channel in CurrExperiment.Subjects.SelectMany(subject => subject.Channels))
            {
                channel.HasAcquiredData = false;
            }

            using (var readerInterface = new WaveformDatasetReader())
            {
                readerInterface.OpenDataset(CurrExperiment.ExperimentFolder);
                readerInterface.ScanForAvailableData();
                TimeZero = readerInterface.TimeZero;

                // Only channels that exist in the configuration and have a nonzero review
                // AlgorithmId are marked; ids found on disk with no configured channel are
                // ignored.
                foreach (var chan in readerInterface.GetChannelIds().Select(channelId => CurrExperiment.GetChannelById(channelId)).Where(channel => channel != null && (channel.AlgorithmInfoReview != null && channel.AlgorithmInfoReview.AlgorithmId != 0)))
                {
                    chan.HasAcquiredData = true;
                }

                //Get all Soft Channels and set the HasAcquiredData to the same value of its non-soft Virtual assigned channel
                foreach (var subject in CurrExperiment.Subjects)
                {
                    foreach (var channel in subject.Channels)
                    {
                        var chan = channel;
                        // A DependantChannelId of -1 means no dependant channel. A soft channel
                        // copies the flag of its dependant channel, which has to be set by the
                        // loop above first, so the order of the two loops matters.
                        if (chan.IsSoftChannel && chan.DependantChannelId != -1)
                        {
                            //use this dependant channel's acquire data flag to set the soft channel's flag...
                            var dependantChn = CurrExperiment.GetChannelById(chan.DependantChannelId);
                            if (dependantChn != null)
                            {
                                chan.HasAcquiredData = dependantChn.HasAcquiredData;
                            }
                        }
                    }
                }
            }
        }
    }
}
