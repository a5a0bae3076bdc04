using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using EVRALIX.ZALSAVIO.TruSense.ProductDef;

namespace EVRALIX.ZALSAVIO.TruSense.ConfigPropertyEditorWpf.View
{
    /// <summary>
    /// Opens the configuration editor window. A plain class, so that the plug-in's callers compile
    /// under Mono without WPF: only a real edit loads the window.
    /// </summary>
    public static class WpfConfigPropertyEditor
    {
        /// <summary>
        /// Opens the editor on the bag (a new empty bag when null). Returns true on OK, with the
        /// edited bag in <paramref name="bag"/>, false on Cancel.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool? Edit(ref ConfigBag bag, bool browseOnly)
        {
            var editor = new WpfConfigPropertyEditorWindow(bag ?? new ConfigBag(), browseOnly);
            bool? result = editor.ShowDialog();
            if (result == true)
            {
                bag = editor.Bag;
            }
            return result;
        }
    }

    /// <summary>
    /// The TruSense configuration editor in its plainest form: a window showing the ConfigBag as
    /// XML text. OK loads the edited text back into a bag (an invalid text keeps the window open
    /// with the error); Cancel leaves the bag as it was. Browse only shows the text read-only.
    /// </summary>
    public class WpfConfigPropertyEditorWindow : Window
    {
        private readonly TextBox mText;
        private readonly bool mBrowseOnly;

        internal WpfConfigPropertyEditorWindow(ConfigBag bag, bool browseOnly)
        {
            mBrowseOnly = browseOnly;
            Title = "TruSense Configuration";
            Width = 800;
            Height = 600;
            Bag = bag;

            mText = new TextBox
            {
                Text = bag.OutputAsString(),
                AcceptsReturn = true,
                AcceptsTab = true,
                IsReadOnly = browseOnly,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new System.Windows.Media.FontFamily("Consolas")
            };

            var ok = new Button { Content = "OK", Width = 80, Margin = new Thickness(4), IsDefault = true };
            ok.Click += OnOk;
            var cancel = new Button { Content = "Cancel", Width = 80, Margin = new Thickness(4), IsCancel = true };

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);

            var dock = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Bottom);
            dock.Children.Add(buttons);
            dock.Children.Add(mText);
            Content = dock;
        }

        /// <summary>The bag after OK (the one given if nothing was changed).</summary>
        public ConfigBag Bag { get; private set; }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            if (!mBrowseOnly)
            {
                try
                {
                    using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(mText.Text)))
                    {
                        Bag = ConfigBag.Load(stream);
                    }
                }
                catch (Exception err)
                {
                    MessageBox.Show(this, err.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            DialogResult = true;
        }
    }
}
