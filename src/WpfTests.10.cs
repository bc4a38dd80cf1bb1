/*
 * Renders the main and history pages of MainWindow off-screen at several window sizes, in light
 * and dark themes and in Chinese and English, then writes images and text verdicts.
 * RenderScaledWindows drives the run. It builds a fresh window for each case, fills it through
 * NewRow, and hands it to RenderWindow or Snap. For the wide history page it also appends
 * GridLineProbe's measurement, which rasterizes the grid through RenderPixelsAt and scans
 * luminance for continuous dark border lines. NameCellTooltipRender checks that a long file name
 * is trimmed on one line and carries a full-name tooltip. On the normal path, theme and language
 * are global App state and end reset to light and Chinese.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using BatchPrintCN.Core;

namespace BatchPrintCN
{
    /// <summary>
    /// 无窗口 UI 回归检查
    /// </summary>
    public static partial class WpfTests
    {
        /// <summary>
        /// Returns the first CheckBox named "HeaderCheck" in the order FindByType yields them, or
        /// null when there is none.
        /// </summary>
        private static CheckBox? FindHeaderCheck(DependencyObject root)
        {
            foreach (CheckBox cb in FindByType(root, typeof(CheckBox)))
                if (cb.Name == "HeaderCheck")
                    return cb;
            return null;
        }

        /// <summary>
        /// 模拟「用户点表头框」：先翻值，再触发 Click。
        /// </summary>
        private static void ClickHeaderLikeUser(CheckBox cb)
        {
            // Steps the tri-state value the way a click would: null becomes true, true becomes
            // false, and false becomes null. Setting IsChecked does not raise Click, so the next
            // line raises it by hand, and Click handlers see the already-changed value.
            cb.IsChecked = cb.IsChecked == null ? true : cb.IsChecked == true ? false : (bool?)null;
            cb.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        /// <summary>某一行里表头为 header 的那一列的单元格</summary>
        private static DataGridCell? CellOf(DependencyObject root, RowVm row, DataGrid grid, string header)
        {
            // A row that has no realized container under root yields null.
            var rc = RowContainer(root, row);
            if (rc == null) return null;
            // Keeps the collection position of the last column whose Header equals header. Equals
            // compares objects, so a non-string header never matches.
            int disp = -1;
            for (int i = 0; i < grid.Columns.Count; i++)
                if (Equals(grid.Columns[i].Header, header)) disp = i;
            if (disp < 0) return null;
            // Matches that position against each cell's column DisplayIndex and returns null when
            // no cell matches.
            return FindByType(rc, typeof(DataGridCell)).Cast<DataGridCell>()
                .FirstOrDefault(c => c.Column != null && c.Column.DisplayIndex == disp);
        }

        /// <summary>
        /// 表格横向滚动实效：内容宽度 > 视口 且 滚动条最大值 > 0 才算——两个条件缺一不可。
        /// </summary>
        private static bool HScrollActive(DataGrid grid, out double content, out double viewport)
        {
            // The outs are set first, so a null grid returns false with 0 and 0.
            content = 0; viewport = 0;
            if (grid == null) return false;
            // Content width is the sum of the columns' ActualWidth in DIPs.
            content = grid.Columns.Cast<DataGridColumn>().Sum(c => c.ActualWidth);
            viewport = grid.ActualWidth;
            // The derived ScrollViewer with the widest viewport is used. With none found,
            // scrollable is -1 and the check fails.
            var sv = FindDerived(grid, typeof(ScrollViewer)).Cast<ScrollViewer>()
                .OrderByDescending(s => s.ViewportWidth).FirstOrDefault();
            double scrollable = sv == null ? -1 : sv.ScrollableWidth;
            // The 0.5 margin absorbs layout rounding. For example, content 800.3 against viewport
            // 800 does not count as scrolling.
            return scrollable > 0.5 && content > viewport + 0.5;
        }

        /// <summary>
        /// 量化表格横线与列边界竖线的连贯率，返回多行报告。</summary>
        private static string GridLineProbe(DataGrid? grid, double dpi, string tag)
        {
            if (grid == null) return "（历史页表格未取到，跳过连贯率量化）";
            byte[] px = RenderPixelsAt(grid, dpi, out int pw, out int ph);
            // RenderPixelsAt gives at least 1×1 even for an element that was never laid out, so
            // anything under 8 pixels on either side is treated as unlaid.
            if (pw < 8 || ph < 8) return $"{tag} dpi={(int)dpi}：该表格未排版（元素尺寸 {pw}x{ph}），跳过";
            var cardBrush = Application.Current.TryFindResource("CardBgBrush") as SolidColorBrush;
            // Card background luminance uses 0.114/0.587/0.299 weights on B/G/R. It falls back to
            // 255 (white) when the CardBgBrush resource is missing or is not a solid brush.
            int cbg = cardBrush != null
                ? (int)(0.114 * cardBrush.Color.B + 0.587 * cardBrush.Color.G + 0.299 * cardBrush.Color.R)
                : 255;
            // 有效亮度 = 预乘颜色 + 卡片底 × 透明度
            Func<int, int, int> lum = (x, y) =>
            {
                // Pbgra32 is premultiplied with 4 bytes per pixel, row-major. Adding
                // cbg×(255−a)/255 therefore composites onto the card colour: a transparent pixel
                // reads as cbg, and an opaque one as its own luminance.
                int o = (y * pw + x) * 4;
                int a = px[o + 3];
                return (int)(0.114 * px[o] + 0.587 * px[o + 1] + 0.299 * px[o + 2]
                     + cbg * (255 - a) / 255d);
            };
            var samp = new List<int>();
            // Samples every 3rd row and every 7th column. The 95th percentile of the sorted
            // samples is taken as the background, because the bright majority dominates. With 20
            // or fewer samples it defaults to 250.
            for (int y = 0; y < ph; y += 3)
                for (int x = 0; x < pw; x += 7)
                    samp.Add(lum(x, y));
            samp.Sort();
            int bg = samp.Count > 20 ? samp[(int)(samp.Count * 0.95)] : 250;
            if (bg < 40) return $"{tag} dpi={(int)dpi}：该表格整体未着色（无行数据/脱离窗口渲染），跳过量化";
            // A line pixel must be at least 19 levels darker than the background. For example, bg
            // 245 gives a threshold of 227, so luminance 226 or less counts.
            int dark = bg - 18;
            // Scanning skips the outer pixels: x runs from 2 to pw−3 and y from 1 to ph−2, because
            // the upper bounds are exclusive.
            int l0 = 2, l1 = Math.Max(3, pw - 2);
            int y0 = 1, y1 = Math.Max(2, ph - 1);
            // Only rows with a non-zero height count, so an unrealized or collapsed row does not
            // raise the expected line count.
            int rows = FindByType(grid, typeof(DataGridRow)).Cast<DataGridRow>().Count(r => r.ActualHeight > 0);
            var sb = new StringBuilder();
            // anchor starts at −9 so the first qualifying row can never be mistaken for the
            // continuation of a previous one.
            int lines = 0, minCover = 0, jumps = 0, anchor = -9;
            double sumCover = 0, worstCover = 1, sumSpan = 0;
            for (int y = y0; y < y1; y++)
            {
                int hit = 0;
                for (int x = l0; x < l1; x++) if (lum(x, y) < dark) hit++;
                // A pixel row becomes a horizontal-line candidate only when at least 85% of its
                // scanned pixels are dark.
                if ((double)hit / (l1 - l0) < 0.85) continue;
                // anchor moves along every consecutive qualifying row, so a line several pixels
                // thick is counted once.
                if (y == anchor + 1) { anchor = y; continue; }   // 同一谷的连续高点只计一条线
                anchor = y;
                int len = l1 - l0;
                var best = new int[len];
                int lo = 0, jm = 0;
                var vals = new List<int>();
                // For each column it looks up to 2 rows above and below for a pixel darker by more
                // than 1 level. best records where the darkest pixel sits, lo counts columns whose
                // darkest value is dark, and jm counts neighbours whose darkest row differs, which
                // is how a stepped or broken line shows up.
                for (int i = 0; i < len; i++)
                {
                    int cx = l0 + i;
                    int v = lum(cx, y), at = y;
                    foreach (int yy in new[] { y, y - 1, y + 1, y - 2, y + 2 })
                        if (yy >= y0 && yy < y1) { int c = lum(cx, yy); if (c < v - 1) { v = c; at = yy; } }
                    vals.Add(v);
                    best[i] = at;
                    if (v < dark) lo++;
                    if (i > 0 && best[i] != best[i - 1]) jm++;
                }
                lines++;
                double cover = (double)lo / len;
                // minCover counts the measured lines and is the divisor for the averages below.
                sumCover += cover; minCover++; jumps += jm; worstCover = Math.Min(worstCover, cover);
                vals.Sort();
                // Span is the 95th minus the 5th percentile of the per-column darkest values, a
                // measure of brightness unevenness along the line.
                sumSpan += vals[(int)(vals.Count * 0.95)] - vals[(int)(vals.Count * 0.05)];
            }
            double avg = minCover > 0 ? sumCover / minCover : 0;
            double span = minCover > 0 ? sumSpan / minCover : 0;
            // The verdict needs at least 3 lines when data rows exist (2 otherwise), average
            // coverage of at least 97%, at most 3 jumps in total, and an average span of at most
            // 45.
            bool ok = lines >= (rows > 0 ? 3 : 2) && avg >= 0.97 && jumps <= 3 && span <= 45;
            string cal = dpi >= 110 ? "真机口径" : "对照档（96 重采样，跳变数不可比）";
            sb.AppendLine($"{tag} dpi={(int)dpi}（{cal}）底色亮度={bg} 暗阈={dark}{(rows == 0 ? " 无数据行，只量列头线与外框" : "")}｜横线 {lines} 条；平均覆盖率 {avg:P1}（最差 {worstCover:P1}）；最暗行跳变合计 {jumps} 次；平均起伏 {span:0} → {(ok ? "判定：连贯" : "判定：不连贯")}");
            int bandTop = y0, bandBot = y1 - 1;
            // The vertical scan is limited to the band covering the data rows. It runs from the
            // top of the highest row to the top of the lowest row plus 36.8 DIP, scaled by dpi/96.
            // For example, rows at 40 and 112 DIP at dpi 120 give bandTop 50 and bandBot 186.
            if (rows > 0)
            {
                var rowYs = new List<double>();
                foreach (DataGridRow dr in FindByType(grid, typeof(DataGridRow)).Cast<DataGridRow>().Where(row => row.ActualHeight > 0))
                {
                    // A row whose transform throws is left out of the band.
                    try { rowYs.Add(dr.TransformToAncestor(grid).Transform(new Point(0, 0)).Y); } catch { }
                }
                if (rowYs.Count > 0)
                {
                    bandTop = Math.Max(y0, (int)Math.Floor(rowYs.Min() * dpi / 96d));
                    bandBot = Math.Min(y1 - 1, (int)Math.Ceiling((rowYs.Max() + 36.8) * dpi / 96d));
                }
            }
            int altHit = 0; double altWorst = 1;
            // Whole-width comparison scan: every pixel column with at least 80% dark coverage
            // inside the band counts toward altHit, which only appears in the report.
            for (int x = l0; x < l1; x++)
            {
                int hit = 0;
                for (int y = bandTop; y <= bandBot; y++) if (lum(x, y) < dark) hit++;
                double cov = (double)hit / Math.Max(1, bandBot - bandTop + 1);
                if (cov >= 0.8) { altHit++; if (cov < altWorst) altWorst = cov; }
            }
            var same = new List<int>();
            // Each wide-enough cell's right edge is converted to a pixel x as round((left + width
            // − 0.25) × dpi/96), and duplicates are dropped. For example, a cell at 100 DIP with
            // width 80 at dpi 120 gives round(224.69) = 225.
            foreach (var c in FindByType(grid, typeof(DataGridCell)).Cast<DataGridCell>().Where(cc => cc.ActualWidth > 4))
            {
                try
                {
                    var tp = c.TransformToAncestor(grid).Transform(new Point(0, 0));
                    int xx = (int)Math.Round((tp.X + c.ActualWidth - 0.25) * dpi / 96d);
                    if (xx > l0 && xx < l1 && !same.Contains(xx)) same.Add(xx);
                }
                catch { }
            }
            same.Sort();
            int sameHit = 0; double sameWorst = 1;
            // Each boundary is tested at x−1, x and x+1, and the best coverage of the three
            // counts. This tolerates one pixel of rounding. A boundary counts as continuous at 80%
            // or more.
            foreach (int xx in same)
            {
                double cov = 0;
                for (int dx = -1; dx <= 1; dx++)
                {
                    int a = xx + dx;
                    if (a <= l0 || a >= l1) continue;
                    int hit = 0;
                    for (int y = bandTop; y <= bandBot; y++) if (lum(a, y) < dark) hit++;
                    double c = (double)hit / Math.Max(1, bandBot - bandTop + 1);   // 容差窗口内的最热一列
                    if (c > cov) cov = c;
                }
                if (cov >= 0.8) { sameHit++; if (cov < sameWorst) sameWorst = cov; }
            }
            // The expected number of continuous boundaries is the column count minus 2, with a
            // floor of 1.
            int colN = Math.Max(1, grid.Columns.Count - 2);
            // With no realized data rows there is no band to measure, so only the horizontal
            // result is returned.
            if (rows == 0)
            {
                sb.AppendLine("    竖线：无数据行可量（历史页的行数据是异步加载的，无窗口自检里停在\"加载中…\"）→ 竖线观感列入真机复验；两页共用同一份 GridCellLine/GridRowLine 样式对象已由断言卡住");
                return sb.ToString();
            }
            // sameWorst only tracks boundaries that already passed 80%, so the 90% bar here is
            // stricter than the per-boundary test.
            bool okV = sameHit >= colN && sameWorst >= 0.9;
            sb.AppendLine($"    竖线（列边界口径）{sameHit}/{same.Count} 条连续（列数 {grid.Columns.Count}，数据行带 y={bandTop}..{bandBot}，边界上最差覆盖 {(sameHit > 0 ? sameWorst.ToString("P1") : "—")}）→ {(okV ? "竖线判定：连贯" : "竖线判定：不连贯（应≥" + colN + " 条）")}");
            sb.AppendLine($"    （同幅对照：整幅扫描另计 {altHit} 条暗列、最差覆盖 {(altHit > 0 ? altWorst.ToString("P1") : "—")}，多出来的是参数列「修改」按钮自带的 Element Plus 竖边，不是列分隔线）");
            return sb.ToString();
        }

        private static byte[] RenderPixelsAt(FrameworkElement el, double dpi, out int pw, out int ph)
        {
            double k = dpi / 96.0;
            // Pixel size is ceil(DIP size × dpi/96), at least 1. For example, 300 DIP at dpi 120
            // gives 375 pixels. The element is drawn at its current layout, with a stride of 4
            // bytes per pixel.
            pw = Math.Max(1, (int)Math.Ceiling(el.ActualWidth * k));
            ph = Math.Max(1, (int)Math.Ceiling(el.ActualHeight * k));
            var rtb = new RenderTargetBitmap(pw, ph, dpi, dpi, PixelFormats.Pbgra32);
            rtb.Render(el);
            var px = new byte[pw * ph * 4];
            rtb.CopyPixels(px, pw * 4, 0); return px;
        }

        /// <summary>主页、历史页在多种窗口尺寸、深浅主题与中英文下出图并写自检记录</summary>
        internal static int RenderScaledWindows(string log)
        {
            // fail is OR-ed with each step's result, so any non-zero step leaves the total
            // non-zero.
            int fail = 0;
            try
            {
                // A directory under the temp path, made unique with a new GUID, is passed to
                // NewRow for every row in this run.
                string dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Fix2Png-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                // Theme and language are applied before any window is constructed, so every window
                // below starts from light and Chinese.
                App.ApplyTheme(AppTheme.Light);
                App.ApplyLanguage(AppLanguage.ZhCN);
                var mainSizes = new[]
                {
                    new { W = 1260, H = 820, N = "主页缩放-宽.png" },
                    new { W = 1120, H = 700, N = "主页缩放-中.png" },
                    new { W = 960, H = 660, N = "主页缩放-最小.png" },
                };
                foreach (var size in mainSizes)
                {
                    // Each size gets a new window with four rows, one of them a very long name, so
                    // trimming is exercised at narrow widths.
                    var win = new MainWindow();
                    NewRow(win, dir, "合同.pdf");
                    NewRow(win, dir, "发票.pdf");
                    NewRow(win, dir, "关于2026年度全校信息化设备采购与运维服务招标技术要求说明书-终稿第三版-含附件清单.pdf");
                    NewRow(win, dir, "说明书.pdf");
                    fail |= RenderWindow("主页缩放" + size.W + "自检.txt", size.N, win, size.W, size.H,
                        new[] { "Grid", "BtnAddFiles", "PrinterBox", "BtnPrintSetup", "BtnStart", "BtnStop" }, 150, null);
                }
                var historySizes = new[]
                {
                    new { W = 1260, H = 820, N = "历史页缩放-宽.png" },
                    new { W = 960, H = 660, N = "历史页缩放-最小.png" },
                };
                foreach (var size in historySizes)
                {
                    var win = new MainWindow();
                    // The history panel is shown and laid out at the target size before the
                    // HistoryPage and its Grid are looked up in the visual tree.
                    win.ShowPanelForTest("history");
                    win.UpdateLayoutForTest(size.W, size.H);
                    var page = FindByType(win.Content as FrameworkElement, typeof(HistoryPage)).Cast<HistoryPage>().FirstOrDefault();
                    var grid = page == null ? null : page.FindName("Grid") as DataGrid;
                    fail |= RenderWindow("历史页缩放" + size.W + "自检.txt", size.N, win, size.W, size.H, new string[0], 150, null);
                    // Only the widest history case is probed, at dpi 120, and the result is
                    // appended to a report in the application directory.
                    if (size.W >= 1260 && grid != null)
                        File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "修整14边框连贯-历史页实测.txt"),
                            GridLineProbe(grid, 120, "历史页（二批口径，库内真实行数据，dpi=120）") + Environment.NewLine);
                }
                fail |= NameCellTooltipRender(log);

                // Light and dark get the same three rows. Each theme is applied before its window
                // is built, and light is restored afterwards.
                App.ApplyTheme(AppTheme.Light);
                var light = new MainWindow();
                NewRow(light, dir, "甲.pdf");
                NewRow(light, dir, "乙.pdf");
                NewRow(light, dir, "丙.pdf");
                light.UpdateLayoutForTest();
                string lightShot = Snap(light.FindName("Grid") as DataGrid, "边框连贯特写-浅色.png");
                App.ApplyTheme(AppTheme.Dark);
                var darkWin = new MainWindow();
                NewRow(darkWin, dir, "甲.pdf");
                NewRow(darkWin, dir, "乙.pdf");
                NewRow(darkWin, dir, "丙.pdf");
                darkWin.UpdateLayoutForTest();
                string darkShot = Snap(darkWin.FindName("Grid") as DataGrid, "边框连贯特写-深色.png");
                App.ApplyTheme(AppTheme.Light);
                // Snap signals failure by returning its failure marker string, which is compared
                // literally here.
                bool shotFailed = lightShot == "(截图失败)" || darkShot == "(截图失败)";
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "V44修整渲染自检.txt"),
                    "边框特写：" + lightShot + " / " + darkShot + (shotFailed ? " 判定：失败" : " 判定：通过")
                    + "（连贯率数字见 修整14边框连贯定位.txt）" + Environment.NewLine);
                if (shotFailed) fail |= 1;

                // English is checked only at the minimum size, with a very long name. Chinese is
                // restored before returning.
                App.ApplyLanguage(AppLanguage.EnUS);
                var en = new MainWindow();
                NewRow(en, dir, "Contract-2026-school-wide-informization-equipment-procurement-and-maintenance-tender-technical-specifications-final-draft-v3.pdf");
                NewRow(en, dir, "Invoice.pdf");
                fail |= RenderWindow("主页缩放英文最小自检.txt", "主页缩放-最小-英文.png", en, 960, 660,
                    new[] { "Grid", "BtnAddFiles", "PrinterBox", "BtnPrintSetup", "BtnStart", "BtnStop" }, 150, null);
                var enHistory = new MainWindow();
                enHistory.ShowPanelForTest("history");
                fail |= RenderWindow("历史页缩放英文最小自检.txt", "历史页缩放-最小-英文.png", enHistory, 960, 660, new string[0], 150, null);
                App.ApplyLanguage(AppLanguage.ZhCN);
                return fail;
            }
            catch (Exception ex)
            {
                // On an exception, FailWith produces the result, and theme and language stay as
                // they were when the exception was thrown.
                return FailWith(log, ex);
            }
        }

        /// <summary>长文件名单元格：截断、省略号与悬浮全名提示的判定</summary>
        private static int NameCellTooltipRender(string log)
        {
            // The report is overwritten on each run as UTF-8 with a BOM, on both the success and
            // the failure path.
            string report = Path.Combine(AppContext.BaseDirectory, "文件名悬浮全名判定.txt");
            var sb = new StringBuilder();
            try
            {
                string dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Tip-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                App.ApplyTheme(AppTheme.Light);
                var win = new MainWindow();
                NewRow(win, dir, "合同.pdf");
                RowVm longRow = NewRow(win, dir, "关于2026年度全校信息化设备采购与运维服务招标技术要求说明书-终稿第三版-含附件清单.pdf");
                win.UpdateLayoutForTest();
                var grid = win.FindName("Grid") as DataGrid;
                // The column is located by its localized header text, so this lookup depends on
                // the current language being Chinese.
                var cell = CellOf(win.Content as FrameworkElement, longRow, grid, Res("s.ColName"));
                // The first TextBlock found in the cell is taken to be the displayed name.
                var text = cell == null ? null : FindByType(cell, typeof(TextBlock)).Cast<TextBlock>().FirstOrDefault();
                string? tip = text == null ? null : text.ToolTip as string;
                sb.AppendLine("文件名单元格宽=" + (cell != null ? cell.ActualWidth.ToString("0.#") : "—")
                    + " 文字实测宽=" + (text != null ? text.ActualWidth.ToString("0.#") : "—")
                    + " 折行=" + (text != null && text.TextWrapping != TextWrapping.NoWrap)
                    + " 省略号=" + (text != null && text.TextTrimming == TextTrimming.CharacterEllipsis));
                sb.AppendLine("提示框：内容=完整文件名 " + (!string.IsNullOrEmpty(tip) && tip == longRow.Name)
                    + "；首次延迟(ms)=" + (text != null ? ToolTipService.GetInitialShowDelay(text).ToString() : "—")
                    + "；位置=" + (text != null
                        ? ToolTipService.GetPlacement(text).ToString() + " + 下压" + ToolTipService.GetVerticalOffset(text)
                        : "—"));
                string shot = Snap(cell, "文件名截断特写.png");
                sb.AppendLine("出图：" + shot + "（截断观感）+ 主页缩放-*.png（整表）；提示框本体抓不到——ToolTip 不允许有父级、真机弹出时是独立 Popup 窗口，无窗口自检渲染不到，观感列入需求方真机复验清单");
                // A pass needs all of the following: the tooltip equals the full name, a 1000 ms
                // initial delay, Right placement, a vertical offset of 14, NoWrap, text no wider
                // than the cell plus 0.5, and a successful screenshot. Ellipsis is reported but
                // not required.
                bool pass = text != null && tip == longRow.Name
                    && ToolTipService.GetInitialShowDelay(text) == 1000
                    && ToolTipService.GetPlacement(text) == PlacementMode.Right
                    && ToolTipService.GetVerticalOffset(text) == 14
                    && text.TextWrapping == TextWrapping.NoWrap
                    && cell != null && text.ActualWidth <= cell.ActualWidth + 0.5
                    && shot != "(截图失败)";
                sb.AppendLine(pass ? "判定：通过" : "判定：失败");
                File.WriteAllText(report, sb.ToString(), new UTF8Encoding(true));
                return pass ? 0 : 1;
            }
            catch (Exception ex)
            {
                // Any exception is written with its stack trace to the same report and counts as a
                // failure.
                sb.AppendLine("渲染失败").AppendLine(ex.ToString());
                File.WriteAllText(report, sb.ToString(), new UTF8Encoding(true));
                return 1;
            }
        }

        /// <summary>
        /// 把一块像素区域的不透明占比与颜色众数报成字符串。
        /// </summary>
        private static string RegionPixelFacts(byte[] buf, int pw, int ph, System.Windows.Media.Color bg, int x0, int y0, int x1, int y1)
        {
            var hist = new Dictionary<uint, int>();
            int opaque = 0, n = 0;
            // The rectangle is inclusive and clamped to the buffer, so a rectangle entirely
            // outside yields n = 0 and the empty-region text.
            for (int y = Math.Max(0, y0); y <= Math.Min(ph - 1, y1); y++)
                for (int x = Math.Max(0, x0); x <= Math.Min(pw - 1, x1); x++)
                {
                    int o = (y * pw + x) * 4, a = buf[o + 3];
                    // Premultiplied pixels are composited onto bg by adding bg × (255−a)/255.
                    // Min(255) later clamps any overflow.
                    int b = buf[o]     + bg.B * (255 - a) / 255;
                    int g = buf[o + 1] + bg.G * (255 - a) / 255;
                    int r = buf[o + 2] + bg.R * (255 - a) / 255;
                    if (a == 255) opaque++;
                    n++;
                    // The key packs B<<16 | G<<8 | R, so the printed hex reads BBGGRR. For
                    // example, opaque pure red prints as #0000FF.
                    uint key = (uint)(Math.Min(255, b) << 16 | Math.Min(255, g) << 8 | Math.Min(255, r));
                    hist[key] = (hist.TryGetValue(key, out var c) ? c : 0) + 1;
                }
            if (n == 0) return "(空区域)";
            // Reports the six most frequent composited colours with their counts.
            var top = string.Join(" ", hist.OrderByDescending(kv => kv.Value).Take(6)
                .Select(kv => $"#{kv.Key:X6}×{kv.Value}"));
            return $"不透明 {opaque}/{n}（{100.0 * opaque / n:0.0}%）众数 {top}";
        }

        /// <summary>
        /// 遍历可视树，逐个列出亮色实底的元素（按钮与复选框不计），返回个数。
        /// </summary>
        private static int CountLightBackgrounds(DependencyObject node, StringBuilder sb, string indent)
        {
            // Buttons and checkboxes return before recursion, so their whole subtrees are skipped.
            if (node is System.Windows.Controls.Primitives.ButtonBase || node is CheckBox) return 0;
            int hit = 0;
            // Only Control and Border backgrounds are inspected. Other element types contribute
            // nothing themselves but are still descended into.
            var bg = (node as Control)?.Background ?? (node as Border)?.Background;
            // A solid brush counts when alpha exceeds 64 and its luminance exceeds 200. For
            // example, #F0F0F0 gives 240 and is counted.
            if (bg is SolidColorBrush s && s.Color.A > 64
                && (0.299 * s.Color.R + 0.587 * s.Color.G + 0.114 * s.Color.B) > 200)   // 亮色
            {
                hit++;
                sb.AppendLine($"{indent}{node.GetType().Name} 亮底={BrushName(s)} 样式={StyleSourceName(node as FrameworkElement)}");
            }
            int n = 0;
            // A node whose child count cannot be read is treated as a leaf.
            try { n = VisualTreeHelper.GetChildrenCount(node); } catch { n = 0; }
            for (int i = 0; i < n; i++)
                hit += CountLightBackgrounds(VisualTreeHelper.GetChild(node, i), sb, indent + "  ");
            return hit;
        }

        /// <summary>一个样式落到哪条资源键（读不到就报原始值）</summary>
        private static string StyleSourceName(FrameworkElement? el)
        {
            var st = el?.Style;
            if (st == null) return "(无样式)";
            // Searches only the keys enumerated by Application.Current.Resources.Keys, matching by
            // reference. Otherwise it falls back to the style's TargetType and its BasedOn
            // TargetType.
            foreach (var key in System.Windows.Application.Current.Resources.Keys)
                if (ReferenceEquals(System.Windows.Application.Current.Resources[key], st))
                    return "app键=" + key;
            return st.TargetType.Name + (st.BasedOn != null ? "←BasedOn:" + st.BasedOn.TargetType.Name : "");
        }

        /// <summary>给一画刷取个可读名</summary>
        private static string BrushName(System.Windows.Media.Brush? b)
        {
            if (b == null) return "(null)";
            // Solid brushes print as #RRGGBB/a plus alpha, and other brushes by type name.
            if (b is SolidColorBrush s) return $"#{s.Color.R:X2}{s.Color.G:X2}{s.Color.B:X2}/a{s.Color.A}";
            return b.GetType().Name;
        }

        /// <summary>某个资源键在当前资源字典里解到哪个画刷（读不到就报原始值）</summary>
        private static string ResolvedBrushName(string key)
        {
            try
            {
                // When nothing is found or there is no Application, the result is "(null)" plus
                // the not-found note. A found resource that is not a brush prints "(null)" alone.
                object? o = System.Windows.Application.Current == null ? null
                    : System.Windows.Application.Current.TryFindResource(key);
                return BrushName(o as System.Windows.Media.Brush) + (o == null ? "(未找到)" : "");
            }
            catch (Exception ex) { return "(取失败:" + ex.GetType().Name + ")"; }
        }
    }
}
