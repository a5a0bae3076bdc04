/*
 * Reads an experiment's SQLite databases (the experiment file and the per-subject results and
 * marks files) plus a waveform dataset, and turns their rows and the XML held in ConfigInfo rows
 * into plain data classes. Most methods take a file path, build a connection string with
 * GetConnectionString, run one or two queries, and close the connection before returning. The one
 * exception is the ReadChannelParameter overload, which works on a connection the caller has
 * already opened. GetImportSubjects supplies GarrezoSubject objects, and the path lookups use them
 * to find that subject's results and marks files. The readers for those files take the
 * experiment's TimeZoneInfo and treat stored tick counts as UTC, shifting them into the
 * experiment's zone.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Garrezo.ParameterViewer.Extensions;
using Garrezo.WaveformFile;

namespace Garrezo.ParameterViewer
{
    public static class P6DatabaseExtractor
    {
        /// <summary>
        /// File extensions of the experiment's files; ResultsFileExtension and MarksFileExtension
        /// end the search patterns used by the path lookups below.
        /// </summary>
        public const string ExperimentFileExtension = ".DravadexExp";
        public const string ResultsFileExtension = ".DravadexResults";
        public const string MarksFileExtension = ".DravadexMarks";
        public const string DataFileExtension = ".DravadexWav";

        /// <summary>
        /// Ponemtrics starts at Jan 1, year One @ 1
        /// </summary>
        /// <param name="ticks"></param>
        /// <returns></returns>
        private static DateTime TicksToDateTime(long ticks)
        {
            // Adding the ticks to DateTime.MinValue gives the same instant as new DateTime(ticks).
            // Rebuilding it from its parts then drops every tick below one millisecond and leaves
            // Kind Unspecified, which TimeZoneInfo.ConvertTimeFromUtc accepts as UTC. For example,
            // 635835412931833345 ticks come back as 635835412931830000. Tick counts past
            // DateTime.MaxValue make the addition throw.
            var ponemetricssEpoch = DateTime.MinValue;
            var dt = ponemetricssEpoch + TimeSpan.FromTicks(ticks);
            return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, dt.Millisecond);
        }

        /// <summary>
        /// Gets a deterministic guid from the CreateDate of the .dravadexExp file
        /// and the .dravadexExp file name.
        /// </summary>
        /// <param name="importExperimentPath">Experiment's .dravadexExp file</param>
        /// <returns></returns>
        public static Guid GetGarrezoExperimentGuid(string importExperimentPath)
        {
            long ticks;
            using (SQLiteConnection connection =
                new SQLiteConnection(GetConnectionString(importExperimentPath)))
            {
                connection.Open();

                using (SQLiteCommand command =
                    new SQLiteCommand("SELECT CreateDate FROM ExpDatabaseInfo", connection))
                {
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        // Only the first row is read, and its CreateDate is unboxed straight to
                        // long, so the column must come back as a 64-bit integer.
                        reader.Read();
                        ticks = (long)reader[0];
                    }
                }
            }
            // The hash input is the CreateDate ticks followed directly by the file name, with no
            // separator. For example, 635835412931833345 and "A.DravadexExp" hash
            // "635835412931833345A.DravadexExp". The same file name and CreateDate always give the same
            // guid, and renaming the file gives a different one.
            return StringToDeterministicGuid(String.Format("{0}{1}", ticks, Path.GetFileName(importExperimentPath)));
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of src with SHA-1 and keeps the first 16 of the 20 hash bytes,
        /// exactly the length the Guid(byte[]) constructor requires. No version or variant bits are
        /// set, so the guid is the raw hash prefix, and equal strings always give equal guids.
        /// </summary>
        private static Guid StringToDeterministicGuid(string src)
        {
            var fileHashInput = Encoding.UTF8.GetBytes(src);

            var sha1 = new SHA1CryptoServiceProvider();
            var fileHash = sha1.ComputeHash(fileHashInput);

            // SHA1 size is 20, resize to 16 to get a guid
            Array.Resize(ref fileHash, 16);

            return new Guid(fileHash);
        }

        /// <summary>
        /// Returns null when no ConfigInfo row has this section name. When several rows match, only
        /// the first one read is used. The connection is closed before any XML work starts.
        /// </summary>
        private static string GetConfigSection(
            string importExperimentPath,
            string configSection,
            bool removeDataContractDecorations = false)
        {
            string retVal;
            using (var connection = new SQLiteConnection(
                       GetConnectionString(importExperimentPath)))
            {
                connection.Open();
                using (SQLiteCommand command = new SQLiteCommand(
                           "SELECT * FROM ConfigInfo WHERE ConfigSection=$configSection",
                           connection))
                {
                    // The section name is bound as a parameter, so it is matched exactly as
                    // passed, spaces included, as in Sampling Manager.
                    command.Parameters.AddWithValue("$configSection", configSection);
                    using (var reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                        {
                            return null;
                        }

                        // The XML text is taken from the fourth column (index 3) of SELECT *, so
                        // this depends on the column order of ConfigInfo.
                        retVal = (string) reader[3];
                    }
                }
            }

            if (!removeDataContractDecorations)
            {
                return retVal;
            }

            // The text is parsed again only when decorations are to be removed; the XPath lookups
            // in GetImportSubjects use unprefixed names, which match only elements in no
            // namespace. Text that is not well-formed XML makes XDocument.Parse throw.
            var comments = XDocument.Parse(retVal);

            // Remove namespace declarations and namespaces from every element
            foreach (var comment in comments.Descendants())
            {
                // Only namespace declarations are removed; other attributes, namespace-qualified
                // ones included, stay as they are.
                comment.Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
                comment.Name = comment.Name.LocalName;
            }

            // XDocument.ToString writes the document indented and without an XML declaration.
            return comments.ToString();
        }

        /// <summary>
        /// Data class returned by GetImportZalsavioConfigurations() method.
        /// Contains the ZALSAVIO id and its configuration.
        /// </summary>
        public class ImportZalsavioConfiguration
        {
            public Guid ZalsavioGuid { get; set; }
            public string ZalsavioConfiguration { get; set; }
        }

        /// <summary>
        /// Retrieves the ZALSAVIO configurations from the P6 Experiment database.
        /// </summary>
        /// <returns></returns>
        public static List<ImportZalsavioConfiguration> GetImportZalsavioConfigurations(
            string experimentDatabasePath)
        {
            List<ImportZalsavioConfiguration> zalsavioConfigurations;
            // Reads the Sampling Manager section with namespaces kept, since only element names
            // and inner text are used. A missing section gives null, and LoadXml then throws
            // ArgumentNullException.
            var configurationString = GetConfigSection(experimentDatabasePath, "Sampling Manager");
            var doc = new XmlDocument();
            doc.LoadXml(configurationString);

            if (doc.DocumentElement == null)
            {
                throw new NullReferenceException("No DocumentElement");
            }

            zalsavioConfigurations = new List<ImportZalsavioConfiguration>();

            // Each child element of the root is one ZALSAVIO entry. Its name must contain a guid after
            // the prefix, or Guid.Parse throws.
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                // Zalsavio<Guid>
                var guid = Guid.Parse(node.Name.Substring(3));
                // The guid is whatever follows the first three characters of the element name. The
                // configuration is the element's InnerText, which joins all descendant text and
                // unescapes entities, so an entry stored as escaped XML comes back as XML text.
                zalsavioConfigurations.Add(
                    new ImportZalsavioConfiguration
                    {
                        ZalsavioGuid = guid,
                        ZalsavioConfiguration = node.InnerText
                    });
            }

            return zalsavioConfigurations;
        }

        /// <summary>
        /// One Subject element of the Subjects section as built by GetImportSubjects; Channels
        /// starts empty there and is filled from the subject's SubjectChannel elements.
        /// </summary>
        public class GarrezoSubject
        {
            public long SubjectId { get; set; }
            public string Name { get; set; }
            public string Gender { get; set; }
            public string Species { get; set; }
            public List<GarrezoSubjectChannel> Channels { get; set; }

            public override string ToString()
            {
                return $"Subject: {Name}";
            }
        }

        /// <summary>
        /// One SubjectChannel element. HardwareChannelIdentifier supplies ZalsavioChannelIndex,
        /// ZalsavioId and SourceId, and AlgorithmInfo supplies AlgorithmId and the derived
        /// parameters.
        /// </summary>
        public class GarrezoSubjectChannel
        {
            public long SubjectChannelId { get; set; }
            public bool IsEnabled { get; set; }
            public float SourceBatteryVoltageWarningThreshold { get; set; }
            public float SourceBatteryOnTimeWarningThreshold { get; set; }
            public string SourceDeviceType { get; set; }
            public long ZalsavioChannelIndex { get; set; }
            public Guid ZalsavioId { get; set; }
            public long SourceId { get; set; }
            public Guid SignalTypeId { get; set; }
            public string SignalFamily { get; set; }
            public string Units { get; set; }
            public string Label { get; set; }
            public bool IsTrigger { get; set; }
            public bool IsTriggerReview { get; set; }
            public int AlgorithmId { get; set; }

            /// <summary>
            /// A field rather than a property, created empty; GetImportSubjects replaces it with
            /// the list it builds for the channel.
            /// </summary>
            public List<GarrezoDerivedParameter> DerivedParameters = new List<GarrezoDerivedParameter>();
        }

        /// <summary>
        /// Index and Name of one DerivedParameter element, fixed at construction.
        /// </summary>
        public class GarrezoDerivedParameter
        {
            public GarrezoDerivedParameter(int index, string name)
            {
                Index = index;
                Name = name;
            }

            public int Index { get; private set; }
            public string Name { get; private set; }
        }

        /// <summary>
        /// Returns the entire set of all Subject, Channels and DerivedParameters
        /// </summary>
        /// <returns></returns>
        public static List<GarrezoSubject> GetImportSubjects(string experimentDatabasePath)
        {
            // Asks for namespace-free XML so that the relative element names used below match.
            var configurationString = GetConfigSection(experimentDatabasePath, "Subjects", true);
            var doc = new XmlDocument();
            doc.LoadXml(configurationString);

            if (doc.DocumentElement == null)
            {
                throw new NullReferenceException("No DocumentElement");
            }

            // Only direct Subject children of the root element are taken, in document order.
            var subjectNodes = doc.DocumentElement.SelectNodes("Subject");
            if (subjectNodes == null)
            {
                throw new NullReferenceException("No Subject elements");
            }

            List<GarrezoSubject> subjects = new List<GarrezoSubject>();
            foreach (XmlNode subjectNode in subjectNodes)
            {
                // Each Parse call throws if its text does not fit the target type, so one
                // malformed value fails the whole call rather than skipping that subject.
                GarrezoSubject subject = new GarrezoSubject
                {
                    SubjectId = Int64.Parse(subjectNode.SelectSingleNodeInnerText("SubjectId")),
                    Name = subjectNode.SelectSingleNodeInnerText("Name"),
                    Gender = subjectNode.SelectSingleNodeInnerText("Gender"),
                    Species = subjectNode.SelectSingleNodeInnerText("Species"),
                    Channels = new List<GarrezoSubjectChannel>()
                };

                //Subject/Channels/SubjectChannel
                var channelNodes = subjectNode.SelectNodes("Channels/SubjectChannel");
                // The subject is added to the result inside this check, and each channel inside
                // the derived-parameter check below. A channel whose derived-parameter list is
                // empty is still added, since the check is only for null.
                if (channelNodes != null)
                {
                    foreach (XmlNode channelNode in channelNodes)
                    {
                        // A new list for each channel, so channels never share derived-parameter
                        // lists.
                        List<GarrezoDerivedParameter> derivedParameters = new List<GarrezoDerivedParameter>();

                        //Subject/Channels/SubjectChannel/AlgorithmInfo/DerivedParameters/DerivedParameter (within Channel iteration)
                        var derivedParameterNodes = channelNode.SelectNodes("AlgorithmInfo/DerivedParameters/DerivedParameter");
                        if (derivedParameterNodes != null)
                        {
                            foreach (XmlNode derivedParameterNode in derivedParameterNodes)
                            {
                                // Indexes are kept as they appear; duplicates or gaps are neither
                                // checked nor reordered.
                                var dpIndex = Int32.Parse(derivedParameterNode.SelectSingleNodeInnerText("Index"));
                                var dpName = derivedParameterNode.SelectSingleNodeInnerText("Name");

                                derivedParameters.Add(
                                    new GarrezoDerivedParameter(dpIndex, dpName));
                            }

                            // Single.Parse uses the current culture, so the threshold texts must
                            // use that culture's decimal separator. Boolean.Parse accepts only
                            // true or false, in any letter case.
                            var subjectChannel = new GarrezoSubjectChannel
                            {
                                SubjectChannelId = Int64.Parse(channelNode.SelectSingleNodeInnerText("SubjectChannelId")),
                                IsEnabled = Boolean.Parse(channelNode.SelectSingleNodeInnerText("IsEnabled")),
                                SourceBatteryVoltageWarningThreshold = Single.Parse(channelNode.SelectSingleNodeInnerText("SourceBatteryVoltageWarningThreshold")),
                                SourceBatteryOnTimeWarningThreshold = Single.Parse(channelNode.SelectSingleNodeInnerText("SourceBatteryOnTimeWarningThreshold")),
                                SourceDeviceType = channelNode.SelectSingleNodeInnerText("SourceDeviceType"),
                                ZalsavioChannelIndex = Int64.Parse(channelNode.SelectSingleNodeInnerText("HardwareChannelIdentifier/ZalsavioChannelIndex")),
                                ZalsavioId = Guid.Parse(channelNode.SelectSingleNodeInnerText("HardwareChannelIdentifier/ZalsavioId")),
                                SourceId = Int64.Parse(channelNode.SelectSingleNodeInnerText("HardwareChannelIdentifier/SourceId")),
                                SignalTypeId = Guid.Parse(channelNode.SelectSingleNodeInnerText("SignalTypeId")),
                                SignalFamily = channelNode.SelectSingleNodeInnerText("SignalFamily"),
                                Units = channelNode.SelectSingleNodeInnerText("Units"),
                                Label = channelNode.SelectSingleNodeInnerText("Label"),
                                IsTrigger = Boolean.Parse(channelNode.SelectSingleNodeInnerText("IsTrigger")),
                                IsTriggerReview = Boolean.Parse(channelNode.SelectSingleNodeInnerText("IsTriggerReview")),
                                AlgorithmId = Int32.Parse(channelNode.SelectSingleNodeInnerText("AlgorithmInfo/AlgorithmId")),
                                DerivedParameters = derivedParameters
                            };

                            subject.Channels.Add(subjectChannel);
                        }
                    }
                    // Added once, after all of its channels have been processed.
                    subjects.Add(subject);
                }
            }
            return subjects;
        }

        /// <summary>
        /// Experiment database information: SchemaVersion, CreateDate and TimeZone
        /// </summary>
        public class ImportExperimentInfo
        {
            public ImportExperimentInfo(int schemaVersion, DateTime createDate, string timeZone)
            {
                SchemaVersion = schemaVersion;
                CreateDate = createDate;
                TimeZone = timeZone;
            }

            public int SchemaVersion { get; private set; }
            public DateTime CreateDate { get; private set; }
            public string TimeZone { get; private set; }
        }

        /// <summary>
        /// Retrieves the ExpDatabaseInfo section (SchemaVersion, CreateDate)
        /// and the ExperimentTimeZone section
        /// </summary>
        /// <param name="importExperimentPath"></param>
        /// <returns></returns>
        public static ImportExperimentInfo GetImportExperimentInfo(string importExperimentPath)
        {
            int schemaVersion;
            DateTime createDate;
            string configurationString = null;
            string experimentTimeZone = null;

            // Both queries share this connection. If ExpDatabaseInfo has no row, null is returned
            // before the time-zone lookup runs.
            using (var cn = new SQLiteConnection(
                       GetConnectionString(importExperimentPath)))
            {
                cn.Open();
                using (var command = new SQLiteCommand("SELECT * FROM ExpDatabaseInfo", cn))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                        {
                            return null;
                        }

                        // Convert accepts whichever numeric type SQLite returns. CreateDate keeps
                        // its full tick precision with Kind Unspecified, unlike TicksToDateTime,
                        // which truncates to milliseconds; 635835412931833345 stays exactly that.
                        schemaVersion = Convert.ToInt32(reader["SchemaVersion"]);
                        createDate = new DateTime(Convert.ToInt64(reader["CreateDate"]));
                    }
                }

                // The time zone comes from column index 3 of the
                // ExperimentPersistenceConfigSection row, read as raw XML with namespaces kept.
                // Without that row TimeZone stays null, and the result is still returned.
                using (SQLiteCommand command = new SQLiteCommand(
                           "SELECT * FROM ConfigInfo WHERE ConfigSection='ExperimentPersistenceConfigSection'",
                           cn))
                {
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            configurationString = (string) reader[3];
                        }
                    }
                }

                if (configurationString != null)
                {
                    var doc = new XmlDocument();
                    doc.LoadXml(configurationString);

                    if (doc.DocumentElement == null)
                    {
                        throw new NullReferenceException("No DocumentElement");
                    }

                    // Only the first ExperimentTimeZoneID child of the root is used, and its text
                    // is returned unchanged rather than resolved to a TimeZoneInfo.
                    var experimentTimeZoneIdNodes = doc.DocumentElement.SelectNodes("ExperimentTimeZoneID");
                    if (experimentTimeZoneIdNodes == null)
                    {
                        throw new NullReferenceException("No ExperimentTimeZoneID element");
                    }

                    experimentTimeZone = experimentTimeZoneIdNodes[0].InnerText;
                }

                return new ImportExperimentInfo(schemaVersion, createDate, experimentTimeZone);
            }
        }

        /// <summary>
        /// Immutable start and end pair whose equality compares both times, with a hash code that
        /// agrees with that equality.
        /// </summary>
        public class DataSegmentTime
        {
            public DataSegmentTime(DateTime start, DateTime end)
            {
                Start = start;
                End = end;
            }

            public DateTime Start { get; private set; }
            public DateTime End { get; private set; }

            public override bool Equals(object obj)
            {
                // The cast gives null for null and for any other type, and the typed overload
                // treats null as not equal.
                return Equals(obj as DataSegmentTime);
            }

            public bool Equals(DataSegmentTime dst)
            {
                return dst != null &&
                       Start == dst.Start &&
                       End == dst.End;
            }

            public override int GetHashCode()
            {
                // Equal pairs share Start.Ticks and End.Ticks, so they always share this hash. In
                // the default unchecked context the XOR is cut to its low 32 bits. Any pair whose
                // Start and End are the same instant hashes to 0.
                return (int) (Start.Ticks ^ End.Ticks);
            }
        }

        /// <summary>
        /// Gathers, for each subject, the dataset's time zero as start and the end of the
        /// latest channel time segment as end.
        /// Meant to be used with GetReductionDataIntervals() which takes a Start Span and End Span argument.
        /// </summary>
        /// <param name="experimentPath"></param>
        /// <returns></returns>
        public static Dictionary<long, DataSegmentTime> GetSubjectStartEndTimes(string experimentPath)
        {
            // Keyed by subject id; if GetSubjectIds repeats an id, only its first occurrence is
            // used.
            var subjectTimes = new Dictionary<long, DataSegmentTime>();
            using (var reader = new WaveformDatasetReader())
            {
                // The dataset is opened and scanned before TimeZero and the subject, channel and
                // segment lists are read. The reader is disposed when the using block ends.
                reader.OpenDataset(experimentPath);
                reader.ScanForAvailableData();
                // Every subject gets this same start, the dataset's TimeZero.
                var experimentStart = reader.TimeZero;
                foreach (var subjectId in reader.GetSubjectIds())
                {
                    if (!subjectTimes.ContainsKey(subjectId))
                    {
                        // Because this starts at DateTime.MinValue, a subject with no channels
                        // gets an End of DateTime.MinValue.
                        DateTime subjectEnd = DateTime.MinValue;
                        foreach (var channelId in reader.GetChannelIds(subjectId))
                        {
                            // Only each channel's last segment is used as its end, and Last()
                            // throws InvalidOperationException for a channel with no segments. For
                            // example, channels ending at 10:05 and 10:12 give the subject an End
                            // of 10:12.
                            var end = reader.GetChannelTimeSegments(channelId).Last().End;
                            if (subjectEnd < end)
                            {
                                subjectEnd = end;
                            }
                        }
                        subjectTimes.Add(subjectId, new DataSegmentTime(experimentStart, subjectEnd));
                    }
                }
            }
            return subjectTimes;
        }

        public class ReductionDataInterval
        {
            public ReductionDataInterval(string label, DateTime startTime, DateTime endTime)
            {
                Label = label;
                StartTime = startTime;
                EndTime = endTime;
            }

            public string Label { get; private set; }
            public DateTime StartTime { get; private set; }
            public DateTime EndTime { get; private set; }
        }

        /// <summary>
        /// Gets the ReductionDataInterval table entries that overlap the given span.
        /// </summary>
        /// <param name="importResultsPath"></param>
        /// <param name="startSpan">might want to use subjectTimes[subjectId].Start</param>
        /// <param name="endSpan">could use subjectTimes[subjectId].End</param>
        /// <returns></returns>
        public static IEnumerable<ReductionDataInterval> GetReductionDataIntervals(
            string importResultsPath,
            DateTime startSpan,
            DateTime endSpan)
        {
            // Keeps every interval that overlaps the span, endpoints included. With a span of
            // ticks 100 to 200, intervals 50–100 and 200–300 are kept and 201–250 is not. The span
            // ticks are used as given, with no time-zone conversion. Only rows whose IsAverage is
            // the text False are selected.
            string sql =
                $"SELECT StartTime, EndTime, Label FROM ReductionDataInterval WHERE IsAverage = 'False' AND EndTime>={startSpan.Ticks} AND StartTime<={endSpan.Ticks} ORDER BY StartTime";

            using (var connection = new SQLiteConnection(
                       GetConnectionString(importResultsPath)))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    using (var reader = command.ExecuteReader())
                    {
                        // The list is filled completely before it is returned, so the connection
                        // is already closed when the caller enumerates it.
                        var intervals = new List<ReductionDataInterval>();
                        while (reader.Read())
                        {
                            var sTicks = reader.GetInt64(0);
                            var eTicks = reader.GetInt64(1);
                            // Ticks are kept at full precision and marked as UTC, unlike
                            // GetParameterValues, which truncates them and converts them to the
                            // experiment's zone.
                            var interval = new ReductionDataInterval(
                                reader.GetString(2),
                                new DateTime(sTicks, DateTimeKind.Utc),
                                new DateTime(eTicks, DateTimeKind.Utc));
                            intervals.Add(interval);
                        }
                        return intervals;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the ReductionDataInterval table entries that overlap the given span
        /// (label, start ticks, end ticks) to the table writer, and each entry's
        /// position in the table stream to the index writer.
        /// </summary>
        /// <param name="importResultsPath"></param>
        /// <param name="startSpan"></param>
        /// <param name="endSpan"></param>
        /// <param name="tableWriter"></param>
        /// <param name="indexWriter"></param>
        public static bool WriteReductionDataIntervals(
            string importResultsPath,
            DateTime startSpan,
            DateTime endSpan,
            BinaryWriter tableWriter,
            BinaryWriter indexWriter)
        {
            // Same overlap query as GetReductionDataIntervals, so both methods select the same
            // rows in the same StartTime order.
            string sql =
                $"SELECT StartTime, EndTime, Label FROM ReductionDataInterval WHERE IsAverage = 'False' AND EndTime>={startSpan.Ticks} AND StartTime<={endSpan.Ticks} ORDER BY StartTime";

            using (var connection = new SQLiteConnection(
                       GetConnectionString(importResultsPath)))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    using (var reader = command.ExecuteReader())
                    {
                        // Each table entry is the label as a length-prefixed string in the
                        // writer's encoding, then the start and end ticks as two 8-byte integers.
                        // The index gets one 8-byte position per entry. For example, with UTF-8 an
                        // entry at position 0 labeled Rest takes 1 + 4 + 16 = 21 bytes, so the
                        // index holds 0 and then 21 for the next entry. Reading
                        // BaseStream.Position needs a seekable table stream.
                        while (reader.Read())
                        {
                            //the index is the entry position within the table output
                            indexWriter.Write(tableWriter.BaseStream.Position);
                            //the interval label
                            tableWriter.Write(reader.GetString(2));
                            //the start and end times in Ponemtrics time
                            tableWriter.Write(reader.GetInt64(0));
                            tableWriter.Write(reader.GetInt64(1));
                        }

                        // Returns false once the rows are written, whether or not any row matched.
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// One parameter value with its interval, whose times GetParameterValues has already
        /// shifted into the experiment's zone. Value is NaN where the stored value was null.
        /// </summary>
        public class GarrezoParameterValue
        {
            public DataSegmentTime Time { get; set; }
            public float Value { get; set; }
        }

        /// <summary>
        /// Retrieves all AveragedResult values (parameter values) for a AveragedResult.ChannelParameterId.
        /// When startTime is DateTime.MinValue and endTime is DateTime.MaxValue all values are returned,
        /// otherwise only values whose interval ends within the given range.
        /// </summary>
        /// <param name="importResultsPath">Results database of parameter values</param>
        /// <param name="channelParameterId">Parameter Id in database</param>
        /// <param name="experimentTimeZoneInfo"></param>
        /// <param name="startTime">earliest interval end time</param>
        /// <param name="endTime">latest interval end time</param>
        /// <returns></returns>
        public static List<GarrezoParameterValue> GetParameterValues(
            string importResultsPath,
            int channelParameterId,
            TimeZoneInfo experimentTimeZoneInfo,
            DateTime startTime,
            DateTime endTime)
        {
            string querySql;
            // Only DateTime.MinValue and DateTime.MaxValue passed together skip the time filter.
            // Any other pair filters on the interval's EndTime alone, inclusive at both ends.
            if (DateTime.MinValue == startTime && DateTime.MaxValue == endTime)
            {
                querySql =
                    $"SELECT ar.Value, adi.StartTime, adi.EndTime FROM ReductionResult ar JOIN ReductionDataInterval adi ON adi.ReductionIntervalId = ar.ReductionIntervalId " +
                    $"WHERE ar.StatisticId IS NULL AND ar.ChannelParameterId = {channelParameterId} ORDER BY adi.EndTime";
            }
            else
            {
                // ToUniversalTime treats Unspecified bounds as local machine time and leaves Utc
                // bounds unchanged, so the Kind of the bounds changes which rows match. The
                // resulting ticks are compared with stored ticks that this method reads back as
                // UTC.
                querySql =
                    $"SELECT ar.Value, adi.StartTime, adi.EndTime FROM ReductionResult ar JOIN ReductionDataInterval adi ON adi.ReductionIntervalId = ar.ReductionIntervalId " +
                    $"WHERE ar.StatisticId IS NULL AND ar.ChannelParameterId = {channelParameterId} AND adi.EndTime>={startTime.ToUniversalTime().Ticks} AND adi.EndTime<={endTime.ToUniversalTime().Ticks} ORDER BY adi.EndTime";
            }

            using (var connection = new SQLiteConnection(
                       GetConnectionString(importResultsPath)))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = querySql;
                    using (var reader = command.ExecuteReader())
                    {
                        List<GarrezoParameterValue> values =
                            new List<GarrezoParameterValue>();
                        while (reader.Read())
                        {
                            // Convert.ToInt64 takes the ticks whatever numeric type the column
                            // returns. A null Value becomes Single.NaN instead of failing.
                            long eStartTime = Convert.ToInt64(reader["StartTime"]);
                            long eEndTime = Convert.ToInt64(reader["EndTime"]);
                            var obj = reader["Value"];
                            float eValue = (obj != DBNull.Value ? Convert.ToSingle(obj) : Single.NaN);

                            GarrezoParameterValue value = new GarrezoParameterValue();

                            // TicksToDateTime truncates both times to whole milliseconds, and the
                            // results are then read as UTC.
                            var startTicks = TicksToDateTime(eStartTime);
                            var endTicks = TicksToDateTime(eEndTime);

                            // Each time is shifted into the experiment's zone, including its
                            // daylight-saving rules, and then labeled Local even when that zone is
                            // not the machine's own. For example, a stored 12:00:00.1234567 UTC in
                            // a UTC+2 zone becomes 14:00:00.123 with Kind Local.
                            var timeZoneStartUtcToLocal = TimeZoneInfo.ConvertTimeFromUtc(startTicks, experimentTimeZoneInfo);
                            timeZoneStartUtcToLocal = DateTime.SpecifyKind(timeZoneStartUtcToLocal, DateTimeKind.Local);

                            var timeZoneEndUtcToLocal =
                                TimeZoneInfo.ConvertTimeFromUtc(endTicks, experimentTimeZoneInfo);
                            timeZoneEndUtcToLocal = DateTime.SpecifyKind(timeZoneEndUtcToLocal, DateTimeKind.Local);

                            value.Time = new DataSegmentTime(timeZoneStartUtcToLocal, timeZoneEndUtcToLocal);

                            value.Value = eValue;
                            values.Add(value);
                        }
                        return values;
                    }
                }
            }
        }

        /// <summary>
        /// Original Garrezo results database path: import_0-0000_SubjectName.635835412931833345.{SubjectId}.{SubjectName}.DravadexResults
        /// </summary>
        /// <param name="importFolderPath"></param>
        /// <param name="subjectId"></param>
        /// <param name="subjectName"></param>
        /// <returns></returns>
        public static string GetResultsDatabasePath(string importFolderPath, long subjectId, string subjectName)
        {
            // For subject 3 named Rat1 the pattern is *.3.Rat1.DravadexResults. Any * or ? in the
            // name acts as a wildcard.
            var searchPattern = $"*.{subjectId}.{subjectName}{P6DatabaseExtractor.ResultsFileExtension}";
            // With several matches, the first in GetFiles order is used, and the file system does
            // not guarantee that order. No match gives null.
            var fileName = Directory.GetFiles(importFolderPath, searchPattern).FirstOrDefault();
            return fileName != null ? Path.Combine(importFolderPath, fileName) : null;
        }

        /// <summary>
        /// Original Garrezo results database path: import_0-0000_SubjectName.635835412931833345.{SubjectId}.{SubjectName}.DravadexResults
        /// </summary>
        /// <param name="importFolderPath"></param>
        /// <param name="subject"></param>
        /// <returns></returns>
        public static string GetResultsDatabasePath(string importFolderPath, GarrezoSubject subject)
        {
            // Same lookup as the overload above, with the id and name taken from the
            // GarrezoSubject.
            var searchPattern = $"*.{subject.SubjectId}.{subject.Name}{P6DatabaseExtractor.ResultsFileExtension}";
            var fileName = Directory.GetFiles(importFolderPath, searchPattern).FirstOrDefault();
            return fileName != null ? Path.Combine(importFolderPath, fileName) : null;
        }

        /// <summary>
        /// Garrezo marks database path: {ExperimentName} ({SubjectId} {SubjectName}).DravadexMarks
        /// </summary>
        /// <param name="importFolderPath"></param>
        /// <param name="subjectId"></param>
        /// <param name="subjectName"></param>
        /// <returns></returns>
        public static string GetMarksDatabasePath(string importFolderPath, long subjectId, string subjectName)
        {
            // For subject 3 named Rat1 the pattern is * (3 Rat1).DravadexMarks, which matches any
            // experiment name before the bracketed id and name. Returns the first match, or null
            // when there is none.
            var searchPattern = $"* ({subjectId} {subjectName}){P6DatabaseExtractor.MarksFileExtension}";
            var fileName = Directory.GetFiles(importFolderPath, searchPattern).FirstOrDefault();
            return fileName != null ? Path.Combine(importFolderPath, fileName) : null;
        }

        /// <summary>
        /// Garrezo marks database path: {ExperimentName} ({SubjectId} {SubjectName}).DravadexMarks
        /// </summary>
        /// <param name="importFolderPath"></param>
        /// <param name="subject"></param>
        /// <returns></returns>
        public static string GetMarksDatabasePath(string importFolderPath, GarrezoSubject subject)
        {
            // Same lookup as the overload above, with the id and name taken from the
            // GarrezoSubject.
            var searchPattern = $"* ({subject.SubjectId} {subject.Name}){P6DatabaseExtractor.MarksFileExtension}";
            var fileName = Directory.GetFiles(importFolderPath, searchPattern).FirstOrDefault();
            return fileName != null ? Path.Combine(importFolderPath, fileName) : null;
        }

        /// <summary>
        /// One row of the ChannelParameter to ChannelContextInfo join in
        /// GetAlgorithmParametersDictionary.
        /// </summary>
        public class ParameterInfo
        {
            public int AlgorithmId { get; set; }

            public string AlgorithmLabel { get; set; }

            public int ParameterId { get; set; }

            public string ParameterName{ get; set; }

            public string ParameterUnit { get; set; }

            public int ChannelParameterId { get; set; }

            public int ChannelContextId { get; set; }

            public int SubjectChannelId { get; set; }

            public string ChannelLabel { get; set; }
        }

        /// <summary>
        /// Groups every joined channel parameter under its context's AlgorithmId. Each list follows
        /// the order rows are read, and since the query has no ORDER BY, that order is whatever
        /// SQLite returns.
        /// </summary>
        public static Dictionary<int, List<ParameterInfo>> GetAlgorithmParametersDictionary(string importExperimentPath)
        {
            //returns {AlgorithmId and List<Parameters>}
            Dictionary<int, List<ParameterInfo>> parameterDictionary = new Dictionary<int, List<ParameterInfo>>();

            using (var connection = new SQLiteConnection(
                       GetConnectionString(importExperimentPath)))
            {
                connection.Open();
                // The inner join drops any ChannelParameter row that has no matching
                // ChannelContextInfo row.
                using (SQLiteCommand command = new SQLiteCommand(
                           "SELECT cp.ParameterId, cci.AlgorithmId, cp.Name AS ParameterName, " +
                           "cp.Unit AS ParameterUnit, cp.ChannelParameterId, cci.ChannelContextId, cci.SubjectChannelId, cci.ChannelLabel, cci.AlgorithmLabel " +
                           "FROM ChannelParameter cp " +
                           "INNER JOIN ChannelContextInfo cci on cci.ChannelContextId = cp.ChannelContextId", connection))
                {
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Convert.ToInt32 throws InvalidCastException on a NULL id, while
                            // Convert.ToString turns a NULL text column into an empty string.
                            int algorithmId = Convert.ToInt32(reader["AlgorithmId"]);
                            int parameterId = Convert.ToInt32(reader["ParameterId"]);
                            string parameterName = Convert.ToString(reader["ParameterName"]);
                            string parameterUnit = Convert.ToString(reader["ParameterUnit"]);
                            int channelParameterId = Convert.ToInt32(reader["ChannelParameterId"]);
                            int channelContextId = Convert.ToInt32(reader["ChannelContextId"]);
                            int subjectChannelId = Convert.ToInt32(reader["SubjectChannelId"]);
                            string channelLabel = Convert.ToString(reader["ChannelLabel"]);
                            string algorithmLabel = Convert.ToString(reader["AlgorithmLabel"]);

                            // The first row for an algorithm creates its list; later rows for it
                            // append to that list.
                            if (!parameterDictionary.ContainsKey(algorithmId))
                            {
                                parameterDictionary.Add(algorithmId, new List<ParameterInfo>());
                            }

                            parameterDictionary[algorithmId].Add(
                                new ParameterInfo
                                {
                                    AlgorithmId = algorithmId,
                                    ParameterName = parameterName,
                                    ParameterUnit = parameterUnit,
                                    ParameterId = parameterId,
                                    ChannelParameterId = channelParameterId,
                                    ChannelContextId = channelContextId,
                                    SubjectChannelId = subjectChannelId,
                                    ChannelLabel = channelLabel,
                                    AlgorithmLabel = algorithmLabel
                                }
                            );
                        }

                    }
                }
            }

            return parameterDictionary;
        }

        /// <summary>
        /// Uses the caller's connection, which must already be open and stays open afterwards.
        /// Returns the ChannelParameterId of the first matching row, or -1 when none matches; any
        /// further rows are ignored.
        /// </summary>
        public static int ReadChannelParameter(SQLiteConnection connection, int channelcontextId)
        {
            //Table ChannelParameter: ChannelParameterId, ChannelContextId, ParameterId

            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT cp.ChannelParameterId FROM ChannelParameter cp  WHERE ChannelContextId = $channelcontextId";
                // CreateParam passes an int through unchanged, since it gives special handling
                // only to null, empty strings and byte arrays.
                command.Parameters.Add(CreateParam("$channelcontextId", channelcontextId));
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return reader.GetInt32(0);
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Opens a connection on resultsPath only for this single lookup and closes it before
        /// returning the id or -1.
        /// </summary>
        public static int ReadChannelParameter(string resultsPath, int algorithmId)
        {
            int channelParameterId;
            using (var cn = new SQLiteConnection(GetConnectionString(resultsPath)))
            {
                cn.Open();
                channelParameterId = ReadChannelParameter(cn, algorithmId);
            }

            return channelParameterId;
        }

        /// <summary>
        /// COUNT(Value) counts only non-null values, so rows that GetParameterValues returns as NaN
        /// are not counted here. The aggregate always yields one row. Its column is read by its
        /// expression name and widened from int to long.
        /// </summary>
        public static long GetCountOfParameterValues(
            string importResultsPath,
            int channelParameterId)
        {
            using (var cn = new SQLiteConnection(GetConnectionString(importResultsPath)))
            {
                cn.Open();
                using (var command = cn.CreateCommand())
                {
                    command.CommandText =
                        $"SELECT COUNT(Value) FROM ReductionResult WHERE ChannelParameterId = {channelParameterId} AND StatisticId IS NULL";

                    var reader = command.ExecuteReader();
                    if (reader.Read())
                    {
                        var retVal = Convert.ToInt32(reader["COUNT(Value)"]);
                        return retVal;
                    }
                }
                return 0;
            }
        }

        public class GarrezoEvent
        {
            public GarrezoEvent(int eventId, int eventIndex, string eventName, DateTime eventTime)
            {
                EventId = eventId;
                EventIndex = eventIndex;
                EventName = eventName;
                EventTime = eventTime;
            }

            public int EventId { get; private set; }
            public int EventIndex { get; private set; }
            public string EventName { get; private set; }
            public DateTime EventTime { get; private set; }

            /// <summary>
            /// Event index into letter with 0 == 'a' etc
            /// </summary>
            public char EventLetter
            {
                get { return GetLetterFromIndex(EventIndex); }
            }

            /// <summary>
            /// A negative index gives 'X'. Otherwise the index is added to 'a', so 0 gives 'a', 2
            /// gives 'c', 25 gives 'z' and 26 gives '{', the character after z.
            /// </summary>
            public static char GetLetterFromIndex(int eventIndex)
            {
                if (eventIndex < 0)
                {
                    return 'X';
                }
                return (char) ('a' + (ushort) eventIndex);
            }
        }

        /// <summary>
        /// Gets the event for ALL Subject events with an entry in MarksFileExtension file.
        /// </summary>
        /// <param name="importMarksPath">MarksFileExtension database path</param>
        /// <param name="experimentTimeZoneInfo">time zone of the experiment</param>
        /// <returns></returns>
        public static List<GarrezoEvent> ReadEvents(
            string importMarksPath,
            TimeZoneInfo experimentTimeZoneInfo)
        {
            // Read all events from the marks DB instance
            string sql = $"SELECT id, subjectId, eventIndex, eventName, Tick FROM event ORDER BY Tick";

            // Events of every subject in the marks database come back, in Tick order, since the
            // query has no subject filter.
            string connectionString = GetConnectionString(importMarksPath);
            var events = new List<GarrezoEvent>();

            using (var connection = new SQLiteConnection(connectionString))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Tick becomes a millisecond-truncated UTC time shifted into the
                            // experiment's zone. Unlike GetParameterValues, the Kind is left as
                            // ConvertTimeFromUtc sets it.
                            var time = TicksToDateTime(reader.GetInt64(4));
                            GarrezoEvent eventInfo =
                                new GarrezoEvent(
                                    reader.GetInt32(0),
                                    reader.GetInt32(2),
                                    reader.GetString(3),
                                    TimeZoneInfo.ConvertTimeFromUtc(time, experimentTimeZoneInfo)
                                );
                            events.Add(eventInfo);
                        }
                    }
                }
            }

            return events;
        }

        public class GarrezoNote
        {
            public GarrezoNote(int noteId, int subjectChannelId, string noteText, string userName, DateTime noteTime, string createdTime)
            {
                NoteId = noteId;
                SubjectChannelId = subjectChannelId;
                NoteText = noteText;
                UserName = userName;
                NoteTime = noteTime;
                CreatedTime = createdTime;
            }

            public int NoteId { get; private set; }
            public int SubjectChannelId { get; private set; }
            public string NoteText { get; private set; }
            public string UserName { get; private set; }
            public DateTime NoteTime { get; private set; }
            public string CreatedTime { get; private set; }
        }

        /// <summary>
        /// Gets all Notes from the marks database, using the time zone specified.
        /// </summary>
        /// <param name="importMarksPath">MarksFileExtension database path</param>
        /// <param name="experimentTimeZoneInfo">time zone of the experiment</param>
        public static List<GarrezoNote> ReadNotes(
            string importMarksPath,
            TimeZoneInfo experimentTimeZoneInfo)
        {
            // Read all notes from the marks DB instance
            string sql = $"SELECT id, subjectChannelId, text, userName, tick, createdTime FROM note ORDER BY tick";

            // Notes for every subject channel come back in tick order, with no filter.
            string connectionString = GetConnectionString(importMarksPath);

            var notes = new List<GarrezoNote>();

            using (var connection = new SQLiteConnection(connectionString))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // NoteTime is converted like event times, while createdTime is kept as
                            // the stored text without parsing or conversion.
                            var time = TicksToDateTime(reader.GetInt64(4));
                            var noteInfo =
                                new GarrezoNote(
                                    reader.GetInt32(0),
                                    reader.GetInt32(1),
                                    reader.GetString(2),
                                    reader.GetString(3),
                                    TimeZoneInfo.ConvertTimeFromUtc(time, experimentTimeZoneInfo),
                                    reader.GetString(5));
                            notes.Add(noteInfo);
                        }
                    }
                }
            }

            return notes;
        }

        /// <summary>
        /// A path that starts with two backslashes, such as \\host\share\a.db, gets two more in
        /// front, giving \\\\host\share\a.db, before it becomes DataSource. Math.Min keeps the
        /// prefix check from throwing on paths shorter than two characters.
        /// </summary>
        private static string GetConnectionString(string path)
        {
            //the ConnectionStringBuilder doesn't like \\ path starts
            path = path.Substring(0, Math.Min(2, path.Length)) == @"\\" ? @"\\\\" + path : path;
            return new SQLiteConnectionStringBuilder { DataSource = path }.ToString();
        }

        /// <summary>
        /// Null and empty strings both become DBNull, so an empty string is stored as NULL. Byte
        /// arrays are typed as Binary. Any other value goes to the SQLiteParameter constructor,
        /// which infers its type.
        /// </summary>
        static SQLiteParameter CreateParam(string name, object obj)
        {
            if (obj == null)
                return new SQLiteParameter(name, DBNull.Value);
            if (obj is string && string.IsNullOrEmpty((string)obj))
                return new SQLiteParameter(name, DBNull.Value);
            if (obj is byte[])
                return new SQLiteParameter(name, DbType.Binary) { Value = obj };
            return new SQLiteParameter(name, obj);
        }
    }
}
