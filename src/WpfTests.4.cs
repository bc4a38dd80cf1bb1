/*
 * Renders WPF content off screen into PNG files beside the executable and grades the result, and
 * also runs smoke tests that build pages, panels and the main window and look up named controls.
 * RenderControl, RenderElement and RenderWindow share one pipeline. Each wraps the content in a
 * Border painted with the theme's WindowBgBrush and forces layout with Measure, Arrange and
 * UpdateLayout. It then renders a 96 DPI Pbgra32 bitmap, samples every second pixel to count
 * colours, and writes a UTF-8 log. Each returns 0 on pass and 1 on fail or exception. The smoke
 * tests return a "通过…" or "失败：…" string instead and turn any exception into a failure message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BatchPrintCN.Core;

namespace BatchPrintCN
{
    public static partial class WpfTests
    {
        /// <summary>
        /// Pass needs more than 20 distinct sampled colours, more than 1200 non-white samples and a
        /// PNG file larger than 1500 bytes. No named controls are checked here. Any exception is
        /// caught and logged as "渲染失败" with the exception text, and the method returns 1.
        /// </summary>
        private static int RenderControl(string logName, string pngName, FrameworkElement root,
                                         double width, double height)
        {
            string log = Path.Combine(AppContext.BaseDirectory, logName);
            string png = Path.Combine(AppContext.BaseDirectory, pngName);
            StringBuilder sb = new StringBuilder();
            try
            {
                // 宿主区背景用当前主题的 WindowBgBrush。
                Border bg = new Border { Background = (System.Windows.Media.Brush)(Application.Current.TryFindResource("WindowBgBrush")) };
                bg.Child = root;
                bg.Padding = new Thickness(16);
                // Measure, Arrange and UpdateLayout force a synchronous layout pass on an element
                // that is in no shown window. Without them ActualWidth and ActualHeight stay 0 and
                // the render comes out blank.
                bg.Measure(new System.Windows.Size(width, height));
                bg.Arrange(new System.Windows.Rect(0, 0, width, height));
                bg.UpdateLayout();
                // root now refers to the Border, so the PNG and the pixel counts include the
                // 16-unit padding and the background brush.
                root = bg;
                // If layout still gives zero, the requested size is used instead, because
                // RenderTargetBitmap rejects a zero dimension. Ceiling keeps a fractional edge, so
                // 800.4 becomes 801 pixels.
                double w = root.ActualWidth > 0 ? root.ActualWidth : width;
                double h = root.ActualHeight > 0 ? root.ActualHeight : height;
                int pixW = (int)Math.Ceiling(w);
                int pixH = (int)Math.Ceiling(h);
                // At 96 DPI one WPF unit maps to one pixel, so pixW×pixH covers the whole laid-out
                // area.
                var rtb = new RenderTargetBitmap(pixW, pixH, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(root);
                var png2 = new PngBitmapEncoder();
                png2.Frames.Add(BitmapFrame.Create(rtb));
                using (var fs = new FileStream(png, FileMode.Create, FileAccess.Write)) png2.Save(fs);

                sb.AppendLine("内容: " + w + "x" + h);
                long colorful = 0, dark = 0, nonWhite = 0;
                var colors = new HashSet<int>();
                // Pbgra32 stores 4 bytes per pixel in B, G, R, A order. CopyPixels receives
                // exactly pixW*4 as the stride, so the buffer has no row padding.
                int stride = pixW * 4;
                var px = new byte[stride * pixH];
                rtb.CopyPixels(px, stride, 0);
                // Sampling every second column and row reads about a quarter of the pixels. An
                // 800×600 image gives 400×300 = 120000 samples, and every threshold below is
                // counted in samples.
                for (int x = 0; x < pixW; x += 2)
                {
                    for (int y = 0; y < pixH; y += 2)
                    {
                        int i = y * stride + x * 4;
                        byte b = px[i], g = px[i + 1], r = px[i + 2];
                        // Samples with alpha below 10 are skipped, so uncovered transparent areas
                        // don't count. The colour channels are premultiplied by alpha.
                        if (px[i + 3] < 10) continue;
                        // Packs the channels into one 0xRRGGBB integer, so the set size is the
                        // number of distinct sampled colours.
                        colors.Add(r << 16 | g << 8 | b);
                        if (r < 245 || g < 245 || b < 245) nonWhite++;
                        // "Colorful" means some pair of channels differs by more than 12. For
                        // example (200,180,200) counts because 200−180 = 20, while a grey like
                        // (120,118,121) does not.
                        if (Math.Abs(r - g) > 12 || Math.Abs(g - b) > 12 || Math.Abs(r - b) > 12) colorful++;
                        // "Dark" needs all three channels below 130, so a saturated red such as
                        // (200,30,30) is not counted.
                        if (r < 130 && g < 130 && b < 130) dark++;
                    }
                }
                long size = new FileInfo(png).Length;
                sb.AppendLine("PNG " + size + " 字节; 颜色 " + colors.Count + " 种; 非白 " + nonWhite + "; 彩色 " + colorful + "; 深色 " + dark);
                bool ok = colors.Count > 20 && nonWhite > 1200 && size > 1500;
                sb.AppendLine(ok ? "判定：通过" : "判定：失败");
                // UTF8Encoding(true) writes a byte-order mark ahead of the Chinese text in the
                // log.
                File.WriteAllText(log, sb.ToString(), new UTF8Encoding(true));
                return ok ? 0 : 1;
            }
            catch (Exception ex)
            {
                sb.AppendLine("渲染失败");
                sb.AppendLine(ex.ToString());
                File.WriteAllText(log, sb.ToString(), new UTF8Encoding(true));
                return 1;
            }
        }

        /// <summary>渲染任意内容（如弹窗面板），并检查指定控件（按 x:Name）是否都可见。
        /// 另在缩小到宽 88%、高 90% 后复查控件是否仍可见。</summary>
        private static int RenderElement(string logName, string pngName, FrameworkElement content,
                                         double width, double height, string[] targets)
        {
            string log = Path.Combine(AppContext.BaseDirectory, logName);
            string png = Path.Combine(AppContext.BaseDirectory, pngName);
            StringBuilder sb = new StringBuilder();
            try
            {
                // 宿主区背景用当前主题的 WindowBgBrush。
                Border host = new Border { Background = (System.Windows.Media.Brush)(Application.Current.TryFindResource("WindowBgBrush")) };
                host.Child = content;
                host.Measure(new System.Windows.Size(width, height));
                host.Arrange(new System.Windows.Rect(0, 0, width, height));
                host.UpdateLayout();
                // 布局后再量一次。
                host.Measure(new System.Windows.Size(width, height));
                host.Arrange(new System.Windows.Rect(0, 0, width, height));
                host.UpdateLayout();

                bool ok = true;
                sb.AppendLine("内容: " + width + "x" + height);
                foreach (string name in targets)
                {
                    // FindName searches the content's name scope. A name that isn't found fails
                    // the check and skips the geometry test for that name.
                    FrameworkElement? fe = content.FindName(name) as FrameworkElement;
                    if (fe == null) { sb.AppendLine("丢失(未找到): " + name); ok = false; continue; }
                    bool visible;
                    try
                    {
                        // The element's top-left corner is mapped into host coordinates. The
                        // element must have non-zero size and lie inside the host, with a 0.5
                        // tolerance for rounding. For a 600-wide host, X=420 with width 180.3
                        // gives 600.3 ≤ 600.5 and passes. If TransformToAncestor throws because
                        // the element isn't under host, only a non-zero size is required.
                        Point p = fe.TransformToAncestor(host).Transform(new Point(0, 0));
                        visible = fe.RenderSize.Width > 0 && fe.RenderSize.Height > 0
                            && p.X >= 0 && p.Y >= 0
                            && p.X + fe.RenderSize.Width <= host.ActualWidth + 0.5
                            && p.Y + fe.RenderSize.Height <= host.ActualHeight + 0.5;
                    }
                    catch { visible = fe.RenderSize.Width > 0 && fe.RenderSize.Height > 0; }
                    sb.AppendLine((visible ? "可见 " : "丢失 ") + name + " 尺寸=" + fe.RenderSize.Width + "x" + fe.RenderSize.Height);
                    if (!visible) ok = false;
                }
                // 缩小复查：宽取 88%、高取 90%，控件也必须可见。
                double minW = Math.Round(width * 0.88), minH = Math.Round(height * 0.9);
                // Second pass at a reduced size. Width 700 and height 500 give Round(616) and
                // Round(450). Each target is judged by CheckInside against the host, and this time
                // sizes are not logged.
                host.Measure(new System.Windows.Size(minW, minH));
                host.Arrange(new System.Windows.Rect(0, 0, minW, minH));
                host.UpdateLayout();
                sb.AppendLine("缩小到 " + minW + "x" + minH + " 复查:");
                foreach (string name in targets)
                {
                    FrameworkElement? fe2 = content.FindName(name) as FrameworkElement;
                    bool visible = fe2 != null && CheckInside(host, fe2);
                    sb.AppendLine((visible ? "可见 " : "丢失 ") + name);
                    if (!visible) ok = false;
                }
                // Lays out at full size again before rendering, so the PNG and the pixel counts
                // show the normal layout and not the shrunk one.
                host.Measure(new System.Windows.Size(width, height));
                host.Arrange(new System.Windows.Rect(0, 0, width, height));
                host.UpdateLayout();

                double dw = host.ActualWidth > 0 ? host.ActualWidth : width;
                double dh = host.ActualHeight > 0 ? host.ActualHeight : height;
                // Logs the panel's DesiredSize next to the host's arranged size, which shows
                // whether the content asked for more room than it got.
                sb.AppendLine("面板期望: " + content.DesiredSize.Width + "x" + content.DesiredSize.Height
                              + " / 宿主实排: " + dw + "x" + dh);

                int pixW = (int)Math.Ceiling(dw);
                int pixH = (int)Math.Ceiling(dh);
                var rtb = new RenderTargetBitmap(pixW, pixH, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(host);
                var png2 = new PngBitmapEncoder();
                png2.Frames.Add(BitmapFrame.Create(rtb));
                using (var fs = new FileStream(png, FileMode.Create, FileAccess.Write)) png2.Save(fs);

                long colorful = 0, dark = 0, nonWhite = 0;
                var colors = new HashSet<int>();
                int stride = pixW * 4;
                var px = new byte[stride * pixH];
                rtb.CopyPixels(px, stride, 0);
                for (int x = 0; x < pixW; x += 2)
                {
                    for (int y = 0; y < pixH; y += 2)
                    {
                        int i = y * stride + x * 4;
                        byte b = px[i], g = px[i + 1], r = px[i + 2];
                        if (px[i + 3] < 10) continue;
                        colors.Add(r << 16 | g << 8 | b);
                        if (r < 245 || g < 245 || b < 245) nonWhite++;
                        if (Math.Abs(r - g) > 12 || Math.Abs(g - b) > 12 || Math.Abs(r - b) > 12) colorful++;
                        if (r < 130 && g < 130 && b < 130) dark++;
                    }
                }
                long size = new FileInfo(png).Length;
                sb.AppendLine("PNG " + size + " 字节; 颜色 " + colors.Count + " 种; 非白 " + nonWhite + "; 彩色 " + colorful + "; 深色文字 " + dark);
                // This pixel rule is stricter than RenderControl's: more than 150 colourful
                // samples, more than 500 dark and more than 40 colours. nonWhite is only logged.
                // Through &=, a failure in either the visibility checks or the pixel checks fails
                // the result.
                bool ok2 = colorful > 150 && dark > 500 && colors.Count > 40;
                ok &= ok2;
                sb.AppendLine(ok ? "判定：通过" : "判定：失败");
                File.WriteAllText(log, sb.ToString(), new UTF8Encoding(true));
                return ok ? 0 : 1;
            }
            catch (Exception ex)
            {
                sb.AppendLine("渲染失败");
                sb.AppendLine(ex.ToString());
                File.WriteAllText(log, sb.ToString(), new UTF8Encoding(true));
                return 1;
            }
        }

        /// <summary>
        /// targets may be null and becomes an empty array. minColorful replaces the fixed colourful
        /// threshold. afterLayout, if given, runs once the content sits in the painted Border and
        /// before rendering.
        /// </summary>
        private static int RenderWindow(string logName, string pngName, Window w,
                                        double width, double height, string[] targets = null, int minColorful = 150,
                                        System.Action? afterLayout = null)
        {
            string log = Path.Combine(AppContext.BaseDirectory, logName);
            string png = Path.Combine(AppContext.BaseDirectory, pngName);
            StringBuilder sb = new StringBuilder();
            targets ??= Array.Empty<string>();
            try
            {
                // 先量排窗口内容，再把内容挂进带 WindowBgBrush 背景的画布里截图。
                w.Width = width;
                w.Height = height;
                FrameworkElement? shellPanel = w.Content as FrameworkElement;
                if (shellPanel != null)
                {
                    shellPanel.Measure(new System.Windows.Size(width, height));
                    shellPanel.Arrange(new System.Windows.Rect(0, 0, width, height));
                }
                w.UpdateLayout();
                FrameworkElement? real = shellPanel;
                if (shellPanel != null)
                {
                    // The content is detached from the window first, because a WPF element can
                    // have only one logical parent. Setting Border.Child while it is still
                    // Window.Content would throw. After this call the window keeps no content.
                    w.Content = null;
                    Border paint = new Border { Background = (System.Windows.Media.Brush)(Application.Current.TryFindResource("WindowBgBrush")) };
                    paint.Child = shellPanel;
                    paint.Measure(new System.Windows.Size(width, height));
                    paint.Arrange(new System.Windows.Rect(0, 0, width, height));
                    paint.UpdateLayout();
                    real = paint;
                }
                if (afterLayout != null)
                {
                    // Runs the caller's adjustment on the laid-out tree. The UpdateLayout after it
                    // makes those changes appear in the render and the visibility checks.
                    afterLayout();
                    real?.UpdateLayout();
                }
                double w2 = real != null && real.ActualWidth > 0 ? real.ActualWidth : width;
                double h2 = real != null && real.ActualHeight > 0 ? real.ActualHeight : height;
                int pixW = (int)Math.Ceiling(w2);
                int pixH = (int)Math.Ceiling(h2);
                var rtb = new RenderTargetBitmap(pixW, pixH, 96, 96, PixelFormats.Pbgra32);
                // When the window has no FrameworkElement content, the window itself is rendered.
                // ok then starts false, so the result is a fail.
                if (real != null) rtb.Render(real); else rtb.Render(w);
                var png2 = new PngBitmapEncoder();
                png2.Frames.Add(BitmapFrame.Create(rtb));
                using (var fs = new FileStream(png, FileMode.Create, FileAccess.Write)) png2.Save(fs);

                bool ok = real != null;
                sb.AppendLine("窗口: " + width + "x" + height + " 内容: " + (real != null ? real.ActualWidth + "x" + real.ActualHeight : "null"));
                foreach (string name in targets)
                {
                    FrameworkElement? fe = w.FindName(name) as FrameworkElement;
                    if (fe == null) { sb.AppendLine("丢失(未找到): " + name); ok = false; continue; }
                    bool visible = false;
                    if (real != null)
                    {
                        try
                        {
                            // Uses the same bounds test as RenderElement, measured against the
                            // painted Border. When real is null, visible stays false for every
                            // target.
                            Point p = fe.TransformToAncestor(real).Transform(new Point(0, 0));
                            visible = fe.RenderSize.Width > 0 && fe.RenderSize.Height > 0
                                && p.X >= 0 && p.Y >= 0
                                && p.X + fe.RenderSize.Width <= real.ActualWidth + 0.5
                                && p.Y + fe.RenderSize.Height <= real.ActualHeight + 0.5;
                        }
                        catch { visible = fe.RenderSize.Width > 0 && fe.RenderSize.Height > 0; }
                    }
                    sb.AppendLine((visible ? "可见 " : "丢失 ") + name + " 尺寸=" + fe.RenderSize.Width + "x" + fe.RenderSize.Height);
                    if (!visible) ok = false;
                }
                // 以窗口最小尺寸（MinWidth×MinHeight）复查控件可见性。
                if (w.MinWidth > 0 && w.MinHeight > 0 && real != null)
                {
                    // This shrink pass runs only when both MinWidth and MinHeight are positive.
                    // The bitmap was already rendered at full size, so the PNG and the pixel
                    // counts are unaffected. real is left arranged at the minimum size afterwards.
                    real.Measure(new System.Windows.Size(w.MinWidth, w.MinHeight));
                    real.Arrange(new System.Windows.Rect(0, 0, w.MinWidth, w.MinHeight));
                    w.UpdateLayout();
                    sb.AppendLine("缩小到 " + w.MinWidth + "x" + w.MinHeight + " 复查:");
                    bool shrunk = true;
                    foreach (string name in targets)
                    {
                        FrameworkElement? fe2 = w.FindName(name) as FrameworkElement;
                        bool visible = fe2 != null && CheckInside(real, fe2);
                        sb.AppendLine((visible ? "可见 " : "丢失 ") + name);
                        if (!visible) shrunk = false;
                    }
                    ok &= shrunk;
                }

                long colorful = 0, dark = 0, nonWhite = 0;
                var colors = new HashSet<int>();
                int stride = pixW * 4;
                var px = new byte[stride * pixH];
                rtb.CopyPixels(px, stride, 0);
                for (int x = 0; x < pixW; x += 2)
                {
                    for (int y = 0; y < pixH; y += 2)
                    {
                        int i = y * stride + x * 4;
                        byte b = px[i], g = px[i + 1], r = px[i + 2];
                        if (px[i + 3] < 10) continue;
                        colors.Add(r << 16 | g << 8 | b);
                        if (r < 245 || g < 245 || b < 245) nonWhite++;
                        if (Math.Abs(r - g) > 12 || Math.Abs(g - b) > 12 || Math.Abs(r - b) > 12) colorful++;
                        if (r < 130 && g < 130 && b < 130) dark++;
                    }
                }
                long size = new FileInfo(png).Length;
                sb.AppendLine("PNG " + size + " 字节; 颜色 " + colors.Count + " 种; 非白 " + nonWhite + "; 彩色 " + colorful + "; 深色文字 " + dark);
                // The colourful limit comes from minColorful, which defaults to 150. The dark and
                // colour-count limits match RenderElement's.
                bool ok2 = colorful > minColorful && dark > 500 && colors.Count > 40;
                ok &= ok2;
                sb.AppendLine(ok ? "判定：通过" : "判定：失败");
                File.WriteAllText(log, sb.ToString(), new UTF8Encoding(true));
                return ok ? 0 : 1;
            }
            catch (Exception ex)
            {
                sb.AppendLine("渲染失败");
                sb.AppendLine(ex.ToString());
                File.WriteAllText(log, sb.ToString(), new UTF8Encoding(true));
                return 1;
            }
        }
        private static string HistoryPageSmoke()
        {
            // 冒烟：切筛选 / 切档位 / 清空搜索后再 Refresh 不死循环。
            try
            {
                // The page is built and refreshed, then the selection changes are applied, and
                // each is guarded by an item count. The outcome depends only on whether any step
                // throws.
                var hp = new HistoryPage();
                hp.Refresh();
                var fp = hp.FindName("FilterPrinter") as ComboBox;
                var fr = hp.FindName("FilterRange") as ComboBox;
                // A control that isn't found is skipped without failing, so a page missing these
                // names still reports a pass.
                if (fp != null && fp.Items.Count > 0) fp.SelectedIndex = 0;
                if (fr != null && fr.Items.Count > 0) fr.SelectedIndex = 1;
                if (fp != null && fp.Items.Count > 1) fp.SelectedIndex = 1;
                hp.Refresh();
                var sb = hp.FindName("SearchBox") as TextBox;
                // Setting a keyword and then clearing it exercises the page's text-change handling
                // both with a search term and with an empty one.
                if (sb != null) sb.Text = "冒烟关键字";
                if (sb != null) sb.Text = "";
                var limitCombo = hp.FindName("LimitBox") as ComboBox;
                // Index 2 is tried first and then index 1, so the limit changes at least once
                // whenever three or more items exist.
                if (limitCombo != null && limitCombo.Items.Count > 2) limitCombo.SelectedIndex = 2;
                if (limitCombo != null && limitCombo.Items.Count > 1) limitCombo.SelectedIndex = 1;
                hp.Refresh();
                return "通过（创建/Refresh/筛选/搜索/档位变更不死循环）";
            }
            catch (Exception ex) { return "失败：" + ex.Message; }
        }

        /// <summary>模板控件归位回归：主窗体里已无模板控件，弹窗里齐备。</summary>
        private static string TemplateControlsMoved()
        {
            try
            {
                // Names are checked in MainWindow's scope and in a PrintSettingsPanel built with
                // default PrintOptions. A pass needs none of the three in the main window and all
                // three in the panel. The main-window result is reported first.
                var main = new MainWindow();
                string[] names = { "TemplateBox", "BtnSaveTemplate", "BtnDeleteTemplate" };
                var mainLeft = names.Where(n => main.FindName(n) != null).ToList();
                var dlg = new PrintSettingsPanel(new PrintOptions(), "Microsoft Print to PDF");
                var dlgMissing = names.Where(n => dlg.FindName(n) == null).ToList();
                if (mainLeft.Count > 0) return "失败：主页仍含 " + string.Join(",", mainLeft);
                if (dlgMissing.Count > 0) return "失败：弹窗缺 " + string.Join(",", dlgMissing);
                return "通过（主页 0 个 / 弹窗 3 个齐备）";
            }
            catch (Exception ex) { return "失败：" + ex.Message; }
        }

        /// <summary>任务面板冒烟：设置/模板摘要行与「修改设置」按钮可见。</summary>
        private static string TaskPlanSmoke()
        {
            try
            {
                // One group holding one file is enough to fill the panel. The constructor's
                // template argument "双面A4" is what the TemplateLine check later searches for.
                var groups = new List<TaskPlanGroup>
                {
                    new TaskPlanGroup { Key = "k1", Header = "打印机 · 份数 1 · 双面-长边 / A4", Files = { "a.pdf" } }
                };
                var panel = new TaskPlanPanel(groups, "1 个文件 → 1 个任务", "双面-长边 / 自动 / 彩色 / A4 / 缩放到合适页面", "双面A4");
                // Layout at 760×560 is needed so that RenderSize is non-zero for the button-height
                // check. Without it an unshown panel measures 0.
                panel.Measure(new System.Windows.Size(760, 560));
                panel.Arrange(new System.Windows.Rect(0, 0, 760, 560));
                panel.UpdateLayout();
                var lSet = panel.FindName("SettingsLine") as TextBlock;
                var lTpl = panel.FindName("TemplateLine") as TextBlock;
                var bMod = panel.FindName("BtnModify") as FrameworkElement;
                // Ordinal IndexOf checks that the settings text passed to the constructor reaches
                // SettingsLine. The template line must also be Visible and contain the template
                // name.
                if (lSet == null || string.IsNullOrEmpty(lSet.Text) || lSet.Text.IndexOf("双面-长边", StringComparison.Ordinal) < 0) return "失败：设置摘要行缺失或无内容";
                if (lTpl == null || lTpl.Visibility != Visibility.Visible || lTpl.Text.IndexOf("双面A4", StringComparison.Ordinal) < 0) return "失败：模板行未显示";
                if (bMod == null || bMod.RenderSize.Height <= 0) return "失败：修改设置按钮不可见";
                return "通过（摘要行 " + lSet.Text.Length + " 字 / 模板行可见 / 按钮高 " + bMod.RenderSize.Height + "）";
            }
            catch (Exception ex) { return "失败：" + ex.Message; }
        }

        /// <summary>外壳冒烟：主窗体外壳三件套（导航 + Toast 宿主 + ContentDialog 宿主）齐备，
        /// 两个面板的关键控件可达，缩放改用 NumberBox，主面板存在。</summary>
        private static string MainShellSmoke()
        {
            try
            {
                var host = new MainWindow();
                // The `is` tests are false both when a name is missing and when it resolves to
                // another type, so a control replaced by a different kind fails here.
                bool hasNav = host.FindName("Nav") is Wpf.Ui.Controls.NavigationView;
                bool hasToast = host.FindName("ToastHost") is Wpf.Ui.Controls.SnackbarPresenter;
                bool hasDialog = host.FindName("RootContentDialog") is Wpf.Ui.Controls.ContentDialogHost;
                var printPanel = new PrintSettingsPanel(new PrintOptions(), "Microsoft Print to PDF");
                // This panel gets an empty group list and a null template name, and only its
                // BtnModify is checked.
                var taskPanel = new TaskPlanPanel(new List<TaskPlanGroup>(), "1 个文件 → 1 个任务", "双面-长边 / A4", null);
                bool panelOk = printPanel.FindName("TemplateBox") != null && printPanel.FindName("Preview") != null
                            && printPanel.FindName("BtnOk") != null && printPanel.FindName("EffectiveText") != null
                            && taskPanel.FindName("BtnModify") != null;
                bool numberBox = printPanel.FindName("ScaleBox") is Wpf.Ui.Controls.NumberBox;
                bool panelInHost = host.FindName("PrintPanel") != null;
                // Failures are reported in a fixed order: shell parts, then panel controls, then
                // the NumberBox, then PrintPanel. Only the first failing group is named.
                if (!hasNav || !hasToast || !hasDialog)
                    return "失败：外壳组件缺失 Nav=" + hasNav + " Toast=" + hasToast + " DialogHost=" + hasDialog;
                if (!panelOk) return "失败：弹窗内容面板控件缺失";
                if (!numberBox) return "失败：缩放未换 NumberBox";
                if (!panelInHost) return "失败：主面板缺失";
                return "通过（外壳三件套 + 两面板关键控件 + 缩放 NumberBox）";
            }
            catch (Exception ex) { return "失败：" + ex.Message; }
        }
    }
}
