/*
 * Maps a bool to Visibility for bindings: true gives Visible, and false or null gives Collapsed.
 * Converting back turns null, Hidden and Collapsed into false and any other Visibility into true.
 * Any non-bool value makes the cast throw.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Pages
{
    public class BooleanVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null && (bool)value ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || (Visibility)value == Visibility.Hidden || (Visibility)value == Visibility.Collapsed)
                return false;

            return true;
        }
    }
}
