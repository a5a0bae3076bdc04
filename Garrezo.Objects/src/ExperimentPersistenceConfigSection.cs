/*
 * Stores experiment-wide settings as a configuration section that round-trips through XML text.
 * ExperimentPersistenceConfigSection owns one ExperimentPersistence instance. SaveConfigSection
 * serializes it to a string, LoadConfigSection builds a new instance from such a string, and
 * LoadDefaults swaps in a freshly constructed one. ExperimentPersistence is a plain record whose
 * constructor supplies the defaults used both by LoadDefaults and by partial payloads.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Garrezo.Objects;
using Garrezo.Logger;

namespace Garrezo.Objects
{
    public class ExperimentPersistenceConfigSection : IExperimentConfigSection
    {
        /// <summary>
        /// Replaced rather than mutated by LoadConfigSection and LoadDefaults, so a reference read
        /// from Persistence before either call keeps pointing at the old settings.
        /// </summary>
        private ExperimentPersistence _Persistence;

        public ExperimentPersistenceConfigSection()
        {
            _Persistence = new ExperimentPersistence();
        }

        public ExperimentPersistence Persistence { get { return _Persistence; } }

        /// <summary>
        /// A fixed key; it does not depend on the instance's contents.
        /// </summary>
        public string SectionName { get { return "ExperimentPersistenceConfigSection"; } }

        public string SaveConfigSection()
        {
            using (StringWriter sw = new StringWriter())
            {
                // XmlSerializer writes the public read/write properties, so a setting kept only in
                // a private field without a public property would not be saved.
                XmlSerializer serializer = new XmlSerializer(typeof(ExperimentPersistence));
                serializer.Serialize(sw, _Persistence);
                // This string is the payload format LoadConfigSection reads back.
                return sw.ToString();
            }
        }

        public void LoadConfigSection(string payload)
        {
            try
            {
                using (StringReader sr = new StringReader(payload))
                {
                    XmlSerializer deserializer = new XmlSerializer(typeof(ExperimentPersistence));
                    // XmlSerializer first runs the parameterless constructor and then assigns only
                    // the elements present, so settings missing from the payload keep their
                    // constructor defaults.
                    _Persistence = (ExperimentPersistence)deserializer.Deserialize(sr);
                }
            }
            catch (Exception ex)
            {
                // The field is assigned only after Deserialize succeeds, so on a bad payload the
                // previous settings stay in place, while the rethrow still hands the exception to
                // the caller.
                GarrezoLogger.ErrorFormat("Error deserializing ExperimentPersistence Configuration Section:\r\n{0}", ex);
                throw;
            }
        }

        public void LoadDefaults()
        {
            _Persistence = new ExperimentPersistence();
        }
    }

    public class ExperimentPersistence
    {
        private long _NextId;

        private string _ExperimentTimeZoneID;

        private string _OriginalP3Version;

        private string _SavedP3Version;

        private long _BprSoftChannelSampleRate;

        private bool _IsImported;

        private LoggingRateInfo _AcquisitionLoggingRateInfo;
        private LoggingRateInfo _ReviewLoggingRateInfo;

        private bool _GlobalVideoSave;


        public ExperimentPersistence()
        {
            // Strings start as empty rather than null, so readers of a fresh instance see no null
            // values until something sets them.
            NextId = 1;
            ExperimentTimeZoneID = "";
            OriginalP3Version = "";
            SavedP3Version = "";
            BprSoftChannelSampleRate = 0;
            IsImported = false;
            // Acquisition and review get separate LoggingRateInfo values with identical starting
            // settings (time-based, rate 60, averaging 0), so changing one leaves the other
            // unchanged.
            AcquisitionLoggingRateInfo = new LoggingRateInfo
            {
                LoggingMethod = LoggingMethodType.Time,
                LoggingRate = 60,
                AveragingIntervalDataPerc = 0,
            };
            ReviewLoggingRateInfo = new LoggingRateInfo
            {
                LoggingMethod = LoggingMethodType.Time,
                LoggingRate = 60,
                AveragingIntervalDataPerc = 0
            };
            GlobalVideoSave = true;
        }

        public long NextId
        {
            get { return _NextId; }
            set { _NextId = value; }
        }

        public string ExperimentTimeZoneID
        {
            get { return _ExperimentTimeZoneID; }
            set { _ExperimentTimeZoneID = value; }
        }
        public string OriginalP3Version { get { return _OriginalP3Version; } set { _OriginalP3Version = value; } }
        public string SavedP3Version { get { return _SavedP3Version; } set { _SavedP3Version = value; } }
        public long BprSoftChannelSampleRate { get { return _BprSoftChannelSampleRate; } set { _BprSoftChannelSampleRate = value; } }
        public bool IsImported { get { return _IsImported; } set { _IsImported = value; } }

        public LoggingRateInfo AcquisitionLoggingRateInfo { get { return _AcquisitionLoggingRateInfo; } set { _AcquisitionLoggingRateInfo = value; } }
        public LoggingRateInfo ReviewLoggingRateInfo { get { return _ReviewLoggingRateInfo; } set { _ReviewLoggingRateInfo = value; } }

        public bool GlobalVideoSave { get { return _GlobalVideoSave; } set { _GlobalVideoSave = value; } }


    }
}
