using System.Windows;
using System.Windows.Controls;

namespace Garrezo.UI.Export {
    public partial class ExportOptionsControl : UserControl {
        public ExportOptionsControl() {
            InitializeComponent();

        }

        /// <summary>
        /// Class handlers apply to every TextBox in the application, not only those inside this
        /// control.
        /// </summary>
        private void ExportOptionsControl_OnLoaded(object sender, RoutedEventArgs e) {
            EventManager.RegisterClassHandler(typeof(TextBox), GotFocusEvent, new RoutedEventHandler(TextBox_GotFocus));
            EventManager.RegisterClassHandler(typeof(TextBox), PreviewMouseDownEvent, new RoutedEventHandler(TextBox_PreviewMouseDown));
        }

        private void ExportOptionsControl_OnUnloaded(object sender, RoutedEventArgs e) {
            this.RemoveHandler(GotFocusEvent, new RoutedEventHandler(TextBox_GotFocus));
            this.RemoveHandler(PreviewMouseDownEvent, new RoutedEventHandler(TextBox_PreviewMouseDown));
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e) {
            (sender as TextBox)?.SelectAll();
        }

        /// <summary>
        /// The first click on an unfocused box focuses it and selects everything. Marking the click
        /// handled keeps it from placing the caret and dropping the selection. Later clicks behave
        /// normally.
        /// </summary>
        private void TextBox_PreviewMouseDown(object sender, RoutedEventArgs e) {
            var tb = sender as TextBox;
            if (tb == null) {
                return;
            }

            if (tb.IsFocused) {
                return;
            }

            tb.Focus();
            tb.SelectAll();
            e.Handled = true;
        }
    }
}
