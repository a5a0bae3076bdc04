/*
 * Decides whether a rejected data packet gets an error-level log entry, then writes it. Unless
 * configuration asks for every rejection, repeats are throttled per combination of rejection type,
 * connection and subject. Each key gets one entry per 30-second window, measured on the packets'
 * own preprocess timestamps rather than the clock. The rejection type picks a message, an optional
 * suffix is appended, and the text is formatted with the subject id and timestamp. ClearHistory
 * drops the throttling state, so the next rejection for every key is logged again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using EVRALIX.Common;
using EVRALIX.ZalsavioEngine;
using static EVRALIX.ZalsavioEngine.Enums;
using log4net;

namespace Acquisition
{
    internal class PacketRejectionLogger
    {
        private bool _logAllRejectedPackets;
        /// <summary>
        /// Last logged preprocess timestamp per (type, connection, subject). Entries only move
        /// forward and are removed only by ClearHistory, so the map grows with the number of
        /// distinct keys seen.
        /// </summary>
        private readonly Dictionary<Tuple<PacketRejectionType, Guid, long>, DateTime> _rejectionLogThrottling =
            new Dictionary<Tuple<PacketRejectionType, Guid, long>, DateTime>();
        private static readonly TimeSpan ThrottlingInterval = new TimeSpan(0, 0, 0, 30);

        private static ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static TimeSpan RejectionWindow
        {
            get { return ThrottlingInterval; }
        }

        public PacketRejectionLogger()
        {
            bool enabled;
            // Throttling is off only when the lookup returns true and its out value is also true;
            // any other result keeps throttling on.
            _logAllRejectedPackets = DacssConfigurationManager.GetLogAllRejectedPackets(out enabled) && enabled;
        }

        public void LogRejection(PacketRejectionType resultType, Guid connectionId, long subjectId,
                                 DateTime packetPreprocessTimestamp, string suffixMessage = null)
        {
            string logMessage;

            // When every rejection is logged, the throttling map is never read or written.
            if (!_logAllRejectedPackets)
            {
                var key = Tuple.Create(resultType, connectionId, subjectId);
                DateTime lastLogged;
                if (_rejectionLogThrottling.TryGetValue(key, out lastLogged))
                {
                    // Example with the 30-second interval: after an entry at 10:00:00, a packet
                    // stamped 10:00:29 is dropped, while one stamped 10:00:30 is logged and
                    // becomes the new reference. A packet stamped earlier than the last entry is
                    // also dropped.
                    if (lastLogged + ThrottlingInterval > packetPreprocessTimestamp)
                        return;

                    _rejectionLogThrottling[key] = packetPreprocessTimestamp;
                }
                else
                {
                    _rejectionLogThrottling.Add(key, packetPreprocessTimestamp);
                }
            }

            switch (resultType)
            {
                case PacketRejectionType.NoActiveDataSource:
                    logMessage = Messages.NoActiveDataSource;
                    break;
                case PacketRejectionType.NoConfiguredDataSource:
                    logMessage = Messages.NoConfiguredDataSource;      
                    break;
                case PacketRejectionType.PacketTooOld:
                    logMessage = Messages.DataPacketTooOld;  
                    break;
                case PacketRejectionType.PacketInFuture:
                    logMessage = Messages.DataPacketInFuture;  
                    break;
                case PacketRejectionType.PacketNotUnique:
                    logMessage = Messages.DataPacketNotUnique;
                    break;
                case PacketRejectionType.NullsInPacket:
                    logMessage = Messages.NullsInPacket;
                    break;
                case PacketRejectionType.TooManyTimeSacs:
                    logMessage = Messages.TooManyTimeSacs;
                    break;
                case PacketRejectionType.MissingSubjectChannel:
                    logMessage = Messages.MissingSubjectChannel;
                    break;
                case PacketRejectionType.NoMatchingSubjectChannel:
                    logMessage = Messages.NoMatchingSubjectChannel;
                    break;
                case PacketRejectionType.SampleRateMismatch:
                    logMessage = Messages.SampleRateMismatch;
                    break;
                case PacketRejectionType.OneHzNotAlignedTos:
                    logMessage = Messages.OneHzNotAlignedTOS;
                    break;
                // Any rejection type not listed above falls back to the generic unknown-reason
                // text.
                default:
                    logMessage = Messages.UnknownReason;
                    break;
            }
            // The suffix is joined with no separator, so callers supply their own leading space or
            // punctuation.
            if (suffixMessage != null)
                logMessage += suffixMessage;

            // The invariant culture and the round-trip "o" timestamp format make entries read the
            // same under any machine locale.
            _logger.ErrorFormat(CultureInfo.InvariantCulture, Messages.PacketRejectionLogEntry, 
                logMessage, subjectId,
                packetPreprocessTimestamp.ToString("o", CultureInfo.InvariantCulture));
        }

        public void ClearHistory()
        {
            _rejectionLogThrottling.Clear();
        }

    }
}
