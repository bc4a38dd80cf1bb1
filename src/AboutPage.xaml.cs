/*
 * Code-behind for the about page. It fills the title, build line and update description from
 * localized resources, and saves the auto-check and attach-logs toggles through SettingsService.
 * Link buttons go through AboutLinks, and each Outcome becomes a visible note. Manual update
 * checks show their result inline and toggle the download button. Feedback jump results are also
 * shown as notes. A static _live field points at the newest page, and a one-time static
 * subscription to AutoUpdate.NewVersionFound sends startup auto-check results there. The _wiring
 * flag stops change handlers from saving while the constructor fills controls in. The internal
 * ForTest members expose control state for assertions.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BatchPrintCN;

/// <summary>
/// 「关于」页：名称、版本与构建信息、对外链接、检查更新、帮助改进。
/// 复用 Wpf.Ui 的卡片/开关控件，与其他设置页同一套规范。
/// </summary>
public partial class AboutPage : UserControl
{
    /// <summary>
    /// Set while a manual check is in flight so overlapping checks are refused; cleared in
    /// CheckNowAsync's finally block.
    /// </summary>
    private bool _checkingUpdate;
    /// <summary>
    /// True only while the constructor writes the initial toggle states, so the Changed handlers do
    /// not write those values straight back to settings.
    /// </summary>
    private bool _wiring;
    /// <summary>
    /// Latest entry from the most recent Found result; null hides the download button and makes
    /// OnOpenDownload do nothing.
    /// </summary>
    private UpdateChecker.Entry? _found;
    /// <summary>
    /// Most recently constructed page; each new page replaces it, so earlier pages stop receiving
    /// auto-check results.
    /// </summary>
    private static AboutPage? _live;
    /// <summary>
    /// Keeps the static event handler attached once per process however many pages are created; the
    /// handler reads _live, so it always targets the newest page.
    /// </summary>
    private static bool _autoSubscribed;

    public AboutPage()
    {
        InitializeComponent();
        // Setting IsChecked below raises the Changed handlers, which return early while this flag
        // is set.
        _wiring = true;
        TitleText.Text = AppTitleLine();
        BuildText.Text = BuildInfoText();
        UpdateDescText.Text = VersionedDesc();
        TglAutoCheck.IsChecked = SettingsService.AutoCheckUpdate;
        // 「附带日志上传」复选框状态同样要在加载时回填
        CbkAutoLogs.IsChecked = SettingsService.FeedbackAutoLogs;
        _wiring = false;

        // 启动自动检查的结论写到最近创建的那一页上
        _live = this;
        if (!_autoSubscribed)
        {
            _autoSubscribed = true;
            AutoUpdate.NewVersionFound += (r, v) =>
            {
                // _live is read when the event fires, not captured at subscription time, so the
                // page that receives the result is the current one.
                var p = _live;
                if (p == null) return;
                // Invoke runs ShowAutoResult on the page's UI thread and blocks the raising thread
                // until it finishes.
                try { p.Dispatcher.Invoke(() => p.ShowAutoResult(r, v)); }   // 启动那次走的后台线程
                catch { }                        // 本页已被卸载（Dispatcher 已退）
            };
        }

        // 语言切换时按新语言重读文案
        Loaded += (_, _) =>
        {
            // Removing before adding keeps repeated Loaded events from attaching the handler
            // twice.
            SettingsService.LanguageChanged -= OnLangChanged;
            SettingsService.LanguageChanged += OnLangChanged;
        };
        // After unload the page no longer reacts to language changes until it is loaded again.
        Unloaded += (_, _) => SettingsService.LanguageChanged -= OnLangChanged;
    }

    private void OnLangChanged()
    {
        var t = UpdateDescText;
        if (t == null) return;
        // Marshals onto the text block's dispatcher so the update works whichever thread raises
        // the event; any exception inside is swallowed.
        t.Dispatcher.Invoke(() =>
        {
            try
            {
                t.Text = VersionedDesc();
                if (TitleText != null) TitleText.Text = AppTitleLine();
                if (BuildText != null) BuildText.Text = BuildInfoText();
            }
            catch { }
        });
    }

    /// <summary>名称 + 版本号（AppVersion.Display）。</summary>
    internal static string AppTitleLine() => L("s.AppTitle") + " " + AppVersion.Display;

    /// <summary>构建行文案：四段版本 + 短 SHA，能拿到构建日期就附上日期。</summary>
    internal static string BuildInfoText()
    {
        try
        {
            var asm = typeof(AboutPage).Assembly;
            var info = System.Reflection.CustomAttributeExtensions
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>(asm);
            // The date is the assembly file's last write time; it stays empty when the path is
            // blank, the file is missing or the lookup throws.
            string date = "";
            try
            {
                var path = asm.Location;
                if (!string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path))
                    date = System.IO.File.GetLastWriteTime(path).ToString("yyyy-MM-dd");
            }
            catch { }
            // A missing informational version attribute passes null, which FormatBuildLine turns
            // into an empty line.
            return FormatBuildLine(info?.InformationalVersion, AppVersion.Full, date);
        }
        catch { return ""; }
    }

    /// <summary>按 s.AboutBuildFmt 拼出构建行；测试直接喂信息型版本串断言。</summary>
    internal static string FormatBuildLine(string? informationalVersion, string fourPart, string date)
    {
        if (string.IsNullOrWhiteSpace(informationalVersion)) return "";   // 不留 null 占位
        var s = informationalVersion.Trim();
        var plus = s.IndexOf('+');
        string hash = "";
        if (plus >= 0)
        {
            hash = s.Substring(plus + 1);
            if (hash.Length > 8) hash = hash.Substring(0, 8);   // 8 位短 SHA
            s = s.Substring(0, plus);
        }
        // With fourPart blank, the informational prefix is used after stripping every leading v or
        // V, so "v1.2.3" becomes "1.2.3".
        var ver = string.IsNullOrWhiteSpace(fourPart) ? s.TrimStart('v', 'V') : fourPart;
        // Full-width parentheses are added only when a date was found.
        var dateSuffix = string.IsNullOrEmpty(date) ? "" : "（" + date + "）";
        // Only the {0} placeholder is filled; if the resource is missing, L returns the key, which
        // has no placeholder, so the line is the key plus any date suffix.
        return L("s.AboutBuildFmt").Replace("{0}", ver + (hash.Length == 0 ? "" : "+" + hash)) + dateSuffix;
    }

    private static string VersionedDesc() =>
        L("s.AboutUpdateDesc") + "（" + L("s.AboutVersionNow") + " " + AppVersion.Full + "）";

    /// <summary>当前「检查更新」说明文案（供测试断言）。</summary>
    internal string UpdateDescForTest => UpdateDescText?.Text;

    /// <summary>「帮助改进」说明区当前显示（供测试断言）。</summary>
    internal string FeedbackNoteForTest => FeedbackNoteText?.Text;

    /// <summary>该区是否已显示出来。</summary>
    internal bool FeedbackNoteShownForTest => FeedbackNoteText != null
                                              && FeedbackNoteText.Visibility == Visibility.Visible;

    /// <summary>名称那行当前显示的字符串（供测试断言）。</summary>
    internal string TitleForTest => TitleText?.Text;

    /// <summary>构建/日期行当前显示字符串（供测试断言）。</summary>
    internal string BuildLineForTest => BuildText?.Text;

    /// <summary>行动按钮结论区当前显示（供测试断言）。</summary>
    internal string LinkNoteForTest => LinkNoteText?.Text;

    /// <summary>该区是否已显示出来。</summary>
    internal bool LinkNoteShownForTest => LinkNoteText != null
                                          && LinkNoteText.Visibility == Visibility.Visible;

    /// <summary>从应用资源里取本地化文案，取不到时返回键名本身。</summary>
    private static string L(string key)
    {
        try
        {
            // A missing resource, or one that is not a string, falls back to the key itself, so
            // callers never get null.
            return Application.Current?.TryFindResource(key) as string ?? key;
        }
        catch { return key; }
    }

    /// <summary>把一次动作的结果换成用户看得见的话写进按钮结论区，并直接显示出来。</summary>
    internal string ShowLinkNote(AboutLinks.Outcome o, string okKey)
    {
        // A null outcome yields an empty note and leaves the note area untouched.
        if (o == null) return "";
        string note;
        if (o.Ok)
            note = L(okKey).Replace("{0}", (o.Created ? L("s.AboutCreatedFmt") + " " : "") + o.Target);
        else
            note = L("s.AboutOpenFailedFmt").Replace("{0}", o.Target ?? "");
        if (LinkNoteText != null)
        {
            LinkNoteText.Text = note;
            LinkNoteText.Visibility = Visibility.Visible;
        }
        return note;
    }

    /// <summary>打开官网（XAML 钩子；逻辑在下面的同名成员里，测试直接调那些）。</summary>
    private void OnOpenSite(object sender, RoutedEventArgs e) => PressSite();

    /// <summary>打开数据目录</summary>
    private void OnOpenDataDir(object sender, RoutedEventArgs e) => PressDataDir();

    /// <summary>打开活动日志目录</summary>
    private void OnOpenLog(object sender, RoutedEventArgs e) => PressLog();

    private void OnGitHub(object sender, RoutedEventArgs e) => PressGitHub();

    private void OnGitee(object sender, RoutedEventArgs e) => PressGitee();

    /// <summary>打开官网首页。</summary>
    internal string PressSite()
        => ShowLinkNote(AboutLinks.OpenUrl(AboutLinks.HomeUrl), "s.AboutOpenedSite");

    /// <summary>在资源管理器里打开数据目录。</summary>
    internal string PressDataDir()
        => ShowLinkNote(AboutLinks.OpenFolder(AboutLinks.DataDirectory, true), "s.AboutOpenedData");

    /// <summary>在资源管理器里打开活动日志目录（不存在就当场建出来）。</summary>
    internal string PressLog()
        => ShowLinkNote(AboutLinks.OpenFolder(AboutLinks.LogDirectory, true), "s.AboutOpenedLog");

    /// <summary>打开 GitHub 主仓。</summary>
    internal string PressGitHub()
        => ShowLinkNote(AboutLinks.OpenUrl(AboutLinks.GitHubUrl), "s.AboutOpenedSite");

    /// <summary>打开码云镜像。</summary>
    internal string PressGitee()
        => ShowLinkNote(AboutLinks.OpenUrl(AboutLinks.GiteeUrl), "s.AboutOpenedSite");

    internal System.Windows.Controls.Button GitHubButtonForTest => BtnGitHub;
    internal System.Windows.Controls.Button GiteeButtonForTest => BtnGitee;

    internal System.Windows.Controls.Button SiteButtonForTest => BtnSite;
    internal System.Windows.Controls.Button DataButtonForTest => BtnData;
    internal System.Windows.Controls.Button LogButtonForTest => BtnLog;
    internal System.Windows.Controls.Button CheckButtonForTest => BtnCheckUpdate;
    internal System.Windows.FrameworkElement AutoSwitchForTest => TglAutoCheck;
    internal System.Windows.FrameworkElement UpdateCardForTest => UpdateCard;

    private void OnAutoCheckChanged(object sender, RoutedEventArgs e)
    {
        // Also returns if the control is not built yet; only IsChecked == true counts as on, so
        // null is saved as off.
        if (_wiring || TglAutoCheck == null) return;     // 加载时回填状态也会触发，不算一次点击
        SettingsService.SetAutoCheckUpdate(TglAutoCheck.IsChecked == true);
    }

    /// <summary>「启动时自动检查」当前开关状态（供测试断言）。</summary>
    internal bool AutoCheckOnForTest => TglAutoCheck != null && TglAutoCheck.IsChecked == true;

    /// <summary>测试桩：直接置位开关（照常走写盘）。</summary>
    internal void SetAutoCheckForTest(bool on)
    {
        // _wiring is false after construction, so this raises OnAutoCheckChanged and saves the
        // setting just like a click.
        if (TglAutoCheck != null) TglAutoCheck.IsChecked = on;
    }

    /// <summary>把检查结果换成要给用户看的话（纯文本构造，测试不必真去摸网；文案跟随语言包）。</summary>
    internal static string NoticeFor(UpdateChecker.Result r, System.Version current)
    {
        // A null result is reported with the failure text, with no placeholder filled.
        if (r == null) return L("s.UpdateFailedFmt");
        switch (r.Outcome)
        {
            // Found: version and date fill {0} and {1}, then an optional notes line, a blank line
            // and the download question.
            case UpdateChecker.Outcome.Found:
                var notes = string.IsNullOrWhiteSpace(r.Latest.Notes)
                    ? "" : "\n" + L("s.UpdateNotesFmt").Replace("{0}", r.Latest.Notes);
                return L("s.UpdateFoundFmt").Replace("{0}", r.Latest.Version).Replace("{1}", r.Latest.Date ?? "")
                       + notes + "\n\n" + L("s.UpdateAskDownload");
            case UpdateChecker.Outcome.Failed:
                // Only a Timeout gets its own text; every other FailKind gets the network text.
                return r.Fail == UpdateChecker.FailKind.Timeout
                    ? L("s.UpdateFailTimeout") : L("s.UpdateFailNetwork");
            default:
                // 清单里的版本号认不出时单独说明，而不是报「已是最新」
                if (r.Unrecognized)
                    return L("s.UpdateUnrecognized");
                // Falls back to AppVersion.Display when current is null; otherwise shows four
                // components, such as 1.2.3.0.
                return L("s.UpdateLatestFmt").Replace("{0}", current == null ? AppVersion.Display : current.ToString(4));
        }
    }

    /// <summary>结果反馈的标题（跟随语言）。</summary>
    internal static string NoticeTitle => L("s.AboutUpdateTitle");

    /// <summary>启动自动检查的结果写进本页的结论区，前面带上「自动检查」前缀。</summary>
    /// <param name="r">本次检查结果（null 判「失败」）。</param>
    /// <param name="current">判定时用的当前版本。</param>
    private void ShowAutoResult(UpdateChecker.Result r, System.Version current)
        => ShowInline(r, current, L("s.UpdateAutoPrefix"));

    /// <summary>判定结论转成结论区文案的纯方法，留给自测直接断言（不必摆 UI）。</summary>
    internal static string InlineFor(UpdateChecker.Result r, System.Version current)
    {
        // Non-Found results reuse NoticeFor; Found builds the same text without the download
        // question, because the inline area has its own download button.
        if (r == null || r.Outcome != UpdateChecker.Outcome.Found)
            return NoticeFor(r, current);
        var notes = string.IsNullOrWhiteSpace(r.Latest.Notes)
            ? "" : "\n" + L("s.UpdateNotesFmt").Replace("{0}", r.Latest.Notes);
        return L("s.UpdateFoundFmt").Replace("{0}", r.Latest.Version).Replace("{1}", r.Latest.Date ?? "")
               + notes;
    }

    /// <summary>把本次检查的结论写进结果区，并决定要不要露出「打开下载页」按钮。</summary>
    internal string ShowInline(UpdateChecker.Result r, System.Version current, string prefix)
    {
        var text = InlineFor(r, current);
        // The prefix is prepended with no separator; the auto-check path passes a localized prefix
        // and the manual path passes an empty string.
        if (!string.IsNullOrEmpty(prefix)) text = prefix + text;
        if (UpdateResultText != null)
        {
            UpdateResultText.Text = text;
            UpdateResultText.Visibility = Visibility.Visible;
        }
        // Overwritten on every call, so a later non-Found result clears a previously found entry
        // and hides the button again.
        _found = r != null && r.Outcome == UpdateChecker.Outcome.Found ? r.Latest : null;
        // 发现可用新版时顺手上报更新状态
        if (_found != null) UpdateState.ReportFound(_found);
        if (BtnOpenDownload != null)
            BtnOpenDownload.Visibility = _found == null ? Visibility.Collapsed : Visibility.Visible;
        return text;
    }

    /// <summary>测试桩：把一条文案连同下载按钮状态写进结果区（不走网络）。</summary>
    internal void ShowInlineForTest(string text, bool showDownload)
    {
        // Writes the text directly; _found is left as it is and ReportFound is not called.
        if (UpdateResultText != null)
        {
            UpdateResultText.Text = text;
            UpdateResultText.Visibility = Visibility.Visible;
        }
        if (BtnOpenDownload != null)
            BtnOpenDownload.Visibility = showDownload ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>结果区当前文案（供测试断言）；「打开下载页」按钮现在是否可见。</summary>
    internal string UpdateResultForTest => UpdateResultText?.Text;
    internal bool UpdateResultShownForTest => UpdateResultText != null && UpdateResultText.Visibility == Visibility.Visible;
    internal bool DownloadButtonShownForTest =>
        BtnOpenDownload != null && BtnOpenDownload.Visibility == Visibility.Visible;
    /// <summary>
    /// A missing button counts as enabled.
    /// </summary>
    internal bool CheckButtonEnabledForTest => BtnCheckUpdate == null || BtnCheckUpdate.IsEnabled;
    internal UpdateChecker.Entry FoundForTest => _found;

    /// <summary>更新卡片各部分（供布局测试断言）。</summary>
    internal System.Windows.FrameworkElement UpdateHeaderPanelForTest => UpdateHeaderPanel;
    internal System.Windows.FrameworkElement UpdateTitleBlockForTest => UpdateTitleText;
    internal System.Windows.FrameworkElement UpdateResultBlockForTest => UpdateResultText;

    /// <summary>手动检查更新的入口。</summary>
    internal async Task CheckNowAsync()
    {
        // A second click while a check is pending returns immediately; the disabled button also
        // blocks clicks meanwhile.
        if (_checkingUpdate) return;   // 上一次还没出结论就不重复发
        _checkingUpdate = true;
        if (BtnCheckUpdate != null) BtnCheckUpdate.IsEnabled = false;
        try
        {
            // Uses the assembly's version, not AppVersion.Full, as the baseline for both the check
            // and the displayed result.
            var current = typeof(AboutPage).Assembly.GetName().Version;
            // 先亮「正在检查」再等网络，别让按钮像没反应
            if (UpdateResultText != null)
            {
                UpdateResultText.Text = L("s.UpdateChecking");
                UpdateResultText.Visibility = Visibility.Visible;
            }
            // Hides the stale download button during the check, although _found keeps the old
            // entry until ShowInline replaces it.
            if (BtnOpenDownload != null) BtnOpenDownload.Visibility = Visibility.Collapsed;

            // 失败时把原因写进排障日志
            var r = await UpdateChecker.CheckAsync(current);
            ShowInline(r, current, "");
            // Only Failed outcomes are logged; the Error text is preferred, otherwise the FailKind
            // name is used.
            if (r != null && r.Outcome == UpdateChecker.Outcome.Failed)
                FileLogger.Write("手动检查更新失败：" + (r.Error ?? r.Fail.ToString()));
        }
        catch (Exception ex)
        {
            // Any exception from the check or the display ends here; the user sees the network
            // failure text, the download button stays collapsed and _found is left unchanged.
            FileLogger.Write("手动检查更新异常：" + ex.Message);
            if (UpdateResultText != null)
            {
                UpdateResultText.Text = L("s.UpdateFailNetwork");
                UpdateResultText.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            // The finally block re-enables checking even after an exception, so the button never
            // stays disabled.
            _checkingUpdate = false;
            if (BtnCheckUpdate != null) BtnCheckUpdate.IsEnabled = true;
        }
    }

    /// <summary>点「检查更新」。</summary>
    private async void OnCheckUpdate(object sender, RoutedEventArgs e) => await CheckNowAsync();

    /// <summary>点「打开下载页」：打开失败时在结果区说明。</summary>
    private void OnOpenDownload(object sender, RoutedEventArgs e)
    {
        if (_found == null) return;
        // OpenDownload returning true means the page opened and nothing needs to be shown.
        if (UpdateChecker.OpenDownload(_found)) return;
        if (UpdateResultText != null)
        {
            UpdateResultText.Text = L("s.UpdateOpenFailed");
            UpdateResultText.Visibility = Visibility.Visible;
        }
    }

    /// <summary>测试桩：把某条目填进「可打开下载页」的状态并触发打开，返回结果区当前文案。</summary>
    internal string OpenDownloadForTest(UpdateChecker.Entry e)
    {
        // Sets _found directly, then calls the handler with null sender and args, which it never
        // reads.
        _found = e;
        OnOpenDownload(null, null);
        return UpdateResultForTest;
    }

    // ---------- 帮助改进（反馈） ----------

    /// <summary>点「帮助改进」：打开反馈页，按复选框决定是否附带日志。</summary>
    private void OnFeedback(object sender, RoutedEventArgs e) => ShowFeedbackJump(
        FeedbackSite.Open(CbkAutoLogs == null || CbkAutoLogs.IsChecked == true));

    /// <summary>
    /// Same guard as the auto-check toggle: initial filling in the constructor is ignored, and only
    /// IsChecked == true is saved as on.
    /// </summary>
    private void OnAutoLogsChanged(object sender, RoutedEventArgs e)
    {
        if (_wiring || CbkAutoLogs == null) return;
        SettingsService.SetFeedbackAutoLogs(CbkAutoLogs.IsChecked == true);
    }

    /// <summary>把一次「帮助改进」跳转的结果换成说明文案，摆进关于页的只读说明区。</summary>
    internal string ShowFeedbackJump(FeedbackSite.Jump j)
    {
        // A null jump yields an empty note and leaves the note area untouched.
        if (j == null) return "";
        string note;
        // The order of checks matters: browser launch failure first, then an uploaded log package,
        // then an upload error, and otherwise the copy result. An attempted upload with no error
        // and no key falls through to the copy branch.
        if (!j.BrowserLaunched)
            note = L("s.FbOpenFailed").Replace("{0}", j.Url ?? "");
        else if (j.LogPackageKey != null)
            note = L("s.FbLogPackSent");
        else if (j.AutoLogAttempted && j.UploadError != null)
            note = L("s.FbLogPackFailedFmt").Replace("{0}", j.UploadError ?? "");
        else
            note = j.LogPathCopied
                ? L("s.FbCopied")
                : L("s.FbCopyFailed").Replace("{0}", j.LogDirectory ?? "");
        if (FeedbackNoteText != null)
        {
            // The note area is revealed here, so it stays hidden until the first feedback attempt.
            FeedbackNoteText.Text = note;
            FeedbackNoteText.Visibility = Visibility.Visible;
        }
        return note;
    }
}
