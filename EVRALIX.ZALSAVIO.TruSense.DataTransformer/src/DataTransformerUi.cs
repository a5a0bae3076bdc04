using System;
using System.Windows.Forms;

namespace EVRALIX.ZALSAVIO.TruSense.DataTransformer
{
    /// <summary>
    /// Dialog that edits a DataTransformerConfig: channel and summary logging, logging duration and
    /// the base file name. OK writes the edited values into the config handed in; Cancel leaves it.
    /// </summary>
    public class DataTransformerUi : Form
    {
        private readonly DataTransformerConfig _config;
        private readonly CheckBox _channelData = new CheckBox { Text = "Log channel data", AutoSize = true };
        private readonly CheckBox _summaryData = new CheckBox { Text = "Log summary data", AutoSize = true };
        private readonly NumericUpDown _duration = new NumericUpDown { Minimum = 0, Maximum = uint.MaxValue, Width = 120 };
        private readonly TextBox _baseFilename = new TextBox { Width = 200 };

        public DataTransformerUi( DataTransformerConfig config )
        {
            _config = config;
            Text = "TruSense data logging";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding( 8 ) };
            layout.Controls.Add( _channelData, 0, 0 );
            layout.SetColumnSpan( _channelData, 2 );
            layout.Controls.Add( _summaryData, 0, 1 );
            layout.SetColumnSpan( _summaryData, 2 );
            layout.Controls.Add( new Label { Text = "Logging duration (s, 0 = no end)", AutoSize = true }, 0, 2 );
            layout.Controls.Add( _duration, 1, 2 );
            layout.Controls.Add( new Label { Text = "Folder name (empty = date)", AutoSize = true }, 0, 3 );
            layout.Controls.Add( _baseFilename, 1, 3 );

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add( cancel );
            buttons.Controls.Add( ok );
            layout.Controls.Add( buttons, 0, 4 );
            layout.SetColumnSpan( buttons, 2 );
            Controls.Add( layout );
            AcceptButton = ok;
            CancelButton = cancel;

            _channelData.Checked = config.ChannelDataEnabled;
            _summaryData.Checked = config.SummaryDataEnabled;
            _duration.Value = config.LoggingDurationSeconds;
            _baseFilename.Text = config.BaseFilename;
            ok.Click += ( sender, e ) => Apply();
        }

        private void Apply()
        {
            _config.ChannelDataEnabled = _channelData.Checked;
            _config.SummaryDataEnabled = _summaryData.Checked;
            _config.LoggingDurationSeconds = (uint) _duration.Value;
            _config.BaseFilename = _baseFilename.Text;
        }
    }
}
