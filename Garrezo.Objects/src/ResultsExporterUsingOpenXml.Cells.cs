/*
 * Builds spreadsheet cell contents for the exporter. Dates become numeric OLE Automation serials
 * with a style index choosing their display, durations become text using current-culture
 * separators, and times are shifted into the exporter's configured zone. A nested holder keeps
 * each sheet's reader, writer and parts together.
 */
namespace Garrezo.Objects {
  using System;
  using System.Globalization;
  using System.Xml;

  using DocumentFormat.OpenXml;
  using DocumentFormat.OpenXml.Packaging;
  using DocumentFormat.OpenXml.Spreadsheet;
  using DocumentFormat.OpenXml.Validation;

  public partial class ResultsExporterUsingOpenXml : IDisposable {
    /// <summary>
    /// The two date creators differ only in StyleIndex, which picks a stylesheet format for the
    /// same serial; invariant culture keeps a '.' decimal point in the XML.
    /// </summary>
    private Cell CreateDateCell(DateTime date) {
      var cell = new Cell { DataType = CellValues.Number, StyleIndex = 7u };
      cell.CellValue = new CellValue(date.ToOADate().ToString(CultureInfo.InvariantCulture));
      return cell;
    }

    private Cell CreateDateTimeCell(DateTime date) {
      var cell = new Cell { DataType = CellValues.Number, StyleIndex = 8u };
      cell.CellValue = new CellValue(date.ToOADate().ToString(CultureInfo.InvariantCulture));
      return cell;
    }

    private string CreateTimeCellValue(TimeSpan time) {
      var timeSeparator = CultureInfo.CurrentCulture.DateTimeFormat.TimeSeparator;
      var decimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
      // The sign is captured before Duration() drops it. Example: minus 1 day 2h 5m 7s 9ms, with
      // ':' and '.', gives "-26:05:07.009", since hours aren't wrapped at 24.
      var preValue = time.TotalSeconds < 0 ? "-" : string.Empty;
      var time2 = time.Duration();
      return string.Format(
        "{6}{1}{0}{2:00}{0}{3:00}{5}{4:000}",
        timeSeparator,
        (int)time2.TotalHours,
        time2.Minutes,
        time2.Seconds,
        time2.Milliseconds,
        decimalSeparator,
        preValue);
    }
    private DateTime ApplyTimeZone(DateTime dateTime) {
      // ToUniversalTime treats an Unspecified kind as local time and leaves a Utc value unchanged.
      return TimeZoneInfo.ConvertTimeFromUtc(dateTime.ToUniversalTime(), _timeZoneInfo);
    }
    /// <summary>
    /// Only RowCount can change after construction.
    /// </summary>
    private class WorksheetWriter {
      public WorksheetWriter(string sheetName, Sheet sheet, XmlReader reader, XmlWriter writer, WorksheetPart worksheetPart, WorksheetPart replacementPart) {
        SheetName = sheetName;
        Sheet = sheet;
        Reader = reader;
        Writer = writer;
        WorksheetPart = worksheetPart;
        ReplacementPart = replacementPart;
      }
      public string SheetName { get; private set; }
      public Sheet Sheet { get; private set; }
      public XmlReader Reader { get; private set; }
      public XmlWriter Writer { get; private set; }
      public WorksheetPart WorksheetPart { get; private set; }
      public WorksheetPart ReplacementPart { get; private set; }
      public int RowCount { get; set; }
    }
  }
}
