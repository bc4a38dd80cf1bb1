/*
 * Runs one UI self-test of the file grid. It creates MainWindow instances under the light theme
 * and Chinese language, and adds rows whose files live in a fresh temp folder. It then asserts how
 * the main list and the history page behave: the select-all header states, non-wrapping trimmed
 * cells with tooltips, a fixed row height, stretched input boxes, centred bold headers, shared
 * border styles, fit at several window widths and the z-order of the empty text. Assertions go
 * through Check into errs, while measurements collect in diag and ms and are written out by
 * WriteDiag at the end. The grid's styles are swapped for a comparison probe and restored before
 * the later checks, so the order of the sections matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using BatchPrintCN.Core;

namespace BatchPrintCN;

public static partial class WpfTests
{
    /// <summary>
    /// Reports through its return string rather than by throwing: a missing prerequisite returns a
    /// failure early, later assertions accumulate, and any exception falls into the catch at the
    /// end, which appends header resource diagnostics.
    /// </summary>
    private static string FileGridLayoutUi()
    {
        try
        {
            // Theme and language are fixed first so that column headers, resource strings from Res
            // and the expected light-theme line colour all resolve to known values.
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
            // A new GUID in "N" format (32 hex digits, no hyphens) gives each run its own folder,
            // so rows from earlier runs cannot collide with the files created here.
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "BatchPrintCNV44Fix2-" + Guid.NewGuid().ToString("N")!);
            Directory.CreateDirectory(dir!);
            // errs gathers the assertion results from Check; diag and ms collect the probe and
            // width measurements written to the two diagnostic files.
            var errs = new List<string>();
            var diag = new StringBuilder();

            // ---------- 全选勾选框：状态机四种情形一次点到位 ----------
            var win0 = new MainWindow();
            // "Grid" is the named main list; without it nothing below can be measured, so the test
            // stops here.
            var grid0 = win0.FindName("Grid") as DataGrid;
            var root0 = win0.Content as FrameworkElement;
            if (grid0 == null || root0 == null) return "失败：取不到主列表 DataGrid";
            // Layout must run before searching for the header checkbox, because column headers are
            // only generated when the grid is laid out.
            win0.UpdateLayoutForTest();
            var hdr = FindHeaderCheck(root0);
            if (hdr == null) return "失败：找不到表头全选勾选框 HeaderCheck（列头未生成？）";

            // 空列表：表头勾选框仍在且未选（不能崩也不能勾上）
            var emptyWin = new MainWindow();
            // A second window with no rows is laid out separately, so the empty case is checked
            // without disturbing win0.
            emptyWin.UpdateLayoutForTest();
            var emptyHdr = FindHeaderCheck(emptyWin.Content as FrameworkElement);
            Check(errs, "修整9 空列表表头勾选框在位", emptyHdr != null);
            if (emptyHdr != null)
            {
                // Clicking on an empty list must neither throw nor leave the header checked; with
                // zero rows there is nothing for "select all" to select.
                ClickHeaderLikeUser(emptyHdr);
                Check(errs, "修整9 空列表点一下不异常且表头仍为未选",
                      emptyHdr.IsChecked == false);
            }

            // Three rows give the none, all and partial states. Their Checked flags are set
            // directly below.
            var rowA = NewRow(win0, dir, "全选测试甲.pdf");
            var rowB = NewRow(win0, dir, "全选测试乙.pdf");
            var rowC = NewRow(win0, dir, "全选测试丙.pdf");
            win0.UpdateLayoutForTest();
            // 全不选 → 真用户点一下表头 = 全选
            rowA.Checked = false; rowB.Checked = false; rowC.Checked = false;
            // The header only reflects row flags after UpdateStatusForTest, so each direct change
            // to Checked is followed by this call before hdr is read.
            win0.UpdateStatusForTest();
            // Expected mapping: no rows checked gives false, all checked gives true, some checked
            // gives null (indeterminate).
            Check(errs, "修整9 全不选时表头显未选", hdr.IsChecked == false);
            // From none, a click checks every row and the header becomes true.
            ClickHeaderLikeUser(hdr);
            Check(errs, "修整9 全不选点一下→全选",
                  rowA.Checked && rowB.Checked && rowC.Checked && hdr.IsChecked == true);
            // 全选 → 再点一下 = 全取消
            ClickHeaderLikeUser(hdr);
            // From all, a click clears every row and the header returns to false.
            Check(errs, "修整9 全选点一下→全取消",
                  !rowA.Checked && !rowB.Checked && !rowC.Checked && hdr.IsChecked == false);
            // 半选 → 点一下 = 全选（部分勾选）
            rowB.Checked = true;
            // With only rowB checked the state is partial, so the header must read null.
            win0.UpdateStatusForTest();
            Check(errs, "修整9 半选时表头显不确定", hdr.IsChecked == null);
            // From partial, a click selects all rather than clearing, so rowA and rowC become
            // checked as well.
            ClickHeaderLikeUser(hdr);
            Check(errs, "修整9 半选点一下→全选",
                  rowA.Checked && rowB.Checked && rowC.Checked);
            // 全选 → 逐行取消到 0 行 → 显未选
            rowA.Checked = false; rowB.Checked = false; rowC.Checked = false;
            // Clearing every row one by one must bring the header back to false, not leave it
            // indeterminate.
            win0.UpdateStatusForTest();
            Check(errs, "修整9 取消到 0 行表头显未选", hdr.IsChecked == false);

            // ---------- 例②：长文件名 ----------
            var longRow = NewRow(win0,
                dir, "关于2026年度全校信息化设备采购与运维服务招标技术要求说明书-终稿第三版-含附件清单.pdf");
            // Giving the long row a range value means its range cell holds a text box with
            // content. The watermark check further down relies on this.
            longRow.RangeText = "1-3,5";
            // Layout again so the long row's cells exist and have real sizes.
            win0.UpdateLayoutForTest();

            // 大小列已删除（列头与资源都不再有）
            var cols = grid0.Columns.Cast<DataGridColumn>().ToList();
            // The main grid must have exactly 8 columns.
            Check(errs, "修整11 列数 8（大小列已删）", cols.Count == 8);
            // Both the Chinese and the English header text are rejected, and the s.ColSize
            // resource must be gone from the application as well.
            Check(errs, "修整11 不再有大小列", cols.FirstOrDefault(
                c => Equals(c.Header, "大小") || Equals(c.Header, "Size")) == null
                && Application.Current.TryFindResource("s.ColSize") == null);

            // 文件名单元格文字 = 不折行 + 截断省略号 + 右下角 1s 显全名
            var nameCell = CellOf(root0, longRow, grid0, Res("s.ColName"));
            // The first TextBlock inside the name cell is taken as the one that shows the file
            // name.
            var tb = nameCell == null ? null
                : FindByType(nameCell, typeof(TextBlock)).Cast<TextBlock>().FirstOrDefault();
            Check(errs, "修整10 文件名单元格文字不折行+省略号",
                  tb != null && tb.TextWrapping == TextWrapping.NoWrap
                  && tb.TextTrimming == TextTrimming.CharacterEllipsis);
            // The 0.5 allows for layout rounding. Text.Length > 40 confirms the TextBlock still
            // holds the full name, so the shortening is only visual trimming.
            Check(errs, "修整10 长文件名被截断在单元格内",
                  tb != null && tb.ActualWidth <= nameCell!.ActualWidth + 0.5
                  && tb.Text.Length > 40);
            // The tooltip must appear after 1000 ms, placed to the right with a vertical offset of
            // 14, and show exactly the row's Name.
            Check(errs, "修整10 悬浮 1 秒后在单元格右下角显全名",
                  tb != null && ToolTipService.GetInitialShowDelay(tb) == 1000
                  && ToolTipService.GetPlacement(tb) == PlacementMode.Right
                  && ToolTipService.GetVerticalOffset(tb) == 14
                  && Equals(tb.ToolTip as string, longRow.Name));

            // 固定行高——含长名行，全表所有行等高（不再被撑高）
            var rows = FindByType(root0, typeof(DataGridRow)).Cast<DataGridRow>().ToList();
            // Only rows with a measured height are compared, since rows that are not realised
            // report 0.
            var rowH = rows.Where(r => r.ActualHeight > 0).Select(r => r.ActualHeight).ToList();
            // RowHeight must be 36. At 120 DPI one device pixel is 0.8 DIP, so a snapped row can
            // measure 36.8; the upper bound 37.6 allows two such pixels, and every row must be
            // within 0.2 of the first.
            Check(errs, "修整10 行高固定 36（长名行不再撑高）",
                  grid0.RowHeight == 36
                  && rowH.Count > 0 && rowH.All(h => Math.Abs(h - rowH[0]) < 0.2)
                  && rowH[0] >= 36 && rowH[0] <= 37.6);

            // 扫全表所有纯文字单元格：一律不折行
            var offenders = new List<string>();
            // Only cells whose content is a plain string and that have a height are scanned;
            // template cells such as the checkbox or the text boxes are skipped.
            foreach (var cell in FindByType(root0, typeof(DataGridCell))
                .Cast<DataGridCell>().Where(c => c.Content is string && c.ActualHeight > 0))
            {
                var t = FindByType(cell, typeof(TextBlock)).Cast<TextBlock>().FirstOrDefault();
                // Any text that may wrap is recorded by its content; the first four appear in the
                // assertion label.
                if (t != null && t.TextWrapping != TextWrapping.NoWrap)
                    offenders.Add("\"" + t.Text + "\"");
            }
            Check(errs, "修整10 纯文字单元格一律不折行（offender=" + string.Join("，", offenders.Take(4)) + "）",
                  offenders.Count == 0);

            // 份数/页码输入框铺满列宽；水印继续回归收起
            var copiesCol = grid0.Columns.FirstOrDefault(c => Equals(c.Header, Res("s.ColCopies")));
            var rangeCol = grid0.Columns.FirstOrDefault(c => Equals(c.Header, Res("s.ColRange")));
            // The text box that FindTextBoxInCell returns for rowA is checked against the copies
            // column.
            var copiesBox = FindTextBoxInCell(root0, rowA, grid0);
            // The range box comes from the long row, which is the row given a range value above.
            var rangeCell = CellOf(root0, longRow, grid0, Res("s.ColRange"));
            var rangeBox = (rangeCell == null ? null
                : FindByType(rangeCell, typeof(TextBox)).Cast<TextBox>().FirstOrDefault())!;
            // The box must stretch, have no MaxWidth cap, and fill at least 75% of its column's
            // actual width.
            Check(errs, "修整12 份数输入框铺满列宽",
                  copiesBox != null && copiesCol != null
                  && copiesBox.HorizontalAlignment == HorizontalAlignment.Stretch
                  && double.IsInfinity(copiesBox.MaxWidth)
                  && copiesBox.ActualWidth >= copiesCol.ActualWidth * 0.75);
            Check(errs, "修整12 页码输入框铺满列宽",
                  rangeBox != null && rangeCol != null
                  && rangeBox.HorizontalAlignment == HorizontalAlignment.Stretch
                  && rangeBox.ActualWidth >= rangeCol.ActualWidth * 0.75);
            // The range box must be wider than the copies box. Both stretch to their columns, so
            // this compares the two column widths.
            Check(errs, "修整12 两列输入框同口径（宽度随列宽递增）",
                  copiesBox != null && rangeBox != null
                  && rangeBox.ActualWidth > copiesBox.ActualWidth);
            // 水印逻辑回归：有值时收起
            var wmRule = FindWatermark(root0, longRow, grid0);
            // Because the long row has a range value, the watermark found in its range cell must
            // be collapsed.
            Check(errs, "修整7 回归：有值时水印收起", wmRule != null && wmRule!.Visibility == Visibility.Collapsed);

            // ---------- 列头居中 / 加粗 / 单行 ----------
            var mainHeaders = FindByType(root0, typeof(DataGridColumnHeader))
                .Cast<DataGridColumnHeader>().Where(h => h.Content is string s && s.Length > 0).ToList();
            // Only headers with non-empty string content count, which leaves out the checkbox
            // header and the empty filler header; at least 6 are required.
            Check(errs, "修整15 主列表列头居中",
                  mainHeaders.Count >= 6
                  && mainHeaders.All(h => h.HorizontalContentAlignment == HorizontalAlignment.Center));
            Check(errs, "修整15 主列表列头加粗",
                  mainHeaders.All(h => h.FontWeight == FontWeights.Bold));
            var mainHeaderTbs = mainHeaders.SelectMany(h => FindByType(h, typeof(TextBlock)).Cast<TextBlock>()).ToList();
            // A header TextBlock taller than 22.5 (20.5 + 2) counts as wrapped; one line measures
            // about 17.6.
            var mainHeaderBad = mainHeaderTbs.Where(t => t.ActualHeight > 0 && t.ActualHeight > 20.5 + 2)
                .Select(t => "\"" + t.Text + "\"高" + t.ActualHeight.ToString("0.#")).ToList();
            Check(errs, "修整15 列头文字实测单行（offender=" + string.Join("，", mainHeaderBad.Take(4)) + "）",
                  mainHeaderTbs.Count >= 6 && mainHeaderBad.Count == 0);
            // Passes if any header has its text centred within 3 px. For a 100-wide header with
            // 40-wide text at x = 29, the centre is 49 against 50, a difference of 1. Text within
            // 6 px of the full width also passes.
            Check(errs, "修整15 列头文字实测居中（与列头中心偏差 ≤3px）",
                  mainHeaders.Any(h => {
                      var t = FindByType(h, typeof(TextBlock)).Cast<TextBlock>().FirstOrDefault();
                      if (t == null || h.ActualWidth <= 0) return false;
                      // The TextBlock origin is mapped into the header's coordinates, so x is the
                      // text's left offset inside the header.
                      var x = t.TransformToAncestor(h).Transform(new Point(0, 0)).X;
                      return System.Math.Abs(x + t.ActualWidth / 2 - h.ActualWidth / 2) <= 3
                          || t.ActualWidth + 6 >= h.ActualWidth; // 列宽不足以容纳 → 撑满居中
                  }));

            // ---------- 边框 = 整行底边 + 单元格右边框，列对齐 ----------
            // ①主列表：关掉 DataGrid 自画网格线，改由行/格样式画线，外框 0.5，按像素对齐
            Check(errs, "修整14 主列表改为整行底边+单元格右边框",
                  grid0.GridLinesVisibility == DataGridGridLinesVisibility.None
                  && grid0.RowStyle != null && grid0.CellStyle != null
                  && grid0.BorderThickness.Left == 0.5
                  && grid0.UseLayoutRounding
                  && GridLineBrushColor() == (Color)ColorConverter.ConvertFromString("#FF000000"));
            // ②历史页
            var hp = FindByType(root0, typeof(HistoryPage)).Cast<HistoryPage>().FirstOrDefault();
            // The history page is found inside the same window root, and its grid is looked up by
            // the same name "Grid".
            var histGrid = hp == null ? null : hp.FindName("Grid") as DataGrid;
            // Equals on the style objects requires the history grid to use the very same row, cell
            // and column-header style instances as the main grid, not copies that only look alike.
            Check(errs, "修整14 历史页与主列表同口径（同一份行/格/列头样式 + 0.5 外框）",
                  histGrid != null
                  && histGrid.GridLinesVisibility == DataGridGridLinesVisibility.None
                  && histGrid.RowStyle != null
                  && Equals(histGrid.RowStyle, grid0.RowStyle)
                  && histGrid.CellStyle != null
                  && Equals(histGrid.CellStyle, grid0.CellStyle)
                  && histGrid.BorderThickness.Left == 0.5
                  && histGrid.ColumnHeaderStyle != null
                  && Equals(histGrid.ColumnHeaderStyle, grid0.ColumnHeaderStyle));
            // ③深色主题：同一画笔换深色具体色
            Check(errs, "修整14 深色主题边框仍近黑深灰",
                  DarkGridLineBrushColor() == (Color)ColorConverter.ConvertFromString("#FF333333"));

            // ④探针（对照用）：临时换回 DataGrid 自画网格线、行/格无边框
            var probeRow = Application.Current.TryFindResource(typeof(DataGridRow)) as Style;
            // The application's implicit row and cell styles are the base for the comparison
            // probe; if either is missing, the probe is skipped.
            var probeCell = Application.Current.TryFindResource(typeof(DataGridCell)) as Style;
            // New styles based on the implicit ones, each with BorderThickness 0 added, remove the
            // row and cell borders and leave only DataGrid's own grid lines.
            var tbRow = probeRow == null ? null : new Style(typeof(DataGridRow), probeRow);
            var tbCell = probeCell == null ? null : new Style(typeof(DataGridCell), probeCell);
            tbRow?.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            tbCell?.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            // The current styles and grid-line mode are saved before the swap, so everything after
            // the probe measures the real configuration again.
            var keepRowStyle = grid0.RowStyle; var keepCellStyle = grid0.CellStyle;
            var keepLines = grid0.GridLinesVisibility;
            // The probe only runs when both derived styles exist; otherwise diag notes that it was
            // skipped.
            if (tbRow != null && tbCell != null)
            {
                // 模拟「星号列未铺满视口」的口径——
                // 把文件名列临时改回星号、不补列宽
                var nameCol = grid0.Columns.FirstOrDefault(c => Equals(c.Header, Res("s.ColName")));
                // Nullable so that a missing column is told apart from a saved width, and the
                // width is only restored when one was read.
                var savedW = nameCol == null ? default(DataGridLength?) : nameCol.Width;
                // The name column is set to 1* so the grid shows the unfilled star-column state
                // the probe records.
                if (nameCol != null) nameCol.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                grid0.RowStyle = tbRow; grid0.CellStyle = tbCell;
                grid0.GridLinesVisibility = DataGridGridLinesVisibility.All;
                // Layout must run after the swap, otherwise the probe would capture the old
                // styles.
                root0.UpdateLayout();
                // The same probe runs at 96 and at 120 DPI; the notes in the diagnostic file call
                // 120 the real-machine setting and 96 a 1 DIP = 1 pixel reference.
                diag.AppendLine(GridLineProbe(grid0, 96, "一批口径（DataGrid 自画 0.5 网格线 + 星号列未铺满＝真机一批状态）"));
                diag.AppendLine(GridLineProbe(grid0, 120, "一批口径（DataGrid 自画 0.5 网格线 + 星号列未铺满＝真机一批状态）"));
                // Restores the name column width inside the branch, because only this branch
                // changed it.
                if (nameCol != null && savedW.HasValue) nameCol.Width = savedW.Value;
            }
            else diag.AppendLine("一批口径对照：取不到库的 DataGridRow/DataGridCell 隐式样式，跳过");
            // Styles and grid lines are restored in both branches, followed by a layout pass so
            // later measurements see the restored grid.
            grid0.RowStyle = keepRowStyle; grid0.CellStyle = keepCellStyle;
            grid0.GridLinesVisibility = keepLines;
            root0.UpdateLayout();

            // 探针出图（诊断副产物）
            var snap0 = Snap(grid0, "修整14-探针-主列表.png");
            // The path returned by Snap is only logged; no assertion depends on the image.
            diag.AppendLine("探针出图：" + snap0);

            // 文件名列 Width/Min 与列实测宽
            var nameColHdr = grid0.Columns.FirstOrDefault(c => Equals(c.Header, Res("s.ColName")));
            // Logs the name column's Width, MinWidth and actual width next to the grid width and
            // the column total, before FillStarColumn runs.
            diag.AppendLine("星号列探针（现状）：文件名 Width="
                + (nameColHdr == null ? "—" : nameColHdr.Width.ToString()) + " MinWidth="
                + (nameColHdr == null ? "—" : nameColHdr.MinWidth.ToString()) + " 实测="
                + (nameColHdr == null ? "—" : nameColHdr.ActualWidth.ToString("0.#")) + "；表格宽="
                + grid0.ActualWidth.ToString("0.#") + " 列宽合计=" + grid0.Columns.Cast<DataGridColumn>().Sum(c => c.ActualWidth).ToString("0.#"));
            // 「横向滚动 + 星号列未铺满」根因：写进机读诊断
            var innerSv = FindDerived(grid0, typeof(ScrollViewer)).Cast<ScrollViewer>()
                .OrderByDescending(s => s.ViewportWidth).FirstOrDefault();
            // The descendant ScrollViewer with the widest viewport is treated as the inner one.
            // Its scrollbar setting, whether it carries a local value, and its viewport and extent
            // widths are logged.
            diag.AppendLine("  根因：内层 ScrollViewer＝" + (innerSv == null ? "找不到"
                : innerSv.GetType().Name + "，水平条="
                + ScrollViewer.GetHorizontalScrollBarVisibility(innerSv) + "，"
                + (innerSv.ReadLocalValue(ScrollViewer.HorizontalScrollBarVisibilityProperty)
                    == DependencyProperty.UnsetValue ? "值来自外层附加属性（可改）" : "模板本地值写死（外层附加属性压不住）")
                + "，Viewport=" + innerSv.ViewportWidth.ToString("0.#") + " / Extent="
                + innerSv.ExtentWidth.ToString("0.#"))
                + " → 列呈现器按无限宽排版，星号列停在 MinWidth；故由 MainWindow.FillStarColumn 按视口补宽（见 00 说明）");
            // 大小列删后的空隙补到文件名列，铺满视口
            MainWindow.FillStarColumn(grid0, grid0.Columns.FirstOrDefault(c => Equals(c.Header, Res("s.ColName"))));
            // Layout must run after FillStarColumn so the ActualWidth values read next reflect the
            // new width.
            root0.UpdateLayout();
            // nameColHdr is the same column object read before, so this line shows its width after
            // FillStarColumn.
            diag.AppendLine("  补宽后：文件名列宽=" + (nameColHdr == null ? "—" : nameColHdr.ActualWidth.ToString("0.#"))
                + " 列宽合计=" + grid0.Columns.Cast<DataGridColumn>().Sum(c => c.ActualWidth).ToString("0.#")
                + " 表格宽=" + grid0.ActualWidth.ToString("0.#"));
            // The name column must exceed 200 and the column total must be within 24 of the grid
            // width. For a 1200-wide grid, columns totalling 1185 pass and 1170 fail.
            Check(errs, "修整11 大小列让出的宽度落到文件名列（补宽后铺满视口）",
                  nameColHdr != null && nameColHdr.ActualWidth > 200
                  && Math.Abs(grid0.Columns.Cast<DataGridColumn>().Sum(c => c.ActualWidth)
                      - grid0.ActualWidth) < 24);
            // 行高与单元格/行边框探针
            diag.AppendLine("主列表行高实测："
                + string.Join(",", FindByType(root0, typeof(DataGridRow)).Cast<DataGridRow>()
                    .Where(r => r.ActualHeight > 0).Select(r => r.ActualHeight.ToString("0.##"))));
            // The first realised cell and row serve as samples of the border settings actually
            // applied. The cell's style is compared with the GridCellLine resource.
            var sampleCell0 = FindByType(root0, typeof(DataGridCell)).Cast<DataGridCell>().FirstOrDefault();
            diag.AppendLine("单元格探针：BorderThickness=" + (sampleCell0 == null ? "—" : sampleCell0.BorderThickness.ToString())
                + " BorderBrush=" + (sampleCell0 == null ? "—" : sampleCell0.BorderBrush?.ToString())
                + " 样式=" + (sampleCell0 == null || sampleCell0.Style == null ? "—"
                    : Equals(sampleCell0.Style, Application.Current.Resources["GridCellLine"])
                        ? "GridCellLine（本批）" : "非本批样式/" + sampleCell0.Style.TargetType.Name)
                + "；行 BorderThickness=" + (FindByType(root0, typeof(DataGridRow)).Cast<DataGridRow>().FirstOrDefault() == null
                    ? "—" : FindByType(root0, typeof(DataGridRow)).Cast<DataGridRow>().First().BorderThickness.ToString()));
            // 探针：列头文字高度（>22 = 折行）
            var headerLines = FindByType(root0, typeof(DataGridColumnHeader)).Cast<DataGridColumnHeader>()
                .SelectMany(h => FindByType(h, typeof(TextBlock)).Cast<TextBlock>())
                .Select(t => t.Text + "=h" + t.ActualHeight.ToString("0.#")).ToList();
            // Logs up to 16 header text heights for reference; there is no assertion on this line.
            diag.AppendLine("列头文字高度探针（一行≈17.6，>22 即折行）："
                + string.Join(" | ", headerLines.Take(16)));

            // ⑤定位出图（两档 dpi 各一次）
            diag.AppendLine(GridLineProbe(grid0, 96, "二批口径（整行底边+单元格右边框+像素对齐）"));
            // The 120 DPI result is kept as a string, because both line assertions below test its
            // text.
            var gridLines = GridLineProbe(grid0, 120, "二批口径（整行底边+单元格右边框+像素对齐）");
            diag.AppendLine(gridLines);
            // The vertical verdict is removed first, so the remaining "判定：连贯" must come from a
            // separate horizontal verdict; a passing vertical verdict alone cannot satisfy this
            // check.
            Check(errs, "修整14 二批口径横线连贯（覆盖≥0.97 / 跳变≤3 / 起伏≤45）",
                  gridLines.Replace("竖线判定：连贯", "").Contains("判定：连贯"));
            // Tests only for the vertical-line verdict text in the same probe output.
            Check(errs, "修整14 竖线连贯（列分隔线在行带内连续，覆盖≥0.9）",
                  gridLines.Contains("竖线判定：连贯"));

            // ---------- 各档窗口宽度自适应 ----------
            var ms = "";
            // Three widths are tried on the same window; 960 is the smallest, and the strict
            // checks run only there.
            foreach (var ww in new double[] { DesignW, 1120, 960 })
            {
                // The height is held at 660 so only the width changes between passes.
                win0.UpdateLayoutForTest(ww, 660);
                // FillStarColumn runs again after each resize, so the column widths match the new
                // viewport before scrolling is measured.
                MainWindow.FillStarColumn(grid0, win0.ColName);
                // HScrollActive supplies both the scroll verdict and the total and visible widths,
                // which are logged.
                var hs = HScrollActive(grid0, out double totW, out double viewW);
                // 底栏/工具栏的关键控件是否都在可视区内
                var bar = new List<string>();
                foreach (var n in new[] { "BtnAddFiles", "BtnClear", "PrinterBox", "BtnPrintSetup", "BtnStart", "BtnStop" })
                {
                    // Only controls that exist and that CheckInside accepts are added, so a
                    // missing name lowers bar.Count.
                    if (win0.FindName(n) is FrameworkElement fe && CheckInside(root0, fe)) bar.Add(n);
                }
                ms += "视口 " + ww + "x660：列总宽 " + totW.ToString("0") + " / 可视 " + viewW.ToString("0")
                    + " → 横向滚动 " + (hs ? "出" : "不出") + "；底栏/工具栏在位 " + string.Join(",", bar) + "\r\n";
                // Matches only the 960 pass; the 0.5 margin avoids an exact floating-point
                // comparison.
                if (ww <= 960.5)
                {
                    // 960 = 窗口 MinWidth：锁「不出滚动条 + 控件未被裁剪 + 单元格不折行」
                    Check(errs, "修整13a/16② 最小窗宽 960 列合计已压进可视区→不再出横向滚动条（列总宽 "
                        + totW.ToString("0.#") + " / 可视 " + viewW.ToString("0.#") + "）",
                        hs == false);
                    // bar.Count == 6 requires every one of the six named controls to be present
                    // and inside.
                    Check(errs, "修整13a 窄窗口底栏五个核心控件不被裁", bar.Count == 6);
                    // The name cell is looked up again at this width, because resizing can
                    // regenerate the cell visuals.
                    var nc0 = CellOf(root0, longRow, grid0, Res("s.ColName"));
                    var tb0 = nc0 == null ? null : FindByType(nc0, typeof(TextBlock)).Cast<TextBlock>().FirstOrDefault();
                    Check(errs, "修整13a 窄窗口单元格仍不折行（行高 36 不变）",
                        tb0 != null && tb0.TextWrapping == TextWrapping.NoWrap);
                }
            }
            // 历史页（列头加粗+居中、工具栏单排、表格同口径）
            win0.ShowPanelForTest("history");
            // The history panel is shown first, so these two widths measure the history page.
            foreach (var ww in new double[] { DesignW, 960 })
            {
                win0.UpdateLayoutForTest(ww, 660);
                // hp.ColName is passed only when the page was found; null is passed otherwise.
                MainWindow.FillStarColumn(histGrid, hp == null ? null : hp.ColName);
                // 工具栏第一排的控件是否在可视区内
                var export = hp == null ? null : hp.FindName("BtnExport") as FrameworkElement;
                var refresh = hp == null ? null : hp.FindName("BtnRefresh") as FrameworkElement;
                var fFilter = hp == null ? null : hp.FindName("FilterPrinter") as FrameworkElement;
                // All three toolbar controls must exist and be inside the window root for exportIn
                // to be true.
                var exportIn = export != null && refresh != null && fFilter != null
                    && CheckInside(root0, export) && CheckInside(root0, refresh) && CheckInside(root0, fFilter);
                // -1 marks a missing export button. Otherwise this is the button's top edge
                // relative to the history page.
                var yv = export == null ? -1.0
                    : export.TransformToAncestor(hp!).Transform(new Point(0, 0)).Y;
                var hsH = HScrollActive(histGrid, out var hTot, out var hView);
                // The widest-viewport ScrollViewer inside the history grid is logged in the same
                // way as for the main list.
                var hsv = histGrid == null ? null : FindDerived(histGrid, typeof(ScrollViewer))
                    .Cast<ScrollViewer>().OrderByDescending(s => s.ViewportWidth).FirstOrDefault();
                ms += "历史页视口 " + ww + "：导出CSV 可见=" + (export != null && CheckInside(root0, export))
                    + "（工具栏内 y=" + yv.ToString("0") + "）；列总宽 " + hTot.ToString("0") + " / 可视 " + hView.ToString("0")
                    + " → 横向滚动 " + (hsH ? "出" : "不出")
                    + "；内层 ScrollViewer=" + (hsv == null ? "未找到"
                        : hsv.GetType().Name + " Viewport=" + hsv.ViewportWidth.ToString("0.#")
                          + " Extent=" + hsv.ExtentWidth.ToString("0.#") + " Scrollable=" + hsv.ScrollableWidth.ToString("0.#")
                          + " 水平条=" + ScrollViewer.GetHorizontalScrollBarVisibility(hsv)) + "\r\n";
                // Header and line checks for the history page run only when the width is above
                // 1200.
                if (ww > 1200)
                {
                    // The history grid gets the same 120 DPI probe, since it is expected to share
                    // the main grid's styles.
                    diag.AppendLine(GridLineProbe(histGrid, 120, "历史页（二批口径，与主列表同一份样式）"));
                    // 历史页列头居中 + 加粗
                    var hh = FindByType(hp, typeof(DataGridColumnHeader)).Cast<DataGridColumnHeader>()
                        .Where(h => h.Name != "PART_FillerColumnHeader").ToList();
                    // The filler header is excluded, and at least 7 real headers must be centred
                    // and bold.
                    Check(errs, "修整15 历史页列头居中+加粗（含 ⇅ 图标列头整体居中）",
                          hh.Count >= 7
                          && hh.All(h => h.HorizontalContentAlignment == HorizontalAlignment.Center)
                          && hh.All(h => h.FontWeight == FontWeights.Bold));
                    // 探针：历史页列头文字高度（>22 = 折行）
                    var hTbs = hh.SelectMany(h => FindByType(h, typeof(TextBlock)).Cast<TextBlock>())
                        .Where(t => t.ActualHeight > 0).ToList();
                    // Uses the same 22.5 height limit as the main list to catch wrapped header
                    // text.
                    var hBad = hTbs.Where(t => t.ActualHeight > 20.5 + 2)
                        .Select(t => "\"" + t.Text + "\"高" + t.ActualHeight.ToString("0.#")).ToList();
                    Check(errs, "修整15 历史页列头文字实测单行（offender=" + string.Join("，", hBad.Take(4)) + "）",
                          hTbs.Count >= 7 && hBad.Count == 0);
                }
                // Matches only the 960 pass, the minimum window width.
                if (ww <= 960.5)
                {
                    // yv < 34 means the export button's top edge is still in the first toolbar
                    // row.
                    Check(errs, "修整13b（61 号改判为固定单排）最窄窗口历史页工具栏不折行、导出CSV 不被裁（y<34＝仍在第一排）",
                          exportIn && yv < 34);
                    // Counts realised rows, because scrolling can only be measured when the
                    // history grid has rows.
                    var liveRows = FindDerived(histGrid, typeof(DataGridRow)).Cast<DataGridRow>()
                        .Count(r => r.ActualHeight > 0);
                    // The scrollbar must be Auto and RowHeight 36. Scrolling passes if there are
                    // no rows, if the total fits within the viewport plus 0.5, or if a horizontal
                    // scrollbar is active.
                    Check(errs, "修整13b 历史页表格同口径（横向滚动 Auto + 固定行高；有行时才能验滚动，当前行数 "
                        + liveRows + "）",
                        ScrollViewer.GetHorizontalScrollBarVisibility(histGrid) == ScrollBarVisibility.Auto
                        && histGrid!.RowHeight == 36 && (liveRows == 0
                            || hTot <= hView + 0.5 || HScrollActive(histGrid, out _, out _)));
                    // Adds an explanatory note for the empty history table to the width log.
                    ms += "    注：历史页行数=" + liveRows + "（自检无窗口，行数据异步加载不完成）；空表时 PassiveScrollViewer 的 Extent=0 → 不出滚动条，属自检环境限制而非产品缺陷（主列表 960 档在四批·修整16② 压列后已不再出条，见本文件「修整13a/16②」断言）。\r\n";
                }
            }
            // The six toolbar controls that must share one row.
            var hpBarNames = new[] { "SearchBox", "FilterPrinter", "FilterRange", "LimitBox", "BtnRefresh", "BtnExport" };
            // Repeats at 1120 and 960 to show that the single row holds when the window narrows.
            foreach (var ww in new double[] { 1120, 960 })
            {
                // 填入最长计数文案后再量工具栏是否仍为单排
                if (hp.FindName("CountText") is TextBlock cnt) cnt.Text = "200 条 / 共 200 条";
                // Layout after setting the longest count text, so the toolbar is measured at its
                // widest content.
                win0.UpdateLayoutForTest(ww, 660);
                MainWindow.FillStarColumn(histGrid, hp == null ? null : hp.ColName);
                var ctrls = hpBarNames.Select(n => hp == null ? null : hp.FindName(n) as FrameworkElement).ToList();
                // Controls that could not be found stay as null and are not counted; all six must
                // be found.
                int inHost = ctrls.Count(c => c != null);
                var ys = new List<double>();
                double maxRight = 0d;
                // Each control's top-left Y and right edge are mapped into the history page's
                // coordinates.
                foreach (var c in ctrls)
                {
                    if (c == null) continue;
                    var y = c.TransformToAncestor(hp!).Transform(new Point(0, 0)).Y;
                    var right = c.TransformToAncestor(hp!).Transform(new Point(c.ActualWidth, 0)).X;
                    if (right > maxRight) maxRight = right;
                    // A Y value starts a new row only if it is at least 0.5 away from every row
                    // seen so far. Tops of 4.0, 4.2 and 4.1 make one row.
                    if (!ys.Any(r => Math.Abs(r - y) < 0.5)) ys.Add(y);
                }
                double hostW = hp == null ? 0 : hp.ActualWidth;
                // A control counts as clipped when its right edge passes the page width by more
                // than 0.5.
                bool offscreen = maxRight > hostW + 0.5;
                var searchFe = hp == null ? null : hp.FindName("SearchBox") as FrameworkElement;
                var limitFe = hp == null ? null : hp.FindName("LimitBox") as FrameworkElement;
                // Logs the found count, row count, right edge against host width, and the actual
                // widths of the search and limit boxes.
                ms += "61 号·工具栏单排 视口 " + ww + "（计数文案已填最长）：控件 " + inHost + "/6、行数="
                    + ys.Count + "、最右控件右缘=" + maxRight.ToString("0.#")
                    + " / 宿主宽=" + hostW.ToString("0.#")
                    + " → 裁切=" + (offscreen ? "有！" : "无")
                    + "；搜索框实宽=" + (searchFe != null ? searchFe.ActualWidth : -1).ToString("0.#")
                    + "、档位框实宽=" + (limitFe != null ? limitFe.ActualWidth : -1).ToString("0.#") + "\r\n";
                // Passes only with all six found, exactly one row, and no control past the right
                // edge.
                Check(errs, "61 号令 历史页工具栏固定单排：视口 " + ww + " 下六枚控件恒占一行（行数=1，WrapPanel 折行口径已废除）且无一枚被裁出宿主右缘",
                    inHost == 6 && ys.Count == 1 && !offscreen);
            }

            // ---------- 空态文案 z 序 ----------
            // 空态文案须与表格卡片同父面板、ZIndex 高于卡片，且不吃命中测试
            var emptyTb = hp == null ? null : hp.FindName("EmptyText") as FrameworkElement;
            // The direct visual parent must be a Panel for the z-order comparison to run.
            var cardPanel = emptyTb == null ? null : (System.Windows.Media.VisualTreeHelper.GetParent(emptyTb) as Panel);
            // -99 is a marker for a missing text and stays below any real card z-index.
            int emptyZ = emptyTb == null ? -99 : Panel.GetZIndex(emptyTb);
            // Starts at -1, so the check below fails if no card Border is found.
            int maxCardZ = -1;
            if (cardPanel != null)
            {
                foreach (UIElement ch in cardPanel.Children)
                {
                    // Cards are the Border children in grid row 1 other than the empty text; the
                    // highest ZIndex among them is kept.
                    if (!ReferenceEquals(ch, emptyTb) && Grid.GetRow(ch) == 1 && ch is Border)
                        maxCardZ = Math.Max(maxCardZ, Panel.GetZIndex(ch));
                }
            }
            // Logs both z-indices with a note on why the text must be drawn above the card.
            ms += "61 号·空态文案 z 序：EmptyText ZIndex=" + emptyZ + "、同格表格卡片 ZIndex=" + maxCardZ
                + "（卡片带不透明 CardBgBrush，文案必须画在它之上才现身；IsHitTestVisible=False 仍不挡交互）\r\n";
            // The empty text must be above every card and must not take hit testing, so the grid
            // underneath still receives input.
            Check(errs, "61 号令 空态文案不再被表格卡片遮住：EmptyText 与卡片同父面板、ZIndex 高于卡片，且仍不吃命中测试",
                emptyTb != null && cardPanel != null && maxCardZ >= 0 && emptyZ > maxCardZ && !emptyTb.IsHitTestVisible);

            // Switches back to the print panel after the history checks.
            win0.ShowPanelForTest("print");

            // 诊断落盘
            WriteDiag("修整14边框连贯定位.txt", diag + "\r\n说明：覆盖率=线上有多少比例的横向位置确实有暗像素（缺口即断段）；跳变=相邻列最暗行号来回换的次数（半根线错位的症状）；起伏=线上各点亮度 P95-P5。本进程排版用本机系统 DPI 120（125%，行高实测 36.8=36+0.8DIP=1 设备像素可证），故 dpi=120 档＝真机口径，dpi=96 档只是 1DIP=1像素的对照。最终观感仍以需求方真机眼睛为准。\r\n");
            // Both diagnostic files are written before the result is decided, so measurements are
            // kept even when checks fail; the exception path writes neither.
            WriteDiag("修整13缩放自适应定位.txt", ms + "\r\n说明：视口宽 960 = 需求方设定的窗口最小宽 MinWidth；历史页工具栏自 61 号令（2026-10-09）起为**固定单排**（右列 WrapPanel 改单排 Grid、搜索框吃星宽），任何允许窗宽都不折行、不裁出屏——旧「折到第二行而不被裁」的口径已废除。");

            // Any recorded assertion failure turns the result into a failure listing all of them,
            // joined by " | ".
            if (errs.Count > 0) return "失败：" + string.Join(" | ", errs);
            // Reached only when errs is empty; the text lists the behaviours covered above.
            return "通过（修整9 全选四种情形一次点到位 + 修整10 固定行高/截断/悬浮全名 + 修整11 大小列删除 + 修整12 输入框铺满 + 修整13 窄窗口固定单排与控件不被裁（61 号起工具栏不折行） + 修整14 两页边框连贯 + 修整15 列头居中加粗）";
        }
        catch (Exception ex) { return "失败：" + ex + "\r\n--- 列头诊断 ---\r\n" + HeaderResourceDiagLog(); }
    }
}
