using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Garrezo.Objects;
using Xunit;
using Family = EVRALIX.Common.Zalsavio.SignalFamily;

namespace Garrezo.Tests
{
    /// <summary>028: the managed glue of the main program as the native side called it.</summary>
    public class MsclrTests
    {
        // Module1 and the interop classes are internal to msclr (every part has its own Module1).
        private static readonly Assembly Msclr = Assembly.Load("msclr");
        private static readonly Type Module1 = Msclr.GetType("Module1", true);

        private static object Call(string name, params object[] args)
        {
            return Module1.GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
                .Single(m => m.Name == name && m.GetParameters().Length == args.Length)
                .Invoke(null, args);
        }

        private static unsafe IntPtr AsIntPtr(object pointer)
        {
            return pointer is Pointer ? new IntPtr(Pointer.Unbox(pointer)) : (IntPtr)pointer;
        }

        [Fact]
        public unsafe void DravadexAcquireTakesTheNativeAcquireObjectIntoAcquireAndBackToIdle()
        {
            var acquire = (IDravadexAcquire)Msclr.GetType("DravadexAcquire", true)
                .GetProperty("Instance", BindingFlags.Static | BindingFlags.Public).GetValue(null);
            IntPtr native = AsIntPtr(Call("GetAcquireInstance"));
            Assert.NotEqual(IntPtr.Zero, native);
            // the one native object is made once and handed to every call
            Assert.Equal(native, AsIntPtr(Call("GetAcquireInstance")));

            Assert.True(acquire.TransitionToAcquire());
            Assert.Equal(1, Call("epq", native));
            acquire.UpdateGroupData(new List<long> { 1, 2 }, true);
            acquire.TransitionToIdle();
            Assert.Equal(0, Call("epq", native));
        }

        [Fact]
        public void SignalTypesMapToAlgorithmCodesAndBack()
        {
            SignalTypeInfo pressure = SignalTypeInfo.GetSignalTypeInfo(KnownZalsavioSignalType.Pressure);
            Assert.Equal((ushort)AlgorithmType.Bp, Call("GetAlgoCodeFromSigType", pressure.SignalTypeId));
            Assert.Equal(pressure.SignalTypeId, ((SignalTypeInfo)Call("GetSigTypeFromAlgoCode", (int)AlgorithmType.Bp)).SignalTypeId);

            // an unknown signal type gives code 12, and 12 or an unknown code gives the EMG type
            Guid emg = SignalTypeInfo.GetSignalTypeInfo(KnownZalsavioSignalType.EMG).SignalTypeId;
            Assert.Equal((ushort)12, Call("GetAlgoCodeFromSigType", Guid.NewGuid()));
            Assert.Equal(emg, ((SignalTypeInfo)Call("GetSigTypeFromAlgoCode", 12)).SignalTypeId);
            Assert.Equal(emg, ((SignalTypeInfo)Call("GetSigTypeFromAlgoCode", 99)).SignalTypeId);
        }

        [Fact]
        public void EngineFamiliesAndSourceTypesMapToTheExperimentsNames()
        {
            Assert.Equal(KnownZalsavioSignalFamily.EKG, Call("MapZalsavioSignalFamily", Family.EKG));
            Assert.Equal(KnownZalsavioSignalFamily.BloodPress, Call("MapZalsavioSignalFamily", Family.BloodPress));
            Assert.Equal(KnownZalsavioSignalFamily.EventCount, Call("MapZalsavioSignalFamily", Family.EventCount));
            Assert.Equal(KnownZalsavioSignalFamily.None, Call("MapZalsavioSignalFamily", Family.Temperature));

            Assert.Equal(ZalsavioDeviceType.ConditionedHardwareInput,
                Call("MapZalsavioDataSourceType", EVRALIX.Common.Zalsavio.ZalsavioDataSourceType.ConditionedHardwareInput));
            Assert.Equal(ZalsavioDeviceType.Unknown,
                Call("MapZalsavioDataSourceType", Enum.GetValues(typeof(EVRALIX.Common.Zalsavio.ZalsavioDataSourceType))
                    .Cast<EVRALIX.Common.Zalsavio.ZalsavioDataSourceType>()
                    .First(t => t != EVRALIX.Common.Zalsavio.ZalsavioDataSourceType.ConditionedHardwareInput)));
        }

        [Fact]
        public void AnalysisModuleIsRefusedWithoutALicence()
        {
            IntPtr name = Marshal.StringToHGlobalAnsi("Bp");
            IntPtr version = Marshal.StringToHGlobalAnsi("1.0");
            IntPtr date = Marshal.StringToHGlobalAnsi("2024-01-01");
            try
            {
                Assert.Equal(0, Call("IsAnalysisModuleAllowed", name, version, date));
            }
            finally
            {
                Marshal.FreeHGlobal(name);
                Marshal.FreeHGlobal(version);
                Marshal.FreeHGlobal(date);
            }
        }

