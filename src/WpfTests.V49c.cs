/*
 * Self-test probes for the partial WpfTests class. Each probe appends human-readable findings to
 * the shared StringBuilder report, passes a label and a boolean condition to Check together with
 * its own list, and returns that list. The probes cover command-line switch recognition and the
 * closing result lines, tray icon disposal, a child process started with the bare "dialogtest"
 * switch, the close-prompt text in Chinese and English, and page-range parsing against print
 * plans. The helpers in the middle build grid rows and read column widths, bindings and text
 * widths for the range-feedback checks. ProbeClosePromptBody switches the application language to
 * English and restores Chinese before it returns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using BatchPrintCN.Core;

namespace BatchPrintCN;

public static partial class WpfTests
{
    private static List<string> ProbeSelfTestGate(StringBuilder sb)
    {
        var r = new List<string>();

        // 入口归一化：不带横线、大小写不同、斜杠的写法都归到同一个开关；探针开关与文件参数不当自检。
        var bare = App.SelfTestGate(new[] { "selftest" });
        var dash2 = App.SelfTestGate(new[] { "--selftest" });
        var upper = App.SelfTestGate(new[] { "--SelfTest" });
        var slash = App.SelfTestGate(new[] { "/formtest" });
        // The expected "themetest" shows that surrounding spaces and a single leading dash are
        // stripped and case is folded: " -Themetest " becomes "themetest".
        var mixed = App.SelfTestGate(new[] { " -Themetest " });
        // A hidden switch is still a flag, but it must come back as null here because it is not a
        // self-test gate.
        var probe = App.SelfTestGate(new[] { "--instance-probe" });
        var notFlag = App.SelfTestGate(new[] { @"C:\某个目录\文档.pdf" });
        // Each result is printed with ?? "null", so a missing match appears as the literal text
        // null rather than as an empty gap.
        sb.AppendLine($"— 入口识别：\"selftest\"→{bare ?? "null"}　\"--selftest\"→{dash2 ?? "null"}　\"--SelfTest\"→{upper ?? "null"}　\"/formtest\"→{slash ?? "null"}　\" -Themetest \"→{mixed ?? "null"}　\"--instance-probe\"→{probe ?? "null"}（不当自检开关，仍走探针分支）　文件参数→{notFlag ?? "null"}");
        Check(r, "缺1 入口归一化：裸写、双横线、大小写、斜杠四种写法各归到同一个开关；隐藏探针开关与文件参数都不误认成自检",
            bare == "selftest" && dash2 == "selftest" && upper == "selftest" && slash == "formtest" && mixed == "themetest"
            && probe == null && notFlag == null);
        // 同一套归一化也管隐藏开关。
        Check(r, "缺1 同一套归一化也管隐藏开关：--instance-probe 与 -instance-probe 都算探针（自检里那条跨进程断言用的就是它）",
            App.HasFlag(new[] { "--instance-probe" }, "instance-probe")
            && App.HasFlag(new[] { "-instance-probe" }, "instance-probe")
            && !App.HasFlag(new[] { "instance-probe-x" }, "instance-probe"));

        // 收尾结论行：把三样一次说清（结果／用时／退出码）。
        var passLine = GateResultLine("selftest", 0);
        // Exit code 1 must produce failure wording; the check below also requires that the pass
        // line and the fail line differ, so a fixed string cannot pass.
        var failLine = GateResultLine("selftest", 1);
        // The machine line must consist only of characters below 128, so a script can read it from
        // redirected output regardless of the console code page.
        var asciiLine = GateAsciiLine("selftest", 0);
        sb.AppendLine($"— 结论行：通过态=\"{passLine}\"　失败态=\"{failLine}\"　机器行=\"{asciiLine}\"");
        Check(r, "缺1 收尾结论行把三样一次说清（结果／用时／退出码），失败态不写成通过；另给一条纯 ASCII 机器行（重定向时中文行按系统 OEM 码页落盘，脚本按 UTF-8 读会花，抓这行才稳）【59 号就地改判，条目不删】：机器行末尾多带 build=<提交号前 8 位> 产物指纹，用于报告与产物对账",
            passLine.Contains("结果=通过") && passLine.Contains("退出码=0") && passLine.Contains("用时=")
            && failLine.Contains("结果=失败") && failLine.Contains("退出码=1") && passLine != failLine
            && asciiLine.Contains("[selftest/selftest] result=PASS") && asciiLine.Contains("exit=0")
            && asciiLine.All(c => c < 128)
            && asciiLine.Contains(" build=")
            && BuildStamp().Length >= 7);

        // 托盘图标要能被释放：先造一把不可见窗口让托盘图标在场→进托盘→Dispose→再 Dispose 一次（重复调用不抛）。
        Window? stub = null;
        // If the Window constructor throws, stub stays null, and the finally block's
        // null-conditional Close skips it.
        try
        {
            // The window is placed at -8000 with opacity 0 and no taskbar entry, so it can be
            // shown during the run without appearing on screen.
            stub = new Window
            {
                Style = null,
                Width = 140, Height = 90,
                Left = -8000, Top = -8000,
                Opacity = 0.0, ShowInTaskbar = false,
                Title = "v49c-tray"
            };
            // PumpToLoaded runs after Show and again after HideToTray, so each tray state below is
            // read only after the dispatcher has had a chance to process the preceding step.
            stub.Show();
            PumpToLoaded();
            TrayIcon.HideToTray(stub);
            PumpToLoaded();
            var createdOk = TrayIcon.IsCreated && TrayIcon.IsVisible;
            TrayIcon.Dispose();
            var goneOk = !TrayIcon.IsCreated && !TrayIcon.IsVisible;
            // The second Dispose must not throw and must leave both flags false; this proves
            // repeated disposal is harmless.
            TrayIcon.Dispose();
            var doubleOk = !TrayIcon.IsCreated && !TrayIcon.IsVisible;
            sb.AppendLine($"— 收尾释放托盘：进托盘后图标在场={createdOk} → Dispose 后不在场={goneOk} → 再 Dispose 一次不炸且仍不在场={doubleOk}");
            Check(r, "缺1 交退出码之前托盘图标确实被释放（与正常退出同一条 Dispose，重复调用不抛，不给需求方留死图标）",
                createdOk && goneOk && doubleOk);
        }
        finally
        {
            // Close errors are swallowed so that a failure here cannot replace an exception
            // already propagating out of the try block.
            try { stub?.Close(); } catch { }
        }

        // 分段耗时表（「跑多久」要有数据不要靠猜：头部按用时倒序；自检报告末尾另有全量顺序表）。
        var gateTimings = GateTimings();
        // The check below only looks for the header, total and unit markers in the timing table,
        // not for particular stage names.
        sb.AppendLine($"— 分段耗时表（命令行直跑时随结论行一起打到 stdout）：{gateTimings}");
        Check(r, "缺1 「跑多久」要有数据不要靠猜：门禁自带分段耗时表，头部按秒数倒序（自检报告里另有全量顺序表）",
            gateTimings.Contains("阶段耗时") && gateTimings.Contains("合计") && gateTimings.Contains("s"));

        // 看门狗口径自查（常量与说明对得上）。
        sb.AppendLine($"— 看门狗：上限={GateWatchdogSeconds}s（本机实测 --selftest ~{63}s、--themetest ~{61}s 的十倍余量）"
                      + $"超时退出码={GateExitTimeout}，且会带着「最后完成段」出结论");
        // Only the constant is checked; the seconds figures printed in the line above are fixed
        // text and are not measured here.
        Check(r, "缺1 门禁自己盯挂起：跑过硬上限就交一个不与通过/失败相混的退出码（不必人盯到 100 秒才发现没退出）",
            GateWatchdogSeconds == 900);

        return r;
    }

    private static List<string> ProbeDialogTestChildProcess(StringBuilder sb)
    {
        var r = new List<string>();

        // 独立跑一次裸写 dialogtest 的子进程：60 秒内自行退出，退出码 0，stdout 不再是空的。
        var exe = SingleInstance.CurrentExePath;
        var sw = Stopwatch.StartNew();
        // -99 remains if Process.Start throws or returns null, and -2 marks a timeout; neither can
        // pass the exit == 0 check.
        int exit = -99;
        string stdout = "", stderr = "";
        try
        {
            // Redirection requires UseShellExecute = false. Stdout is decoded as UTF-8 without a
            // BOM, while stderr keeps the default encoding. ArgumentList passes "dialogtest" as
            // one argument with no dash.
            using var p = Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false),
                ArgumentList = { "dialogtest" }
            });
            if (p != null)
            {
                // Both streams are drained asynchronously before waiting, so a child that fills a
                // pipe buffer cannot block while this process waits for it to exit.
                var outTask = p.StandardOutput.ReadToEndAsync();
                var errTask = p.StandardError.ReadToEndAsync();
                // On timeout the child is killed and stdout stays empty, so the check fails even
                // if the kill itself throws.
                if (p.WaitForExit(60_000)) { exit = p.ExitCode; stdout = outTask.Result; stderr = errTask.Result; }
                else { exit = -2; try { p.Kill(); } catch { } }
            }
        }
        catch (Exception ex) { stderr = ex.Message; }
        sw.Stop();
        // Milliseconds are converted to seconds as a double, for example 2350 ms gives 2.35, which
        // prints as "2.4".
        var elapsedSec = sw.ElapsedMilliseconds / 1000.0;
        // CRLF is replaced with ⏎ so that multi-line stdout stays on one report line; trailing
        // line-break marks are then trimmed.
        sb.AppendLine($"— 子进程裸写 dialogtest：退出码={exit}（期望 0）　用时={elapsedSec:0.0}s（门槛 60s）　stdout {stdout.Length} 字节=\"{stdout.Replace("\r\n", "⏎").TrimEnd('\r', '\n', '⏎')}\"　stderr={stderr.Length} 字节");
        // 机器行（纯 ASCII，抗 OEM 码页）里 result/elapsed/exit 三样都在，所以这句断言认机器行而不是行序。
        Check(r, "缺1 验收打法实测通过：不带横线的开关也当自检跑（不是弹主窗口挂着不退）、60 秒内自行退出、退出码 0，且 stdout 不再零字节——机器行里 result/elapsed/exit 三样都读得到（这条只认 ASCII，中文那行的字节按系统码页走）",
            exit == 0 && elapsedSec < 60
            && stdout.Contains("[selftest/dialogtest] result=PASS") && stdout.Contains("exit=0")
            && stdout.Contains("elapsed=") && stdout.Length > 0 && stderr.Length == 0);

        return r;
    }

    private static List<string> ProbeClosePromptBody(StringBuilder sb)
    {
        var r = new List<string>();

        // 拍板文案原样（钉死）：哪一次改动把这一句冲掉了，就挖出来。
        var zhDict = new ResourceDictionary { Source = new Uri("Localization/zh-CN.xaml", UriKind.Relative) };
        // Both dictionaries are loaded straight from their XAML files, so the comparison does not
        // depend on the language currently applied.
        var enDict = new ResourceDictionary { Source = new Uri("Localization/en-US.xaml", UriKind.Relative) };
        // The as string cast yields null if the key is missing or is not a string, which fails the
        // exact-match check and the null guard in the next check.
        var zhBody = zhDict["s.ClosePromptBody"] as string;
        var enBody = enDict["s.ClosePromptBody"] as string;
        sb.AppendLine($"— 新口径正文：中文=\"{zhBody}\"　英文=\"{enBody}\"");
        Check(r, "缺2 中英正文各逐字钉住 44 号令拍板文案（只改这两枚键的值，不增键不删键）",
            zhBody == ZhBody && enBody == EnBody);
        // 旧措辞清零：拿掉「任务栏」与 "taskbar" 这两个旧口径里的标志词，别让它悄悄回来。
        Check(r, "缺2 旧措辞清零：中英正文都不再出现「任务栏／taskbar」字样（新文案逐字相等已由上一条钉住）",
            zhBody != null && enBody != null
            && !zhBody.Contains("任务栏") && !enBody.ToLowerInvariant().Contains("taskbar"));

        // 正文也要真显示出来（窗体读的是同一条键，不是只改了字典）。
        App.ApplyLanguage(AppLanguage.ZhCN);
        // The language is applied before Res and the window are read, so both resolve the Chinese
        // value of the same key.
        var shownZh = Res("s.ClosePromptBody");
        var dialogTextZh = ClosePromptWindow.BodyText(false);
        // The window is only constructed, not shown; its line and button properties are read
        // directly.
        var winZh = new ClosePromptWindow(true);
        sb.AppendLine($"— 中文态实显：正文行=\"{winZh.BodyLine}\"　警示行=\"{winZh.WarnLine}\"　默认按钮=\"{winZh.KeepButton.Content}\"　次按钮=\"{winZh.ExitButton.Content}\"");
        Check(r, "缺2 提示窗真显示的是新正文（窗体与键同源，不是只改了字典），默认按钮仍是「最小化」、任务中追加行仍是「正在执行的任务将中断。」、退出按钮与勾选框文案未动",
            dialogTextZh == shownZh
            && winZh.BodyLine == shownZh
            && winZh.WarnLine == "正在执行的任务将中断。"
            && winZh.KeepButton.Content as string == "最小化"
            && winZh.KeepButton.IsDefault
            && winZh.ExitButton.Content as string == "退出程序"
            && winZh.RememberBox.Content as string == "不再提示，记住我的选择");

        // 行为口径没擅动：只修正文，不动设置项。
        Check(r, "缺2 CloseBehavior 三选文案一字未动（询问／最小化到托盘／直接退出）——本令只修正文，不动设置项",
            Res("s.CloseAsk") == "每次询问" && Res("s.CloseMinimize") == "最小化到托盘" && Res("s.CloseExit") == "直接退出");

        // 英文态同样实显（换文案就把中文词典压在底上会露馅）。
        App.ApplyLanguage(AppLanguage.EnUS);
        // After switching, the same key must resolve to the English text. A stale Chinese
        // dictionary left in place would make shownEn differ from EnBody.
        var shownEn = Res("s.ClosePromptBody");
        var winEn = new ClosePromptWindow(true);
        sb.AppendLine($"— 英文态实显：正文行=\"{winEn.BodyLine}\"　按钮=\"{winEn.KeepButton.Content}\"");
        Check(r, "缺2 切英文后正文与按钮同步换口径（英文正文逐字照拍板，按钮＝Minimize）",
            shownEn == EnBody && winEn.BodyLine == EnBody
            && winEn.KeepButton.Content as string == "Minimize");
        Check(r, "缺2 英文态下设置项也没跟着漏（第二项仍是 Minimize to tray 口径）",
            Res("s.CloseMinimize") == "Minimize to tray");
        // Chinese is restored, so probes that run later and compare Res values with Chinese
        // literals still see the Chinese dictionary.
        App.ApplyLanguage(AppLanguage.ZhCN);

        return r;
    }

    // -------------------- 范围反馈的夹具与读数（与主测试同口径）--------------------

    private static RowVm NewRangeRow(MainWindow main, string dir, string name)
    {
        // A 12-page sample PDF is written at the path before the row is added, so the row points
        // to a real file.
        var path = Path.Combine(dir, name);
        BuildSamplePdf(path, 12);
        return main.AddRowForTest(new PrintJob { FilePath = path, Kind = DocKind.Pdf });
    }

    /// <summary>
    /// No file is created; only the path and the Office kind are set on the job.
    /// </summary>
    private static RowVm NewOfficeRow(MainWindow main, string dir, string name)
        => main.AddRowForTest(new PrintJob { FilePath = Path.Combine(dir, name), Kind = DocKind.Office });

    /// <summary>
    /// Totals of 100 or more use the short format. Placeholders are filled by plain Replace rather
    /// than string.Format, so other braces survive; for example x=3, n=12 fills RangeCountFmt with
    /// 3 and 12.
    /// </summary>
    private static string CountText(int x, int n) => Res(n >= 100 ? "s.RangeCountShortFmt" : "s.RangeCountFmt")
        .Replace("{0}", x.ToString()).Replace("{1}", n.ToString());

    /// <summary>
    /// Each args[i] replaces "{i}" in turn. Extra arguments are ignored, and a placeholder without
    /// an argument stays in the text literally.
    /// </summary>
    private static string Tip(string key, params string[] args)
    {
        var s = Res(key);
        for (var i = 0; i < args.Length; i++) s = s.Replace("{" + i + "}", args[i]);
        return s;
    }

    /// <summary>
    /// The pages come from the same RangeVerdict the UI uses, joined with the localized separator
    /// and capped at 8 segments.
    /// </summary>
    private static string ListOf(string rangeText, int total)
        => RangeVerdict.PageList(RangeVerdict.Build(rangeText, total).Pages, Res("s.ListSep"), 8);

    /// <summary>页码列里显示 PagesText 的那枚 TextBlock；单元格取不到就回 null。</summary>
    private static TextBlock? PagesTextOf(DependencyObject root, DataGrid grid, RowVm row)
    {
        // The cell is found by its localized column header; the TextBlock is chosen by matching
        // the row's current PagesText.
        var cell = CellOf(root, row, grid, Res("s.ColPages"));
        if (cell == null) return null;
        return FindByType(cell, typeof(TextBlock)).Cast<TextBlock>()
            .FirstOrDefault(t => t.Text == row.PagesText);
    }

    /// <summary>
    /// The first column whose header equals the text wins. 0 is returned when no column matches,
    /// and it is also what ActualWidth reads before layout.
    /// </summary>
    private static double ColW(DataGrid grid, string header)
    {
        for (var i = 0; i < grid.Columns.Count; i++)
            if (Equals(grid.Columns[i].Header, header)) return grid.Columns[i].ActualWidth;
        return 0;
    }

    /// <summary>
    /// Only a plain Binding matches; the path must be equal as exact text.
    /// </summary>
    private static bool BindingIs(BindingBase? b, string path)
        => b is Binding bb && bb.Path != null && bb.Path.Path == path;

    private static bool BindingIsSelf(BindingBase? b, string path)
        => b is Binding bb && bb.RelativeSource != null
           && bb.RelativeSource.Mode == RelativeSourceMode.Self
           && BindingIs(b, path);

    /// <summary>
    /// A bool is returned as is; any other value counts as true only if its text is "True",
    /// ignoring case, so null gives false.
    /// </summary>
    private static bool IsTrue(object? v) => v is bool bb ? bb : string.Equals(v?.ToString(), "True", StringComparison.OrdinalIgnoreCase);

    private static double TextNeedWidth(TextBlock? tb, string text)
    {
        if (tb == null) return 0;
        // A detached copy carries only the font properties copied here; inherited text settings
        // are not carried over.
        var m = new TextBlock
        {
            Text = text, FontFamily = tb.FontFamily, FontSize = tb.FontSize,
            FontWeight = tb.FontWeight, FontStyle = tb.FontStyle, FontStretch = tb.FontStretch
        };
        // Infinite bounds prevent wrapping, so the desired width is the single-line width the text
        // needs.
        m.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        return m.DesiredSize.Width;
    }

    // =====================================================================
    // 范围解析、页码清单与打印计划
    // =====================================================================

    /// <summary>范围记法归一化：全角数字与全角短横线也认；页码清单连续段压缩与收尾省略。</summary>
    private static List<string> ProbeRangeParse(StringBuilder sb)
    {
        var r = new List<string>();
        var fullSmall = BatchPrinter.ParseRange("１", RangeTotal);          // 全角：第 1 页 → 0 基 [0]
        var fullRange = BatchPrinter.ParseRange("３－５", RangeTotal);      // 全角数字＋全角短横线 → 3,4,5 → 0 基 [2,3,4]
        var mixed = BatchPrinter.ParseRange("1，３-５", RangeTotal);        // 半角混全角 → 1,3,4,5 → 0 基 [0,2,3,4]
        var outOfRange = BatchPrinter.ParseRange("99", RangeTotal);         // 超范围 → 仍是空集（静默忽略）
        var halfBase = BatchPrinter.ParseRange("1,3-5", 8);                 // 既有半角解析 → [0,2,3,4]（零变化）
        var limited = BatchPrinter.ParseRange("1-999999999", RangeTotal);   // 护栏 → 截到上限
        // ParsedPages takes no page total, so the count shows the cap itself, 100000, before any
        // filtering by page count.
        var limitedCount = BatchPrinter.ParsedPages("1-999999999").Count;
        sb.AppendLine($"— 修1 全角归一化：\"１\"→0基[{string.Join(",", fullSmall)}]；\"３－５\"→[{string.Join(",", fullRange)}]；\"1，３-５\"→[{string.Join(",", mixed)}]；\"99\"/12 页→{outOfRange.Length} 个（空集）；\"1,3-5\"/8 页→[{string.Join(",", halfBase)}]（既有行为）");
        sb.AppendLine($"    UsesFullWidthInput：\"３－５\"={BatchPrinter.UsesFullWidthInput("３－５")} \"3-5\"={BatchPrinter.UsesFullWidthInput("3-5")} \"１\"={BatchPrinter.UsesFullWidthInput("１")}；区间护栏：\"1-999999999\" 解析出 {limitedCount} 个页码、按 12 页过滤后打 {limited.Length} 页");
        Check(r, "V4.9 修整·修1 全角\"１\"认成第 1 页（0 基 [0]）、全角\"３－５\"认成第 3,4,5 页（0 基 [2,3,4]）",
            fullSmall != null && fullSmall.SequenceEqual(new[] { 0 })
            && fullRange != null && fullRange.SequenceEqual(new[] { 2, 3, 4 }));
        Check(r, "V4.9 修整·修1 全半角混排\"1，３-５\"→ 1,3,4,5（0 基 [0,2,3,4]）：全角逗号本来就认，现在全角数字也认",
            mixed != null && mixed.SequenceEqual(new[] { 0, 2, 3, 4 }));
        Check(r, "V4.9 修整·修1 超范围仍静默忽略（\"99\" 对 12 页＝空集，与修整前一致）；既有半角解析零变化（\"1,3-5\"/8 页＝[0,2,3,4]）",
            outOfRange != null && outOfRange.Length == 0 && halfBase != null && halfBase.SequenceEqual(new[] { 0, 2, 3, 4 }));
        // 护栏：连打十亿级区间不卡死，截到上限后结果与不设限同（12 页照打 12 页）。
        Check(r, "V4.9 修整·修1 护栏：连打 \"1-999999999\" 不去构造十亿元素集（截到 " + 100000 + " 个），按 12 页过滤后仍打 12 页＝与不设限同结果",
            limitedCount == 100000 && limited.Length == RangeTotal);
        // 全角判据：只认真全角记法（全角数字／全角减号）；半角输入不触发。
        Check(r, "V4.9 修整·修1 全角判据只认真全角（半角输入不误报，气泡不会逢人就注\"已兼容全角\"）",
            BatchPrinter.UsesFullWidthInput("３－５") && BatchPrinter.UsesFullWidthInput("１")
            && !BatchPrinter.UsesFullWidthInput("3-5") && !BatchPrinter.UsesFullWidthInput("")
            && !BatchPrinter.UsesFullWidthInput(null));

        var two = RangeVerdict.PageList(new List<int> { 1, 2, 3, 5 }, "、", 8);
        var seg = RangeVerdict.PageList(Enumerable.Range(1, 20).ToList(), "、", 8);
        // The odd numbers 1 to 39 form 20 single-page segments; with a cap of 8, eight items plus
        // "…" remain, which is why the check below expects 9 parts after splitting.
        var cap = RangeVerdict.PageList(Enumerable.Range(1, 40).Where(i => i % 2 == 1).ToList(), "、", 8);
        sb.AppendLine($"    清单压缩：[1,2,3,5]→\"{two}\"；1..20→\"{seg}\"；1..39 奇数（20 段）取 8 段→\"{cap}\"");
        Check(r, "V4.9 修整·修3 页码清单连续段压缩（1,2,3,5→\"1-3、5\"）、整段不分点列（1..20→\"1-20\"）、超 8 段以省略号收尾",
            two == "1-3、5" && seg == "1-20" && cap.Split('、').Length == 9 && cap.EndsWith("…"));
        return r;
    }

    /// <summary>打印计划零变化：空集回退「打印全部」的行为原样保留；呈现层结论与引擎同源。</summary>
    private static List<string> ProbeRangePrintPlan(StringBuilder sb)
    {
        var r = new List<string>();
        // Default print options are used, so the page counts depend only on the range text and the
        // 12-page total.
        var opt = new PrintOptions();
        var planEmpty = PrintPlan.PageSequence(RangeTotal, "99", null, opt);            // 全部越界 → 回退打印全部（12 页）
        var planCut = PrintPlan.PageSequence(RangeTotal, "1-8,13", null, opt);          // 部分忽略 → 8 页
        var planSeg = PrintPlan.PageSequence(RangeTotal, "3-5", null, opt);             // 有效区间 → 3 页：2,3,4（0 基）
        var planNone = PrintPlan.PageSequence(RangeTotal, "", null, opt);               // 未填 → 全部 12 页
        var planFW = PrintPlan.PageSequence(RangeTotal, "３－５", null, opt);           // 全角 → 与 3-5 同
        sb.AppendLine($"— 修6 打印计划零变化：\"99\"/12 页→{planEmpty.Length} 页[{string.Join(",", planEmpty.Take(3))}…]；\"1-8,13\"→{planCut.Length} 页；\"3-5\"→{planSeg.Length} 页；未填→{planNone.Length} 页；全角\"３－５\"→{planFW.Length} 页[{string.Join(",", planFW)}]");
        // Comparing the whole sequences, not just their lengths, proves that "99" falls back to
        // exactly the same pages as an empty range.
        Check(r, "V4.9 修整·修6 空集回退打印全部的行为原样保留（PageSequence(\"99\",12)＝12 页、与未填范围同结果）——本版只加显示，不动引擎",
            planEmpty.Length == RangeTotal && planNone.Length == RangeTotal && planEmpty.SequenceEqual(planNone));
        Check(r, "V4.9 修整·修6 部分忽略/有效区间/未填三档页数不受本版改动影响（8 / 3 / 12），全角\"３－５\"按修1 打成 3 页",
            planCut.Length == 8 && planSeg.Length == 3 && planFW.Length == 3 && planFW.SequenceEqual(new[] { 2, 3, 4 }));
        // 呈现层读数与打印计划同源：判「会全打」的正是引擎走回退的那一批输入。
        Check(r, "V4.9 修整·修6 呈现层结论与引擎同源：判 Invalid 的输入正好就是引擎走回退的那些（\"99\" 是、\"1-8,13\" 不是、未填不是）",
            RangeVerdict.Build("99", RangeTotal).Mark == RangeMark.Invalid
            && RangeVerdict.Build("1-8,13", RangeTotal).Mark == RangeMark.Partial
            && RangeVerdict.Build("", RangeTotal).Mark == RangeMark.None);
        return r;
    }
}
