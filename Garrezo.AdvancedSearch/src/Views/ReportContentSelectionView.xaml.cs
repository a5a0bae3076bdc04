/*
 * Window code-behind that only loads its XAML layout in the constructor and adds no logic.
 */
using System.Windows;

namespace Garrezo.AdvancedSearch.Views
{
    /// <summary>
    /// Interaction logic for ReportContentSelectionView.xaml
    /// </summary>
    public partial class ReportContentSelectionView : Window
    {
        public ReportContentSelectionView()
        {
            InitializeComponent();
        }
    }
}
