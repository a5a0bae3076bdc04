using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;
using Garrezo.Objects;
using Garrezo.UI;
using Garrezo.UI.Controls;
using Garrezo.UI.SubjectConfig;
using Garrezo.UI.Variability;
using Xunit;

namespace Garrezo.Tests
{
    /// <summary>
    /// 026 WinForms dialogs, opened for real (run under Xvfb: xvfb-run -a dotnet test ...).
    /// </summary>
    public class GarrezoUITests
    {
        [Fact]
        public void ProgressDlgRunsItsTaskShowsProgressAndClosesWithTheTaskResult()
        {
            int? percentageSeen = null;
            string statusSeen = null;
            ProgressDlg dialog = null;
            dialog = new ProgressDlg((ref CancellationToken cancel, IProgress<ProgressStatus> progress, object data) =>
            {
                progress.Report(new ProgressStatus { StatusText = "Half " + data, Percentage = 50 });
                Thread.Sleep(300);
                dialog.BeginInvoke(new Action(() => { percentageSeen = dialog.ProgressPos; statusSeen = dialog.Status; }));
                Thread.Sleep(300);
                progress.Report(new ProgressStatus { Percentage = 100, Result = 7 });
            }, "way", "Splitting", false);

            dialog.ShowDialog();

            Assert.Equal(7, dialog.ResultCode);
            Assert.Equal(50, percentageSeen);
            Assert.Equal("Half way", statusSeen);
            Assert.Equal("Splitting", dialog.Title);
        }

        [Fact]
        public void WizardControlKeepsCtrlTabFromSwitchingPages()
        {
            using (var form = new Form())
            {
                var wizard = new WizardControl { Dock = DockStyle.Fill };
                wizard.TabPages.Add(new TabPage("Step 1"));
                wizard.TabPages.Add(new TabPage("Step 2"));
                form.Controls.Add(wizard);
                form.Show();
                Application.DoEvents();

                Assert.True(wizard.Multiline);
                Assert.False(wizard.TabStop);
                wizard.SelectedIndex = 1;
                Assert.Equal(1, wizard.SelectedIndex);
                form.Close();
            }
        }
        // The data-selection helpers are internal and WPF-free; reached by reflection from an
        // assembly type that names no WPF type (Mono has no PresentationFramework).
        static object CallDataSelection(string type, string method, params object[] args)
        {
            var t = typeof(ParserSegmentConverter.ManagedParserSegment).Assembly.GetType("Garrezo.UI.DataSelectionControl." + type, true);
            foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                if (m.Name == method && m.GetParameters().Length == args.Length &&
                    (args.Length == 0 || m.GetParameters()[0].ParameterType.IsInstanceOfType(args[0])))
                    return m.Invoke(null, args);
            throw new MissingMethodException(type, method);
        }

        static ChannelSegment Segment(long channel, string label, int startMinute, int endMinute, int spanMs)
        {
            var zero = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return new ChannelSegment
            {
                ChannelId = channel, Label = label, Start = zero.AddMinutes(startMinute), End = zero.AddMinutes(endMinute),
                InterSampleSpan = TimeSpan.FromMilliseconds(spanMs)
            };
        }

        [Fact]
        public void DataSelectionReportsEachSampleRateChangeWithinAChannelOnly()
        {
            var segments = new List<ChannelSegment>
            {
                // Out of order on purpose: the check walks each channel in start order.
                Segment(1, "Rat1 - ECG", 20, 30, 2),
                Segment(1, "Rat1 - ECG", 0, 10, 1),
                Segment(1, "Rat1 - ECG", 10, 20, 1),
                Segment(1, "Rat1 - ECG", 30, 40, 1),
                // Another channel at another rate is no change.
                Segment(2, "Rat2 - BP", 0, 10, 4),
                Segment(2, "Rat2 - BP", 10, 20, 4),
            };

            var changes = (List<Tuple<string, DateTime>>)CallDataSelection("SegmentDataProvider", "CheckForSampleRateChanges", (IEnumerable<ChannelSegment>)segments);

            Assert.Equal(2, changes.Count);
            Assert.All(changes, c => Assert.Equal("Rat1 - ECG", c.Item1));
            Assert.Equal(new[] { 20, 30 }, changes.ConvertAll(c => c.Item2.Minute));
        }

        [Fact]
        public void DataSelectionRangeAndSizeEstimateCoverOnlyTheChosenChannels()
        {
            var segments = new List<ChannelSegment>
            {
                Segment(1, "a", 5, 10, 1),
                Segment(1, "a", 15, 25, 1),
                Segment(3, "c", 0, 60, 1),
            };

            var range = (Tuple<DateTime, DateTime>)CallDataSelection("SegmentDataProvider", "GetSelectedMinMax", (IEnumerable<ChannelSegment>)segments, (IEnumerable<long>)new List<long> { 1 });
            Assert.Equal(5, range.Item1.Minute);
            Assert.Equal(25, range.Item2.Minute);

            // No chosen channel with data gives the inverted range the wizard treats as nothing.
            var none = (Tuple<DateTime, DateTime>)CallDataSelection("SegmentDataProvider", "GetSelectedMinMax", (IEnumerable<ChannelSegment>)segments, (IEnumerable<long>)new List<long> { 2 });
            Assert.True(none.Item1 > none.Item2);

            // 2 bytes a sample: 768 samples at 1 ms make 1536 bytes, shown as 1.5 KB.
            var size = (long)CallDataSelection("SegmentDataProvider", "CalculateDataSize", range.Item1, range.Item1.AddMilliseconds(768), TimeSpan.FromMilliseconds(1));
            Assert.Equal(1536L, size);
            Assert.Equal("1.5 KB", CallDataSelection("ReviewDataFormatter", "FormatDataSize", size));
            Assert.Equal("0 B", CallDataSelection("ReviewDataFormatter", "FormatDataSize", 0L));
        }

