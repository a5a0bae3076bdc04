/*
 * Provides a XAML markup extension that turns a System.Drawing.Icon, given as content or as a
 * constructor argument, into a WPF BitmapSource through the icon's native handle. Icon must be set
 * before the value is requested, or ProvideValue throws.
 */
using System;
using System.Drawing;
using System.Windows.Interop;
using System.Windows.Markup;

namespace Garrezo.UI.Export {
    [ContentProperty("Icon")]
    public class ImageSourceExtensions : MarkupExtension {
        public Icon Icon { get; set; }

        public ImageSourceExtensions() { }
        public ImageSourceExtensions(Icon icon) {
            Icon = icon;
        }
        public override object ProvideValue(IServiceProvider serviceProvider) {
            return
                Imaging.CreateBitmapSourceFromHIcon(Icon.Handle, System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
        }


    }
}
