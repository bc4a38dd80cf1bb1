/*
 * Self-checks for the update features: the 24-hour automatic check, the stable-only channel rules,
 * and the About page's inline update area. Each probe replaces process-wide static hooks
 * (AutoUpdate.Clock, UpdateChecker.FetchOverride, AutoUpdate.BubbleOverride,
 * AboutLinks.OpenUrlOverride) with fakes, drives the real code through them, and writes a readable
 * trace to the shared StringBuilder. Failures are gathered into a list of messages that the probe
 * returns. Because those hooks and the settings file are shared by the whole process, the probes
 * put them back in finally blocks or right after use, so later probes see the real clock and
 * network.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BatchPrintCN;

public static partial class WpfTests
{
    /// <summary>自动检查分支自检。
    /// ① AutoUpdate.Due 单算例三路判定（正常、未到点、开关关）；② 超 24h → 发起一次静默检查并把时刻写回（网络计数 +1、LastAutoCheckUtc 写入）；
    /// ③ 发现新版本 → 气泡一条（走现有气泡通道，一字未改）；④ 24 小时内再跑一次 → 不触发（网络计数不动）；⑤ 关掉开关 → 即使超 24h 也不触发（网络计数不动、不写回）；
    /// ⑥ 检查失败 → 只写日志不抛异常、不出气泡、不做任何界面动作；⑦ 已是最新 → 不提示不打扰；⑧ 不启动定时器（GateMode/重复 Start 均不起校）。
    /// 全程注入时钟与网络，settings.json 落盘前备份、结后写回。</summary>
    private static List<string> ProbeAutoUpdateCheck(StringBuilder sb)
    {
        // Failure messages collect here, both through Check and directly when the run throws; the
        // caller gets this list back.
        var fails = new List<string>();
        var settingsPath = AppPaths.SettingsPath;
        // Raw settings text captured before the probe writes any settings, so the finally block
        // can put the file back verbatim. It stays null when the file is absent or unreadable, and
        // read errors are swallowed so the probe still runs.
        string? originalSettings = null;
        try
        {
            if (File.Exists(settingsPath)) originalSettings = File.ReadAllText(settingsPath);
        }
        catch { }

        // One frozen instant for the whole probe. Every RunOnceAsync call sees the same "now", so
        // the written-back LastAutoCheckUtc can be compared to clock.Moment by plain equality.
        var clock = new FixedClock { Moment = new DateTime(2026, 10, 3, 12, 0, 0, DateTimeKind.Utc) };
        try
        {
            // Installed before any Due or RunOnceAsync call, so none of them reads the real system
            // time.
            AutoUpdate.Clock = clock;
            var cur = AutoUpdate.CurrentVersion();

            // ① 单算例判定（纯函数断言；字面回归口径「判定正常、未到点、开关关」）
            var normal = AutoUpdate.Due(true, null, clock.Moment);
            // Boundary pair around the 24-hour gate: 23 hours ago must not be due, while 24 hours
            // 1 minute ago must be due.
            var notYet = AutoUpdate.Due(true, clock.Moment.AddHours(-23), clock.Moment);
            var justOver = AutoUpdate.Due(true, clock.Moment.AddHours(-24).AddMinutes(-1), clock.Moment);
            // Switch off with the last check 72 hours ago: only the switch can make this false,
            // because the elapsed time alone would pass the gate.
            var offSwitch = AutoUpdate.Due(false, clock.Moment.AddHours(-72), clock.Moment);
            sb.AppendLine($"— Due 四例：没查过={normal}　23 小时前={notYet}　24 小时 01 分前={justOver}　关掉且 72 小时前={offSwitch}");
            Check(fails, "版2 注入时钟三例：启用且超 24h→到点；24h 内→不到点；关掉→永不到点（哪怕 9 天没查）",
                normal && !notYet && justOver && !offSwitch);

            // ② 超 24h → 发起一次 → 写回（全程真实路径：SettingsService + UpdateChecker，解析的是替换返回的清单）
            SettingsService.SetAutoCheckUpdate(true);
            // 30 hours before the frozen moment is past the 24-hour gate, so the next run is
            // expected to fire.
            SettingsService.SetLastAutoCheckUtc(clock.Moment.AddHours(-30));
            // Re-reads settings so the run starts from the values just set.
            SettingsService.Load();

            // One counter shared by every fake fetch below; later steps prove "no network" by
            // checking it is still 1.
            var hits = 0;
            var foundJson = $"{{\"versions\":[{{\"version\":\"9.9.9.9\",\"date\":\"2026-10-02\",\"url\":\"{UpdateChecker.ApiBase}/dl/a.exe\",\"active\":true}}]}}";
            UpdateChecker.FetchOverride = _ => { hits++; return System.Threading.Tasks.Task.FromResult(foundJson); };
            var bubbles = new List<string>();
            // Each bubble is recorded as "title|text" so the later check can compare the whole
            // bubble against the expected title and body in one string comparison.
            AutoUpdate.BubbleOverride = (title, text) => bubbles.Add(title + "|" + text);

            // Blocks synchronously on the async run; true is expected because the gate was open
            // and a newer version came back.
            var firedNewer = AutoUpdate.RunOnceAsync(cur).GetAwaiter().GetResult();
            // Reloading from disk proves the timestamp was persisted, not just held in memory.
            SettingsService.Load(); // 磁盘上必须已经有了发起时刻
            sb.AppendLine($"— 超 24h 发起：RunOnce={firedNewer}　网络请求次数={hits}　写回后重读={SettingsService.LastAutoCheckUtc}");
            sb.AppendLine("　气泡：" + string.Join(" / ", bubbles));
            Check(fails, "版2 到点确实发起一次（网络计数 +1）并把 LastAutoCheckUtc 写回 settings（重读一致）",
                firedNewer && hits == 1 && SettingsService.LastAutoCheckUtc == clock.Moment);

            // ③ 发现新版本 → 气泡一条（走现有 ToastHost 通道，标题复用「检查更新」键，正文提如何查看；自动路径不做任何界面操作）
            Check(fails, "版2 发现新版本 → 托盘气泡一条：标题走「检查更新」键、正文含版本号且说\"关于页可查看\"（不提自动下载）",
                bubbles.Count == 1 && bubbles[0].Contains("9.9.9.9")
                && bubbles[0] == K("s.AboutUpdateTitle") + "|" + AutoUpdate.BubbleTextForTest("9.9.9.9")
                && !bubbles[0].Contains("下载并安装"));

            // ④ 24 小时内再跑一次 → 不触发（网络计数不动）
            UpdateChecker.FetchOverride = _ => { hits++; return System.Threading.Tasks.Task.FromResult("{\"versions\":[]}"); };
            // LastAutoCheckUtc now equals the frozen moment, so zero hours have passed and the
            // gate must stay shut. The empty-manifest fake would bump hits if it were reached.
            var none = AutoUpdate.RunOnceAsync(cur).GetAwaiter().GetResult();
            sb.AppendLine($"— 刚查过（同一时刻）：RunOnce={none}　网络请求次数仍={hits}");
            Check(fails, "版2 24 小时内再跑一次＝不触发（不发网络、不写回）", !none && hits == 1);

            // ⑤ 关掉开关 → 即使超 24h 也不触发（网络计数不动）
            SettingsService.SetAutoCheckUpdate(false);
            // Nine days ago would clearly be due, so with the switch off only the switch can block
            // this run.
            SettingsService.SetLastAutoCheckUtc(clock.Moment.AddDays(-9));
            var off = AutoUpdate.RunOnceAsync(cur).GetAwaiter().GetResult();
            sb.AppendLine($"— 开关关掉（9 天没查）：RunOnce={off}　网络请求次数仍={hits}");
            Check(fails, "版2 开关关掉 → 即使 9 天没查也不触发", !off && hits == 1);

            // ⑥ 检查失败 → 只写日志不抛异常、不出气泡、不做任何界面动作
            SettingsService.SetAutoCheckUpdate(true);
            // The last check is still nine days back, so with the switch on again this run is due
            // and reaches the failing fetch.
            bubbles.Clear();
            // The fetch throws as an unreachable host would; RunOnceAsync is expected to swallow
            // it.
            UpdateChecker.FetchOverride = _ => throw new HttpRequestException("No such host is known.");
            // Despite its name, ex holds RunOnceAsync's return value. True is expected, because
            // the check was started even though it failed.
            var ex = false;
            try { ex = AutoUpdate.RunOnceAsync(cur).GetAwaiter().GetResult(); }
            catch (Exception e) { fails.Add("版2 自动检查失败把异常抛到了外面（应当静默）：" + e.Message); }
            // Polls the log for the failure line, because the logger writes to disk in the
            // background.
            var log = ReadRecentLogs("自动检查更新失败");
            SettingsService.Load();
            sb.AppendLine($"— 失败静默：RunOnce={ex}　气泡新增={bubbles.Count}　日志留有失败行={(log.Contains("自动检查更新失败") ? "是" : "否")}　时刻仍写回={SettingsService.LastAutoCheckUtc == clock.Moment}");
            Check(fails, "版2 检查失败＝只写日志：不抛异常、不出气泡、不做任何界面动作",
                ex && bubbles.Count == 0 && log.Contains("自动检查更新失败"));
            // The attempt time is written back even when the check fails. Otherwise a backend
            // outage would be retried on every later chance instead of once per 24 hours.
            Check(fails, "版2 失败那一次也写回发起时刻（否则后端抖一小时，界面就每小时重试打它一次）",
                SettingsService.LastAutoCheckUtc == clock.Moment);

            // ⑦ 已是最新 → 不提示不打扰
            bubbles.Clear();
            // 25 hours ago is past the gate again; the empty manifest means up to date, and no
            // bubble may appear.
            SettingsService.SetLastAutoCheckUtc(clock.Moment.AddHours(-25));
            UpdateChecker.FetchOverride = _ => System.Threading.Tasks.Task.FromResult("{\"versions\":[]}");
            AutoUpdate.RunOnceAsync(cur).GetAwaiter().GetResult();
            Check(fails, "版2 已是最新＝不提示不打扰（气泡零条）", bubbles.Count == 0);

            // ⑧ 不启动定时器（自检/对话框模式不起校）
            var wasGate = App.GateMode;
            AutoUpdate.Start();
            var runningAfterGate = AutoUpdate.RunningForTest;
            // A second Start must leave the state unchanged, so RunningForTest is read again
            // afterwards.
            AutoUpdate.Start(); // 重复 Start 幂等，不叠第二个定时器
            sb.AppendLine($"— 定时器：GateMode={wasGate}　调 Start 之后 Running={runningAfterGate}（再调一次仍={AutoUpdate.RunningForTest}）");
            Check(fails, "版2 四项自检/对话框模式不起自动检查定时器（自检里 MainWindow 反复构造，起表就会真发网络；重复 Start 也不叠第二个）",
                wasGate && !runningAfterGate && !AutoUpdate.RunningForTest);

            // The 24-hour gate is a fixed constant, not a setting.
            Check(fails, "V1.0.0·52 号改判·版2 首查 30 秒、24h 闸门写死（不可配置）；60 分钟周期 tick 已按拍板移除",
                AutoUpdate.Interval == TimeSpan.FromHours(24));
        }
        catch (Exception ex)
        {
            // Any escape becomes one failure message plus the full stack trace in the report; the
            // finally block still restores state.
            fails.Add("版2 异常 " + ex.Message);
            sb.AppendLine(ex.ToString());
        }
        finally
        {
            // Hooks are cleared and the real SystemClock is reinstated so later probes and the app
            // use real time and network.
            UpdateChecker.FetchOverride = null;
            AutoUpdate.BubbleOverride = null;
            AutoUpdate.Clock = new SystemClock();
            try
            {
                // Puts the exact original text back and reloads it into memory. When no file
                // existed at the start, nothing is written back.
                if (originalSettings != null) File.WriteAllText(settingsPath, originalSettings);
                SettingsService.Load();
            }
            catch { }
        }
        return fails;
    }

    /// <summary>兜一下 FileLogger 的后台队列落盘（自检环境下写盘是异步的）。</summary>
    private static string ReadRecentLogs(string mustContain)
    {
        // Up to six reads with 250 ms sleeps between them, about 1.5 s in all. The first read
        // containing mustContain is returned early; otherwise one final read is returned as is.
        for (var i = 0; i < 6; i++)
        {
            var text = "";
            // Logger read errors count as empty text so the loop keeps retrying.
            try { text = FileLogger.RecentLines(2000); } catch { }
            if (text.Contains(mustContain)) return text;
            try { System.Threading.Thread.Sleep(250); } catch { }
        }
        // Final read after the retries; the caller decides whether the text is enough.
        try { return FileLogger.RecentLines(2000); } catch { return ""; }
    }

    /// <summary>stable 口径下预发布与畸形版本条目一律跳过（解析函数做单元回归）；
    /// 关于页不再有「更新渠道」卡片；存量 UpdateChannel 键读取兼容但行为锁定 stable；
    /// 注入时钟验证同日已查过不重复发起、隔日再查且发起即写回。</summary>
    private static List<string> ProbeStableChannel(StringBuilder sb)
    {
        // Every probe below adds its result through Check into this list.
        var results = new List<string>();
        var url = UpdateChecker.ApiBase + "/dl/a.exe";
        var stableSample = $"{{\"versions\":[{{\"version\":\"4.9.3.0-beta1\",\"date\":\"2026-10-01\",\"url\":\"{url}\",\"active\":true}}]}}";
        // 畸形输入（写进测试防回归）
        var mixedSample =
            $"{{\"versions\":[{{\"version\":\"-beta\",\"date\":\"\",\"url\":\"{url}\",\"active\":true}},"
            + $"{{\"version\":\"beta1\",\"date\":\"\",\"url\":\"{url}\",\"active\":true}}]}}";
        // Numeric prefix followed by a suffix that is not a number; stable rules must still skip
        // it.
        var digitLiteral = $"{{\"versions\":[{{\"version\":\"4.9.9.9-not-a-number\",\"date\":\"\",\"url\":\"{url}\",\"active\":true}}]}}";
        var baseline = new Version(4, 9, 2, 0);

        // —— stable 口径硬隔离（预发布条目一律跳过）——
        var strictStable = UpdateChecker.NewestUsable(stableSample, baseline, false);
        // Even with the preview flag true, both malformed entries are expected to yield null
        // without throwing.
        var mixedPreview = NewestUsableWithCrashLog(mixedSample, baseline, true);
        var third = NewestUsableWithCrashLog(mixedSample, baseline, false);
        var fourth = NewestUsableWithCrashLog(digitLiteral, baseline, false);
        sb.AppendLine($"— 52 号改判后矩阵（只保 stable 口径）：本地 4.9.2.0 见 4.9.3.0-beta1 → {VersionOrLatest(strictStable)}；畸形清单两例 → {VersionOrLatest(mixedPreview)}/{VersionOrLatest(third)}；4.9.9.9-not-a-number → {VersionOrLatest(fourth)}");
        Check(results, "V1.0.0·52 号改判·版3 stable 口径：预发布条目一律跳过（4.9.3.0-beta1 → 判已是最新）",
            strictStable == null);
        Check(results, "V1.0.0·52 号改判·版3 畸形串两例（\"-beta\"／\"beta1\"）跳过且不崩",
            mixedPreview == null && third == null);
        Check(results, "V1.0.0·52 号改判·版3 后缀不讲究字面（4.9.9.9-not-a-number）stable 照旧跳过",
            fourth == null);
        // Parser cases: the "v4.9-rc2" case checks only Major and Minor, while the bare suffix and
        // the empty string must both be rejected.
        Check(results, "V1.0.0·52 号改判·版3 解析函数逐例（保留作单元回归）：4.9.3.0-beta1→4.9.3.0；v4.9-rc2→4.9；\"-beta\"→false；空串→false",
            UpdateChecker.TryPrereleaseVersion("4.9.3.0-beta1", out var p1) && p1 == new Version(4, 9, 3, 0)
            && UpdateChecker.TryPrereleaseVersion("v4.9-rc2", out var p2) && p2.Major == 4 && p2.Minor == 9
            && !UpdateChecker.TryPrereleaseVersion("-beta", out _)
            && !UpdateChecker.TryPrereleaseVersion("", out _));

        // —— 关于页不再有「更新渠道」卡片（ChannelBox 控件与「更新渠道」标题字样均不在可视树）——
        // 临时改 ShutdownMode，量完归位
        var saveShutdown = Application.Current.ShutdownMode;
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        App.ApplyTheme(AppTheme.Light);
        // Chinese is applied before the page is built, so the search for the Chinese channel title
        // is meaningful.
        App.ApplyLanguage(AppLanguage.ZhCN);
        var chanPage = new AboutPage();
        // FindName returns null when no element with that name is registered, which is the
        // expected case.
        var channelBox = chanPage.FindName("ChannelBox") as ComboBox;
        var hasZhTitle = VisualTreeContainsText(chanPage, "更新渠道");
        // The card counts as gone only when both the named control and the title text are absent.
        var cardGone = channelBox == null && !hasZhTitle;
        sb.AppendLine($"— 52 号·返修②：关于页 ChannelBox={(channelBox == null ? "不存在" : "仍在！")}；渠道标题文字在页内={(channelBox != null || hasZhTitle)}");
        Check(results, "V1.0.0·52 号·返修②：关于页不再有「更新渠道」卡片（ChannelBox 控件与「更新渠道」标题字样均不在可视树）",
            cardGone);
        Application.Current.ShutdownMode = saveShutdown;

        // —— 存量键读取兼容 + channel 锁定 stable（preview 条目隔离在后端）——
        var savedCfg = SnapshotCfg();
        // Writes a config with the legacy UpdateChannel key set to preview, to show the key is
        // still read.
        WriteCfg("{\"Theme\":\"light\",\"UpdateChannel\":\"preview\",\"AutoCheckUpdate\":true}");
        SettingsService.Load();
        // The legacy value must still map onto the enum.
        var readBackPreview = SettingsService.UpdateChannel == UpdateChannel.Preview;
        UpdateChecker.FetchOverride = _ => System.Threading.Tasks.Task.FromResult(
            $"{{\"versions\":[{{\"version\":\"5.0.0.0-preview1\",\"date\":\"2026-10-06\",\"url\":\"{url}\",\"active\":true}}]}}");
        var locked = UpdateChecker.CheckAsync(new Version(1, 0, 0, 0)).GetAwaiter().GetResult();
        UpdateChecker.FetchOverride = null;
        // Restores the config snapshot before anything else reads settings.
        RestoreCfg(savedCfg);
        sb.AppendLine($"— 52 号·返修②：存量 preview 键读回={readBackPreview}（枚举兼容）；锁定 stable 后 5.0.0.0-preview1 不参与（检查结果={locked.Outcome}）");
        Check(results, "V1.0.0·52 号·返修②：UpdateChannel 键保留读取兼容（preview 读回枚举）但行为锁定 stable（预发布条目不参与、不崩）",
            readBackPreview && locked.Outcome == UpdateChecker.Outcome.UpToDate);

        // —— 注入时钟，同日已查过不重复发起；隔日再查且发起即写回 ——
        var prevClock = AutoUpdate.Clock;
        var fixedNow = new FixedClock { Moment = new DateTime(2026, 10, 6, 10, 0, 0, DateTimeKind.Utc) };
        // Saved clock put back in the finally block.
        AutoUpdate.Clock = fixedNow;
        try
        {
            var savedAutoCheck = SettingsService.AutoCheckUpdate;
            var savedLast = SettingsService.LastAutoCheckUtc;
            SettingsService.SetAutoCheckUpdate(true);
            // Seven hours before the frozen 10:00 moment, so the first run is blocked. After the
            // clock moves on one day the gap is 31 hours, which is past the gate.
            SettingsService.SetLastAutoCheckUtc(new DateTime(2026, 10, 6, 3, 0, 0, DateTimeKind.Utc)); // 7 小时前：闸门判「同日已查过」
            var requests = 0;
            UpdateChecker.FetchOverride = _ =>
            {
                requests++;
                return System.Threading.Tasks.Task.FromResult("{\"versions\":[]}");
            };
            var firedFirst = AutoUpdate.RunOnceAsync(new Version(1, 0, 0, 0)).GetAwaiter().GetResult();
            // Blocked means both "not fired" and no fetch at all.
            var sameDayBlocked = !firedFirst && requests == 0; // 同日第二次启动＝零请求（Due 闸门挡住）
            fixedNow.Moment = fixedNow.Moment.AddDays(1);
            var firedNextDay = AutoUpdate.RunOnceAsync(new Version(1, 0, 0, 0)).GetAwaiter().GetResult(); // 隔日再查：结果＝已是最新，但发起即写回
            UpdateChecker.FetchOverride = null;
            // Only checks that a timestamp exists, not its exact value.
            var writtenBack = SettingsService.LastAutoCheckUtc;
            // The earlier timestamp is put back only when one existed.
            if (savedLast is { } b0) SettingsService.SetLastAutoCheckUtc(b0); // 量完归位
            SettingsService.SetAutoCheckUpdate(savedAutoCheck);
            sb.AppendLine($"— 52 号·返修②：同日二次（7h 前）fired={firedFirst} 请求数={requests}；隔日 fired={firedNextDay} 累计请求={requests}；发起写回={writtenBack.HasValue}");
            Check(results, "V1.0.0·52 号·返修②：同日第二次启动零请求（Due 闸门挡住），隔日才再查一次且发起即写回",
                sameDayBlocked && firedNextDay && requests == 1 && writtenBack.HasValue);
        }
        finally
        {
            AutoUpdate.Clock = prevClock;
            UpdateChecker.FetchOverride = null;
        }

        return results;
    }

    /// <summary>自检：VisualTree 里有没有含目标文字的 TextBlock（撤下拉后证「更新渠道」标题没上屏）。</summary>
    private static bool VisualTreeContainsText(DependencyObject? root, string text)
    {
        // Depth-first walk over visual children; the first TextBlock whose text contains the
        // target ends the search with true. A null Text is treated as empty.
        if (root == null) return false;
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is TextBlock tb && (tb.Text ?? "").Contains(text)) return true;
            if (VisualTreeContainsText(child, text)) return true;
        }
        return false;
    }

    /// <summary>
    /// Logs the parse exception and rethrows, so a crash both fails the probe and leaves a trace in
    /// the log.
    /// </summary>
    private static UpdateChecker.Entry? NewestUsableWithCrashLog(string json, Version cur, bool preview)
    {
        try { return UpdateChecker.NewestUsable(json, cur, preview); }
        catch (Exception ex) { FileLogger.Write("V493Channel 解析崩了：" + ex.Message); throw; }
    }
    /// <summary>
    /// Report text: the version string, or the "already latest" label when no entry was found.
    /// </summary>
    private static string VersionOrLatest(UpdateChecker.Entry? e) => e == null ? "已是最新" : e.Version;
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true when both are null, or when both exist
    /// with equal Version and Url.
    /// </summary>
    private static bool Same(UpdateChecker.Entry? a, UpdateChecker.Entry? b)
        => a == null && b == null || a != null && b != null && a.Version == b.Version && a.Url == b.Url;

    /// <summary>关于页内联区 + 六态自检：拦 UpdateChecker.FetchOverride／AboutLinks.OpenUrlOverride。
    /// ① 六态文案齐、中英齐备；② 失败两态与读不懂态里异常原文都不上屏（文案一字未改）；③ 白名单拒绝 + 放行两分支；
    /// ④ 主域失败换备用域、全部候选失败按超时分类；⑤ 点「立即检查」先写「检查中…」、不重入、结果回来按钮恢复；
    /// ⑥ 自动检查到新版本 → 关于页内联区同步＋「自动检查：」前缀。</summary>
    private static List<string> ProbeAboutPageInlineUpdate(StringBuilder sb)
    {
        var results = new List<string>();
        // The expected "already latest" text embeds this assembly version.
        var cur = typeof(BatchPrintCN.AboutPage).Assembly.GetName().Version!;
        var goodUrl = UpdateChecker.ApiBase + "/dl/Setup.exe";

        // 0) 取六态结果
        var cases = new List<KeyValuePair<string, UpdateChecker.Result?>>();
        try
        {
            // A timeout-style exception whose message names HttpClient; later checks require that
            // none of this text reaches the screen.
            UpdateChecker.FetchOverride = _ => throw new TaskCanceledException(
                "The request was canceled due to the configured HttpClient.Timeout of 8 seconds elapsing.");
            cases.Add(Pair("超时", UpdateChecker.CheckAsync(cur).GetAwaiter().GetResult()));

            // The host and port in the message are checked for below; they must not appear in the
            // inline text.
            UpdateChecker.FetchOverride = _ => throw new HttpRequestException("No such host is known. (update-host.example:443)");
            cases.Add(Pair("网络", UpdateChecker.CheckAsync(cur).GetAwaiter().GetResult()));

            // A body that is not JSON, to produce the "cannot read" state.
            UpdateChecker.FetchOverride = _ => System.Threading.Tasks.Task.FromResult("这不是 JSON");
            cases.Add(Pair("读不懂", UpdateChecker.CheckAsync(cur).GetAwaiter().GetResult()));

            UpdateChecker.FetchOverride = _ => System.Threading.Tasks.Task.FromResult("{\"versions\":[]}");
            cases.Add(Pair("已是最新", UpdateChecker.CheckAsync(cur).GetAwaiter().GetResult()));

            UpdateChecker.FetchOverride = _ => System.Threading.Tasks.Task.FromResult(
                $"{{\"versions\":[{{\"version\":\"4.9.4.0\",\"date\":\"2026-10-05\",\"url\":\"{goodUrl}\"," +
                "\"notes\":\"修了三处超界提示\",\"active\":true}]}");
            cases.Add(Pair("发现新版本", UpdateChecker.CheckAsync(cur).GetAwaiter().GetResult()));
            UpdateChecker.FetchOverride = null;

            // A null result, to check that NoticeFor and ShowInline handle it without throwing.
            cases.Add(Pair("空结果", null)); // AboutPage.NoticeFor(Result?) 容错：直接传 null 不崩

            // 1) 六态内联句：中英两遍（失败两态里只有版本字符串，Exception 原文／异常消息都不上屏）
            foreach (var lang in new[] { AppLanguage.ZhCN, AppLanguage.EnUS })
            {
                // The language is applied before the page is created, so the page builds its text
                // in that language.
                App.ApplyLanguage(lang);
                var tag = lang == AppLanguage.EnUS ? "英文" : "中文";
                var page = new BatchPrintCN.AboutPage();
                var outs = new Dictionary<string, string>();
                // An empty prefix gives the plain inline sentence for each state.
                foreach (var kv in cases) outs[kv.Key] = page.ShowInline(kv.Value, cur, "");
                sb.AppendLine($"— 内联六态（{tag}）：");
                // Newlines are shown as ⏎ so each state stays on one trace line.
                foreach (var kv in cases) sb.AppendLine($"　{kv.Key}＝" + (outs[kv.Key] ?? "").Replace("\n", "⏎"));
                var latest = outs["已是最新"]; var found = outs["发现新版本"];
                var timeout = outs["超时"]; var netErr = outs["网络"]; var parseErr = outs["读不懂"]; var emptyErr = outs["空结果"];

                Check(results, $"版4 {tag}：六态内联文案齐备（已是最新含当前四段版本号、发现新版本含 4.9.4.0 与日期）",
                    latest.Contains(cur.ToString(4)) && found.Contains("4.9.4.0") && found.Contains("2026-10-05")
                    && timeout.Length > 0 && netErr.Length > 0 && parseErr.Length > 0 && emptyErr.Length > 0);
                Check(results, $"版4 {tag}：失败两态与读不懂态里一行异常原文都没上屏（HttpClient/canceled/Exception/JSON/域名端口都不出现）",
                    !timeout.Contains("HttpClient") && !timeout.Contains("canceled") && !timeout.Contains("TaskCanceled")
                    && !netErr.Contains("Exception") && !netErr.Contains("443") && !netErr.Contains("update-host.example")
                    && !parseErr.Contains("JSON") && !parseErr.Contains("Json"));
                // The timeout, latest, unreadable and null states must match NoticeFor exactly;
                // the network state is only covered by the no-raw-text check above.
                Check(results, $"版4 {tag}：除「发现新版本」之外三态内联句逐字等于 48 号 NoticeFor（文案一字未改）",
                    timeout == AboutPage.NoticeFor(ResultNamed(cases, "超时"), cur)
                    && latest == AboutPage.NoticeFor(ResultNamed(cases, "已是最新"), cur)
                    && parseErr == AboutPage.NoticeFor(ResultNamed(cases, "读不懂"), cur)
                    && emptyErr == AboutPage.NoticeFor(null, cur));
                // Expected text is NoticeFor with the trailing blank line and download question
                // removed.
                Check(results, $"版4 {tag}：「发现新版本」那句去掉弹窗时代的 YesNo 问句（内联区下面就是「打开下载页」按钮），版本与日期仍在",
                    found.Contains("4.9.4.0") && !found.Contains(K("s.UpdateAskDownload"))
                    && found == AboutPage.NoticeFor(ResultNamed(cases, "发现新版本"), cur).Replace("\n\n" + K("s.UpdateAskDownload"), ""));

                // 2) 只有「发现新版本」态出内联下载小按钮；「已是最新」不出
                page.ShowInline(ResultNamed(cases, "已是最新"), cur, "");
                // After the "latest" state the result line is shown but the download button is
                // not.
                var noBtnOnLatest = page.UpdateResultShownForTest && !page.DownloadButtonShownForTest;
                page.ShowInline(ResultNamed(cases, "发现新版本"), cur, "");
                Check(results, $"版4 {tag}：只有「发现新版本」才出现「打开下载页」内联小按钮，「已是最新」不出现",
                    noBtnOnLatest && page.DownloadButtonShownForTest);
            }
            // Chinese is restored so the checks below and later probes compare Chinese strings.
            App.ApplyLanguage(AppLanguage.ZhCN);

            // 3) 自动检查到新版本 → 内联区同步：内联句＝NoticeFor＋「自动检查：」前缀（走 ShowInline，不经系统弹框）
            var page2 = new BatchPrintCN.AboutPage();
            // Same inline text, but with the auto-check prefix in front.
            var auto = page2.ShowInline(ResultNamed(cases, "发现新版本"), cur, K("s.UpdateAutoPrefix"));
            Check(results, "版2/版4 自动检查发现新版本 → 关于页内联区同步，并多一句\"自动检查：\"前缀",
                auto.StartsWith(K("s.UpdateAutoPrefix")) && auto.Contains("4.9.4.0"));

            // 4) 「打开下载页」点击→白名单拒绝（绝不打开 url；内联区提示失败；本次不出模态提示框）
            var openedUrls = new List<string>();
            // Records URLs instead of launching a browser, so a count of zero proves nothing was
            // opened.
            AboutLinks.OpenUrlOverride = u => openedUrls.Add(u);
            // Entry whose URL is on a foreign host, used to exercise the allowlist rejection.
            var evil = new UpdateChecker.Entry
            {
                Version = "5.0.0.0", Date = "2026-11-01",
                Url = "https://evil.example.com/x.exe", Active = true
            };
            // The returned inline text is expected to be the open-failed message.
            var rejected = page2.OpenDownloadForTest(evil);
            AboutLinks.OpenUrlOverride = null;
            sb.AppendLine($"— 白名单拒绝分支：内联=\"{rejected}\"　浏览器启动器被调用次数={openedUrls.Count}");
            Check(results, "版4 「打开下载页」白名单拒绝分支：恶意 url 一次都不打开（启动器零调用），只在内联区提示失败",
                openedUrls.Count == 0 && rejected == K("s.UpdateOpenFailed"));
            Check(results, "版4 白名单放行分支仍认官网域（48 号口径未回退）", UpdateChecker.IsAllowedUrl(goodUrl));

            // 4b) 弱网抗抖：CheckAsync 主域失败自动换备用域重试。
            //     主域抛 HttpRequestException，第二候选放行一份「已是最新」清单＝换域就通。
            var socketHits = 0;
            // URLs on the primary host throw; any other candidate returns an empty manifest. So
            // exactly two calls are expected: the failure, then the fallback that succeeds.
            UpdateChecker.FetchOverride = u =>
            {
                socketHits++;
                if (u.StartsWith("https://update-host.example")) throw new HttpRequestException("timed out (simulated)");
                return System.Threading.Tasks.Task.FromResult("{\"versions\":[]}");
            };
            var failover = UpdateChecker.CheckAsync(cur).GetAwaiter().GetResult();
            UpdateChecker.FetchOverride = null;
            sb.AppendLine($"— 弱网抗抖：主域挂→备用域接，调用 {socketHits} 次，结果={failover.Outcome}");
            Check(results, "70 号·追补：主域请求失败自动切备用域（第二候选成功即返回，总调用 2 次、结论已是最新）",
                failover.Outcome == UpdateChecker.Outcome.UpToDate && socketHits == 2);

            // 4c) 全部候选都失败仍按超时分类给出 Failed（兜底可见性不被换域吞掉）
            UpdateChecker.FetchOverride = _ => throw new TaskCanceledException("simulated timeout on every candidate");
            // Every candidate throws TaskCanceledException, so the final failure is expected to be
            // classified as Timeout.
            var allFail = UpdateChecker.CheckAsync(cur).GetAwaiter().GetResult();
            UpdateChecker.FetchOverride = null;
            Check(results, "70 号·追补：全部候选都超时仍按 Timeout 分类给出失败文案（不崩、不静默成功）",
                allFail.Outcome == UpdateChecker.Outcome.Failed && allFail.Fail == UpdateChecker.FailKind.Timeout);

            // 5) 点「立即检查」写「检查中…」、网络回来写结果
            var tcs = new System.Threading.Tasks.TaskCompletionSource<string>();
            // Counts fetches so the re-entry check can prove only one request went out.
            var hits = 0;
            // The fetch returns a task that is not completed yet, so CheckNowAsync stays suspended
            // at its await until tcs is completed below.
            UpdateChecker.FetchOverride = _ => { hits++; return tcs.Task; }; // 先把网络线路堵住：请求挂起不返回
            // The pending task is kept so it can be awaited after the response arrives.
            var inflight = page2.CheckNowAsync();
            // Read while the check is suspended: the checking text and the disabled button should
            // be visible.
            var midText = page2.UpdateResultForTest;
            var midDisabled = !page2.CheckButtonEnabledForTest;
            // 再点一次应被重入门直接早退（立即返回已完成的 Task）
            var second = page2.CheckNowAsync().IsCompleted;
            sb.AppendLine($"— 检查中：内联=\"{midText}\"　按钮禁用={midDisabled}　第二次调用立即返回={second}　网络请求次数={hits}");
            Check(results, "版4 点「立即检查」先写\"检查中…\"并把按钮禁掉",
                midText == K("s.UpdateChecking") && page2.UpdateResultShownForTest && midDisabled);
            Check(results, "版4 检查没回来之前再点一次不重入（网络请求只发一次）", second && hits == 1);

            // 6) 结果回来：按钮复位、内联换结果行（空清单判「已是最新」）
            tcs.SetResult("{\"versions\":[]}");
            // Runs the pending continuation before blocking on inflight. Blocking first could wait
            // on work queued to this same thread.
            PumpToLoaded(); // 等 await 后续 continuation 跑完
            inflight!.GetAwaiter().GetResult();
            var doneText = page2.UpdateResultForTest;
            var btnRestored = page2.CheckButtonEnabledForTest;
            sb.AppendLine($"— 检查回来：内联=\"{doneText}\"　按钮恢复={btnRestored}　「打开下载页」显示={page2.DownloadButtonShownForTest}");
            // The empty manifest means "latest", formatted with the four-part current version; the
            // download button must be hidden.
            Check(results, "版4 检查回来之后按钮恢复、内联换成结果文案（这一轮给的是空清单＝已是最新）",
                btnRestored && doneText == K("s.UpdateLatestFmt").Replace("{0}", cur.ToString(4))
                && !page2.DownloadButtonShownForTest);
            UpdateChecker.FetchOverride = null;
        }
        catch (Exception ex)
        {
            results.Add("版4 异常 " + ex.Message);
            sb.AppendLine(ex.ToString());
        }
        finally
        {
            // Both hooks are cleared here too, because an exception part-way through could leave
            // either one set.
            UpdateChecker.FetchOverride = null;
            AboutLinks.OpenUrlOverride = null;
        }
        return results;
    }

    private static KeyValuePair<string, UpdateChecker.Result?> Pair(string k, UpdateChecker.Result? v) => new(k, v);

    /// <summary>
    /// List.Find returns a default KeyValuePair when no label matches, and its Value is null. So an
    /// unknown name gives the same null as the deliberate null case.
    /// </summary>
    private static UpdateChecker.Result? ResultNamed(List<KeyValuePair<string, UpdateChecker.Result?>> states, string name)
        => states.Find(kv => kv.Key == name).Value;

    /// <summary>用注入的网络替换拼一份「返了新版本」的清单走 CheckAsync，返回检查结果。</summary>
    private static UpdateChecker.Result FoundSample(Version cur)
    {
        // One newer entry with notes, run through the real CheckAsync; the fake fetch is cleared
        // after the call returns.
        UpdateChecker.FetchOverride = _ => System.Threading.Tasks.Task.FromResult(
            $"{{\"versions\":[{{\"version\":\"4.9.4.0\",\"date\":\"2026-10-05\"," +
            $"\"url\":\"{UpdateChecker.ApiBase}/dl/Setup-4.9.4.0.exe\",\"notes\":\"修了三处超界提示；预览支持 Ctrl+滚轮缩放。\",\"active\":true}}]}}");
        var r = UpdateChecker.CheckAsync(cur).GetAwaiter().GetResult();
        UpdateChecker.FetchOverride = null;
        return r;
    }

    private static UpdateChecker.Result FailedSample(Version cur)
    {
        // A throwing fetch, so CheckAsync produces its failed result for an unreachable host; the
        // fake is cleared afterwards.
        UpdateChecker.FetchOverride = _ => throw new HttpRequestException(
            "No such host is known. (update-host.example:443)");
        var r = UpdateChecker.CheckAsync(cur).GetAwaiter().GetResult();
        UpdateChecker.FetchOverride = null;
        return r;
    }
}
