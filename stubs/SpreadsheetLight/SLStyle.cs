// Stand-in for SpreadsheetLight's SLStyle, SLAlignment, SLFill, SLBorder (package not served), called members only.
// A style is a cell format (alignment, solid pattern fill, border sides) that SLDocument writes to the
// workbook's style sheet when it saves.
using Color = System.Drawing.Color;
using DocumentFormat.OpenXml.Spreadsheet;

namespace SpreadsheetLight
{
    public class SLStyle
    {
        public SLAlignment Alignment { get; private set; }
        public SLFill Fill { get; private set; }
        public SLBorder Border { get; private set; }

        internal SLStyle()
        {
            Alignment = new SLAlignment();
            Fill = new SLFill();
            Border = new SLBorder();
        }

        public void SetLeftBorder(BorderStyleValues style, Color color) { Border.SetLeftBorder(style, color); }
        public void SetRightBorder(BorderStyleValues style, Color color) { Border.SetRightBorder(style, color); }
        public void SetTopBorder(BorderStyleValues style, Color color) { Border.SetTopBorder(style, color); }
        public void SetBottomBorder(BorderStyleValues style, Color color) { Border.SetBottomBorder(style, color); }
    }

    public class SLAlignment
    {
        public HorizontalAlignmentValues? Horizontal { get; set; }
        public VerticalAlignmentValues? Vertical { get; set; }
    }

    public class SLFill
    {
        internal PatternValues? Pattern { get; private set; }
        internal Color ForegroundColor { get; private set; }
        internal Color BackgroundColor { get; private set; }

        public void SetPattern(PatternValues pattern, Color foregroundColor, Color backgroundColor)
        {
            Pattern = pattern;
            ForegroundColor = foregroundColor;
            BackgroundColor = backgroundColor;
        }
    }

    public class SLBorder
    {
        internal SLBorderSide Left { get; private set; }
        internal SLBorderSide Right { get; private set; }
        internal SLBorderSide Top { get; private set; }
        internal SLBorderSide Bottom { get; private set; }

        public void SetLeftBorder(BorderStyleValues style, Color color) { Left = new SLBorderSide(style, color); }
        public void SetRightBorder(BorderStyleValues style, Color color) { Right = new SLBorderSide(style, color); }
        public void SetTopBorder(BorderStyleValues style, Color color) { Top = new SLBorderSide(style, color); }
        public void SetBottomBorder(BorderStyleValues style, Color color) { Bottom = new SLBorderSide(style, color); }
    }

    internal class SLBorderSide
    {
        public SLBorderSide(BorderStyleValues style, Color color) { Style = style; Color = color; }
        public BorderStyleValues Style { get; private set; }
        public Color Color { get; private set; }
    }
}
