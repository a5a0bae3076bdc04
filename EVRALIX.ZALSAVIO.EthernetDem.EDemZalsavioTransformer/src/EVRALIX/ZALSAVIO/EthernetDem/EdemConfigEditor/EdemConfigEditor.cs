using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef;

namespace EVRALIX.ZALSAVIO.EthernetDem.EdemConfigEditor
{
    /// <summary>
    /// Opens the configuration editor window. A plain class, so that the plug-in's callers compile
    /// under Mono without WPF: only a real edit loads the window.
    /// </summary>
    public static class EdemConfigEditor
    {
        /// <summary>
        /// Shows the editor; on OK the configuration is replaced by the edited one. Returns the dialog result.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool? Edit(ref EdemConfigBag config, bool browseOnly)
        {
            var editor = new EdemConfigEditorWindow(config ?? new EdemConfigBag(), browseOnly);
            bool? result = editor.ShowDialog();
            if (result == true && editor.Result != null)
            {
                config = editor.Result;
            }
            return result;
        }
    }

    /// <summary>
    /// The eDEM configuration editor in its plainest form: the configuration bag as XML text, taken back
    /// when it loads and validates.
    /// </summary>
    public class EdemConfigEditorWindow : Window
    {
        private readonly TextBox _text;
        private readonly TextBlock _errors;
        private EdemConfigBag _result;

        /// <summary>The edited configuration after OK.</summary>
        internal EdemConfigBag Result { get { return _result; } }

        public EdemConfigEditorWindow(EdemConfigBag config, bool browseOnly)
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
