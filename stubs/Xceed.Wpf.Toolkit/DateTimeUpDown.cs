// Stand-in for DateTimeUpDown, DateTimePicker and TimeSpanUpDown of the Xceed Extended WPF Toolkit
// (not served here). The part of the date under the caret (CurrentDateTimePart) is the one the
// Up/Down keys and buttons step.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Xceed.Wpf.Toolkit
{
    public enum DateTimeFormat
    {
        Custom,
        FullDateTime,
        LongDate,
        LongTime,
        MonthDay,
        RFC1123,
        ShortDate,
        ShortTime,
        SortableDateTime,
        UniversalSortableDateTime,
        YearMonth
    }

    public enum DateTimePart
    {
        Day,
        DayName,
        AmPmDesignator,
        Millisecond,
        Hour12,
        Hour24,
        Minute,
        Month,
        MonthName,
        Other,
        Period,
        TimeZone,
        Second,
        Year
    }

    public class DateTimeUpDown : UpDownBase<DateTime?>
    {
        public static readonly DependencyProperty FormatProperty = DependencyProperty.Register(
            "Format", typeof(DateTimeFormat), typeof(DateTimeUpDown),
            new FrameworkPropertyMetadata(DateTimeFormat.FullDateTime, (d, e) => ((DateTimeUpDown)d).RefreshText()));

        public static readonly DependencyProperty FormatStringProperty = DependencyProperty.Register(
            "FormatString", typeof(string), typeof(DateTimeUpDown),
            new FrameworkPropertyMetadata(null, (d, e) => ((DateTimeUpDown)d).RefreshText()));

        static DateTimeUpDown()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DateTimeUpDown), new FrameworkPropertyMetadata(typeof(DateTimeUpDown)));
        }

        public DateTimeUpDown()
        {
            CurrentDateTimePart = DateTimePart.Other;
        }

        public DateTimeFormat Format
        {
            get { return (DateTimeFormat)GetValue(FormatProperty); }
            set { SetValue(FormatProperty, value); }
        }

        public string FormatString
        {
            get { return (string)GetValue(FormatStringProperty); }
            set { SetValue(FormatStringProperty, value); }
        }

        public DateTimePart CurrentDateTimePart { get; set; }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (TextBox != null)
                TextBox.SelectionChanged += (s, e) => CurrentDateTimePart = PartAt(TextBox.Text, TextBox.SelectionStart);
        }

        void RefreshText()
        {
            Text = ConvertValueToText(Value);
        }

        string Pattern
        {
            get
            {
                var f = CultureInfo.CurrentCulture.DateTimeFormat;
                switch (Format)
                {
                    case DateTimeFormat.Custom: return string.IsNullOrEmpty(FormatString) ? f.FullDateTimePattern : FormatString;
                    case DateTimeFormat.LongDate: return f.LongDatePattern;
                    case DateTimeFormat.LongTime: return f.LongTimePattern;
                    case DateTimeFormat.MonthDay: return f.MonthDayPattern;
                    case DateTimeFormat.RFC1123: return f.RFC1123Pattern;
                    case DateTimeFormat.ShortDate: return f.ShortDatePattern;
                    case DateTimeFormat.ShortTime: return f.ShortTimePattern;
                    case DateTimeFormat.SortableDateTime: return f.SortableDateTimePattern;
                    case DateTimeFormat.UniversalSortableDateTime: return f.UniversalSortableDateTimePattern;
                    case DateTimeFormat.YearMonth: return f.YearMonthPattern;
                    default: return f.FullDateTimePattern;
                }
            }
        }

        protected override string ConvertValueToText(DateTime? value)
        {
            return value.HasValue ? value.Value.ToString(Pattern, CultureInfo.CurrentCulture) : string.Empty;
        }

        /// <summary>
        /// Parses the text; the parts the format does not show (the time of a date-only format, the
        /// date of a time-only one) are kept from the current value.
        /// </summary>
        protected override bool TryConvertTextToValue(string text, out DateTime? result)
        {
            result = null;
            if (string.IsNullOrWhiteSpace(text))
                return true;
            DateTime parsed;
            if (!DateTime.TryParseExact(text, Pattern, CultureInfo.CurrentCulture, DateTimeStyles.None, out parsed)
                && !DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out parsed))
                return false;
            if (Value.HasValue)
            {
                string tokens = Tokens(Pattern);
                bool hasDate = tokens.IndexOfAny(new[] { 'd', 'M', 'y' }) >= 0;
                bool hasTime = tokens.IndexOfAny(new[] { 'h', 'H', 'm', 's', 'f' }) >= 0;
                if (!hasTime)
                    parsed = parsed.Date + Value.Value.TimeOfDay;
                else if (!hasDate)
                    parsed = Value.Value.Date + parsed.TimeOfDay;
            }
            result = parsed;
            return true;
        }

        protected override bool IsOutOfRange(DateTime? value)
        {
            if (!value.HasValue)
                return false;
            return (Minimum.HasValue && value.Value < Minimum.Value) || (Maximum.HasValue && value.Value > Maximum.Value);
        }

        protected override DateTime? Step(DateTime? value, SpinDirection direction)
        {
            DateTime v = value ?? DateTime.Now;
            int n = direction == SpinDirection.Increase ? 1 : -1;
            switch (CurrentDateTimePart)
            {
                case DateTimePart.Year: return v.AddYears(n);
                case DateTimePart.Month:
                case DateTimePart.MonthName: return v.AddMonths(n);
                case DateTimePart.Day:
                case DateTimePart.DayName: return v.AddDays(n);
                case DateTimePart.Hour12:
                case DateTimePart.Hour24: return v.AddHours(n);
                case DateTimePart.AmPmDesignator: return v.AddHours(12 * n);
                case DateTimePart.Minute: return v.AddMinutes(n);
                case DateTimePart.Second: return v.AddSeconds(n);
                case DateTimePart.Millisecond: return v.AddMilliseconds(n);
                default: return v;
            }
        }

        /// <summary>The letters of the pattern outside quoted literals.</summary>
        static string Tokens(string pattern)
        {
            var sb = new System.Text.StringBuilder();
            bool quoted = false;
            foreach (char c in pattern)
            {
                if (c == '\'' || c == '"')
                    quoted = !quoted;
                else if (!quoted && char.IsLetter(c))
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The n-th run of letters or digits in the text belongs to the n-th field of the pattern;
        /// a caret on a separator gives Other.
        /// </summary>
        DateTimePart PartAt(string text, int caret)
        {
            var fields = new List<string>();
            bool quoted = false;
            string current = string.Empty;
            foreach (char c in Pattern)
            {
                if (c == '\'' || c == '"')
                {
                    quoted = !quoted;
                    continue;
                }
                if (!quoted && char.IsLetter(c) && (current.Length == 0 || current[0] == c))
                {
                    current += c;
                    continue;
                }
                if (current.Length > 0)
                    fields.Add(current);
                current = !quoted && char.IsLetter(c) ? c.ToString() : string.Empty;
            }
            if (current.Length > 0)
                fields.Add(current);

            int run = -1;
            bool inRun = false;
            for (int i = 0; i < text.Length && i <= caret; i++)
            {
                bool word = char.IsLetterOrDigit(text[i]);
                if (word && !inRun)
                    run++;
                inRun = word;
                if (i == caret && !word)
                    return DateTimePart.Other;
            }
            if (run < 0 || run >= fields.Count)
                return DateTimePart.Other;

            string field = fields[run];
            switch (field[0])
            {
                case 'd': return field.Length > 2 ? DateTimePart.DayName : DateTimePart.Day;
                case 'M': return field.Length > 2 ? DateTimePart.MonthName : DateTimePart.Month;
                case 'y': return DateTimePart.Year;
                case 'h': return DateTimePart.Hour12;
                case 'H': return DateTimePart.Hour24;
                case 'm': return DateTimePart.Minute;
                case 's': return DateTimePart.Second;
                case 'f': return DateTimePart.Millisecond;
                case 't': return DateTimePart.AmPmDesignator;
                case 'z': return DateTimePart.TimeZone;
                case 'g': return DateTimePart.Period;
                default: return DateTimePart.Other;
            }
        }
    }

    /// <summary>DateTimeUpDown used as a date picker; this stand-in has no calendar drop-down.</summary>
    public class DateTimePicker : DateTimeUpDown
    {
        static DateTimePicker()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DateTimePicker), new FrameworkPropertyMetadata(typeof(DateTimePicker)));
        }
    }

    /// <summary>Edits a TimeSpan as hh:mm:ss; the segment under the caret is the one stepped.</summary>
    public class TimeSpanUpDown : UpDownBase<TimeSpan?>
    {
        static TimeSpanUpDown()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TimeSpanUpDown), new FrameworkPropertyMetadata(typeof(TimeSpanUpDown)));
        }

        protected override string ConvertValueToText(TimeSpan? value)
        {
            return value.HasValue ? value.Value.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture) : string.Empty;
        }

        protected override bool TryConvertTextToValue(string text, out TimeSpan? result)
        {
            result = null;
            if (string.IsNullOrWhiteSpace(text))
                return true;
            TimeSpan parsed;
            if (!TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out parsed))
                return false;
            result = parsed;
            return true;
        }

        protected override bool IsOutOfRange(TimeSpan? value)
        {
            if (!value.HasValue)
                return false;
            return (Minimum.HasValue && value.Value < Minimum.Value) || (Maximum.HasValue && value.Value > Maximum.Value);
        }

        protected override TimeSpan? Step(TimeSpan? value, SpinDirection direction)
        {
            TimeSpan v = value ?? TimeSpan.Zero;
            int caret = TextBox != null ? TextBox.SelectionStart : Text.Length;
            int segment = Text.Substring(0, Math.Min(caret, Text.Length)).Split(':').Length - 1;
            TimeSpan unit = segment <= 0 ? TimeSpan.FromHours(1) : segment == 1 ? TimeSpan.FromMinutes(1) : TimeSpan.FromSeconds(1);
            return direction == SpinDirection.Increase ? v + unit : v - unit;
        }
    }
}
