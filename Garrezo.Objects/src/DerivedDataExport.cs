/*
 * Streams rows into a new .xlsx workbook, one worksheet at a time, without building each sheet's
 * rows in memory. Each sheet starts as a worksheet part that is copied node by node into a
 * replacement part up to its sheetData element. Rows are then written straight into that open
 * element. Finishing the sheet copies the rest of the original part, points the sheet entry at the
 * replacement and deletes the original. Call AddSheet before AddRow for that name, and Close last
 * so any sheet still open is finished before the package is closed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using GarrezoLogger = Garrezo.Logger.GarrezoLogger;

namespace Garrezo.Objects
{
    /// <summary>
    /// Keeps one SpreadsheetDocument open for its whole lifetime, plus a table of the sheets that
    /// are still receiving rows.
    /// </summary>
    public class DerivedDataExport
    {
        /// <summary>
        /// Equals 2^20, the row limit of an .xlsx worksheet; AddRow drops rows past it instead of
        /// producing an invalid sheet.
        /// </summary>
        private const int MaxRows = 1048576;

        /// <summary>
        /// These three values are positions in the CellFormats list built by GenerateStyleSheet
        /// (entries 7, 8 and 9), so reordering that list changes what these cells look like.
        /// </summary>
        private const uint DateCellStyleformat = 7;
        private const uint DateTimeCellStyleIndex = 8;
        private const uint RealDateCellStyleIndex = 9;

        private SpreadsheetDocument m_Document;
        private string m_Filename;

        /// <summary>
        /// Holds only sheets that are open for writing; FinalizeSheet removes the entry, so a sheet
        /// name that has been finished is no longer a valid AddRow target.
        /// </summary>
        private readonly ConcurrentDictionary<string, SheetData> m_SheetData = new ConcurrentDictionary<string, SheetData>();
        /// <summary>
        /// Every name passed to AddSheet, in order; entries are not removed when a sheet is
        /// finished or deleted, only cleared by Close, which is why Close checks m_SheetData first.
        /// </summary>
        private List<string> m_SheetList;
        /// <summary>
        /// Lock taken by AddSheet and Close; AddRow, FinishSheet and DeleteSheet do not take it.
        /// </summary>
        private readonly object m_SerializationObject = new object();

        private static Row s_Row = new Row();

        public DerivedDataExport(string filename)
        {
            m_Filename = filename;
            // Creating with a file name makes a new package at that path.
            m_Document = SpreadsheetDocument.Create(filename,SpreadsheetDocumentType.Workbook);
            WorkbookPart workbookpart = m_Document.WorkbookPart;
            // A freshly created package has no workbook part, so this branch adds one with an
            // empty workbook.
            if (workbookpart == null)
            {
                workbookpart = m_Document.AddWorkbookPart();
                workbookpart.Workbook = new Workbook();
                workbookpart.Workbook.RemoveNamespaceDeclaration("r");
                workbookpart.Workbook.Save();
            }
            var sheets = workbookpart.Workbook.Sheets;

            if (sheets == null)
            {
                workbookpart.Workbook.Sheets = sheets = new Sheets();
            }

            // The stylesheet must exist before any cell refers to style indices 7 to 9.
            var stylesPart = m_Document.WorkbookPart.AddNewPart<WorkbookStylesPart>();
            stylesPart.Stylesheet = GenerateStyleSheet();
            stylesPart.Stylesheet.Save();

            workbookpart.Workbook.Save();
            m_SheetList = new List<string>();
        }

        internal static Stylesheet GenerateStyleSheet()
        {
            // Indices matter here: each CellFormat refers to fonts, fills and borders by their
            // position in these lists. Fonts are 0 regular, 1 bold, 2 italic and 3 heading. Fills
            // 0 and 1 are the two that spreadsheet applications reserve, and fill 2 is solid
            // colour. Border 1 is thin on all four sides. Format IDs 14, 19 and 2 in the last
            // three CellFormats are built-in number formats, so no NumberingFormats list is
            // needed.
            return new Stylesheet(
                new Fonts(
                    new Font(
                        new FontSize { Val = 11 },
                        new Color { Rgb = HexBinaryValue.FromString("FF000000")},
                        new FontName { Val = "Calibri"}),
                    new Font(
                        new Bold(),
                        new FontSize { Val = 11 },
                        new Color { Rgb = HexBinaryValue.FromString("FF000000")},
                        new FontName { Val = "Calibri"}),
                    new Font(
                        new Italic(),
                        new FontSize { Val = 11 },
                        new Color { Rgb = HexBinaryValue.FromString("FF000000")},
                        new FontName { Val = "Calibri"}),
                    new Font(//Heading
                        new FontSize { Val = 16 },
                        new Color { Rgb = HexBinaryValue.FromString("FF000000")},
                        new FontName { Val = "Calibri Light"})
                ),
                new Fills(
                    new Fill(
                        new PatternFill
                        {
                            PatternType = PatternValues.None
                        }    
                    ),
                    new Fill(
                        new PatternFill
                        {
                            PatternType = PatternValues.Gray125
                        }    
                    ),
                    new Fill(
                        new PatternFill(
                            new ForegroundColor {Rgb = HexBinaryValue.FromString("FFE39898")}
                        )
                        {
                            PatternType = PatternValues.Solid
                        }    
                    )
                ),
                new Borders(
                    new Border(
                        new LeftBorder(),
                        new RightBorder(),
                        new TopBorder(),
                        new BottomBorder(),
                        new DiagonalBorder()
                    ),
                    new Border(
                        new LeftBorder(new Color {Auto = true}){Style = BorderStyleValues.Thin},
                        new RightBorder(new Color{Auto = true}){Style = BorderStyleValues.Thin},
                        new TopBorder(new Color{Auto = true}){Style = BorderStyleValues.Thin},
                        new BottomBorder(new Color{Auto = true}){Style = BorderStyleValues.Thin},
                        new DiagonalBorder()
                    )
                ),
                new CellFormats(
                    new CellFormat { FontId = 0, FillId = 0, BorderId = 0 },

                    new CellFormat { FontId = 1, FillId = 0, BorderId = 0, ApplyFont = true },
                    new CellFormat { FontId = 2, FillId = 0, BorderId = 0, ApplyFont = true },
                    new CellFormat { FontId = 3, FillId = 0, BorderId = 0, ApplyFont = true },
                    new CellFormat { FontId = 0, FillId = 2, BorderId = 0, ApplyFill = true },
                    /* 5 */ new CellFormat(new Alignment {Horizontal = HorizontalAlignmentValues.Center, Vertical = VerticalAlignmentValues.Center})
                    {
                        FontId = 0, FillId = 0, BorderId = 0, ApplyAlignment = true
                    },
                    /* 6 */ new CellFormat { FontId = 0, FillId = 0, BorderId = 1, ApplyBorder = true },
                    /* 7 */ new CellFormat {NumberFormatId = 14, ApplyNumberFormat = true},
                    /* 8 */ new CellFormat {NumberFormatId = 19, ApplyNumberFormat = true},
                    /* 9 */ new CellFormat {NumberFormatId = 2, ApplyNumberFormat = true}
                ));
        }

        /// <summary>
        /// Opens the sheet for streaming; rows can be added only after this and before FinishSheet.
        /// </summary>
        public void AddSheet(string sheetName)
        {
            lock (m_SerializationObject)
            {
                StartSheet(m_Document, sheetName);
                m_SheetList.Add(sheetName);
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException if the sheet was never added or has already been finished.
        /// The count is raised even for rows that are then dropped. For example, the 1048577th call
        /// makes RowCount 1048577, which exceeds MaxRows, so nothing is written.
        /// </summary>
        public void AddRow(string sheetName, params object[] values)
        {
            var sheetData = m_SheetData[sheetName];
            var rows = sheetData.RowCount;

            sheetData.RowCount = rows + 1;
            if (m_SheetData[sheetName].RowCount > MaxRows)
            {
                return;
            }

            WriteRow(m_Document, sheetName, values);
        }

        /// <summary>
        /// Builds a complete Cell element for the OpenXmlWriter path. Both branches store the same
        /// OLE Automation serial and differ only in style index.
        /// </summary>
        private Cell BuildDerivedDateTimeCell(DerivedDateTime ddt)
        {
            Cell result;
            if(!ddt.IsDate)
            {
                result = new Cell {DataType = CellValues.Number, StyleIndex = DateTimeCellStyleIndex};
                var date = (DateTime)ddt.DateTimeValue;
                // ToOADate counts days as the whole part and time of day as the fraction, so noon
                // adds 0.5. The invariant culture keeps the decimal point a period.
                result.CellValue = new CellValue(date.ToOADate().ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                result = new Cell {DataType = CellValues.Number, StyleIndex = DateCellStyleformat};
                var date = (DateTime)ddt.DateTimeValue;
                result.CellValue = new CellValue(date.ToOADate().ToString(CultureInfo.InvariantCulture));
            }

            return result;
        }

        /// <summary>
        /// Writes one cell per value into the current row. Nested sequences are flattened into the
        /// same row, so a value list of a, [b, c] yields three adjacent cells.
        /// </summary>
        private void WriteTableCell(OpenXmlWriter writer, IEnumerable<object> values)
        {
            foreach (var value in values)
            {
                switch (value)
                {
                    case null:
                        writer.WriteTextCell((string)null);
                        break;
                    // A string is not matched here because it implements IEnumerable<char>, not
                    // IEnumerable<object>, so it falls through to the text cell.
                    case IEnumerable<object> values1:
                        WriteTableCell(writer, values1);
                        break;
                    default:
                        // Numeric cells use style 9 directly; DerivedDateTime is checked after
                        // numbers and before the ToString fallback.
                        if (IsNumberType(value))
                            writer.WriteNumberCell(value, 9);
                        else if (value is DerivedDateTime time)
                            writer.WriteElement(BuildDerivedDateTimeCell(time));
                        else
                            writer.WriteTextCell(value.ToString());
                        break;
                }
            }
        }

        /// <summary>
        /// Same flattening rules as the OpenXmlWriter overload, but written as raw XML through the
        /// WriteCell extension; WriteRow uses this overload because SheetData.Writer is an
        /// XmlWriter.
        /// </summary>
        private void WriteTableCell(XmlWriter xmlWriter, IEnumerable<object> values)
        {
            foreach (var value in values)
            {
                switch (value)
                {
                    case null:
                        // A null value still produces an empty string cell, so later values keep
                        // their column positions.
                        xmlWriter.WriteCell(string.Empty, CellValues.String, null);
                        break;
                    case IEnumerable<object> values1:
                        WriteTableCell(xmlWriter, values1);
                        break;
                    default:
                        // Numbers are formatted with the invariant culture so a value such as 1.5
                        // is never written as "1,5"; they get the style at index 9.
                        if (IsNumberType(value))
                            xmlWriter.WriteCell(Convert.ToString(value, CultureInfo.InvariantCulture), CellValues.Number, RealDateCellStyleIndex);
                        else if (value is DerivedDateTime time)
                            WriteDateCell(xmlWriter, time);
                        else
                            xmlWriter.WriteCell(value.ToString(), CellValues.String, null);
                        break;
                }
            }
        }

        private void WriteDateCell(XmlWriter xmlWriter, DerivedDateTime time)
        {
            // IsDate selects entry 7 (built-in format 14) and otherwise entry 8 (format 19).
            var styleIndex = time.IsDate ? DateCellStyleformat : DateTimeCellStyleIndex;
            xmlWriter.WriteCell(time.DateTimeValue.ToOADate().ToString(CultureInfo.InvariantCulture), CellValues.Number, styleIndex);
        }

        /// <summary>
        /// Only these primitive types and decimal count as numbers; byte, sbyte and char fall
        /// through to a text cell via ToString.
        /// </summary>
        private bool IsNumberType(object o)
        {
            if (o is int || o is uint)
                return true;

            if (o is long || o is ulong)
                return true;

            if (o is short || o is ushort)
                return true;

            if(o is double || o is float || o is decimal)
                return true;

            return false;
        }

        /// <summary>
        /// Not locked, and throws KeyNotFoundException if the sheet is not open, including when it
        /// was already finished.
        /// </summary>
        public void FinishSheet(string sheetName)
        {
            FinalizeSheet(m_Document, sheetName);
        }

        /// <summary>
        /// Finishes every sheet still open and then closes the package, which writes it to the
        /// file. The document is not usable afterwards.
        /// </summary>
        public void Close()
        {
            lock (m_SerializationObject)
            {
                foreach (var sheetName in m_SheetList)
                {
                    // Skips sheets already finished through FinishSheet or DeleteSheet, which
                    // would otherwise throw.
                    if (!m_SheetData.ContainsKey(sheetName)) continue;

                    FinishSheet(sheetName);
                }

                GarrezoLogger.InfoFormat("Closed {0}", m_Filename);
                m_Document.Close();

                m_SheetList.Clear();
            }
        }

        /// <summary>
        /// An open sheet is finished first so its reader and writer are closed and the sheet entry
        /// points at the replacement part before the worksheet is removed.
        /// </summary>
        public void DeleteSheet(string sheetName)
        {
            if (m_SheetData.ContainsKey(sheetName))
                FinishSheet(sheetName);

            m_Document.DeleteWorksheet(sheetName);
        }

        /// <summary>
        /// The original part is kept only as a template: everything before its sheetData is copied
        /// into the replacement. Both the reader and the writer stay open in SheetData until
        /// FinalizeSheet.
        /// </summary>
        private void StartSheet(SpreadsheetDocument document, string sheetName)
        {
            var sheet = document.AddWorksheet(sheetName);
            // The relationship id stored on the new Sheet entry locates the worksheet part that
            // AddWorksheet created.
            var originalPart = document.WorkbookPart.GetPartById(sheet.Id.Value) as WorksheetPart;
            var replacementPart = document.WorkbookPart.AddNewPart<WorksheetPart>();

            var reader = originalPart.ToXmlReader();
            var writer = replacementPart.ToXmlWriter();
            // Leaves the reader positioned on the original sheetData element and the writer inside
            // an open sheetData element, ready for rows.
            CopyUntilSheetData(reader, writer);

            var sheetData = new SheetData(sheetName, sheet, reader, writer, originalPart, replacementPart);
            // TryAdd ignores a second sheet with the same name, leaving the first entry in place.
            m_SheetData.TryAdd(sheetName, sheetData);
        }

        /// <summary>
        /// Order matters: the writer must be closed before the part is used, and the sheet must
        /// point at the replacement before the original is deleted.
        /// </summary>
        private void FinalizeSheet(SpreadsheetDocument document, string sheetName)
        {
            var sheetData = m_SheetData[sheetName];
            var sheet = sheetData.Sheet;
            var originalPart = sheetData.WorksheetPart;
            var replacementPart = sheetData.ReplacementPart;
            // Read before deletion, while both parts still belong to the workbook.
            var replacementId = document.WorkbookPart.GetIdOfPart(replacementPart);

            var reader = sheetData.Reader;
            var writer = sheetData.Writer;
            // Closes the streamed sheetData and copies the original part's trailing elements and
            // closing tags.
            CopyAfterSheetData(reader, writer);
            reader.Close();
            writer.Close();

            // Repointing the relationship id makes the workbook show the streamed part under the
            // same sheet name.
            sheet.Id.Value = replacementId;
            document.WorkbookPart.DeletePart(originalPart);
            // Removing the entry marks the sheet as finished for Close and DeleteSheet.
            m_SheetData.TryRemove(sheetName, out sheetData);
        }

        /// <summary>
        /// Copies elements with their attributes, text, CDATA and end tags. Other node kinds, such
        /// as whitespace, comments and the XML declaration, are not copied.
        /// </summary>
        private static void CopyUntilSheetData(XmlReader reader, XmlWriter writer)
        {
            while (reader.Read())
            {
                if (reader.LocalName == OpenXmlExtensions.XLSX_SHEETDATA)
                {
                    // Only the opening tag of sheetData stops the copy; its start element is
                    // written but left open for WriteRow.
                    if (reader.NodeType != XmlNodeType.EndElement)
                    {
                        writer.WriteStartElement(reader.Prefix, OpenXmlExtensions.XLSX_SHEETDATA, reader.NamespaceURI);
                        return;
                    }
                }
                else if (reader.NodeType == XmlNodeType.Element)
                {
                    writer.WriteStartElement(reader.Prefix, reader.LocalName, reader.NamespaceURI);
                    writer.WriteAttributes(reader, true);
                    // An empty element has no matching EndElement node from the reader, so it is
                    // closed here.
                    if (reader.IsEmptyElement)
                        writer.WriteEndElement();
                }
                else if (reader.NodeType == XmlNodeType.Text)
                {
                    writer.WriteString(reader.Value);
                }
                else if (reader.NodeType == XmlNodeType.CDATA)
                {
                    writer.WriteCData(reader.Value);
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                {
                    writer.WriteFullEndElement();
                }
            }
        }

        /// <summary>
        /// The first WriteEndElement closes the sheetData opened by CopyUntilSheetData. Any node
        /// named sheetData in the original, including its end tag, is skipped so it is not closed
        /// twice.
        /// </summary>
        private static void CopyAfterSheetData(XmlReader reader, XmlWriter writer)
        {
            writer.WriteEndElement();
            while (reader.Read())
            {
                if (reader.LocalName == OpenXmlExtensions.XLSX_SHEETDATA) continue;

                if (reader.NodeType == XmlNodeType.Element)
                {
                    writer.WriteStartElement(reader.Prefix, reader.LocalName, reader.NamespaceURI);
                    writer.WriteAttributes(reader, true);
                    if (reader.IsEmptyElement)
                        writer.WriteEndElement();
                }
                else if (reader.NodeType == XmlNodeType.Text)
                {
                    writer.WriteString(reader.Value);
                }
                else if (reader.NodeType == XmlNodeType.CDATA)
                {
                    writer.WriteCData(reader.Value);
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                {
                    writer.WriteFullEndElement();
                }
            }
        }

        /// <summary>
        /// Writes one row element under the writer's lock, so concurrent calls for the same sheet
        /// do not interleave cells. The row carries no row-number attribute, so rows are placed in
        /// the order they are written.
        /// </summary>
        private void WriteRow(SpreadsheetDocument document, string sheetName, params object[] values)
        {
            var writer = m_SheetData[sheetName].Writer;
            lock (writer)
            {
                writer.WriteStartElement(OpenXmlExtensions.XLSX_PREFIX, OpenXmlExtensions.XLSX_ROW, OpenXmlExtensions.XLSX_NS);
                WriteTableCell(writer, values);
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Per-sheet streaming state, kept from StartSheet until FinalizeSheet.
        /// </summary>
        private class SheetData
        {
            public SheetData(string sheetName, Sheet sheet, XmlReader reader, XmlWriter writer, WorksheetPart originalPart, WorksheetPart replacementPart)
            {
                SheetName = sheetName;
                Sheet = sheet;
                Reader = reader;
                Writer = writer;
                WorksheetPart = originalPart;
                ReplacementPart = replacementPart;
            }

            public string SheetName { get; }
            public Sheet Sheet { get; }
            public XmlReader Reader { get; }
            public XmlWriter Writer { get; }
            public WorksheetPart WorksheetPart { get; }
            public WorksheetPart ReplacementPart { get; }
            /// <summary>
            /// Counts every AddRow call, including rows dropped past MaxRows.
            /// </summary>
            public int RowCount { get; set; }
        }
    }
}
