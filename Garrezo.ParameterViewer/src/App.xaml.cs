/*
 * Sets up application-wide text box behaviour and start-up settings before any window opens. Every
 * TextBox gets two class handlers, so entering a box by keyboard or by a first click selects its
 * whole contents. The first command-line argument, if any, is kept in a static field for later
 * use. The load limit is read from the LoadLimitBytes app setting, and the static fields at the
 * bottom of the class hold these limits for the rest of the program.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Garrezo.UI.Controls;


namespace Garrezo.ParameterViewer
{
    public class ApplicationStartupInformation
    {
        public static string RequestedExperiment;
    }

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public const string ProgramName = "Garrezo Parameter Viewer";

        protected override void OnStartup(StartupEventArgs e)
        {
            // This block is used to auto select the contents of a textbox on focus.
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.GotFocusEvent, new RoutedEventHandler(TextBox_GotFocus));
            // The first mouse click on a box that is not yet focused would otherwise place the
            // caret and undo the selection made on focus.
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.PreviewMouseDownEvent, new RoutedEventHandler(TextBox_PreviewMouseDown));

            base.OnStartup(e);
            if (e.Args.Any())
            {
                // Only the first argument is kept, and any others are ignored.
                ApplicationStartupInformation.RequestedExperiment = e.Args[0];
            }

            // A non-numeric setting makes Convert.ToInt64 throw here. A missing setting falls back
            // to the same value as the field's initializer.
            LoadLimitBytes = Convert.ToInt64(ConfigurationManager.AppSettings["LoadLimitBytes"] ?? "2147483648");
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox)?.SelectAll();
        }

        /// <summary>
        /// Walks up the visual tree so that text boxes inside a DateTimeControl or the listed Xceed
        /// controls keep their own click handling.
        /// </summary>
        private void TextBox_PreviewMouseDown(object sender, RoutedEventArgs e)
        {
            var parent = sender as DependencyObject;
            while (parent != null)
            {
                if (parent is DateTimeControl)
                {
                    return;
                }
                if (parent is Xceed.Wpf.Toolkit.TimeSpanUpDown || parent is Xceed.Wpf.Toolkit.WatermarkTextBox ||
                    parent is Xceed.Wpf.Toolkit.AutoSelectTextBox)
                {
                    return;
                }
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }

            TextBox textBox = sender as TextBox;
            if (textBox == null)
            {
                return;
            }

            // A box that already has focus gets a normal click, so the user can still place the
            // caret inside it.
            if (textBox.IsFocused)
            {
                return;
            }

            textBox.Focus();
            textBox.SelectAll();
            // Marking the event handled stops the rest of the mouse-down processing from
            // collapsing the selection that was just made.
            e.Handled = true;
        }

        public static long LoadLimitBytes = 2147483648;
        public static bool LimitLoading = true;
        public static bool PromptLimitLoading = true;
    }
}
