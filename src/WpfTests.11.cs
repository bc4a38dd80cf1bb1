/*
 * Smoke tests that build a main window under the Light and Dark themes and check the colors a user
 * actually sees: the data row background, file-name text contrast, button text colors and pixels
 * rendered from the grid. DarkThemeColorsUi drives the run. For each theme it applies the theme
 * and Chinese language, then ProbeRowAndButtonColors builds a fresh window, logs resource, brush
 * and pixel facts and collects failed checks, calling CheckButtonContentColor for each listed
 * button. Rendered pixels are composited over the WindowBgBrush color before analysis, so
 * transparent areas read as window background; DominantColor, SnapFlat and SnapFlatGroup share
 * this flattening.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using BatchPrintCN.Core;
using Wpf.Ui.Appearance;

namespace BatchPrintCN
{
    /// <summary>WPF 可视树关键控件烟测（须在 STA）。</summary>
    public static partial class WpfTests
    {
        /// <summary>
        /// Linearizes each sRGB channel, then weights the channels into a 0..1 luminance; black
        /// gives 0 and white gives 1.
        /// </summary>
        private static double RelativeLuminance(Color c)
        {
            var ch = new[] { c.R / 255.0, c.G / 255.0, c.B / 255.0 };
            // Channels at or below 0.03928 are on the linear toe; above it the gamma curve
            // applies. For example, 0x27 = 39/255 ≈ 0.153 becomes ((0.153+0.055)/1.055)^2.4 ≈
            // 0.020.
            for (int i = 0; i < 3; i++) ch[i] = ch[i] <= 0.03928 ? ch[i] / 12.92 : Math.Pow((ch[i] + 0.055) / 1.055, 2.4);
            return 0.2126 * ch[0] + 0.7152 * ch[1] + 0.0722 * ch[2];
        }
        /// <summary>
        /// Ratio runs from 1 (same color) to 21 (white on black: 1.05/0.05); the argument order
        /// does not matter because the larger luminance is swapped to the top. White on #272727
        /// gives 1.05/0.070 ≈ 14.9.
        /// </summary>
        private static double ContrastRatio(Color a, Color b)
        {
            double la = RelativeLuminance(a), lbv = RelativeLuminance(b);
            if (la < lbv) { double t = la; la = lbv; lbv = t; }
            return (la + 0.05) / (lbv + 0.05);
        }
        /// <summary>
        /// Gradients, image brushes and null all yield the fallback, so callers choose a fallback
        /// that makes the later comparison meaningful.
        /// </summary>
        private static Color SolidColorOr(object b, Color fallback) { return b is SolidColorBrush s ? s.Color : fallback; }
        /// <summary>按给定主题建一份主页，落实行底/单元格/按钮前景与渲染像素。</summary>
        private static Tuple<string, List<string>> ProbeRowAndButtonColors(AppTheme th, bool assert)
        {
            var sb = new StringBuilder();
            var bad = new List<string>();
            // A unique temp folder per call keeps the three test rows' file paths from colliding
            // between the Light and Dark passes.
            string dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Fix3-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var w = new MainWindow();
            var r1 = NewRow(w, dir, "甲.pdf"); NewRow(w, dir, "乙.pdf");
            // A very long name is added so the name column has overflowing text in the probe.
            NewRow(w, dir, "关于2026年度全校信息化设备采购与运维服务招标技术要求说明书-终稿第三版.pdf");
            // All later lookups, row heights and pixel offsets assume this fixed layout size.
            w.UpdateLayoutForTest(DesignW, 820);
            var g = w.FindName("Grid") as DataGrid;
            var content = w.Content as FrameworkElement;
            string tag = th == AppTheme.Dark ? "深色" : "浅色";
            sb.AppendLine("— 主题资源层（" + tag + "）WPF-UI 主题=" + (ApplicationThemeManager.GetAppTheme() == Wpf.Ui.Appearance.ApplicationTheme.Dark ? "Dark" : ApplicationThemeManager.GetAppTheme() == Wpf.Ui.Appearance.ApplicationTheme.Light ? "Light" : "Other"));
            foreach (ResourceDictionary md in System.Windows.Application.Current.Resources.MergedDictionaries)
                sb.AppendLine("    合并字典：" + (md.Source != null ? md.Source.OriginalString : "(内联/无Source)"));
            foreach (string key in new[] { "ApplicationBackgroundBrush", "ControlFillColorDefaultBrush", "TextFillColorPrimaryBrush", "TextFillColorSecondaryBrush", "CardBackgroundFillColorDefaultBrush", "TextPrimaryBrush", "GridLineBrush" })
                sb.AppendLine("    键 " + key + " = " + ResolvedBrushName(key));
            // Only the first realized row is inspected. The count on the next line includes only
            // rows with nonzero height, i.e. actually laid out.
            var row1 = FindByType(content, typeof(DataGridRow)).Cast<DataGridRow>().FirstOrDefault();
            sb.AppendLine("— 表格（" + tag + "）行数(已呈现)=" + FindByType(content, typeof(DataGridRow)).Cast<DataGridRow>().Count(r => r.ActualHeight > 0));
            if (row1 != null)
            {
                sb.AppendLine("    DataGrid.Background=" + BrushName(g.Background) + " RowBackground=" + BrushName(g.RowBackground) + " AlternatingRowBackground=" + BrushName(g.AlternatingRowBackground));
                sb.AppendLine("    Row.Background=" + BrushName(row1.Background) + " " + StyleSourceName(row1) + "  Cell.Background=" + BrushName(row1.Background));
                var nameCell = CellOf(content, r1, g, Res("s.ColName"));
                var nameTb = nameCell == null ? null : FindByType(nameCell, typeof(TextBlock)).Cast<TextBlock>().FirstOrDefault();
                sb.AppendLine("    名列 Cell.Background=" + BrushName(nameCell != null ? nameCell.Background : null) + " Cell.Foreground=" + BrushName(nameCell != null ? nameCell.Foreground : null) + " 文字=" + (nameTb != null ? "\"" + nameTb.Text + "\"" : "(无)") + " TextBlock.Foreground=" + BrushName(nameTb != null ? nameTb.Foreground : null) + " " + (nameTb == null ? "(无样式)" : StyleSourceName(nameTb)));
                sb.AppendLine("    行子树里的亮底对象（>200 亮度且 alpha>64；行内「修改」按钮按拍板就是白底控件，不计入）：");
                var sb2 = new StringBuilder();
                // Light objects under the row are both listed in sb2 and counted; the count feeds
                // the dark-theme assertion below.
                int opaqueLight = CountLightBackgrounds(row1, sb2, "      ");
                sb.Append(sb2.Length > 0 ? sb2.ToString() : "      （无）" + Environment.NewLine);
                var px = RenderPixelsAt(g, 120, out int pw, out int ph);
                Color bgc = SolidColorOr((Brush)System.Windows.Application.Current.TryFindResource("WindowBgBrush"), Colors.Black);
                double rw = 0;
                // If the row is not a visual descendant of the grid, the transform throws and the
                // offset stays 0, so sampling starts at the grid's top.
                try { rw = row1.TransformToAncestor(g).Transform(new Point(0, 0)).Y; } catch { }
                // The factor 1.25 is 120/96, converting DIPs to pixels at the dpi passed to
                // RenderPixelsAt. With rw = 32 the band is y = 44..77, skipping 4 pixels at the
                // row's top edge.
                int dy0 = (int)(rw * 1.25) + 4, dy1 = (int)((rw + 30) * 1.25);
                sb.AppendLine("    行带展平取样：文字区 x=40..300 " + RegionPixelFacts(px, pw, ph, bgc, 40, dy0, 300, dy1));
                sb.AppendLine("    行带展平取样：整行 x=40..1200 " + RegionPixelFacts(px, pw, ph, bgc, 40, dy0, Math.Min(pw - 2, 1200), dy1));
                sb.AppendLine("    表格下方空区 y=" + (int)((rw + 130) * 1.25) + " " + RegionPixelFacts(px, pw, ph, bgc, 40, (int)((rw + 130) * 1.25), 1200, (int)((rw + 150) * 1.25)));
                // The most frequent flattened color across the whole row width stands in for the
                // row background, because text pixels are a minority there.
                Color rmode = DominantColor(px, pw, ph, bgc, 40, dy0, Math.Min(pw - 2, 1200), dy1);
                sb.AppendLine("    行带众数色（按 WindowBgBrush 展平后）=" + HexRgb(rmode));
                if (assert)
                {
                    // 数据行底色走 GridRowBgBrush 主题键：深色 #272727，浅色 #FFFFFF
                    Color expB = th == AppTheme.Dark ? Color.FromRgb(0x27, 0x27, 0x27) : Color.FromRgb(0xFF, 0xFF, 0xFF);
                    Color actB = SolidColorOr(row1.Background, Colors.Black);
                    Check(bad, tag + " 数据行底色＝GridRowBgBrush 主题键（期望 " + HexRgb(expB) + "，实测 " + BrushName(row1.Background) + "，样式来源 " + StyleSourceName(row1) + "）", actB.A == 255 && actB.R == expB.R && actB.G == expB.G && actB.B == expB.B);
                    Check(bad, tag + " 行子树不透明白底对象数=" + opaqueLight + "（深色下须为 0）", th != AppTheme.Dark || opaqueLight == 0);
                    if (nameTb != null)
                    {
                        // Gray is the fallback when the text brush is not solid, and actB is the
                        // row color read above, so the contrast is text against row background.
                        double cr = ContrastRatio(SolidColorOr(nameTb.Foreground, Colors.Gray), actB);
                        Check(bad, tag + " 文件名列文字 vs 行底 对比度≥4.5（实测 " + cr.ToString("0.00") + "：字 " + BrushName(nameTb.Foreground) + " 底 " + BrushName(row1.Background) + "）", cr >= 4.5);
                    }
                    // Uses the 0.299/0.587/0.114 luma; #272727 scores 39 and passes, while a white
                    // band scores 255 and fails.
                    if (th == AppTheme.Dark) Check(bad, tag + " 渲染像素：深色行带众数色=" + HexRgb(rmode) + "（亮度须<80，白底带即失败）", 0.299 * rmode.R + 0.587 * rmode.G + 0.114 * rmode.B < 80);
                    else Check(bad, tag + " 渲染像素：浅色行带众数色=" + HexRgb(rmode) + "（修前修后同为 #FFFFFF）", rmode.R >= 250 && rmode.G >= 250 && rmode.B >= 250);
                }
            }
            foreach (var nm in new[] { "BtnAddFiles", "BtnAddFolder", "BtnRemove", "BtnClear", "BtnRefresh", "BtnPrintSetup", "BtnStart", "BtnStop" })
                CheckButtonContentColor(w.FindName(nm) as Button, nm, tag, assert, sb, bad);
            // 历史页按钮与两页共用的行/单元格样式对象
            w.ShowPanelForTest("history");
            w.UpdateLayoutForTest(DesignW, 820);
            var hist = FindByType(content, typeof(HistoryPage)).Cast<HistoryPage>().FirstOrDefault();
            if (hist != null)
            {
                foreach (var nm in new[] { "BtnRefresh", "BtnExport" })
                    CheckButtonContentColor(hist.FindName(nm) as Button, "历史页 " + nm, tag, assert, sb, bad);
                var hg = hist.FindName("Grid") as DataGrid;
                if (assert && hg != null)
                {
                    // Compares with == on Style, so both grids must hold the very same Style
                    // object, not merely equal setters.
                    Check(bad, tag + " 历史页与主页共用同一份行样式对象（Equals，修复A 同口径覆盖两页）", hg.RowStyle != null && hg.RowStyle == g.RowStyle);
                    Check(bad, tag + " 历史页与主页共用同一份单元格样式对象（Equals，修整14 线元不回退）", hg.CellStyle != null && hg.CellStyle == g.CellStyle);
                }
            }
            return Tuple.Create(sb.ToString(), bad);
        }
        /// <summary>
        /// Logs each button's background, style foreground and actual content text color, then, for
        /// enabled buttons when asserting, checks the content color against either the button's own
        /// Foreground or the BtnSolidTextBrush resource.
        /// </summary>
        private static void CheckButtonContentColor(Button b, string bn, string tag, bool assert, StringBuilder sb, List<string> bad)
        {
            // A missing button is only a failure when asserting; otherwise it is just logged.
            if (b == null) { sb.AppendLine("    按钮 " + bn + " 未找到"); if (assert) bad.Add(tag + " 按钮 " + bn + " 未找到"); return; }
            var tbs = FindByType(b, typeof(TextBlock)).Cast<TextBlock>().Where(t => !string.IsNullOrEmpty(t.Text)).ToList();
            // Picks the content TextBlock in three steps: text equal to a string Content, then the
            // first text with no Private Use Area characters (U+E000..U+F8FF), then any non-empty
            // text.
            var mainTb = tbs.FirstOrDefault(t => t.Text == b.Content as string) ?? tbs.FirstOrDefault(t => !t.Text.Any(c => c >= 0xE000 && c <= 0xF8FF)) ?? tbs.FirstOrDefault();
            Color bgA = SolidColorOr(b.Background, Colors.White);
            Color fgA = SolidColorOr(b.Foreground, Colors.Black);
            // fgB is the color really drawn for the label; fgA is what the button's style set.
            // Comparing them detects text that ignores the style.
            Color fgB = SolidColorOr(mainTb != null ? mainTb.Foreground : b.Foreground, Colors.Black);
            double cr = ContrastRatio(bgA, fgB);
            sb.AppendLine("    按钮 " + bn + "「" + (mainTb != null ? mainTb.Text : "") + "」启用=" + b.IsEnabled + " 底=" + BrushName(b.Background) + " 样式前景=" + BrushName(b.Foreground) + " 内容文字前景=" + BrushName(mainTb != null ? mainTb.Foreground : null) + " 文字样式=" + (mainTb == null ? "(无TextBlock)" : StyleSourceName(mainTb)) + " 对比度=" + cr.ToString("0.00"));
            if (mainTb != null)
            {
                var be = BindingOperations.GetBindingExpression(mainTb, TextBlock.ForegroundProperty);
                sb.AppendLine("      内容元素：" + mainTb.GetType().Name + " 父链=" + ParentChainText(mainTb, b) + " 前景本地绑定=" + (be == null ? "无（走隐式样式，不受控）" : be.ParentBinding.Path.Path + "/" + be.Status));
            }
            // Disabled buttons are logged but never asserted.
            if (!assert || !b.IsEnabled) return;
            // A background counts as light when nearly opaque (alpha > 200) and its luma is above
            // 200; everything else, including transparent backgrounds, takes the solid-button
            // branch.
            if (bgA.A > 200 && 0.299 * bgA.R + 0.587 * bgA.G + 0.114 * bgA.B > 200)
            {
                Check(bad, tag + " 浅底按钮 " + bn + " 内容字色＝样式拍板值（样式 " + BrushName(b.Foreground) + " 字面 " + BrushName(mainTb != null ? mainTb.Foreground : null) + "）",
                    fgB.R == fgA.R && fgB.G == fgA.G && fgB.B == fgA.B);
                // The contrast rule applies only to dark text (luma < 140) on a light base; light
                // text on a light base is checked only for matching the style.
                if (0.299 * fgB.R + 0.587 * fgB.G + 0.114 * fgB.B < 140)
                    Check(bad, tag + " 浅底深字按钮 " + bn + " 对比度≥4.5（实测 " + cr.ToString("0.00") + "，底 " + BrushName(b.Background) + " 字 " + BrushName(mainTb != null ? mainTb.Foreground : null) + "）", cr >= 4.5);
            }
            else
            {
                // Solid buttons must draw text in the BtnSolidTextBrush color and also match their
                // own Foreground; alpha is not compared.
                Color solid = SolidColorOr((Brush)System.Windows.Application.Current.TryFindResource("BtnSolidTextBrush"), Colors.White);
                Check(bad, tag + " 实底按钮 " + bn + " 内容字色＝BtnSolidTextBrush（主题键 " + HexRgb(solid) + " 实测 " + HexRgb(fgB) + " 压 " + HexRgb(bgA) + "）",
                    fgB.R == solid.R && fgB.G == solid.G && fgB.B == solid.B && fgB.R == fgA.R && fgB.G == fgA.G && fgB.B == fgA.B);
            }
        }
        /// <summary>
        /// Builds a child-to-ancestor list of visual type names, ending in "BTN" when stop is
        /// reached.
        /// </summary>
        private static string ParentChainText(DependencyObject el, DependencyObject stop)
        {
            var sb = new StringBuilder(); DependencyObject p = VisualTreeHelper.GetParent(el);
            // The 200-character cap bounds the loop. When it or a null parent ends the walk before
            // stop, the chain ends in the broken-chain marker instead.
            while (p != null && p != stop && sb.Length < 200) { sb.Append(p.GetType().Name + " < "); p = VisualTreeHelper.GetParent(p); }
            sb.Append(p == stop ? "BTN" : "(断链)"); return sb.ToString();
        }
        private static string HexRgb(Color c) { return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"); }
        /// <summary>区域众数色（整行背景是纯色：取众数看整行口径；只信它做代表色，不信文字区子样本）</summary>
        private static Color DominantColor(byte[] buf, int pw, int ph, Color bg, int x0, int y0, int x1, int y1)
        {
            // Counts flattened colors packed as 0xRRGGBB keys over the inclusive rectangle,
            // clamped to the buffer.
            var cnt = new Dictionary<uint, int>(); uint best;
            for (int y = Math.Max(0, y0); y <= Math.Min(ph - 1, y1); y++) for (int x = Math.Max(0, x0); x <= Math.Min(pw - 1, x1); x++)
                {
                    int o = (y * pw + x) * 4, al = buf[o + 3];
                    // Bytes are B,G,R,A. Each channel adds bg × (255 − alpha)/255. For alpha 128,
                    // R 100 over bg R 39, the result is 100 + 39·127/255 = 119; alpha 0 yields the
                    // bg color itself.
                    uint k = (uint)(Math.Min(255, buf[o + 2] + bg.R * (255 - al) / 255) << 16 | Math.Min(255, buf[o + 1] + bg.G * (255 - al) / 255) << 8 | Math.Min(255, buf[o + 0] + bg.B * (255 - al) / 255));
                    cnt.TryGetValue(k, out int c); cnt[k] = c + 1;
                }
            // An empty or fully off-buffer rectangle returns Transparent, which callers then see
            // as black RGB.
            if (cnt.Count == 0) return Colors.Transparent;
            best = cnt.OrderByDescending(kv => kv.Value).First().Key;
            return Color.FromRgb((byte)(best >> 16), (byte)(best >> 8), (byte)best);
        }
        /// <summary>
        /// Runs the probe under Light then Dark with assertions on, and returns a pass or failure
        /// sentence. The full numeric report goes to a text file next to the executable.
        /// </summary>
        internal static string DarkThemeColorsUi()
        {
            var sb = new StringBuilder();
            var bad = new List<string>();
            try
            {
                foreach (var th in new[] { AppTheme.Light, AppTheme.Dark })
                {
                    App.ApplyTheme(th);
                    App.ApplyLanguage(AppLanguage.ZhCN);
                    sb.AppendLine("======== " + (th == AppTheme.Dark ? "深色" : "浅色") + " ========");
                    var rr = ProbeRowAndButtonColors(th, true);
                    sb.Append(rr.Item1);
                    bad.AddRange(rr.Item2);
                }
                // Resets to Light so later tests start from the default theme.
                App.ApplyTheme(AppTheme.Light);
            }
            catch (Exception e) { bad.Add("探针异常 " + e.Message); sb.AppendLine(e.ToString()); }
            // The report is written as UTF-8 with a BOM, and a write failure is ignored so it
            // cannot change the verdict.
            try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "V44Fix3深色缺陷定位.txt"), sb.ToString(), new UTF8Encoding(true)); } catch { }
            // Failures are joined in the order found, Light checks first.
            if (bad.Count != 0) return "失败：" + string.Join("；", bad);
            return "通过（深色数据行底色 #272727 随主题、浅色行底 #FFFFFF 零变化、行子树无不透明白底、两页共用同一份行/单元格样式对象、浅底按钮内容字色＝拍板固定值且对比度≥4.5、深色实底按钮白字（浅色实底自 V4.5-1 起按主题取深字，见 V45 一节）；逐条数字见 V44Fix3深色缺陷定位.txt）";
        }

        /// <summary>把元素的渲染像素按 WindowBgBrush 垫底展平后存为 PNG（写在 AppContext.BaseDirectory）；元素未渲染时只返回说明文字。
        /// 注意：PixelFormats.Bgra32 的字节顺序为 [B,G,R,A]。</summary>
        private static string SnapFlat(FrameworkElement el, string pngName, double dpi)
        {
            try
            {
                // Elements narrower or shorter than 4 DIPs are treated as not rendered and produce
                // no file.
                if (el == null || el.ActualWidth < 4 || el.ActualHeight < 4) return "(元素未渲染:" + pngName + ")";
                var src = RenderPixelsAt(el, dpi, out int pw, out int ph);
                Color bgQ = SolidColorOr((Brush)System.Windows.Application.Current.TryFindResource("WindowBgBrush"), Colors.Black);
                var buf = new byte[pw * ph * 4];
                // Same flattening as DominantColor, channel by channel in B,G,R order, then alpha
                // is forced to 255 so the PNG is opaque.
                for (int i = 0; i < pw * ph; i++) { int al = src[i * 4 + 3]; buf[i * 4 + 0] = (byte)Math.Min(255, src[i * 4 + 0] + bgQ.B * (255 - al) / 255); buf[i * 4 + 1] = (byte)Math.Min(255, src[i * 4 + 1] + bgQ.G * (255 - al) / 255); buf[i * 4 + 2] = (byte)Math.Min(255, src[i * 4 + 2] + bgQ.R * (255 - al) / 255); buf[i * 4 + 3] = 255; }
                var bmp = BitmapSource.Create(pw, ph, dpi, dpi, PixelFormats.Bgra32, null, buf, pw * 4);
                var path = Path.Combine(AppContext.BaseDirectory, pngName);
                var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp));
                using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write)) enc.Save(fs);
                return pngName + "（" + pw + "x" + ph + " @dpi" + (int)dpi + "，已垫 WindowBgBrush、全透明像素 0）";
            }
            catch (Exception e) { return "(截图失败:" + pngName + " " + e.Message + ")"; }
        }
        /// <summary>从窗口的 Grid 向上找到可视树根，按给定宽高 Measure/Arrange 并更新布局；找不到时返回 null。</summary>
        private static FrameworkElement RelayoutWindowRoot(Window w, double width, double height)
        {
            var g0 = w.FindName("Grid") as FrameworkElement;
            if (g0 == null) return null;
            // Walks VisualTreeHelper parents to the topmost visual, which is then laid out at
            // exactly width × height regardless of the window's own size.
            DependencyObject t = g0; while (VisualTreeHelper.GetParent(t) != null) t = VisualTreeHelper.GetParent(t);
            var root = t as FrameworkElement; if (root == null) return null;
            root.Measure(new Size(width, height)); root.Arrange(new Rect(0, 0, width, height)); root.UpdateLayout();
            return root;
        }
        /// <summary>
        /// Renders the whole root once and crops to the union of the given elements plus a 6-DIP
        /// margin, so overlapping siblings and backgrounds appear as on screen.
        /// </summary>
        private static string SnapFlatGroup(FrameworkElement root, FrameworkElement[] els, string pngName, double dpi)
        {
            try
            {
                if (root == null || els == null || els.Length == 0) return "(元素未渲染:" + pngName + ")";
                double x0 = double.MaxValue, y0 = double.MaxValue, x1 = 0, y1 = 0;
                // Null entries are skipped. TransformToAncestor throws for an element outside
                // root, which ends in the failure text.
                foreach (var el in els) { if (el == null) continue; var p = el.TransformToAncestor(root).Transform(new Point(0, 0)); x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); x1 = Math.Max(x1, p.X + el.ActualWidth); y1 = Math.Max(y1, p.Y + el.ActualHeight); }
                // If every element was null, x0 remains MaxValue and exceeds x1, so no bitmap is
                // made.
                if (x0 > x1 || y0 > y1) return "(元素未渲染:" + pngName + ")";
                double k = dpi / 96.0;
                int W = Math.Max(1, (int)Math.Ceiling(root.ActualWidth * k)), H = Math.Max(1, (int)Math.Ceiling(root.ActualHeight * k));
                var rtb = new RenderTargetBitmap(W, H, dpi, dpi, PixelFormats.Pbgra32); rtb.Render(root);
                // Example at dpi 144 (k = 1.5) for one 80×30 element at (100,50): cx =
                // floor(94·1.5) = 141, cw = ceil(186·1.5) − 141 = 138, cy = 66, ch = 129 − 66 =
                // 63.
                int cx = Math.Max(0, (int)Math.Floor((x0 - 6) * k)), cy = Math.Max(0, (int)Math.Floor((y0 - 6) * k));
                int cw = Math.Min(W, (int)Math.Ceiling((x1 + 6) * k)) - cx, ch = Math.Min(H, (int)Math.Ceiling((y1 + 6) * k)) - cy;
                if (cw < 4 || ch < 4) return "(截图失败:" + pngName + " 裁切区 " + cw + "x" + ch + ")";
                var src = new byte[cw * ch * 4]; rtb.CopyPixels(new Int32Rect(cx, cy, cw, ch), src, cw * 4, 0);
                Color bgQ = SolidColorOr((Brush)System.Windows.Application.Current.TryFindResource("WindowBgBrush"), Colors.Black);
                var buf = new byte[cw * ch * 4];
                // Pbgra32 is premultiplied, so adding bg × (255 − alpha)/255 is exact
                // over-compositing onto WindowBgBrush; the result is written as opaque Bgra32.
                for (int i = 0; i < cw * ch; i++) { int al = src[i * 4 + 3]; buf[i * 4 + 0] = (byte)Math.Min(255, src[i * 4 + 0] + bgQ.B * (255 - al) / 255); buf[i * 4 + 1] = (byte)Math.Min(255, src[i * 4 + 1] + bgQ.G * (255 - al) / 255); buf[i * 4 + 2] = (byte)Math.Min(255, src[i * 4 + 2] + bgQ.R * (255 - al) / 255); buf[i * 4 + 3] = 255; }
                var bmp = BitmapSource.Create(cw, ch, dpi, dpi, PixelFormats.Bgra32, null, buf, cw * 4);
                var path = Path.Combine(AppContext.BaseDirectory, pngName);
                var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp));
                using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write)) enc.Save(fs);
                return pngName + "（" + cw + "x" + ch + " @dpi" + (int)dpi + "，整窗裁取、已垫 WindowBgBrush）";
            }
            catch (Exception e) { return "(截图失败:" + pngName + " " + e.Message + ")"; }
        }
    }
}
