/*
 * Hides an element when the bound value is true and shows it for false, null or any non-bool.
 * Converting back yields true only for Collapsed, so Hidden maps to false.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BatchPrintCN
{
    public class InverseBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value is bool b && b) ? Visibility.Collapsed : Visibility.Visible;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value is Visibility v && v == Visibility.Collapsed);
        }
    }
}
