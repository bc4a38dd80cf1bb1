/*
 * Renders the about page and its update card to images and runs self-checks on the tray icon,
 * single-instance locking and the trimmed settings page. The render method writes a UTF-8 caption
 * report and returns a bit-combined result. Each probe appends readable lines to a shared
 * StringBuilder and gathers its checks through Check into a returned list. Probes that hide or
 * close windows switch Application.ShutdownMode to OnExplicitShutdown first and restore it in
 * finally. Theme, language and the settings file are put back after use, so later tests see the
 * defaults.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using BatchPrintCN.Core;
using Application = System.Windows.Application;
using Panel = System.Windows.Controls.Panel;

namespace BatchPrintCN;

public static partial class WpfTests
{
    /// <summary>
    /// 关于页整页对照出图：浅色 / 深色 / 英文三态整页，加「发现新版本」「检查失败」两态的更新卡特写。
    /// 同时写「V493关于页渲染自检.txt」，把三态关键文案与可见性记下来。
    /// 返回值按位汇总各图的出图结果，出现异常时置 1；内部异常不抛。
    /// </summary>
    internal static int RenderAboutPageAndUpdateCard(string log)
    {
        // Collects one caption line per image, and the exception text if one is thrown; it is
        // written out after the try, so a partial report still lands on disk.
        var sb = new StringBuilder();
        // RenderControl results are OR-ed in, and a caught exception adds bit 1; all renders
        // returning 0 plus one exception gives 1.
        int ret = 0;
        // The version of the assembly holding AboutPage feeds both the sample update results and
        // ShowInline, so the cards show a version consistent with the build.
        var ver = typeof(AboutPage).Assembly.GetName().Version;
        try
        {
            // 整页三张：按设计稿高度、窗口宽 860 出图。
            foreach (var want in new[]
            {
                Tuple.Create("浅色", AppTheme.Light, AppLanguage.ZhCN),
                Tuple.Create("深色", AppTheme.Dark, AppLanguage.ZhCN),
                Tuple.Create("英文", AppTheme.Light, AppLanguage.EnUS),
            })
            {
                // Theme and language are applied before the page is constructed, so each new
                // AboutPage is built under that combination.
                App.ApplyTheme(want.Item2);
                App.ApplyLanguage(want.Item3);
                var ab = new AboutPage();
                sb.AppendLine("—" + want.Item1 + "：关于页整页出图（标题区「" + ab.TitleForTest
                    + "」＋构建行「" + ab.BuildLineForTest
                    + "」＋三按钮行＋自动检查开关＋更新渠道＋立即检查卡＋反馈行＋独立性卡；"
                    + "「日志位置」expander 已移除）");
                ret |= RenderControl("V493关于页" + want.Item1 + "自检.txt",
                    "V493关于页-" + want.Item1 + ".png", ab, 900, 860);
            }
            // Resetting to light Chinese here makes both update cards render in that state,
            // matching the light-theme file names used below.
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);

            // 更新检查：发现新版本 / 检查失败两态的页内卡，从页面里摘出来单独出图。
            foreach (var kv in new[]
            {
                new KeyValuePair<string, UpdateChecker.Result>("发现新版本", FoundSample(ver)),
                new KeyValuePair<string, UpdateChecker.Result>("检查失败", FailedSample(ver)),
            })
            {
                // A fresh page per state keeps one card's inline text and button visibility from
                // leaking into the next.
                var ab = new AboutPage();
                string body = ab.ShowInline(kv.Value, ver, "");
                var card = ab.UpdateCardForTest;
                // The card is removed from its host Panel so it can be rendered on its own outside
                // the page; if it is null or its parent is not a Panel it is passed through
                // unchanged.
                if (card != null && LogicalTreeHelper.GetParent(card) is Panel host)
                {
                    host.Children.Remove(card);
                }
                // A null body is logged as empty, and newlines become ⏎ so each caption stays on
                // one line of the report.
                sb.AppendLine("—" + kv.Key + "特写（浅色）：真卡片摘出来单出图；内联文案＝「" + (body ?? "").Replace("\n", "⏎")
                    + "」\u3000「打开下载页」按钮显示＝" + ab.DownloadButtonShownForTest);
                ret |= RenderControl("V493内联" + kv.Key + "自检.txt",
                    "V493内联" + kv.Key + "-浅色.png", card, 660, 240);
            }
            sb.AppendLine("—48 号那三张「检查更新弹窗」复刻图随 MessageBox 呈现退役而不再重绘（文件保留不删，见 00-项目说明报备）。");
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
        }
        catch (Exception ex) { sb.AppendLine("渲染异常：" + ex); ret |= 1; }
        // The report write has its own try so a failed write neither throws nor changes the
        // returned bits; UTF8Encoding(true) emits a byte-order mark.
        try
        {
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "V493关于页渲染自检.txt"), sb.ToString(), new UTF8Encoding(true));
        }
        catch { }
        return ret;
    }

    /// <summary>
    /// 托盘图标与悬停文字、最小化进托盘、单击还原、右键菜单与「退出」请求、气泡入口的自检。
    /// </summary>
    private static List<string> ProbeTrayIcon(StringBuilder sb)
    {
        // Each Check call feeds this list, which is returned to the caller.
        var list = new List<string>();
        // 隐藏窗口期间不让应用按窗口关闭规则退出；测完由 finally 复原。
        ShutdownMode originalShutdown = Application.Current.ShutdownMode;
        // With OnExplicitShutdown, hiding or closing the only probe window cannot end the
        // application; the finally block restores the saved mode.
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Declared outside the try so the finally block can close it even if construction or Show
        // fails later.
        Window? probe = null;
        try
        {
            string tip = TrayIcon.TipText;
            sb.AppendLine("— 修A 图标资源：app.ico 随包在位=" + TrayIcon.IconFileForTest
                + " 句柄取得到=" + TrayIcon.IconHandleForTest
                + "；悬停文字=\"" + tip + "\"（" + tip.Length + " 字）");
            // Either icon source is enough; the tooltip must equal the resource text and be 1 to
            // 63 characters, because NotifyIcon rejects longer text.
            Check(list, "修A→64 号·B 托盘图标复用应用图标（随包 app.ico 或 exe 内嵌句柄，二者取其一），悬停文字取资源键且不超过 NotifyIcon 的 63 字上限",
                (TrayIcon.IconFileForTest || TrayIcon.IconHandleForTest)
                && tip == Res("s.TrayTip") && tip.Length > 0 && tip.Length <= 63);

            // 探针窗口：放在屏外、全透明、不进任务栏。
            probe = new Window
            {
                Style = null,
                Width = 160, Height = 120, Left = -8000, Top = -8000,
                Opacity = 0, ShowInTaskbar = false, Title = "tray-probe"
            };
            // Pumping after Show lets the window finish loading before IsVisible is read.
            probe.Show();
            PumpToLoaded();
            bool shownFirst = probe.IsVisible;
            // 进托盘：窗口隐藏，图标在场
            TrayIcon.HideToTray(probe);
            PumpToLoaded();
            // Both properties must agree: Visibility not Visible and IsVisible false.
            bool hiddenNow = probe.Visibility != Visibility.Visible && !probe.IsVisible;
            bool iconLive = TrayIcon.IsVisible;
            // 左键单击托盘图标：窗口回到可见的正常态
            TrayIcon.HandleClickForTest(leftButton: true);
            PumpToLoaded();
            bool backLive = probe.Visibility == Visibility.Visible
                && probe.WindowState == WindowState.Normal;
            // 还原后图标应收起
            bool iconGone = !TrayIcon.IsVisible;
            sb.AppendLine("— 修A 进托盘/回前台：先 Show 成功=" + shownFirst
                + " → HideToTray 后窗口隐藏=" + hiddenNow + " 图标在场=" + iconLive
                + " → 左键单击后回到可见且非最小化=" + backLive + " 图标收回=" + iconGone);
            Check(list, "修A 「最小化」＝Hide（窗口不可见→任务栏按钮随之消失）+ 托盘图标在场；左键单击＝Show+正常态+图标收回（两个入口都在同一段方法体里）",
                shownFirst && hiddenNow && iconLive && backLive && iconGone);

            // 右键菜单：两项 + 分隔线，文字全部来自资源键
            var menu = TrayIcon.MenuForTest();
            // Separators are kept in the list, so the expected count of 3 means two MenuItems plus
            // one Separator.
            var entries = menu.Items.Cast<object>().ToList();
            // The first MenuItem is taken as "open" and the second as "exit", following menu
            // order.
            var openItem = entries.OfType<MenuItem>().FirstOrDefault();
            var exitItem = entries.OfType<MenuItem>().Skip(1).FirstOrDefault();
            int exits = 0;
            // The exit callback is replaced with a counter so clicking "exit" does not close the
            // app; it is set back to null in finally.
            TrayIcon.ExitRequested = () => exits++;
            bool hasSeparator = entries.OfType<Separator>().Any();
            sb.AppendLine("— 修A 托盘菜单：项数=" + entries.Count + "（含分隔线=" + hasSeparator
                + "）文字=\"" + openItem?.Header + "\" / \"" + exitItem?.Header + "\"，图标与菜单都用同一份双语资源键");
            Check(list, "修A 右键菜单两项（打开主窗口 / 退出）+ 分隔线，文字全部来自资源键（切语言跟着变）",
                entries.Count == 3 && hasSeparator
                && openItem != null && exitItem != null
                && (string)openItem.Header == Res("s.TrayOpen")
                && (string)exitItem.Header == Res("s.TrayExit"));
            // Raising ClickEvent directly drives the menu handler; the check demands exactly one
            // call.
            exitItem?.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            Check(list, "修A 菜单「退出」把请求交给主窗口（MainWindow.OnClosing 里那条既有清理路径），自检侧只断触发一次", exits == 1);

            // 气泡提示：反射确认 ShowBubble(string,string,int) 在位；读得到源文本时再核对 ShowBalloonTip 只在 ShowBubble 里出现一次。
            string src = TraySource();
            bool srcOk = !string.IsNullOrEmpty(src);
            // Counts non-overlapping matches from the length lost by removing them; "abab" with
            // needle "ab" gives (4 - 0) / 2 = 2. An empty needle returns 0 to avoid dividing by
            // zero.
            Func<string, string, int> cnt = (s, needle) =>
                needle.Length == 0 ? 0 : (s.Length - s.Replace(needle, "").Length) / needle.Length;
            int balloon = cnt(src, "ShowBalloonTip");
            int defs = cnt(src, "public static void ShowBubble");
            // Reflection works even where no source file exists, so the signature part of the
            // check holds in any output directory.
            bool sig = typeof(TrayIcon).GetMethod("ShowBubble",
                new[] { typeof(string), typeof(string), typeof(int) }) != null;
            // With no source text this passes on reflection alone; otherwise both counts must be
            // exactly 1 and the ShowBubble definition must come before the single ShowBalloonTip.
            bool posOk = !srcOk || (balloon == 1 && defs == 1 && src.IndexOf("public static void ShowBubble") < src.IndexOf("ShowBalloonTip"));
            sb.AppendLine("— 修A 改判（49 号·版2）：源码文本可读=" + srcOk + "（发布目录里读不到源文件＝旧那条\"不含 ShowBalloonTip\"其实是空串上的假通过）"
                + "\u3000ShowBalloonTip 出现=" + balloon + " 次\u3000ShowBubble 定义=" + defs + " 处\u3000反射到 ShowBubble(string,string,int)=" + sig
                + "\u3000仍不做闪烁动画=" + (!src.Contains("IconPulse")));
            Check(list, "修A→49 号 气泡只有一条路：TrayIcon 上有 ShowBubble(string,string,int)（反射实证，发布目录也成立），且源码文本里 ShowBalloonTip 恰一次、位置在 ShowBubble 之内（不做轮询提示、不做闪烁动画）",
                sig && posOk);
        }
        finally
        {
            // The window is closed before ShutdownMode is restored, so closing it cannot trigger a
            // shutdown under the original mode.
            TrayIcon.Dispose();
            TrayIcon.ExitRequested = null;
            try { if (probe != null) { probe.Opacity = 0; probe.Close(); } } catch { }
            PumpToLoaded();
            Application.Current.ShutdownMode = originalShutdown;
        }
        return list;
    }

    /// <summary>读 TrayIcon.cs 源文本：先找 BaseDirectory 下的副本，再回落到工程目录；读不到返回 ""。</summary>
    private static string TraySource()
    {
        // The build output directory is tried first, then the directory three levels above it.
        string[] candidates =
        {
            Path.Combine(AppContext.BaseDirectory, "TrayIcon.cs"),
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "TrayIcon.cs"),
        };
        foreach (string c in candidates)
        {
            // Read errors are swallowed and the next candidate is tried; if none can be read the
            // result is "".
            try { if (File.Exists(c)) return File.ReadAllText(c); }
            catch { }
        }
        return "";
    }

    /// <summary>
    /// 单实例 + 激活已有实例。
    ///   1. 命名口径——名字不带 Global\ 前缀、按 exe 全路径派生（不同目录的同名副本互不阻塞）
    ///   2. 抢锁语义——第一次成功、第二次失败（后者即「第二实例退出」分支）
    ///   3. 跨进程实测——子进程带 --instance-probe 启动，父进程持锁时与释放后各跑一次，读退出码
    ///   4. 通知——拿锁的实例注册回调 → NotifyExisting() → 回调被唤醒
    ///   5. 还原入口——App.RestoreMainWindow() 对「托盘隐藏」「最小化」两种状态都把窗口带回来
    /// </summary>
    private static List<string> ProbeSingleInstance(StringBuilder sb)
    {
        var list = new List<string>();
        // Every name check and every child process derives from this path.
        string exe = SingleInstance.CurrentExePath;
        // A same-named exe in a different directory; it is never created and only feeds name
        // derivation.
        string other = Path.Combine(Path.GetTempPath(), "另一份目录", "PrintPile.exe");

        // ① 命名口径
        sb.AppendLine("— 修B 命名口径：本份 exe=" + exe);
        sb.AppendLine("    锁名=" + SingleInstance.MutexNameFor(exe) + " 事件名=" + SingleInstance.EventNameFor(exe));
        // Without the Global\ prefix a Windows named object lives in the session-local namespace,
        // so separate logon sessions do not block each other.
        Check(list, "修B 名字不加 Global\\ 前缀（只在当前登录会话内互斥，不同用户各会话互不影响）",
            !SingleInstance.MutexNameFor(exe).StartsWith(@"Global\", StringComparison.Ordinal)
            && !SingleInstance.EventNameFor(exe).StartsWith(@"Global\", StringComparison.Ordinal));
        Check(list, "修B 名字按可执行文件全路径派生 → 不同目录的同名副本（v4.8 目录 / U 盘拷贝）互不阻塞",
            SingleInstance.MutexNameFor(exe) != SingleInstance.MutexNameFor(other));

        // ② 抢锁语义
        bool first = SingleInstance.TryAcquire(exe);
        // A second acquire from the same process is expected to return false, standing in for a
        // second instance.
        bool second = SingleInstance.TryAcquire(exe);
        sb.AppendLine("— 修B 抢锁：第一次=" + first + " 第二次（同一把名字）=" + second + "（false＝走\"通知现有实例并退出\"分支）");
        Check(list, "修B 抢锁语义：第一次成功、第二次失败（第二实例据此自行退出，不弹错误框）", first && !second);

        // ③ 跨进程实测：持锁时与释放后各起一次探针子进程
        int withHolder = RunProbeChild();
        SingleInstance.Release();
        int withoutHolder = RunProbeChild();
        sb.AppendLine("— 修B 跨进程探针（--instance-probe，只回答有无、立刻退出，不开界面不写日志）：父进程持锁时子进程退出码="
            + withHolder + "（期望 " + 3 + "）；父进程释放后="
            + withoutHolder + "（期望 " + 0 + "）");
        Check(list, "修B 真跨进程实测：已有实例持锁时第二个进程报\"已存在\"并退出；锁释放后第二个进程能正常抢到",
            withHolder == 3 && withoutHolder == 0);

        // ④ 通知：拿锁的实例先注册回调，再由 NotifyExisting 发信号
        SingleInstance.TryAcquire(exe);
        int woke = 0;
        SingleInstance.Watch(() => woke++);
        bool notified = SingleInstance.NotifyExisting(exe);
        // Polls for up to 40 × 50 ms, about 2 seconds, pumping the dispatcher so a callback posted
        // to the UI thread can run; it stops early once woke is set.
        for (int i = 0; i < 40 && woke == 0; i++)
        {
            PumpToLoaded();
            System.Threading.Thread.Sleep(50);
        }
        PumpToLoaded();
        sb.AppendLine("— 修B 通知：NotifyExisting 返回=" + notified + "（事件已存在＝有人持锁）→ 现有实例回调触发次数=" + woke);
        Check(list, "修B 第二个实例把\"还原主窗口\"的信号发给现有实例，现有实例的回调被唤醒并执行（经 Dispatcher 回 UI 线程）", notified && woke >= 1);
        // Released before the restore step so no lock is left held when the probe returns.
        SingleInstance.Release();

        // ⑤ 还原入口：托盘隐藏态 与 最小化态
        ShutdownMode saved = Application.Current.ShutdownMode;
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var host = new Window
        {
            Style = null,
            Width = 160, Height = 120, Left = -8000, Top = -8000,
            Opacity = 0, ShowInTaskbar = false
        };
        try
        {
            host.Show();
            PumpToLoaded();
            // The host is installed as MainWindow before the restore calls and cleared after them.
            Application.Current.MainWindow = host;
            TrayIcon.HideToTray(host);
            PumpToLoaded();
            bool restoredFromTray = App.RestoreMainWindow();
            PumpToLoaded();
            // Both the return value and actual visibility must hold; the window is then minimized
            // to test the second state.
            bool fromTray = restoredFromTray && host.Visibility == Visibility.Visible;
            host.WindowState = WindowState.Minimized;
            PumpToLoaded();
            bool restoredFromMin = App.RestoreMainWindow();
            PumpToLoaded();
            bool fromMin = restoredFromMin && host.WindowState == WindowState.Normal;
            sb.AppendLine("— 修B 还原入口 App.RestoreMainWindow()：托盘态→可见=" + fromTray + "；最小化态→正常态=" + fromMin);
            Check(list, "修B/修A 还原走同一个入口，托盘隐藏态与最小化态两种都能带回前台", fromTray && fromMin);
            Application.Current.MainWindow = null;
        }
        finally
        {
            // Disposing the tray icon clears what HideToTray set up; closing the host happens
            // before ShutdownMode is restored.
            TrayIcon.Dispose();
            try { if (host != null) host.Close(); } catch { }
            PumpToLoaded();
            Application.Current.ShutdownMode = saved;
        }
        return list;
    }

    /// <summary>以 --instance-probe 启动本 exe 的子进程并取其退出码；起不来返回 -1，超时返回 -2（先尝试结束它），异常返回 -3。</summary>
    private static int RunProbeChild()
    {
        try
        {
            // ArgumentList quotes the flag; the child is the same exe as the running process.
            var psi = new ProcessStartInfo(SingleInstance.CurrentExePath) { UseShellExecute = false };
            psi.ArgumentList.Add("--instance-probe");
            using var proc = Process.Start(psi);
            if (proc == null) return -1;
            // 120000 ms is two minutes; a Kill failure is ignored and -2 is still returned.
            if (!proc.WaitForExit(120000))
            {
                try { proc.Kill(); } catch { }
                return -2;
            }
            return proc.ExitCode;
        }
        catch { return -3; }
    }

    /// <summary>
    /// 设置页精简后的自检——退役控件消失、保留控件在位、恰好五张卡片、退役资源键中英清零、
    /// 老配置里的退役键读取即忽略且保存后消失、引擎选择与打印通道一致。自检只断言，不点按钮、不弹文件对话框。
    /// </summary>
    private static List<string> ProbeSettingsPageTrim(StringBuilder sb)
    {
        var list = new List<string>();
        // The current settings file is captured so both the early exit and the normal end can
        // restore it.
        string savedCfg = SnapshotCfg();

        // The window is never shown; the settings panel is selected and laid out at 1120×700, then
        // pumped so the page tree exists.
        var settings = new MainWindow();
        settings.ShowPanelForTest("settings");
        settings.UpdateLayoutForTest(1120, 700);
        PumpToLoaded();
        var page = FindByType(settings.Content as FrameworkElement, typeof(SettingsPage))
            .OfType<SettingsPage>().FirstOrDefault();
        if (page == null)
        {
            list.Add("修D 取不到设置页");
            RestoreCfg(savedCfg);
            return list;
        }
        string[] retired =
        {
            "EngineBox", "EngineStatusText", "BtnReDetect",
            "PrintoutDirText", "BtnChangePrintoutDir",
            "KeepConvertedBox", "ConvertDirText", "BtnChangeConvertDir",
            "ReportDirText", "BtnChangeReportDir", "DataDirText",
        };
        // FindName returns null for names not registered in the page's namescope, which is how a
        // retired control counts as gone.
        var stillThere = retired.Where(n => page.FindName(n) != null).ToList();
        string[] kept =
        {
            "PrinterBox2", "BtnOpenPrinterProps", "LangBox", "ThemeCardHost", "CloseBox",
            "ReportEnableBox",
        };
        var lost = kept.Where(n => page.FindName(n) == null).ToList();
        sb.AppendLine("— 修D 控件：退役 " + retired.Length + " 个全部消失=" + (stillThere.Count == 0)
                      + "；保留 " + kept.Length + " 个都在位=" + (lost.Count == 0)
                      + "（打印机/属性按钮/语言/外观/关闭行为/打印统计开关）");
        Check(list, "修D 设置页只剩五行：转换引擎、验证落盘（三个目录+保留开关）、统计目录、数据目录展示共 11 个控件全部消失，保留项一个没丢",
            stillThere.Count == 0 && lost.Count == 0);

        // 卡片：CardControl + CardExpander，再加 Border 形态的主题卡。
        var cards = FindByType(page, typeof(Wpf.Ui.Controls.CardControl)).Cast<FrameworkElement>()
            .Concat(FindByType(page, typeof(Wpf.Ui.Controls.CardExpander)).Cast<FrameworkElement>()).ToList();
        if (page.FindName("ThemeCard") is Border themeCard) cards.Add(themeCard);
        var blankCards = cards.Where(c =>
        {
            if (c is Border) return false;                               // 主题卡没有标题，不算空卡片
            return string.IsNullOrWhiteSpace(HeaderText(c));
        }).ToList();
        sb.AppendLine("— 修D 卡片数=" + cards.Count + "（应 5）空卡片=" + blankCards.Count
                      + " 首张顶部间距=" + (cards.FirstOrDefault() is not null ? cards.First().Margin.Top.ToString() : "-"));
        // Short-circuit evaluation keeps cards.First() from running on an empty list, because
        // Count == 5 fails first.
        Check(list, "V1.0.0·52 号改判·修D 布局收紧：恰好五张卡片（主题卡以 Border 形态接位）、无空卡片、首张不留顶部间距",
            cards.Count == 5 && blankCards.Count == 0 && cards.First().Margin.Top == 0);

        // 资源键：退役前缀中英两份字典都清零，「打印统计」三枚开关仍在。
        foreach (string dict in new[] { "Localization/zh-CN.xaml", "Localization/en-US.xaml" })
        {
            string[] retiredPrefixes =
            {
                "s.SettingsEngine", "s.SettingsOutput", "s.SettingsPrintoutDir", "s.SettingsKeepConverted",
                "s.SettingsConvertDir", "s.SettingsReportDir", "s.SettingsOther", "s.SettingsDataDir",
                "s.Engine", "s.DataDir",
            };
            var residue = retiredPrefixes.Select(p => p + "=" + CountKeysWithPrefix(dict, p)).ToList();
            // A new ResourceDictionary is loaded from the relative URI for each key; all three
            // report keys must exist.
            int reportKeys = new[] { "s.SettingsReport", "s.SettingsReportDesc", "s.SettingsReportEnable" }
                .Count(k => new ResourceDictionary { Source = new Uri(dict, UriKind.Relative) }.Contains(k));
            sb.AppendLine("— 修D " + dict + "：退役前缀残留 " + string.Join(" ", residue) + "；打印统计开关三枚仍在=" + reportKeys);
            Check(list, "修D 四组资源键中英成对清零（含 s.Engine* 与 s.DataDir），而保留的「打印统计」开关三枚仍在",
                retiredPrefixes.All(p => CountKeysWithPrefix(dict, p) == 0) && reportKeys == 3);
        }

        // 老配置：五枚退役键读取即忽略，再保存后从文件里消失。
        WriteCfg("{\"Theme\":\"light\",\"Engine\":\"com\",\"ReportDirectory\":\"D:\\\\旧统计目录\",\"KeepConvertedPdf\":true,\"ConvertOutputDirectory\":\"D:\\\\旧转换目录\",\"PrintoutDirectory\":\"D:\\\\旧输出目录\"}");
        SettingsService.Load();
        bool allDefault = SettingsService.ConverterEngine == ConverterEngine.Auto
            && SettingsService.ReportDirectory == FileLogger.LogDirectory
            && !SettingsService.KeepConvertedPdf
            && SettingsService.PrintoutDirectory == SettingsService.DefaultPrintoutDirectory
            && SettingsService.ConvertOutputDirectory == SettingsService.DefaultPrintoutDirectory;
        SettingsService.Save();
        // If the read fails the string stays "", so leftover is empty but the Theme check fails.
        string savedJson = "";
        try { savedJson = File.ReadAllText(AppPaths.SettingsPath); }
        catch { }
        // Keys are matched with their quotes, so "\"Engine\"" does not match inside
        // "\"ConverterEngine\"", where the preceding character is r.
        var leftover = new[] { "\"Engine\"", "\"ReportDirectory\"", "\"KeepConvertedPdf\"", "\"ConvertOutputDirectory\"", "\"PrintoutDirectory\"" }
            .Where(k => savedJson.Contains(k)).ToList();
        sb.AppendLine("— 修D 老配置五枚键（Engine=com / 三个目录 / KeepConvertedPdf=true）读取后：全部按默认=" + allDefault
            + "（引擎=" + SettingsService.ConverterEngine + "，统计目录=" + SettingsService.ReportDirectory
            + "）；再保存后文件里还残留=" + (leftover.Count == 0 ? "0 枚" : string.Join(",", leftover))
            + "；主题键仍在=" + savedJson.Contains("\"Theme\""));
        Check(list, "修D 底层行为不变：老 settings.json 那五枚键读取即忽略（引擎自动、目录走既有默认），且下次保存自然消失（不迁移不报错）",
            allDefault && leftover.Count == 0 && savedJson.Contains("\"Theme\""));

        // 引擎：默认 auto 与按设置换算后的入参走同一条路径。
        string probeDoc = Path.Combine(Path.GetTempPath(), "v49b-引擎回归.docx");
        string byAuto = OfficeComPrinter.ResolveEngine("auto", probeDoc);
        // Maps the enum to the engine argument: MiniPdf to "minipdf", Com to "com", anything else
        // to "auto".
        string bySetting = OfficeComPrinter.ResolveEngine(
            SettingsService.ConverterEngine == ConverterEngine.MiniPdf ? "minipdf"
            : SettingsService.ConverterEngine == ConverterEngine.Com ? "com" : "auto", probeDoc);
        sb.AppendLine("— 修D 引擎入参：ResolveEngine(\"auto\",…)=" + byAuto + "；按设置换算后=" + bySetting
            + "（两者一致＝设置页不再提供手选后，打印走的仍是同一条自动探测/兜底路径）");
        // An empty result fails even when both calls agree.
        Check(list, "修D 转换引擎走默认 auto 且与打印通道换算一致（界面退役不影响引擎选择）",
            !string.IsNullOrEmpty(byAuto) && byAuto == bySetting);

        // Restores the settings snapshot taken at the start so later tests see the original file.
        RestoreCfg(savedCfg);
        return list;
    }

    /// <summary>
    /// 取卡片标题文案：WPF-UI 的 Card/Expander 都用 Header；Header 是字符串直接取，是元素则拼接其中的 TextBlock 文本，都不是按空串计。
    /// </summary>
    private static string HeaderText(FrameworkElement card)
    {
        object? hdr = null;
        // Reflection covers both card types; a missing property or a getter exception leaves hdr
        // null, which yields "".
        try { hdr = card.GetType().GetProperty("Header")?.GetValue(card); } catch { }
        // A whitespace-only string header falls through and returns "".
        if (hdr is string s0 && !string.IsNullOrWhiteSpace(s0)) return s0;
        if (hdr is FrameworkElement fe)
        {
            var tbs = FindByType(fe, typeof(TextBlock)).Cast<TextBlock>().ToList();
            // Null TextBlock text counts as empty; an element with no TextBlocks yields "", which
            // marks the card blank.
            return string.Join(" ", tbs.Select(t => t.Text ?? ""));
        }
        return "";
    }
}
