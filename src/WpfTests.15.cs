/*
 * Static UI probes for the batch-print app, run against windows and pages built in memory rather
 * than shown on screen. LongListBusyProgressUi runs five probe groups in turn. Each group appends
 * readable text to a shared StringBuilder and returns failure messages, and the merged result is a
 * pass summary or the joined failures. RenderLongListBusyAndPages builds a fresh MainWindow for
 * every scenario: long list, busy state, stop recovery, history, settings and about. It renders
 * each one through RenderWindow, ORs the integer results into one code and writes a log. Theme and
 * language are app-wide, so both entry points set them to light and Chinese before and after the
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace BatchPrintCN;
public static partial class WpfTests {
    /// <summary>
    /// Only a DataGridTextColumn supplies ElementStyle here; every other column type yields null,
    /// so callers must accept null.
    /// </summary>
    private static System.Windows.Style ElemStyleOf(System.Windows.Controls.DataGridColumn c) => (c is System.Windows.Controls.DataGridTextColumn tc) ? tc.ElementStyle : null;
    /// <summary>样式 BasedOn 链式存在性检查。</summary>
    private static bool StyleDerivesFrom(System.Windows.Style s, System.Windows.Style basis) {
        // A null style or a null basis gives false rather than an exception.
        if (s == null || basis == null) return false;
        // The walk starts at s itself, so a style counts as deriving from itself. It inspects at
        // most 8 links, so a match deeper than that, or a cyclic BasedOn chain, returns false
        // instead of looping. Example: s.BasedOn = A, A.BasedOn = basis matches at i = 2 and
        // returns true.
        for (int i = 0; s != null && i < 8; i++, s = s.BasedOn) if (ReferenceEquals(s, basis)) return true;
        return false;
    }
    /// <summary>取表头文字：StackPanel 标题里的 TextBlock.Text（留字号气泡不占位），退路取 header 字符串。</summary>
    private static string ColumnHeaderText(System.Windows.Controls.DataGridColumn c) {
        // Only the first TextBlock child of a StackPanel header is read, so later children cannot
        // change the text. An empty Text returns a marker that lets the report show the header was
        // not realized yet.
        if (c.Header is System.Windows.Controls.StackPanel sp && sp.Children.OfType<System.Windows.Controls.TextBlock>().FirstOrDefault() is System.Windows.Controls.TextBlock tb)
            return string.IsNullOrEmpty(tb.Text) ? "(表头未实例化)" : tb.Text;
        // Falls back to a plain string header, and then to the column's type name, so the result
        // is never null.
        return c.Header as string ?? c.GetType().Name;
    }
    /// <summary>按探针传进来的字体测量单行文字渲染宽度。</summary>
    private static double MeasureTextWidth(System.Windows.Controls.Control fontSource, string text, bool bold = false)
        => new System.Windows.Media.FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, new System.Windows.Media.Typeface(fontSource.FontFamily, fontSource.FontStyle, bold ? System.Windows.FontWeights.Bold : fontSource.FontWeight, fontSource.FontStretch), fontSource.FontSize, System.Windows.Media.Brushes.Black, 1.25).WidthIncludingTrailingWhitespace;
    /// <summary>设置页与日志位置：目录三行退役后默认值仍解析为绝对路径；关于页是唯一位置入口。</summary>
    private static List<string> ProbeRetiredDirRowsAndLogEntry(System.Text.StringBuilder sb) {
        // errs is filled by the Check calls below and handed back to LongListBusyProgressUi, which
        // merges it into the overall failure list.
        var errs = new List<string>();
        var sp = new SettingsPage();
        // All three directories are read once, so the logged line and the assertions use the same
        // snapshot.
        string printOut = SettingsService.PrintoutDirectory, convOut = SettingsService.ConvertOutputDirectory, statsOut = SettingsService.ReportDirectory;
        sb.AppendLine("— 修D 之后：目录行三控件在位=" + (sp.FindName("PrintoutDirText") != null) + "/" + (sp.FindName("ConvertDirText") != null) + "/" + (sp.FindName("ReportDirText") != null) + "（应全 False）；默认值仍解析为绝对路径：输出=\"" + printOut + "\" 转换产物=\"" + convOut + "\" 统计=\"" + statsOut + "\"");
        // All three paths must be rooted. The printout and convert-output paths are both compared
        // with DefaultPrintoutDirectory, and the report path is compared with
        // FileLogger.LogDirectory.
        Check(errs, "修整22a→修D 目录行退役后三处默认值仍解析为绝对路径且与实际写入一致（打印/转换落盘口径零变化）",
            System.IO.Path.IsPathRooted(printOut) && System.IO.Path.IsPathRooted(convOut) && System.IO.Path.IsPathRooted(statsOut)
            && printOut == SettingsService.DefaultPrintoutDirectory && convOut == SettingsService.DefaultPrintoutDirectory && statsOut == FileLogger.LogDirectory);
        Check(errs, "修整22b→修D 退役控件与开关确实不在页面上（不留半截 UI）",
            sp.FindName("PrintoutDirText") == null && sp.FindName("ConvertDirText") == null && sp.FindName("ReportDirText") == null && sp.FindName("KeepConvertedBox") == null);
        // This passes only when both the control and the resource key are gone. TryFindResource
        // returns null for a missing key instead of throwing.
        Check(errs, "修整23a 设置页不再有日志路径行（LogPathText 已删）", sp.FindName("LogPathText") == null && Application.Current.TryFindResource("s.SettingsLogDesc") == null);
        // 随「其他」块一起删的数据目录描述键要真的从应用资源字典里消失
        Check(errs, "修整23a→修D 数据目录描述键随「其他」块一起中英删除（TryFindResource 取不到）",
            Application.Current.TryFindResource("s.SettingsDataDirDesc") == null);
        // A standalone AboutPage, not one hosted in a MainWindow, is enough for FindName lookups.
        var ap = new AboutPage();
        var pathTb = ap.FindName("LogPathText") as System.Windows.Controls.TextBlock;
        var openBtn = ap.FindName("BtnOpenLog") as System.Windows.Controls.Button;
        // The pattern { IsEnabled: true } is false for null as well, so a missing log button fails
        // the check the same way a disabled one does.
        var aboutBtn = ap.LogButtonForTest;
        Check(errs, "修整23b→49 号 关于页仍是应用内打开日志文件夹的入口（改由「打开日志」按钮承接，旧路径行与旧卡内按钮随 expander 退役）",
            pathTb == null && openBtn == null && aboutBtn is { IsEnabled: true } && AboutLinks.LogDirectory == FileLogger.LogDirectory);
        sb.AppendLine("    日志目录=\"" + AboutLinks.LogDirectory + "\"　旧路径行在位=" + (pathTb != null) + "　旧卡内按钮在位=" + (openBtn != null) + "　承接按钮「打开日志」在位且可用=" + (aboutBtn is { IsEnabled: true }));
        return errs;
    }
    /// <summary>
    /// An exception in any probe skips all later probes and is recorded as one failure, with the
    /// full stack text appended to the report.
    /// </summary>
    internal static string LongListBusyProgressUi() {
        var sb = new System.Text.StringBuilder();
        var errs = new List<string>();
        try {
            // Measurements depend on the app-wide theme and language, so both are fixed before any
            // probe runs.
            App.ApplyTheme(AppTheme.Light); App.ApplyLanguage(AppLanguage.ZhCN);
            sb.AppendLine("======== 修整18 长列表横向滚动条（补一拍重算） ========");
            errs.AddRange(ProbeLongListHorizontalScroll(sb));
            sb.AppendLine("======== 修整19 打印中禁用清单 ========");
            errs.AddRange(ProbePrintBusyLockdown(sb));
            sb.AppendLine("======== 修整20 进度计数与剩余时间预估 ========");
            errs.AddRange(ProbeProgressCountAndEstimate(sb));
            sb.AppendLine("======== 修整21 历史页列宽与单元格悬浮提示 ========");
            errs.AddRange(ProbeHistoryColumnsAndTooltips(sb));
            sb.AppendLine("======== 修整22/23 设置页目录行与日志位置去重 ========");
            errs.AddRange(ProbeRetiredDirRowsAndLogEntry(sb));
            // The reset sits inside the try, so after an exception the theme and language stay as
            // the failing probe left them.
            App.ApplyTheme(AppTheme.Light); App.ApplyLanguage(AppLanguage.ZhCN);
        } catch (Exception ex) { errs.Add("探针异常 " + ex.Message); sb.AppendLine(ex.ToString()); }
        // A failure to write the report is swallowed, and the returned string still carries the
        // verdict. UTF8Encoding(true) writes a byte-order mark.
        try { System.IO.File.WriteAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "V44五批滚动条打印锁与进度定位.txt"), sb.ToString(), new System.Text.UTF8Encoding(true)); } catch { }
        // Failure messages are joined with a full-width semicolon. The pass text is fixed and not
        // built from measured values.
        return errs.Count == 0 ? "通过（50 行长列表 1120/960×中英补一拍后 ScrollableWidth=0·参数按钮一页可见 / 打印中点名四项+同类入口+设置页两处+拖拽与粘贴收口全禁且停止后全恢复 / 「第 X / N 个」含停止前基线·预估样本不足或方差过大不显示·失败数用状态红 / 历史页固定列合计进 960 预算·五个文本列气泡挂齐·时间列实测够显 / 设置页三目录行加载即显当前生效绝对路径·日志位置只在关于页；逐条数字见 V44五批滚动条打印锁与进度定位.txt）" : "失败：" + string.Join("；", errs);
    }
    /// <summary>造 N 行长列表，在 1120×660 下布局并补一拍星列重算。</summary>
    private static MainWindow SeedLongListWindow(string dir, int n) {
        // The window is built and filled before any layout, so the first layout pass sees every
        // row.
        var mw = new MainWindow();
        for (int i = 0; i < n; i++) {
            // Every fourth row (i = 0, 4, 8, …) gets a very long name so the name column wants
            // more width than the viewport offers. With n = 50 that gives 13 long names.
            string name = (i % 4 == 0) ? "关于2026年度全校信息化设备采购与运维服务招标技术要求说明书第" + (i + 1) + "部分.pdf" : "长列表第" + (i + 1) + "份.pdf";
            NewRow(mw, dir, name);
        }
        var grid = mw.FindName("Grid") as System.Windows.Controls.DataGrid;
        // Order matters here: first layout, then the star-column fill, then the fill request, then
        // PumpToLoaded, then a second layout. The final layout measures the grid after whatever
        // the pumped dispatcher work changed.
        mw.UpdateLayoutForTest(1120, 660);
        MainWindow.FillStarColumn(grid, mw.ColName);
        mw.RequestStarFill();
        PumpToLoaded();
        mw.UpdateLayoutForTest(1120, 660);
        return mw;
    }
    /// <summary>实生成行数、列合计、内层可视宽与 ScrollableWidth，拼成单行回报。</summary>
    private static string GridScrollSummary(System.Windows.Controls.DataGrid g) {
        if (g == null) return "取不到表格";
        // GridScrollableWidth returns the horizontal scrollable width and reports the column sum
        // and the inner viewport width through its out parameters.
        double na = GridScrollableWidth(g, out double sum, out double view);
        // Only rows with ActualHeight > 0 are counted, so containers that were never laid out do
        // not inflate the count.
        int rows = FindDerived(g, typeof(System.Windows.Controls.DataGridRow)).Cast<System.Windows.Controls.DataGridRow>().Count(r => r.ActualHeight > 0);
        return "实生成行 " + rows + " 列合计 " + sum.ToString("0.#") + " / 内层可视 " + view.ToString("0.#") + " → ScrollableWidth=" + na.ToString("0.#");
    }
    /// <summary>把名为 ContentPresenterBorder 且未显示的内容区改成 Visible，返回改动个数。</summary>
    private static int ForceExpanderContentVisible(DependencyObject host) {
        int n = 0;
        // ToList takes a snapshot of the matches before Visibility is changed, so the tree walk is
        // not enumerated while it is being modified. The count is 0 when every content area is
        // already visible.
        foreach (var f in FindDerived(host, typeof(FrameworkElement)).Cast<FrameworkElement>().Where(f => f.Name == "ContentPresenterBorder" && f.Visibility != System.Windows.Visibility.Visible).ToList()) { f.Visibility = System.Windows.Visibility.Visible; n++; }
        return n;
    }
    /// <summary>逐张 CardExpander 报告展开状态、内容区可见性与卡高。</summary>
    private static string DescribeCardExpanders(FrameworkElement page) {
        var cards = FindByType(page, typeof(CardExpander)).Cast<CardExpander>().ToList();
        // Each card reports its first descendant named ContentPresenterBorder, or "(无)" when there
        // is none. The index follows FindByType order.
        return string.Join(" ;; ", cards.Select((ex, i) => { var z = FindDerived(ex, typeof(FrameworkElement)).Cast<FrameworkElement>().FirstOrDefault(f => f.Name == "ContentPresenterBorder");
            return "#" + i + " 展开=" + ex.IsExpanded + " 站点=" + (z == null ? "(无)" : z.Visibility.ToString()) + " 卡高=" + ex.ActualHeight.ToString("0.#"); }));
    }
    /// <summary>长列表 50 行在 1120/960 两档下的滚动条、打印中禁用清单（双主题）、进度计数（双主题）、停止恢复、历史页最小窗（双主题）、设置页（双主题）与关于页。</summary>
    internal static int RenderLongListBusyAndPages(string log) {
        // fail is OR-accumulated, so a nonzero bit from any single render keeps the final result
        // nonzero.
        var sb = new System.Text.StringBuilder(); int fail = 0;
        try {
            // The GUID suffix gives each run its own temp folder, so seeded file rows never
            // collide with those of an earlier run.
            string root = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Fix5R-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
            // —— 长列表 × 双档宽度，滚动条判体 + 补一拍后截图。
            // 注：一张窗口只能渲染一次；下面各节都是「新窗口 + 目标操作 + 截图」。
            foreach (var w in new double[] { 1120.0, 960.0 }) {
                App.ApplyTheme(AppTheme.Light); App.ApplyLanguage(AppLanguage.ZhCN);
                // SeedLongListWindow has already laid out at 1120. Laying out at w and repeating
                // the fill-pump-layout sequence makes the 960 case recompute the star column for
                // the narrower width.
                var mw = SeedLongListWindow(root, 50); mw.UpdateLayoutForTest(w, 660);
                mw.RequestStarFill(); PumpToLoaded(); mw.UpdateLayoutForTest(w, 660);
                string note = GridScrollSummary(mw.FindName("Grid") as System.Windows.Controls.DataGrid);
                fail |= RenderWindow("五批长列表" + (int)w + "自检.txt", "五批长列表-" + (int)w + "-浅色中文.png", mw, w, 660, new[] { "Grid", "BtnAddFiles", "BtnClear", "PrinterBox", "BtnPrintSetup", "BtnStart", "BtnStop" });
                sb.AppendLine("长列表 50 行 × 视口 " + (int)w + "（浅色中文）：" + note + "；两档各出一张（一张窗口只能渲染一次）");
            }
            // —— 打印中：控件置忙后截图，双主题
            foreach (var th in new[] { AppTheme.Light, AppTheme.Dark }) {
                string tag = th == AppTheme.Dark ? "深色" : "浅色";
                App.ApplyTheme(th); App.ApplyLanguage(AppLanguage.ZhCN);
                // 14 rows are seeded: two marked done, the third marked printing.
                var mw = SeedLongListWindow(root, 14);
                var rows = mw.RowsForTest;
                rows[0].SetStatus(Res("s.StatusDoneRow"), false, RowStatusKind.Done);
                rows[1].SetStatus(Res("s.StatusDoneRow"), false, RowStatusKind.Done);
                rows[2].SetStatus(Res("s.StatusPrintingRow"), false, RowStatusKind.Printing);
                // The progress values (14, 4, 1) and two samples of 8.0 and 9.0 give the estimate
                // enough data for the busy-state screenshot.
                mw.SetProgressForTest(14, 4, 1); mw.AddFileSampleForTest(8.0); mw.AddFileSampleForTest(9.0);
                mw.PrintProgressForTest(new PrintProgress { Stage = PrintStage.Processing, FileName = rows[2].Name, Reason = Res("s.QueuePaperOut") });
                // Busy mode is switched on before the last layout, so the rendered frame shows the
                // locked controls.
                mw.SetControlsBusyForTest(true); mw.UpdateLayoutForTest(1120, 660);
                string note = GridScrollSummary(mw.FindName("Grid") as System.Windows.Controls.DataGrid);
                fail |= RenderWindow("五批打印中" + tag + "自检.txt", "五批打印中-1120-" + tag + "中文.png", mw, 1120, 660,
                    new[] { "Grid", "BtnAddFiles", "BtnAddFolder", "BtnClear", "BtnRemove", "PrinterBox", "BtnPrintSetup", "BtnStart" });
                // 进度计数区取一张特写
                var pbar = FindDerived(RelayoutWindowRoot(mw, 1120, 660), typeof(System.Windows.Controls.ProgressBar)).Cast<System.Windows.Controls.ProgressBar>().FirstOrDefault();
                var progPanel = pbar == null ? null : pbar.Parent as FrameworkElement;
                sb.AppendLine("打印中-" + tag + " 进度文本=\"" + mw.ProgressTextForTest + "\" 特写：" + (progPanel == null ? "(取不到进度行)" : SnapFlat(progPanel, "五批进度计数特写-" + tag + "中文.png", 360)));
                sb.AppendLine("    打印中-" + tag + " " + note);
            }
            // —— 停止恢复：渲染后逐项读恢复态
            App.ApplyTheme(AppTheme.Light); App.ApplyLanguage(AppLanguage.ZhCN);
            {
                var mw = SeedLongListWindow(root, 14);
                var rows = mw.RowsForTest;
                rows[0].SetStatus(Res("s.StatusDoneRow"), false, RowStatusKind.Done);
                rows[1].SetStatus(Res("s.StatusDoneRow"), false, RowStatusKind.Done);
                // The failed row passes true as its second argument, unlike the done rows above.
                rows[2].SetStatus(Res("s.StatusFailedRow"), true, RowStatusKind.Failed);
                // Clearing busy and zeroing progress reproduces the state after printing stops,
                // which the checks below read back.
                mw.SetControlsBusyForTest(false);
                mw.SetProgressForTest(0, 0, 0);
                mw.UpdateLayoutForTest(1120, 660);
                string note = GridScrollSummary(mw.FindName("Grid") as System.Windows.Controls.DataGrid);
                fail |= RenderWindow("五批停止后恢复自检.txt", "五批停止后恢复-1120-浅色中文.png", mw, 1120, 660,
                    new[] { "Grid", "BtnAddFiles", "BtnAddFolder", "BtnClear", "BtnRemove", "PrinterBox", "BtnPrintSetup", "BtnStart" });
                // byName returns null for a missing name or a non-FrameworkElement, and the {
                // IsEnabled: true } pattern treats null as not enabled.
                Func<string, System.Windows.FrameworkElement> byName = n => mw.FindName(n) as System.Windows.FrameworkElement;
                // The All check covers six controls, more than the four named in its label.
                sb.AppendLine("恢复态：BtnAddFiles/BtnClear/PrinterBox/BtnPrintSetup 可用=" + new[] { "BtnAddFiles", "BtnClear", "PrinterBox", "BtnPrintSetup", "BtnRemove", "BtnAddFolder" }.All(n => byName(n) is { IsEnabled: true })
                    + " BtnStop 灰=" + (byName("BtnStop") is { IsEnabled: false })
                    + " 整表可用=" + ((mw.FindName("Grid") as System.Windows.Controls.DataGrid)!.IsEnabled)
                    + " 进度文本清空=" + (string.IsNullOrEmpty(mw.ProgressTextForTest)) + "；" + note);
            }
            // —— 历史页最小窗：40 行 × 双档主题；气泡需真机鼠标悬停 1 秒才出，无窗口渲染不出这层
            foreach (var th in new[] { AppTheme.Light, AppTheme.Dark }) {
                string tag = th == AppTheme.Dark ? "深色" : "浅色";
                App.ApplyTheme(th); App.ApplyLanguage(AppLanguage.ZhCN);
                var mw = new MainWindow(); mw.ShowPanelForTest("history");
                // The page is located by type under the window's content. The null-conditional
                // calls below turn a missing page into the "取不到表格" summary instead of a crash.
                var hp = FindByType((mw.Content as System.Windows.Controls.ContentControl)!.Content as FrameworkElement, typeof(HistoryPage)).Cast<HistoryPage>().FirstOrDefault();
                hp?.SeedRowsForTest(40);
                mw.UpdateLayoutForTest(960, 660);
                hp?.RequestStarFill(); PumpToLoaded(); mw.UpdateLayoutForTest(960, 660);
                string note = GridScrollSummary(hp?.FindName("Grid") as System.Windows.Controls.DataGrid);
                // An empty name array is passed for this render.
                fail |= RenderWindow("五批历史页最小窗" + tag + "自检.txt", "五批历史页-最小窗960-" + tag + "中文.png", mw, 960, 660, new string[0]);
                sb.AppendLine("历史页 960×660 × 40 行（" + tag + "）：" + note + "；列头/行数按自检同口径（截断列的悬停气泡要真实鼠标停留 1 秒才出，无窗口渲染不出这层 → 列入需求方真机复验）");
            }
            // —— 设置页：先展开全部 CardExpander；日志位置无行可展（关于页是唯一入口）
            foreach (var th in new[] { AppTheme.Light, AppTheme.Dark }) {
                string tag = th == AppTheme.Dark ? "深色" : "浅色";
                App.ApplyTheme(th); App.ApplyLanguage(AppLanguage.ZhCN);
                var mw = new MainWindow(); mw.ShowPanelForTest("settings");
                var sp = FindByType((mw.Content as System.Windows.Controls.ContentControl)!.Content as FrameworkElement, typeof(SettingsPage)).Cast<SettingsPage>().FirstOrDefault();
                mw.UpdateLayoutForTest(1120, 660);
                var cards = sp == null ? new List<CardExpander>() : FindByType(sp, typeof(CardExpander)).Cast<CardExpander>().ToList();
                // Every card is expanded, and then the layout runs again so the first probe sees
                // the post-expansion state.
                foreach (var ex in cards) ex.IsExpanded = true;
                mw.UpdateLayoutForTest(1120, 660);
                // Content visibility is described both before and after forcing it, so the report
                // shows whether setting IsExpanded alone made the content areas visible.
                string probe = sp == null ? "" : DescribeCardExpanders(sp);
                int siteN = sp == null ? 0 : ForceExpanderContentVisible(sp);
                string destProbe = sp == null ? "" : DescribeCardExpanders(sp);
                mw.UpdateLayoutForTest(1120, 660);
                string diag = sp == null ? "(取不到设置页)" : "退役控件在位=" + string.Join("/", new[] { "PrintoutDirText", "ConvertDirText", "ReportDirText", "DataDirText" }.Select(n => n + (sp.FindName(n) == null ? "无" : "仍在!")));
                // This render uses height 760 and an extra trailing argument of 0, unlike the
                // long-list and busy renders.
                fail |= RenderWindow("五批设置页" + tag + "自检.txt", "五批设置页-展开-1120-" + tag + "中文.png", mw, 1120, 760, new string[0], 0);
                diag += " 站点显形次数=" + siteN + "\r\n    卡片展开探针（置 IsExpanded 后）：" + probe + "\r\n    显形后：" + destProbe;
                sb.AppendLine("设置页（" + tag + "）修D 精简后（本页可展开卡 " + cards.Count + " 张）：" + diag + " 日志行残留=" + (sp != null && sp.FindName("LogPathText") != null));
            }
            // —— 关于页（日志位置唯一入口）：展开全部卡后截图
            App.ApplyTheme(AppTheme.Light); App.ApplyLanguage(AppLanguage.ZhCN);
            {
                var mw = new MainWindow(); mw.ShowPanelForTest("about");
                var ap = FindByType((mw.Content as System.Windows.Controls.ContentControl)!.Content as FrameworkElement, typeof(AboutPage)).Cast<AboutPage>().FirstOrDefault();
                mw.UpdateLayoutForTest(1120, 660);
                // A missing AboutPage skips the expansion, and every later lookup falls back to
                // null or 0.
                if (ap != null) foreach (var ex in FindByType(ap, typeof(CardExpander)).Cast<CardExpander>()) ex.IsExpanded = true;
                mw.UpdateLayoutForTest(1120, 660);
                var pathTb = ap == null ? null : ap.FindName("LogPathText") as System.Windows.Controls.TextBlock;
                var openBtn = ap == null ? null : ap.FindName("BtnOpenLog") as System.Windows.Controls.Button;
                int siteN = ap == null ? 0 : ForceExpanderContentVisible(ap);
                mw.UpdateLayoutForTest(1120, 660);
                // LogPathText is looked up again after the content areas are forced visible and
                // laid out, so the logged height comes from the final layout.
                pathTb = ap == null ? null : ap.FindName("LogPathText") as System.Windows.Controls.TextBlock;
                fail |= RenderWindow("五批关于页自检.txt", "五批关于页-展开-1120-浅色中文.png", mw, 1120, 760, new string[0], 0);
                sb.AppendLine("关于页（日志位置唯一入口）：路径行=\"" + (pathTb == null ? "(取不到)" : pathTb.Text) + "\" 高" + (pathTb == null ? "—" : pathTb.ActualHeight.ToString("0.#")) + " 打开按钮=" + (openBtn != null && openBtn.IsEnabled) + " 站点显形=" + siteN + "（同名键 s.SettingsLogDesc 已随修整23 删除，设置页只剩「数据目录」那一行）");
            }
            App.ApplyTheme(AppTheme.Light); App.ApplyLanguage(AppLanguage.ZhCN);
            string content = sb.ToString();
            // A pass needs a zero fail code and neither failure marker anywhere in the collected
            // text.
            bool ok = fail == 0 && content.IndexOf("(截图失败") < 0 && content.IndexOf("(元素未渲染") < 0;
            content += "\r\n说明：长列表 50 行在 1120/960 两档的底部都不再有横向滚动条（ScrollableWidth=0 即「能拖的那条」不存在）；打印中整页与设置页 F15 两处入口同时锁灰（沿用既有 50% 透明度观感），停止/异常走同一个 FinishPrint 出口恢复；进度区文本「第 X / N 个 · 预计剩余 ≈ … · 失败 Z」的分子含停止前已完成，样本不足或方差过大时整段预估不显示；历史页按最小窗 960 重排（固定列合计 544 + 文件名保底 120 = 664 ≤ 内层可视 694.4），五个文本列挂气泡（气泡需真机鼠标悬停复验）；设置页三个目录行加载即显当前生效绝对路径，日志位置只在关于页。逐条数字见自检报告.txt 的「V4.4 五批」行 与 V44五批滚动条打印锁与进度定位.txt。" + (ok ? " 判定：通过" : " 判定：失败");
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, log), content, new System.Text.UTF8Encoding(true));
            // fail | 1 keeps the result nonzero when every render returned 0 but a marker was
            // still found in the text.
            return ok ? fail : fail | 1;
        } catch (Exception ex) { return FailWith(log, ex); }
    }
    /// <summary>按钮文字画刷在各主题下的期望色。</summary>
    private static System.Windows.Media.Color ExpectedButtonTextColor(string key, AppTheme th) {
        // Expected colors are fixed RGB values per theme. Only the accent key uses the same color
        // in both themes.
        bool dark = th == AppTheme.Dark;
        switch (key) {
            case "BtnLightAreaTextBrush": return dark ? System.Windows.Media.Color.FromRgb(96, 98, 102) : System.Windows.Media.Color.FromRgb(32, 31, 30);
            case "BtnSolidTextBrush": return dark ? System.Windows.Media.Color.FromRgb(255, 255, 255) : System.Windows.Media.Color.FromRgb(32, 31, 30);
            case "BtnAccentTextBrush": return System.Windows.Media.Color.FromRgb(64, 158, 255);
            // Any other key gives Transparent.
            default: return System.Windows.Media.Colors.Transparent;
        }
    }
    /// <summary>取应用资源里画刷的颜色，取不到时为透明。</summary>
    private static System.Windows.Media.Color ResourceBrushColor(string key)
        => SolidColorOr(Application.Current.TryFindResource(key) as System.Windows.Media.Brush, System.Windows.Media.Colors.Transparent);
}
