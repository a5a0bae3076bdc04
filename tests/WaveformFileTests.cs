using System;
using System.IO;
using System.Linq;
using Garrezo.WaveformFile;
using Xunit;

namespace Garrezo.Tests
{
    public class WaveformFileTests : IDisposable
    {
        static readonly DateTime T0 = new DateTime(2024, 3, 1, 8, 0, 0, DateTimeKind.Utc);
        static readonly TimeSpan OneMs = TimeSpan.FromMilliseconds(1);
        readonly string _dir = Path.Combine(Path.GetTempPath(), "wft_" + Guid.NewGuid().ToString("N"));

        public WaveformFileTests() { Directory.CreateDirectory(_dir); }

        public void Dispose() { Directory.Delete(_dir, true); }

        static float[] Ramp(int count, float offset = 0f)
        {
            return Enumerable.Range(0, count).Select(i => offset + (i % 100) - 50f).ToArray();
        }

        static void Near(float expected, float actual)
        {
            Assert.InRange(actual, expected - 0.051f, expected + 0.051f);   // one AD step is 0.05
        }

        static void Channel(WaveformFileWriter w, long id)
        {
            w.CreateChannel(id);
            w.SetChannelTicksPerSample(id, OneMs);
            w.SetChannelAdRange(id, -2000, 2000);
            w.SetChannelScalingInfo(id, -100f, 100f);
        }

        [Fact]
        public void WriterFileReadsBackSamplesSegmentsScalingAndSubject()
        {
            var path = Path.Combine(_dir, "one.DravadexWav");
            var first = Ramp(10000);      // more than one 8192-sample block
            first[5] = float.NaN;          // the missing-sample marker
            using (var w = new WaveformFileWriter("UTC"))
            {
                w.CreateWaveformFile(path, 7, "Ratte Ä");
                Channel(w, 3);
                w.CurrentTime = T0;
                w.PutFloats(3, first);
                w.CurrentTime = T0.AddHours(1);  // a gap: a second segment
                w.PutFloats(3, Ramp(500, 1f));
                w.CloseFile();
            }

            using (var r = new WaveformFileReader())
            {
                Assert.True(r.OpenWaveformFile(path));
                Assert.Equal(7, r.SubjectId);
                Assert.Equal("Ratte Ä", r.SubjectName);
                Assert.Equal("UTC", r.TimeZoneID);
                r.CalculateAvailableSegments();
                var segments = r.GetChannelTimeSegments(3).ToList();
                Assert.Equal(2, segments.Count);
                Assert.Equal(T0, segments[0].Start);
                Assert.Equal(T0.AddSeconds(10), segments[0].End);
                Assert.Equal(T0.AddHours(1), segments[1].Start);
                Assert.Equal(T0.AddHours(1).AddMilliseconds(500), segments[1].End);
                Assert.Equal(Tuple.Create(-100f, 100f), r.GetChannelScalingInfo(3, T0));
                Assert.Equal(OneMs, r.GetTicksPerSample(3, T0));

                var buffer = new float[10000];
                Assert.Equal(10000, r.GetSamples(3, T0, buffer, 10000));
                Assert.True(float.IsNaN(buffer[5]));
                for (int i = 0; i < first.Length; i++)
                    if (i != 5) Near(first[i], buffer[i]);
                // a read past the end of a segment returns only what is there
                Assert.Equal(100, r.GetSamples(3, T0.AddHours(1).AddMilliseconds(400), buffer, 1000));
                Near(Ramp(500, 1f)[400], buffer[0]);
            }
        }