        private class RecordingUserInterface : IUserInterface
        {
            public readonly List<string> Notices = new List<string>();
            public void InvokeAfterRepaint(Action action) { action(); }
            public bool ConfirmAction(string message, string caption) { return true; }
            public void Notify(string message, string caption) { Notices.Add(message); }
        }

        [Fact]
        public void SubjectConfigRefusesADigitalDisplayOnceDisplaysAndAnActiveTimerFillThe33Slots()
        {
            // 32 displays on over two subjects, and one parameter still off.
            var experiment = new Experiment();
            var parameters = new List<DerivedParameter>();
            for (int subjectIndex = 0; subjectIndex < 2; subjectIndex++)
            {
                var channel = new SubjectChannel { IsEnabled = true, Label = "BP" };
                var subjectParameters = new List<DerivedParameter>();
                for (int i = 0; i < 16 + subjectIndex; i++)
                    subjectParameters.Add(new DerivedParameter { Name = "P" + i, IsDigitalDisplayEnabled = i < 16 });
                channel.AlgorithmInfo.SetAlgorithm(1, string.Empty, subjectParameters);
                var subject = new Subject { Name = "Rat" + subjectIndex };
                subject.Channels.Add(channel);
                experiment.Subjects.Add(subject);
                parameters.AddRange(channel.AlgorithmInfo.DerivedParameters);
            }
            var ui = new RecordingUserInterface();
            var last = new DerivedParameterViewModel(parameters[32], null, experiment, Mode.IdleMode, ui, null);

            // With the timer on, 32 displays count as 33: the full 33 slots, so the 33rd display is refused.
            experiment.DigitalDisplayParameters.TimerCondition = TimerCondition.Up;
            last.IsDigitalDisplayEnabled = true;
            Assert.False(parameters[32].IsDigitalDisplayEnabled);
            Assert.Equal(new[] { "A maximum of 33 digital displays can be enabled" }, ui.Notices);

            // Without it there is room for one more; switching a display off is never refused.
            experiment.DigitalDisplayParameters.TimerCondition = TimerCondition.None;
            last.IsDigitalDisplayEnabled = true;
            Assert.True(parameters[32].IsDigitalDisplayEnabled);
            Assert.Equal(33, experiment.GetDigitalDisplayCount());
            experiment.DigitalDisplayParameters.TimerCondition = TimerCondition.Up;
            last.IsDigitalDisplayEnabled = false;
            Assert.False(parameters[32].IsDigitalDisplayEnabled);
            Assert.Single(ui.Notices);
        }

        [Fact]
        public void VariabilityDefinitionReadsBackFractionalRatesUnderACommaDecimalCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // Its constructors build the bin set, whose colours are WPF types.
                var definition = (PgDefinition)FormatterServices.GetUninitializedObject(typeof(PgDefinition));
                definition.Rate = 50.5;
                definition.MinFrequency = 0.5;
                definition.MaxFrequency = 4.5;

                Assert.Equal(50.5, definition.Rate);
                Assert.Equal(0.5, definition.MinFrequency);
                Assert.Equal(4.5, definition.MaxFrequency);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ExportDateFilterTurnsExperimentZoneTimesIntoUtc()
        {
            // The view model's constructor opens the results database and WPF views; only the
            // zone and the shown times matter here.
            var type = typeof(ParserSegmentConverter.ManagedParserSegment).Assembly.GetType("Garrezo.UI.Export.ExportOptionsViewModel", true);
            var options = (IExportOptionsRetriever)FormatterServices.GetUninitializedObject(type);
            var zone = TimeZoneInfo.CreateCustomTimeZone("Experiment", TimeSpan.FromHours(5), "Experiment", "Experiment");
            type.GetField("_experimentTimeZoneInfo", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(options, zone);
            type.GetProperty("DisplayableStartDateTime").SetValue(options, TimeZoneInfo.ConvertTimeFromUtc(new DateTime(2024, 3, 1, 6, 0, 0, DateTimeKind.Utc), zone));
            type.GetProperty("DisplayableEndDateTime").SetValue(options, new DateTime(2024, 3, 1, 23, 30, 0));

            Assert.Equal(new DateTime(2024, 3, 1, 6, 0, 0), options.StartDateTime);
            Assert.Equal(new DateTime(2024, 3, 1, 18, 30, 0), options.EndDateTime);
            Assert.Equal(DateTimeKind.Utc, options.EndDateTime.Kind);
        }
    }
}
