using System.Windows.Controls;

namespace Garrezo.ParameterViewer
{
    /// <summary>
    /// Interaction logic for GraphControl.xaml
    /// </summary>
    public partial class GraphControl : UserControl
    {
        /// <summary>
        /// Only loads the XAML; the constructor adds no behaviour of its own.
        /// </summary>
        public GraphControl()
        {
            InitializeComponent();
        }
    }
}