        [Fact]
        public void DatasetWriterRollsOverPerSubjectAndDatasetReaderJoinsTheFiles()
        {
            using (var dw = new WaveformDatasetWriter())
            {
                dw.OpenDataset(_dir, "Exp", "UTC");
                dw.FileTimeLimit = TimeSpan.FromHours(1);
                dw.CreateSubject(1, "A");
                dw.CreateSubject(2, "B");
                foreach (var s in new long[] { 1, 2 })
                {
                    dw.CreateChannel(s, s * 10);
                    dw.SetChannelTicksPerSample(s, s * 10, OneMs);
                    dw.SetChannelScalingInfo(s, s * 10, -100f, 100f);
                }
                dw.SetCurrentTime(T0);
                dw.PutFloats(1, 10, Ramp(2000));
                dw.PutFloats(2, 20, Ramp(1000, 2f));
                dw.SetCurrentTime(T0.AddMinutes(30));
                dw.PutFloats(1, 10, Ramp(1000, 3f));
                dw.SetCurrentTime(T0.AddMinutes(90));   // past the hour: a new file per subject
                dw.PutFloats(1, 10, Ramp(1000, 4f));
                dw.PutFloats(2, 20, Ramp(1000, 5f));
                dw.CloseDataset();
            }

            var files = Directory.GetFiles(_dir, "*.DravadexWav").Select(Path.GetFileName).OrderBy(n => n).ToList();
            Assert.Equal(4, files.Count);
            Assert.Contains("Exp_A_2024_03_01_08_.DravadexWav", files);
            Assert.Contains("Exp_A_2024_03_01_09_.DravadexWav", files);

            using (var dr = new WaveformDatasetReader())
            {
                dr.OpenDataset(_dir);
                dr.ScanForAvailableData();
                Assert.Equal(new long[] { 1, 2 }, dr.GetSubjectIds());
                Assert.Equal("B", dr.GetSubjectIdToNameDictionary()[2]);
                Assert.Equal(new long[] { 10 }, dr.GetChannelIds(1));
                Assert.Equal(2, dr.GetFilePathToSubjectIdDictionary().Count(p => p.Value == 1));
                Assert.Equal(T0, dr.TimeZero);

                var segments = dr.GetChannelTimeSegments(10).ToList();
                Assert.Equal(3, segments.Count);
                Assert.Equal(T0.AddMinutes(90).AddSeconds(1), segments[2].End);

                var buffer = new float[1000];
                Assert.Equal(1000, dr.GetSamples(20, T0.AddMinutes(90), buffer, 1000));
                Near(Ramp(1000, 5f)[999], buffer[999]);
                Assert.Equal(Tuple.Create(-100f, 100f), dr.GetChannelScalingInfo(10, T0.AddMinutes(90)));
            }
        }

        [Fact]
        public void FixerRepairsAFileLeftOpenSoItsDataReadsBack()
        {
            var live = Path.Combine(_dir, "live.bin");
            var crashDir = Path.Combine(_dir, "crash");
            Directory.CreateDirectory(crashDir);
            var broken = Path.Combine(crashDir, "broken.DravadexWav");
            using (var w = new WaveformFileWriter("UTC"))
            {
                w.CreateWaveformFile(live, 4, "C");
                Channel(w, 1);
                w.CurrentTime = T0;
                w.PutFloats(1, Ramp(3000));
                w.Flush();                       // indexed part
                w.PutFloats(1, Ramp(3000, 1f));
                w.PartialAcqFlush();             // data blocks with no index, as at a crash
                File.Copy(live, broken);         // the file as a crash leaves it on disk
                w.CloseFile();
            }

            using (var fixer = new WaveformFileFixer("UTC"))
            {
                fixer.OpenWaveformFiles(crashDir);
                Assert.True(fixer.IsAnyBroken());
                Assert.Equal("broken.DravadexWav", fixer.GetBrokenFileNames());
                Assert.True(fixer.Fix());
            }
            // the copy of the broken file is kept beside it, not as a data file
            Assert.Equal(new[] { "broken.DravadexWav", "broken_fixed.DravadexWav.bak" }, Directory.GetFiles(crashDir).Select(Path.GetFileName).OrderBy(n => n));

            using (var again = new WaveformFileFixer("UTC"))
            {
                again.OpenWaveformFiles(crashDir);
                Assert.False(again.IsAnyBroken());   // the repaired file is marked completed
            }
            using (var dr = new WaveformDatasetReader())
            {
                dr.OpenDataset(crashDir);
                dr.ScanForAvailableData();
                Assert.Equal(Tuple.Create(T0, T0.AddSeconds(6)), dr.GetChannelTimeSegments(1).Select(s => Tuple.Create(s.Start, s.End)).Single());
            }
            using (var r = new WaveformFileReader())
            {
                Assert.True(r.OpenWaveformFile(broken));
                r.CalculateAvailableSegments();
                Assert.Equal(T0.AddSeconds(6), r.LatestFileTime);
                var segment = r.GetChannelTimeSegments(1).Single();
                Assert.Equal(T0, segment.Start);
                Assert.Equal(T0.AddSeconds(6), segment.End);
                var buffer = new float[6000];
                Assert.Equal(6000, r.GetSamples(1, T0, buffer, 6000));
                Near(Ramp(3000, 1f)[2999], buffer[5999]);
            }
        }

