// Stand-in for SpreadsheetLight's SLDocument (package not served), called members only. It keeps the workbook in
// memory (sheets, cell values, styles, merged ranges, row heights, hidden rows, charts) and writes it as a real
// .xlsx through DocumentFormat.OpenXml on SaveAs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using SpreadsheetLight.Charts;
using Tuple = System.Tuple;
using A = DocumentFormat.OpenXml.Drawing;
using C = DocumentFormat.OpenXml.Drawing.Charts;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace SpreadsheetLight
{
    public enum SLThemeTypeValues
    {
        Office,
        Office2013
    }

    public class SLWorksheetStatistics
    {
        public int StartRowIndex { get; internal set; }
        public int EndRowIndex { get; internal set; }
        public int StartColumnIndex { get; internal set; }
        public int EndColumnIndex { get; internal set; }
        public int NumberOfRows { get { return EndRowIndex < 1 ? 0 : EndRowIndex - StartRowIndex + 1; } }
        public int NumberOfColumns { get { return EndColumnIndex < 1 ? 0 : EndColumnIndex - StartColumnIndex + 1; } }
    }

    public class SLDocument : IDisposable
    {
        private const double DefaultRowHeight = 15.0;

        private class SLSheet
        {
            public string Name;
            public readonly SortedDictionary<int, SortedDictionary<int, object>> Values = new SortedDictionary<int, SortedDictionary<int, object>>();
            public readonly Dictionary<Tuple<int, int>, SLStyle> Styles = new Dictionary<Tuple<int, int>, SLStyle>();
            public readonly List<Tuple<int, int, int, int>> Merges = new List<Tuple<int, int, int, int>>();
            public readonly Dictionary<int, double> RowHeights = new Dictionary<int, double>();
            public readonly HashSet<int> HiddenRows = new HashSet<int>();
            public readonly List<SLChart> Charts = new List<SLChart>();
        }

        private readonly List<SLSheet> _sheets = new List<SLSheet>();
        private SLSheet _current;

        public SLDocument() : this(SLThemeTypeValues.Office)
        {
        }

        public SLDocument(SLThemeTypeValues theme)
        {
            _current = new SLSheet { Name = "Sheet1" };
            _sheets.Add(_current);
        }

        public SLStyle CreateStyle()
        {
            return new SLStyle();
        }

        #region Worksheets
        public string GetCurrentWorksheetName()
        {
            return _current.Name;
        }

        public List<string> GetWorksheetNames()
        {
            return _sheets.Select(s => s.Name).ToList();
        }

        public bool SelectWorksheet(string name)
        {
            var sheet = FindSheet(name);
            if (sheet == null)
            {
                return false;
            }
            _current = sheet;
            return true;
        }

        public bool AddWorksheet(string name)
        {
            if (!IsValidSheetName(name) || FindSheet(name) != null)
            {
                return false;
            }
            _current = new SLSheet { Name = name };
            _sheets.Add(_current);
            return true;
        }

        public bool RenameWorksheet(string oldName, string newName)
        {
            var sheet = FindSheet(oldName);
            if (sheet == null || !IsValidSheetName(newName) || (FindSheet(newName) != null && FindSheet(newName) != sheet))
            {
                return false;
            }
            sheet.Name = newName;
            return true;
        }

        private SLSheet FindSheet(string name)
        {
            return _sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsValidSheetName(string name)
        {
            return !string.IsNullOrEmpty(name) && name.Length <= 31 && name.IndexOfAny(new[] { ':', '\\', '/', '?', '*', '[', ']' }) < 0;
        }

        public SLWorksheetStatistics GetWorksheetStatistics()
        {
            var rows = _current.Values.Where(r => r.Value.Count > 0).Select(r => r.Key)
                .Concat(_current.Styles.Keys.Select(k => k.Item1)).ToList();
            var cols = _current.Values.SelectMany(r => r.Value.Keys)
                .Concat(_current.Styles.Keys.Select(k => k.Item2)).ToList();
            // An empty sheet reports -1 for its start and end indexes.
            return new SLWorksheetStatistics
            {
                StartRowIndex = rows.Count == 0 ? -1 : rows.Min(),
                EndRowIndex = rows.Count == 0 ? -1 : rows.Max(),
                StartColumnIndex = cols.Count == 0 ? -1 : cols.Min(),
                EndColumnIndex = cols.Count == 0 ? -1 : cols.Max()
            };
        }
        #endregion

        #region Cells and rows
        public bool SetCellValue(int row, int column, string value) { return SetValue(row, column, value); }
        public bool SetCellValue(int row, int column, double value) { return SetValue(row, column, value); }
        public bool SetCellValue(int row, int column, decimal value) { return SetValue(row, column, (double)value); }
        public bool SetCellValue(int row, int column, long value) { return SetValue(row, column, (double)value); }
        public bool SetCellValue(int row, int column, int value) { return SetValue(row, column, (double)value); }
        public bool SetCellValue(int row, int column, bool value) { return SetValue(row, column, value); }

        private bool SetValue(int row, int column, object value)
        {
            if (row < 1 || column < 1)
            {
                return false;
            }
            SortedDictionary<int, object> cells;
            if (!_current.Values.TryGetValue(row, out cells))
            {
                cells = new SortedDictionary<int, object>();
                _current.Values[row] = cells;
            }
            cells[column] = value;
            return true;
        }

        public bool SetCellStyle(int startRow, int startColumn, int endRow, int endColumn, SLStyle style)
        {
            if (startRow < 1 || startColumn < 1 || endRow < startRow || endColumn < startColumn)
            {
                return false;
            }
            for (var r = startRow; r <= endRow; r++)
            {
                for (var c = startColumn; c <= endColumn; c++)
                {
                    _current.Styles[Tuple.Create(r, c)] = style;
                }
            }
            return true;
        }

        public bool MergeWorksheetCells(int startRow, int startColumn, int endRow, int endColumn)
        {
            if (startRow < 1 || startColumn < 1 || endRow < startRow || endColumn < startColumn || (startRow == endRow && startColumn == endColumn))
            {
                return false;
            }
            // A range that overlaps an existing merged range is refused, as Excel allows no overlap.
            if (_current.Merges.Any(m => startRow <= m.Item3 && endRow >= m.Item1 && startColumn <= m.Item4 && endColumn >= m.Item2))
            {
                return false;
            }
            _current.Merges.Add(Tuple.Create(startRow, startColumn, endRow, endColumn));
            return true;
        }

        public bool MergeWorksheetCells(int startRow, int startColumn, int endRow, int endColumn, SLStyle style)
        {
            var merged = MergeWorksheetCells(startRow, startColumn, endRow, endColumn);
            if (merged)
            {
                SetCellStyle(startRow, startColumn, endRow, endColumn, style);
            }
            return merged;
        }

        public double GetRowHeight(int row)
        {
            double height;
            return _current.RowHeights.TryGetValue(row, out height) ? height : DefaultRowHeight;
        }

        public bool SetRowHeight(int row, double height)
        {
            if (row < 1)
            {
                return false;
            }
            _current.RowHeights[row] = height;
            return true;
        }

        public bool HideRow(int startRow, int endRow)
        {
            if (startRow < 1 || endRow < startRow)
            {
                return false;
            }
            for (var r = startRow; r <= endRow; r++)
            {
                _current.HiddenRows.Add(r);
            }
            return true;
        }
        #endregion

        #region Charts
        public SLChart CreateChart(int startRow, int startColumn, int endRow, int endColumn, SLCreateChartOptions options)
        {
            return new SLChart(_current.Name, startRow, startColumn, endRow, endColumn, options);
        }

        public void InsertChart(SLChart chart)
        {
            _current.Charts.Add(chart);
        }
        #endregion

        #region Saving
        public void SaveAs(string fileName)
        {
            using (var document = SpreadsheetDocument.Create(fileName, SpreadsheetDocumentType.Workbook))
            {
                var workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();
                var sharedStrings = new List<string>();
                var sharedStringIndex = new Dictionary<string, int>();
                var styleIndex = new Dictionary<SLStyle, uint>();
                var sheets = workbookPart.Workbook.AppendChild(new Sheets());
                uint sheetId = 1;
                foreach (var sheet in _sheets)
                {
                    var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                    worksheetPart.Worksheet = BuildWorksheet(sheet, sharedStrings, sharedStringIndex, styleIndex);
                    if (sheet.Charts.Count > 0)
                    {
                        AddCharts(worksheetPart, sheet);
                    }
                    sheets.Append(new Sheet { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = sheetId++, Name = sheet.Name });
                }

                var stringsPart = workbookPart.AddNewPart<SharedStringTablePart>();
                stringsPart.SharedStringTable = new SharedStringTable(sharedStrings.Select(s => new SharedStringItem(new Text(s) { Space = SpaceProcessingModeValues.Preserve })));
                var stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
                stylesPart.Stylesheet = BuildStylesheet(styleIndex);
                workbookPart.Workbook.Save();
            }
        }

        private static Worksheet BuildWorksheet(SLSheet sheet, List<string> sharedStrings, Dictionary<string, int> sharedStringIndex, Dictionary<SLStyle, uint> styleIndex)
        {
            var rowNumbers = new SortedSet<int>(sheet.Values.Keys);
            rowNumbers.UnionWith(sheet.Styles.Keys.Select(k => k.Item1));
            rowNumbers.UnionWith(sheet.RowHeights.Keys);
            rowNumbers.UnionWith(sheet.HiddenRows);

            var sheetData = new SheetData();
            foreach (var r in rowNumbers)
            {
                var row = new Row { RowIndex = (uint)r };
                double height;
                if (sheet.RowHeights.TryGetValue(r, out height))
                {
                    row.Height = height;
                    row.CustomHeight = true;
                }
                if (sheet.HiddenRows.Contains(r))
                {
                    row.Hidden = true;
                }
                SortedDictionary<int, object> values;
                sheet.Values.TryGetValue(r, out values);
                var columns = new SortedSet<int>(values != null ? values.Keys : Enumerable.Empty<int>());
                columns.UnionWith(sheet.Styles.Keys.Where(k => k.Item1 == r).Select(k => k.Item2));
                foreach (var c in columns)
                {
                    var cell = new Cell { CellReference = CellName(r, c) };
                    SLStyle style;
                    if (sheet.Styles.TryGetValue(Tuple.Create(r, c), out style))
                    {
                        uint index;
                        if (!styleIndex.TryGetValue(style, out index))
                        {
                            // Cell format 0 is the workbook default, so styles are numbered from 1.
                            index = (uint)styleIndex.Count + 1;
                            styleIndex[style] = index;
                        }
                        cell.StyleIndex = index;
                    }
                    object value;
                    if (values != null && values.TryGetValue(c, out value))
                    {
                        if (value is string)
                        {
                            var text = (string)value;
                            int index;
                            if (!sharedStringIndex.TryGetValue(text, out index))
                            {
                                index = sharedStrings.Count;
                                sharedStrings.Add(text);
                                sharedStringIndex[text] = index;
                            }
                            cell.DataType = CellValues.SharedString;
                            cell.CellValue = new CellValue(index.ToString(CultureInfo.InvariantCulture));
                        }
                        else if (value is bool)
                        {
                            cell.DataType = CellValues.Boolean;
                            cell.CellValue = new CellValue((bool)value ? "1" : "0");
                        }
                        else
                        {
                            cell.CellValue = new CellValue(((double)value).ToString("R", CultureInfo.InvariantCulture));
                        }
                    }
                    row.Append(cell);
                }
                sheetData.Append(row);
            }

            var worksheet = new Worksheet(sheetData);
            if (sheet.Merges.Count > 0)
            {
                worksheet.Append(new MergeCells(sheet.Merges.Select(m => new MergeCell { Reference = CellName(m.Item1, m.Item2) + ":" + CellName(m.Item3, m.Item4) })));
            }
            return worksheet;
        }

        private static Stylesheet BuildStylesheet(Dictionary<SLStyle, uint> styleIndex)
        {
            var fonts = new Fonts(new Font(new FontSize { Val = 11 }, new FontName { Val = "Calibri" }));
            var fills = new Fills(
                new Fill(new PatternFill { PatternType = PatternValues.None }),
                new Fill(new PatternFill { PatternType = PatternValues.Gray125 }));
            var borders = new Borders(new Border(new LeftBorder(), new RightBorder(), new TopBorder(), new BottomBorder(), new DiagonalBorder()));
            var cellFormats = new CellFormats(new CellFormat { NumberFormatId = 0, FontId = 0, FillId = 0, BorderId = 0, FormatId = 0 });

            foreach (var style in styleIndex.OrderBy(s => s.Value).Select(s => s.Key))
            {
                var format = new CellFormat { NumberFormatId = 0, FontId = 0, FillId = 0, BorderId = 0, FormatId = 0 };
                if (style.Fill.Pattern.HasValue)
                {
                    fills.Append(new Fill(new PatternFill(
                        new ForegroundColor { Rgb = ArgbHex(style.Fill.ForegroundColor) },
                        new BackgroundColor { Rgb = ArgbHex(style.Fill.BackgroundColor) }) { PatternType = style.Fill.Pattern.Value }));
                    format.FillId = (uint)fills.ChildElements.Count - 1;
                    format.ApplyFill = true;
                }
                var b = style.Border;
                if (b.Left != null || b.Right != null || b.Top != null || b.Bottom != null)
                {
                    borders.Append(new Border(
                        BorderSide(new LeftBorder(), b.Left),
                        BorderSide(new RightBorder(), b.Right),
                        BorderSide(new TopBorder(), b.Top),
                        BorderSide(new BottomBorder(), b.Bottom),
                        new DiagonalBorder()));
                    format.BorderId = (uint)borders.ChildElements.Count - 1;
                    format.ApplyBorder = true;
                }
                if (style.Alignment.Horizontal.HasValue || style.Alignment.Vertical.HasValue)
                {
                    var alignment = new Alignment();
                    if (style.Alignment.Horizontal.HasValue) alignment.Horizontal = style.Alignment.Horizontal.Value;
                    if (style.Alignment.Vertical.HasValue) alignment.Vertical = style.Alignment.Vertical.Value;
                    format.Append(alignment);
                    format.ApplyAlignment = true;
                }
                cellFormats.Append(format);
            }

            fonts.Count = (uint)fonts.ChildElements.Count;
            fills.Count = (uint)fills.ChildElements.Count;
            borders.Count = (uint)borders.ChildElements.Count;
            cellFormats.Count = (uint)cellFormats.ChildElements.Count;
            return new Stylesheet(
                fonts, fills, borders,
                new CellStyleFormats(new CellFormat { NumberFormatId = 0, FontId = 0, FillId = 0, BorderId = 0 }) { Count = 1 },
                cellFormats,
                new CellStyles(new CellStyle { Name = "Normal", FormatId = 0, BuiltinId = 0 }) { Count = 1 });
        }

        private static T BorderSide<T>(T element, SLBorderSide side) where T : BorderPropertiesType
        {
            if (side != null)
            {
                element.Style = side.Style;
                element.Append(new Color { Rgb = ArgbHex(side.Color) });
            }
            return element;
        }

        private static HexBinaryValue ArgbHex(System.Drawing.Color color)
        {
            return new HexBinaryValue(string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", color.A, color.R, color.G, color.B));
        }

        private static void AddCharts(WorksheetPart worksheetPart, SLSheet sheet)
        {
            var drawingsPart = worksheetPart.AddNewPart<DrawingsPart>();
            drawingsPart.WorksheetDrawing = new Xdr.WorksheetDrawing();
            worksheetPart.Worksheet.Append(new Drawing { Id = worksheetPart.GetIdOfPart(drawingsPart) });
            uint shapeId = 2;
            foreach (var chart in sheet.Charts)
            {
                var chartPart = drawingsPart.AddNewPart<ChartPart>();
                chartPart.ChartSpace = BuildChartSpace(chart);
                drawingsPart.WorksheetDrawing.Append(new Xdr.TwoCellAnchor(
                    new Xdr.FromMarker(new Xdr.ColumnId(((int)chart.LeftPosition).ToString(CultureInfo.InvariantCulture)), new Xdr.ColumnOffset("0"),
                        new Xdr.RowId(((int)chart.TopPosition).ToString(CultureInfo.InvariantCulture)), new Xdr.RowOffset("0")),
                    new Xdr.ToMarker(new Xdr.ColumnId(((int)chart.RightPosition).ToString(CultureInfo.InvariantCulture)), new Xdr.ColumnOffset("0"),
                        new Xdr.RowId(((int)chart.BottomPosition).ToString(CultureInfo.InvariantCulture)), new Xdr.RowOffset("0")),
                    new Xdr.GraphicFrame(
                        new Xdr.NonVisualGraphicFrameProperties(
                            new Xdr.NonVisualDrawingProperties { Id = shapeId++, Name = chart.ChartName ?? "Chart" },
                            new Xdr.NonVisualGraphicFrameDrawingProperties()),
                        new Xdr.Transform(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = 0, Cy = 0 }),
                        new A.Graphic(new A.GraphicData(new C.ChartReference { Id = drawingsPart.GetIdOfPart(chartPart) })
                        {
                            Uri = "http://schemas.openxmlformats.org/drawingml/2006/chart"
                        })) { Macro = string.Empty },
                    new Xdr.ClientData()));
            }
            drawingsPart.WorksheetDrawing.Save();
        }

        private static C.ChartSpace BuildChartSpace(SLChart chart)
        {
            // Columns are the data series unless RowsAsDataSeries: the first row holds the series names and the
            // first column the category labels.
            var lineChart = new C.LineChart(new C.Grouping { Val = C.GroupingValues.Standard }, new C.VaryColors { Val = false });
            var seriesCount = chart.Options.RowsAsDataSeries ? chart.EndRow - chart.StartRow : chart.EndColumn - chart.StartColumn;
            for (var i = 0; i < seriesCount; i++)
            {
                string name, categories, values;
                if (chart.Options.RowsAsDataSeries)
                {
                    var r = chart.StartRow + 1 + i;
                    name = RangeName(chart.SheetName, r, chart.StartColumn, r, chart.StartColumn);
                    categories = RangeName(chart.SheetName, chart.StartRow, chart.StartColumn + 1, chart.StartRow, chart.EndColumn);
                    values = RangeName(chart.SheetName, r, chart.StartColumn + 1, r, chart.EndColumn);
                }
                else
                {
                    var c = chart.StartColumn + 1 + i;
                    name = RangeName(chart.SheetName, chart.StartRow, c, chart.StartRow, c);
                    categories = RangeName(chart.SheetName, chart.StartRow + 1, chart.StartColumn, chart.EndRow, chart.StartColumn);
                    values = RangeName(chart.SheetName, chart.StartRow + 1, c, chart.EndRow, c);
                }
                lineChart.Append(new C.LineChartSeries(
                    new C.Index { Val = (uint)i },
                    new C.Order { Val = (uint)i },
                    new C.SeriesText(new C.StringReference(new C.Formula(name))),
                    new C.Marker(new C.Symbol { Val = C.MarkerStyleValues.None }),
                    new C.CategoryAxisData(new C.StringReference(new C.Formula(categories))),
                    new C.Values(new C.NumberReference(new C.Formula(values))),
                    new C.Smooth { Val = false }));
            }
            lineChart.Append(new C.ShowMarker { Val = true }, new C.AxisId { Val = 1 }, new C.AxisId { Val = 2 });

            var categoryAxis = new C.CategoryAxis(new C.AxisId { Val = 1 },
                new C.Scaling(new C.Orientation { Val = C.OrientationValues.MinMax }),
                new C.Delete { Val = false },
                new C.AxisPosition { Val = C.AxisPositionValues.Bottom });
            if (chart.PrimaryTextAxis.ShowTitle) categoryAxis.Append(ChartTitle(chart.PrimaryTextAxis.Title.Text));
            categoryAxis.Append(new C.CrossingAxis { Val = 2 }, new C.Crosses { Val = C.CrossesValues.AutoZero });

            var valueAxis = new C.ValueAxis(new C.AxisId { Val = 2 },
                new C.Scaling(new C.Orientation { Val = C.OrientationValues.MinMax }),
                new C.Delete { Val = false },
                new C.AxisPosition { Val = C.AxisPositionValues.Left },
                new C.MajorGridlines());
            if (chart.PrimaryValueAxis.ShowTitle) valueAxis.Append(ChartTitle(chart.PrimaryValueAxis.Title.Text));
            valueAxis.Append(new C.CrossingAxis { Val = 1 }, new C.Crosses { Val = C.CrossesValues.AutoZero });

            var chartElement = new C.Chart();
            var showTitle = chart.ShowTitle && !string.IsNullOrEmpty(chart.Title.Text);
            if (showTitle) chartElement.Append(ChartTitle(chart.Title.Text));
            chartElement.Append(new C.AutoTitleDeleted { Val = !showTitle });
            chartElement.Append(new C.PlotArea(new C.Layout(), lineChart, categoryAxis, valueAxis));
            if (chart.ShowLegend)
            {
                chartElement.Append(new C.Legend(new C.LegendPosition { Val = chart.LegendPosition }, new C.Overlay { Val = chart.LegendOverlay }));
            }
            chartElement.Append(new C.PlotVisibleOnly { Val = !chart.Options.ShowHiddenData }, new C.DisplayBlanksAs { Val = chart.ShowEmptyCellsAs });
            return new C.ChartSpace(new C.EditingLanguage { Val = "en-US" }, chartElement);
        }

        private static C.Title ChartTitle(string text)
        {
            return new C.Title(
                new C.ChartText(new C.RichText(new A.BodyProperties(), new A.ListStyle(), new A.Paragraph(new A.Run(new A.Text(text ?? string.Empty))))),
                new C.Overlay { Val = false });
        }

        private static string RangeName(string sheetName, int startRow, int startColumn, int endRow, int endColumn)
        {
            var sheet = "'" + sheetName.Replace("'", "''") + "'!";
            var start = "$" + ColumnName(startColumn) + "$" + startRow;
            var end = "$" + ColumnName(endColumn) + "$" + endRow;
            return sheet + (start == end ? start : start + ":" + end);
        }

        private static string CellName(int row, int column)
        {
            return ColumnName(column) + row.ToString(CultureInfo.InvariantCulture);
        }

        private static string ColumnName(int column)
        {
            var name = string.Empty;
            while (column > 0)
            {
                var m = (column - 1) % 26;
                name = (char)('A' + m) + name;
                column = (column - m) / 26;
            }
            return name;
        }
        #endregion

        public void Dispose()
        {
        }
    }
}
