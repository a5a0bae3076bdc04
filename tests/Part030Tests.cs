using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Garrezo.Objects;
using Xunit;

namespace Garrezo.Tests
{
    /// <summary>
    /// 030: the marks and results calls the native program made through 8-byte handle slots,
    /// driven through 030's own Module1 functions as the native side called them.
    /// </summary>
    public class Part030Tests : IDisposable
    {
        // Module1 and the wrapper structs are internal to Part030 (every part has its own Module1).
        private static readonly Assembly Part030 = Assembly.Load("Part030");
        private static readonly Type Module1 = Part030.GetType("Module1", true);
        private readonly string _root = Path.Combine(Path.GetTempPath(), "Part030Tests_" + Guid.NewGuid().ToString("N"));

        public Part030Tests()
        {
            Directory.CreateDirectory(_root);
        }

        public void Dispose()
        {
            Experiment.CurrExperiment?.UnloadExperiment();
            Experiment.CurrExperiment = null;
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        /// <summary>Calls a Module1 function; Mono's reflection passes an IntPtr as the pointer it declares.</summary>
        private static object Call(string name, params object[] args)
        {
            return Module1.GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
                .Single(m => m.Name == name && m.GetParameters().Length == args.Length)
                .Invoke(null, args);
        }

        /// <summary>A native object whose first eight bytes are the handle slot.</summary>
        private static IntPtr Slot(string init)
        {
            IntPtr slot = Marshal.AllocHGlobal(8);
            Marshal.WriteInt64(slot, 0);
            Call(init, slot);
            return slot;
        }

        private static void Free(string free, IntPtr slot)
        {
            Call(free, slot);
            Assert.Equal(0L, Marshal.ReadInt64(slot));
            Marshal.FreeHGlobal(slot);
        }

        private Experiment CreateExperiment()
        {
            var experiment = new Experiment();
            Experiment.CurrExperiment = experiment;
            experiment.CreateExperiment(Path.Combine(_root, "Bridge"), false);
            var subject = new Subject { Name = "RatB", Species = "Rat" };
            subject.Channels.Add(new SubjectChannel { IsEnabled = true, Label = "BP", SignalFamily = KnownZalsavioSignalFamily.Pressure });
            experiment.Subjects.Add(subject);
            experiment.SaveExperiment(false);
            return experiment;
        }

        [Fact]
        public void MarksWrittenAndReadThroughTheHandleSlots()
        {
            var experiment = CreateExperiment();
            long subjectId = experiment.Subjects[0].SubjectId;
            long channelId = experiment.Subjects[0].Channels.Single().SubjectChannelId;
            var t0 = new DateTime(2024, 1, 2, 3, 0, 0);
            IntPtr dose = Marshal.StringToHGlobalAnsi("Dose");
            IntPtr text = Marshal.StringToHGlobalAnsi("Moved");
            IntPtr user = Marshal.StringToHGlobalAnsi("tech");
            IntPtr created = Marshal.StringToHGlobalAnsi("2024-01-02 03:00");
            try
            {
                // the buffered writer: an event and a bad-data mark, flushed through the bridge
                IntPtr writerSlot = Slot("InitBufferedWriterRoot");
                var writer = new BufferedMarksDatabaseWriter(experiment, null, null);
                Call("SetBufferedWriter", writerSlot, writer);
                Call("BufferedWriterConfigureChannel", writerSlot, channelId, 10000L, 3, 1, 7);
                Call("BufferedWriterAddEvent", writerSlot, subjectId, 2, dose, t0.Ticks);
                Call("BufferedWriterAddBadDataMark", writerSlot, channelId, t0.AddSeconds(10).Ticks, t0.AddSeconds(20).Ticks);
                Assert.Same(writer, Call("GetBufferedWriter", writerSlot));
                Call("BufferedWriterFlush", writerSlot);
                writer.Dispose();
                Free("FreeBufferedWriterRoot", writerSlot);

                // the marks database: a note written, everything read back through the iterators
                IntPtr marksSlot = Slot("InitMarksDatabaseRoot");
                var marks = new MarksDatabase(experiment, null);
                Call("SetMarksDatabase", marksSlot, marks);
                Call("MarksDatabaseInsertNote", marksSlot, channelId, t0.AddSeconds(5).Ticks, text, true, false, user, created);
                Assert.Equal(3, Call("MarksDatabaseGetChannelAlgorithmMarksVersion", marksSlot, channelId, 7));
                Assert.Equal(-1, Call("MarksDatabaseGetChannelAlgorithmMarksVersion", marksSlot, channelId, 8));

                IntPtr events = Slot("InitEventsEnumeratorRoot");
                Call("MarksDatabaseReadEvents", marksSlot, subjectId, DateTime.MinValue.Ticks, DateTime.MaxValue.Ticks, events);
                Assert.Equal(1, Call("EventsIteratorMoveNext", events));
                Assert.Equal(2, Call("EventsIteratorCurrentIndex", events));
                Assert.Equal(t0.Ticks, Call("EventsIteratorCurrentTicks", events));
                Assert.Equal(0, Call("EventsIteratorMoveNext", events));

                IntPtr badData = Slot("InitBadDataEnumeratorRoot");
                Call("MarksDatabaseReadBadDataMarks", marksSlot, channelId, t0.AddSeconds(15).Ticks, t0.AddSeconds(30).Ticks, badData);
                Assert.Equal(1, Call("BadDataIteratorMoveNext", badData));
                Assert.Equal(t0.AddSeconds(10).Ticks, Call("BadDataIteratorCurrentStartTicks", badData));
                Assert.Equal(t0.AddSeconds(20).Ticks, Call("BadDataIteratorCurrentEndTicks", badData));
                Assert.Equal(1, Call("MarksDatabaseIsAnyPartialBadMarks", marksSlot, channelId, t0.AddSeconds(15).Ticks, t0.AddSeconds(30).Ticks));

                IntPtr notes = Slot("InitNotesEnumeratorRoot");
                Call("MarksDatabaseGetNotes", marksSlot, channelId, DateTime.MinValue.Ticks, DateTime.MaxValue.Ticks, notes);
                Assert.Equal(1, Call("NotesIteratorMoveNext", notes));
                Assert.Equal(t0.AddSeconds(5).Ticks, Call("NotesIteratorCurrentTicks", notes));

                // deleted through the bridge, a new read on the same iterator slot finds nothing
                Call("MarksDatabaseDeleteEvents", marksSlot, subjectId, DateTime.MinValue.Ticks, DateTime.MaxValue.Ticks);
                Call("MarksDatabaseReadEvents", marksSlot, subjectId, DateTime.MinValue.Ticks, DateTime.MaxValue.Ticks, events);
                Assert.Equal(0, Call("EventsIteratorMoveNext", events));

                Free("FreeEventsEnumeratorRoot", events);
                Free("FreeBadDataEnumeratorRoot", badData);
                Free("FreeNotesEnumeratorRoot", notes);
                marks.Dispose();
                Free("FreeMarksDatabaseRoot", marksSlot);
            }
            finally
            {
                foreach (IntPtr p in new[] { dose, text, user, created })
                {
                    Marshal.FreeHGlobal(p);
                }
            }
        }

        [Fact]
        public void AveragedResultsWrittenThroughTheSlotStoreTheNoValueMarkAsNull()
        {
            var experiment = CreateExperiment();
            var subject = experiment.Subjects[0];
            var channel = subject.Channels.Single();
            var t0 = new DateTime(2024, 1, 2, 3, 0, 0);
            IntPtr slot = Slot("InitResultsDatabaseRoot");
            using (var results = new ResultsDatabase(experiment))
            {
                results.ConfigureChannel(channel, 0, "BP", "Bp");
                results.InsertParameter(channel, 0, "Systolic", "mmHg");
                Call("SetResultsDatabase", slot, results);
                Call("ResultsWriterBeginWriting", slot);
                Call("ResultsWriterInsertAveragedResult", slot, channel.SubjectChannelId, 0, t0.Ticks, t0.AddMinutes(1).Ticks, 120.5f);
                Call("ResultsWriterInsertAveragedResult", slot, channel.SubjectChannelId, 0, t0.AddMinutes(1).Ticks, t0.AddMinutes(2).Ticks, 9.9999e+15f);
                Call("ResultsWriterEndWriting", slot);

                var rows = results.ReadEnumerableAverageData(subject).OrderBy(r => r.StartTime).ToList();
                Assert.Equal(2, rows.Count);
                Assert.Equal(120.5, Convert.ToDouble(rows[0].Value), 3);
                Assert.True(rows[1].Value == null || rows[1].Value is DBNull);

                Call("ResultsWriterDeleteAveragedResults", slot, subject.SubjectId, t0.Ticks, t0.AddMinutes(1).Ticks);
                Assert.Equal(t0.AddMinutes(1), results.ReadEnumerableAverageData(subject).Single().StartTime);
            }
            Free("FreeResultsDatabaseRoot", slot);
        }
    }
}
