/*
 * Lets XAML bindings show a System.Drawing.Icon as a WPF image source; the conversion runs one way
 * only.
 */
using System;
using System.Drawing;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Pages
{
    public class IconToImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
                              System.Globalization.CultureInfo culture)
        {
            // Copies the whole icon from its handle into a BitmapSource; a value that is not an
            // Icon fails the cast and throws.
            return Imaging.CreateBitmapSourceFromHIcon(
                       ((Icon)value).Handle,
                       System.Windows.Int32Rect.Empty,
                       BitmapSizeOptions.FromEmptyOptions());
        }

        public object ConvertBack(object value, Type targetType, object parameter,
                                  System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