        [Fact]
        public void WriterRefusesChannelsNotCreatedOrCreatedTwice()
        {
            using (var w = new WaveformFileWriter("UTC"))
            {
                w.CreateWaveformFile(Path.Combine(_dir, "x.DravadexWav"));
                w.CreateChannel(1);
                Assert.Throws<Exception>(() => w.CreateChannel(1));
                Assert.Throws<Exception>(() => w.PutShort(2, 0));
                Assert.Throws<Exception>(() => w.SetChannelScalingInfo(2, 0f, 1f));
            }
        }

        [Fact]
        public void ClosingAFileThatGotNoDataDeletesIt()
        {
            var path = Path.Combine(_dir, "empty.DravadexWav");
            var w = new WaveformFileWriter("UTC");
            w.CreateWaveformFile(path);
            Channel(w, 1);
            w.CloseFile();
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void ReaderRejectsFilesOfAnotherFormatAndTheDatasetSkipsThem()
        {
            File.WriteAllBytes(Path.Combine(_dir, "junk.DravadexWav"), new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            File.WriteAllBytes(Path.Combine(_dir, "empty.DravadexWav"), new byte[0]);
            using (var r = new WaveformFileReader())
            {
                var e = Assert.Throws<Exception>(() => r.OpenWaveformFile(Path.Combine(_dir, "junk.DravadexWav")));
                Assert.Equal("EVRALIX_WaveformFileError_InvalidHeader", e.Message);
            }
            using (var r = new WaveformFileReader())
                Assert.False(r.OpenWaveformFile(Path.Combine(_dir, "empty.DravadexWav")));

            using (var w = new WaveformFileWriter("UTC"))
            {
                w.CreateWaveformFile(Path.Combine(_dir, "good.DravadexWav"), 9, "G");
                Channel(w, 1);
                w.CurrentTime = T0;
                w.PutFloats(1, Ramp(100));
            }
            using (var dr = new WaveformDatasetReader())
            {
                dr.OpenDataset(_dir);
                dr.ScanForAvailableData();
                Assert.Contains(9L, dr.GetSubjectIds());
                Assert.Equal(100, dr.GetSamples(1, T0, new float[100], 100));
            }
        }

        [Fact]
        public void SubjectWriterKeepsEverySampleWhenTheSizeLimitRollsOverWithinTheHour()
        {
            using (var sw = new WaveformSubjectWriter())
            {
                sw.OpenDataset(_dir, "Exp", 5, "S", "UTC");
                sw.FileSizeLimit = 64 * 1024;
                sw.CreateChannel(1);
                sw.SetChannelTicksPerSample(1, OneMs);
                sw.SetCurrentTime(T0);
                for (int i = 0; i < 10; i++)
                    sw.PutFloats(1, Ramp(8192));
            }
            // each new file of the same hour gets its own name instead of replacing the first
            Assert.True(Directory.GetFiles(_dir, "*.DravadexWav").Length > 1);
            using (var dr = new WaveformDatasetReader())
            {
                dr.OpenDataset(_dir);
                dr.ScanForAvailableData();
                Assert.Equal(Tuple.Create(T0, T0.AddMilliseconds(81920)), dr.GetChannelTimeSegments(1).Select(s => Tuple.Create(s.Start, s.End)).Single());
            }
        }

        [Fact]
        public void SubjectWriterAppendsToItsOwnClosedFileWithinTheLimits()
        {
            for (int run = 0; run < 2; run++)
            {
                using (var sw = new WaveformSubjectWriter())
                {
                    sw.OpenDataset(_dir, "Exp", 5, "S", "UTC");
                    sw.CreateChannel(1);
                    sw.SetChannelTicksPerSample(1, OneMs);
                    sw.SetCurrentTime(T0.AddMinutes(run * 10));
                    sw.PutFloats(1, Ramp(1000));
                }
            }
            var file = Directory.GetFiles(_dir, "*.DravadexWav").Single();
            using (var r = new WaveformFileReader())
            {
                Assert.True(r.OpenWaveformFile(file));
                r.CalculateAvailableSegments();
                Assert.Equal(2, r.GetChannelTimeSegments(1).Count());
                Assert.Equal(T0.AddMinutes(10).AddSeconds(1), r.LatestFileTime);
            }
        }
    }
}
