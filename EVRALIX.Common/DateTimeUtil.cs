using System;
using System.Collections;
using System.Globalization;
using System.Linq;

namespace EVRALIX.Common
{
    /// <summary>
    /// Conversions between DateTime and time_t, the seconds since 1970-01-01 UTC that the devices send.
    /// </summary>
    public static class DateTimeUtil
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>The UTC time of the time_t (fractions of a second kept).</summary>
        public static DateTime ToDateTime(Double timeT)
        {
            return Epoch.AddTicks((Int64)Math.Round(timeT * TimeSpan.TicksPerSecond));
        }

        /// <summary>The UTC time of a device's time_t.</summary>
        public static DateTime ToDateTime(this UInt32 timeT)
        {
            return Epoch.AddSeconds(timeT);
        }

        /// <summary>Whole seconds since 1970 UTC; a local time is converted to UTC first, an unspecified one is taken as UTC.</summary>
        public static UInt32 ToTimeT(DateTime dateTime)
        {
            DateTime utc = dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : dateTime;
            Double seconds = Math.Floor((utc - Epoch).TotalSeconds);
            if (seconds <= 0)
            {
                return 0;
            }
            return seconds >= UInt32.MaxValue ? UInt32.MaxValue : (UInt32)seconds;
        }

        public static UInt32 UtcNowAsTimeT()
        {
            return ToTimeT(DateTime.UtcNow);
        }

        /// <summary>The time of time_t 0 (1970-01-01 UTC).</summary>
        public static DateTime ZeroTimeT()
        {
            return Epoch;
        }
    }

    /// <summary>
    /// A value that a message display formats (see MxMessageValueDisplayFormatting).
    /// </summary>
    public interface IFormattableObject
    {
        void SetValue(Object value);
        String ToString(String format);
    }

    /// <summary>
    /// Formats a time_t value as its UTC date and time.
    /// </summary>
    public class TimeT : IFormattableObject
    {
        public const String DefaultFormat = "yyyy-MM-dd HH:mm:ss";

        public TimeT()
        {
        }

        public TimeT(Double value)
        {
            Value = value;
        }

        public Double Value { get; set; }

        public DateTime DateTime
        {
            get { return DateTimeUtil.ToDateTime(Value); }
        }

        public void SetValue(Object value)
        {
            Value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        public String ToString(String format)
        {
            return DateTime.ToString(String.IsNullOrWhiteSpace(format) ? DefaultFormat : format, CultureInfo.InvariantCulture);
        }

        public override String ToString()
        {
            return ToString(null);
        }
    }

    /// <summary>
    /// Formats an array of UInt16 as its items in decimal (or in the number format given).
    /// </summary>
    public class UInt16ArrayFormmatter : IFormattableObject
    {
        private UInt16[] _values = new UInt16[0];

        public void SetValue(Object value)
        {
            IEnumerable items = value as IEnumerable;
            _values = items != null
                ? items.Cast<Object>().Select(o => Convert.ToUInt16(o, CultureInfo.InvariantCulture)).ToArray()
                : new[] { Convert.ToUInt16(value, CultureInfo.InvariantCulture) };
        }

        public String ToString(String format)
        {
            return "[" + String.Join(", ", _values.Select(v => String.IsNullOrWhiteSpace(format) ? v.ToString(CultureInfo.InvariantCulture) : v.ToString(format, CultureInfo.InvariantCulture))) + "]";
        }

        public override String ToString()
        {
            return ToString(null);
        }
    }
}
