/*
 * Drives placeholder hints: null, non-string, empty or whitespace-only values show the hint, and
 * other text collapses it. The reverse direction leaves the source untouched by returning
 * Binding.DoNothing.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BatchPrintCN
{
    /// <summary>空字符串/空白 → Visible，非空 → Collapsed（占位提示用）。</summary>
    public class EmptyTextToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return string.IsNullOrWhiteSpace(value as string) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Windows.Data.Binding.DoNothing;
        }
    }
}
