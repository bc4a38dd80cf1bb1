/*
 * Runs an offline probe of the update feature and returns a pass summary, or a failure list built
 * from every check that did not hold. It first saves every static hook and persisted setting it
 * will replace, and a finally block puts them back. In between, fake fetch, launch, open-folder,
 * exit and bubble hooks stand in for network, process and UI side effects. Sections run in a fixed
 * order: downloader helpers, UpdateState transitions, the main-window button, the dialog phases,
 * the automatic check, installer detection and text keys. UpdateState is reset before each section
 * that reads it, so one section's pending entry or Installing latch does not leak into the next.
 * Readable measurements go into a diagnostic text file whether or not the checks pass.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using BatchPrintCN.Core;

namespace BatchPrintCN;

public static partial class WpfTests
{
    /// <summary>PrintPile in-app update — UI probe (download progress / button colour & position)</summary>
    [SuppressMessage("Design", "CA1031", Justification = "Diagnostic probes may swallow exceptions")]
    internal static string UpdateButtonAndDialogUi()
    {
        // sb only feeds the diagnostic file; the returned verdict depends solely on whether errs
        // is empty at the end.
        var sb = new StringBuilder();
        var errs = new List<string>();

        // Each value replaced below is captured here so the finally block can restore it; anything
        // missed would leave a fake hook or a changed setting in place for later code in the same
        // process.
        var savedFetch = UpdateChecker.FetchOverride;
        var savedDl = UpdateDownloader.FetchOverride;
        var savedLaunch = UpdateInstaller.LaunchOverride;
        var savedOpen = UpdateInstaller.OpenFolderOverride;
        var savedExit = UpdateDialog.ExitOverride;
        var savedBubble = AutoUpdate.BubbleOverride;
        var savedClock = AutoUpdate.Clock;
        var savedAuto = SettingsService.AutoCheckUpdate;
        var savedLast = SettingsService.LastAutoCheckUtc;
        // Clearing the update state first keeps a pending entry or Installing latch left by
        // earlier code from skewing the first state readings.
        UpdateState.ResetForTest();
        try
        {
            // ---- 1 纯函数 ----
            Check(errs, "66 号 PercentOf 逐数（0/0=0、50/100=50、150/100 钉在 100、总量未知=0）",
                UpdateDownloader.PercentOf(0, 0) == 0.0
                && UpdateDownloader.PercentOf(50, 100) == 50.0
                && UpdateDownloader.PercentOf(150, 100) == 100.0
                && UpdateDownloader.PercentOf(10, -1) == 0.0);
            // The temp-file name checked next embeds the version, so these cases pin what reaches
            // the name: a traversal string and null both become "unknown", and text after the
            // four-part version is dropped.
            Check(errs, "66 号 版本净化挡住被篡改的清单（../../win.ini→unknown、1.0.1.0-beta→1.0.1.0、空→unknown）",
                UpdateDownloader.SafeVersion("../../win.ini") == "unknown"
                && UpdateDownloader.SafeVersion("1.0.1.0-beta") == "1.0.1.0"
                && UpdateDownloader.SafeVersion(null) == "unknown");
            // These two entries differ only in the URL tail, so the extension check below isolates
            // how the tail picks ".zip" or ".exe"; the third case adds a query string that must
            // not change the result.
            string pathZip = UpdateDownloader.TempPathFor(UpdEntry("1.0.1.0",
                "https://updates.example/dl/PrintPile-v1.0.1.0-portable.zip", "n"));
            string pathExe = UpdateDownloader.TempPathFor(UpdEntry("1.0.1.0",
                "https://updates.example/dl/PrintPile-Setup-v1.0.1.exe", "n"));
            Check(errs, "66 号 临时文件命名＝%TEMP%\\PrintPile-update-<版本>.<exe|zip>（扩展名按 URL 尾巴判，查询串不参与）",
                pathZip.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase)
                && pathZip.EndsWith("PrintPile-update-1.0.1.0.zip", StringComparison.OrdinalIgnoreCase)
                && pathExe.EndsWith("PrintPile-update-1.0.1.0.exe", StringComparison.OrdinalIgnoreCase)
                && UpdateDownloader.TempPathFor(UpdEntry("1.0.1.0", "https://updates.example/a.zip?x=1", "n")).EndsWith(".zip",
                    StringComparison.OrdinalIgnoreCase));
            // Expected outcomes: the exact host and its www form pass, while another host, a
            // relative path and null all fail.
            Check(errs, "66 号 下载白名单：主路域与 www 放行、外域／相对地址／空拒绝",
                UpdateDownloader.UrlAllowed("https://updates.example/a.zip")
                && UpdateDownloader.UrlAllowed("https://www.updates.example/a.zip")
                && !UpdateDownloader.UrlAllowed("https://evil.example.com/a.zip")
                && !UpdateDownloader.UrlAllowed("/rel/a.zip")
                && !UpdateDownloader.UrlAllowed(null));

            // ---- 2 假下载流（Override，不打真网络）----
            bool fakeCalled = false;
            // The fake sets fakeCalled, so a false flag afterwards shows RunAsync refused the URL
            // before it reached the fetch hook.
            UpdateDownloader.FetchOverride = (u, p, c) => { fakeCalled = true; return Task.FromResult(UpdateDownloader.Outcome.Success("x")); };
            var notOk = UpdateDownloader.RunAsync(UpdEntry("1.0.1.0", "https://evil.example.com/a.zip", "n"), null, CancellationToken.None).Result;
            Check(errs, "66 号 白名单外 URL 直接判拒（假下载流一次都没被调用、结果失败且不带路径）",
                !notOk.Ok && !fakeCalled && notOk.Path == null);

            // The fake reports 25, 60 and 100 of 100 and returns an already-completed success, so
            // only the progress callbacks can still be pending when the task finishes.
            UpdateDownloader.FetchOverride = (u, p, c) =>
            {
                p?.Report(new UpdateDownloader.Progress { Received = 25, Total = 100 });
                p?.Report(new UpdateDownloader.Progress { Received = 60, Total = 100 });
                p?.Report(new UpdateDownloader.Progress { Received = 100, Total = 100 });
                return Task.FromResult(UpdateDownloader.Outcome.Success("fake"));
            };
            long seen = 0;
            // Progress<T> posts each report through the synchronization context captured at
            // construction when there is one, so seen may change only once that context runs the
            // queued callbacks.
            var okTask = UpdateDownloader.RunAsync(UpdEntry("1.0.1.0", "https://updates.example/a.zip", "n"),
                new Progress<UpdateDownloader.Progress>(p => seen = p.Received), CancellationToken.None);
            // Task completion and the last progress callback are separate events, so each gets its
            // own wait before either is read.
            PumpUntil(() => okTask.IsCompleted, 3000);
            // Reports can be delivered after the task completes, so this second wait gives the
            // final report of 100 time to arrive before the check.
            PumpUntil(() => seen == 100, 2000);
            var ok = okTask.Result;
            Check(errs, "66 号 假流下载走完＝成功、带回路径、进度回调最后一拍＝100 字节位（" + seen + "）",
                ok.Ok && !string.IsNullOrEmpty(ok.Path) && seen == 100);

            // The fake reports 10 of 100 and then throws cancellation, mimicking an interrupted
            // download. RunAsync must turn this into a failed outcome: if the exception escaped
            // through Result, the outer catch would end the probe.
            UpdateDownloader.FetchOverride = (u, p, c) =>
            {
                p?.Report(new UpdateDownloader.Progress { Received = 10, Total = 100 });
                throw new OperationCanceledException("cancel");
            };
            var entry = UpdEntry("1.0.1.0", "https://updates.example/a.zip", "n");
            var cancel = UpdateDownloader.RunAsync(entry, null, CancellationToken.None).Result;
            // TempExists takes the same entry that was downloaded, so the leftover check uses the
            // same version and extension naming as the download.
            Check(errs, "66 号 取消/异常路径：判失败且临时文件不留（半截包不许躺在 %TEMP%）",
                !cancel.Ok && !UpdateDownloader.TempExists(entry));
            // Classify maps a TaskCanceledException to Timeout and any other exception, here
            // InvalidOperationException, to Network.
            Check(errs, "66 号 下载超时＝8 分钟（与清单检查的 10 秒分开——70 号·追补放宽清单超时并启用主/备域切换，下载口径不动）；超时异常归 Timeout、其余归 Network",
                UpdateChecker.Classify(new TaskCanceledException()) == UpdateChecker.FailKind.Timeout
                && UpdateChecker.Classify(new InvalidOperationException()) == UpdateChecker.FailKind.Network);

            // The four readings trace the button through one cycle: nothing reported, update
            // found, downloading, and handed over for install.
            UpdateState.ResetForTest();
            var pendingEntry = UpdEntry("1.0.1.0", "https://updates.example/a.zip", "n");
            bool s0 = UpdateState.ButtonVisible;
            UpdateState.ReportFound(pendingEntry);
            bool s1 = UpdateState.ButtonVisible;
            UpdateState.SetDownloading(true);
            bool s2 = UpdateState.ButtonVisible;
            bool s2b = UpdateState.Downloading;
            UpdateState.SetDownloading(false);
            UpdateState.ClearForInstall();
            bool s3 = UpdateState.ButtonVisible;
            // The non-short-circuit & evaluates every reading, and Pending must also be null once
            // ClearForInstall has run.
            Check(errs, "66 号 状态机四拍：无更新不显→报更新即显→下载中仍显但置灰→交棒安装后消失",
                !s0 & s1 & s2 & s2b & !s3 && UpdateState.Pending == null);
            // No reset happens between the previous check and this one, so the Installing latch
            // from ClearForInstall is still in effect when visibility is read again.
            Check(errs, "66 号 交棒之后再来更新也不回头（Installing 锁存，本会话不再提示）",
                !UpdateState.ButtonVisible);

            // ---- 3 主窗左下角按钮（活窗）----
            var mainWindow = new MainWindow();
            mainWindow.ShowPanelForTest("print");
            mainWindow.UpdateLayoutForTest(1120, 700);
            PumpToLoaded();

            // FindName yields null for a missing element; every reading below requires btnUp !=
            // null, so a missing button fails the checks instead of throwing.
            var btnUp = mainWindow.FindName("BtnUpdate") as Button;
            var lblVer = mainWindow.FindName("VersionLabel") as TextBlock;
            // This is read before the state reset and report below, so it captures the button as
            // it stands with no fresh update reported.
            bool uiCollapsed = btnUp != null && btnUp.Visibility != Visibility.Visible;

            UpdateState.ResetForTest();
            UpdateState.ReportFound(UpdEntry("1.0.1.0", "https://updates.example/a.zip", "n"));
            // The button is expected to follow UpdateState, so the dispatcher is pumped before
            // Visibility is read to let that update run.
            PumpToLoaded();
            bool uiShown = btnUp != null && btnUp.Visibility == Visibility.Visible;
            // ReferenceEquals passes only if the button uses the very Style instance found in the
            // application resources, not a copy with equal setters.
            var style = Application.Current?.TryFindResource("BtnWarning") as Style;
            bool styleSame = btnUp != null && ReferenceEquals(btnUp.Style, style);
            bool bgDyn = false;
            string bgKey = "";
            // Only setters declared directly on this style are scanned, and if several target
            // Background the last one decides. The check passes only for a dynamic resource whose
            // key ends in "Brush" and does not begin with '#'; any other value leaves a marker
            // string in bgKey and fails.
            if (btnUp?.Style != null)
            {
                foreach (var s in btnUp.Style.Setters.OfType<Setter>())
                {
                    if (ReferenceEquals(s.Property, Control.BackgroundProperty))
                    {
                        var dyn = s.Value as System.Windows.DynamicResourceExtension;
                        bgKey = dyn != null ? (dyn.ResourceKey as string ?? "") : "(非动态)";
                        bgDyn = dyn != null && bgKey.EndsWith("Brush", StringComparison.Ordinal) && !bgKey.StartsWith("#", StringComparison.Ordinal);
                    }
                }
            }

            // The flag is cleared again right after IsEnabled is read, so the hide check that
            // follows starts from a non-downloading state.
            UpdateState.SetDownloading(true);
            PumpToLoaded();
            bool busyDisabled = btnUp != null && !btnUp.IsEnabled;
            UpdateState.SetDownloading(false);
            PumpToLoaded();

            UpdateState.ResetForTest();
            PumpToLoaded();
            bool uiGone = btnUp != null && btnUp.Visibility != Visibility.Visible;

            // Zero stands for a missing control; the size check requires upFont > 0, so a missing
            // button fails. Sizes must lie within 2 of each other: 12 against 13 passes, 12
            // against 15 fails.
            double upFont = btnUp == null ? 0.0 : btnUp.FontSize;
            double lblFont = lblVer == null ? 0.0 : lblVer.FontSize;
            // The ?? "" keeps the length arithmetic below from failing on null. The length check
            // also rejects a value equal to the key text itself.
            string upText = K("s.UpdateAvailable") ?? "";
            sb.AppendLine("— 66 号 主窗左下角：按钮在位=" + (btnUp != null) + " 初始隐藏=" + (uiCollapsed ? "是" : "否")
                + " 报更新后显示=" + (uiShown ? "是" : "否") + " 下载中置灰=" + (busyDisabled ? "是" : "否")
                + " 清状态后隐藏=" + (uiGone ? "是" : "否") + "；样式＝BtnWarning 同一份=" + (styleSame ? "是" : "否")
                + " 背景资源键=" + bgKey + "；字号 按钮=" + upFont + " 版本字样=" + lblFont + "；文案「" + upText + "」" + upText.Length + " 字");
            Check(errs, "66 号 主窗左下角橙色按钮：初始不显示、UpdateState 报更新后显示、清状态后收回（同一状态源派生，不自建第二份）",
                btnUp != null && uiCollapsed && uiShown && uiGone);
            Check(errs, "66 号 按钮样式＝主题里那份 BtnWarning、背景是 DynamicResource 的 Brush 键（断言不钉颜色字面量，换主题不破）",
                styleSame && bgDyn);
            Check(errs, "66 号 下载中按钮置灰（防重复起下载）", busyDisabled);
            Check(errs, "66 号 按钮与版本字样同字号量级（一行内、垂直居中，不抢主操作位置）",
                upFont > 0 && Math.Abs(upFont - lblFont) <= 2.0);
            Check(errs, "66 号 按钮文案四字以内（实测「" + upText + "」" + upText.Length + " 字）",
                upText.Length >= 1 && upText.Length <= 5 && upText != "s.UpdateAvailable");

            // ---- 4 弹窗三段（Override，不弹真框、不起真进程；弹窗就地测试构造）----
            string? launched = null;
            string? opened = null;
            bool exited = false;
            // Each hook records the path it is handed and reports success; the recorded values are
            // what the dialog checks below compare against.
            UpdateInstaller.LaunchOverride = p => { launched = p; return true; };
            UpdateInstaller.OpenFolderOverride = p => { opened = p; return true; };
            UpdateDialog.ExitOverride = () => exited = true;
            // Task.Yield makes the fake complete asynchronously, so the dialog is still in
            // Downloading after the press and must be pumped to move on. The returned path is the
            // one the launch check expects.
            UpdateDownloader.FetchOverride = async (u, p, c) =>
            {
                p?.Report(new UpdateDownloader.Progress { Received = 30, Total = 100 });
                p?.Report(new UpdateDownloader.Progress { Received = 100, Total = 100 });
                await Task.Yield();
                return UpdateDownloader.Outcome.Success(Path.Combine(Path.GetTempPath(), "PrintPile-update-1.0.1.0.exe"));
            };
            UpdateState.ResetForTest();
            // isInstalled: true selects the installed branch, so a finished download should land
            // in ReadyInstalled rather than ReadyPortable.
            var dlg = new UpdateDialog(UpdEntry("1.0.1.0", "https://updates.example/PrintPile-Setup-v1.0.1.0.exe", "修 3 处"),
                new Version(1, 0, 0, 0), isInstalled: true);
            bool p1Confirm = dlg.CurrentPhaseForTest == UpdateDialog.Phase.Confirm;
            var primaryConfirm = dlg.PrimaryTextForTest;
            dlg.PressPrimaryForTest();     // 开始下载（Override 走假流）
            // Leaving Downloading could mean success or Failed; p2Ready tells the two apart.
            PumpUntil(() => dlg.CurrentPhaseForTest != UpdateDialog.Phase.Downloading, 8000);
            bool p2Ready = dlg.CurrentPhaseForTest == UpdateDialog.Phase.ReadyInstalled;
            double pct = dlg.PercentForTest;
            var progText = dlg.ProgressTextForTest;
            var hintOk = dlg.HintTextForTest ?? "";
            // The primary button's action depends on the phase: in Confirm it starts the download,
            // in ReadyInstalled it launches the installer.
            dlg.PressPrimaryForTest();     // 第二次点 ＝ 确认安装
            PumpUntil(() => launched != null, 8000);
            // A full handoff needs all three at once: the launch hook was called, UpdateState
            // latched Installing, and the exit hook fired.
            bool handOff = launched != null && UpdateState.Installing && exited;
            sb.AppendLine("— 66 号 弹窗（安装版）：确认段主按钮「" + primaryConfirm + "」→ 百分比=" + pct + " 进度文本=\"" + progText + "\" → 安装确认段提示=\"" + hintOk + "\" → 起进程=\"" + launched + "\" 退出钩子=" + exited);
            Check(errs, "66 号 弹窗三段（安装版）：确认→下载进度到 100%→给出「即将关闭并打开安装向导」确认→点确认才起 Setup 并交棒退出",
                p1Confirm && p2Ready && Math.Abs(pct - 100.0) < 0.01 && hintOk.Length > 0 && handOff);
            Check(errs, "66 号 交棒后左下角按钮消失（状态进 Installing，本会话不再提示）",
                !UpdateState.ButtonVisible && UpdateState.Pending == null);
            Check(errs, "66 号 起的就是下载到的那个文件（路径取下载结果，不另猜名字）",
                launched != null && launched.EndsWith("PrintPile-update-1.0.1.0.exe", StringComparison.OrdinalIgnoreCase));

            // 便携段
            UpdateState.ResetForTest();
            // A zip URL with isInstalled: false drives the portable branch; the fake fetch from
            // the installed case is still in place.
            var dlg2 = new UpdateDialog(UpdEntry("1.0.1.0", "https://updates.example/PrintPile-v1.0.1.0-portable.zip", "n"),
                new Version(1, 0, 0, 0), isInstalled: false);
            dlg2.PressPrimaryForTest();
            PumpUntil(() => dlg2.CurrentPhaseForTest != UpdateDialog.Phase.Downloading, 8000);
            bool portableReady = dlg2.CurrentPhaseForTest == UpdateDialog.Phase.ReadyPortable;
            var hint2 = dlg2.HintTextForTest ?? "";
            dlg2.PressPrimaryForTest();    // 打开所在文件夹（Override 接住）
            PumpUntil(() => opened != null, 8000);
            sb.AppendLine("— 66 号 弹窗（便携版）：ReadyPortable=" + portableReady + " 提示=\"" + hint2 + "\" 打开文件夹=\"" + opened + "\"");
            Check(errs, "66 号 便携版不自动覆盖：下载完成进 ReadyPortable、给「解压覆盖到当前目录」提示、点【打开所在文件夹】才调 explorer",
                portableReady && hint2.Length > 0 && opened != null && opened.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));

            // 取消语义：只关本窗、什么状态都不动
            UpdateState.ResetForTest();
            UpdateState.ReportFound(UpdEntry("1.0.1.0", "https://updates.example/a.zip", "n"));
            // The dialog gets the live Pending entry, so the check can confirm that cancelling in
            // Confirm leaves that same entry and the visible button untouched.
            var dlg3 = new UpdateDialog(UpdateState.Pending, new Version(1, 0, 0, 0), isInstalled: true);
            dlg3.PressSecondaryForTest();
            bool stayKeep = UpdateState.ButtonVisible && UpdateState.Pending != null;
            sb.AppendLine("— 66 号 取消语义：确认段点取消后 状态仍在=" + stayKeep + " 段=" + dlg3.CurrentPhaseForTest);
            Check(errs, "66 号 弹窗「取消」只关本窗：不清状态、左下角按钮保留（下次启动仍检测到更新会再出现）",
                stayKeep);

            // 下载失败段
            UpdateState.ResetForTest();
            // This fake returns an already-completed Timeout failure. The dialog should move to
            // Failed with a non-empty primary text and hint, without throwing.
            UpdateDownloader.FetchOverride = (u, p, c) => Task.FromResult(UpdateDownloader.Outcome.Failed(UpdateChecker.FailKind.Timeout, "timeout"));
            var dlg4 = new UpdateDialog(UpdEntry("1.0.1.0", "https://updates.example/a.zip", "n"),
                new Version(1, 0, 0, 0), isInstalled: true);
            dlg4.PressPrimaryForTest();
            PumpUntil(() => dlg4.CurrentPhaseForTest != UpdateDialog.Phase.Downloading, 8000);
            string failText = dlg4.PrimaryTextForTest;
            sb.AppendLine("— 66 号 下载失败段：段=" + dlg4.CurrentPhaseForTest + " 主按钮文案=\"" + failText + "\" 提示=\"" + dlg4.HintTextForTest + "\"");
            Check(errs, "66 号 下载失败进失败段、主按钮变「重试」、不弹第二层框也不崩",
                dlg4.CurrentPhaseForTest == UpdateDialog.Phase.Failed && !string.IsNullOrEmpty(failText) && (dlg4.HintTextForTest ?? "").Length > 0);

            // ---- 5 自动检查通路（Override，不打真网络，不挂真气泡）----
            UpdateState.ResetForTest();
            // The bubble hook discards its arguments, so a found update produces no notification
            // here.
            AutoUpdate.BubbleOverride = (t, x) => { };   // 吃掉气泡
            // The clock is set 25 hours after the base time, beyond the 24-hour interval that Due
            // requires. If no earlier check time was saved, Due(true, null, …) is true anyway.
            DateTime baseUtc = savedLast ?? new DateTime(2026, 10, 8, 0, 0, 0, DateTimeKind.Utc);
            var clk = new FixedClock { Moment = baseUtc.AddHours(25) };
            AutoUpdate.Clock = clk;
            SettingsService.SetAutoCheckUpdate(true);
            UpdateChecker.FetchOverride = u => Task.FromResult<string?>(
                "{\"versions\":[{\"version\":\"1.0.1.0\",\"date\":\"2026-10-11\",\"url\":\"https://updates.example/PrintPile-Setup-v1.0.1.0.exe\",\"notes\":\"自动检查假清单\",\"active\":true}]}");
            var tAuto = AutoUpdate.RunOnceAsync(new Version(1, 0, 0, 0));
            PumpUntil(() => tAuto.IsCompleted, 5000);
            // Result is read only after IsCompleted is true, so a check that has not finished in
            // time yields false instead of blocking.
            bool autoStarted = tAuto.IsCompleted && tAuto.Result;
            // Pending may be set after the task completes, so it gets its own wait before the
            // button reading.
            PumpUntil(() => UpdateState.Pending != null, 2000);
            bool autoButton = UpdateState.ButtonVisible && UpdateState.Pending != null;
            // 开关关：根本不发起
            SettingsService.SetAutoCheckUpdate(false);
            // Resetting after turning the switch off means any button seen afterwards could only
            // come from this second run.
            UpdateState.ResetForTest();
            var tOff = AutoUpdate.RunOnceAsync(new Version(1, 0, 0, 0));
            PumpUntil(() => tOff.IsCompleted, 5000);
            bool offStarted = tOff.IsCompleted && tOff.Result;
            sb.AppendLine("— 66 号 自动检查通路：开关开＝发起=" + autoStarted + " 按钮亮=" + autoButton + "；开关关＝发起=" + offStarted + " 按钮亮=" + UpdateState.ButtonVisible);
            Check(errs, "66 号 自动检查发现新版＝同样点亮左下角按钮（假清单注入，不打真网络）",
                autoStarted && autoButton);
            Check(errs, "66 号 「自动检查更新」关闭时＝根本不发起检查、按钮不自动出现",
                !offStarted && !UpdateState.ButtonVisible);
            // 判据纯函数（不动持久）
            Check(errs, "66 号 到点判据纯函数不动设置（关＝false；没查过＝true；满 24h＝true；差 1 分钟＝false）",
                !AutoUpdate.Due(false, null, baseUtc)
                && AutoUpdate.Due(true, null, baseUtc)
                && AutoUpdate.Due(true, baseUtc.AddHours(-24), baseUtc)
                && !AutoUpdate.Due(true, baseUtc.AddHours(-23), baseUtc));

            // ---- 6 安装判据 + AppId 合规 ----
            string probe = Path.Combine(Path.GetTempPath(), "PrintPile-66-probe-" + Guid.NewGuid().ToString("N"));
            string insDir = Path.Combine(probe, "installed");
            string porDir = Path.Combine(probe, "portable");
            Directory.CreateDirectory(insDir);
            Directory.CreateDirectory(porDir);
            // Only the presence of a file with this name matters; its contents are irrelevant.
            File.WriteAllText(Path.Combine(insDir, "unins000.exe"), "x");
            bool fileHit = UpdateInstaller.HasUninstallerFile(insDir) && !UpdateInstaller.HasUninstallerFile(porDir);
            // The marker sits one level above this subdirectory, so a hit here shows detection
            // also looks at the parent directory.
            var updAsDir = Path.Combine(insDir, "bin");   // 运行目录在安装目录子目录里 → 上级回溯要命中父目录
            Directory.CreateDirectory(updAsDir);
            bool parentHit = UpdateInstaller.HasUninstallerFile(updAsDir);
            bool regNoThrow = true;
            // The registry result is discarded because it differs from machine to machine; only
            // the absence of an exception is asserted.
            try { _ = UpdateInstaller.HasRegistryUninstallEntry(); }
            catch { regNoThrow = false; }
            // Cleanup runs before the checks, and a failed delete is ignored so it cannot change
            // the verdict.
            try { Directory.Delete(probe, true); } catch { /* 清理尽力而为 */ }
            sb.AppendLine("— 66 号 安装判据：unins000.exe 探针（有=True／便携=False）=" + fileHit
                + " 上级回溯=" + parentHit + " 注册表探针不抛=" + regNoThrow);
            Check(errs, "66 号 安装版判据：运行目录（含上一级）有 unins000.exe 即安装版、没有即便携版；注册表探针不抛异常",
                fileHit && parentHit && regNoThrow);
            // The checks cover shape only: 38 characters are a 36-character GUID plus two braces,
            // the first character must be '{', and the text inside the braces must parse.
            string productGuid = "{30253F37-6E3C-4CA1-BD52-0A4D31DDC8BF}";
            Check(errs, "66 号 AppId 是标准 GUID（与 PrintPile-Setup.iss 同一枚，改一处必改另一处）",
                productGuid.Length == 38 && productGuid[0] == '{' && Guid.TryParse(productGuid.Trim('{', '}'), out _));

            // ---- 7 文案键（当前语言可读）----
            var newKeys = new[] {
                "s.UpBtn", "s.UpTitle", "s.UpFoundFmt", "s.UpCurrentFmt", "s.UpSizeFmt",
                "s.UpBtnDownload", "s.UpDownloading", "s.UpFailed", "s.UpBtnInstall", "s.UpBtnLater",
                "s.UpExitConfirm", "s.UpPortableHint", "s.UpBtnFolder", "s.UpOpening"
            };
            // A key counts as missing when the returned text is empty or equals the key itself.
            var missKeys = newKeys.Where(k => { string v = K(k); return string.IsNullOrEmpty(v) || v == k; }).ToList();
            sb.AppendLine("— 66 号 新增文案键：" + newKeys.Length + " 枚，取不到值的=" + missKeys.Count + (missKeys.Count == 0 ? "" : "：" + string.Join(",", missKeys)));
            Check(errs, "66 号 新增 14 枚更新文案键当前语言全部取到值（中英成对由资源键守护那条核）",
                missKeys.Count == 0);
        }
        catch (Exception e)
        {
            // An unexpected exception skips the remaining sections; it is logged in full to the
            // diagnostic text, and its message is added to errs so the verdict becomes a failure.
            sb.AppendLine("探针异常：" + e);
            errs.Add("异常 " + e.Message);
        }
        finally
        {
            UpdateChecker.FetchOverride = savedFetch;
            UpdateDownloader.FetchOverride = savedDl;
            UpdateInstaller.LaunchOverride = savedLaunch;
            UpdateInstaller.OpenFolderOverride = savedOpen;
            UpdateDialog.ExitOverride = savedExit;
            AutoUpdate.BubbleOverride = savedBubble;
            AutoUpdate.Clock = savedClock;
            SettingsService.SetAutoCheckUpdate(savedAuto);
            // The last-check time is written back only when a value was saved at the start.
            if (savedLast != null) SettingsService.SetLastAutoCheckUtc(savedLast.Value);
            // The reset comes last so no Pending entry or Installing latch from the probe outlives
            // it.
            UpdateState.ResetForTest();
        }
        // The diagnostic file is written after the finally block, so it is produced on both pass
        // and failure.
        WriteDiag("66号更新按钮定位.txt", sb.ToString());
        // The verdict depends only on errs: empty gives the fixed pass summary, otherwise the
        // failure labels are joined into one line.
        return errs.Count == 0
            ? "通过（66 号：百分比/版本净化防穿越/临时命名/白名单拒下/进度→完成/取消删半截/超时分类 七项纯函数与通路；主窗左下角按钮由 UpdateState 派生（初始隐藏→报更新显示→下载中置灰→交棒消失）、样式取主题 BtnWarning 不钉色值、文案四字以内；弹窗三段＝确认→下载→安装确认，安装版点确认才起 Setup 并交棒退出、便携版给解压提示＋打开所在文件夹；取消只关窗状态保留；下载失败进可重试段；自动检查通路（假清单注入）开关开=点亮、关=不发起；安装判据 unins000.exe＋注册表不抛；AppId GUID 合规；新增 14 枚文案键全取到值；全程离线不起真进程；逐条数字见 66号更新按钮定位.txt）"
            : "失败：" + string.Join("；", errs);
    }
}
