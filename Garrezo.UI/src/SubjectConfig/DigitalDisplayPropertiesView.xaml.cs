/*
 * Code-behind that only loads the XAML layout of this view.
 */
using System.Windows.Controls;

namespace Garrezo.UI.SubjectConfig
{
    public partial class DigitalDisplayPropertiesView : UserControl
    {
        public DigitalDisplayPropertiesView()
        {
            InitializeComponent();
        }
    }
}
