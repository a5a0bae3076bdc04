using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using welreNex;
using Xunit;

namespace Garrezo.Tests
{
    public class WelreNexTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "WelreNexTests_" + Guid.NewGuid().ToString("N"));
        readonly CultureInfo _culture = Thread.CurrentThread.CurrentCulture;

        public WelreNexTests()
        {
            Directory.CreateDirectory(_dir);
            // the importer parses dates and numbers in the current culture
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        }

        public void Dispose()
        {
            Thread.CurrentThread.CurrentCulture = _culture;
            Directory.Delete(_dir, true);
        }

        string Write(string name, params string[] lines)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        GluImport ImportGlu()
        {
            // interval file: no time column, each row 5 minutes after the one before
            string path = Write("subject.glu",
                "# logger export",
                "#Time: 2024-03-05 10:00:00",
                "#Period: 5 Minutes",
                "#Col: Glucose,RAT-7,1,Glucose,mg/dL",
                "#Col: Type,RAT-7,1,Calibration Type,",
                "#Col: Enabled,RAT-7,1,Enabled,",
                "#Marker:",
                "100,1,1",
                "5.5,0,0",
                "7,1");
            var import = new GluImport();
            import.Import(path);
            return import;
        }

        [Fact]
        public void GluImportReadsRowsAndSkipsTheShortLine()
        {
            var import = ImportGlu();

            Assert.Equal("RAT-7", import.AnimalID);
            Assert.Equal(2, import.Calibrations.Count);
            var first = import.Calibrations[0];
            Assert.Equal(100, first.ReferenceValue);
            Assert.Equal(CalibrationType.mgdl, first.CalibrationType);
            Assert.True(first.Enabled);
            Assert.Equal(new DateTime(2024, 3, 5, 10, 5, 0), first.Date);
            var second = import.Calibrations[1];
            Assert.Equal(5.5, second.ReferenceValue);
            Assert.Equal(CalibrationType.mmol, second.CalibrationType);
            Assert.False(second.Enabled);
            Assert.Equal(new DateTime(2024, 3, 5, 10, 10, 0), second.Date);
            var bad = Assert.Single(import.LinesNotImported());
            Assert.Equal("7,1", bad.Line);
        }

        [Fact]
        public void GluRowsWithATimeColumnButNoColHeadersTakeTheDefaultTypeAndEnabled()
        {
            string path = Write("period.glu",
                "#Time: 2024-03-05 10:00:00",
                "",
                "#Period: Seconds",
                "0,120",
                "1,130",
                "2,140");
            var import = new GluImport();
            import.Import(path);

            Assert.Equal(new double[] { 120, 130, 140 }, import.Calibrations.Select(c => c.ReferenceValue).ToArray());
            // the blank line ends no header scan, and each row's seconds count from the start time
            Assert.Equal(new double[] { 0, 1, 2 }, import.Calibrations.Select(c => c.Date.Subtract(new DateTime(2024, 3, 5, 10, 0, 0)).TotalSeconds).ToArray());
            Assert.All(import.Calibrations, c => Assert.Equal(CalibrationType.mgdl, c.CalibrationType));
            Assert.All(import.Calibrations, c => Assert.True(c.Enabled));
            Assert.Empty(import.LinesNotImported());
        }

        [Fact]
        public void CsvImportReadsWhatTheCalibrationExportWrites()
        {
            // written as GlucoseViewModel.ExportCalibrations writes it, plus a line without a type
            // column and one with a bad date
            string path = Path.Combine(_dir, "calibrations.csv");
            using (var writer = new CsvWriter(path))
            {
                writer.WriteRecord("#DateTime", "RefValue", "CalType", "Enabled");
                writer.WriteRecord(new DateTime(2024, 3, 5, 11, 0, 0).ToString("G"), "6.1", ((int)CalibrationType.mmol).ToString(), "0");
                writer.WriteRecord(new DateTime(2024, 3, 5, 10, 0, 0).ToString("G"), "120", ((int)CalibrationType.mgdl).ToString(), "1");
                writer.WriteRecord(new DateTime(2024, 3, 5, 12, 0, 0).ToString("G"), "90");
                writer.WriteRecord("yesterday noon", "100");
            }
            var import = new GluImport();
            import.Import(path);

            // kept in date order whatever the file order
            Assert.Equal(new[] { 120, 6.1, 90 }, import.Calibrations.Select(c => c.ReferenceValue).ToArray());
            Assert.Equal(new[] { CalibrationType.mgdl, CalibrationType.mmol, CalibrationType.mgdl },
                         import.Calibrations.Select(c => c.CalibrationType).ToArray());
            Assert.Equal(new[] { true, false, true }, import.Calibrations.Select(c => c.Enabled).ToArray());
            Assert.Equal(string.Empty, import.AnimalID);
            var bad = Assert.Single(import.LinesNotImported());
            Assert.Equal("yesterday noon,100", bad.Line);
            Assert.Contains("date", bad.Message);
        }

        [Fact]
        public void ExportXmlWritesEachCalibrationWithTheImportedTypeCode()
        {
            var import = ImportGlu();
            var doc = new XmlDocument();
            doc.LoadXml(import.ExportXml());

            Assert.Equal("1", doc.SelectSingleNode("/auxiliaryData/version").InnerText);
            var rows = doc.SelectNodes("/auxiliaryData/timeAttributes/timeBasedAttributes");
            Assert.Equal(2, rows.Count);
            Func<XmlNode, int, string> value = (row, id) => row.SelectSingleNode("attribute[id='" + id + "']/value").InnerText;
            Assert.Equal(new DateTime(2024, 3, 5, 10, 5, 0).ToUniversalTime().Ticks.ToString(), value(rows[0], 0));
            // a row imported with type 1 (mg/dL) exports type 1 again
            Assert.Equal("1", value(rows[0], 1));
            Assert.Equal("1", value(rows[0], 2));
            Assert.Equal("100", value(rows[0], 3));
            Assert.Equal("0", value(rows[1], 1));
            Assert.Equal("0", value(rows[1], 2));
            Assert.Equal("5.5", value(rows[1], 3));
            Assert.Equal("Calibration Entry Type", rows[0].SelectSingleNode("attribute[id='1']/name").InnerText);
        }

        [Fact]
        public void CsvReaderReadsBackQuotedFieldsOfCsvWriter()
        {
            var stream = new MemoryStream();
            using (var writer = new CsvWriter(stream))
            {
                writer.WriteRecord("a,b", "say \"hi\"", null, "plain");
                writer.WriteRecord("\"", "x");
                writer.Flush();
                stream.Position = 0;
                using (var reader = new CsvReader(stream))
                {
                    Assert.Equal(new[] { "a,b", "say \"hi\"", "", "plain" }, reader.ReadRecord());
                    Assert.Equal(new[] { "\"", "x" }, reader.ReadRecord());
                    Assert.Empty(reader.ReadRecord());
                }
            }
        }
    }
}
