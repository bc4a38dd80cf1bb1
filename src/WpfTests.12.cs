/*
 * Renders the main window with in-memory rows only, saves screenshots and close-ups to files, and
 * turns measured layout values into pass/fail lines. The first method loops over the dark and
 * light themes, building a fresh window, three rows and a set of close-ups each time. It folds the
 * render results into an integer code and writes a UTF-8 log. The second method works on one
 * light, Chinese window with sixteen rows across several viewport widths. It returns a text
 * summary and a list of check lines built by Check. The private helper at the end finds the row's
 * edit button by matching its style resource. All of this depends on App.ApplyTheme and
 * App.ApplyLanguage being called before the window is built or re-laid out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace BatchPrintCN;

/// <summary>
/// 界面开发自检：全部以假机（空行/失败行）渲染主窗口，不碰打印机；
/// 产物为截图（含 3 倍放大特写）与逐条判定的自检清单。
/// </summary>
public static partial class WpfTests
{
    /// <summary>自检：深色、浅色两种主题下渲染带数据行的主列表，
    /// 输出按钮区/工具栏按钮 3 倍特写与表格边框特写，判定结果写入 log。</summary>
    internal static int RenderMainListButtonCloseUps(string log)
    {
        // Collects one result line per close-up, followed by the closing note and the verdict.
        var sb = new System.Text.StringBuilder();
        // Error code built by OR-ing each RenderWindow result into it; zero means no render
        // reported a problem.
        int ok = 0;
        string dir = "";
        try
        {
            // A GUID-suffixed folder under the temp path keeps the files made by NewRow apart from
            // those of other runs.
            dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Fix3-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);

            // Each theme gets a new MainWindow, so no layout or resource state carries over from
            // the previous theme.
            foreach (var theme in new[] { AppTheme.Dark, AppTheme.Light })
            {
                // Theme and language are set before the window is constructed, so the window is
                // built under both.
                App.ApplyTheme(theme);
                App.ApplyLanguage(AppLanguage.ZhCN);
                // The theme label goes into every output file name, so dark and light images do
                // not overwrite each other.
                string tName = theme == AppTheme.Dark ? "深色" : "浅色";
                var w = new MainWindow();
                // 行数据只进内存（窗口未激活），不写假机
                NewRow(w, dir, "甲.pdf");
                NewRow(w, dir, "乙.pdf");
                // A very long file name tests how the name column truncates text inside the
                // fixed-size canvas.
                NewRow(w, dir, "关于2026年度全校信息化设备采购与运维服务招标技术要求说明书-终稿第三版-含附件清单.pdf");
                // 主列表（有行约束、按钮一行通过）：控件外缘 ⊆ 画布
                ok |= RenderWindow("三批" + tName + "主列表自检.txt",
                    "主列表带数据行-" + tName + ".png", w,
                    DesignW, 820,
                    new[] { "Grid", "BtnAddFiles", "BtnAddFolder", "BtnRemove", "BtnClear",
                            "BtnRefresh", "BtnPrintSetup", "BtnStart", "BtnStop" }, 150, null);
                // 按钮区与工具栏按钮近景，按 3 倍出图
                var layout = RelayoutWindowRoot(w, DesignW, 820);
                // Re-lays out the window root at the same DesignW x 820 size and snaps the four
                // action buttons as one group into a 3x image.
                sb.AppendLine("按钮区特写-" + tName + "（3 倍）：" + SnapFlatGroup(layout,
                    new[] { "BtnRefresh", "BtnPrintSetup", "BtnStart", "BtnStop" }
                      .Select(n => w.FindName(n) as FrameworkElement).ToArray(),
                    "按钮区特写-" + tName + "-3倍.png", 360));
                // The same kind of close-up for the four toolbar buttons. Both snaps reuse the
                // layout from the line above.
                sb.AppendLine("工具栏按钮特写-" + tName + "（3 倍）：" + SnapFlatGroup(layout,
                    new[] { "BtnAddFiles", "BtnAddFolder", "BtnRemove", "BtnClear" }
                      .Select(n => w.FindName(n) as FrameworkElement).ToArray(),
                    "工具栏按钮特写-" + tName + "-3倍.png", 360));
                var gridEl = w.FindName("Grid") as DataGrid;
                // A separate snapshot of the whole DataGrid, used to inspect how its borders join.
                sb.AppendLine("边框连贯特写-" + tName + "：" + SnapFlat(gridEl,
                    "边框连贯特写-" + tName + ".png", 120));
            }
            // 切完主题再落回 Light
            App.ApplyTheme(AppTheme.Light);

            // Pass requires a zero code and that neither failure substring appears anywhere in the
            // close-up results gathered in sb.
            bool pass = ok == 0 && sb.ToString().IndexOf("(截图失败") < 0
                                && sb.ToString().IndexOf("(元素未渲染") < 0;
            // The note and verdict are appended after pass is computed, so this text cannot change
            // the verdict.
            sb.AppendLine("说明：本批出图统一按 WindowBgBrush 展平（无 alpha 空洞）；深色行底/按钮字色的逐条数字判定见 自检报告.txt 的「V4.4 三批」行 与 V44Fix3深色缺陷定位.txt。" + (pass ? " 判定：通过" : " 判定：失败"));
            // The log goes next to the executable. UTF8Encoding(true) writes a byte-order mark so
            // the Chinese text is read correctly.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, log), sb.ToString(), new System.Text.UTF8Encoding(true));
            // Forces a non-zero result when only a close-up failed. For example, ok 0 with a
            // failure substring present returns 1.
            return pass ? ok : ok | 1;
        }
        catch (Exception ex) { return FailWith(log, ex); }
    }

    /// <summary>布局自检（浅色、中文，16 行假机数据，首行为失败行）：
    /// (1) 状态/份数列声明宽；
    /// (2)(4) 1260/1120/960 三档视口下横向滚动、「修改」按钮可见性与状态列宽；
    /// (3) 失败行状态文字截断与「重试」按钮在位、行高一致；
    /// (5)(6) 份数输入框铺满单元格、绑定链路、透明底与极简模板；
    /// 另含中英文列头单行与页码范围输入框回归。返回说明文字与判定清单。</summary>
    private static Tuple<string, List<string>> ProbeMainGridColumnLayout()
    {
        var sb = new System.Text.StringBuilder();
        var checks = new List<string>();
        App.ApplyTheme(AppTheme.Light);
        App.ApplyLanguage(AppLanguage.ZhCN);
        // A unique temp folder for the sixteen rows, created fresh on every call.
        string dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Fix4L-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var w = new MainWindow();
        var grid = w.FindName("Grid") as DataGrid;
        var layout = w.Content as FrameworkElement;
        var rows = new List<RowVm>();
        // Sixteen rows are enough to bring up the vertical scrollbar, which narrows the usable
        // horizontal viewport.
        for (int i = 0; i < 16; i++) rows.Add(NewRow(w, dir, "四批量宽" + (i + 1) + ".pdf"));
        // Row 0 is put into the failed state, so its status cell shows the retry button checked
        // later.
        rows[0].SetStatus(Res("s.StatusFailedRow"), true, RowStatusKind.Failed);
        // Columns are matched by their localized header text, so the lookups depend on Chinese
        // being the active language at this point.
        var stCol = grid.Columns.Cast<DataGridColumn>().FirstOrDefault(c => Equals(c.Header, Res("s.ColStatus")));
        var copCol = grid.Columns.Cast<DataGridColumn>().FirstOrDefault(c => Equals(c.Header, Res("s.ColCopies")));
        var typCol = grid.Columns.Cast<DataGridColumn>().FirstOrDefault(c => Equals(c.Header, Res("s.ColType")));
        var pgCol = grid.Columns.Cast<DataGridColumn>().FirstOrDefault(c => Equals(c.Header, Res("s.ColPages")));
        var rngCol = grid.Columns.Cast<DataGridColumn>().FirstOrDefault(c => Equals(c.Header, Res("s.ColRange")));

        // (1) 列宽声明值
        sb.AppendLine("— 列宽口径（声明值）：状态 Width=" + stCol.Width + " MinWidth=" + stCol.MinWidth
            + "；份数 Width=" + copCol.Width + " MinWidth=" + copCol.MinWidth
            + "；页码范围 Width=" + rngCol.Width + " MinWidth=" + rngCol.MinWidth);
        // The declared width must be an absolute pixel value. Star or auto widths fail this check
        // even when they are narrow.
        Check(checks, "修整16a 状态列已收窄（声明 Width ≤ 110 且 MinWidth ≤ 110，原 150/110）",
            stCol.Width.IsAbsolute && stCol.Width.Value <= 110 && stCol.MinWidth <= 110);
        Check(checks, "修整17b 份数列已加宽（声明 Width ≥ 88 / MinWidth ≥ 72，原 68/60）",
            copCol.Width.IsAbsolute && copCol.Width.Value >= 88 && copCol.MinWidth >= 72);

        // (2)(4) 横向稳定 + 状态截断 + 单行 + 份数格：先以 16 行状态演染多个视口宽，逐档定规
        foreach (double vw in new[] { DesignW, 1120d, 960d })
        {
            // Lays out at the viewport size, refills the star-sized name column from the resulting
            // widths, then lays out again so the refilled width is measured.
            w.UpdateLayoutForTest(vw, 660);
            MainWindow.FillStarColumn(grid, w.ColName);
            w.UpdateLayoutForTest(vw, 660);
            // TextBoxes inside cells carry their own ScrollViewers, so the one with the widest
            // viewport is taken as the grid's main scroller.
            var so = FindDerived(grid, typeof(ScrollViewer)).Cast<ScrollViewer>()
                .OrderByDescending(s => s.ViewportWidth).FirstOrDefault();
            double sum = grid.Columns.Cast<DataGridColumn>().Sum(c => c.ActualWidth);
            // With no scroller found, the viewport is 0 and scrollable is -1. These values only
            // appear in the log text.
            double viewport = so == null ? 0 : so.ViewportWidth;
            double scrollable = so == null ? -1 : so.ScrollableWidth;
            var edit = FindRowEditButton(layout);
            // Right edge of the edit button in the scroller's coordinates: its left X plus its
            // width. The value is -1 when the button or the scroller is missing.
            double editR = edit != null && so != null
                ? edit.TransformToAncestor(so).Transform(new Point(0, 0)).X + edit.ActualWidth : -1;
            // The button counts as fully visible only if it is wider than 4, its right edge is
            // positive, and that edge is within the viewport plus 0.5. For example, viewport 1000
            // allows an edge of 1000.3 but not 1001.
            bool editWhole = edit != null && edit.ActualWidth > 4 && editR <= viewport + 0.5 && editR > 0;
            var cellS = CellOf(layout, rows[1], grid, Res("s.ColStatus"));
            var txtS = FindStatusTextBlock(cellS);
            sb.AppendLine("视口 " + vw + "x660（16 行，纵向滚动条在位）：列合计 " + sum.ToString("0.#") + " / 表格宽 "
                + grid.ActualWidth.ToString("0.#") + " / 内层可视 " + viewport.ToString("0.#")
                + "（ScrollableWidth=" + scrollable.ToString("0.#") + "）→ 横向滚动 "
                + (scrollable > 0.5 ? "出" : "不出") + "；状态列实测=" + stCol.ActualWidth.ToString("0.#")
                + " 份数列实测=" + copCol.ActualWidth.ToString("0.#")
                + "；参数「修改」按钮右缘=" + editR.ToString("0.#") + " → 完整可见=" + (editWhole ? "是" : "否")
                + "；状态文字实占=" + (txtS == null ? "—" : (txtS.ActualWidth.ToString("0.#") + "/"
                + (cellS == null ? "?" : cellS.ActualWidth.ToString("0.#"))))
                + "；重试按钮宽=" + RetryButtonWidth(layout, grid, rows[0]).ToString("0.#")
                + " 参数按钮宽=" + (edit == null ? 0 : edit.ActualWidth).ToString("0.#"));
            // Only viewports wider than 1120 reach this branch, so it applies just to the DesignW
            // pass.
            if (vw > 1120.5)
            {
                Check(checks, "修整16a 宽窗（1260）无横向滚动且参数按钮完整可见（ScrollableWidth="
                    + scrollable.ToString("0.#") + "）", scrollable <= 0.5 && editWhole);
            }
            // The 0.5 tolerances compare double widths with fixed values without requiring exact
            // equality.
            if (Math.Abs(vw - 1120) < 0.5)
            {
                Check(checks, "修整16a 默认窗宽 1120（需求方真机口径）横向不滚动（列合计 "
                    + sum.ToString("0.#") + " / 内层可视 " + viewport.ToString("0.#")
                    + " / ScrollableWidth=" + scrollable.ToString("0.#") + "）", scrollable <= 0.5);
                Check(checks, "修整16a 默认窗宽 1120 参数「修改」按钮完整可见（右缘 "
                    + editR.ToString("0.#") + " ≤ 可视 " + viewport.ToString("0.#") + "）", editWhole);
                // A measured width of up to 110.5 passes, allowing for sub-pixel rounding against
                // the 110 limit.
                Check(checks, "修整16a 状态列实测宽 ≤ 110（" + stCol.ActualWidth.ToString("0.#")
                    + "）", stCol.ActualWidth <= 110.5);
            }
            // Only the 960 pass reaches this branch, the narrowest viewport in the list.
            if (vw < 960.5)
            {
                // ① 最小窗宽 960：不出横向滚动、「修改」按钮一页可见、文件名列保底宽
                Check(checks, "修整16a① 最小窗宽 960 也不出横向滚动（列合计 " + sum.ToString("0.#") + " ≤ 内层可视 "
                    + viewport.ToString("0.#") + "，ScrollableWidth=" + scrollable.ToString("0.#") + "）", scrollable <= 0.5);
                Check(checks, "修整16a① 最小窗宽 960 参数「修改」按钮一页可见（右缘 "
                    + editR.ToString("0.#") + " ≤ 可视 " + viewport.ToString("0.#") + "）", editWhole);
                // 109.5 gives the name column's 110 floor the same half-pixel tolerance.
                Check(checks, "修整16a① 最小窗宽 960 文件名实得宽（保底 110 生效、仍可截断看全名）",
                    w.ColName.ActualWidth >= 109.5);
            }
        }

        // (2) 失败态：状态文字截断仍正确；(3) 失败详情过长仍截断不挤按钮
        w.UpdateLayoutForTest(1120, 660);
        // Returns to the 1120 width before checking the failed row, because the loop left the
        // window at 960.
        var cellF = CellOf(layout, rows[0], grid, Res("s.ColStatus"));
        var txtF = FindStatusTextBlock(cellF);
        // The first Button in the failed row's status cell is taken as the retry button.
        var retry = cellF == null ? null
            : FindByType(cellF, typeof(Button)).Cast<Button>().FirstOrDefault();
        // The text must not wrap, must end in an ellipsis, and must fit within the cell width plus
        // 0.5.
        Check(checks, "修整16a② 失败态状态文字仍不折行+省略号截断",
            txtF != null && txtF.TextWrapping == TextWrapping.NoWrap
            && txtF.TextTrimming == TextTrimming.CharacterEllipsis
            && txtF.ActualWidth <= cellF.ActualWidth + 0.5);
        Check(checks, "修整16a③ 失败态「重试」按钮在窄列里完整在位（宽 "
            + (retry == null ? 0 : retry.ActualWidth).ToString("0.#") + "，可见="
            + (retry != null && retry.Visibility == Visibility.Visible) + "）",
            retry != null && retry.Visibility == Visibility.Visible
            && retry.ActualWidth > 20 && cellF != null && retry.ActualWidth <= cellF.ActualWidth + 0.5);
        // 行高不随文字长——16 行全等高
        var rowHeights = FindByType(layout, typeof(DataGridRow)).Cast<DataGridRow>()
            .Where(r => r.ActualHeight > 0).Select(r => r.ActualHeight).ToList();
        // Rows with zero height are excluded as not realized. All remaining rows must be within
        // 0.2 of the first, and the first must lie between 36 and 37.6.
        Check(checks, "修整16a② 行高不随状态文字长（16 行等高 36~37.6）",
            rowHeights.Count > 0 && rowHeights.All(h => Math.Abs(h - rowHeights[0]) < 0.2)
            && rowHeights[0] >= 36 && rowHeights[0] <= 37.6);

        // (5)(6) 份数输入框：打字区铺满单元格、不撑开单元格
        var cellC = CellOf(layout, rows[0], grid, Res("s.ColCopies"));
        // The first TextBox in the copies cell of row 0 is treated as the copies input.
        var boxC = cellC == null ? null : FindByType(cellC, typeof(TextBox)).Cast<TextBox>().FirstOrDefault();
        // Despite its name, this holds the cell's left plus right padding. With padding 4+4 and a
        // cell 88 wide, the box must be at least 88-8-1 = 79 wide.
        double contentW = cellC != null
            ? cellC.Padding.Left + cellC.Padding.Right : 0;
        // The style label reports whether the cell uses the grid's shared CellStyle or a different
        // style.
        sb.AppendLine("— 份数格实测：单元格 " + (cellC == null ? 0 : cellC.ActualWidth).ToString("0.#")
            + "x" + (cellC == null ? 0 : cellC.ActualHeight).ToString("0.#")
            + "，输入框 " + (boxC == null ? 0 : boxC.ActualWidth).ToString("0.#")
            + "x" + (boxC == null ? 0 : boxC.ActualHeight).ToString("0.#")
            + "（单元格左右内边距 " + contentW.ToString("0.#")
            + "，格内样式=" + (cellC == null || cellC.Style == null ? "—"
            : (cellC.Style == grid.CellStyle ? "GridCellLine" : "GridCellLineFill")) + "）");
        // 水平铺满：实占宽 ≥ 列宽 − 内边距 − 1px 容差
        Check(checks, "修整17a 份数输入框水平铺满（实占宽 ≥ 列宽-内边距-1）",
            boxC != null && cellC != null && boxC.HorizontalAlignment == HorizontalAlignment.Stretch
            && boxC.ActualWidth >= cellC.ActualWidth - contentW - 1);
        // 垂直铺满：实占高 ≥ 单元格实占高 − 1.5
        Check(checks, "修整17a 份数输入框垂直铺满（实占高 ≥ 单元格高-1.5，修整12 只做了水平）",
            boxC != null && cellC != null && boxC.VerticalAlignment == VerticalAlignment.Stretch
            && boxC.ActualHeight >= cellC.ActualHeight - 1.5);
        // 份数链路零改动
        Check(checks, "修整17c 份数链路零改动（VM 仍 string、转换器仍 TwoWay/PropertyChanged）",
            boxC != null && boxC.Text == rows[0].Copies
            && boxC.GetBindingExpression(TextBox.TextProperty) != null
            && boxC.GetBindingExpression(TextBox.TextProperty).ParentBinding.Mode == BindingMode.TwoWay
            && boxC.GetBindingExpression(TextBox.TextProperty).ParentBinding.UpdateSourceTrigger == UpdateSourceTrigger.PropertyChanged);
        // 份数输入框不写死底色（透明底＝随行底，天然随主题）
        Check(checks, "修整17d 份数输入框不写死底色（透明底＝随行底，天然随主题）",
            boxC != null && (boxC.Background == null
                || SolidColorOr(boxC.Background, Colors.Black).A == 0));
        // 份数输入框走极简模板（CellBoxFill：0 边框）
        Check(checks, "修整17a 份数输入框走极简模板（CellBoxFill，铺满后不再露库模板那圈圆角内框）",
            boxC != null && Equals(boxC.Style, Application.Current.TryFindResource("CellBoxFill"))
            && boxC.Template != null && boxC.BorderThickness.Left == 0
            && boxC.BorderThickness.Bottom == 0);
        // 份数格视觉树内的不透明底色计数
        int colorCount = 0;
        {
            // Iterative depth-first walk of the copies cell's visual subtree, including the cell
            // itself.
            var stack = new System.Collections.Generic.Stack<DependencyObject>();
            if (cellC != null) stack.Push(cellC);
            while (stack.Count > 0)
            {
                var cur = stack.Pop();
                // Only Control and Border backgrounds are inspected. Other brush-bearing elements
                // are not counted.
                Brush bg = (cur as Control)?.Background ?? (cur as Border)?.Background;
                // Any solid brush with a non-zero alpha counts, however faint, so a single tinted
                // layer fails the check.
                if (bg is SolidColorBrush sc && sc.Color.A > 0) colorCount++;
                int cc = 0;
                // If GetChildrenCount throws, the node is treated as a leaf and the walk
                // continues.
                try { cc = VisualTreeHelper.GetChildrenCount(cur); } catch { }
                for (int k = 0; k < cc; k++) stack.Push(VisualTreeHelper.GetChild(cur, k));
            }
        }
        Check(checks, "修整17d 份数格子树内不画任何不透明底色（铺满后底色只跟行底；实测亮底对象 " + colorCount + " 个）",
            colorCount == 0);
        // Measured widths are compared with 64 for type and 72 for pages, each within 0.6.
        Check(checks, "修整17 类型/页数列按方案②同步收窄（64 / 60，原 76 / 64；页数 72＝V4.9 修2 列宽实测后微调，见 V44Tests 修整2 那条报备）",
            typCol != null && pgCol != null && Math.Abs(typCol.ActualWidth - 64) < 0.6
            && Math.Abs(pgCol.ActualWidth - 72) < 0.6);

        // 列头中英文各渲一遍，判定单行
        foreach (var docLang in new[] { AppLanguage.ZhCN, AppLanguage.EnUS })
        {
            // Switching the language relabels the headers, so each pass re-lays out at 1120 before
            // measuring.
            App.ApplyLanguage(docLang);
            w.UpdateLayoutForTest(1120, 660);
            // Headers whose content is an empty string are skipped. Only text blocks with a
            // measured height are kept.
            var hs = FindByType(layout, typeof(DataGridColumnHeader)).Cast<DataGridColumnHeader>()
                .Where(h => !(h.Content is string) || !string.IsNullOrEmpty(h.Content as string))
                .SelectMany(h => FindByType(h, typeof(TextBlock)).Cast<TextBlock>())
                .Where(t => t.ActualHeight > 0).ToList();
            // A header text block taller than 22.5 is treated as wrapped onto a second line. At
            // least six must be measured, and the label lists up to four offenders.
            Check(checks, "修整16② 列头" + (docLang == AppLanguage.EnUS ? "英文" : "中文")
                + "实测单行（offender=" + string.Join("，", hs.Where(t => t.ActualHeight > 22.5)
                    .Select(t => "\"" + t.Text + "\"高" + t.ActualHeight.ToString("0.#")).Take(4)) + "）",
                hs.Count >= 6 && hs.Where(t => t.ActualHeight > 22.5).Count() == 0);
        }
        // Restores Chinese and lays out twice, as at the top of the viewport loop, before the
        // final lookups.
        App.ApplyLanguage(AppLanguage.ZhCN);
        w.UpdateLayoutForTest(1120, 660);
        w.UpdateLayoutForTest(1120, 660);
        // 回归：页码范围列输入框仍在位
        var rangeBox = FindByType(layout, typeof(TextBox)).Cast<TextBox>()
            .FirstOrDefault(t => Equals(t.Name, "RangeBox"));
        // The range box is found by its element name RangeBox. The watermark lookup uses row 0.
        Check(checks, "修整7/12 回归：页码范围列输入框与水印仍在位（水印随值显隐）",
            rangeBox != null && FindWatermark(layout, rows[0], grid) != null);

        // Returns the descriptive text and the verdict list together.
        return Tuple.Create(sb.ToString(), checks);
    }

    /// <summary>参数「修改」按钮（样式 BtnEdit）。</summary>
    private static Button? FindRowEditButton(DependencyObject root)
        => FindByType(root, typeof(Button)).Cast<Button>().FirstOrDefault(
            b => b.Style != null && Equals(b.Style, Application.Current.TryFindResource("BtnEdit")));
}
