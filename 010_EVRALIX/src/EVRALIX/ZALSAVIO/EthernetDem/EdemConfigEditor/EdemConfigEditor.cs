using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef;

namespace EVRALIX.ZALSAVIO.EthernetDem.EdemConfigEditor
{
    /// <summary>
    /// The eDEM configuration editor in its plainest form: the configuration bag as XML text, taken back
    /// when it loads and validates.
    /// </summary>
    public class EdemConfigEditor : Window
    {
        private readonly TextBox _text;
        private readonly TextBlock _errors;
        private EdemConfigBag _result;

        public EdemConfigEditor(EdemConfigBag config, bool browseOnly)
        {
            Title = browseOnly ? "eDEM Configuration (read only)" : "eDEM Configuration";
            Width = 800;
            Height = 600;

            _text = new TextBox
            {
                Text = ToXml(config),
                AcceptsReturn = true,
                AcceptsTab = true,
                IsReadOnly = browseOnly,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            };
            _errors = new TextBlock { Foreground = System.Windows.Media.Brushes.Red, TextWrapping = TextWrapping.Wrap };

            var ok = new Button { Content = "OK", Width = 80, Margin = new Thickness(4), IsDefault = true, IsEnabled = !browseOnly };
            ok.Click += OnOk;
            var cancel = new Button { Content = "Cancel", Width = 80, Margin = new Thickness(4), IsCancel = true };

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);

            var panel = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Bottom);
            DockPanel.SetDock(_errors, Dock.Bottom);
            panel.Children.Add(buttons);
            panel.Children.Add(_errors);
            panel.Children.Add(_text);
            Content = panel;
        }

        /// <summary>
        /// Shows the editor; on OK the configuration is replaced by the edited one. Returns the dialog result.
        /// </summary>
        public static bool? Edit(ref EdemConfigBag config, bool browseOnly)
        {
            var editor = new EdemConfigEditor(config ?? new EdemConfigBag(), browseOnly);
            bool? result = editor.ShowDialog();
            if (result == true && editor._result != null)
            {
                config = editor._result;
            }
            return result;
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            try
            {
                var bag = EdemConfigBag.Load(new MemoryStream(Encoding.UTF8.GetBytes(_text.Text)));
                if (!bag.Validate())
                {
                    _errors.Text = bag.ErrorListText();
                    return;
                }
                _result = bag;
                DialogResult = true;
            }
            catch (Exception ex)
            {
                _errors.Text = ex.Message;
            }
        }

        private static string ToXml(EdemConfigBag config)
        {
            var stream = new MemoryStream();
            config.Save(stream);
            return Encoding.UTF8.GetString(stream.ToArray());
        }
    }
}
