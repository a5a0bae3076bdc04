using System.Windows.Forms;

namespace Garrezo.UI.Controls
{
    public class WizardControl : TabControl
    {
        public WizardControl()
        {
            // { get; set;} aren't designer-viewable properties
            // http://msdn.microsoft.com/en-us/library/vstudio/x1xe952s(v=vs.100).aspx
            TabStop = false;

            // designer-viewable properties
            // http://msdn.microsoft.com/en-us/library/vstudio/a28z1z3d(v=vs.100).aspx
            Multiline = true;
        }

        protected override void WndProc(ref Message m)
        {
            // hide the tabs outside the designer
            const int TCM_ADJUSTRECT = 0x1328;
            // Answering TCM_ADJUSTRECT with 1 instead of passing it on keeps the tab headers
            // hidden at run time; the designer still shows them so pages can be edited.
            if (m.Msg == TCM_ADJUSTRECT && !this.DesignMode)
            {
                m.Result = (System.IntPtr)1;
                return;
            }
            base.WndProc(ref m);
        }

        protected override void OnKeyDown(KeyEventArgs ke)
        {
            // help prevent users from messing it up
            if (ke.Control && ke.KeyCode == Keys.Tab)
            {
                // Ctrl+Tab would otherwise switch pages and skip wizard steps.
                return;
            }
            base.OnKeyDown(ke);
        }
    }
}
