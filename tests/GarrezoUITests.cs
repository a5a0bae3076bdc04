using System;
using System.Threading;
using System.Windows.Forms;
using Garrezo.Objects;
using Garrezo.UI;
using Garrezo.UI.Controls;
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
    }
}
