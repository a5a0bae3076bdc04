// Stand-in for the lost native main program (the host around 028's managed glue). Run under Mono, it
// does the host's part for the managed entry points that do not need WPF, and no more: it wires
// ExperimentGateway to 028's interop classes (ClrInit without the WPF application), creates or opens
// the experiment named on its command line, applies the hardware setup of the device kind named
// (Device=EApr: the EApr instrument stand-in started here on loopback; Device=TruSense or eDEM: a
// CLC or eDEM of the hub stand-in, started here as that kind unless NoHub is given, with one implant
// and its receiver), puts one subject on a channel of that device, samples it through the sampling
// manager with DravadexAcquire, writes
// what arrives to the waveform, marks and results files as the native side did, reads them back
// through 028's readers and prints what it read. With Review it opens the experiment without
// sampling and runs its advanced searches (Review.cs).
//
//   mono GarrezoHost.exe <experiment folder> [Device=EApr|TruSense|eDEM] [Seconds=5] [NoHub] [hub settings Name=value ...]
//   mono GarrezoHost.exe <experiment folder> Review
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Discovery;
using EVRALIX.Common.Zalsavio;
using EVRALIX.ZALSAVIO.EApr;
using EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef;
using EVRALIX.ZALSAVIO.TruSense.ProductDef;
using EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol;
using EVRALIX.ZalsavioEngine;
using Garrezo.Objects;
using Garrezo.WaveformFile;

namespace GarrezoHost
{
    public static class Program
    {
        /// <summary>The averaged result the host stores per second of each channel (parameter 0).</summary>
        private const int MeanParameter = 0;

        /// <summary>Type code and serial number of the EApr instrument stand-in.</summary>
        private const ushort EAprTypeCode = 0x8001;
        private const uint EAprSerial = 1001;

        /// <summary>Serial numbers of the implant and its receiver on the hub.</summary>
        private const uint ImplantSerial = 42;
        private const uint ReceiverSerial = 77;

        public static int Main(string[] args)
        {
            string folder = args.FirstOrDefault(a => !a.Contains("=") && a != "NoHub" && a != "Review");
            if (folder == null)
            {
                Console.Error.WriteLine("usage: GarrezoHost <experiment folder> [Device=EApr|TruSense|eDEM] [Seconds=5] [NoHub] [hub Name=value ...] | <experiment folder> Review");
                return 2;
            }
            string secondsArg = args.FirstOrDefault(a => a.StartsWith("Seconds=", StringComparison.OrdinalIgnoreCase));
            int seconds = secondsArg == null ? 5 : int.Parse(secondsArg.Substring(8));
            if (args.Contains("Review"))
            {
                return ExperimentReview.Run(Path.GetFullPath(folder));
            }
            string device = (args.FirstOrDefault(a => a.StartsWith("Device=", StringComparison.OrdinalIgnoreCase)) ?? "Device=EApr").Substring(7);

            // The hub is a TruSense CLC or an eDEM by its model (the first of the product's definition).
            uint model = device.Equals("eDEM", StringComparison.OrdinalIgnoreCase) ? EDemProductDefinitionResource.Resource.GetEDemModels().First()
                : ProductDefinitionResource.Resource.GetClcModels().First();
            MatrixHub.HubSettings hubSettings = MatrixHub.HubSettings.Load(new[] { "Model=" + model }.Concat(args).ToArray());
            MatrixHub.Hub hub = null;
            if (!args.Contains("NoHub"))
            {
                hub = new MatrixHub.Hub(hubSettings);
                hub.Start();
            }
            // The instrument listens where the settings (EApr.BroadcastAddress, EApr.BroadcastPort,
            // EApr.ProbePort) point the plug-in's search and probe.
            var eapr = device.Equals("EApr", StringComparison.OrdinalIgnoreCase)
                ? new EAprDevice.EAprDeviceStandIn(DiscoveryConfig.BroadcastAddress, DiscoveryConfig.BroadcastPort, DiscoveryConfig.ProbePort, EAprTypeCode, EAprSerial) : null;
            try
            {
                // ClrInit's part without the WPF application object.
                ExperimentGateway.Initialize(new WINAP.ExperimentNativeInterop(), new WINAP.WPFStateInterop(), new DerivedParameterFactory());
                Experiment experiment = OpenExperiment(Path.GetFullPath(folder));
                Module1.ConfigClrHardwareObjects(experiment);
                Guid zalsavioId;
                if (eapr != null)
                {
                    zalsavioId = ConfigureEApr(new AmbientDevice(EAprTypeCode, EAprSerial, DiscoveryConfig.BroadcastAddress));
                }
                else if (device.Equals("TruSense", StringComparison.OrdinalIgnoreCase))
                {
                    zalsavioId = ConfigureTruSense(hubSettings.Serial, model);
                }
                else if (device.Equals("eDEM", StringComparison.OrdinalIgnoreCase))
                {
                    zalsavioId = ConfigureEdem(hubSettings.Serial, model);
                }
                else
                {
                    Console.Error.WriteLine("Unknown device kind {0}: EApr, TruSense or eDEM.", device);
                    return 2;
                }
                Subject subject = ConfigureSubject(experiment, zalsavioId);
                if (subject == null)
                {
                    Console.Error.WriteLine("No device channel found to sample.");
                    return 1;
                }
                Sample(experiment, subject, seconds);
                return ReadBack(experiment, subject);
            }
            finally
            {
                Module1.DestroySamplingManagerInstance();
                Module1.UnloadExperiment();
                if (hub != null)
                {
                    hub.Dispose();
                }
                eapr?.Dispose();
            }
        }

