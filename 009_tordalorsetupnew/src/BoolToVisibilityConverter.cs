/*
 * Converts a bool binding value to Visible or Collapsed and back, so WPF elements can be shown or
 * hidden from bool properties.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace tordalor_setup_new
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
        System.Globalization.CultureInfo culture)
        {
            // Both branches give the same mapping, so parameter does not change the result; a null
            // or non-bool value makes the cast throw.
            if (parameter == null)
                return (bool)value ? Visibility.Visible : Visibility.Collapsed;
            else
                return (bool)value ? Visibility.Visible : Visibility.Collapsed;

        }
        public object ConvertBack(object value, Type targetType, object parameter,
        System.Globalization.CultureInfo culture)
        {
            // Both Hidden and Collapsed map back to false.
            return (Visibility)value == Visibility.Visible;
        }

    }
}
