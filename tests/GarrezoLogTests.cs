using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Garrezo.Log;
using Xunit;

namespace Garrezo.Tests
{
    public class GarrezoLogTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "GarrezoLogTests_" + Guid.NewGuid().ToString("N"));

        public GarrezoLogTests()
        {
            Directory.CreateDirectory(_root);
        }

        public void Dispose()
        {
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        [Fact]
        public void LogWrittenQueriedAndExportedToXlsx()
        {
            var log = new ExperimentLog();
            log.Open(Path.Combine(_root, "Experiment.log"));
            log.SetUser("tech");
            log.WriteEntry(new ExperimentLogEntry("Experiment created"));
            log.QueueEntry(new ExperimentLogEntry(DateTime.Now, "UI", "tech", "PC1", "Channel label changed", "BP", "LVP"));
            log.FlushQueue();

            var entries = log.GetEntries().ToList();
            Assert.Equal(2, entries.Count);
            Assert.Contains(entries, e => e.Description == "Channel label changed" && e.ChangeFrom == "BP" && e.ChangeTo == "LVP");

            var query = log.CreateExperimentLogQueryProvider();
            Assert.Equal(2, query.FetchCount());
            Assert.Single(query.FetchRange(1, 5));

            // The destination sits in the current directory, where the old temporary file also went.
            string previous = Environment.CurrentDirectory;
            Environment.CurrentDirectory = _root;
            try
            {
                log.Export("log.xlsx", entries);
            }
            finally
            {
                Environment.CurrentDirectory = previous;
            }
            log.Close();

            using (var doc = SpreadsheetDocument.Open(Path.Combine(_root, "log.xlsx"), false))
            {
                var sheet = doc.WorkbookPart.Workbook.Descendants<Sheet>().Single();
                Assert.Equal("ApplicationLog", sheet.Name.Value);
                var part = (WorksheetPart)doc.WorkbookPart.GetPartById(sheet.Id);
                var rows = part.Worksheet.Descendants<Row>().ToList();
                Assert.Equal(3, rows.Count);
                Assert.Contains(rows[0].Descendants<Cell>(), c => c.InnerText == "ComputerName");
                Assert.Contains(rows.SelectMany(r => r.Descendants<Cell>()), c => c.InnerText == "LVP");
            }
        }

        [Fact]
        public void DayFilterKeepsTheEntriesOfTheLocalDayOutsideUtc()
        {
            // The filter's day is the local one; TimeZoneInfo.Local is cached, so the zone is
            // changed through TZ and the cache cleared, and both restored afterwards.
            string savedZone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
            TimeZoneInfo.ClearCachedData();
            var log = new ExperimentLog();
            try
            {
                Assert.Equal(TimeSpan.FromHours(1), TimeZoneInfo.Local.GetUtcOffset(new DateTime(2024, 3, 11)));
                log.Open(Path.Combine(_root, "Day.log"));
                foreach (var time in new[] { new DateTime(2024, 3, 10, 23, 30, 0), new DateTime(2024, 3, 11, 0, 30, 0),
                                             new DateTime(2024, 3, 11, 23, 30, 0), new DateTime(2024, 3, 12, 0, 30, 0) })
                {
                    log.WriteEntry(new ExperimentLogEntry(time, "UI", "tech", "PC1", time.ToString("MM-dd HH:mm"), "", ""));
                }

                var query = log.CreateExperimentLogQueryProvider();
                query.FilterToDateRange = true;
                query.QueryStartTime = new DateTime(2024, 3, 11, 12, 0, 0);
                query.QueryEndTime = new DateTime(2024, 3, 11, 12, 0, 0);
                Assert.Equal(2, query.FetchCount());
                Assert.Equal(new[] { "03-11 23:30", "03-11 00:30" }, query.FetchRange(0, 10).Select(e => e.Description).ToArray());
            }
            finally
            {
                log.Close();
                Environment.SetEnvironmentVariable("TZ", savedZone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void DayFilterKeepsItsDayWhenTheEndIsPickedAsThatDaysDate()
        {
            var log = new ExperimentLog();
            try
            {
                log.Open(Path.Combine(_root, "Range.log"));
                foreach (var time in new[] { new DateTime(2024, 3, 10, 12, 0, 0), new DateTime(2024, 3, 11, 10, 0, 0),
                                             new DateTime(2024, 3, 12, 12, 0, 0) })
                {
                    log.WriteEntry(new ExperimentLogEntry(time, "UI", "tech", "PC1", time.ToString("MM-dd HH:mm"), "", ""));
                }

                // The start keeps a time of day; a date picker sets the end to midnight of the same day.
                var query = log.CreateExperimentLogQueryProvider();
                query.FilterToDateRange = true;
                query.QueryStartTime = new DateTime(2024, 3, 11, 15, 0, 0);
                query.QueryEndTime = new DateTime(2024, 3, 11);
                Assert.Equal(1, query.FetchCount());
                Assert.Equal(new[] { "03-11 10:00" }, query.GetAll().Select(e => e.Description).ToArray());
            }
            finally
            {
                log.Close();
            }
        }
    }
}