        private static Experiment OpenExperiment(string folder)
        {
            Experiment experiment = new Experiment();
            Experiment.CurrExperiment = experiment;
            string file = Path.Combine(folder, Path.GetFileName(folder) + ".DravadexExp");
            if (File.Exists(file))
            {
                if (!experiment.LoadExperiment(file, false, false, () => true))
                {
                    throw new InvalidOperationException("Experiment could not be opened: " + file);
                }
                Console.WriteLine("Opened experiment {0}", experiment.ExperimentFilePath);
            }
            else
            {
                experiment.CreateExperiment(folder, false);
                // A new experiment takes the zone its waveform files are written in (Sample), saved with it.
                experiment.GlobalSettings.ExperimentTimeZoneID = TimeZoneInfo.Local.Id;
                Module1.SaveExperiment();
                Console.WriteLine("Created experiment {0}", experiment.ExperimentFilePath);
            }
            return experiment;
        }

        /// <summary>
        /// The hardware setup the EApr configuration window saves, without the window: the
        /// instrument on the system, applied to the plug-in as its configuration.
        /// </summary>
        private static Guid ConfigureEApr(AmbientDevice device)
        {
            var sources = new SourcesManager();
            sources.AddSource(device);
            Configure(DiscoveryConfig.ServiceId, "EApr", configuration => new XmlSerializer(typeof(SourcesManager)).Serialize(configuration, sources));
            Console.WriteLine("EApr instrument {0} configured", device.SerialNumber);
            return DiscoveryConfig.ServiceId;
        }

        /// <summary>
        /// The hardware setup the TruSense configuration window saves: the hub's CLC with a TRX on its
        /// first jack and one implant of the definition's template (16-bit samples).
        /// </summary>
        private static Guid ConfigureTruSense(uint clcSerial, uint clcModel)
        {
            var definition = ProductDefinitionResource.Resource;
            var implant = (EVRALIX.ZALSAVIO.TruSense.ProductDef.ConfigImplant)definition.FindImplantTemplate(0).Clone();
            implant.Model = definition.GetImplantModels().First();
            implant.Serial = ImplantSerial;
            implant.Name = "Implant " + ImplantSerial;
            implant.OutputDataFormat = OutputDataFormats.Enum_16bit;
            foreach (ConfigSoftChannel soft in implant.SoftChannels)
            {
                soft.Description = soft.SoftChannelSource.ToString();
            }
            var clc = new ConfigClc { Model = clcModel, Serial = clcSerial, Name = "CLC " + clcSerial, Frequency = definition.Frequencies.First() };
            clc.Trxs.Add(new ConfigTrx { Model = definition.GetTrxModels().First(), Serial = ReceiverSerial, JackNumber = 1 });
            clc.Implants.Add(implant);
            var bag = new ConfigBag();
            bag.Clcs.Add(clc);
            Configure(TruSenseConstants.ZalsavioId, "TruSense", bag.Save);
            Console.WriteLine("TruSense CLC {0} configured with implant {1}", clcSerial, ImplantSerial);
            return TruSenseConstants.ZalsavioId;
        }

