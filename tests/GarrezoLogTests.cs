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
    }
}
