using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
namespace Garrezo.AdvancedSearch.Infrastructure
{
    /// <summary>
    /// Converts between a Win32 color int with red in the low byte and a WPF Color.
    /// </summary>
    public class Win32ColorRefToColorConverter : IValueConverter
    {
        #region Implemented interfaces

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            //Get the int value of the color. This int is:
            //(blue * 65536) + (green * 256) + red;
            int colorValue = (int)value;

            //Get the values of the different color components/
            byte r = (byte)(colorValue & 255);
            // Example: 0x00FF8000 gives r = 0, g = 128, b = 255.
            byte g = (byte)((colorValue & 65280) >> 8);
            byte b = (byte)((colorValue & 16711680) >> 16);

            // FromRgb sets alpha to 255, so the top byte of the int is ignored; ConvertBack drops
            // alpha and always leaves the top byte zero.
            return Color.FromRgb(r, g, b);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Color color = (Color)value;

            //To go back to the Win32 Color ref, we need to do some shifts, since the
            //Win32 Color is = rgb in 1 int : blue << 16 + green << 8 + red;
            int win32Color = color.R + (color.G << 8) + (color.B << 16);
            return win32Color;

        }
        #endregion
    }
}