        /// <summary>
        /// The hardware setup the eDEM configuration window saves: the hub's eDEM with one implant of
        /// the definition (its default channels and calibrations) and its receiver.
        /// </summary>
        private static Guid ConfigureEdem(uint edemSerial, uint edemModel)
        {
            var definition = EDemProductDefinitionResource.Resource;
            var implant = new EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef.ConfigImplant { Name = "Implant " + ImplantSerial, Model = definition.GetImplantModels().First(), Serial = ImplantSerial };
            implant.ReInitChannels();
            foreach (var channel in implant.Channels)
            {
                EDemProductDefinition.InitializeChannelCalibrationsToDefault(channel);
            }
            implant.Rxs.Add(new ConfigRx { Model = definition.GetReceiverModels().First(), Serial = ReceiverSerial });
            var edem = new ConfigEdem { Name = "eDEM " + edemSerial, Model = edemModel, Serial = edemSerial };
            edem.Implants.Add(implant);
            var bag = new EdemConfigBag();
            bag.Edems.Add(edem);
            Configure(EdemConstants.ZalsavioId, "eDEM", bag.Save);
            Console.WriteLine("eDEM {0} configured with implant {1}", edemSerial, ImplantSerial);
            return EdemConstants.ZalsavioId;
        }

        /// <summary>Applies the configuration written by <paramref name="write"/> to the plug-in.</summary>
        private static void Configure(Guid zalsavioId, string name, Action<Stream> write)
        {
            ZalsavioUnit unit = ZalsavioUnitRegistry.Instance.FindById(zalsavioId);
            if (unit == null)
            {
                Console.WriteLine("The {0} plug-in is not loaded.", name);
                return;
            }
            using (var configuration = new MemoryStream())
            {
                write(configuration);
                if (!unit.SetConfiguration(configuration, true))
                {
                    Console.WriteLine("{0} configuration refused: {1}", name, string.Join("; ", unit.ConfigurationErrors.Select(e => e.ToString())));
                }
            }
            ClrGlobal.g_SamplingManager.Refresh();
        }

        /// <summary>
        /// The subject setup of the host: the experiment's first subject, or a new one on the first
        /// channel of the first configured data source the device's plug-in offers.
        /// </summary>
        private static Subject ConfigureSubject(Experiment experiment, Guid zalsavioId)
        {
            Subject subject = experiment.Subjects.FirstOrDefault(s => s.Channels.Any(c => c.HardwareChannelIdentifier != null));
            if (subject != null)
            {
                return subject;
            }
            var manager = ClrGlobal.g_SamplingManager;
            foreach (var fahi in manager.EnumerateAvailableFahis().Where(f => f.ZalsavioId == zalsavioId))
            {
                foreach (ZalsavioDataSource source in manager.EnumerateConfiguredDataSources(fahi.ZalsavioId))
                {
                    ZalsavioChannel channel = source.Channels.FirstOrDefault(c => c.Enabled);
                    if (channel == null)
                    {
                        continue;
                    }
                    subject = new Subject { Name = "Subject1", Species = "Rat", SamplingId = SamplingTypeID.Continuous };
                    subject.Channels.Add(new SubjectChannel
                    {
                        IsEnabled = true,
                        Label = channel.Label,
                        HardwareChannelIdentifier = new HardwareChannelIdInfo(fahi.ZalsavioId, source.Id, channel.ChannelNumber)
                    });
                    experiment.Subjects.Add(subject);
                    Module1.SaveExperiment();
                    Module1.ConfigClrHardwareObjects(experiment);
                    Console.WriteLine("Subject {0} on {1} source {2} channel {3}", subject.SubjectId, fahi.ZalsavioId, source.Label, channel.ChannelNumber);
                    return subject;
                }
            }
            return null;
        }

