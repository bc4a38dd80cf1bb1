using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BatchPrintCN
{
    /// <summary>
    /// 加密 PDF 的密码输入框：显示文件名与提示，确定返回 true（Password 为输入），取消/关窗为 false。
    /// </summary>
    public class PdfPasswordWindow : Window
    {
        private readonly PasswordBox _box;

        public PdfPasswordWindow(string fileName, string hint)
        {
            var app = Application.Current;
            var fg = (Brush)(app.TryFindResource("TextPrimaryBrush") ?? Brushes.Black);
            var sub = (Brush)(app.TryFindResource("TextSecondaryBrush") ?? Brushes.Gray);
            var bg = (Brush)(app.TryFindResource("WindowBgBrush") ?? Brushes.White);

            Title = fileName;
            Width = 420;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Background = bg;

            var stack = new StackPanel { Margin = new Thickness(16) };
            stack.Children.Add(new TextBlock
            {
                Text = fileName, Foreground = fg, FontSize = 14, FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 6)
            });
            stack.Children.Add(new TextBlock
            {
                Text = hint, Foreground = sub, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
            });
            _box = new PasswordBox { Height = 30, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 14) };
            stack.Children.Add(_box);

            var rowBtns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // IsDefault maps Enter to OK, IsCancel maps Esc to cancel.
            var ok = new Button { Content = L("s.Ok"), Width = 84, Height = 30, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            var cancel = new Button { Content = L("s.Cancel"), Width = 84, Height = 30, IsCancel = true };
            ok.Style = (Style)app.TryFindResource("BtnPrimary");
            cancel.Style = (Style)app.TryFindResource("BtnOutline");
            ok.Click += (s, e) => DialogResult = true;
            cancel.Click += (s, e) => DialogResult = false;
            rowBtns.Children.Add(ok);
            rowBtns.Children.Add(cancel);
            stack.Children.Add(rowBtns);

            Content = stack;
            Loaded += (s, e) => _box.Focus();
        }

        /// <summary>输入的密码（窗口关闭后仍可读）。</summary>
        public string Password => _box.Password;

        private static string L(string key)
        {
            try { return (Application.Current?.TryFindResource(key) as string) ?? key; }
            catch { return key; }
        }
    }
}
