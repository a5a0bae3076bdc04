/*
 * Keeps an in-memory list of hardware events and decides whether each incoming event is new, a
 * duplicate, or clears earlier ones. Clearing rules come from an embedded XML resource that is
 * loaded once in the constructor: seed codes map to sets of matching codes, and a separate seed
 * list marks codes that are stored without being reported. TryRecordEvent is the entry point; it
 * calls RemoveMatchingEvents before adding, which drops entries cleared by error-code sets or by
 * newer hardware-status events. It reports through an out flag whether an alarm was among the
 * cleared entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Acquisition;
using EVRALIX.Common.Zalsavio;
using log4net;

namespace EVRALIX.ZalsavioEngine
{
    public class HardwareEventHistory
    {
        private const string HistoryClearingCodesXmlResource = "EVRALIX.ZalsavioEngine.HistoryClearingCodes.xml";
        /// <summary>
        /// Recorded events; TryRecordEvent refuses exact duplicates and repeats of the same error
        /// code on the same data source and aux device.
        /// </summary>
        private readonly List<EventRecord> _history = new List<EventRecord>();
        private HistoryClearingCodes _codes = new HistoryClearingCodes();

        internal void ClearEvents()
        {
            _history.Clear();
        }

        internal int EventCount
        {
            get { return _history.Count; }
        }

        public HardwareEventHistory()
        {
            LoadCodes(HistoryClearingCodesXmlResource);
        }

        /// <summary>
        /// If the resource is absent or has no seed section, an empty SeedCodeSet is put in so
        /// later seed lookups have an object to read; deserialization errors propagate, and the
        /// stream is still disposed.
        /// </summary>
        void LoadCodes(string xmlResource)
        {
            var serializer = new XmlSerializer(typeof(HistoryClearingCodes));
            Stream outStream = typeof(HistoryClearingCodes).Assembly.GetManifestResourceStream(xmlResource);
            try
            {
                if (outStream == null)
                {
                    Log.DebugFormat("ClearingCodes.xml not found!");
                    _codes.SeedCodes = new SeedCodeSet();
                    return;
                }
                _codes = (HistoryClearingCodes)serializer.Deserialize(outStream);
                if (_codes.SeedCodes == null)
                {
                    _codes.SeedCodes = new SeedCodeSet();
                }
            }
            finally
            {
                if (outStream != null) outStream.Dispose();
            }
        }

        internal bool HasErrorCodeSet(int seedCode)
        {
            return _codes.ErrorCodeSets.Any(cs => cs.Code == seedCode);
        }

        /// <summary>
        /// Exactly five hardware-status event types clear earlier status events by type rather than
        /// by error code.
        /// </summary>
        private static bool ClearsBySignalType(ZalsavioEventType eventType)
        {
            switch (eventType)
            {
                case ZalsavioEventType.IndicateHardwareFailure:
                case ZalsavioEventType.IndicateHardwareOK:
                case ZalsavioEventType.IndicateHardwareOKWithData:
                case ZalsavioEventType.IndicateHardwareOKWithoutData:
                case ZalsavioEventType.IndicateHardwareWarning:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Returns true only when the history shrank. For example, if seed 7 maps to codes {12,
        /// 13}, entries with code 12 or 13 and the same data source and aux are removed, and
        /// notifyGuiToClear becomes true if any of them had an alarm severity.
        /// </summary>
        internal bool RemoveMatchingEvents(int? eventCode, long? dataSource, long? aux, ZalsavioEventType eventType, out bool notifyGuiToClear)
        {
            notifyGuiToClear = false;
            long oldCount = _history.Count;
            if (eventCode != null)
            {
                if (HasErrorCodeSet(eventCode.Value))
                {
                    var codeSet = new List<int>();
                    GetErrorCodeSetForSeed(eventCode.Value, codeSet);
                    foreach (var matchingCode in codeSet)
                    {
                        // The alarm check must run before RemoveAll, since afterwards the matching
                        // entries are gone.
                        if (_history.Any(entry => EventMatchesSeverityAndMatchesCodeAndDataset(matchingCode, dataSource, entry, aux)))
                        {
                            notifyGuiToClear = true;
                        }
                        _history.RemoveAll(entry => EventMatchesCodeAndDataSource(matchingCode, dataSource, aux, entry));
                    }
                }
            }
            if (ClearsBySignalType(eventType))
            {
                // A status event removes the status entries of other types from the same data
                // source. For example, HardwareOK removes an earlier HardwareFailure but leaves an
                // earlier HardwareOK in place.
                _history.RemoveAll(entry => EventClearedBySignalType(dataSource, eventType, entry));
            }
            return _history.Count != oldCount;
        }

        bool EventMatchesSeverityAndMatchesCodeAndDataset(int matchingCode, long? dataSource, EventRecord entry, long? aux)
        {
            // Only the two alarm severities count toward asking the GUI to clear.
            return (entry.Severity == SeverityLevel.SpecificAlarm || entry.Severity == SeverityLevel.NonSpecificAlarm)
                && entry.ErrorCode == matchingCode
                && entry.DataSourceId == dataSource
                && entry.AuxDeviceId == aux;
        }

        bool EventClearedBySignalType(long? dataSource, ZalsavioEventType eventType, EventRecord entry)
        {
            return entry.DataSourceId == dataSource && eventType != entry.EventType && ClearsBySignalType(entry.EventType);
        }

        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        bool EventMatchesCodeAndDataSource(int? errorCode, long? dataSource, long? aux, EventRecord entry)
        {
            // Lifted nullable equality treats null as equal to null, so an event with no aux
            // device matches only entries that also have none.
            return entry.ErrorCode == errorCode && entry.DataSourceId == dataSource && entry.AuxDeviceId == aux;
        }

        /// <summary>
        /// Every set whose Code equals the seed adds its codes, so duplicate seeds merge their
        /// lists.
        /// </summary>
        private void GetErrorCodeSetForSeed(int eventCode, List<int> codeSet)
        {
            foreach (var set in _codes.ErrorCodeSets)
            {
                if (set.Code == eventCode)
                {
                    codeSet.AddRange(set.MatchingCodes);
                }
            }
        }

        /// <summary>
        /// Returns true only when the event is added and is not a silent local seed; false means it
        /// was dropped as a repeat, or stored silently.
        /// </summary>
        internal bool TryRecordEvent(ZalsavioEventArgs zalsavioEventArgs, out bool notifyGuiToClear)
        {
            var errorCode = zalsavioEventArgs.EventInfo.ErrorCode;
            var dataSource = zalsavioEventArgs.EventInfo.DataSourceId;
            var aux = zalsavioEventArgs.EventInfo.AuxDeviceId;
            var eventType = zalsavioEventArgs.EventAction;
            var message = zalsavioEventArgs.EventInfo.Message;
            var severity = zalsavioEventArgs.Severity;
            notifyGuiToClear = false;
            PowerMode? currentMode = null;
            // Power mode is filled only when the aux argument carries one; otherwise it stays
            // null.
            if (zalsavioEventArgs.EventInfo.AuxArg is PowerModeAuxArg data)
            {
                currentMode = data.CurrentPowerMode;
            }
            var newEvent = new EventRecord(errorCode, dataSource, aux, message, eventType, currentMode, severity);
            if (errorCode != null)
            {
                if (!ClearsBySignalType(eventType))
                {
                    // Non-status events repeating a code already held for the same source and aux
                    // are dropped, even if their message differs.
                    if (_history.Any(entry => EventMatchesCodeAndDataSource(errorCode, dataSource, aux, entry)))
                    {
                        return false;
                    }
                }
            }
            // Catches exact repeats, including status events and events without an error code.
            if (_history.Contains(newEvent))
            {
                return false;
            }
            // Despite its name, this variable is true when RemoveMatchingEvents removed nothing.
            var seedNotFound = !RemoveMatchingEvents(errorCode, dataSource, aux, eventType, out notifyGuiToClear);
            if (seedNotFound)
            {
                // A null error code never equals a seed's Code, so code-less events skip this
                // branch.
                var hasLocalSeed = _codes.SeedCodes.Seeds.Any(s => s.Code == errorCode);
                if (hasLocalSeed)
                {
                    _history.Add(newEvent);
                    return false;
                }
            }
            // Reached when something was cleared or the code is not a local seed.
            _history.Add(newEvent);
            return true;
        }
    }
}
