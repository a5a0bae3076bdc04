/*
 * Hosts the create-experiment dialog, hiding minimize and maximize once loaded; the view model's
 * commands call DoRequestCloseWithResult, whose value becomes what ShowDialog returns.
 */
using System.Windows;
using System.Windows.Controls;
using Garrezo.UI.Extensions;

namespace Garrezo.UI.ExperimentStart
{
    public partial class CreateExperimentWindow : Window, IFireRequestCloseWithResult
    {
        public CreateExperimentWindow()
        {
            this.InitializeComponent();
            this.Loaded += (s, e) => this.HideMinimizeAndMaximizeButtons();
        }

        public void DoRequestCloseWithResult(bool? result)
        {
            this.DialogResult = result;
            this.Close();
        }
    }
}
