using System;
using System.Globalization;
using System.Reflection;
using System.Threading;
using Garrezo.Dataxfer;
using Xunit;

namespace Garrezo.Tests
{
    /// <summary>005: the text parsing and formatting the native program calls.</summary>
    public unsafe class AtlTests
    {
        // Module1 is internal to ATL (every part has its own Module1), so it is reached by name.
        private static readonly Type Module1 = typeof(SettingsHelperWrapper).Assembly.GetType("Module1", true);
        private static readonly object NoApp = IntPtr.Zero;

        private static object Invoke(string name, int parameterCount, params object[] args)
        {
            foreach (MethodInfo method in Module1.GetMethods(BindingFlags.Static | BindingFlags.NonPublic))
            {
                if (method.Name == name && method.GetParameters().Length == parameterCount)
                {
                    return method.Invoke(null, args);
                }
            }
            throw new MissingMethodException("Module1", name);
        }

        private static void InCulture(string culture, Action action)
        {
            CultureInfo saved = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
            try { action(); }
            finally { Thread.CurrentThread.CurrentCulture = saved; }
        }

        [Fact]
        public void TimeSpanTextIsParsedWithHoursBeyondADayAndShortForms()
        {
            InCulture("en-US", () =>
            {
                Assert.Equal(new TimeSpan(30, 15, 20), Invoke("ParseTimeSpan", 2, NoApp, "0030:15:20"));
                Assert.Equal(new TimeSpan(0, 5, 30), Invoke("ParseTimeSpan", 2, NoApp, "05:30"));
                Assert.Equal(TimeSpan.Zero, Invoke("ParseTimeSpan", 2, NoApp, "12"));
            });
        }

        [Fact]
        public void TimeSpanIsFormattedWithFourDigitHoursAndASeparateSign()
        {
            InCulture("en-US", () =>
            {
                Assert.Equal("0027:30:00.000", Invoke("FormatTimeSpan", 2, NoApp, TimeSpan.FromHours(27.5)));
                Assert.Equal("-0001:02:03.004", Invoke("FormatTimeSpan", 2, NoApp, -new TimeSpan(0, 1, 2, 3, 4)));
            });
            InCulture("de-DE", () => Assert.Equal("0000:00:01,500", Invoke("FormatTimeSpan", 2, NoApp, TimeSpan.FromSeconds(1.5))));
        }

        [Fact]
        public void NegativeTimeSpanTextParsesBackToWhatFormatWrites()
        {
            InCulture("en-US", () =>
            {
                TimeSpan span = -new TimeSpan(1, 30, 0);
                object text = Invoke("FormatTimeSpan", 2, NoApp, span);
                Assert.Equal("-0001:30:00.000", text);
                Assert.Equal(span, Invoke("ParseTimeSpan", 2, NoApp, text));
            });
        }

        [Fact]
        public void NumbersBecomeDoubleLongOrStayText()
        {
            InCulture("en-US", () =>
            {
                Assert.Equal(2.5, Invoke("ParseNumber", 2, NoApp, "2.5"));
                Assert.Equal(12L, Invoke("ParseNumber", 2, NoApp, "12"));
                Assert.Equal("abc", Invoke("ParseNumber", 2, NoApp, "abc"));
            });
        }

        [Fact]
        public void DateTimeWithZoneGivesTheTimeAndTheZoneName()
        {
            InCulture("en-US", () =>
            {
                object[] args = { NoApp, "3/4/2024 10:20:30 (Eastern)", string.Empty };
                MethodInfo method = Module1.GetMethod("ParseDateTimeWithZone", BindingFlags.Static | BindingFlags.NonPublic);
                Assert.Equal(new DateTime(2024, 3, 4, 10, 20, 30), method.Invoke(null, args));
                Assert.Equal("Eastern", args[2]);
                args = new object[] { NoApp, "not a date", string.Empty };
                Assert.Equal(DateTime.MinValue, method.Invoke(null, args));
            });
        }
    }
}