        /// <summary>
        /// Samples the subject until the given seconds of data have arrived; each packet goes to the
        /// waveform files, a start and a stop event and each run of missing samples to the marks,
        /// and each second's mean to the results.
        /// </summary>
        private static void Sample(Experiment experiment, Subject subject, int seconds)
        {
            var manager = ClrGlobal.g_SamplingManager;
            var channels = subject.Channels.Where(c => c.IsEnabled).ToList();
            // The channels are configured in the results files (030's results root), then the means
            // go through the buffered results database, whose shards find them there.
            using (ResultsDatabase configured = Module1.InitResultsDatabase())
            {
                foreach (SubjectChannel channel in channels)
                {
                    configured.ConfigureChannel(channel, 0, channel.Label, "Mean");
                    configured.InsertParameter(channel, MeanParameter, "Mean", string.Empty);
                }
            }
            Module1.InitBufferedResultsDatabase();
            BufferedResultsDatabase results = ClrGlobal.g_BufferedResultsDB;
            var marks = new BufferedMarksDatabaseWriter(experiment, null, null);
            var waveform = new WaveformDatasetWriter();
            waveform.OpenDataset(experiment.ExperimentFolder, experiment.ExperimentName, TimeZoneInfo.Local.Id);
            waveform.CreateSubject(subject.SubjectId, subject.Name);
            var secondValues = new Dictionary<long, List<float>>();
            var secondStart = new Dictionary<long, DateTime>();
            var sampleSpans = new Dictionary<long, TimeSpan>();
            foreach (SubjectChannel channel in channels)
            {
                // the rate and range of the device channel the subject channel is on
                ZalsavioChannel source = SourceChannel(channel);
                sampleSpans[channel.SubjectChannelId] = TimeSpan.FromTicks(source.TicksPerSample);
                waveform.CreateChannel(subject.SubjectId, channel.SubjectChannelId);
                waveform.SetChannelTicksPerSample(subject.SubjectId, channel.SubjectChannelId, sampleSpans[channel.SubjectChannelId]);
                waveform.SetChannelScalingInfo(subject.SubjectId, channel.SubjectChannelId, source.LowerLimit, source.UpperLimit);
                // configured in the marks database as 030's BufferedWriterConfigureChannel does (no marking algorithm)
                marks.ConfigureChannel(channel.SubjectChannelId, source.TicksPerSample, 0, 0, channel.AlgorithmInfo.AlgorithmId);
                secondValues[channel.SubjectChannelId] = new List<float>();
            }

            Console.WriteLine("Sampling from {0:O}", DateTime.UtcNow);
            if (!manager.StartSubjects(new List<long> { subject.SubjectId }))
            {
                throw new InvalidOperationException("Sampling did not start.");
            }
            // seconds of data counted from the first packet that carries samples (a hub's device
            // is found and configured after sampling has started)
            DateTime? first = null, last = null, firstData = null;
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds + 30);
            while (DateTime.UtcNow < deadline && (firstData == null || (last.Value - firstData.Value).TotalSeconds < seconds))
            {
                ExperimentPacket packet = manager.GetData();
                if (packet == null)
                {
                    Thread.Sleep(100);
                    continue;
                }
                if (first == null)
                {
                    first = packet.TimeStamp;
                    marks.AddEvent(subject.SubjectId, 1, "Sampling started", packet.TimeStamp);
                }
                last = packet.TimeStamp;
                waveform.SetCurrentTime(packet.TimeStamp);
                foreach (ExperimentChannelPacket data in packet.ExperimentSubjectPackets.Where(s => s.SubjectId == subject.SubjectId).SelectMany(s => s.ExperimentChannelPackets))
                {
                    if (!secondValues.ContainsKey(data.SubjectChannelId) || data.ChannelData == null || data.ChannelData.Length == 0)
                    {
                        continue;
                    }
                    waveform.PutFloats(subject.SubjectId, data.SubjectChannelId, data.ChannelData);
                    MarkMissingSamples(marks, data, packet.TimeStamp, sampleSpans[data.SubjectChannelId]);
                    AddToSecond(results, data, packet.TimeStamp, secondValues, secondStart);
                    if (firstData == null && data.ChannelData.Any(v => !float.IsNaN(v)))
                    {
                        firstData = packet.TimeStamp;
                    }
                }
            }
            manager.StopSubjects(new List<long> { subject.SubjectId });
            if (last != null)
            {
                marks.AddEvent(subject.SubjectId, 2, "Sampling stopped", last.Value);
            }
            foreach (long channelId in secondValues.Keys)
            {
                StoreMean(results, channelId, secondValues, secondStart);
            }
            Module1.DisposeBufferedResultsDatabase();
            waveform.CloseDataset();
            waveform.Dispose();
            marks.Dispose();
            Module1.SaveExperiment();
        }

        /// <summary>The engine's channel that a subject channel is on.</summary>
        private static ZalsavioChannel SourceChannel(SubjectChannel channel)
        {
            HardwareChannelIdInfo id = channel.HardwareChannelIdentifier;
            return ClrGlobal.g_SamplingManager.EnumerateConfiguredDataSources(id.ZalsavioId)
                .Where(s => s.Id == id.SourceId)
                .SelectMany(s => s.Channels)
                .First(c => c.ChannelNumber == id.ZalsavioChannelIndex);
        }

