/*
 * Builds a close-confirmation dialog in code: minimize to tray, or exit, plus a "don't ask again"
 * box, with an extra line while printing is busy. Show is the entry point. It uses the Override
 * stub if set; otherwise it shows the dialog modally and turns DialogResult and Choice into a
 * ClosePromptResult. Choice starts as Ask and only the two buttons change it, so closing the
 * window any other way yields a cancel. Internal members expose the controls and text for tests.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BatchPrintCN
{
    /// <summary>
    /// 关窗询问：最小化进托盘 / 退出 / 取消。
    /// 打印在做时多亮一行忙提示；点哪个都不二次确认。
    /// </summary>
    public class ClosePromptWindow : Window
    {
        private readonly CheckBox _remember;

        /// <summary>测试端口：对话框正文。</summary>
        internal string BodyLine { get { return _body == null ? null : _body.Text; } }

        /// <summary>测试端口：忙行文案；闲时返回空串。</summary>
        internal string WarnLine
        {
            // Reads empty when not busy, because the line is then collapsed.
            get { return (_warn != null && _warn.Visibility == Visibility.Visible) ? _warn.Text : ""; }
        }

        private TextBlock _body, _warn;

        /// <summary>测试端口：两枚动作按钮。</summary>
        internal Button KeepButton, ExitButton;

        /// <summary>
        /// 门控测试桩：非 null 时取代 ShowDialog（门控自检不弹真窗）。
        /// 入参 = 忙否；返回 null 视作取消。
        /// </summary>
        internal static Func<bool, ClosePromptResult> Override;

        public CloseBehavior Choice { get; private set; }

        public ClosePromptWindow(bool busy)
        {
            var app = Application.Current;
            // Each brush falls back to a fixed colour when the theme resource is missing.
            var fg = (System.Windows.Media.Brush)(app.TryFindResource("TextPrimaryBrush") ?? System.Windows.Media.Brushes.Black);
            var sub = (System.Windows.Media.Brush)(app.TryFindResource("TextSecondaryBrush") ?? System.Windows.Media.Brushes.Gray);
            var bg = (System.Windows.Media.Brush)(app.TryFindResource("WindowBgBrush") ?? System.Windows.Media.Brushes.White);

            Title = L("s.ClosePromptTitle");
            Width = 470;
            // Width is fixed at 470 and the height follows the content.
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Background = bg;

            // Rows 0–2 hold the body, the busy line and the buttons; a fourth row is added further
            // down for the checkbox.
            var grid = new Grid { Margin = new Thickness(18, 16, 18, 16) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            _body = new TextBlock
            {
                Text = L("s.ClosePromptBody"),
                Foreground = fg,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            };
            grid.Children.Add(_body);
            Grid.SetRow(_body, 0);

            _warn = new TextBlock
            {
                Text = busy ? L("s.ClosePromptBusy") : "",
                Foreground = sub,
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8),
                Visibility = busy ? Visibility.Visible : Visibility.Collapsed
            };
            Grid.SetRow(_warn, 1);
            grid.Children.Add(_warn);

            // 按钮行
            var rowBtns = new StackPanel { Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };

            var keep = new Button { Content = L("s.CloseMinimizeBtn"),
                MinWidth = 118, Height = 30,
                Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            KeepButton = keep;
            var exit = new Button { Content = L("s.CloseExitApp"), MinWidth = 96, Height = 30 };
            ExitButton = exit;
            // A missing style resource leaves Style null, so the button keeps its default look.
            keep.Style = (Style)app.TryFindResource("BtnPrimary");
            exit.Style = (Style)app.TryFindResource("BtnOutline");
            // Setting DialogResult to true closes the modal window and makes ShowDialog return
            // true.
            keep.Click += delegate { Choice = CloseBehavior.Minimize; DialogResult = true; };
            exit.Click += delegate { Choice = CloseBehavior.Exit; DialogResult = true; };

            rowBtns.Children.Add(keep);
            rowBtns.Children.Add(exit);
            Grid.SetRow(rowBtns, 2);
            grid.Children.Add(rowBtns);

            _remember = new CheckBox
            {
                Content = L("s.CloseRemember"),
                FontSize = 12.5,
                Foreground = sub,
                Margin = new Thickness(0, 14, 0, 0),
                IsChecked = false
            };
            Grid.SetRow(_remember, 3);
            // The fourth row is added after SetRow; Grid resolves row indices at layout time, so
            // this order is fine.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.Children.Add(_remember);

            Content = grid;

            // Ask marks "no button pressed", which Show maps to Cancel.
            Choice = CloseBehavior.Ask;

            // 打开时焦点落在"最小化"按钮上（回车即选它）
            Loaded += (s, e) => keep.Focus();
        }

        /// <summary>勾选"别再问我"时的标志。</summary>
        public bool Remember { get { return _remember != null && _remember.IsChecked == true; } }

        /// <summary>测试端口："别再问我"勾选框。</summary>
        internal CheckBox RememberBox { get { return _remember; } }

        private static string L(string key)
        {
            try
            {
                return (Application.Current == null ? null : Application.Current.TryFindResource(key)) as string ?? key;
            }
            catch { return key; }
        }

        /// <summary>当前语言的对话框正文（忙时附忙行）。</summary>
        internal static string BodyText(bool busy)
        {
            // Builds the same body text as the window, with the busy line after a newline, without
            // creating a window.
            return L("s.ClosePromptBody") + (busy ? "\n" + L("s.ClosePromptBusy") : "");
        }

        /// <summary>显示对话框并返回三态结果；owner 为空/不可见时不设 Owner。</summary>
        public static ClosePromptResult Show(Window owner, bool busy)
        {
            var over = Override;
            // The stub receives the busy flag; a null return is treated as cancel.
            if (over != null) return over(busy) ?? ClosePromptResult.Cancel();
            var dlg = new ClosePromptWindow(busy);
            if (owner != null && owner.IsVisible) dlg.Owner = owner;
            bool? ok = dlg.ShowDialog();
            // Any close other than the two buttons returns Cancel, and the checkbox state is
            // discarded.
            if (ok != true || dlg.Choice == CloseBehavior.Ask)
                return ClosePromptResult.Cancel();
            // Cancelled keeps its default of false on this path.
            return new ClosePromptResult { Choice = dlg.Choice, Remember = dlg.Remember };
        }
    }

    /// <summary>关窗询问的返回。</summary>
    public sealed class ClosePromptResult
    {
        public CloseBehavior Choice;
        public bool Remember;
        public bool Cancelled;

        public static ClosePromptResult Cancel()
        {
            // A cancel carries Choice Ask, Cancelled true and Remember false.
            return new ClosePromptResult { Choice = CloseBehavior.Ask, Cancelled = true };
        }
    }
}
