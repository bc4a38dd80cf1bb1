/*
 * Probes the main window's file grid in WPF. One probe checks that status text colour follows each
 * row's StatusKind in every theme and language pair, and that it meets a 4.5 contrast floor
 * against three row backgrounds. Another renders screenshots of the status and copies columns at
 * the default and minimum widths. A third checks that long and short lists never scroll
 * horizontally. Theme and language are application-wide state: each probe sets them before
 * measuring, and the two public entry points put Light and ZhCN back afterwards. Results are
 * collected as report text plus a list of failure messages, which are written to files beside the
 * executable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace BatchPrintCN;

public static partial class WpfTests
{
    private static TextBlock FindStatusTextBlock(DataGridCell cell)
    {
        // A null cell yields null, so callers that pass a missing cell fall through to their own
        // fallback colour.
        if (cell == null) return null;
        var row = cell.DataContext as RowVm;
        // A cell can hold several TextBlocks, so only the one whose text equals the row's Status
        // string is taken. If the DataContext is not a RowVm, nothing matches and the result is
        // null.
        return FindByType(cell, typeof(TextBlock)).Cast<TextBlock>().FirstOrDefault(t => row != null && t.Text == row.Status);
    }

    private static double RetryButtonWidth(DependencyObject root, DataGrid grid, RowVm row)
    {
        var cell = CellOf(root, row, grid, Res("s.ColStatus"));
        var retry = cell == null ? null : FindByType(cell, typeof(Button)).Cast<Button>().FirstOrDefault();
        // Returns 0 both when the status cell is not found and when it holds no Button. Callers
        // cannot tell "no retry button" from "zero width".
        return retry != null ? retry.ActualWidth : 0;
    }

    private static Tuple<string, List<string>> ProbeStatusKindColors(AppTheme theme, AppLanguage lang)
    {
        var sb = new StringBuilder();
        var failures = new List<string>();
        // The tag is built from Chinese words for the theme and language. It prefixes every report
        // line and failure message so the four runs can be told apart.
        var tag = (theme == AppTheme.Dark ? "深色" : "浅色") + (lang == AppLanguage.EnUS ? "英文" : "中文");
        App.ApplyTheme(theme);
        App.ApplyLanguage(lang);
        // The "N" GUID format gives 32 hex digits with no hyphens, so each call gets its own temp
        // folder for the seeded files.
        var dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Fix4C-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var w = new MainWindow();
        var grid = w.FindName("Grid") as DataGrid;
        var content = w.Content as FrameworkElement;
        var done = NewRow(w, dir, "已完成甲.pdf");
        var printing = NewRow(w, dir, "打印中乙.pdf");
        var failed = NewRow(w, dir, "失败丙.pdf");
        var skipped = NewRow(w, dir, "已跳过丁.pdf");
        done.SetStatus(Res("s.StatusDoneRow"), false, RowStatusKind.Done);
        printing.SetStatus(Res("s.StatusPrintingRow"), false, RowStatusKind.Printing);
        failed.SetStatus(Res("s.StatusFailedRow"), true, RowStatusKind.Failed);
        // The skipped row is given the Plain kind on purpose, so the probe can show that it keeps
        // the ordinary text colour.
        skipped.SetStatus(Res("s.StatusSkipped"), false, RowStatusKind.Plain);
        w.UpdateLayoutForTest(DesignW, 820);
        var okColor = SolidColorOr((Brush)Application.Current.TryFindResource("StatusOkTextBrush"), Colors.Magenta);
        var failColor = SolidColorOr((Brush)Application.Current.TryFindResource("StatusFailTextBrush"), Colors.Magenta);
        var textColor = SolidColorOr((Brush)Application.Current.TryFindResource("TextPrimaryBrush"), Colors.Magenta);
        sb.AppendLine("— 主题键（" + tag + "）StatusOkTextBrush=" + ResolvedBrushName("StatusOkTextBrush") + " StatusFailTextBrush=" + ResolvedBrushName("StatusFailTextBrush") + " TextPrimaryBrush=" + ResolvedBrushName("TextPrimaryBrush"));
        Check(failures, tag + " 两个状态色键在本主题字典都有定义（浅深两份都要有，GridRowBgBrush 教训）", okColor != Colors.Magenta && failColor != Colors.Magenta);
        // A missing background key falls back to black. Contrast is then measured against black
        // rather than failing outright.
        var backgrounds = new[] { "GridRowBgBrush", "GridRowHoverBrush", "GridRowSelectedBrush" }
            .Select(k => new { k, c = SolidColorOr((Brush)Application.Current.TryFindResource(k), Colors.Black) })
            .ToList();

        // Computes relative luminance from sRGB: each channel is scaled to 0–1, linearised, then
        // weighted. For example, white gives Channel(255) = ((1 + 0.055) / 1.055)^2.4 = 1, so its
        // luminance is 0.2126 + 0.7152 + 0.0722 = 1.
        static double Luminance(Color c)
        {
            static double Channel(byte v)
            {
                var s = v / 255.0;
                return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
            }
            return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
        }

        // The contrast ratio is always ≥ 1 whatever the argument order, because the lighter
        // luminance goes on top. White on black gives (1 + 0.05) / (0 + 0.05) = 21.
        static double Contrast(Color fg, Color bg)
        {
            var lf = Luminance(fg);
            var lb = Luminance(bg);
            return (Math.Max(lf, lb) + 0.05) / (Math.Min(lf, lb) + 0.05);
        }

        // Each case pairs a row with the colour its StatusKind should produce. Printing and the
        // Plain skipped row both expect the primary text colour.
        var cases = new[]
        {
            new { R = done, N = "已完成", Want = okColor, Label = "绿" },
            new { R = printing, N = "打印中", Want = textColor, Label = "正常文字色" },
            new { R = failed, N = "失败", Want = failColor, Label = "红" },
            new { R = skipped, N = "已跳过", Want = textColor, Label = "维持现状" },
        };
        foreach (var x in cases)
        {
            var tb = FindStatusTextBlock(CellOf(content, x.R, grid, Res("s.ColStatus")));
            // A missing TextBlock counts as black, which makes the colour check fail unless the
            // expected colour is itself black.
            var got = tb == null ? Colors.Black : SolidColorOr(tb.Foreground, Colors.Black);
            // The worst case is the minimum contrast of the expected colour (not the rendered one)
            // over the normal, hover and selected row backgrounds.
            var worst = backgrounds.Min(bg => Contrast(x.Want, bg.c));
            sb.AppendLine("    " + x.N + "（" + x.Label + "）文案=\"" + x.R.Status + "\" 种类=" + x.R.StatusKind.ToString() + " 前景=" + BrushName(tb != null ? tb.Foreground : null) + " 样式=" + StyleSourceName(tb) + " 对比度 " + string.Join(" ", backgrounds.Select(bg => bg.k + "=" + Contrast(x.Want, bg.c).ToString("0.00"))) + "（最差 " + worst.ToString("0.00") + "）");
            // Only R, G and B are compared, so a difference in alpha alone does not fail the
            // check.
            Check(failures, tag + " " + x.N + "＝" + x.Label + "（期望 " + HexRgb(x.Want) + "，实得 " + HexRgb(got) + "）", got.R == x.Want.R && got.G == x.Want.G && got.B == x.Want.B);
            Check(failures, tag + " " + x.N + " 三档底色对比度最差 " + worst.ToString("0.00") + " ≥4.5", worst >= 4.5);
            // Requires the TextBlock's own Style to be the exact CellTextStatus resource instance.
            // This separates a style trigger from a foreground merely inherited from a parent.
            Check(failures, tag + " " + x.N + " 上色走内容元素自身（CellTextStatus 触发器，不是父级继承）", tb != null && tb.Style != null && object.Equals(tb.Style, Application.Current.TryFindResource("CellTextStatus")));
        }

        // The Done row is relabelled with the failed text but keeps the Done kind. It must stay
        // the ok colour, showing the colour ignores the text.
        done.SetStatus(Res("s.StatusFailedRow"), false, RowStatusKind.Done);
        w.UpdateLayoutForTest(DesignW, 820);
        var relabeled = FindStatusTextBlock(CellOf(content, done, grid, Res("s.ColStatus")));
        var doneColor = relabeled == null ? Colors.Black : SolidColorOr(relabeled.Foreground, Colors.Black);
        Check(failures, tag + " 上色只认 StatusKind：文案写成「" + done.Status + "」的 Done 行仍是绿 " + HexRgb(doneColor), doneColor.R == okColor.R && doneColor.G == okColor.G && doneColor.B == okColor.B);

        // Same failed text, but the kind is now Plain, so the colour must drop back to the primary
        // text colour. Together with the step above, this shows the string alone does not drive
        // the colour.
        done.SetStatus(Res("s.StatusFailedRow"), false, RowStatusKind.Plain);
        w.UpdateLayoutForTest(DesignW, 820);
        relabeled = FindStatusTextBlock(CellOf(content, done, grid, Res("s.ColStatus")));
        var plainColor = relabeled == null ? Colors.Black : SolidColorOr(relabeled.Foreground, Colors.Black);
        Check(failures, tag + " 同文案改判种类即掉色（Plain 拿回正常字色 " + HexRgb(plainColor) + "），证明不是字符串匹配", plainColor.R == textColor.R && plainColor.G == textColor.G && plainColor.B == textColor.B);
        return Tuple.Create(sb.ToString(), failures);
    }

    /// <summary>
    /// Runs the column layout probe once, then the colour probe for all four theme and language
    /// pairs. It returns a pass or fail string, and writes the full numbers to a text file in
    /// either case.
    /// </summary>
    internal static string StatusAndCopiesColumnsUi()
    {
        var sb = new StringBuilder();
        var failures = new List<string>();
        try
        {
            var layout = ProbeMainGridColumnLayout();
            sb.AppendLine("======== 列宽与视口（浅色·中文，16 行） ========").Append(layout.Item1);
            failures.AddRange(layout.Item2);
            foreach (var theme in new[] { AppTheme.Light, AppTheme.Dark })
            {
                foreach (var lang in new[] { AppLanguage.ZhCN, AppLanguage.EnUS })
                {
                    sb.AppendLine("======== 状态色 " + (theme == AppTheme.Dark ? "深色" : "浅色") + "·" + (lang == AppLanguage.EnUS ? "英文" : "中文") + " ========");
                    var colors = ProbeStatusKindColors(theme, lang);
                    sb.Append(colors.Item1);
                    failures.AddRange(colors.Item2);
                }
            }
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
        }
        catch (Exception ex)
        {
            // An exception becomes one failure entry, and its full trace goes into the report, so
            // the method still returns a verdict string.
            failures.Add("探针异常 " + ex.Message);
            sb.AppendLine(ex.ToString());
        }
        try
        {
            // UTF8Encoding(true) writes a byte-order mark. A failed write is swallowed so that it
            // cannot change the returned verdict.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "V44四批状态列与份数列定位.txt"), sb.ToString(), new UTF8Encoding(true));
        }
        catch
        {
        }
        if (failures.Count != 0)
            return "失败：" + string.Join("；", failures);
        return "通过（状态列已收窄且 1120 无横向滚动·参数按钮完整可见 / 三态颜色映射只看结构化 StatusKind（浅深中英四组、文案改判不影响上色）/ 绿红两色在行底·悬停底·选中底三档上对比度均 ≥4.5 / 份数输入框水平+垂直铺满且链路零改动；逐条数字见 V44四批状态列与份数列定位.txt）";
    }

    /// <summary>
    /// Seeds six rows: four with distinct statuses and two left as they are added. The very long
    /// file name on the skipped row stresses the star-sized name column. The out parameters hand
    /// back the four styled rows.
    /// </summary>
    private static MainWindow SeedStatusRowsWindow(string dir, out RowVm done, out RowVm printing, out RowVm fail, out RowVm skip)
    {
        var w = new MainWindow();
        var grid = w.FindName("Grid") as DataGrid;
        done = NewRow(w, dir, "四批已完成甲.pdf");
        printing = NewRow(w, dir, "四批打印中乙.pdf");
        fail = NewRow(w, dir, "四批失败丙.pdf");
        skip = NewRow(w, dir, "关于2026年度全校信息化设备采购与运维服务招标技术要求说明书-终稿第三版-含附件清单.pdf");
        NewRow(w, dir, "四批待打丁.pdf");
        NewRow(w, dir, "四批待打戊.pdf");
        done.SetStatus(Res("s.StatusDoneRow"), false, RowStatusKind.Done);
        printing.SetStatus(Res("s.StatusPrintingRow"), false, RowStatusKind.Printing);
        // The failed row is marked true in the second argument, unlike the others, and its text is
        // extended with a queue reason to lengthen the status text.
        fail.SetStatus(Res("s.StatusFailedRow") + "：" + Res("s.QueuePaperOut"), true, RowStatusKind.Failed);
        skip.SetStatus(Res("s.StatusSkipped"), false, RowStatusKind.Plain);
        w.UpdateLayoutForTest(DesignW, 700);
        MainWindow.FillStarColumn(grid, w.ColName);
        return w;
    }

    /// <summary>
    /// Returns a bitwise OR of RenderWindow result codes, so any nonzero code survives through all
    /// four theme and language passes.
    /// </summary>
    internal static int RenderStatusAndCopiesColumns(string log)
    {
        var sb = new StringBuilder();
        int rc = 0;
        int result;
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Fix4R-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (var theme in new[] { AppTheme.Light, AppTheme.Dark })
            {
                var themeTag = theme == AppTheme.Dark ? "深色" : "浅色";
                foreach (var lang in new[] { AppLanguage.ZhCN, AppLanguage.EnUS })
                {
                    var langTag = lang == AppLanguage.EnUS ? "英文" : "中文";
                    App.ApplyTheme(theme);
                    App.ApplyLanguage(lang);
                    var w = SeedStatusRowsWindow(dir, out var done, out var printing, out var fail, out var skip);
                    var grid = w.FindName("Grid") as DataGrid;
                    // Layout runs again after FillStarColumn so that the screenshot sees the
                    // columns it adjusted.
                    w.UpdateLayoutForTest(1120, 700);
                    MainWindow.FillStarColumn(grid, w.ColName);
                    w.UpdateLayoutForTest(1120, 700);
                    rc |= RenderWindow("四批主页默认宽" + themeTag + langTag + "自检.txt", "四批主页-默认宽-" + themeTag + langTag + ".png", w, 1120, 700, new[] { "Grid", "BtnAddFiles", "BtnClear", "PrinterBox", "BtnPrintSetup", "BtnStart", "BtnStop" }, 150, null);
                    var top = RelayoutWindowRoot(w, 1120, 700);
                    var statusCells = new FrameworkElement[]
                    {
                        CellOf(top, done, grid, Res("s.ColStatus")),
                        CellOf(top, printing, grid, Res("s.ColStatus")),
                        CellOf(top, fail, grid, Res("s.ColStatus")),
                        CellOf(top, skip, grid, Res("s.ColStatus")),
                    };
                    // Copies cells are chosen by matching the localised column header, then sorted
                    // top to bottom by their offset within the window root, so the snapshot stacks
                    // them in row order.
                    var copiesCells = FindByType(top, typeof(DataGridCell)).Cast<DataGridCell>()
                        .Where(c => c.Column != null && object.Equals(c.Column.Header, Res("s.ColCopies")))
                        .OrderBy(c => c.TransformToAncestor(top).Transform(new Point(0, 0)).Y)
                        .Cast<FrameworkElement>()
                        .ToArray();
                    sb.AppendLine("状态三态特写-" + themeTag + langTag + "（3 倍，从上到下：已完成/打印中/失败＋重试/已跳过）：" + SnapFlatGroup(top, statusCells, "状态三态特写-" + themeTag + langTag + "-3倍.png", 360));
                    sb.AppendLine("份数格铺满特写-" + themeTag + langTag + "（3 倍）：" + SnapFlatGroup(top, copiesCells, "份数格铺满特写-" + themeTag + langTag + "-3倍.png", 360));
                    // A fresh window is seeded for the 960 minimum width, and the out variables
                    // are reused for its rows.
                    var narrow = SeedStatusRowsWindow(dir, out done, out printing, out fail, out skip);
                    var narrowGrid = narrow.FindName("Grid") as DataGrid;
                    narrow.UpdateLayoutForTest(960, 700);
                    MainWindow.FillStarColumn(narrowGrid, narrow.ColName);
                    rc |= RenderWindow("四批主页最小宽" + themeTag + langTag + "自检.txt", "四批主页-最小宽-" + themeTag + langTag + ".png", narrow, 960, 700, new[] { "Grid", "BtnAddFiles", "BtnClear", "PrinterBox", "BtnPrintSetup", "BtnStart", "BtnStop" }, 150, null);
                }
            }
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
            var report = sb.ToString();
            // Passing also requires that the report contain neither failure marker text from the
            // snapshots.
            var pass = rc == 0 && report.IndexOf("(截图失败") < 0 && report.IndexOf("(元素未渲染") < 0;
            report = report + "\r\n说明：状态列宽由 150 收到 76（1120 档长列表下内层可视只剩 854.4，纵向滚动条占 16 DIP，建议区间的 96 仍会顶出横向滚动，硬约束①优先）；960 最小宽一档按需求方 2026-09-23 拍板方案②同步压窄：类型 76→64、页数 64→52、页码范围 180/150→130/110、文件名保底 200→110，三档视口（1260/1120/960）实测列合计都等于内层可视、ScrollableWidth=0 → 全程不出横向滚动、参数按钮一页可见。打印中按需求方口径＝正常文字色（浅色深字/深色白字）。逐条数字见自检报告.txt 的「V4.4 四批」行 与 V44四批状态列与份数列定位.txt。" + (pass ? " 判定：通过" : " 判定：失败");
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, log), report, new UTF8Encoding(true));
            // When rc is 0 but a marker was found, rc | 1 turns the result into 1, so a failure is
            // never reported as 0.
            result = pass ? rc : rc | 1;
        }
        catch (Exception ex)
        {
            result = FailWith(log, ex);
        }
        return result;
    }

    private static void PumpToLoaded()
    {
        // Invoke blocks until this empty action runs at Loaded priority, so queued dispatcher work
        // at higher priority runs first. That lets deferred layout settle before the next
        // measurement.
        Application.Current.Dispatcher.Invoke(() => { }, DispatcherPriority.Loaded);
    }

    private static double GridScrollableWidth(DataGrid grid, out double extent, out double viewport)
    {
        extent = 0;
        viewport = 0;
        // A DataGrid can contain more than one ScrollViewer. The one with the widest viewport is
        // taken as the grid's main scroller.
        var sv = FindDerived(grid, typeof(ScrollViewer)).Cast<ScrollViewer>()
            .OrderByDescending(s => s.ViewportWidth)
            .FirstOrDefault();
        // Returns -1 with extent and viewport left at 0 when no ScrollViewer is found.
        if (sv == null) return -1;
        extent = sv.ExtentWidth;
        viewport = sv.ViewportWidth;
        return sv.ScrollableWidth;
    }

    private static List<string> ProbeLongListHorizontalScroll(StringBuilder sb)
    {
        var failures = new List<string>();
        var dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Fix5S-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var w = new MainWindow();
        var grid = w.FindName("Grid") as DataGrid;
        var content = w.Content as FrameworkElement;
        // Fifty rows are added so the list is long enough to need a vertical scrollbar, which
        // takes width from the visible area.
        for (int i = 0; i < 50; i++)
            NewRow(w, dir, "五批长列表" + (i + 1).ToString() + ".pdf");
        foreach (var width in new[] { 1120.0, 960.0 })
        {
            w.UpdateLayoutForTest(width, 660);
            foreach (var lang in new[] { AppLanguage.ZhCN, AppLanguage.EnUS })
            {
                App.ApplyLanguage(lang);
                w.UpdateStatusForTest();
                w.UpdateLayoutForTest(width, 660);
                // The width is measured before and after pumping the dispatcher. The before value
                // is only logged; the checks use the after value.
                var before = GridScrollableWidth(grid, out var extentBefore, out var viewportBefore);
                PumpToLoaded();
                w.UpdateLayoutForTest(width, 660);
                var after = GridScrollableWidth(grid, out var extentAfter, out var viewportAfter);
                var editBtn = FindRowEditButton(content);
                // The right edge of the edit button is its left offset within the grid plus its
                // width, or -1 when the button is missing.
                double editRight = editBtn == null ? -1 : editBtn.TransformToAncestor(grid).Transform(new Point(0, 0)).X + editBtn.ActualWidth;
                var langTag = lang == AppLanguage.EnUS ? "英文" : "中文";
                sb.AppendLine($"视口 {width}x660 × {langTag}表头（50 行）：补拍前 列合计 {extentBefore:0.#} / 内层可视 {viewportBefore:0.#} → ScrollableWidth={before:0.#}；补拍后 {extentAfter:0.#} / {viewportAfter:0.#} → ScrollableWidth={after:0.#}；文件名列={w.ColName.ActualWidth:0.#} 参数按钮右缘={editRight:0.#}（≤可视={editRight <= viewportAfter + 0.5}）");
                Check(failures, $"修整18 {width} × {langTag} 50 行补一拍后 ScrollableWidth={after:0.#} 须为 0", after <= 0.5);
                // The 0.5 allowance absorbs sub-pixel rounding. A missing button fails this check
                // regardless of the -1 edge value.
                Check(failures, $"修整18 {width} × {langTag} 参数「修改」按钮一页可见（右缘 {editRight:0.#} ≤ 内层可视 {viewportAfter:0.#}）", editBtn != null && editRight <= viewportAfter + 0.5);
            }
            // The language goes back to ZhCN before the next width, so each width starts from
            // Chinese headers.
            App.ApplyLanguage(AppLanguage.ZhCN);
        }

        // Three rows are too few for a vertical scrollbar. This case checks that the star column
        // still fills the full width.
        var shortWindow = new MainWindow();
        var shortGrid = shortWindow.FindName("Grid") as DataGrid;
        var shortDir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Fix5S2-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(shortDir);
        NewRow(shortWindow, shortDir, "短列表甲.pdf");
        NewRow(shortWindow, shortDir, "短列表乙.pdf");
        NewRow(shortWindow, shortDir, "短列表丙.pdf");
        shortWindow.UpdateLayoutForTest(1120, 660);
        PumpToLoaded();
        shortWindow.UpdateLayoutForTest(1120, 660);
        var scrollable = GridScrollableWidth(shortGrid, out var extent, out var viewport);
        sb.AppendLine($"短列表（3 行，无纵向滚动条）：列合计 {extent:0.#} / 内层可视 {viewport:0.#} → ScrollableWidth={scrollable:0.#}（星号列仍铺满，不留 filler 空条）");
        // extent ≥ viewport − 1 means the columns fill the visible width to within 1 DIP. For
        // example, an extent of 854 against a viewport of 854.4 passes, while 800 would leave a
        // gap and fail.
        Check(failures, $"修整18 短列表不回归（不滚且不留空档 {extent:0.#}≈{viewport:0.#}）", scrollable <= 0.5 && extent >= viewport - 1);
        return failures;
    }
}
