/*
 * Makes every TextBox inside the control select all its text when it gains focus, including on the
 * first click into it. Handlers on the control itself catch routed focus and mouse events from
 * inner elements. From each event's source they climb up to the enclosing TextBox.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Garrezo.UI.Export {
    public partial class ExportOptionsControl : UserControl {
        public ExportOptionsControl() {
            InitializeComponent();

        }

        /// <summary>
        /// Handlers are attached to this control and apply to every TextBox inside it.
        /// </summary>
        private void ExportOptionsControl_OnLoaded(object sender, RoutedEventArgs e) {
            this.AddHandler(GotFocusEvent, new RoutedEventHandler(TextBox_GotFocus));
            this.AddHandler(PreviewMouseDownEvent, new RoutedEventHandler(TextBox_PreviewMouseDown));
        }

        /// <summary>
        /// The original source is often an element inside the TextBox template rather than the
        /// TextBox itself. Non-Visual elements such as text runs are climbed through the logical
        /// tree instead. Returns null when no TextBox encloses the source.
        /// </summary>
        private static TextBox FindTextBox(object source) {
            var d = source as DependencyObject;
            while (d != null && !(d is TextBox)) {
                d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }
            return d as TextBox;
        }

        private void ExportOptionsControl_OnUnloaded(object sender, RoutedEventArgs e) {
            this.RemoveHandler(GotFocusEvent, new RoutedEventHandler(TextBox_GotFocus));
            this.RemoveHandler(PreviewMouseDownEvent, new RoutedEventHandler(TextBox_PreviewMouseDown));
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e) {
            FindTextBox(e.OriginalSource)?.SelectAll();
        }

        private void TextBox_PreviewMouseDown(object sender, RoutedEventArgs e) {
            var tb = FindTextBox(e.OriginalSource);
            if (tb == null) {
                return;
            }

            // A click in a box that already has focus passes through, so the caret can be placed
            // normally.
            if (tb.IsFocused) {
                return;
            }

            tb.Focus();
            tb.SelectAll();
            // Marking the click handled stops the TextBox from moving the caret and clearing the
            // selection just made.
            e.Handled = true;
        }
    }
}
