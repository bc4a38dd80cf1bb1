/*
 * Two WPF binding helpers. One converts the copies text to a numeric spinner value and back,
 * keeping whole numbers from 1 to 999. The other picks a content template for a button depending
 * on whether its content is plain text.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace BatchPrintCN
{
    /// <summary>印本份数文本框（string"1"）→ 上下箭头 NumericUpDown（double）的双向转换。
    /// 解析失败 / 小于 1 一律回落 1。</summary>
    public class CopiesTextToNumberConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string s && double.TryParse(s, out double n) && n >= 1) return n;
            return 1.0;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Math.Round rounds halves to even, so 2.5 becomes "2". 1000.4 rounds to 1000 and is
            // then capped to "999". Non-double input gives "1".
            if (value is double d && d >= 1) return Math.Min(999, Math.Round(d)).ToString();
            return "1";
        }
    }

    /// <summary>按按钮当前显示内容选文字模板：
    /// 纯文本（字符串）→ 优先用按钮自身的 ContentTemplate，没有时用 TextTemplate；
    /// 非字符串（TextBlock 行内图标+文字组合）→ 沿用按钮自身的 ContentTemplate。</summary>
    public class BtnContentTemplateSelector : DataTemplateSelector
    {
        public DataTemplate TextTemplate { get; set; }
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var cp = container as ContentPresenter;
            var btn = cp == null ? null : cp.TemplatedParent as Button;
            // Outside a button's template, returning null leaves the template choice to WPF's
            // default.
            if (btn == null) return null;
            if (!(item is string)) return btn.ContentTemplate;  // 非字符串(TextBlock图标组合)
            return btn.ContentTemplate ?? TextTemplate;
        }
    }
}