        private static void MarkMissingSamples(BufferedMarksDatabaseWriter marks, ExperimentChannelPacket data, DateTime time, TimeSpan span)
        {
            int start = -1;
            for (int i = 0; i <= data.ChannelData.Length; i++)
            {
                bool missing = i < data.ChannelData.Length && float.IsNaN(data.ChannelData[i]);
                if (missing && start < 0)
                {
                    start = i;
                }
                else if (!missing && start >= 0)
                {
                    marks.AddBadDataMark(data.SubjectChannelId, time.AddTicks(span.Ticks * start), time.AddTicks(span.Ticks * i));
                    start = -1;
                }
            }
        }

        private static void AddToSecond(BufferedResultsDatabase results, ExperimentChannelPacket data, DateTime time, Dictionary<long, List<float>> values, Dictionary<long, DateTime> starts)
        {
            DateTime second = new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond, time.Kind);
            DateTime current;
            if (starts.TryGetValue(data.SubjectChannelId, out current) && current != second)
            {
                StoreMean(results, data.SubjectChannelId, values, starts);
            }
            starts[data.SubjectChannelId] = second;
            values[data.SubjectChannelId].AddRange(data.ChannelData.Where(v => !float.IsNaN(v)));
        }

        private static void StoreMean(BufferedResultsDatabase results, long channelId, Dictionary<long, List<float>> values, Dictionary<long, DateTime> starts)
        {
            DateTime start;
            if (!starts.TryGetValue(channelId, out start))
            {
                return;
            }
            List<float> second = values[channelId];
            float? mean = second.Count == 0 ? (float?)null : second.Average();
            results.InsertAveragedResult(channelId, MeanParameter, start, start.AddSeconds(1), mean);
            second.Clear();
            starts.Remove(channelId);
        }

        /// <summary>Reads the three kinds of files back through 028's readers and prints them.</summary>
        private static int ReadBack(Experiment experiment, Subject subject)
        {
            Console.WriteLine("Waveform files: {0}", string.Join(", ", Directory.GetFiles(experiment.ExperimentFolder, "*.DravadexWav").Select(Path.GetFileName)));
            ClrGlobal.ACQ_FileReader = new WaveformDatasetReader();
            ClrGlobal.ACQ_FileReader.OpenDataset(experiment.ExperimentFolder);
            ClrGlobal.ACQ_FileReader.ScanForAvailableData();
            int total = 0;
            foreach (SubjectChannel channel in subject.Channels)
            {
                foreach (TimeSegment segment in ClrGlobal.ACQ_FileReader.GetChannelTimeSegments(channel.SubjectChannelId))
                {
                    float[] buffer = new float[100000];
                    int count = ClrGlobal.ACQ_FileReader.GetSamples(channel.SubjectChannelId, segment.Start, buffer, buffer.Length);
                    total += count;
                    Console.WriteLine("Channel {0} '{1}': {2:O} to {3:O}, {4} samples, first {5}", channel.SubjectChannelId, channel.Label,
                        segment.Start, segment.End, count, count > 0 ? buffer[0].ToString() : "-");
                }
            }
            Module1.DestroyACQReader();

            using (var marks = new MarksDatabase(experiment, null))
            {
                foreach (MarksEvent ev in marks.ReadEvents(subject.SubjectId, DateTime.MinValue, DateTime.MaxValue))
                {
                    Console.WriteLine("Event {0} '{1}' at {2:O}", ev.Index, ev.Name, ev.Time);
                }
                foreach (MarksBdm bdm in marks.ReadBadDataMarks(DateTime.MinValue, DateTime.MaxValue))
                {
                    Console.WriteLine("Bad data on channel {0}: {1:O} to {2:O}", bdm.SubjectChannelId, bdm.StartTime, bdm.EndTime);
                }
            }
            using (ResultsDatabase results = Module1.InitResultsDatabase())
            {
                foreach (AverageData average in results.ReadEnumerableAverageData(subject))
                {
                    Console.WriteLine("Result channel {0} {1:O}: {2}", average.SubjectChannelID, average.StartTime, average.Value);
                }
            }
            Console.WriteLine("Samples read back: {0}", total);
            return total > 0 ? 0 : 1;
        }
    }
}
