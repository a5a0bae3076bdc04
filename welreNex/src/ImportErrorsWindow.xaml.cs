/*
 * Dialog window that loads its XAML content and closes itself when OK is clicked.
 */
using System.Windows;

namespace welreNex
{
  /// <summary>
  /// Interaction logic for ImportErrorsWindow.xaml
  /// </summary>
  public partial class ImportErrorsWindow : Window
  {
    public ImportErrorsWindow()
    {
      InitializeComponent();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
      this.Close();
    }
  }
}
