/*
 * Gateway dialog window; DoRequestClose ends ShowDialog with true, so the chosen action is read
 * from the view model.
 */
using System.Windows;

namespace Garrezo.UI.ExperimentStart
{
    public partial class ExperimentGatewayWindow : Window, IFireRequestClose
    {
        public ExperimentGatewayWindow()
        {
            this.InitializeComponent();
        }

        public void DoRequestClose()
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
