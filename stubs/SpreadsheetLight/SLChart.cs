// Stand-in for SpreadsheetLight's charts (SLChart, SLCreateChartOptions, SLLineChartType; package not served),
// called members only. A chart is a line chart over a cell range of the sheet it was created on; SLDocument writes
// it as a DrawingML chart part when it saves.
using DocumentFormat.OpenXml.Drawing.Charts;

namespace SpreadsheetLight.Charts
{
    public enum SLLineChartType
    {
        Line
    }

    public class SLCreateChartOptions
    {
        public bool ShowHiddenData { get; set; }
        public bool RowsAsDataSeries { get; set; }
    }

    public class SLTitle
    {
        public string Text { get; set; }
        public void SetTitle(string text) { Text = text; }
    }

    public class SLAxis
    {
        public SLAxis() { Title = new SLTitle(); }
        public SLTitle Title { get; private set; }
        public bool ShowTitle { get; set; }
    }

    public class SLChart
    {
        internal SLChart(string sheetName, int startRow, int startColumn, int endRow, int endColumn, SLCreateChartOptions options)
        {
            SheetName = sheetName;
            StartRow = startRow;
            StartColumn = startColumn;
            EndRow = endRow;
            EndColumn = endColumn;
            Options = options ?? new SLCreateChartOptions();
            Title = new SLTitle();
            PrimaryTextAxis = new SLAxis();
            PrimaryValueAxis = new SLAxis();
            ShowEmptyCellsAs = DisplayBlanksAsValues.Gap;
            // Default position: below-right of the data, 15 rows by 7 columns.
            TopPosition = endRow;
            LeftPosition = endColumn;
            BottomPosition = endRow + 15;
            RightPosition = endColumn + 7;
        }

        internal string SheetName { get; private set; }
        internal int StartRow { get; private set; }
        internal int StartColumn { get; private set; }
        internal int EndRow { get; private set; }
        internal int EndColumn { get; private set; }
        internal SLCreateChartOptions Options { get; private set; }
        internal SLLineChartType ChartType { get; private set; }
        internal double TopPosition { get; private set; }
        internal double LeftPosition { get; private set; }
        internal double BottomPosition { get; private set; }
        internal double RightPosition { get; private set; }
        internal bool ShowLegend { get; private set; }
        internal LegendPositionValues LegendPosition { get; private set; }
        internal bool LegendOverlay { get; private set; }
        internal bool ShowTitle { get; private set; }

        public DisplayBlanksAsValues ShowEmptyCellsAs { get; set; }
        public string ChartName { get; set; }
        public SLTitle Title { get; private set; }
        public SLAxis PrimaryTextAxis { get; private set; }
        public SLAxis PrimaryValueAxis { get; private set; }

        public void SetChartType(SLLineChartType chartType) { ChartType = chartType; }

        /// <summary>Anchors the chart between zero-based row/column positions of the sheet.</summary>
        public void SetChartPosition(double top, double left, double bottom, double right)
        {
            TopPosition = top;
            LeftPosition = left;
            BottomPosition = bottom;
            RightPosition = right;
        }

        public void ShowChartLegend(LegendPositionValues position, bool overlay)
        {
            ShowLegend = true;
            LegendPosition = position;
            LegendOverlay = overlay;
        }

        public void ShowChartTitle(bool overlay)
        {
            // As in SpreadsheetLight, the argument is the overlay flag; the title is shown when it has text.
            ShowTitle = true;
        }
    }
}
