using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Garrezo.Objects.Variability;

namespace Garrezo.UI.Variability
{
    /// <summary>
    /// Editor of the variability (HRV) definitions. The host fills Vm through VariabilityUiInterop,
    /// shows the window modally and reads the definitions back when it returns true; Cancel puts
    /// back the copies taken by BackupPgDefinitions.
    /// </summary>
    public partial class VariabilityWindow : Window
    {
        internal Model.VariabilityViewModel Vm;

        public VariabilityWindow()
        {
            InitializeComponent();
            Vm = new Model.VariabilityViewModel();
            DataContext = Vm;
            BinSets.ItemsSource = Vm.VmFreqMngr.FreqBinSets;
        }

        private void New_OnClick(object sender, RoutedEventArgs e)
        {
            Vm.AddNewDefinition(false);
        }

        private void Copy_OnClick(object sender, RoutedEventArgs e)
        {
            Vm.AddNewDefinition(true);
        }

        private void Delete_OnClick(object sender, RoutedEventArgs e)
        {
            if (Vm.CurrentPgDefinition == null)
                return;
            if (MessageBox.Show(this, "Delete " + Vm.CurrentPgDefinition.Name + "?", Title, MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
                Vm.DeleteDefinition();
        }

        private void EnableAll_OnClick(object sender, RoutedEventArgs e)
        {
            if (Vm.CurrentPgDefinition != null)
                Vm.EnableAllSubject_Click();
        }

        private void ParserSegments_OnClick(object sender, RoutedEventArgs e)
        {
            string err;
            if (Vm.CurrentPgDefinition != null)
                Vm.ValidateParserSegments(Vm.CurrentPgDefinition, out err);
        }

        private void BinSets_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var binSet = BinSets.SelectedItem as FreqBinSetDefinition;
            if (binSet != null && Vm.CurrentPgDefinition != null)
                Vm.LoadBinSet(binSet.Name);
        }

        private void AddBin_OnClick(object sender, RoutedEventArgs e)
        {
            if (Vm.CurrentPgDefinition != null)
                Bins.SelectedItem = Vm.AddNewBin();
        }

        private void DeleteBin_OnClick(object sender, RoutedEventArgs e)
        {
            var bin = Bins.SelectedItem as FreqBinDefinition;
            if (bin != null)
                Vm.DeleteBin(bin);
        }

        private void Bins_OnRowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit)
                return;
            string err;
            BinValidationErrorCodes errCode;
            var bin = e.Row.Item as FreqBinDefinition;
            if (bin != null && Vm.BinSetValidate(bin, out err, out errCode) != null)
            {
                new Controls.Balloon(e.Row, err, Controls.BalloonType.Warning).Show();
            }
        }

        private void OK_OnClick(object sender, RoutedEventArgs e)
        {
            string err;
            if (!Vm.ValidateDefinitionName(out err))
            {
                MessageBox.Show(this, err, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Every definition must be complete before the host reads them back.
            foreach (PgDefinition def in Vm.PgDefinitions)
            {
                if (def.Validate(out err) != ErrorCodes.Success || !Vm.ValidateParserSegments(def, out err))
                {
                    Vm.CurrentPgDefinition = def;
                    MessageBox.Show(this, def.Name + ": " + err, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            DialogResult = true;
        }

        private void Cancel_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (DialogResult != true && Vm.IsAnythingUpdated())
                Vm.RestorePgDefinitions();
            base.OnClosing(e);
        }
    }
}
