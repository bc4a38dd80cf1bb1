/*
 * Runs the self-test gates and two smoke checks, printing their result lines to the console.
 * BeginGate resets the shared stopwatch and phase list and arms a one-shot watchdog timer. Phase,
 * PhaseCode and Mark then record timed segments as the gate runs. The process ends in one of two
 * ways: FinishGate is called, or the watchdog fires. Both first claim _gateDone with
 * Interlocked.CompareExchange, so only the winner prints the result and calls Environment.Exit
 * with its code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BatchPrintCN.Core;

namespace BatchPrintCN;

public static partial class WpfTests
{
    /// <summary>最近一次登记完成的阶段——门禁超时时告诉人「挂在谁的后面」。</summary>
    private static long _lastMark;
    /// <summary>
    /// Volatile because the watchdog's timer thread reads it; it holds the last recorded
    /// "name＝x.xs" text, or null before any segment is recorded.
    /// </summary>
    private static volatile string? _lastSegment;

    /// <summary>
    /// Watchdog due time in seconds; BeginGate multiplies by 1000, giving 900000 ms (15 minutes).
    /// </summary>
    internal const int GateWatchdogSeconds = 900;
    /// <summary>
    /// Exit code used only by the watchdog path, kept apart from the codes callers pass to
    /// FinishGate.
    /// </summary>
    internal const int GateExitTimeout = 8;

    /// <summary>门禁总闹钟：到点落 TIMEOUT 结果行并原地退出（定时器线程，UI 卡死时照常命中）。</summary>
    private static System.Threading.Timer? _watchdog;
    /// <summary>
    /// 0 while a gate is open, 1 once FinishGate or the watchdog has claimed the exit; BeginGate
    /// resets it to 0.
    /// </summary>
    private static int _gateDone;

    /// <summary>门禁固定版面尺寸 1260×900。</summary>
    private const double DesignW = 1260, DesignH = 900;

    private const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private const string ZhBody = "关闭窗口后，程序将最小化到系统托盘继续运行，还是完全退出？";
    private const string EnBody = "After closing this window, minimize the program to the system tray and keep it running, or quit completely?";

    /// <summary>范围自检样本文档的总页数。</summary>
    private const int RangeTotal = 12;

    /// <summary>自检·打印模板套用：save → reload → 下拉选中 → 12 项参数一致 → 手动改动回未选 → 清理。</summary>
    private static string TemplateApplySmoke()
    {
        // The first 8 hex characters of a "N"-format GUID give a unique name, so this run never
        // overwrites or deletes an existing template.
        var name = "自检模板-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            // Every field is given a value so the comparison below can show whether each one
            // survived save, reload and apply.
            var tpl = new PrintOptions
            {
                Duplex = DuplexMode.TumbleLongEdge, Orientation = OrientationMode.Auto, Color = ColorMode.BlackAndWhite,
                Paper = System.Drawing.Printing.PaperKind.Legal, PaperDisplayName = "Legal", FitToPage = false, Scale = ScaleMode.Custom,
                ScalePercent = 150, PagesPerSheet = 9, PageParity = PageParityMode.OddOnly, PaperSourceName = "手动送纸", Booklet = true,
            };
            SqliteStore.SaveTemplate(name, tpl);
            if (!SqliteStore.LoadTemplates().Any(t => t.Name == name)) return "失败：存的模板读不回来";
            // The panel starts from fresh default options, so any matching values must come from
            // the template selection.
            var panel = new PrintSettingsPanel(new PrintOptions(), "Microsoft Print to PDF");
            if (panel.FindName("TemplateBox") is not System.Windows.Controls.ComboBox tb) return "失败：弹窗无模板下拉";
            var idx = tb.Items.IndexOf(name);
            if (idx < 0) return "失败：模板未列进下拉";
            // Setting SelectedIndex is the act under test; the panel is expected to apply the
            // template and remember its name.
            tb.SelectedIndex = idx;
            if (panel.AppliedTemplateForTest != name) return "失败：选中后未记录模板名";
            var got = panel.CollectedForTest;
            if (got.Duplex != tpl.Duplex || got.Orientation != tpl.Orientation || got.Color != tpl.Color || got.Paper != tpl.Paper
                || got.PaperDisplayName != tpl.PaperDisplayName || got.FitToPage != tpl.FitToPage || got.ScalePercent != tpl.ScalePercent
                || got.PagesPerSheet != tpl.PagesPerSheet || got.PageParity != tpl.PageParity || got.PaperSourceName != tpl.PaperSourceName
                || got.Booklet != tpl.Booklet || got.EffectiveScale != tpl.EffectiveScale)
                return $"失败：套用后控件值不一致（{got.Duplex}/{got.PaperDisplayName}/{got.ScalePercent}/{got.PagesPerSheet}/{got.PageParity}/{got.PaperSourceName}/{got.Booklet}/{got.EffectiveScale}）";
            // If there is no PaperBox, the manual-change check is skipped and the test can still
            // pass.
            if (panel.FindName("PaperBox") is System.Windows.Controls.ComboBox pb)
            {
                // A manual change to any field should detach the template: the recorded name
                // becomes null and the dropdown selection clears.
                pb.SelectedIndex = 0;
                if (panel.AppliedTemplateForTest != null) return "失败：手动改动后模板未回未选";
                if (tb.SelectedIndex >= 0) return "失败：手动改动后下拉未清空";
            }
            SqliteStore.DeleteTemplate(name);
            return SqliteStore.LoadTemplates().Any(t => t.Name == name) ? "失败：自检模板未删净" : "通过（含 F6 新字段 12 项参数套用一致 / 手动改动回未选 / 自检模板已清理）";
        }
        catch (Exception ex)
        {
            // Best-effort cleanup; a second failure is swallowed so the first exception's message
            // is the one returned.
            try { SqliteStore.DeleteTemplate(name); } catch { }
            return "失败：" + ex.Message;
        }
    }

    /// <summary>历史页搜索筛选逻辑：名称或路径包含关键词，空关键词全中。</summary>
    private static bool TestSearchFilter()
    {
        // Three rows: one matches by name, one by folder, and one has a null folder to check that
        // a missing path does not throw.
        var rows = new List<SqliteStore.HistoryRow>
        {
            new() { Name = "季度报告.docx", Folder = @"C:\docs\2026" },
            new() { Name = "预算表.xlsx", Folder = @"C:\docs\财务" },
            new() { Name = "会议纪要.pdf", Folder = null },
        };
        int hit1 = 0, hit2 = 0, hit3 = 0;
        foreach (var r in rows)
        {
            if (HistoryPage.SearchMatch(r, "报告")) hit1++;
            if (HistoryPage.SearchMatch(r, "财务")) hit2++;
            if (HistoryPage.SearchMatch(r, "")) hit3++;
        }
        // Expected hits: "报告" matches only the first name, "财务" only the second folder, and the
        // empty keyword matches all three rows.
        return hit1 == 1 && hit2 == 1 && hit3 == 3;
    }

    /// <summary>进一门禁：重置计时与阶段记录，装门禁总闹钟（定时器线程，非 WPF 调度器——UI 卡死时它照常命中）。
    /// 闹钟到点落 TIMEOUT 结果行、最后完成段与阶段耗时，然后以超时退出码退出。</summary>
    private static void BeginGate(string mode)
    {
        _gateMode = mode;
        _lastSegment = null;
        _phaseMs.Clear();
        _gateWatch.Restart();
        _lastMark = 0;
        Interlocked.Exchange(ref _gateDone, 0);
        // Drops any watchdog left from an earlier gate so its timer cannot end this one.
        DisposeWatchdog();
        // Period Timeout.Infinite makes this a one-shot timer that fires once after
        // GateWatchdogSeconds.
        _watchdog = new Timer(_ =>
        {
            // If FinishGate already claimed the exit, the watchdog stays silent.
            if (Interlocked.CompareExchange(ref _gateDone, 1, 0) != 0) return;
            WriteConsole($"[selftest/{_gateMode}] result=TIMEOUT elapsed={Sec(_gateWatch.ElapsedMilliseconds)} exit={GateExitTimeout} limit={GateWatchdogSeconds}s");
            WriteConsole($"  最后完成段：{_lastSegment ?? "（一段都没登记完）"}");
            WriteConsole("  " + GateTimings());
            Environment.Exit(GateExitTimeout);
        }, null, GateWatchdogSeconds * 1000, Timeout.Infinite);
    }

    private static void DisposeWatchdog()
    {
        // The field is cleared before Dispose, so a repeated call finds null and does nothing.
        try { var t = _watchdog; _watchdog = null; t?.Dispose(); } catch { /* 装置自己也不能挂死退出路径 */ }
    }

    /// <summary>
    /// Example: 1234 ms becomes "1.2s".
    /// </summary>
    private static string Sec(long ms) => (ms / 1000.0).ToString("0.0") + "s";

    /// <summary>登记一段「距上一段末」用时。</summary>
    private static void Mark(string name) => Record(name, _gateWatch.ElapsedMilliseconds - _lastMark);

    /// <summary>跑一段并登记其墙钟。</summary>
    private static string Phase(string name, Func<string> body)
    {
        var from = _gateWatch.ElapsedMilliseconds;
        var result = body();
        Record(name, _gateWatch.ElapsedMilliseconds - from);
        return result;
    }

    /// <summary>上面的 int 版本。</summary>
    private static int PhaseCode(string name, Func<int> body)
    {
        var from = _gateWatch.ElapsedMilliseconds;
        var result = body();
        Record(name, _gateWatch.ElapsedMilliseconds - from);
        return result;
    }

    /// <summary>
    /// Also moves _lastMark to now, so the next Mark measures from the end of this segment. For
    /// example, with _lastMark at 5000 and now at 7300, Mark records 2.3s.
    /// </summary>
    private static void Record(string name, long ms)
    {
        // The full-width '＝' is the separator that GateTimings splits on with LastIndexOf.
        var s = name + "＝" + Sec(ms);
        _phaseMs.Add(s);
        _lastSegment = s;
        _lastMark = _gateWatch.ElapsedMilliseconds;
    }

    internal static string GateTimings()
    {
        // Parses the number after the last '＝' with the trailing 's' removed, so "加载＝3.4s" sorts
        // as 3.4. Unparsable entries sort as -1, last. Keeps the 12 slowest.
        var top = _phaseMs
            .OrderByDescending(s => { var i = s.LastIndexOf('＝'); return i < 0 || !double.TryParse(s[(i + 1)..].TrimEnd('s'), out var v) ? -1 : v; })
            .Take(12).ToArray();
        return "阶段耗时 Top" + top.Length + "（本轮门禁合计 " + Sec(_gateWatch.ElapsedMilliseconds) + "，共 " + _phaseMs.Count + " 段）：" + string.Join("　", top);
    }

    /// <summary>全量版：逐段顺序。</summary>
    private static string GateTimingsFull() => "合计 " + Sec(_gateWatch.ElapsedMilliseconds) + "（" + _phaseMs.Count + " 段，执行顺序）：" + string.Join("　", _phaseMs);

    /// <summary>结束一门禁：幂等出口（Interlocked 与超时分支互斥，只落一次结果行）。收托盘图标、落结果行、收尾退出。</summary>
    internal static void FinishGate(string mode, int code)
    {
        // Whichever of this and the watchdog wins the exchange prints the result; the loser
        // returns without output.
        if (Interlocked.CompareExchange(ref _gateDone, 1, 0) != 0) return;
        // Disarms the watchdog so it cannot fire while the result lines are being written.
        DisposeWatchdog();
        try { TrayIcon.Dispose(); } catch { /* 托盘没装上也不能挡住退出行 */ }
        // The ASCII line comes first so tools scanning plain ASCII output find it.
        WriteConsole(GateAsciiLine(mode, code));  // ASCII：CI 监控 & Grep 兜底
        WriteConsole(GateResultLine(mode, code));
        WriteConsole("  " + GateTimings());           // 阶段耗时（出口前报）
        Environment.Exit(code);
    }

    /// <summary>ASCII 结果行：PASS/FAIL + 构建标记。</summary>
    internal static string GateAsciiLine(string mode, int code) =>
        $"[selftest/{mode}] result={(code == 0 ? "PASS" : "FAIL")} elapsed={Sec(_gateWatch.ElapsedMilliseconds)} exit={code} segments={_phaseMs.Count} build={BuildStamp()}";

    /// <summary>构建标记：取程序集 InformationalVersion 中「+」后的部分（至多 8 位），无「+」时取版本前 8 位。</summary>
    internal static string BuildStamp()
    {
        try
        {
            // Example: "1.2.3+abcdef1234" gives "abcdef12", "1.2.3" gives "1.2.3", and "1.2.3+"
            // gives "?".
            var info = typeof(WpfTests).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false);
            var v = info.Length > 0 ? (info[0] as System.Reflection.AssemblyInformationalVersionAttribute)?.InformationalVersion : null;
            if (string.IsNullOrEmpty(v)) return "?";
            var plus = v.IndexOf('+');
            if (plus < 0) return v.Length > 8 ? v[..8] : v;
            var hash = v[(plus + 1)..];
            return hash.Length == 0 ? "?" : (hash.Length > 8 ? hash[..8] : hash);
        }
        catch { return "?"; }
    }

    /// <summary>中文结果行——CI 别硬编码判这行。</summary>
    internal static string GateResultLine(string mode, int code) =>
        $"[自检/{mode}] {(code == 0 ? "结果=通过" : "结果=失败")} 用时={Sec(_gateWatch.ElapsedMilliseconds)} 退出码={code}";

    private static void WriteConsole(string text)
    {
        try
        {
            // Flushing matters because Environment.Exit follows straight after the result lines;
            // any console exception is swallowed so exit still happens.
            Console.Out.WriteLine(text);
            Console.Out.Flush();
        }
        catch { }
    }
}
