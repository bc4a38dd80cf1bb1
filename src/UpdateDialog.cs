/*
 * Builds an update window in code and runs it as a small state machine over Phase. SetPhase sets
 * the primary button's label and enabled state, the visibility of the progress bar and its text,
 * and the hint for each phase; OnPrimary picks its action from the current phase. StartDownload
 * runs the download under a cancellation source that the Closed handler cancels, and afterwards
 * moves to Failed or to one of two ready phases. Install starts the installer and then exits
 * through ExitOverride, then TrayIcon.ExitRequested, then Application shutdown, taking the first
 * one present. All text comes from application resources through L.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BatchPrintCN
{
    /// <summary>
    /// 应用内更新弹窗，三段同窗：确认 → 下载（进度）→ 安装版「即将关闭并打开安装向导」/ 便携版「打开所在文件夹」；
    /// 下载失败进可重试段。「稍后」只关本窗，不动 UpdateState。
    /// </summary>
    public class UpdateDialog : Window
    {
        public enum Phase { Confirm, Downloading, Failed, ReadyInstalled, ReadyPortable }

        /// <summary>测试挂点：取代交棒安装后的退出。</summary>
        internal static Action ExitOverride;

        private readonly UpdateChecker.Entry _entry;
        private readonly bool _installed;
        private readonly TextBlock _hint, _progressText;
        private readonly ProgressBar _bar;
        private readonly Button _primary, _secondary;
        /// <summary>
        /// Only SetPhase assigns this. OnPrimary reads it, so the button label and the action it
        /// runs stay in step.
        /// </summary>
        private Phase _phase;
        /// <summary>
        /// This mirrors the bar's value so that PercentForTest can read it.
        /// </summary>
        private double _percent;
        /// <summary>
        /// This is set only after a download succeeds. Install and OpenFolder use it, and both run
        /// only in the two ready phases.
        /// </summary>
        private string _path;
        private CancellationTokenSource _cts;
        /// <summary>
        /// StartDownload checks this after its await, so a window closed mid-download does not
        /// touch its controls or change phase.
        /// </summary>
        private bool _closed;

        public UpdateDialog(UpdateChecker.Entry pending, Version current, bool isInstalled)
        {
            _entry = pending;
            _installed = isInstalled;
            var app = Application.Current;
            // Each missing brush falls back to a fixed colour, a missing style leaves the default.
            var fg = (Brush)(app.TryFindResource("TextPrimaryBrush") ?? Brushes.Black);
            var sub = (Brush)(app.TryFindResource("TextSecondaryBrush") ?? Brushes.Gray);
            var bg = (Brush)(app.TryFindResource("WindowBgBrush") ?? Brushes.White);

            Title = L("s.UpTitle");
            Width = 460;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Background = bg;

            var stack = new StackPanel { Margin = new Thickness(18, 16, 18, 16) };
            stack.Children.Add(new TextBlock
            {
                Text = L("s.UpFoundFmt").Replace("{0}", pending.Version),
                Foreground = fg, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
            });
            stack.Children.Add(new TextBlock
            {
                Text = L("s.UpCurrentFmt").Replace("{0}", current.ToString()),
                Foreground = sub, FontSize = 12.5, Margin = new Thickness(0, 4, 0, 0)
            });
            // Notes that are empty or only whitespace add no block at all.
            if (!string.IsNullOrWhiteSpace(pending.Notes))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = pending.Notes.Trim(), Foreground = fg, FontSize = 13,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0)
                });
            }
            _bar = new ProgressBar { Height = 6, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 14, 0, 0) };
            stack.Children.Add(_bar);
            _progressText = new TextBlock { Foreground = sub, FontSize = 12, Margin = new Thickness(0, 4, 0, 0) };
            stack.Children.Add(_progressText);
            _hint = new TextBlock { Foreground = fg, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
            stack.Children.Add(_hint);

            var rowBtns = new StackPanel { Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            _primary = new Button { MinWidth = 118, Height = 30, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            // With IsCancel set, Esc clicks this button too, so Esc only closes the window, as
            // "Later" does.
            _secondary = new Button { Content = L("s.UpBtnLater"), MinWidth = 84, Height = 30, IsCancel = true };
            _primary.Style = (Style)app.TryFindResource("BtnPrimary");
            _secondary.Style = (Style)app.TryFindResource("BtnOutline");
            _primary.Click += (s, e) => OnPrimary();
            _secondary.Click += (s, e) => Close();
            rowBtns.Children.Add(_primary);
            rowBtns.Children.Add(_secondary);
            stack.Children.Add(rowBtns);
            Content = stack;

            // Closing stops a running download; the downloader then removes its partial file.
            Closed += (s, e) => { _closed = true; _cts?.Cancel(); };
            // Confirm hides the bar and the hint until the user chooses to download.
            SetPhase(Phase.Confirm);
        }

        private void SetPhase(Phase p)
        {
            _phase = p;
            // The bar shows while downloading and in both ready phases, where it stays at 100. It
            // is hidden in Confirm and Failed.
            bool showBar = p == Phase.Downloading || p == Phase.ReadyInstalled || p == Phase.ReadyPortable;
            _bar.Visibility = showBar ? Visibility.Visible : Visibility.Collapsed;
            _progressText.Visibility = _bar.Visibility;
            _primary.IsEnabled = p != Phase.Downloading;
            switch (p)
            {
                case Phase.Confirm:
                    _primary.Content = L("s.UpBtnDownload");
                    _hint.Text = "";
                    break;
                case Phase.Downloading:
                    _primary.Content = L("s.UpDownloading");
                    _hint.Text = "";
                    break;
                case Phase.Failed:
                    _primary.Content = L("s.Retry");
                    _hint.Text = L("s.UpFailed");
                    break;
                case Phase.ReadyInstalled:
                    _primary.Content = L("s.UpBtnInstall");
                    _hint.Text = L("s.UpExitConfirm");
                    break;
                case Phase.ReadyPortable:
                    _primary.Content = L("s.UpBtnFolder");
                    _hint.Text = L("s.UpPortableHint");
                    break;
            }
            // Collapsing an empty hint also removes its top margin from the layout.
            _hint.Visibility = string.IsNullOrEmpty(_hint.Text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void OnPrimary()
        {
            switch (_phase)
            {
                case Phase.Confirm:
                case Phase.Failed:
                    StartDownload();
                    break;
                case Phase.ReadyInstalled:
                    Install();
                    break;
                case Phase.ReadyPortable:
                    UpdateInstaller.OpenFolder(_path);
                    break;
            }
        }

        private async void StartDownload()
        {
            // Each attempt, including a retry from Failed, gets a new token source. The Closed
            // handler cancels whichever one is current.
            _cts = new CancellationTokenSource();
            // A total of -1 makes the text show 0.0 MB with a dash for the total. This also resets
            // a bar left over from a failed attempt.
            ShowProgress(0, -1);
            SetPhase(Phase.Downloading);
            // The finally block clears this flag even when RunAsync throws.
            UpdateState.SetDownloading(true);
            // Progress<T> posts back to this (UI) thread.
            var progress = new Progress<UpdateDownloader.Progress>(p => ShowProgress(p.Received, p.Total));
            UpdateDownloader.Outcome r;
            try { r = await UpdateDownloader.RunAsync(_entry, progress, _cts.Token); }
            finally { UpdateState.SetDownloading(false); }
            // Closing cancelled the token. The outcome is then ignored and the window is left as
            // it is.
            if (_closed) return;
            if (r.Ok)
            {
                _path = r.Path;
                // The value is forced to 100 because the last progress report may have come in
                // below full.
                _percent = 100;
                _bar.Value = 100;
                // The isInstalled constructor argument alone decides between installer hand-off
                // and the open-folder step.
                SetPhase(_installed ? Phase.ReadyInstalled : Phase.ReadyPortable);
            }
            else SetPhase(Phase.Failed);
        }

        private void ShowProgress(long received, long total)
        {
            _percent = UpdateDownloader.PercentOf(received, total);
            _bar.Value = _percent;
            // Example: received 1572864 and total 5242880 give "1.5 MB" and "5.0 MB" in the format
            // string. A total of 0 or less shows a dash.
            _progressText.Text = L("s.UpSizeFmt").Replace("{0}", Mb(received)).Replace("{1}", total > 0 ? Mb(total) : "—");
        }

        /// <summary>
        /// 1048576 is 2^20. The "0.0" format uses the current culture's decimal separator.
        /// </summary>
        private static string Mb(long bytes) => (bytes / 1048576.0).ToString("0.0") + " MB";

        /// <summary>
        /// 起安装程序，成功才交棒：UpdateState 进 Installing，程序走托盘「退出」那条既有的关窗路径。
        /// </summary>
        private void Install()
        {
            // If Launch fails, SetPhase(Failed) replaces this text with the failure hint and the
            // primary button becomes Retry.
            _hint.Text = L("s.UpOpening");
            if (!UpdateInstaller.Launch(_path)) { SetPhase(Phase.Failed); return; }
            // State is cleared only after the installer has started, so a failed launch leaves it
            // untouched.
            UpdateState.ClearForInstall();
            // The test hook takes precedence, so tests never reach the tray exit or Shutdown.
            var exit = ExitOverride;
            if (exit != null) { exit(); return; }
            var viaMain = TrayIcon.ExitRequested;
            if (viaMain != null) viaMain();
            else Application.Current?.Shutdown();
        }

        /// <summary>
        /// These members are read-only views and button presses for tests. They run the same paths
        /// as the real buttons.
        /// </summary>
        internal Phase CurrentPhaseForTest => _phase;
        internal string PrimaryTextForTest => _primary.Content as string;
        internal string HintTextForTest => _hint.Text;
        internal double PercentForTest => _percent;
        internal string ProgressTextForTest => _progressText.Text;
        internal void PressPrimaryForTest() => OnPrimary();
        internal void PressSecondaryForTest() => Close();

        /// <summary>
        /// A missing resource, a non-string resource or any lookup exception all return the key
        /// itself, so a label is never empty.
        /// </summary>
        private static string L(string key)
        {
            try { return (Application.Current?.TryFindResource(key) as string) ?? key; }
            catch { return key; }
        }
    }
}
