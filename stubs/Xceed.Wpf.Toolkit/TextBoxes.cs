// Stand-in for AutoSelectTextBox and WatermarkTextBox of the Xceed Extended WPF Toolkit (not served here).
using System.Windows.Controls;

namespace Xceed.Wpf.Toolkit
{
    public class AutoSelectTextBox : TextBox
    {
    }

    /// <summary>The text box inside the up/down controls (template part PART_TextBox).</summary>
    public class WatermarkTextBox : AutoSelectTextBox
    {
    }
}