        [Fact]
        public void LogViewerListsTheEntriesOfTheExperimentLogTheGlueOpened()
        {
            string dir = Path.Combine(Path.GetTempPath(), "MsclrTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            IntPtr path = Marshal.StringToHGlobalAnsi(Path.Combine(dir, "Experiment.log"));
            IntPtr origin = Marshal.StringToHGlobalAnsi("Host");
            IntPtr description = Marshal.StringToHGlobalAnsi("Experiment opened");
            IntPtr log = AsIntPtr(Call("GetExperimentLogHandle"));
            try
            {
                Call("OpenExperimentLog", log, path);
                Call("WriteExperimentLogEntry", log, origin, description);

                Assert.True(Garrezo.UI.LogViewer.LogViewerViewModel.CanCreateLogViewerViewModel);
                var entry = Assert.Single(new Garrezo.UI.LogViewer.LogViewerViewModel(null).Entries);
                Assert.Equal(new[] { "Host", "Experiment opened" }, new[] { entry.Origin, entry.Description });

                // closed with its handle, the log is no longer the current one
                Call("CloseExperimentLogHandle", log);
                Assert.False(Garrezo.UI.LogViewer.LogViewerViewModel.CanCreateLogViewerViewModel);
            }
            finally
            {
                Call("CloseExperimentLogHandle", log);
                foreach (IntPtr text in new[] { path, origin, description })
                {
                    Marshal.FreeHGlobal(text);
                }
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ReviewFileReaderReadsSectionsEventsAndChannelMarks()
        {
            string dir = Path.Combine(Path.GetTempPath(), "MsclrTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var zero = new DateTime(2024, 1, 2, 0, 0, 0);
                string raw = Path.Combine(dir, "run.raw");
                File.WriteAllText(raw, "[Raw]\nElapsedZero=" + zero.Ticks + "\nSampleSpan0=10000\n");

                // text sections up to the first NUL, then channel 0's marks block at byte 512:
                // 2 marks per cycle, 2 cycles, sample numbers counted from the elapsed zero
                const int marksPos = 512;
                string text = "[Review]\nRawFile=" + raw + "\nMarkSections=First,Second\n" +
                    "[First]\nTimestamp=2024-01-02 10:00:00\nChannels=0\nChannel0=1,3," + marksPos + ",0,0,0\n" +
                    "Event0=7,2," + zero.AddSeconds(5).Ticks + ",Dose, 1 mg\n" +
                    "Bdm0=11," + zero.AddSeconds(1).Ticks + "," + zero.AddSeconds(2).Ticks + "\n" +
                    "Note0=11," + zero.AddSeconds(3).Ticks + ",Moved\n" +
                    "[Second]\nTimestamp=2024-01-03 09:00:00\n";
                string review = Path.Combine(dir, "run.rvw");
                using (var writer = new BinaryWriter(File.Create(review)))
                {
                    writer.Write(Encoding.UTF8.GetBytes(text));
                    writer.Write(new byte[marksPos - writer.BaseStream.Position]);
                    foreach (int value in new[] { 2, 2, 10, 20, 30, 40 })
                    {
                        writer.Write(value);
                    }
                }

                var reader = (IReviewFileReader)Activator.CreateInstance(Msclr.GetType("CReviewFileImpl", true));
                try
                {
                    reader.OpenFile(review);
                    Assert.Equal(new[] { "First", "Second" }, reader.GetMarkSections());
                    Assert.Equal(raw, reader.ExtractRawFilePath());
                    var ev = Assert.Single(reader.ReadEvents("First"));
                    Assert.Equal(new object[] { 7L, 2, "Dose, 1 mg", zero.AddSeconds(5) }, new object[] { ev.SubjectId, ev.Index, ev.Name, ev.Time });
                    Assert.Equal(zero.AddSeconds(2), Assert.Single(reader.ReadBadDataMarks("First")).EndTime);
                    Assert.Equal("Moved", Assert.Single(reader.ReadNotes("First")).Text);
                    Assert.Equal("Second", reader.GetLatestMarkSection());

                    Assert.Equal(new[] { 0 }, reader.GetChannelsInMarksSection("First"));
                    Assert.Equal(1, reader.GetChannelAlgoCode("First", 0));
                    Assert.Equal(3, reader.GetChannelAlgoVersion("First", 0));
                    Assert.True(reader.DoesChannelExistInRaw(0));
                    Assert.False(reader.DoesChannelExistInRaw(1));
                    // marks become sample numbers of the raw file: elapsed zero / ticks per sample added
                    long offset = zero.Ticks / 10000;
                    Assert.Equal(new[] { new[] { offset + 10, offset + 20 }, new[] { offset + 30, offset + 40 } },
                        reader.ReadMarks("First", 0).ToArray());
                }
                finally
                {
                    ((IDisposable)reader).Dispose();
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
