/*
 * Window whose code-behind only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

using Garrezo.ParameterViewer.ViewModels;
using Garrezo.UI;

namespace Garrezo.ParameterViewer
{
    /// <summary>
    /// Interaction logic for GraphWindow.xaml
    /// </summary>
    public partial class GraphWindow : Window
    {
        public GraphWindow()
        {
            InitializeComponent();
        }
    }
}
