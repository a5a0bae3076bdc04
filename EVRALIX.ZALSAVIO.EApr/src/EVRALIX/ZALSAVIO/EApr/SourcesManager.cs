/*
 * Keeps the acquisition sources for a sound-level instrument, each with its channel descriptions,
 * and turns them into ZalsavioDataSource metadata. Sources come either from an XML configuration
 * through LoadConfig or from a device through AddSource, which needs SetSignalTypes to have run
 * first. Readings come in through UpdateLatest and are read back through GetLatest. Each Source
 * has a WaitForData flag that is set when its mode changes and cleared when a value arrives. Timed
 * power-mode changes are queued by AddModeChange and applied by repeated calls to
 * CheckModeChanges, which sends the mode to DeviceRegistry, raises an event and updates the
 * Source's CurrentMode. Reset clears both the sources and the queued changes.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.Linq;
using EVRALIX.Common.Zalsavio;
using EVRALIX.Common.Logging;
using Discovery;

namespace EVRALIX.ZALSAVIO.EApr
{
    /// <summary>
    /// Root element name for the XML configuration that LoadConfig deserializes back into a
    /// SourcesManager; each Source appears as a repeated source element.
    /// </summary>
    [XmlRoot ("sourcesManager")]
    public class SourcesManager
    {
        #region -- static members

        /// <summary>
        /// Shared by all instances and null until SetSignalTypes runs; AddSource reads it, so
        /// SetSignalTypes must be called first or AddSource throws.
        /// </summary>
        public static ReadOnlyCollection<IZalsavioSignalType> SignalTypes { get; private set; }

        #endregion

        #region -- member fields

        ObservableCollection<Source> _sources;
        /// <summary>
        /// Pending and running timed power-mode changes: filled by AddModeChange, consumed by
        /// CheckModeChanges, cleared by Reset.
        /// </summary>
        private List<ModeChange> _modeChanges;        

        #endregion

        #region -- constructors

        /// <summary>
        /// A default parameter less construct
        /// </summary>
        public SourcesManager ()
            {
            Sources = new ObservableCollection<Source> ();
                                
            _modeChanges = new List<ModeChange> ();
            }

        #endregion

        #region -- properties
        
        [XmlElement ("source")]
        public ObservableCollection<Source> Sources
            {
            get { return _sources; }
            // Private setter used by LoadConfig to swap in the deserialized collection.
            private set { _sources = value; }
            }


        #endregion

        #region -- public methods

        /// <summary>
        /// Reset all data. This is typically called when disconnected.
        /// </summary>
        public void Reset ()
            {
            // Clears the existing collection in place, so anything holding the Sources reference
            // sees it empty.
            Sources.Clear();
            _modeChanges.Clear();
            }

        public void AddSource (AmbientDevice ambientDevice)
            {
            // Looks up the sound-intensity signal type among those registered through
            // SetSignalTypes; without one the channel cannot be described, so the call fails
            // before anything is added.
            var soundIntensity = SignalTypes.FirstOrDefault (c => c.Family == SignalFamily.SoundIntensity);
            if (soundIntensity == null)
                throw new ZalsavioException ("Sound Intensity Signal Type not supported");

            // Example: a device with serial number 1234 yields the label "NIST SLM 1234" and a
            // description made of its model string followed by 1234.
            var src = new Source
                {
                SourceId = ambientDevice.SourceId,
                Label = $"NIST SLM {ambientDevice.SerialNumber}",
                Description = $"{ambientDevice.ModelString} {ambientDevice.SerialNumber}",
                Location = $"",
                PreSample = 0,
                PostSample = 0,
                };

            // A single channel numbered 0; Rate 10000000 gives RateInHz = 10000000 / 10000000 = 1,
            // and EnumerateDataSources passes the Rate on as TicksPerSample.
            var ci = new ChannelInfo
                {
                ChannelId = 0,
                SignalTypeId = soundIntensity.SignalTypeId,
                Rate = 10000000,
                Label = "Noise",
                Units = "dB",
                FilterCutoff = 0,
                LowerLimit = 0,
                UpperLimit = 1000,
                Type = "Hz",
                };

            src.ChannelInfos.Add (ci);
            // There is no check for an existing SourceId, so calling this twice for one device
            // adds a second Source, which ValidateConfiguration then reports as an error.
            Sources.Add (src);
            }

        /// <summary>
        /// active in tester - update latest value
        /// </summary>
        /// <param name="sourceId"></param>
        /// <param name="data"></param>
        public void UpdateLatest (long sourceId, float data)
            {
            // Unknown source ids are ignored; setting LatestValue also clears that source's
            // WaitForData flag.
            var src = Sources.FirstOrDefault (s => s.SourceId == sourceId);
            if (src != null)
                src.LatestValue = data;
            }

        /// <summary>
        /// Fetch latest value per a source
        /// Presently used by the CMON (on going monitoring), to check peak spl value 
        /// and trip the threshold 
        /// </summary>
        /// <param name="sourceId"></param>
        /// <returns></returns>
        public float GetLatest (long sourceId)
            {
            // Returns 0 when no source has the id, because FirstOrDefault on an empty float
            // sequence yields the default; a known source that never got data returns its initial
            // LatestValue.
            return Sources.Where (s => s.SourceId == sourceId).Select (s => s.LatestValue).FirstOrDefault ();
            }

        public void AddModeChange (long sourceId, PowerMode mode, DateTime? startTime, DateTime? stopTime)
            {
            // remove all previous change records for this channel.
            for (var i = 0; i < _modeChanges.Count; i++)
                {
                // Records are matched by source, not by mode, so a new request for a source
                // replaces whatever was queued for it.
                if (_modeChanges[i].SourceId == sourceId)
                    _modeChanges.RemoveAt (i);
                }

            // add this mode change
            var modeChange = new ModeChange (sourceId, mode, startTime, stopTime);
            // The new record starts as not started; the next CheckModeChanges call applies it once
            // StartTime is null or has been reached.
            _modeChanges.Add (modeChange);
            }

        /// <summary>
        /// Called by the scheduler to process the changes. Activate mode changes when its start condition is ready.
        /// </summary>
        public void CheckModeChanges ()
            {
            // One timestamp serves the whole pass, so every record is judged against the same
            // instant; it is UTC, so StartTime and StopTime are compared as UTC values.
            var ctm = DateTime.UtcNow;

            for (var i = 0; i < _modeChanges.Count; i++)
                {
                var change = _modeChanges[i];

                // change start conditions (set to auto start if scheduled time is past or not set)
                if (change.HasStarted == false && (change.StartTime == null || (change.StartTime != null && change.StartTime <= ctm)))
                    {
                    // The start branch runs when the record has not started and StartTime is null
                    // or at or before now. If ApplyPowerMode returns false, the record is dropped
                    // instead of retried.
                    if (DeviceRegistry.ApplyPowerMode (change.PendingMode, change.SourceId))
                        {
                        // Once a record is marked started, later passes send it to the stop checks
                        // instead.
                        change.HasStarted = true;
                        ZalsavioEventAuxArg aux = new PowerModeAuxArg (change.PendingMode);
                        ZalsavioAcqEApr.PassEvent (change.SourceId, ZalsavioEventType.SystemEvent, SeverityLevel.Info, "Power mode changed to " + change.PendingMode, aux);

                        // set the current mode for the source (so the query to the source reflects desired state)
                        var src = GetSource (change.SourceId);
                        // Setting CurrentMode also raises the source's WaitForData flag until
                        // UpdateLatest delivers a new value.
                        if (src != null)
                            src.CurrentMode = change.PendingMode;
                        else
                            SystemLogger.Instance.LogError ("checkModeChanges cannot find source {0}", change.SourceId);
                        }
                    else
                        _modeChanges.RemoveAt (i);      // mode not supported, remove pending.

                    // A record handled by the start branch is not checked for stop in the same
                    // pass. Example: StartTime null and StopTime ten minutes ahead. The first pass
                    // applies the mode, later passes keep the record, and the first pass after
                    // StopTime sets Idle and removes it.
                    continue;
                    }

                // change stop conditions (set to never auto stop if time is not set, or remove if started and there is no stop time)
                if (change.HasStarted && change.StopTime == null)
                    _modeChanges.RemoveAt (i);
                else if (change.HasStarted && change.StopTime < ctm)
                    {
                    // Stop branch: a started record with no StopTime was dropped above and its
                    // mode stays in place; a started record whose StopTime has passed sets the
                    // device to Idle.
                    if (DeviceRegistry.ApplyPowerMode (PowerMode.Idle, change.SourceId))
                        {
                        ZalsavioEventAuxArg aux = new PowerModeAuxArg (PowerMode.Idle);
                        ZalsavioAcqEApr.PassEvent (change.SourceId, ZalsavioEventType.SystemEvent, SeverityLevel.Info, "Power mode changed to " + change.PendingMode, aux);

                        var src = GetSource (change.SourceId);
                        if (src != null)
                            src.CurrentMode = PowerMode.Idle;
                        }
                    // The record is removed whether or not the Idle request succeeded, so a failed
                    // stop is not retried.
                    _modeChanges.RemoveAt (i);
                    }
                }
            }

        /// <summary>
        /// Enumerate all sources - translate to ZalsavioDataSource objects
        /// This is mostly for smap metadata (supporting retrievals via voms)
        /// </summary>
        /// <returns></returns>
        public Collection<ZalsavioDataSource> EnumerateDataSources ()
            {
            // Built fresh on each call; the returned objects are separate from the Source and
            // ChannelInfo instances they are copied from.
            var ds = new Collection<ZalsavioDataSource> ();
            foreach (var s in Sources)
                {
                // add each available data source
                var d = new ZalsavioDataSource (s.SourceId)
                    {
                    Label = s.Label,
                    Description = s.Description,
                    Location = s.Location,
                    SourceType = ZalsavioDataSourceType.Receiver,
                    PreSampleSeconds = s.PreSample,
                    PostSampleSeconds = s.PostSample
                    };

                // Each ChannelInfo becomes an enabled channel in sampling mode, with Rate carried
                // over as TicksPerSample; the Type string is not carried over.
                foreach (var ch in s.ChannelInfos)
                    {
                    var c = new ZalsavioChannel
                        {
                        Enabled = true,
                        ChannelNumber = ch.ChannelId,
                        SignalTypeId = ch.SignalTypeId,
                        TicksPerSample = ch.Rate,
                        Label = ch.Label,
                        Units = ch.Units,
                        FilterCutoff = ch.FilterCutoff,
                        LowerLimit = ch.LowerLimit,
                        UpperLimit = ch.UpperLimit,
                        PowerMode = PowerMode.Sampling,
                        };
                    d.Channels.Add (c);
                    }

                // add the source (and associated channels)
                ds.Add (d);
                }

            return ds;
            }

        /// <summary>
        /// Load configuration file - contains initial set of sources, channels that are available (supports multiple)
        /// </summary>
        /// <param name="configuration"></param>
        /// <returns></returns>
        public bool LoadConfig (Stream configuration = null)
            {
            // Runs before the null check, so LoadConfig() with no stream leaves the manager empty
            // and still returns true.
            Reset ();

            if (configuration == null)
                return true;

            XmlSerializer s = new XmlSerializer (typeof (SourcesManager));

            // Rewinds so a stream that was already read or written is parsed from the start; this
            // needs a seekable stream.
            configuration.Position = 0;
            var cfg = (SourcesManager)s.Deserialize (configuration);

            // More than one source is rejected with false, and because Reset already ran, the
            // manager stays empty.
            if (cfg.Sources.Count > 1)
                {
                return false;
                }

            // Replaces the collection object instead of refilling it, so a reference to Sources
            // taken before this call still points at the old, cleared collection.
            Sources = cfg.Sources;

            foreach (var source in Sources)
                source.WaitForData = true;                  // start in wait for data (after reconnect), this avoids duplicate logging

            return true;
            }

        /// <summary>
        /// Constraint testing - within the list of defined acq sources.
        /// </summary>
        /// <returns></returns>
        public IList<ZalsavioEvent> ValidateConfiguration ()
            {
            var events = new List<ZalsavioEvent> ();

            // Position counter: every source after the first gets an error event.
            var i = 0;
            foreach (var src in Sources)
                {
                if (i > 0)              // ASTM-E2906 Don't support multiple instruments
                    events.Add (new ZalsavioEvent (ZalsavioEventType.SystemEvent, SeverityLevel.Error, "multiple instruments not supported", -1, src.SourceId));

                // A source with no channels gets its own error, so one source can produce both
                // events.
                if (src.ChannelInfos.Count < 1)
                    events.Add (new ZalsavioEvent (ZalsavioEventType.SystemEvent, SeverityLevel.Error, "sources / source channels with count greater than 0 is required", -1, src.SourceId));

                ++i;
                }

            // Returns null rather than an empty list when nothing is wrong, so callers must test
            // for null.
            return events.Count <= 0 ? null : events;
            }

        #endregion

        #region -- helpers

        /// <summary>
        /// Find a source by source Id
        /// Note:    It would be nice to make this a single definitive resource, but it requires significant API changes
        ///             - pass this object everywhere it is required.
        /// </summary>
        /// <param name="sourceId"></param>
        /// <returns></returns>
        public Source GetSource (long sourceId)
            {
            // Returns the first source with the id, or null; CheckModeChanges uses it to update
            // CurrentMode.
            return Sources.FirstOrDefault (s => s.SourceId == sourceId);
            }

        #endregion

        #region -- static methods

        /// <summary>
        /// Wraps the given list as read-only and replaces any earlier set for every manager; a null
        /// list makes the ReadOnlyCollection constructor throw.
        /// </summary>
        public static void SetSignalTypes (IList<IZalsavioSignalType> signalTypes)
            {
            SignalTypes = new ReadOnlyCollection<IZalsavioSignalType> (signalTypes);
            }

        #endregion
        }

    /// <summary>
    /// One acquisition source: its configured identity, sampling offsets and channel list, plus
    /// runtime state (mode, latest reading, wait flags) that XmlIgnore keeps out of the
    /// configuration. Its property setters never raise PropertyChanged.
    /// </summary>
    public class Source : INotifyPropertyChanged, IDisposable
        {
        #region -- events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region -- member fields

        /// <summary>
        /// Starts Idle, so CurrentlySampling is false until a mode change sets Sampling.
        /// </summary>
        PowerMode _currentMode = PowerMode.Idle;

        private long _sourceId;
        private string _label;
        private string _description;
        private string _location;
        private int _preSample;
        private int _postSample;
        private int _timestampOffset;

        readonly ObservableCollection<ChannelInfo> _channelInfos = new ObservableCollection<ChannelInfo> ();
        [XmlIgnore]
        public int WaitCount = 0;

        /// <summary>
        /// True means no reading has arrived since the source was loaded or its mode last changed;
        /// LatestValue's setter clears it, while CurrentMode's setter and LoadConfig set it.
        /// </summary>
        [XmlIgnore]
        public bool WaitForData = true;

        /// <summary>
        /// Initial reading that GetLatest returns before any UpdateLatest call.
        /// </summary>
        private float _latestValue = 760;
        [XmlIgnore]
        public readonly int MaxWaitCount = 3;

        #endregion

        #region -- constructors

        #endregion

        #region -- properties

        [XmlAttribute ("sourceID")]
        public long SourceId
            {
            get { return _sourceId; }
            set { _sourceId = value; }
            }

        [XmlAttribute ("label")]
        public string Label
            {
            get { return _label; }
            set { _label = value; }
            }

        [XmlAttribute ("description")]
        public string Description
            {
            get { return _description; }
            set { _description = value; }
            }

        [XmlAttribute ("location")]
        public string Location
            {
            get { return _location; }
            set { _location = value; }
            }

        [XmlAttribute ("preSample")]
        public int PreSample
            {
            get { return _preSample; }
            set { _preSample = value; }
            }

        [XmlAttribute ("postSample")]
        public int PostSample
            {
            get { return _postSample; }
            set { _postSample = value; }
            }

        /// <summary>
        /// Get-only; deserialization fills the existing collection, which starts empty for each new
        /// Source.
        /// </summary>
        [XmlElement ("channelInfos")]
        public ObservableCollection<ChannelInfo> ChannelInfos => _channelInfos;

        [XmlAttribute ("timestampOffset")]
        public int TimestampOffset
            {
            get { return _timestampOffset; }
            set { _timestampOffset = value; }
            }

        [XmlIgnore]
        public bool CurrentlySampling => CurrentMode == PowerMode.Sampling;

        [XmlIgnore]
        public PowerMode CurrentMode
            {
            get { return _currentMode; }
            set
                {
                // Any assignment, even of the same mode, sets WaitForData again.
                _currentMode = value;
                WaitForData = true;
                }
            }

        /// <summary>
        /// Unlike the other runtime fields this one is serialized, as an element, so a
        /// configuration file can supply a starting value.
        /// </summary>
        [XmlElement ("latestvalue")]
        public float LatestValue
            {
            get { return _latestValue; }
            set
                {
                _latestValue = value;
                WaitForData = false;
                }
            }

        #endregion

        #region -- protected methods

        protected void OnPropertyChanged (string name)
            {
            PropertyChangedEventHandler handler = PropertyChanged;

            if (handler != null)
                handler (this, new PropertyChangedEventArgs (name));
            }

        #endregion

        #region IDisposable Support

        private bool disposedValue = false;         // To detect redundant calls

        public void Dispose ()
            {
            Dispose (disposing: true);
            GC.SuppressFinalize (this);
            }

        protected virtual void Dispose (bool disposing)
            {
            // Dispose only records that it ran; a second call returns at once.
            if (disposedValue)
                return;
            disposedValue = true;
            }


        #endregion
        }

    /// <summary>
    /// Class to hold a single ZALSAVIO channel info
    /// </summary>
    [Serializable]
    public class ChannelInfo : INotifyPropertyChanged
        {
        #region -- member fields

        private int _channelId;
        /// <summary>
        /// Default signal type id, kept unless the configuration, a setter or the copy constructor
        /// supplies another.
        /// </summary>
        private Guid _signalTypeId = new Guid ("017d4597-60cb-40fa-b799-c576dfec71f0");
        /// <summary>
        /// Default Rate of 20000 gives RateInHz = 10000000 / 20000 = 500.
        /// </summary>
        private long _rate = 20000;
        private string _label = "";
        private string _type = "Analog";
        private string _units = "dB";
        private float _filterCutoff = 100;
        private float _lowerLimit = -50;
        private float _upperLimit = 350;

        #endregion

        #region -- events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region -- constructors

        /// <summary>
        /// Copies every setting from another ChannelInfo. ChannelId and SignalTypeId go through
        /// their setters, but no handler can be attached yet, so no PropertyChanged event is seen.
        /// A null argument throws.
        /// </summary>
        public ChannelInfo (ChannelInfo ci)
            {
            ChannelId = ci.ChannelId;

            _rate = ci._rate;
            _label = ci._label;
            _type = ci._type;
            _units = ci._units;

            _filterCutoff = ci._filterCutoff;
            _lowerLimit = ci._lowerLimit;
            _upperLimit = ci._upperLimit;

            SignalTypeId = ci.SignalTypeId;
            }

        /// <summary>
        /// Parameterless constructor used by XmlSerializer; the field defaults stay in place.
        /// </summary>
        public ChannelInfo ()
            {
            }

        #endregion

        #region -- properties

        [XmlAttribute ("channelId")]
        public int ChannelId
            {
            get { return _channelId; }
            set
                {
                // Each setter returns early on an unchanged value, so PropertyChanged fires only
                // on a real change; every property below follows the same pattern.
                if (value == _channelId)
                    return;

                _channelId = value;
                OnPropertyChanged ("ChannelId");
                }
            }

        [XmlAttribute ("signalTypeId")]
        public Guid SignalTypeId
            {
            get { return _signalTypeId; }
            set
                {
                if (value == _signalTypeId)
                    return;

                _signalTypeId = value;
                OnPropertyChanged ("SignalTypeId");
                }
            }

        /// <summary>
        /// Integer division: any Rate above 10000000 gives 0, and a Rate of 0 throws
        /// DivideByZeroException when this is read.
        /// </summary>
        [XmlIgnore]
        public long RateInHz => 10000000 / _rate;

        [XmlAttribute ("rate")]
        public long Rate
            {
            get { return _rate; }
            set
                {
                if (value == _rate)
                    return;

                _rate = value;
                OnPropertyChanged ("Rate");
                }
            }

        [XmlAttribute ("label")]
        public string Label
            {
            get { return _label; }
            set
                {
                if (value == _label)
                    return;

                _label = value;
                OnPropertyChanged ("Label");
                }
            }

        [XmlAttribute ("units")]
        public string Units
            {
            get { return _units; }
            set
                {
                if (value == _units)
                    return;

                _units = value;
                OnPropertyChanged ("Units");
                }
            }

        [XmlAttribute ("filterCutoff")]
        public float FilterCutoff
            {
            get { return _filterCutoff; }
            set
                {
                if (value == _filterCutoff)
                    return;

                _filterCutoff = value;
                OnPropertyChanged ("FilterCutoff");
                }
            }

        [XmlAttribute ("lowerLimit")]
        public float LowerLimit
            {
            get { return _lowerLimit; }
            set
                {
                if (value == _lowerLimit)
                    return;

                _lowerLimit = value;
                OnPropertyChanged ("LowerLimit");
                }
            }

        [XmlAttribute ("upperLimit")]
        public float UpperLimit
            {
            get { return _upperLimit; }
            set
                {
                if (value == _upperLimit)
                    return;

                _upperLimit = value;
                OnPropertyChanged ("UpperLimit");
                }
            }

        [XmlAttribute ("type")]
        public string Type
            {
            get { return _type; }
            set
                {
                if (value == _type)
                    return;

                _type = value;
                OnPropertyChanged ("Type");
                }
            }

        #endregion

        #region -- protected methods

        protected void OnPropertyChanged (string name)
            {
            // The handler is copied first, so a subscriber detaching between the null check and
            // the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;

            if (handler != null)
                handler (this, new PropertyChangedEventArgs (name));
            }

        #endregion
        }
    }
